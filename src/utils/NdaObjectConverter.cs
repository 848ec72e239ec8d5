/*
 * Maps the named parameters of a received shell command onto a LoginData, reading each one through
 * the out overloads of ShellCmd.GetValue.
 */
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.httpruntime.login.data;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.desktopagent.utils
{
    public static class NdaObjectConverter
    {
        /// <summary>
        /// The login data in the command's params, which carry the names ShellWndGetLoginData answers
        /// with; null when ConnectionName is not set. A missing string param gives null, a missing
        /// bool false.
        /// </summary>
        public static LoginData PipeMessageToLoginData(ShellCmd cmd)
        {
            string connectionName;
            cmd.GetValue("ConnectionName", out connectionName);
            // ConnectionName alone decides whether any LoginData is built; every other field may
            // be absent on its own, so a result can carry, say, a Server but a null LogonUrl.
            if (!connectionName.IsSet())
            {
                return null;
            }
            bool isBasicAuthentification;
            cmd.GetValue("IsBasicAuthentification", out isBasicAuthentification);
            bool isAccessibilityMode;
            cmd.GetValue("IsAccessibilityMode", out isAccessibilityMode);
            // Each param name equals the LoginData property it fills.
            return new LoginData
            {
                ConnectionName = connectionName,
                ConnectionUrl = Text(cmd, "ConnectionUrl"),
                LogonUrl = Text(cmd, "LogonUrl"),
                RedirectedLoginUrl = Text(cmd, "RedirectedLoginUrl"),
                Server = Text(cmd, "Server"),
                Client = Text(cmd, "Client"),
                LoginUser = Text(cmd, "LoginUser"),
                LoginLanguage = Text(cmd, "LoginLanguage"),
                AbapRuntimeVersion = Text(cmd, "AbapRuntimeVersion"),
                IsBasicAuthentification = isBasicAuthentification,
                IsAccessibilityMode = isAccessibilityMode
            };
        }

        /// <summary>
        /// Wraps the out-parameter call so each string field fits into the object initializer in
        /// PipeMessageToLoginData.
        /// </summary>
        private static string Text(ShellCmd cmd, string name)
        {
            string value;
            cmd.GetValue(name, out value);
            return value;
        }
    }
} // namespace com.sap.nw.nwbc.desktopagent.utils

/*
 * Holds the login data of one connection as plain settable properties without any checks, and
 * renders them as text.
 */
namespace com.sap.nw.nwbc.httpruntime.login.data
{
    /// <summary>
    /// The login data a client reports for a connection (ShellWndSetLoginData) and asks for again
    /// (ShellWndGetLoginData).
    /// </summary>
    public class LoginData
    {
        public string ConnectionName { get; set; }
        public string ConnectionUrl { get; set; }
        public string LogonUrl { get; set; }
        public string RedirectedLoginUrl { get; set; }
        public string Server { get; set; }
        public string Client { get; set; }
        public string LoginUser { get; set; }
        public string LoginLanguage { get; set; }
        public string AbapRuntimeVersion { get; set; }
        public bool IsBasicAuthentification { get; set; }
        public bool IsAccessibilityMode { get; set; }

        /// <summary>
        /// Lists all eleven properties in declaration order as Name=value pairs separated by "; ";
        /// a null string shows as empty, a boolean as True or False.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ConnectionName={0}; ConnectionUrl={1}; LogonUrl={2}; RedirectedLoginUrl={3}; Server={4}; " +
                "Client={5}; LoginUser={6}; LoginLanguage={7}; AbapRuntimeVersion={8}; IsBasicAuthentification={9}; " +
                "IsAccessibilityMode={10}", ConnectionName, ConnectionUrl, LogonUrl, RedirectedLoginUrl, Server, Client,
                LoginUser, LoginLanguage, AbapRuntimeVersion, IsBasicAuthentification, IsAccessibilityMode);
        }
    }
} // namespace com.sap.nw.nwbc.httpruntime.login.data

namespace com.sap.nw.nwbc.desktopagent.commands
{
    /// <summary>
    /// A command the agent reads from a client. It comes in the same XML as the commands the agent
    /// sends, so NdaCmd reads it (GetCmdName, GetValue, GetParameterValue).
    /// </summary>
    public class ShellCmd : NdaCmd
    {
    }
} // namespace com.sap.nw.nwbc.desktopagent.commands

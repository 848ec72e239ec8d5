namespace com.sap.nw.nwbc.desktopagent.runtime
{
    /// <summary>
    /// The agent's user interface side of the runtime; the runtime is created with it.
    /// </summary>
    public class NdaRuntimeUi
    {
    }
} // namespace com.sap.nw.nwbc.desktopagent.runtime

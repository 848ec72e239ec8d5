using com.sap.nw.nwbc.pipelib.NamedPipes;

namespace com.sap.nw.nwbc.desktopagent.pipe
{
    /// <summary>
    /// The agent's pipes: the server (NdaPipeServer) and the pipes it opens to clients (NdaPipeClient).
    /// </summary>
    public class NdaPipeBase : PipeBase
    {
    }
} // namespace com.sap.nw.nwbc.desktopagent.pipe

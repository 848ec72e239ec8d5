namespace com.sap.nw.nwbc.pipelib.NamedPipes
{
    /// <summary>
    /// What a server answers to a message; a client reads the answer into one.
    /// </summary>
    public class PipeAnswer : PipeResultMessage
    {
    }
} // namespace com.sap.nw.nwbc.pipelib.NamedPipes

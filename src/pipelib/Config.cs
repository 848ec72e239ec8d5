namespace com.sap.nw.nwbc.pipelib.NamedPipes
{
    /// <summary>
    /// The XML prefix of the messages' elements (e.g. "NwbcDA" in NwbcDA:param). Not set until a
    /// pipe server sets it; PipeResultMessage finds no params before that.
    /// </summary>
    public static class Config
    {
        private static string _globalXmlNs;

        public static void SetGlobalXML_NS(string prefix)
        {
            _globalXmlNs = prefix;
        }

        public static string GetGlobalXML_NS()
        {
            return _globalXmlNs;
        }
    }
}

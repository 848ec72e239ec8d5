using System.Collections.Generic;

namespace com.sap.nw.nwbc.pipelib.NamedPipes.Utils
{
    /// <summary>
    /// Parameter name to value, the value already encoded for XML (EncodingTools.EncodeForXml).
    /// </summary>
    public class EncodedParameterMap : Dictionary<string, string>
    {
    }
}

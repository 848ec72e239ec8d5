/*
 * Builds the agent's UTF-16 XML answer to a client command: the command name, the HRESULT as a
 * number and a text go into attributes of the Answer element, and optional already-encoded
 * parameters become param elements; the whole text is written into the PipeAnswer in the
 * constructor.
 */
using System.Collections.Generic;
using com.sap.nw.nwbc.desktopagent.utils;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.desktopagent.commands
{
    /// <summary>
    /// The agent's answer to one client command. The constructor writes the whole UTF-16 XML; the
    /// map's values are written as given, since they are already encoded.
    /// </summary>
    public class ShellCmdAnswer : PipeAnswer
    {
        /// <summary>
        /// Answer without parameters: the params element is written empty.
        /// </summary>
        public ShellCmdAnswer(string cmdName, Native.HResult hr, string text)
            : this(cmdName, hr, text, null)
        {
        }

        public ShellCmdAnswer(string cmdName, Native.HResult hr, string text, EncodedParameterMap encodedParamMap)
        {
            string pstrCmdText = "";

            pstrCmdText += "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n";
            pstrCmdText += " <NwbcDA:Answer name=\"" + EncodingTools.EncodeForXml(cmdName) + "\" hr=\"" + EncodingTools.EncodeForXml((int)hr)
                + "\" text=\"" + EncodingTools.EncodeForXml(text) + "\" xmlns:NwbcDA=\"http://www.w3.org/2001/XMLSchema\">\n";
            pstrCmdText += "\t <NwbcDA:params>\n";
            // A null map, as from the shorter constructor, leaves the params element empty.
            if (encodedParamMap != null)
            {
                foreach (KeyValuePair<string, string> param in encodedParamMap)
                {
                    // Only the key is encoded here; the map's iteration order decides the order of
                    // the elements.
                    pstrCmdText += "\t   <NwbcDA:param name=\"" + EncodingTools.EncodeForXml(param.Key) + "\">" + param.Value + "</NwbcDA:param>\n";
                }
            }
            pstrCmdText += "\t </NwbcDA:params>\n";
            pstrCmdText += " </NwbcDA:Answer>\n";

            var cmdText = System.Text.Encoding.Unicode.GetBytes(pstrCmdText);
            Write(cmdText, 0, cmdText.Length);
        }

        /// <summary>
        /// Sealed, so the constructor's Write call cannot reach an override in a subclass.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
} // namespace com.sap.nw.nwbc.desktopagent.commands

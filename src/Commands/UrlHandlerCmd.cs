/*
 * Builds outgoing pipe messages. Each constructor puts together an XML command document by string
 * concatenation: a root NwbcDA:Command element named after the request, and for most requests a
 * params element with one named param per argument. The document is encoded as UTF-16 bytes and
 * written into the message itself before the constructor returns, so a new instance already holds
 * its whole payload. UrlHandlerCmd only adds the request name constants.
 */
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.desktopagent.utils;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.remoting.implementation;

namespace com.sap.nw.nwbc.desktopagent.Commands
{
    /// <summary>
    /// Each of the four constants equals the name attribute written by the message class of the
    /// same name below.
    /// </summary>
    public class UrlHandlerCmd : ShellCmd
    {
        public const string UrlHandlerCmdGetInstanceCount = "UrlHandlerGetInstanceCount";
        public const string UrlHandlerCmdCheckSameConnection = "UrlHandlerCheckSameConnection";
        public const string UrlHandlerCmdGetConnectionForUrl = "UrlHandlerGetConnectionForUrl";
        public const string UrlHandlerCmdHandleShortcut = "UrlHandlerHandleShortcut";
    }


    /// <summary>
    /// Sends eight connection params in a fixed order. Each value passes through
    /// EncodingTools.EncodeForXml before it is placed between its tags.
    /// </summary>
    public class UrlHandlerCheckSameConnection : PipeMessage
    {
        public UrlHandlerCheckSameConnection(string serviceId, string systemId, string connectionName, string url, string connectionType,
            string client, string user, string language)
        {
            string pstrCmdText = "";

            // The declared UTF-16 encoding matches the Encoding.Unicode conversion at the end of
            // the constructor, so the bytes on the pipe agree with the declaration.
            pstrCmdText += "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n";
            pstrCmdText += " <NwbcDA:Command name=\"UrlHandlerCheckSameConnection\" xmlns:NwbcDA=\"http://www.w3.org/2001/XMLSchema\">\n";
            pstrCmdText += "\t <NwbcDA:params>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"serviceId\">";
            pstrCmdText += EncodingTools.EncodeForXml(serviceId);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"systemId\">";
            pstrCmdText += EncodingTools.EncodeForXml(systemId);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"connectionName\">";
            pstrCmdText += EncodingTools.EncodeForXml(connectionName);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"url\">";
            pstrCmdText += EncodingTools.EncodeForXml(url);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"connectionType\">";
            pstrCmdText += EncodingTools.EncodeForXml(connectionType);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"client\">";
            pstrCmdText += EncodingTools.EncodeForXml(client);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"user\">";
            pstrCmdText += EncodingTools.EncodeForXml(user);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"language\">";
            pstrCmdText += EncodingTools.EncodeForXml(language);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t </NwbcDA:params>\n";
            pstrCmdText += " </NwbcDA:Command>\n";

            // Encoding.Unicode gives two bytes per UTF-16 code unit, little-endian, with no byte
            // order mark. For example, "<?" becomes the four bytes 3C 00 3F 00.
            var cmdText = System.Text.Encoding.Unicode.GetBytes(pstrCmdText);
            // The whole document goes out in one Write call covering the full array, from offset 0
            // to its length.
            Write(cmdText, 0, cmdText.Length);
        }

        /// <summary>
        /// Sealed because the constructor calls Write. A further derived class cannot override it,
        /// so no override can run before that class's constructor has.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }

    public class UrlHandlerGetConnectionForUrl : PipeMessage
    {
        /// <summary>
        /// Carries a single url param.
        /// </summary>
        public UrlHandlerGetConnectionForUrl(string url)
        {
            string pstrCmdText = "";

            pstrCmdText += "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n";
            pstrCmdText += " <NwbcDA:Command name=\"UrlHandlerGetConnectionForUrl\" xmlns:NwbcDA=\"http://www.w3.org/2001/XMLSchema\">\n";
            pstrCmdText += "\t <NwbcDA:params>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"url\">";
            pstrCmdText += EncodingTools.EncodeForXml(url);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t </NwbcDA:params>\n";
            pstrCmdText += " </NwbcDA:Command>\n";

            var cmdText = System.Text.Encoding.Unicode.GetBytes(pstrCmdText);
            Write(cmdText, 0, cmdText.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }

    public class UrlHandlerGetInstanceCount : PipeMessage
    {
        /// <summary>
        /// Has no params element: the request is only the named root element.
        /// </summary>
        public UrlHandlerGetInstanceCount()
        {
            string pstrCmdText = "";

            pstrCmdText += "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n";
            pstrCmdText += " <NwbcDA:Command name=\"UrlHandlerGetInstanceCount\" xmlns:NwbcDA=\"http://www.w3.org/2001/XMLSchema\">\n";
            pstrCmdText += " </NwbcDA:Command>\n";

            var cmdText = System.Text.Encoding.Unicode.GetBytes(pstrCmdText);
            Write(cmdText, 0, cmdText.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }

    public class UrlHandlerHandleShortcut : PipeMessage
    {
        /// <summary>
        /// The window handle goes through the IntPtr overload of EncodeForXml. The argument type is
        /// cast to int, so it is sent as its underlying number and not as its member name.
        /// </summary>
        public UrlHandlerHandleShortcut(System.IntPtr wndHandle, string argument, ArgumentType type)
        {
            string pstrCmdText = "";

            pstrCmdText += "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n";
            pstrCmdText += " <NwbcDA:Command name=\"UrlHandlerHandleShortcut\" xmlns:NwbcDA=\"http://www.w3.org/2001/XMLSchema\">\n";
            pstrCmdText += "\t <NwbcDA:params>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"wndHandle\">";
            pstrCmdText += EncodingTools.EncodeForXml(wndHandle);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"argument\">";
            pstrCmdText += EncodingTools.EncodeForXml(argument);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t   <NwbcDA:param name=\"type\">";
            pstrCmdText += EncodingTools.EncodeForXml((int)type);
            pstrCmdText += "</NwbcDA:param>\n";
            pstrCmdText += "\t </NwbcDA:params>\n";
            pstrCmdText += " </NwbcDA:Command>\n";

            var cmdText = System.Text.Encoding.Unicode.GetBytes(pstrCmdText);
            Write(cmdText, 0, cmdText.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// The name attribute here is GetTraceLevel, without the UrlHandler prefix, and none of the
    /// UrlHandlerCmd constants holds it.
    /// </summary>
    public class UrlHandlerGetTraceLevel : PipeMessage
    {
        public UrlHandlerGetTraceLevel()
        {
            string pstrCmdText = "";

            pstrCmdText += "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n";
            pstrCmdText += " <NwbcDA:Command name=\"GetTraceLevel\" xmlns:NwbcDA=\"http://www.w3.org/2001/XMLSchema\">\n";
            pstrCmdText += " </NwbcDA:Command>\n";

            var cmdText = System.Text.Encoding.Unicode.GetBytes(pstrCmdText);
            Write(cmdText, 0, cmdText.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}

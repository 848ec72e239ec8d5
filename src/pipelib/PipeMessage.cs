/*
 * Holds a message's bytes and replays them as SAX-style callbacks. Parse decodes the whole buffer
 * as little-endian UTF-16 through ToArray, so Position does not matter. It walks the text with
 * XmlReader and calls StartElement, Characters and EndElement, which subclasses such as
 * PipeResultMessage override to collect data.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.pipelib.NamedPipes
{
    /// <summary>
    /// One message of a pipe: UTF-16 XML text, written into the stream by the sender's constructor
    /// or by ReadMessage.
    /// </summary>
    public class PipeMessage : MemoryStream
    {
        public bool WasAnswered { get; set; }

        /// <summary>
        /// Reads the bytes written so far, SAX style; a second call reports the same again.
        /// </summary>
        public void Parse()
        {
            // With default settings, malformed text or a DTD throws XmlException, and callbacks
            // already made stay made.
            using (XmlReader reader = XmlReader.Create(new StringReader(Encoding.Unicode.GetString(ToArray()))))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Captured before MoveToNextAttribute, because on an attribute these
                            // properties describe the attribute instead.
                            string namespaceUri = reader.NamespaceURI, localName = reader.LocalName, qName = reader.Name;
                            // For <a/> the reader yields no EndElement node, so the EndElement
                            // call below keeps starts and ends paired.
                            bool isEmpty = reader.IsEmptyElement;
                            var attributes = new Dictionary<string, string>();
                            while (reader.MoveToNextAttribute())
                            {
                                // Keys are qualified names, so namespace declarations such as
                                // xmlns:NwbcDA appear as well.
                                attributes[reader.Name] = reader.Value;
                            }
                            StartElement(namespaceUri, localName, qName, attributes);
                            if (isEmpty)
                            {
                                EndElement(namespaceUri, localName, qName);
                            }
                            break;
                        case XmlNodeType.EndElement:
                            EndElement(reader.NamespaceURI, reader.LocalName, reader.Name);
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                        // Whitespace between elements also reaches Characters; overrides must
                        // ignore text outside the elements they track.
                        case XmlNodeType.Whitespace:
                        case XmlNodeType.SignificantWhitespace:
                            Characters(reader.Value);
                            break;
                    }
                }
            }
        }

        protected virtual void StartElement(string namespaceUri, string localName, string qName, Dictionary<string, string> attributes)
        {
        }

        protected virtual void Characters(string text)
        {
        }

        protected virtual void EndElement(string namespaceUri, string localName, string qName)
        {
        }

        public void TraceVerbose(string prefix)
        {
            Log.Verbose(prefix, ": ", Encoding.Unicode.GetString(ToArray()));
        }
    }
} // namespace com.sap.nw.nwbc.pipelib.NamedPipes

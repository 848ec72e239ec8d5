using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.desktopagent.runtime;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// The connections of the landscape file named by the configuration, read once when created:
    /// &lt;Landscape&gt;&lt;Connection id="" name="" systemId="" url="" client="" user="" language="" type=""/&gt;&lt;/Landscape&gt;.
    /// A missing attribute reads as "", a missing or unknown type as SAP_SYSTEM.
    /// </summary>
    public class FederatedRuntime
    {
        private readonly List<Connection> _connections = new List<Connection>();

        public FederatedRuntime(NdaRuntimeUi runtimeUi)
        {
            string file = NwbcConfiguration.Instance.LandscapeFile;
            if (file == null)
            {
                return;
            }
            var document = new XmlDocument();
            document.Load(file);
            foreach (XmlElement entry in document.SelectNodes("/Landscape/Connection"))
            {
                ConnectionType type;
                if (!Enum.TryParse(entry.GetAttribute("type"), out type))
                {
                    type = ConnectionType.SAP_SYSTEM;
                }
                _connections.Add(new Connection
                {
                    LandscapeService = new LandscapeService { GUID = entry.GetAttribute("id") },
                    Name = entry.GetAttribute("name"),
                    SystemId = entry.GetAttribute("systemId"),
                    Url = entry.GetAttribute("url"),
                    Client = entry.GetAttribute("client"),
                    CurrentUser = entry.GetAttribute("user"),
                    Language = entry.GetAttribute("language"),
                    Type = type
                });
            }
            Log.Debug("Landscape file ", file, " holds ", _connections.Count, " connections");
        }

        public Connection FindConnection(string name)
        {
            return name.IsSet() ? _connections.FirstOrDefault(c => c.Name == name) : null;
        }

        public Connection FindConnectionById(string id)
        {
            return id.IsSet() ? _connections.FirstOrDefault(c => c.LandscapeService.GUID == id) : null;
        }

        /// <summary>
        /// The first connection whose url has the same scheme and authority (host and port) as url;
        /// null for a url that is no absolute URI.
        /// </summary>
        public Connection FindConnectionByUrl(string url)
        {
            Uri uri = ConvertUtils.CreateUriAndDotEscape(url);
            if (uri == null)
            {
                return null;
            }
            return _connections.FirstOrDefault(c =>
            {
                Uri connectionUri = ConvertUtils.CreateUriAndDotEscape(c.Url);
                return connectionUri != null && connectionUri.Scheme == uri.Scheme && connectionUri.Authority == uri.Authority;
            });
        }
    }
} // namespace com.sap.nw.nwbc.runtime.implementation

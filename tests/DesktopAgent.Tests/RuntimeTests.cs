/*
 * Checks how the agent tracks connections and login data, and how URLs map to connections. It does
 * this both through TestClient commands and by calling FederatedRuntime and SapNwbcUrl directly.
 * The loaded landscape is expected to define ERP and CRM connections, and the ERP values are
 * asserted field by field. Tests that need a connection with no landscape entry use GUID-based
 * names. One test sets the shared ControlCenter.FederatedRuntime to null and restores it in
 * finally, so the other tests still see the runtime.
 */
using System;
using com.sap.nw.nwbc.desktopagent;
using com.sap.nw.nwbc.desktopagent.Commands;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.util;
using Xunit;

namespace DesktopAgent.Tests
{
    public class RuntimeTests
    {
        /// <summary>
        /// Order matters: the values read with these keys are compared against an array in the same
        /// order.
        /// </summary>
        private static readonly string[] LoginKeys = { "RedirectedLoginUrl", "AbapRuntimeVersion", "LoginLanguage", "Client",
            "LoginUser", "Server", "LogonUrl", "ConnectionUrl", "IsBasicAuthentification", "IsAccessibilityMode" };

        /// <summary>
        /// Sends ShellWndSetConnectionName with type SAP_SYSTEM and an empty system id and
        /// language; client and user default to empty strings.
        /// </summary>
        private static void SetConnectionName(TestClient client, string wnd, string serviceId, string name, string url,
            string abapClient = "", string user = "")
        {
            client.Send("ShellWndSetConnectionName", "wndHandle", wnd, "serviceId", serviceId, "systemId", "",
                "connectionName", name, "type", "SAP_SYSTEM", "url", url, "client", abapClient, "user", user, "language", "");
        }

        [Fact]
        public void ConnectionStateIsClosedUntilLoginDataIsStored()
        {
            string other = "NoLandscape-" + Guid.NewGuid();
            using (var client = new TestClient())
            {
                SetConnectionName(client, client.CreateWindow(), "svc-crm", "CRM", "https://crm.example.com/sap");
                // A named connection with no stored login data reads Closed; after
                // ShellWndSetLoginData for that name it reads Connected.
                Assert.Equal("Closed", client.Send("ShellWndGetConnectionState", "connectionName", "CRM")["connectionState"]);
                client.Send("ShellWndSetLoginData", "ConnectionName", "CRM");
                Assert.Equal("Connected", client.Send("ShellWndGetConnectionState", "connectionName", "CRM")["connectionState"]);

                // Login data stored for a name with no window connection still leaves its state
                // Closed.
                client.Send("ShellWndSetLoginData", "ConnectionName", other);
                Assert.Equal("Closed", client.Send("ShellWndGetConnectionState", "connectionName", other)["connectionState"]);
            }
        }

        [Fact]
        public void CommandsBeforeTheRuntimeIsAssignedFindNoConnection()
        {
            FederatedRuntime runtime = ControlCenter.FederatedRuntime;
            using (var client = new TestClient())
            {
                // As while Initialize has not yet assigned the runtime (e.g. a configuration message is open).
                ControlCenter.FederatedRuntime = null;
                try
                {
                    string wnd = client.CreateWindow();
                    // Without a runtime, the state lookup reports Closed and setting a connection
                    // name is accepted. The URL lookup finds nothing, even for the CRM URL.
                    Assert.Equal("Closed", client.Send("ShellWndGetConnectionState", "connectionName", "ERP")["connectionState"]);
                    SetConnectionName(client, wnd, "svc-erp", "ERP", "https://erp.example.com:8443/sap/flp", "100", "ALICE");
                    Assert.Equal("false", client.Send(new UrlHandlerGetConnectionForUrl("https://crm.example.com/sap"))["foundConnection"]);
                }
                finally
                {
                    ControlCenter.FederatedRuntime = runtime;
                }
            }
        }

        [Fact]
        public void LoginDataIsStoredPerConnectionName()
        {
            string name = "Login-" + Guid.NewGuid();
            using (var client = new TestClient())
            {
                // Values containing & and < and a dotted version string are stored as given and
                // must come back unchanged.
                client.Send("ShellWndSetLoginData", "ConnectionName", name, "RedirectedLoginUrl", "https://r.example.com/a?b=1&c=<2>",
                    "AbapRuntimeVersion", "7.58", "LoginLanguage", "DE", "Client", "200", "LoginUser", "BOB", "Server", "srv",
                    "LogonUrl", "https://l.example.com", "ConnectionUrl", "https://c.example.com", "IsBasicAuthentification", "true",
                    "IsAccessibilityMode", "false");
                var answer = client.Send("ShellWndGetLoginData", "connectionName", name);
                Assert.Equal("true", answer["isLoginDataValid"]);
                Assert.Equal(name, answer["ConnectionName"]);
                Assert.Equal(new[] { "https://r.example.com/a?b=1&c=<2>", "7.58", "DE", "200", "BOB", "srv", "https://l.example.com",
                    "https://c.example.com", "true", "false" }, Array.ConvertAll(LoginKeys, k => answer[k]));

                // A name that was never stored reports isLoginDataValid false.
                Assert.Equal("false", client.Send("ShellWndGetLoginData", "connectionName", "Unknown-" + Guid.NewGuid())["isLoginDataValid"]);

                // Login data sent with an empty ConnectionName is not stored under the empty name.
                client.Send("ShellWndSetLoginData", "ConnectionName", "", "LoginUser", "EVE");
                Assert.Equal("false", client.Send("ShellWndGetLoginData", "connectionName", "")["isLoginDataValid"]);
            }
        }

        [Fact]
        public void GetConnectionForUrlPrefersLandscapeThenAgentWindows()
        {
            string solo = "Solo-" + Guid.NewGuid();
            string soloUrl = "https://" + Guid.NewGuid().ToString("N") + ".example.com/app";
            using (var client = new TestClient())
            {
                // One window matches the ERP landscape connection. The other has no service id and
                // a random host, so only the agent's window list can resolve it.
                SetConnectionName(client, client.CreateWindow(), "svc-erp", "ERP", "https://erp.example.com:8443/sap/flp", "100", "ALICE");
                SetConnectionName(client, client.CreateWindow(), "", solo, soloUrl);

                // The query and fragment are ignored when matching, and the answer carries the
                // landscape entry's service id, system id and name.
                var answer = client.Send(new UrlHandlerGetConnectionForUrl("https://erp.example.com:8443/sap/flp?sap-client=100#x"));
                Assert.Equal(new[] { "true", "svc-erp", "ERP", "ERP" },
                    new[] { answer["foundConnection"], answer["serviceId"], answer["systemId"], answer["name"] });

                // A deeper path and a query under the solo URL still match, and the service id
                // comes back empty.
                answer = client.Send(new UrlHandlerGetConnectionForUrl(soloUrl + "/start?sap-language=EN"));
                Assert.Equal(new[] { "true", "", solo }, new[] { answer["foundConnection"], answer["serviceId"], answer["name"] });

                Assert.Equal("false", client.Send(new UrlHandlerGetConnectionForUrl("https://unknown.example.com/sap"))["foundConnection"]);
            }
        }

        [Fact]
        public void SapNwbcUrlSplitsLoginUrlAndQuery()
        {
            // Two client parameters differ only in case, and the test expects 200, the later one.
            // The user value has its percent escapes and + decoded, and the query and fragment are
            // cut from LoginUrl.
            var url = new SapNwbcUrl("https://erp.example.com:8443/sap/flp?SAP-Client=100&sap-user=J%C3%BCrgen+M&sap-language=EN&connectionType=SAP_SYSTEM&sap-client=200#frag");
            Assert.Equal(new[] { "https://erp.example.com:8443/sap/flp", "200", "Jürgen M", "EN", "SAP_SYSTEM" },
                new[] { url.LoginUrl, url.AbapClient, url.User, url.Language, url.ConnectionType });

            // Unknown parameters are skipped, and a sap-user without = yields an empty user.
            url = new SapNwbcUrl("https://erp.example.com/sap?other=1&sap-user");
            Assert.Equal(new[] { "https://erp.example.com/sap", "", "", "", "" },
                new[] { url.LoginUrl, url.AbapClient, url.User, url.Language, url.ConnectionType });

            // Unparsable, empty and null input leave every part empty and do not throw.
            foreach (string bad in new[] { "not a url", "", null })
            {
                url = new SapNwbcUrl(bad);
                Assert.Equal("", url.LoginUrl + url.AbapClient + url.User + url.Language + url.ConnectionType);
            }
        }

        [Fact]
        public void FederatedRuntimeFindsLandscapeConnections()
        {
            // Agent.Center is accessed only so the control center is in place before
            // ControlCenter.FederatedRuntime is read.
            Agent.Center.ToString();
            var runtime = ControlCenter.FederatedRuntime;

            Connection erp = runtime.FindConnection("ERP");
            Assert.Equal(new[] { "svc-erp", "ERP", "https://erp.example.com:8443/sap/flp", "100", "ALICE", "EN" },
                new[] { erp.LandscapeService.GUID, erp.SystemId, erp.Url, erp.Client, erp.CurrentUser, erp.Language });
            Assert.Equal(ConnectionType.SAP_SYSTEM, runtime.FindConnection("CRM").Type);
            // Name lookup is case-sensitive, and null finds nothing.
            Assert.Null(runtime.FindConnection("erp"));
            Assert.Null(runtime.FindConnection(null));

            // Lookup by service id returns the same Connection object; unknown and empty ids
            // return null.
            Assert.Same(erp, runtime.FindConnectionById("svc-erp"));
            Assert.Null(runtime.FindConnectionById("svc-none"));
            Assert.Null(runtime.FindConnectionById(""));

            // URL lookup ignores host case, path and query. An explicit https default port also
            // matches CRM.
            Assert.Same(erp, runtime.FindConnectionByUrl("https://ERP.example.com:8443/other?sap-client=1"));
            Assert.Equal("CRM", runtime.FindConnectionByUrl("https://crm.example.com:443/x").Name);
            // A missing port, another scheme, another port, invalid text or null all fail to
            // match.
            foreach (string other in new[] { "https://erp.example.com/sap/flp", "http://erp.example.com:8443/sap/flp",
                "https://erp.example.com:8444/sap/flp", "not a url", null })
            {
                Assert.Null(runtime.FindConnectionByUrl(other));
            }
        }
    }
}

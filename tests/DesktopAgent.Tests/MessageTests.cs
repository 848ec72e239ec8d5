/*
 * Drives the agent's command handling end to end through TestClient. Send delivers a named command
 * with name/value pairs and returns the Answer, and Next reads commands the agent pushes back. The
 * helpers keep the tests short: Count asks for the instance count, Expect checks a pushed
 * command's name and values, and Ptr turns a handle string into an IntPtr for direct lookups in
 * Agent.Center. Count is also called with its result ignored, after commands whose effects the
 * test then inspects directly. The tests cover window and tab bookkeeping, matching a connection
 * for reuse, routing window commands to the client that registered the window, relaying
 * persisted-data and configuration changes, and the trace level.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using com.sap.nw.nwbc.desktopagent.Commands;
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.remoting.implementation;
using Xunit;

namespace DesktopAgent.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// Checks the answer's name, then parses the count value; int.Parse throws on non-numeric
        /// text, which fails the test.
        /// </summary>
        private static int Count(TestClient client)
        {
            Answer answer = client.Send(new UrlHandlerGetInstanceCount());
            Assert.Equal("UrlHandlerGetInstanceCount", answer.Name);
            return int.Parse(answer["count"]);
        }

        /// <summary>
        /// nameValues holds pairs: index i is a name and i + 1 its expected value. Each name must
        /// be present, and the name doubles as the assertion message.
        /// </summary>
        private static void Expect(NdaCmd cmd, string name, params string[] nameValues)
        {
            Assert.NotNull(cmd);
            Assert.Equal(name, cmd.GetCmdName());
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                Assert.True(cmd.GetValue(nameValues[i], out string value), nameValues[i]);
                Assert.Equal(nameValues[i + 1], value);
            }
        }

        /// <summary>
        /// Handles travel as decimal strings; parsing them as long keeps 64-bit values intact.
        /// </summary>
        private static IntPtr Ptr(string handle)
        {
            return new IntPtr(long.Parse(handle));
        }

        [Fact]
        public void KeepsWindowsAndTheirTabs()
        {
            using (var client = new TestClient())
            {
                // A fresh handle from Agent.NewHandle, with the current process id given as the
                // window's owner.
                string handle = Agent.NewHandle();
                string pid = Process.GetCurrentProcess().Id.ToString();
                Assert.Equal("ShellWndCreated", client.Send("ShellWndCreated", "wndHandle", handle, "processId", pid).Name);
                int count = Count(client);
                // A second ShellWndCreated for the same handle must not add another instance.
                client.Send("ShellWndCreated", "wndHandle", handle, "processId", pid);
                Assert.Equal(count, Count(client));

                // t1 starts active and t2 inactive. ShellSetActiveTab then moves the active flag
                // to t2, which the IsActive checks below confirm.
                client.Send("ShellTabAdded", "wndHandle", handle, "tabId", "t1", "title", "One", "isActive", "true");
                client.Send("ShellTabAdded", "wndHandle", handle, "tabId", "t2", "title", "Two", "isActive", "false");
                client.Send("ShellSetActiveTab", "wndHandle", handle, "tabId", "t2");
                Assert.Equal("ShellTabTitleChanged", client.Send("ShellTabTitleChanged", "wndHandle", handle, "tabId", "t1", "title", "Uno").Name);
                // The result is ignored; the call only waits until the earlier commands are
                // handled, before the window data is read directly.
                Count(client);
                // The same tabs object is checked again after ShellTabRemoved, so the test expects
                // this to be the window's live collection, not a copy.
                var tabs = Agent.Center.WndHandler.GetWndData(Ptr(handle)).Tabs;
                Assert.Equal(new[] { "t1", "t2" }, tabs.Keys.OrderBy(k => k));
                Assert.Equal("Uno", tabs["t1"].Title);
                Assert.False(tabs["t1"].IsActive);
                Assert.True(tabs["t2"].IsActive);

                client.Send("ShellTabRemoved", "wndHandle", handle, "tabId", "t2");
                Count(client);
                Assert.Equal(new[] { "t1" }, tabs.Keys);

                // Closing removes the window, so the count drops one below the value taken after
                // the window was created.
                Assert.Equal("ShellWndClosed", client.Send("ShellWndClosed", "wndHandle", handle).Name);
                Assert.Equal(count - 1, Count(client));
            }
        }

        [Fact]
        public void FindsAWindowToReuse()
        {
            using (var client = new TestClient())
            {
                string handle = client.CreateWindow();
                // Registers the window's connection with a service id, system id, URL, client and
                // user, which the lookups below are matched against.
                client.Send("ShellWndSetConnectionName", "wndHandle", handle, "serviceId", "svc-msgtest", "systemId", "MSGT",
                    "connectionName", "MsgTest", "type", "SAP_SYSTEM", "url", "https://msgtest.example.net:44380/sap/bc/ui2",
                    "client", "321", "user", "MSGUSER", "language", "DE");
                // Sends UrlHandlerCheckSameConnection with a fixed connection name, type and
                // language, and joins reuseConnection and wndHandle into one string, so a miss
                // reads as "false 0".
                Func<string, string, string, string, string, string> same = (serviceId, systemId, url, abapClient, user) =>
                {
                    Answer answer = client.Send(new UrlHandlerCheckSameConnection(serviceId, systemId, "msgtest-none", url, "SAP_SYSTEM", abapClient, user, "EN"));
                    Assert.Equal("UrlHandlerCheckSameConnection", answer.Name);
                    return answer["reuseConnection"] + " " + answer["wndHandle"];
                };

                // Expected outcomes, in order. The same service id with matching client and user
                // reuses the window. A different service id with the same system id reuses it. The
                // same scheme, host and port with another path and query reuses it. The same host
                // without the port does not. A different client or a different user with the same
                // service id does not.
                Assert.Equal("true " + handle, same("svc-msgtest", null, null, "321", "MSGUSER"));
                Assert.Equal("true " + handle, same("svc-msgtest-other", "MSGT", null, null, null));
                Assert.Equal("true " + handle, same(null, null, "https://msgtest.example.net:44380/other?x=1", "321", null));
                Assert.Equal("false 0", same(null, null, "https://msgtest.example.net/sap/bc/ui2", null, null));
                Assert.Equal("false 0", same("svc-msgtest", null, null, "999", "MSGUSER"));
                Assert.Equal("false 0", same("svc-msgtest", null, null, "321", "OTHER"));
            }
        }

        [Fact]
        public void SendsWindowCommandsToTheOwningClientOnly()
        {
            using (var owner = new TestClient())
            using (var other = new TestClient())
            {
                // owner registers two windows under process id 1 and other registers its own
                // window, so commands aimed at owner's windows have to be routed by handle, not by
                // sender.
                string own = Agent.NewHandle();
                string own2 = Agent.NewHandle();
                owner.Send("ShellWndCreated", "wndHandle", own, "processId", "1");
                owner.Send("ShellWndCreated", "wndHandle", own2, "processId", "1");
                // Waits until owner's registrations are handled before other refers to those
                // windows.
                Count(owner);
                string others = other.CreateWindow();

                // other asks for a shortcut on owner's window. The pushed HandleShortcut must
                // reach owner, with the argument unchanged, including its & and angle brackets,
                // and the type sent as 1.
                Assert.Equal("UrlHandlerHandleShortcut",
                    other.Send(new UrlHandlerHandleShortcut(Ptr(own), "https://h.example.net/?a=1&b=<2>", ArgumentType.FILE)).Name);
                // other activates its own window, then both of owner's windows. Owner is expected
                // to see one RefreshJumplist, for own only.
                other.Send("ShellWndActivated", "wndHandle", others);
                Assert.Equal("ShellWndActivated", other.Send("ShellWndActivated", "wndHandle", own).Name);
                other.Send("ShellWndActivated", "wndHandle", own2);
                Count(other);
                // Called directly on the control center for owner's window. The OK case is checked
                // for every entry field; the Cancel case is checked only for its two flags.
                Agent.Center.SendGuiConnectionCreated(Ptr(own), DialogResult.OK, true, "New & old", "app.msgtest.example.net", "00", "MGT", "/H/r/");
                Agent.Center.SendGuiConnectionCreated(Ptr(own), DialogResult.Cancel, false, "d", "a", "01", "MGU", "");

                Expect(owner.Next(), "HandleShortcut", "wndHandle", own, "argument", "https://h.example.net/?a=1&b=<2>", "type", "1");
                Expect(owner.Next(), "RefreshJumplist", "wndHandle", own);
                Expect(owner.Next(), "ConnectionEntryCreated", "result", "true", "landscapeModified", "true", "description", "New & old",
                    "appserver", "app.msgtest.example.net", "instanceNumber", "00", "sysId", "MGT", "router", "/H/r/");
                Expect(owner.Next(), "ConnectionEntryCreated", "result", "false", "landscapeModified", "false");
                // Nothing arriving within 300 ms shows that owner got no further commands.
                Assert.Null(owner.Next(300));
                NdaCmd cmd;
                // other may receive jump-list refreshes, but no other command.
                while ((cmd = other.Next(300)) != null)
                {
                    Assert.Equal("RefreshJumplist", cmd.GetCmdName());
                }
            }
        }

        [Fact]
        public void RelaysPersistedDataAndConfigChanges()
        {
            using (var sender = new TestClient())
            using (var other = new TestClient())
            {
                // A round trip on other before sender starts, so other is connected when the
                // changes are broadcast.
                Count(other);
                sender.Send("ShellPersistedDataChanged", "ServiceID", "svc-msgtest", "DataType", "CACHE_LOCAL", "RefreshState", "START");
                // An unknown DataType and an unknown RefreshState are expected to be dropped:
                // neither client receives a RefreshPersistedData for them.
                sender.Send("ShellPersistedDataChanged", "ServiceID", "svc-msgtest", "DataType", "BOGUS", "RefreshState", "START");
                sender.Send("ShellPersistedDataChanged", "ServiceID", "svc-msgtest", "DataType", "TRACE", "RefreshState", "BOGUS");
                // With SendBackToSender true, this change also goes back to sender; the first
                // change, without it, reaches only other.
                sender.Send("ShellPersistedDataChanged", "ServiceID", "svc-msgtest2", "DataType", "TRACE", "RefreshState", "END", "SendBackToSender", "true");
                // The value contains < and &, to check that it is relayed unchanged.
                Assert.Equal("ShellCfgPropertyChanged", sender.Send("ShellCfgPropertyChanged", "PropertyID", "msgtest.prop", "NewValue", "a<b&c").Name);
                // Waits until all the commands above are handled before the pushed commands are
                // read.
                Count(sender);

                Expect(other.Next(), "RefreshPersistedData", "ServiceID", "svc-msgtest", "DataType", "CACHE_LOCAL", "RefreshState", "START");
                Expect(other.Next(), "RefreshPersistedData", "ServiceID", "svc-msgtest2", "DataType", "TRACE", "RefreshState", "END");
                Expect(other.Next(), "ConfigPropertyChanged", "PropertyID", "msgtest.prop", "NewValue", "a<b&c");
                Expect(sender.Next(), "RefreshPersistedData", "ServiceID", "svc-msgtest2", "DataType", "TRACE", "RefreshState", "END");
                Assert.Null(sender.Next(300));
                Assert.Null(other.Next(300));
            }
        }

        [Fact]
        public void SetsTheTraceLevel()
        {
            using (var client = new TestClient())
            {
                try
                {
                    Assert.Equal("SetTraceLevel", client.Send("SetTraceLevel", "traceLevel", "Warning").Name);
                    Answer answer = client.Send(new UrlHandlerGetTraceLevel());
                    Assert.Equal("GetTraceLevel", answer.Name);
                    Assert.Equal("Warning", answer["traceLevel"]);
                    // An unknown level name is ignored, and the earlier Warning level stays.
                    client.Send("SetTraceLevel", "traceLevel", "Loudest");
                    Assert.Equal("Warning", client.Send(new UrlHandlerGetTraceLevel())["traceLevel"]);
                }
                finally
                {
                    // Restores Off and checks it, because the trace level is shared agent state.
                    client.Send("SetTraceLevel", "traceLevel", "Off");
                    Assert.Equal("Off", client.Send(new UrlHandlerGetTraceLevel())["traceLevel"]);
                }
            }
        }
    }
}

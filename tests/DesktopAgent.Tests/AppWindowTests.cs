/*
 * Checks AppWindow's connection tree against live agent traffic, and ShellWndHandler's lookup of
 * windows by connection. The first test drives the shared agent through two TestClients and reads
 * AppWindow's private controls by reflection; the second builds a ShellWndHandler directly.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.desktopagent.controlcenter;
using com.sap.nw.nwbc.desktopagent.UI;
using Xunit;

namespace DesktopAgent.Tests
{
    public class AppWindowTests
    {
        /// <summary>
        /// Reads a private AppWindow field by name, so renaming treeView, logTextBox or the buttons
        /// breaks these tests at run time.
        /// </summary>
        private static T Field<T>(AppWindow w, string name)
        {
            return (T)typeof(AppWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
        }

        [Fact]
        public void TreeListsConnectionsAndItsActionsReachTheOwningClient()
        {
            // The window is created, shown and later closed on the agent's UI thread, the thread
            // that owns its controls.
            AppWindow w = Agent.OnUi(() => { var x = new AppWindow(Agent.Center); x.Show(); return x; });
            try
            {
                using (var ca = new TestClient())
                using (var cb = new TestClient())
                {
                    // Connection names carry the window handle, which is unique within the
                    // process, so they never match connections that other tests leave on the
                    // shared agent.
                    string ha = ca.CreateWindow(), hb = cb.CreateWindow(), a = "AWT-A" + ha, b = "AWT-B" + hb;
                    ca.Send("ShellWndSetConnectionName", "wndHandle", ha, "serviceId", "svc-" + a, "connectionName", a, "client", "100");
                    ca.Send("ShellTabAdded", "wndHandle", ha, "tabId", "ta", "title", "Home", "isActive", "true");
                    cb.Send("ShellWndSetConnectionName", "wndHandle", hb, "serviceId", "svc-" + b, "connectionName", b);
                    cb.Send("ShellTabAdded", "wndHandle", hb, "tabId", "tb", "title", "Inbox", "isActive", "false");

                    var tree = Field<TreeView>(w, "treeView");
                    Func<string, string> path = key => Agent.OnUi(() =>
                    {
                        // Find searches node Names recursively; the path then walks Parent links
                        // up to the root, e.g. tab key h/ta under window h under connection c
                        // gives c>h>h/ta.
                        TreeNode[] found = tree.Nodes.Find(key, true);
                        string p = null;
                        for (TreeNode n = found.Length > 0 ? found[0] : null; n != null; n = n.Parent)
                        {
                            p = n.Name + (p == null ? "" : ">" + p);
                        }
                        return p;
                    });
                    // The tree is polled for up to 5000 ms instead of being read right after the
                    // answers.
                    Assert.True(SpinWait.SpinUntil(() => path(ha + "/ta") != null && path(hb + "/tb") != null, 5000));
                    // A connection with a client shows as its name plus the client in parentheses;
                    // one without a client shows as the bare name.
                    Assert.Equal(a + " (100)>" + ha + ">" + ha + "/ta", path(ha + "/ta"));
                    Assert.Equal(b + ">" + hb + ">" + hb + "/tb", path(hb + "/tb"));
                    Assert.True(SpinWait.SpinUntil(() => Agent.OnUi(() => Field<TextBox>(w, "logTextBox").Text.Contains(b)), 5000));

                    Action<string, string> click = (key, button) => Agent.OnUi(() =>
                    {
                        tree.SelectedNode = tree.Nodes.Find(key, true)[0];
                        Field<Button>(w, button).PerformClick();
                        // OnUi takes a Func, so the action returns a dummy value.
                        return 0;
                    });
                    click(ha + "/ta", "closeTabButton");
                    NdaCmd cmd = ca.Next();
                    Assert.Equal("CloseTab", cmd?.GetCmdName());
                    string wnd, tab;
                    cmd.GetValue("wndHandle", out wnd);
                    cmd.GetValue("tabId", out tab);
                    Assert.Equal(ha + "/ta", wnd + "/" + tab);

                    // Closing all on connection b must reach only its owner cb; ca then waits 1000
                    // ms and must receive nothing.
                    click(b, "closeAllButton");
                    Assert.Equal("CloseAll", cb.Next()?.GetCmdName());
                    Assert.Null(ca.Next(1000));
                }
            }
            finally
            {
                Agent.OnUi(() => { w.Close(); return 0; });
            }
        }

        [Fact]
        public void WndHandlesMatchesServiceIdAndTheDisplayNameOfConnections()
        {
            var handler = new ShellWndHandler();
            handler.AddShellWindow((IntPtr)1, 1);
            handler.AddShellWindow((IntPtr)2, 1);
            WndData erp = handler.GetWndData((IntPtr)1), crm = handler.GetWndData((IntPtr)2);
            erp.ServiceId = "svc-erp";
            erp.ConnectionName = "ERP";
            erp.Client = "100";
            crm.ServiceId = "svc-crm";
            crm.ConnectionName = "CRM";
            crm.Client = "";

            // An empty Client adds no suffix, and WndHandles matches either the display name or
            // the service id, but not the bare name of a connection that has a client.
            Assert.Equal(new[] { "ERP (100)", "CRM" }, handler.Connections());
            Assert.Equal(new[] { (IntPtr)1 }, handler.WndHandles("ERP (100)"));
            Assert.Equal(new[] { (IntPtr)2 }, handler.WndHandles("CRM"));
            Assert.Equal(new[] { (IntPtr)2 }, handler.WndHandles("svc-crm"));
            Assert.Empty(handler.WndHandles("ERP"));
        }
    }
}

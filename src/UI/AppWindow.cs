/*
 * Shows ControlCenter's view of client windows and tabs in a tree and lets the user send window
 * and tab commands to them. The form subscribes to three ControlCenter events and marshals each
 * onto the UI thread, where the tree is rebuilt from ShellWndHandler under that object's lock and
 * trace and connection-state lines are appended to the log. Buttons read the tag of the selected
 * node and call the matching ControlCenter send method; closing the form removes the
 * subscriptions.
 */
using System;
using System.Windows.Forms;
using com.sap.nw.nwbc.desktopagent.controlcenter;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.desktopagent.UI
{
    /// <summary>
    /// Tray window: the connections with their windows and tabs, a log of traces and connection
    /// states, and the actions on the selected node. Node tags: connection name (string), window
    /// handle (IntPtr), tab (TabData).
    /// </summary>
    public class AppWindow : Form
    {
        private readonly ControlCenter _controlCenter;

        public AppWindow(ControlCenter controlCenter)
        {
            _controlCenter = controlCenter;
            InitializeComponent();
            // The tree is filled once directly, because events raised before the handle exists are
            // dropped by OnUiThread.
            RefreshTree();
            _controlCenter.ShellWndChanged += OnShellWndChanged;
            _controlCenter.TraceChanged += OnTraceChanged;
            _controlCenter.ConnectionStateChanged += OnConnectionStateChanged;
        }

        // The events come from pool threads; the window data is read on the UI thread only.
        private void OnUiThread(MethodInvoker action)
        {
            // BeginInvoke needs a window handle, so events before the window is created or after
            // it is destroyed are discarded; BeginInvoke queues the action and returns without
            // blocking the raising thread.
            if (IsHandleCreated)
            {
                BeginInvoke(action);
            }
        }

        private void OnShellWndChanged()
        {
            OnUiThread(RefreshTree);
        }

        private void OnTraceChanged(string traceText)
        {
            OnUiThread(() => logTextBox.AppendText(traceText + Environment.NewLine));
        }

        private void OnConnectionStateChanged(string serviceId, ConnectionState state)
        {
            OnUiThread(() => logTextBox.AppendText("Connection " + serviceId + ": " + state + Environment.NewLine));
        }

        private void AppWindowFormClosed(object sender, FormClosedEventArgs e)
        {
            // Without this, ControlCenter would keep referencing the closed form and keep calling
            // its handlers.
            _controlCenter.ShellWndChanged -= OnShellWndChanged;
            _controlCenter.TraceChanged -= OnTraceChanged;
            _controlCenter.ConnectionStateChanged -= OnConnectionStateChanged;
        }

        /// <summary>
        /// Rebuilds the tree; a node with the key of the selected one is selected again.
        /// </summary>
        private void RefreshTree()
        {
            // Node keys are the connection name, the handle as text, or handle/tabId, so a key
            // names the same item across rebuilds.
            string selectedKey = (treeView.SelectedNode != null) ? treeView.SelectedNode.Name : null;
            ShellWndHandler wndHandler = _controlCenter.WndHandler;
            // BeginUpdate suppresses repainting while all nodes are cleared and added again;
            // EndUpdate below redraws once.
            treeView.BeginUpdate();
            treeView.Nodes.Clear();
            // The pipe reader threads change the window data under this lock (ControlCenter).
            lock (wndHandler)
            foreach (string connection in wndHandler.Connections())
            {
                TreeNode connNode = treeView.Nodes.Add(connection, connection);
                foreach (IntPtr handle in wndHandler.WndHandles(connection))
                {
                    WndData wndData = wndHandler.GetWndData(handle);
                    if (wndData == null)
                    {
                        // A handle listed for the connection but without WndData is left out of
                        // the tree.
                        continue;
                    }
                    // The connection node takes its tag from its windows; a connection with no
                    // window shown keeps a null tag.
                    connNode.Tag = wndData.ConnectionName;
                    TreeNode wndNode = connNode.Nodes.Add(handle.ToString(), wndData.Title + " [" + handle + "]");
                    wndNode.Tag = handle;
                    foreach (TabData tab in wndData.Tabs.Values)
                    {
                        // Example: an active tab titled Home with id 7 shows as "* Home [7]".
                        string text = (tab.IsActive ? "* " : "") + tab.Title + " [" + tab.Id + "]";
                        wndNode.Nodes.Add(handle + "/" + tab.Id, text).Tag = tab;
                    }
                }
            }
            treeView.ExpandAll();
            // Find searches all levels and the first match is selected; if the item is gone,
            // nothing is selected.
            TreeNode[] found = (selectedKey != null) ? treeView.Nodes.Find(selectedKey, true) : new TreeNode[0];
            treeView.SelectedNode = (found.Length > 0) ? found[0] : null;
            treeView.EndUpdate();
        }

        private object SelectedTag()
        {
            return (treeView.SelectedNode != null) ? treeView.SelectedNode.Tag : null;
        }

        private void ActivateClick(object sender, EventArgs e)
        {
            // Only window nodes carry an IntPtr tag, so with a connection or tab selected the
            // button does nothing.
            if (SelectedTag() is IntPtr wndHandle)
            {
                _controlCenter.SendActivateWindow(wndHandle);
            }
        }

        private void CloseWindowClick(object sender, EventArgs e)
        {
            if (SelectedTag() is IntPtr wndHandle)
            {
                _controlCenter.SendCloseWindow(wndHandle);
            }
        }

        private void NewTabClick(object sender, EventArgs e)
        {
            if (SelectedTag() is IntPtr wndHandle)
            {
                _controlCenter.SendAddNewTab(wndHandle);
            }
        }

        private void SelectTabClick(object sender, EventArgs e)
        {
            // Tab nodes carry TabData, which supplies both the owning window handle and the tab
            // id.
            if (SelectedTag() is TabData tab)
            {
                _controlCenter.SendSelectTab(tab.WndHandle, tab.Id);
            }
        }

        private void CloseTabClick(object sender, EventArgs e)
        {
            if (SelectedTag() is TabData tab)
            {
                _controlCenter.SendCloseTab(tab.WndHandle, tab.Id);
            }
        }

        // A connection node closes that connection; any other selection, or none, closes all.
        private void CloseAllClick(object sender, EventArgs e)
        {
            // The as-cast yields null for an IntPtr or TabData tag, the same as with no selection.
            _controlCenter.SendCloseAll(SelectedTag() as string);
        }

        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.TextBox logTextBox;
        private System.Windows.Forms.FlowLayoutPanel buttonPanel;
        private System.Windows.Forms.Button activateButton;
        private System.Windows.Forms.Button closeWindowButton;
        private System.Windows.Forms.Button newTabButton;
        private System.Windows.Forms.Button selectTabButton;
        private System.Windows.Forms.Button closeTabButton;
        private System.Windows.Forms.Button closeAllButton;

        /// <summary>
        /// Docking is laid out from the back of the z-order, so buttonPanel (added last) takes the
        /// top, logTextBox the bottom, and treeView (added first) fills what is left; HideSelection
        /// false keeps the selected node visible while a button has focus.
        /// </summary>
        private void InitializeComponent()
        {
            this.treeView = new System.Windows.Forms.TreeView();
            this.logTextBox = new System.Windows.Forms.TextBox();
            this.buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.activateButton = new System.Windows.Forms.Button();
            this.closeWindowButton = new System.Windows.Forms.Button();
            this.newTabButton = new System.Windows.Forms.Button();
            this.selectTabButton = new System.Windows.Forms.Button();
            this.closeTabButton = new System.Windows.Forms.Button();
            this.closeAllButton = new System.Windows.Forms.Button();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // treeView
            // 
            this.treeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView.HideSelection = false;
            this.treeView.Name = "treeView";
            // 
            // logTextBox
            // 
            this.logTextBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.logTextBox.Multiline = true;
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logTextBox.Size = new System.Drawing.Size(584, 150);
            // 
            // buttonPanel
            // 
            this.buttonPanel.AutoSize = true;
            this.buttonPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.activateButton,
            this.closeWindowButton,
            this.newTabButton,
            this.selectTabButton,
            this.closeTabButton,
            this.closeAllButton});
            this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.buttonPanel.Name = "buttonPanel";
            // 
            // activateButton
            // 
            this.activateButton.AutoSize = true;
            this.activateButton.Name = "activateButton";
            this.activateButton.Text = "Activate";
            this.activateButton.Click += new System.EventHandler(this.ActivateClick);
            // 
            // closeWindowButton
            // 
            this.closeWindowButton.AutoSize = true;
            this.closeWindowButton.Name = "closeWindowButton";
            this.closeWindowButton.Text = "Close window";
            this.closeWindowButton.Click += new System.EventHandler(this.CloseWindowClick);
            // 
            // newTabButton
            // 
            this.newTabButton.AutoSize = true;
            this.newTabButton.Name = "newTabButton";
            this.newTabButton.Text = "New tab";
            this.newTabButton.Click += new System.EventHandler(this.NewTabClick);
            // 
            // selectTabButton
            // 
            this.selectTabButton.AutoSize = true;
            this.selectTabButton.Name = "selectTabButton";
            this.selectTabButton.Text = "Select tab";
            this.selectTabButton.Click += new System.EventHandler(this.SelectTabClick);
            // 
            // closeTabButton
            // 
            this.closeTabButton.AutoSize = true;
            this.closeTabButton.Name = "closeTabButton";
            this.closeTabButton.Text = "Close tab";
            this.closeTabButton.Click += new System.EventHandler(this.CloseTabClick);
            // 
            // closeAllButton
            // 
            this.closeAllButton.AutoSize = true;
            this.closeAllButton.Name = "closeAllButton";
            this.closeAllButton.Text = "Close all";
            this.closeAllButton.Click += new System.EventHandler(this.CloseAllClick);
            // 
            // AppWindow
            // 
            this.ClientSize = new System.Drawing.Size(584, 461);
            this.Controls.Add(this.treeView);
            this.Controls.Add(this.logTextBox);
            this.Controls.Add(this.buttonPanel);
            this.Name = "AppWindow";
            this.Text = "Desktop Agent";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.AppWindowFormClosed);
            this.buttonPanel.ResumeLayout(false);
            this.buttonPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

/*
 * Hidden Windows Forms window that coordinates every client shell process through the named pipe
 * "nwbc-desktop-agent". Pipe reader threads deliver commands that are dispatched by name. One-way
 * commands update the shared window, tab, login and cookie records in ShellWndHandler and the
 * process list in NwbcProcHandler. Request commands fill an EncodedParameterMap that goes back to
 * the caller. Both paths lock _wndHandler, and state changes are announced through events raised
 * via NDA.Thread.BeginRun. The Send methods push commands the other way, to one client or to all
 * of them. When the last client process exits, the registered cleanups run and the process kills
 * itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.desktopagent.controlcenter;
using com.sap.nw.nwbc.desktopagent.pipe;
using com.sap.nw.nwbc.desktopagent.runtime;
using com.sap.nw.nwbc.desktopagent.utils;
using com.sap.nw.nwbc.httpruntime.login.data;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.desktopagent.UI;
using com.sap.nw.nwbc.desktopagent.cookies;

namespace com.sap.nw.nwbc.desktopagent
{
    /// <summary>
    /// The form is never visible: InitializeComponent sets zero opacity, no border, no taskbar
    /// button and a minimized state. It exists to own the tray icon, its menu and the window handle
    /// that SetBalloonTip marshals onto. NdaRuntimeUi and FederatedRuntime are static, so a second
    /// instance would replace the objects that the first one reads.
    /// </summary>
    public class ControlCenter : Form

    {
        /// <summary>
        /// Server side of the named pipe. Its events deliver the clients' commands, and every Send
        /// method of this class goes out through it.
        /// </summary>
        private readonly NdaPipeServer _pipeServer = new NdaPipeServer();
        /// <summary>
        /// Not readonly because PipeServerPipeInitialized disposes it and sets it to null once the
        /// server pipe is up, so any later use must expect null.
        /// </summary>
        private NdaPipeClient _pipeClient = new NdaPipeClient();
        /// <summary>
        /// Static and assigned only in Initialize after the configuration has loaded; it is null
        /// until then.
        /// </summary>
        internal static NdaRuntimeUi NdaRuntimeUi;
        /// <summary>
        /// Null until Initialize completes, which is why the answer and command handlers reach it
        /// with the ?. operator and treat null as "connection not found".
        /// </summary>
        public static FederatedRuntime FederatedRuntime;
        /// <summary>
        /// Registry of shell windows, their tabs, connection data and login data. It also serves as
        /// the lock object that serializes the pipe handlers, so new code that touches it from a
        /// pipe thread must take the same lock.
        /// </summary>
        private readonly ShellWndHandler _wndHandler = new ShellWndHandler();
        /// <summary>
        /// Tracks client process ids and the windows of each process. Its NwbcProcessExited event
        /// drives the shutdown in OnNwbcProcessExited.
        /// </summary>
        private readonly NwbcProcHandler _procHandler = new NwbcProcHandler();

        // records the file type which need to be removed after all BC processes are closed.
        private List<PersistedDataType> _clearFilesOnExit = new List<PersistedDataType>();

        /// <summary>
        /// Order matters here. InitializeComponent must run first because the tray icon uses
        /// m_Menu. Every pipe event is subscribed before the server thread starts, so no early
        /// command or PipeInitialized callback is missed. Initialize is started last.
        /// </summary>
        public ControlCenter()
        {
            InitializeComponent();
            // Get the last selected tracelevel, only trace mode will be reset per cfg, always off as default
            LogInfrastructure.TraceLevel = Settings.INSTANCE.FetchEnum("LastSelectedTraceLevel", TraceLevel.Off);
            using (new Footprint())
            {
                // disable client balloon if it is not enabled in the configuration
                Boolean enableClientBallon = ConfigManager.Instance.ReadValue<Boolean>(ConfigEntry.ENABLE_SHELL_BALLON);
                // Replaces the icon that InitializeComponent built, and the replacement is the one
                // SetBalloonTip and Dispose use. Visibility follows ENABLE_SHELL_BALLON, so with
                // that entry off no tray icon is shown.
                _notifyIcon = new NotifyIcon
                {
                    Visible = enableClientBallon,
                    Icon = new Icon(this.GetType(), "Icon.ico"),
                    ContextMenuStrip = m_Menu
                };
                // Subscribed before any process id can be added, so the exit of the last client
                // process always reaches the shutdown logic.
                _procHandler.NwbcProcessExited += OnNwbcProcessExited;

                // ChangeWindowMessageFilter with MSGFLT_ADD lets this message id pass the User
                // Interface Privilege Isolation filter, so processes at a lower integrity level
                // can still send it to this process.
                Native.ChangeWindowMessageFilter(0x0006, Native.MSGFLT_ADD);
                // Same filter change for the second message id.
                Native.ChangeWindowMessageFilter(0x0112, Native.MSGFLT_ADD);

                // One-way commands from clients go to OnShellCmdReceived.
                _pipeServer.ShellCmdReceived += OnShellCmdReceived;
                _pipeServer.TraceChanged += OnTraceChanged;
                // The initial client's trace text is forwarded as well, until
                // PipeServerPipeInitialized disposes that client.
                _pipeClient.TraceChanged += OnTraceChanged;
                // Commands that expect a reply go to OnPipeShellCmdAnswer, which fills the map
                // that is sent back.
                _pipeServer.EventAnswered += OnPipeShellCmdAnswer;
                // Fired per client pipe that ends; OnPipeClosed drops that client's windows.
                _pipeServer.PipeClosed += OnPipeClosed;
                _pipeServer.PipeInitialized += PipeServerPipeInitialized;
                VerboseTrace("Create new pipe server in NdaPipeServer thread");
                // CreatePipe runs on its own foreground thread so the constructor is not blocked.
                // As a result, the handlers run off the UI thread, which is why they lock
                // _wndHandler and why SetBalloonTip marshals with BeginInvoke.
                var dataReceiverThread = new Thread(() => _pipeServer.CreatePipe("nwbc-desktop-agent")) { Name = "NdaPipeServer" };
                dataReceiverThread.Start();
                // Initialize is async void, so the constructor returns before NdaRuntimeUi and
                // FederatedRuntime are assigned. Pipe commands that arrive before then find no
                // runtime connection.
                Initialize();
            }
        }

        /// <summary>
        /// async void, so the constructor cannot catch an exception thrown after the await. The two
        /// runtime objects exist only once configuration loading has finished. NdaRuntimeUi must be
        /// created first because FederatedRuntime takes it as its constructor argument.
        /// </summary>
        private async void Initialize()
        {
            var messageBox = new ConfigurationMessageDialog();
            // The dialog instance is handed to the configuration loader, which can use it for its
            // messages.
            await NwbcConfiguration.Initialize(messageBox);

            NdaRuntimeUi = new NdaRuntimeUi();
            FederatedRuntime = new FederatedRuntime(NdaRuntimeUi);
        }

        /// <summary>
        /// Shared by the server pipe and the initial client pipe. Both route their trace text
        /// straight into TraceChanged without writing it to the log, unlike VerboseTrace.
        /// </summary>
        private void OnTraceChanged(String tracetext)
        {
            FireTraceChanged(tracetext);
        }


        /// <summary>
        /// A null or empty name selects the overload without a connection name; any other value is
        /// passed on to the overload that takes the name.
        /// </summary>
        public void SendCloseAll(String connectionName)
        {
            using (new Footprint())
            {
                if (String.IsNullOrEmpty(connectionName))
                {
                    _pipeServer.SendCloseAllCmd();
                }
                else
                {
                    _pipeServer.SendCloseAllCmd(connectionName);
                }
            }
        }

        /// <summary>
        /// Forwards the handle unchanged to the pipe server. Like the other window and tab wrappers
        /// below, it does not check the handle against _wndHandler first.
        /// </summary>
        public void SendCloseWindow(IntPtr wndHandle)
        {
            using (new Footprint())
            {
                _pipeServer.SendCloseWndCmd(wndHandle);
            }
        }

        /// <summary>
        /// Same pattern: the activation request carries only the window handle.
        /// </summary>
        public void SendActivateWindow(IntPtr wndHandle)
        {
            using (new Footprint())
            {
                _pipeServer.SendActivateWndCmd(wndHandle);
            }
        }

        /// <summary>
        /// Same pattern, forwarding the handle of the window that should get a new tab.
        /// </summary>
        public void SendAddNewTab(IntPtr wndHandle)
        {
            using (new Footprint())
            {
                _pipeServer.SendAddNewTabCmd(wndHandle);
            }
        }

        /// <summary>
        /// tabId is passed as received; OnCmdTabAdded stores the ids that clients report.
        /// </summary>
        public void SendSelectTab(IntPtr wndHandle, string tabId)
        {
            using (new Footprint())
            {
                _pipeServer.SendSelectTabCmd(wndHandle, tabId);
            }
        }

        public void SendCloseTab(IntPtr wndHandle, string tabId)
        {
            using (new Footprint())
            {
                _pipeServer.SendCloseTabCmd(wndHandle, tabId);
            }
        }

        /// <summary>
        /// Passes the dialog outcome and the entered system values unchanged, so the client owning
        /// shellWndHandle receives them in a single command.
        /// </summary>
        public void SendGuiConnectionCreated(IntPtr shellWndHandle, DialogResult result, Boolean landscapeModified, String description, String appserver,
            String instanceNumber, String sysId, String router)
        {
            using (new Footprint())
            {
                _pipeServer.SendGuiConnectionCreated(shellWndHandle, result, landscapeModified, description, appserver,
                    instanceNumber, sysId, router);
            }
        }

        /// <summary>
        /// Sends a command to one or all connected Business Client processes to refresh/reload the persisted data of a given data type.
        /// </summary>
        /// <param name="handler">Pipe handler of a Business Client. If null, the command will be broadcasted to all processes. If set, the command will be sent to a particular process (@see sendBackToSender parameter).</param>
        /// <param name="serviceId">Service ID (or URL) of the connection for which the refresh/reload command should be executed.</param>
        /// <param name="dataType">Data type of the persisted data to be refreshed/(re-)loaded.</param>
        /// <param name="refreshState">Start or end of refresh/(re-)loading operation.</param>
        /// <param name="sendBackToSender">If true and if a valid handler is set, the refresh/reload command will also be sent back to the handler's process.</param>
        public void SendRefreshPersistedData(NdaPipeHandler handler, String serviceId, PersistedDataType dataType, RefreshDataState refreshState, Boolean sendBackToSender)
        {
            using (new Footprint())
            {
                // OnCmdPersistedDataChanged reuses this method to relay a client's notice to the
                // other clients.
                _pipeServer.SendRefreshPersistedDataCmd(handler, serviceId, dataType, refreshState, sendBackToSender);
            }
        }

        /// <summary>
        /// Sends a command to one or all connected Business Client processes to change the value of a given configuration property.
        /// </summary>
        /// <param name="handler">Pipe handler of a Business Client. If null, the command will be broadcasted to all processes. If set, the command will be sent to a particular process.</param>
        /// <param name="propertyId">Name of property to be changed.</param>
        /// <param name="newValue">New property value.</param>
        public void SendCfgPropertyChanged(NdaPipeHandler handler, String propertyId, String newValue)
        {
            using (new Footprint())
            {
                // OnCmdCfgPropertyChanged relays a client's property change through this method
                // without altering the values.
                _pipeServer.SendCfgPropertyChangedCmd(handler, propertyId, newValue);
            }
        }

        /// <summary>
        /// Runs once the server pipe is ready. The cleanup is queued through NDA.Thread.BeginRun
        /// rather than done inside the event callback.
        /// </summary>
        private void PipeServerPipeInitialized(object sender, EventArgs e)
        {
            // Create a Clientpipe and try to close the initial pipe client itself. Afterwards the pipe client is not needed anymore.
            NDA.Thread.BeginRun(new Task(delegate(TaskState state, Object[] args)
            {
                VerboseTrace("Close initial pipe client.");
                _pipeClient.ClosePipe();
                _pipeClient.Dispose();
                // From here on _pipeClient is null, and no other member of this class uses it
                // afterwards.
                _pipeClient = null;
            }));
        }

        /// <summary>
        /// BeginInvoke throws while the form has no window handle, so tips requested before the
        /// handle exists are dropped silently. The timeout is in milliseconds: callers use 5000 for
        /// process, window and connection events and 1000 for tab and cookie events.
        /// </summary>
        private void SetBalloonTip(string text, Int32 timeout)
        {
            // Called from pipe reader threads: the tray icon is used on the UI thread.
            if (IsHandleCreated)
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    // Setting the text and showing the tip happen in one UI-thread delegate, so
                    // another queued tip cannot change the text between the two steps.
                    _notifyIcon.BalloonTipText = text;
                    _notifyIcon.ShowBalloonTip(timeout);
                });
            }
        }

        /// <summary>
        /// Called when a client's pipe ends. Every window that the handler recorded is removed from
        /// the registry, the pipe is disposed and listeners are told. Process records in
        /// _procHandler are not changed here.
        /// </summary>
        private void OnPipeClosed(NdaPipeHandler handler)
        {
            // The lock covers only the removal loop; disposal, the balloon and the change event
            // run after it is released.
            lock (_wndHandler)
            foreach (IntPtr wndHandle in handler.WndHandles)
            {
                _wndHandler.RemoveShellWindow(wndHandle);
            }
            // Disposal comes after the loop because the loop still reads handler.WndHandles.
            handler.DisposeClientPipe();
            SetBalloonTip("Client pipe closed", 5000);
            // Raised once for the whole batch instead of once per removed window.
            FireShellWndChanged();
        }

        /// <summary>
        /// Dispatches one-way commands by name. A name that matches no case is ignored without a
        /// reply or trace. While one command holds the lock, commands from other clients wait, so a
        /// handler must not block on work that needs this lock from another thread.
        /// </summary>
        private void OnShellCmdReceived(NdaPipeHandler handler, ShellCmd cmd)
        {
            // The reader threads of all clients call in at once: one at a time works on the window data.
            lock (_wndHandler)
            switch (cmd.GetCmdName())
            {
                case "NwbcProcCreated":
                    OnCmdProcCreated(cmd);
                    break;

                case "ShellWndCreated":
                    OnCmdWndCreated(cmd);
                    break;

                case "ShellWndActivated":
                    OnCmdWndActivated(cmd);
                    break;

                case "ShellTabAdded":
                    OnCmdTabAdded(cmd);
                    break;

                case "ShellTabRemoved":
                    OnCmdTabRemoved(cmd);
                    break;

                case "ShellSetActiveTab":
                    OnCmdSetActiveTab(cmd);
                    break;

                case "ShellTabTitleChanged":
                    OnCmdTabTitleChanged(cmd);
                    break;

                case "ShellWndClosed":
                    OnCmdWndClosed(cmd);
                    break;

                case "ShellWndSetConnectionName":
                    OnCmdSetConnectionName(cmd);
                    break;

                case "ShellWndSetLoginData":
                    OnCmdSetLoginData(cmd);
                    break;

                case "ShellWndTitleChanged":
                    OnCmdWndTitleChanged(cmd);
                    break;

                case "ShellWndCookieAdded":
                    OnCmdCookieAdded(cmd);
                    break;

                case "SetTraceLevel":
                    OnCmdSetTraceLevel(cmd);
                    break;

                // Only these last three handlers receive the pipe handler, because they relay to
                // other clients or log the sender's name.
                case "ShellPersistedDataChanged":
                    OnCmdPersistedDataChanged(handler, cmd);
                    break;

                case "ShellCfgPropertyChanged":
                    OnCmdCfgPropertyChanged(handler, cmd);
                    break;

                case "ShellClearFilesOnExit":
                    OnCmdClearFilesOnExit(handler, cmd);
                    break;
            }
        }

        /// <summary>
        /// Handles commands that need an answer. Each case first creates the map when the caller
        /// passed null, then adds named, XML-encoded values. A command name that matches no case
        /// leaves the map untouched, possibly null.
        /// </summary>
        private void OnPipeShellCmdAnswer(ShellCmd cmd, ref EncodedParameterMap encodedParamMap)
        {
            // Built before the lock so the Footprint can carry the command name.
            string traceString = "NdaControlCenter.OnPipeShellCmdAnswer(\"" + cmd.GetCmdName() + "\")";
            // Uses the same lock as OnShellCmdReceived, so answers read the registry between, not
            // during, updates from other clients.
            lock (_wndHandler)
            using (new Footprint(traceString))
            {
                switch (cmd.GetCmdName())
                {
                    // Reports Closed unless the runtime knows the connection and login data has
                    // also been stored for its name; only then is the runtime's live state
                    // returned. Example: a connection found in FederatedRuntime for which no
                    // ShellWndSetLoginData arrived answers "Closed".
                    case "ShellWndGetConnectionState":
                        {
                            if (encodedParamMap == null) { encodedParamMap = new EncodedParameterMap(); }

                            String connectionName;
                            cmd.GetValue("connectionName", out connectionName);
                            // A null FederatedRuntime, while configuration is still loading, is
                            // treated like an unknown connection.
                            Connection conn = FederatedRuntime?.FindConnection(connectionName);
                            if (conn != null)
                            {
                                String connectionState = Enum.GetName(typeof(ConnectionState), ConnectionState.Closed);
                                // The NwbcControlCenter knows about further logon data of a connection only
                                // after all connections are closed (within OnCmdWndClosed()).
                                if (_wndHandler.GetLoginData(connectionName) != null)
                                {
                                    connectionState = Enum.GetName(typeof(ConnectionState), conn.Status.State);
                                }
                                // The state travels as the enum member name, for example "Closed",
                                // not as its number.
                                encodedParamMap.Add("connectionState", EncodingTools.EncodeForXml(connectionState));
                                VerboseTrace("Return value for ShellWndGetConnectionState is: " + connectionState);
                            }
                            else
                            {
                                encodedParamMap.Add("connectionState", EncodingTools.EncodeForXml(Enum.GetName(typeof(ConnectionState),ConnectionState.Closed)));
                                VerboseTrace("Return value for ShellWndGetConnectionState is: " + ConnectionState.Closed);
                            }
                            break;
                        }
                    // isLoginDataValid tells the client whether the other keys follow; when it is
                    // false, no other key is added.
                    case "ShellWndGetLoginData":
                        {
                            if (encodedParamMap == null) { encodedParamMap = new EncodedParameterMap(); }

                            String connectionName;
                            cmd.GetValue("connectionName", out connectionName);
                            // Looks up the data stored by OnCmdSetLoginData under the same
                            // connection name.
                            LoginData loginData = _wndHandler.GetLoginData(connectionName);
                            if (loginData != null)
                            {
                                encodedParamMap.Add("isLoginDataValid", EncodingTools.EncodeForXml(true));
                                encodedParamMap.Add("RedirectedLoginUrl", EncodingTools.EncodeForXml(loginData.RedirectedLoginUrl));
                                encodedParamMap.Add("AbapRuntimeVersion", EncodingTools.EncodeForXml(loginData.AbapRuntimeVersion));
                                encodedParamMap.Add("LoginLanguage", EncodingTools.EncodeForXml(loginData.LoginLanguage));
                                encodedParamMap.Add("Client", EncodingTools.EncodeForXml(loginData.Client));
                                encodedParamMap.Add("LoginUser", EncodingTools.EncodeForXml(loginData.LoginUser));
                                encodedParamMap.Add("Server", EncodingTools.EncodeForXml(loginData.Server));
                                encodedParamMap.Add("LogonUrl", EncodingTools.EncodeForXml(loginData.LogonUrl));
                                encodedParamMap.Add("ConnectionUrl", EncodingTools.EncodeForXml(loginData.ConnectionUrl));
                                encodedParamMap.Add("IsBasicAuthentification", EncodingTools.EncodeForXml(loginData.IsBasicAuthentification));
                                encodedParamMap.Add("IsAccessibilityMode", EncodingTools.EncodeForXml(loginData.IsAccessibilityMode));
                                encodedParamMap.Add("ConnectionName", EncodingTools.EncodeForXml(loginData.ConnectionName));
                                VerboseTrace("Return value for ShellWndGetLoginData is: " + loginData);
                            }
                            else
                            {
                                encodedParamMap.Add("isLoginDataValid", EncodingTools.EncodeForXml(false));
                                VerboseTrace("Return value for ShellWndGetLoginData is: Invalid");
                            }
                            break;
                        }
                    // Counts all registered windows across every client, through GetWndCount.
                    case "UrlHandlerGetInstanceCount":
                        {
                            if (encodedParamMap == null) { encodedParamMap = new EncodedParameterMap(); }

                            int count = _wndHandler.GetWndCount();
                            encodedParamMap.Add("count", EncodingTools.EncodeForXml(count));
                            VerboseTrace("Return value for UrlHandlerCmdGetInstanceCount is: " + count);
                            break;
                        }
                    // Finds a connection for a URL in three steps. First the runtime's full list
                    // is searched by login URL. Then the hit is passed to
                    // _wndHandler.FindConnection, whose result replaces it. Only if that yields
                    // null is the window registry searched by URL, client, connection type, user
                    // and language.
                    case "UrlHandlerGetConnectionForUrl":
                        {
                            if (encodedParamMap == null) { encodedParamMap = new EncodedParameterMap(); }

                            String url;
                            cmd.GetValue("url", out url);
                            // Parsed once; its LoginUrl, ConnectionType, AbapClient, User and
                            // Language drive every lookup below.
                            SapNwbcUrl nwbcUrl = new SapNwbcUrl(url);

                            // Fetch all connections from federated runtime.
                            Connection connection = FederatedRuntime?.FindConnectionByUrl(nwbcUrl.LoginUrl);
                            if (connection != null)
                            {
                                VerboseTrace("Found suitable connection in complete connections list: " + connection);
                            }
                            else
                            {
                                VerboseTrace("Can't find a suitable connection");
                            }

                            // Fetch connections from desktop agent connection list, which prefered.
                            connection = _wndHandler.FindConnection(connection);
                            if (connection != null)
                            {
                                VerboseTrace("Found the connection also in desktop agent connection list: " + connection);
                            }
                            else
                            {
                                VerboseTrace("Can't find a suitable connection in desktop agent list");
                            }

                            ConnectionType type;
                            String typeString = nwbcUrl.ConnectionType.ToString();
                            // The URL's connection type is matched by member name; a name with no
                            // match falls back to SAP_SYSTEM.
                            if (!Enum.TryParse(typeString, out type))
                            {
                                type = ConnectionType.SAP_SYSTEM;
                            }

                            // Kept only to choose the trace message below.
                            Boolean connectionFoundInAgentList = (connection != null);
                            // The fallback search runs only when the two earlier steps gave null.
                            connection = connection ?? _wndHandler.FindConnectionByUrl(nwbcUrl.LoginUrl, nwbcUrl.AbapClient, type, nwbcUrl.User, nwbcUrl.Language);

                            if (connection != null && !connectionFoundInAgentList)
                            {
                                VerboseTrace("Finally found the connection because of the URL in the desktop agent list: " + connection);
                            }
                            else if (connection == null)
                            {
                                VerboseTrace("Finally can't find any suitable connection in all lists");
                            }

                            if (connection != null)
                            {
                                // A connection without a landscape service reports an empty
                                // serviceId instead of null.
                                String serviceId = (connection.LandscapeService != null) ? connection.LandscapeService.GUID : "";

                                encodedParamMap.Add("foundConnection", EncodingTools.EncodeForXml(true));
                                encodedParamMap.Add("serviceId", EncodingTools.EncodeForXml(serviceId));
                                encodedParamMap.Add("systemId", EncodingTools.EncodeForXml(connection.SystemId));
                                encodedParamMap.Add("name", EncodingTools.EncodeForXml(connection.Name));

                                VerboseTrace("Return value for UrlHandlerCmdGetConnectionForUrl is foundConnection = true (systemId: " + connection.SystemId + "; Name: " + connection.Name);
                            }
                            else
                            {
                                encodedParamMap.Add("foundConnection", EncodingTools.EncodeForXml(false));
                                VerboseTrace("Return value for UrlHandlerCmdGetConnectionForUrl is foundConnection = false");
                            }
                            break;
                        }

                    // Asks whether an open window already serves the described connection so the
                    // caller can reuse it. The reply always carries wndHandle, which is
                    // IntPtr.Zero when no window matches.
                    case "UrlHandlerCheckSameConnection":
                        {
                            if (encodedParamMap == null) { encodedParamMap = new EncodedParameterMap(); }

                            String serviceId;
                            cmd.GetValue("serviceId", out serviceId);
                            String systemId;
                            cmd.GetValue("systemId", out systemId);
                            String connectionName;
                            cmd.GetValue("connectionName", out connectionName);
                            String url;
                            cmd.GetValue("url", out url);
                            String connectionTypeString;
                            cmd.GetValue("connectionType", out connectionTypeString);
                            String client;
                            cmd.GetValue("client", out client);
                            String userId;
                            cmd.GetValue("user", out userId);
                            String language;
                            cmd.GetValue("language", out language);

                            // When systemId is not set per IsSet, connectionName takes its place.
                            // OnCmdSetConnectionName applies the same rule when it stores
                            // WndData.SystemId, so both sides compare the same kind of value.
                            systemId = systemId.IsSet() ? systemId : connectionName;

                            ConnectionType type;
                            // A missing or unparseable type defaults to SAP_SYSTEM, as in the URL
                            // lookup above.
                            if (!Enum.TryParse(connectionTypeString, out type))
                            {
                                type = ConnectionType.SAP_SYSTEM;
                            }

                            // All seven values take part in the match, so a window that differs
                            // only in client, user or language is not reused.
                            WndData wndData = _wndHandler.GetWndData(serviceId, systemId, url, type, client, userId, language);
                            if (wndData != null)
                            {
                                encodedParamMap.Add("wndHandle", EncodingTools.EncodeForXml(wndData.WndHandle));
                                encodedParamMap.Add("reuseConnection", EncodingTools.EncodeForXml(true));
                                VerboseTrace("Return value for UrlHandlerCmdCheckSameConnection is: reuseConnection = true; wndHandle = " + wndData.WndHandle.ToString());
                            }
                            else
                            {
                                encodedParamMap.Add("wndHandle", EncodingTools.EncodeForXml(IntPtr.Zero));
                                encodedParamMap.Add("reuseConnection", EncodingTools.EncodeForXml(false));
                                VerboseTrace("Return value for UrlHandlerCmdCheckSameConnection is: reuseConnection = false");
                            }
                            break;
                        }

                    // Returns the level as its enum name, the form that OnCmdSetTraceLevel parses.
                    case "GetTraceLevel":
                        {
                            if (encodedParamMap == null) { encodedParamMap = new EncodedParameterMap(); }

                            TraceLevel traceLevel = LogInfrastructure.TraceLevel;
                            encodedParamMap.Add("traceLevel", EncodingTools.EncodeForXml(traceLevel.ToString()));
                            VerboseTrace("Return value for ShellCmdGetTraceLevel is: " + traceLevel);
                            break;
                        }
                    // Returns the Cookie header values that are stored for a connection and URL,
                    // read from the store that OnCmdCookieAdded fills.
                    case "ShellWndGetCookiesForUrl":
                        {
                            if (encodedParamMap == null) { encodedParamMap = new EncodedParameterMap(); }

                            String connectionName;
                            cmd.GetValue("connectionName", out connectionName);
                            String url;
                            cmd.GetValue("url", out url);

                            // A connection without a cookie store has no cookie data. With a
                            // store, new Uri throws on an invalid or null URL.
                            ICookieStoreInternal cookieStoreInternal = GlobalCookieHandler.Instance.CookieStoreCollection.GetCookieStoreInternal(connectionName);
                            List<ICookieData> cookieDatas = cookieStoreInternal?.GetCookieDatasForUrl(new Uri(url));
                            if (cookieDatas != null)
                            {
                                encodedParamMap.Add("isCookieDataValid", EncodingTools.EncodeForXml(true));
                                // cookieCount is sent before the numbered keys, so the client
                                // knows how many to read. Example: two cookies give cookieCount 2,
                                // Cookie1 and Cookie2.
                                encodedParamMap.Add("cookieCount", EncodingTools.EncodeForXml(cookieDatas.Count));
                                int i = 1;
                                foreach (ICookieData cookieData in cookieDatas)
                                {
                                    // Numbering starts at 1, and String.Concat turns "Cookie" and
                                    // 1 into "Cookie1".
                                    encodedParamMap.Add(String.Concat("Cookie", i), EncodingTools.EncodeForXml(cookieData.CookieHeader));
                                    i++;
                                }
                                VerboseTrace("Return value for ShellWndGetCookiesForUrl is: " + cookieDatas);
                            }
                            else
                            {
                                encodedParamMap.Add("isCookieDataValid", EncodingTools.EncodeForXml(false));
                                VerboseTrace("Return value for ShellWndGetCookiesForUrl is: Invalid");
                            }
                            break;
                        }
                }
            }
        }

        #region command handlers

        /// <summary>
        /// Records a new client process id. The balloon shows only when AddNwbcProcess reports that
        /// the id was added.
        /// </summary>
        private void OnCmdProcCreated(ShellCmd cmd)
        {
            using (new Footprint())
            {
                int procId;
                cmd.GetParameterValue("processId", out procId);
                if (_procHandler.AddNwbcProcess(procId))
                {
                    SetBalloonTip("New NWBC process created", 5000);
                }
            }
        }

        /// <summary>
        /// Registers the window and then links its WndData to the owning process, so the process
        /// handler knows each process's windows. When AddShellWindow returns false, no link, event
        /// or balloon follows.
        /// </summary>
        private void OnCmdWndCreated(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                int procId;
                cmd.GetParameterValue("processId", out procId);

                if (_wndHandler.AddShellWindow(wndHandle, procId))
                {
                    // Reads back the entry that AddShellWindow just created, so the process holds
                    // the same WndData object as the registry.
                    WndData wndData = _wndHandler.GetWndData(wndHandle);
                    _procHandler.AddWindowToProcess(procId, wndData);
                    FireShellWndChanged();
                    SetBalloonTip("New NWBC window detected", 5000);
                }
            }
        }

        /// <summary>
        /// Makes the given window the active one. Listeners and the balloon fire only when the
        /// handle changed. The taskbar and jumplist refresh goes out only when the new window
        /// belongs to another process than the previous one.
        /// </summary>
        private void OnCmdWndActivated(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                // Read before SetActiveWnd overwrites it, since the comparison below needs the
                // previous window.
                WndData oldWndData = _wndHandler.GetActiveWnd();
                _wndHandler.SetActiveWnd(wndHandle);
                WndData wndData = _wndHandler.GetWndData(wndHandle);

                // If either window is unknown, for example on the first activation, the active
                // window is still set but nothing is announced.
                if (oldWndData != null && wndData != null)
                {
                    if (oldWndData.WndHandle != wndData.WndHandle)
                    {
                        FireShellWndChanged();
                        SetBalloonTip("New NWBC window activated", 1000);
                    }

                    if (oldWndData.ProcessId != wndData.ProcessId)
                    {
                        VerboseTrace("Need to inform new acticated process window to change the taskbar/jumplist content");
                        _pipeServer.SendRefreshTaskbarJumplistCmd(wndHandle);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the tabAdded command.
        /// </summary>
        private void OnCmdTabAdded(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                String tabId;
                cmd.GetParameterValue("tabId", out tabId);
                String title;
                cmd.GetParameterValue("title", out title);
                Boolean isActive;
                cmd.GetParameterValue("isActive", out isActive);

                // isActive comes from the client, so the registry can mark the new tab as selected
                // in the same step.
                _wndHandler.AddTab(wndHandle, tabId, title, isActive);
                FireShellWndChanged();
                SetBalloonTip("New tab added: " + title, 1000);
            }
        }

        /// <summary>
        /// Removes a tab by id. The balloon shows the tab id, since no title is sent with this
        /// command.
        /// </summary>
        private void OnCmdTabRemoved(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                String tabId;
                cmd.GetParameterValue("tabId", out tabId);

                _wndHandler.RemoveTab(wndHandle, tabId);
                FireShellWndChanged();
                SetBalloonTip("Remove tab: " + tabId, 1000);
            }
        }

        /// <summary>
        /// Selects a tab by id and notifies listeners; the id is used as received.
        /// </summary>
        private void OnCmdSetActiveTab(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                String tabId;
                cmd.GetParameterValue("tabId", out tabId);

                _wndHandler.SetActiveTab(wndHandle, tabId);
                FireShellWndChanged();
                SetBalloonTip("New tab selected: " + tabId, 1000);
            }
        }

        /// <summary>
        /// Stores a new tab title; unlike the window title update, this one raises the change
        /// event.
        /// </summary>
        private void OnCmdTabTitleChanged(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                String tabId;
                cmd.GetParameterValue("tabId", out tabId);
                String title;
                cmd.GetParameterValue("title", out title);

                _wndHandler.SetTabTitle(wndHandle, tabId, title);
                FireShellWndChanged();
                SetBalloonTip("Tab title changed", 1000);
            }
        }

        /// <summary>
        /// Removes a closed window and reports Closed for its service once no window for that
        /// service is left. Example: with two windows on one service, closing the first raises no
        /// state event and closing the second raises Closed.
        /// </summary>
        private void OnCmdWndClosed(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                WndData wndData = _wndHandler.GetWndData(wndHandle);
                // Read before removal because the registry entry is gone afterwards.
                String serviceId = wndData.ServiceId;

                _wndHandler.RemoveShellWindow(wndHandle);
                _procHandler.RemoveWindowFromProcess(wndData.ProcessId, wndData);
                FireShellWndChanged();
                // WndHandles(serviceId) is queried after the removal, so a count of zero means the
                // closed window was the last one for that service.
                if (_wndHandler.WndHandles(serviceId).Count == 0)
                {
                    FireConnectionStateChanged(serviceId, ConnectionState.Closed);
                }
                SetBalloonTip("NWBC window closed", 5000);
                VerboseTrace("Current count of still opened NWBC windows: " + _wndHandler.GetWndCount().ToString());
            }
        }

        /// <summary>
        /// Stores the connection that a window has logged on to, then marks both the window and the
        /// runtime connection Connected.
        /// </summary>
        private void OnCmdSetConnectionName(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                String systemId;
                cmd.GetParameterValue("systemId", out systemId);
                String serviceId;
                cmd.GetParameterValue("serviceId", out serviceId);
                String connectionName;
                cmd.GetParameterValue("connectionName", out connectionName);
                String type;
                cmd.GetParameterValue("type", out type);
                String url;
                cmd.GetParameterValue("url", out url);
                String client;
                cmd.GetParameterValue("client", out client);
                String user;
                cmd.GetParameterValue("user", out user);
                String language;
                cmd.GetParameterValue("language", out language);

                WndData wndData = _wndHandler.GetWndData(wndHandle);
                if (wndData != null)
                {
                    wndData.ServiceId = serviceId;
                    // Same fallback as in UrlHandlerCheckSameConnection: an unset systemId is
                    // replaced by connectionName.
                    wndData.SystemId = systemId.IsSet() ? systemId : connectionName;
                    wndData.ConnectionName = connectionName;
                    ConnectionType cnType;
                    // An unparseable type leaves the window's earlier Type in place.
                    if (Enum.TryParse(type, out cnType))
                    {
                        wndData.Type = cnType;
                    }
                    wndData.Url = url;
                    wndData.Client = client;
                    wndData.User = user;
                    wndData.Language = language;
                    wndData.State = ConnectionState.Connected;
                }
                else
                {
                    Log.Warn("OnCmdSetConnectionName: WndData not found");
                }

                // The name lookup runs when the id lookup returns null. While FederatedRuntime is
                // null, both lookups give null and the state step is skipped.
                Connection conn = FederatedRuntime?.FindConnectionById(serviceId) ?? FederatedRuntime?.FindConnection(connectionName);
                if (conn != null)
                {
                    conn.SetStatus(ConnectionState.Connected);
                    // Reports the state read back from the connection after SetStatus, not the
                    // constant that was set.
                    FireConnectionStateChanged(serviceId, conn.Status.State);
                }

                // Listeners are notified even when no WndData was found.
                FireShellWndChanged();
                SetBalloonTip("NWBC successfully connected against " + connectionName, 5000);
            }
        }

        private void OnCmdSetLoginData(ShellCmd cmd)
        {
            using (new Footprint())
            {
                // A null result means the message could not be converted, and nothing is stored.
                var loginData = NdaObjectConverter.PipeMessageToLoginData(cmd);
                if (loginData != null)
                {
                    // Keyed by ConnectionName, the key that ShellWndGetLoginData and
                    // ShellWndGetConnectionState look up later.
                    _wndHandler.AddLoginData(loginData.ConnectionName, loginData);
                    SetBalloonTip("Retrieved Login Data for system " + loginData.ConnectionName, 5000);
                    VerboseTrace("Retreived Login Data for connection " + loginData.ConnectionName + ": " + loginData);
                }
            }
        }

        /// <summary>
        /// Updates the title in place without FireShellWndChanged or a balloon, so listeners see
        /// the new title only with the next change event.
        /// </summary>
        private void OnCmdWndTitleChanged(ShellCmd cmd)
        {
            using (new Footprint())
            {
                IntPtr wndHandle;
                cmd.GetParameterValue("wndHandle", out wndHandle);
                String title;
                cmd.GetParameterValue("title", out title);

                WndData wndData = _wndHandler.GetWndData(wndHandle);
                if (wndData != null)
                {
                    wndData.Title = title;
                }
            }
        }

        private void OnCmdCookieAdded(ShellCmd cmd)
        {
            using (new Footprint())
            {
                String connectionName;
                cmd.GetParameterValue("connectionName", out connectionName);
                String url;
                cmd.GetParameterValue("url", out url);
                String responseHeader;
                cmd.GetParameterValue("responseHeader", out responseHeader);

                // The response header is parsed against the URL. new Uri throws if the URL is
                // invalid, and a header that yields no cookie adds nothing.
                System.Net.Cookie cookie = GlobalCookieHandler.ParseCookie(new Uri(url), responseHeader);
                if (cookie != null)
                {
                    SetBalloonTip("New cookie added: " + cookie.Name, 1000);

                    // CreateCookieStore is called for every added cookie so the store exists
                    // before it is fetched; ShellWndGetCookiesForUrl reads from the same
                    // collection by connection name.
                    GlobalCookieHandler.Instance.CreateCookieStore(connectionName);
                    ICookieStore cookieStore = GlobalCookieHandler.Instance.CookieStoreCollection.GetCookieStore(connectionName);
                    cookieStore.Add(new Uri(url), cookie, responseHeader, true);
                }
            }
        }

        /// <summary>
        /// Applies a trace level sent by a client. An empty or unparseable value leaves the current
        /// level as it is.
        /// </summary>
        private void OnCmdSetTraceLevel(ShellCmd cmd)
        {
            using (new Footprint())
            {
                String traceLevelString;
                cmd.GetValue("traceLevel", out traceLevelString);
                TraceLevel traceLevel;
                if (!String.IsNullOrEmpty(traceLevelString))
                {
                    if (Enum.TryParse(traceLevelString, out traceLevel))
                    {
                        LogInfrastructure.TraceLevel = traceLevel;
                        // Logging is restarted only after the new level has been set, so the
                        // restart uses that level.
                        Log.StartLogging();
                    }
                }
            }
        }

        private void OnCmdPersistedDataChanged(NdaPipeHandler handler, ShellCmd cmd)
        {
            using (new Footprint())
            {
                String serviceId;
                cmd.GetValue("ServiceID", out serviceId);
                String persistedDataType;
                cmd.GetValue("DataType", out persistedDataType);
                String refreshDataState;
                cmd.GetValue("RefreshState", out refreshDataState);
                Boolean sendBackToSender;
                cmd.GetValue("SendBackToSender", out sendBackToSender);

                // Both values default to NONE and stay NONE when they are missing or unparseable.
                PersistedDataType dataType = PersistedDataType.NONE;
                if (!System.String.IsNullOrEmpty(persistedDataType))
                {
                    PersistedDataType parsedDataType;
                    if (System.Enum.TryParse(persistedDataType, out parsedDataType))
                    {
                        dataType = parsedDataType;
                    }
                }

                RefreshDataState dataRefreshState = RefreshDataState.NONE;
                if (!System.String.IsNullOrEmpty(refreshDataState))
                {
                    RefreshDataState parsedRefreshState;
                    if (System.Enum.TryParse(refreshDataState, out parsedRefreshState))
                    {
                        dataRefreshState = parsedRefreshState;
                    }
                }

                // handler.Client.Name identifies the sending pipe in the log.
                Log.Verbose("PersistedDataChanged (" + dataType + ", " + dataRefreshState + ") command received from pipe " + handler.Client.Name);

                // Forwarded only when both values parsed. Example: DataType set but RefreshState
                // missing is logged and dropped. The sender's handler is passed on, so
                // sendBackToSender decides whether the sender gets the notice too.
                if (dataType != PersistedDataType.NONE && dataRefreshState != RefreshDataState.NONE)
                {
                    SendRefreshPersistedData(handler, serviceId, dataType, dataRefreshState, sendBackToSender);
                }
            }
        }

        /// <summary>
        /// Unlike the persisted-data relay, the property id and value are forwarded exactly as
        /// read, without any check.
        /// </summary>
        private void OnCmdCfgPropertyChanged(NdaPipeHandler handler, ShellCmd cmd)
        {
            String propertyId;
            cmd.GetValue("PropertyID", out propertyId);
            String newValue;
            cmd.GetValue("NewValue", out newValue);
            Log.Verbose("CfgPropertyChanged (" + propertyId + ", " + newValue + ") command received from pipe " + handler.Client.Name);

            SendCfgPropertyChanged(handler, propertyId, newValue);
        }

        /// <summary>
        /// Registers a data type to be cleared when the last client process exits. The list is read
        /// only in OnNwbcProcessExited.
        /// </summary>
        private void OnCmdClearFilesOnExit(NdaPipeHandler handler, ShellCmd cmd)
        {
            VerboseTrace("Desktop Agent is marked to clear the files after all BC processes are closed.");
            String persistedDataType;
            cmd.GetValue("DataType", out persistedDataType);

            if (!System.String.IsNullOrEmpty(persistedDataType))
            {
                PersistedDataType parsedDataType;
                if (System.Enum.TryParse(persistedDataType, out parsedDataType))
                {
                    // Each type is kept once; repeated requests and unparseable names change
                    // nothing.
                    if (!_clearFilesOnExit.Contains(parsedDataType))
                    {
                        _clearFilesOnExit.Add(parsedDataType);
                    }
                }
            }
        }
        #endregion
        
        /// <summary>
        /// Gets called if the NwbcProcObserver detected that a Business Client process exited.
        /// </summary>
        private void OnNwbcProcessExited()
        {
            // Acts only when the process count has dropped to zero; the exit of any earlier
            // process does nothing here.
            if (_procHandler.GetProcessCount() == 0)
            {
                VerboseTrace("The last NWBC process was destroyed. Desktop Agent will be closed in 2 sec.");

                // We wait for 2 sec after the Desktop Agent process will be closed to give 
                // asynchronous file I/O operations the chance to finish before.

                NDA.Thread.BeginRun(new Task(delegate(TaskState state, Object[] args)
                {
                    // The cache cleanup with the configured mode runs first, before the types
                    // registered through ClearFilesOnExit are handled.
                    ChromiumParallelCacheMode parallelCacheModeSetting =
                    NwbcConfiguration.Instance.GetChromiumSettingsValue<ChromiumParallelCacheMode>(CfgEnums.CHROMIUM_PARALLEL_CACHE_MODE);

                    ChromiumCache.CleanUp(parallelCacheModeSetting);
                    if (this._clearFilesOnExit != null && this._clearFilesOnExit.Count > 0)
                    {
                        foreach (PersistedDataType dataType in this._clearFilesOnExit)
                        {
                            // Types not listed here, such as NONE, are skipped.
                            switch (dataType)
                            {
                                case PersistedDataType.TRACE:
                                    VerboseTrace("The last NWBC process was destroyed and we try to finally clear the trace files.");
                                    // DeleteTraces receives true for this final cleanup.
                                    LogInfrastructure.DeleteTraces(true);
                                    break;
                                case PersistedDataType.CACHE_LOCAL:
                                    VerboseTrace("The last NWBC process was destroyed and we try to finally clear the local Business Client cache files.");
                                    CacheManagerFactory.CleanUpLocalCache();
                                    break;
                                case PersistedDataType.CACHE_CHROMIUM:
                                    VerboseTrace("The last NWBC process was destroyed and we try to finally clear the Chromium cache files.");
                                    CacheManagerFactory.CleanUpChromiumCache();
                                    break;
                                case PersistedDataType.CACHE_EDGE:
                                    VerboseTrace("The last NWBC process was destroyed and we try to finally clear the Edge cache files.");
                                    CacheManagerFactory.CleanUpEdgeCache();
                                    break;
                            }
                        }
                    }

                    // Kill follows Close because the pipe server thread is a foreground thread and
                    // could keep the process alive after the form closes.
                    Close();
                    Process.GetCurrentProcess().Kill();
                }), delay: 2000, description: "Kill Desktop Agent process after waiting for 5 sec.");
            }
        }

        /// <summary>
        /// Exposes the registry itself, not a copy. Code outside the pipe handlers should take the
        /// same lock before it reads or changes it.
        /// </summary>
        public ShellWndHandler WndHandler
        {
            get { return _wndHandler; }
        }

        /// <summary>
        /// Writes to the log and also raises TraceChanged, so text traced this way reaches trace
        /// listeners as well.
        /// </summary>
        public void VerboseTrace(String text)
        {
            Log.Verbose(text);
            FireTraceChanged(text);
        }

        /// <summary>
        /// Carries no arguments; subscribers re-read WndHandler to see what changed.
        /// </summary>
        public delegate void ShellWndChangedHandler();

        public event ShellWndChangedHandler ShellWndChanged;

        /// <summary>
        /// The event is raised through NDA.Thread.BeginRun rather than invoked directly. The
        /// handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot lead to a call on null.
        /// </summary>
        private void FireShellWndChanged()
        {
            NDA.Thread.BeginRun(new Task(delegate(TaskState state, Object[] args)
                                                   {
                                                       var evt = ShellWndChanged;
                                                       if (null != evt)
                                                       {
                                                           evt();
                                                       }
                                                   }));
        }

        /// <summary>
        /// serviceId is the key that OnCmdWndClosed and OnCmdSetConnectionName report.
        /// </summary>
        public delegate void ConnectionStateHandler(string serviceId, ConnectionState state);

        public event ConnectionStateHandler ConnectionStateChanged;

        /// <summary>
        /// serviceId and state are captured by the delegate when it is created, so later calls
        /// cannot change what a queued raise reports.
        /// </summary>
        private void FireConnectionStateChanged(string serviceId, ConnectionState state)
        {
            NDA.Thread.BeginRun(new Task(delegate(TaskState s, Object[] args)
                                                   {
                                                       var evt = ConnectionStateChanged;
                                                       if (null != evt)
                                                       {
                                                           evt(serviceId, state);
                                                       }
                                                   }));
        }

        public delegate void TraceTextHandler(string traceText);

        public event TraceTextHandler TraceChanged;
        /// <summary>
        /// Assigned by InitializeComponent and then again in the constructor; the constructor's
        /// icon is the one every other member uses.
        /// </summary>
        private NotifyIcon _notifyIcon;

        /// <summary>
        /// Same queued raise with a local copy as FireShellWndChanged; traceText is captured at
        /// call time.
        /// </summary>
        private void FireTraceChanged(String traceText)
        {
            NDA.Thread.BeginRun(new Task(delegate(TaskState state, Object[] args)
                                                   {
                                                       var evt = TraceChanged;
                                                       if (null != evt)
                                                       {
                                                           evt(traceText);
                                                       }
                                                   }));
        }

        #region Context menu

        /// <summary>
        /// Closes the tray icon and exits the process
        /// </summary>
        private void MenuExitClick(Object sender, EventArgs e)
        {
            // The icon is disposed first so it leaves the tray; Kill ends the process without
            // running Dispose.
            _notifyIcon.Dispose();
            Close();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Closes all SAP applications
        /// </summary>
        private void MenuCloseAllClick(Object sender, EventArgs e)
        {
            // Broadcast form, the same call that SendCloseAll makes for a null or empty name.
            _pipeServer.SendCloseAllCmd();
        }

        private void MenuOpenClick(Object sender, EventArgs e)
        {
            // Opens a new AppWindow on every click and passes this instance to it.
            var window = new AppWindow(this);
            window.Show();
        }

        private void MenuStatusClick(Object sender, EventArgs e)
        {
            // Location is a plain file path, so the program's folder is shown without a URI prefix.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            MessageBox.Show(path);
        }

        #endregion

        /// <summary>
        /// Disposes the icon that the constructor created in addition to the components container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            _notifyIcon.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Container that owns the designer-created icon and menus, disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ContextMenuStrip m_Menu;
        private System.Windows.Forms.ToolStripMenuItem menu_ShowLog;
        private System.Windows.Forms.ToolStripMenuItem menu_Exit;
        private System.Windows.Forms.ContextMenuStrip NavTreeSubMenu;
        private System.Windows.Forms.ContextMenuStrip SysInfoSubMenu;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem menuStatus;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ContextMenuStrip SystemsSubMenu;
        private System.Windows.Forms.ToolStripMenuItem closeAllToolStripMenuItem;

        /// <summary>
        /// Designer-style setup. It builds the tray menu with Open, Status, Close All and Exit
        /// separated into groups, wires their click handlers and sets the form properties that keep
        /// it invisible.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.m_Menu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menu_ShowLog = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.menuStatus = new System.Windows.Forms.ToolStripMenuItem();
            this.closeAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.menu_Exit = new System.Windows.Forms.ToolStripMenuItem();
            this.NavTreeSubMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.SysInfoSubMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.SystemsSubMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.m_Menu.SuspendLayout();
            this.SuspendLayout();
            // 
            // _notifyIcon
            // 
            this._notifyIcon.BalloonTipText = "C# Runtime 4.0";
            this._notifyIcon.Visible = true;
            // 
            // m_Menu
            // 
            this.m_Menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_ShowLog,
            this.toolStripMenuItem2,
            this.menuStatus,
            this.closeAllToolStripMenuItem,
            this.toolStripMenuItem3,
            this.menu_Exit});
            this.m_Menu.Name = "m_Menu";
            this.m_Menu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.m_Menu.Size = new System.Drawing.Size(153, 126);
            // 
            // menu_ShowLog
            // 
            this.menu_ShowLog.Name = "menu_ShowLog";
            this.menu_ShowLog.Size = new System.Drawing.Size(152, 22);
            this.menu_ShowLog.Text = "Open";
            this.menu_ShowLog.Click += new System.EventHandler(this.MenuOpenClick);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(149, 6);
            // 
            // menuStatus
            // 
            this.menuStatus.Name = "menuStatus";
            this.menuStatus.Size = new System.Drawing.Size(152, 22);
            this.menuStatus.Text = "Status";
            this.menuStatus.Click += new System.EventHandler(this.MenuStatusClick);
            // 
            // closeAllToolStripMenuItem
            // 
            this.closeAllToolStripMenuItem.Name = "closeAllToolStripMenuItem";
            this.closeAllToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.closeAllToolStripMenuItem.Text = "Close All";
            this.closeAllToolStripMenuItem.Click += new System.EventHandler(this.MenuCloseAllClick);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(149, 6);
            // 
            // menu_Exit
            // 
            this.menu_Exit.Name = "menu_Exit";
            this.menu_Exit.Size = new System.Drawing.Size(152, 22);
            this.menu_Exit.Text = "Exit";
            this.menu_Exit.Click += new System.EventHandler(this.MenuExitClick);
            // 
            // NavTreeSubMenu
            // 
            this.NavTreeSubMenu.Name = "m_Menu";
            this.NavTreeSubMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.NavTreeSubMenu.Size = new System.Drawing.Size(61, 4);
            // 
            // SysInfoSubMenu
            // 
            this.SysInfoSubMenu.Name = "m_Menu";
            this.SysInfoSubMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.SysInfoSubMenu.Size = new System.Drawing.Size(61, 4);
            // 
            // SystemsSubMenu
            // 
            this.SystemsSubMenu.Name = "SystemsSubMenu";
            this.SystemsSubMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.SystemsSubMenu.Size = new System.Drawing.Size(61, 4);
            // 
            // ControlCenter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 208);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ControlCenter";
            this.Opacity = 0D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "NwbcControlCenter";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.m_Menu.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}

/*
 * Runs a named-pipe server that serves many clients at once. CreatePipe loops forever on the
 * calling thread: it creates one pipe instance for each connection and hands each connected handle
 * to its own reader thread. Each reader turns incoming bytes into messages, writes an answer back
 * first (from EventAnswered subscribers or a default), then dispatches the command through
 * OnMessageReceived, which updates the NdaPipeHandler registered for that handle. The Send*Cmd
 * methods walk the same _pipeHandler collection to push commands to clients through each handler's
 * NdaPipeClient. That collection is shared by the accept loop, every reader thread and callers of
 * the Send methods.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.desktopagent.pipe
{
    /// <summary>
    /// Server side of the desktop agent's multi-client pipe; subclasses may replace the message
    /// type and the broken-pipe handling through the virtual members.
    /// </summary>
    public class NdaPipeServer : NdaPipeBase
    {
        /// <summary>
        /// Holds one NdaPipeHandler per connected pipe handle and is looked up by SafeFileHandle.
        /// CreatePipe creates it, so the Send methods and the reader threads rely on CreatePipe
        /// having run first.
        /// </summary>
        private NdaPipeHandlerCollection _pipeHandler;
        
        /// <summary>
        /// Native export that creates one pipe instance from a name alone; SetLastError=true lets
        /// the caller read the failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("browserutil.dll", EntryPoint="CreateNamedPipeMaxInstancesRestrictedW", CharSet=CharSet.Unicode, SetLastError=true, CallingConvention=CallingConvention.StdCall)]
        private static extern SafeFileHandle CreateNamedPipeMaxInstancesRestrictedW(string lpName);
        
        public event EventHandler PipeInitialized;
        
        /// <summary>
        /// Copies the delegate to a local before the null check, so a subscriber removed on another
        /// thread between the check and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPipeInitialized()
        {
            EventHandler handler = this.PipeInitialized;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Sends each trace line both to the log and to TraceChanged subscribers, so the UI trace
        /// and the log file stay in step.
        /// </summary>
        public void VerboseTrace(string text)
        {
            Log.Verbose(text);
            this.FireTraceChanged(text);
        }
        
        /// <summary>
        /// Never returns normally: it blocks the calling thread accepting clients and only leaves
        /// by throwing a Win32Exception when a pipe instance cannot be created. With prefix "NDA"
        /// and process id 4711 the name is \\.\pipe\NDA-4711, so each running process gets its own
        /// pipe name.
        /// </summary>
        public virtual void CreatePipe(string strPrefix)
        {
            Config.SetGlobalXML_NS("NwbcDA");
            this._pipeHandler = new NdaPipeHandlerCollection();
            this._PipeName = string.Format("\\\\.\\pipe\\{0}-{1}", strPrefix, Process.GetCurrentProcess().Id);
            // Used only to build reader thread names: "Pipe reader 1", "Pipe reader 2", and so on.
            int threadNumber = 1;
            bool pipeInitialized = false;
            while (true)
            {
                this.VerboseTrace("ControlCenterPipeServer: Main thread awaiting client connection on " + this._PipeName);
                // Each pass waits 100 ms before creating the next instance, so at most about ten
                // connections per second are accepted.
                Thread.Sleep(100);
                SafeFileHandle hPipe = CreateNamedPipeMaxInstancesRestrictedW(this._PipeName);
                // The error code is read right after the P/Invoke, before any other call can
                // overwrite the thread's last-error value.
                int lastWin32Error = Marshal.GetLastWin32Error();
                if (hPipe.IsInvalid)
                {
                    string message = string.Format("Could not create pipe {0} with error {1}", this._PipeName, lastWin32Error);
                    throw new Win32Exception(lastWin32Error, message);
                }
                this.VerboseTrace("Pipe with name " + this._PipeName + " successfully created");
                // The first pipe instance exists: raised once.
                if (!pipeInitialized)
                {
                    pipeInitialized = true;
                    this.OnPipeInitialized();
                }
                this.VerboseTrace("Waiting for client to connect");
                int lastErr = 0;
                bool connected;
                // With IntPtr.Zero (no overlapped structure) the call blocks until a client
                // connects. A false return with error 535 still counts as connected; any other
                // error disposes this instance and the loop creates a fresh one.
                if (NamedPipeInterop.ConnectNamedPipe(hPipe, IntPtr.Zero))
                {
                    connected = true;
                }
                else
                {
                    lastErr = Marshal.GetLastWin32Error();
                    connected = (lastErr == 535);
                }
                this.VerboseTrace("ConnectNamedPipe returned " + connected.ToString() + " lastErr=" + lastErr);
                if (connected)
                {
                    this.VerboseTrace("Client connected, creating a processing thread");
                    // The handler is added to the collection before the reader thread starts, so
                    // the thread's lookups by hPipe can find it from the first message on.
                    NdaPipeHandler handler = new NdaPipeHandler(hPipe);
                    handler.Client = new NdaPipeClient();
                    handler.Client.TraceChanged += this.OnTraceChanged;
                    this._pipeHandler.Add(handler);
                    // hPipe is declared inside the loop body, so each lambda captures its own
                    // handle rather than one shared variable.
                    Thread thread = new Thread(delegate ()
                    {
                        this.ServerPipeThreadProc(hPipe);
                    });
                    thread.Start();
                    // The name is set after Start and serves only the trace output.
                    thread.Name = "Pipe reader " + threadNumber;
                    this.VerboseTrace("Created new thread " + thread.Name);
                    threadNumber++;
                }
                else
                {
                    hPipe.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Runs on each reader thread, one per connected client. The loop has no normal exit; it
        /// ends only through an exception, after which the handle is flushed and disconnected but
        /// not disposed. Each message is answered before OnMessageReceived acts on it, so the
        /// client has its reply before side effects such as opening the reverse pipe run.
        /// </summary>
        private void ServerPipeThreadProc(SafeFileHandle hPipe)
        {
            try
            {
                while (true)
                {
                    PipeMessage msg = this.CreateNewMessage();
                    this.ReadMessage(hPipe, msg);
                    using (new Footprint("New message received"))
                    {
                        PipeAnswer answer = this.OnAnswerMessage(msg);
                        if (answer != null)
                        {
                            this.SendAnswer(hPipe, answer);
                        }
                        this.OnMessageReceived(hPipe, msg);
                    }
                }
            }
            catch (Exception e)
            {
                // Code 109 means the client went away. If the handle is already closed, the break
                // came from shutdown; OnPipeBroken is then skipped, and the handler stays in the
                // collection.
                if (e is Win32Exception && ((Win32Exception)e).NativeErrorCode == 109 /*ERROR_BROKEN_PIPE*/)
                {
                    if (!hPipe.IsClosed)
                    {
                        this.VerboseTrace("Server pipe is broken because client disconnected (maybe during shutdown)");
                        this.OnPipeBroken(hPipe, ((Win32Exception)e).NativeErrorCode);
                    }
                    else
                    {
                        this.VerboseTrace("Broken pipe was caused by closing of handle during shutdown");
                    }
                }
                else
                {
                    // not ERROR_BROKEN_PIPE
                    Log.LogException(e, "ending ServerPipeThreadProc due to this exception");


                }
            }

            // close named pipe
            if (!hPipe.IsInvalid && !hPipe.IsClosed)
            {
                // Flushing before disconnecting lets the client read any answer still buffered in
                // the pipe.
                NamedPipeInterop.FlushFileBuffers(hPipe);
                NamedPipeInterop.DisconnectNamedPipe(hPipe);
            }

            this.VerboseTrace("Pipe thread finished");
        }
        
        public void SendAnswer(SafeFileHandle hPipe, PipeAnswer answer)
        {
            this.WriteMessage(hPipe, answer);
        }
        
        /// <summary>
        /// Detaches the handler's trace relay and removes it from the collection when it is still
        /// there. PipeClosed is raised either way, with whatever the lookup by hPipe returned.
        /// </summary>
        protected virtual void OnPipeBroken(SafeFileHandle hPipe, int win32ErrorCode)
        {
            this.VerboseTrace("Pipe broken with code " + win32ErrorCode);
            NdaPipeHandler handler = this._pipeHandler[hPipe];
            if (this._pipeHandler.Contains(handler))
            {
                handler.Client.TraceChanged -= this.OnTraceChanged;
                this._pipeHandler.Remove(handler);
            }
            this.FirePipeBroken(handler);
        }
        
        /// <summary>
        /// Returns null for anything that is not a ShellCmd and for "ShellInitialized", so neither
        /// gets an answer. Any other command gets either an answer carrying the parameters an
        /// EventAnswered subscriber filled in, or GetDefaultAnswer's plain S_OK reply.
        /// </summary>
        protected PipeAnswer OnAnswerMessage(PipeMessage msgParam)
        {
            PipeAnswer answer = null;
            ShellCmd msg = msgParam as ShellCmd;
            if (msg == null)
            {
                return null;
            }
            msg.Parse();
            string cmdName = msg.GetCmdName();
            if (cmdName != null && cmdName == "ShellInitialized")
            {
                this.VerboseTrace("ShellWndInitialized arrived, no answer needed.");
                return null;
            }
            EncodedParameterMap encodedParamMap = null;
            // Subscribers receive encodedParamMap by ref; leaving it null means they have no extra
            // parameters, and the default answer is used.
            this.FireEventAnswered(msg, ref encodedParamMap);
            if (encodedParamMap != null)
            {
                answer = new ShellCmdAnswer(cmdName, Native.HResult.S_OK, "answer contains extra parameter", encodedParamMap);
            }
            if (answer == null)
            {
                answer = this.GetDefaultAnswer(msg);
            }
            Trace.Assert(answer != null || msg.WasAnswered);
            return answer;
        }
        
        private PipeAnswer GetDefaultAnswer(ShellCmd cmd)
        {
            return new ShellCmdAnswer(cmd.GetCmdName(), Native.HResult.S_OK, "shell command arrived");
        }
        
        /// <summary>
        /// Decodes the raw message bytes as UTF-16 for display. A 12-byte message "abcdef" traces
        /// as prefix, then "[12 bytes]:", then the text between two "------" lines.
        /// </summary>
        public void TraceMsgParams(PipeMessage msgParam, string prefix)
        {
            byte[] arrParams = msgParam.ToArray();
            String paramText = Encoding.Unicode.GetString(arrParams);
            string traceText = prefix + "[" + msgParam.Length + " bytes]:\n";
            traceText += "------\n";
            traceText += paramText + "\n";
            traceText += "------";
            FireTraceChanged(traceText);
        }

        /// <summary>
        /// Runs after the answer has been written. It turns shell commands into changes on this
        /// pipe's handler: the reverse pipe, the window handles that ConnectedTo checks, and the
        /// connection name. Every parsed ShellCmd is then passed to ShellCmdReceived together with
        /// the handler.
        /// </summary>
        protected void OnMessageReceived(SafeFileHandle hPipe, PipeMessage msgParam)
        {
            msgParam.TraceVerbose("Received msg");
            TraceMsgParams(msgParam, "Received msg");
            // get pipe handler
            ShellCmd shellCmd = msgParam as ShellCmd;
            // Fetched before parsing so the ShellCmdReceived event gets this pipe's handler.
            NdaPipeHandler currentHandler = _pipeHandler[hPipe];
            if (shellCmd != null)
            {
                shellCmd.Parse();
                this.VerboseTrace("Message received: " + shellCmd.GetCmdName());

                string cmdName = shellCmd.GetCmdName();
                if (cmdName == "ShellInitialized")
                {
                    string pipeName;
                    shellCmd.GetParameterValue("pipeName", out pipeName);
                    // Opens the client's own pipe, named in the message; the Send*Cmd methods
                    // later write through this connection.
                    _pipeHandler[hPipe].Client.OpenPipe(pipeName);
                }
                if (cmdName == "ShellWndCreated")
                {
                    IntPtr wndHandle;
                    shellCmd.GetParameterValue("wndHandle", out wndHandle);
                    // After this, ConnectedTo(wndHandle) matches this handler, which routes the
                    // window-specific Send methods to this client.
                    _pipeHandler[hPipe].AddWndHandle(wndHandle);
                }
                if (cmdName == "ShellWndSetConnectionName")
                {
                    IntPtr wndHandle;
                    shellCmd.GetParameterValue("wndHandle", out wndHandle);
                    string connectionName;
                    shellCmd.GetParameterValue("connectionName", out connectionName);
                    // SendCloseAllCmd(string) later matches handlers against this name.
                    _pipeHandler[hPipe].ConnectionName = connectionName;
                }
                if (cmdName == "ShellWndClosed")
                {
                    IntPtr wndHandle;
                    shellCmd.GetParameterValue("wndHandle", out wndHandle);
                    // The trace relay is detached here even though the handler stays in the
                    // collection until its pipe breaks.
                    _pipeHandler[hPipe].Client.TraceChanged -= this.OnTraceChanged;
                    _pipeHandler[hPipe].RemoveWndHandle(wndHandle);
                }
                // handle URL scheme
                if (cmdName == "UrlHandlerHandleShortcut")
                {
                    IntPtr wndHandle;
                    shellCmd.GetParameterValue("wndHandle", out wndHandle);
                    string argument;
                    shellCmd.GetParameterValue("argument", out argument);
                    int type;
                    shellCmd.GetParameterValue("type", out type);

                    // Forwards the shortcut to whichever handler owns wndHandle; that may be this
                    // client or another one.
                    this.SendHandleShortcutCmd(wndHandle, argument, type);
                }
                this.FireShellCmdReceived(currentHandler, shellCmd);
            }
        }
        
        /// <summary>
        /// Broadcasts to every registered handler, building a new command object for each send.
        /// </summary>
        public void SendCloseAllCmd()
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    NdaCloseAllCommand msgClient = new NdaCloseAllCommand();
                    handler.Client.SendMsg(msgClient);

                    VerboseTrace("Send Close All Command to " + handler.Client.Name);
                }
            }
        }

        /// <summary>
        /// Only the first handler whose ConnectionName equals the argument receives the command,
        /// because of the break; with no match nothing is sent.
        /// </summary>
        public void SendCloseAllCmd(string connectionName)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectionName == connectionName)
                    {
                        VerboseTrace("handler contains correct connectionName => Send Close All Command");
                        NdaCloseAllCommand msgClient = new NdaCloseAllCommand();
                        handler.Client.SendMsg(msgClient);
                        VerboseTrace("Send Close All Command to " + handler.Client.Name);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sends to the first handler that owns wndHandle and stops; if none owns it, nothing is
        /// sent and no error is reported.
        /// </summary>
        public void SendCloseWndCmd(IntPtr wndHandle)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectedTo(wndHandle))
                    {
                        VerboseTrace("handler is connected against wndHandle(" + wndHandle.ToString() + ")  => Send Close Wnd Command");
                        NdaCloseWndCommand msgClient = new NdaCloseWndCommand(wndHandle);
                        handler.Client.SendMsg(msgClient);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same routing as SendCloseWndCmd: the first handler owning wndHandle gets the activate
        /// command.
        /// </summary>
        public void SendActivateWndCmd(IntPtr wndHandle)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectedTo(wndHandle))
                    {
                        VerboseTrace("handler is connected against wndHandle(" + wndHandle.ToString() + ")  => Send Activate Wnd Command");
                        NdaActivateWndCommand msgClient = new NdaActivateWndCommand(wndHandle);
                        handler.Client.SendMsg(msgClient);

                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Same routing: the first handler owning wndHandle gets the new-tab command.
        /// </summary>
        public void SendAddNewTabCmd(IntPtr wndHandle)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectedTo(wndHandle))
                    {
                        VerboseTrace("handler is connected against wndHandle(" + wndHandle.ToString() + ")  => Send Add New Tab Command");
                        NdaAddNewTabCommand msgClient = new NdaAddNewTabCommand(wndHandle);
                        handler.Client.SendMsg(msgClient);

                        break;
                    }
                }
            }
        }

        // method to send a message to applications embedding the BCL - for URL scheme support
        public void SendHandleShortcutCmd(IntPtr wndHandle, string argument, int type)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectedTo(wndHandle))
                    {
                        VerboseTrace("handler is connected against wndHandle(" + wndHandle.ToString() + ")  => Send handle shortcut Command");
                        // The integer received from the shell command is cast to ArgumentType
                        // without any further conversion.
                        NdaHandleShortcutCommand msgClient = new NdaHandleShortcutCommand(wndHandle, argument, (ArgumentType)type);
                        handler.Client.SendMsg(msgClient);

                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Same routing: the first handler owning wndHandle gets the jump-list refresh.
        /// </summary>
        public void SendRefreshTaskbarJumplistCmd(IntPtr wndHandle)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectedTo(wndHandle))
                    {
                        VerboseTrace("handler is connected against wndHandle(" + wndHandle.ToString() + ")  => Send refresh taskbar jumplist Command");
                        NdaRefreshTaskbarJumplistCommand msgClient = new NdaRefreshTaskbarJumplistCommand(wndHandle);
                        handler.Client.SendMsg(msgClient);

                        break;
                    }
                }
            }
        }

        // method to send a message to the clients including tab handling
        public void SendSelectTabCmd(IntPtr wndHandle, string tabId)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectedTo(wndHandle))
                    {
                        VerboseTrace("handler is connected against wndHandle(" + wndHandle.ToString() + ")  => Send Select Tab Command");
                        NdaSelectTabCommand msgClient = new NdaSelectTabCommand(wndHandle, tabId);
                        handler.Client.SendMsg(msgClient);

                        break;
                    }
                }
            }
        }

        // method to send a message to the clients including tab handling
        public void SendCloseTabCmd(IntPtr wndHandle, string tabId)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectedTo(wndHandle))
                    {
                        VerboseTrace("handler is connected against wndHandle(" + wndHandle.ToString() + ")  => Send Close Tab Command");
                        NdaCloseTabCommand msgClient = new NdaCloseTabCommand(wndHandle, tabId);
                        handler.Client.SendMsg(msgClient);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// With sendBackToSender false, every handler except sourceHandler is notified; with true,
        /// all are. With three clients A, B and C and source B, false reaches A and C, and true
        /// reaches all three.
        /// </summary>
        public void SendRefreshPersistedDataCmd(NdaPipeHandler sourceHandler, string serviceId, PersistedDataType dataType, RefreshDataState refreshState, bool sendBackToSender)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    bool sendMessage = sendBackToSender || (handler != sourceHandler);
                    if (sendMessage)
                    {
                        NdaRefreshPersistedDataCommand msgClient = new NdaRefreshPersistedDataCommand(serviceId, dataType, refreshState);
                        handler.Client.SendMsg(msgClient);

                        VerboseTrace("Send Refresh persisted data cmd to client " + handler.Client.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Always skips sourceHandler, so the client that reported the change is not told about its
        /// own update.
        /// </summary>
        public void SendCfgPropertyChangedCmd(NdaPipeHandler sourceHandler, string propertyId, string newValue)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler != sourceHandler)
                    {
                        NdaCfgPropertyChangedCommand msgClient = new NdaCfgPropertyChangedCommand(propertyId, newValue);
                        handler.Client.SendMsg(msgClient);

                        VerboseTrace("Send Cfg property changed cmd to client " + handler.Client.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Only DialogResult.OK becomes true in the command; Cancel and every other result are sent
        /// as false.
        /// </summary>
        public void SendGuiConnectionCreated(IntPtr wndHandle, DialogResult result, bool landscapeModified, string description, string appserver, string instanceNumber, string sysId, string router)
        {
            using (new Footprint())
            {
                foreach (NdaPipeHandler handler in this._pipeHandler)
                {
                    if (handler.ConnectedTo(wndHandle))
                    {
                        VerboseTrace("handler is connected against wndHandle(" + wndHandle.ToString() + ")  => Send Gui Connection Created");
                        bool resultValue = DialogResult.OK == result;
                        NdaConnectionEntryCreated newConnection = new NdaConnectionEntryCreated(resultValue, landscapeModified, description, appserver, instanceNumber, sysId, router);
                        handler.Client.SendMsg(newConnection);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Relays client trace text to this server's TraceChanged subscribers.
        /// </summary>
        private void OnTraceChanged(string tracetext)
        {
            this.FireTraceChanged(tracetext);
        }

        /// <summary>
        /// Overrides can change the message type, but OnAnswerMessage and OnMessageReceived act
        /// only on ShellCmd instances.
        /// </summary>
        protected virtual PipeMessage CreateNewMessage()
        {
            return new ShellCmd();
        }
        
        public event ShellCmdReceivedHandler ShellCmdReceived;
        
        private void FireShellCmdReceived(NdaPipeHandler handler, ShellCmd msg)
        {
            ShellCmdReceivedHandler evt = this.ShellCmdReceived;
            if (evt != null)
            {
                evt(handler, msg);
            }
        }
        
        public event EventAnsweredHandler EventAnswered;
        
        /// <summary>
        /// Because encodedParamMap is passed by ref, each subscriber in a multicast chain sees what
        /// the previous one stored and may replace it; the caller keeps the last value.
        /// </summary>
        private void FireEventAnswered(ShellCmd msg, ref EncodedParameterMap encodedParamMap)
        {
            EventAnsweredHandler handler = this.EventAnswered;
            if (handler != null)
            {
                handler(msg, ref encodedParamMap);
            }
        }
        
        public event PipeClosedHandler PipeClosed;
        
        /// <summary>
        /// Raised from OnPipeBroken on the reader thread of the broken pipe.
        /// </summary>
        private void FirePipeBroken(NdaPipeHandler handler)
        {
            PipeClosedHandler evt = this.PipeClosed;
            if (evt != null)
            {
                evt(handler);
            }
        }
        
        public event TraceTextHandler TraceChanged;


        /// <summary>
        /// Called from reader threads and the accept loop, so subscribers must tolerate calls from
        /// any thread.
        /// </summary>
        private void FireTraceChanged(string traceText)
        {
            TraceTextHandler handler = this.TraceChanged;
            if (handler != null)
            {
                handler(traceText);
            }
        }

        /// <summary>
        /// Subscribers answer a shell command by assigning encodedParamMap; leaving it unset
        /// selects the default answer.
        /// </summary>
        public delegate void EventAnsweredHandler(ShellCmd msg, ref EncodedParameterMap encodedParamMap);

        public delegate void PipeClosedHandler(NdaPipeHandler handler);

        public delegate void ShellCmdReceivedHandler(NdaPipeHandler handler, ShellCmd msg);

        public delegate void TraceTextHandler(string traceText);
    }
}

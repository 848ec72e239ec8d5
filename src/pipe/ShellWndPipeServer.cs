using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.desktopagent.commands;

namespace com.sap.nw.nwbc.desktopagent.pipe
{
    public class ShellWndPipeServer : com.sap.nw.nwbc.pipelib.NamedPipes.PipeBase
    {
        private System.Threading.Thread _readerThread;
        
        [System.Runtime.InteropServices.DllImportAttribute("browserutil.dll", EntryPoint="CreateNamedPipeRestrictedW", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateNamedPipeRestrictedW(string lpName);
        
        /// <summary>
        /// Creates one pipe for a single client; an open pipe is closed first so it is not leaked.
        /// </summary>
        public virtual void CreatePipe(string strPrefix)
        {
            com.sap.nw.nwbc.pipelib.NamedPipes.Config.SetGlobalXML_NS("NwbcDA");
            if (this.IsPipeOpen())
            {
                System.Diagnostics.Trace.Assert(!this._hPipe.IsInvalid);
                this.ClosePipe();
            }
            // A new GUID in each name makes every created pipe unique, even within one process,
            // for example Nda-4242-{guid}.
            this._PipeName = string.Format("\\\\.\\pipe\\{0}-{1}-{{{2}}}", strPrefix, System.Diagnostics.Process.GetCurrentProcess().Id, System.Guid.NewGuid());
            this._hPipe = ShellWndPipeServer.CreateNamedPipeRestrictedW(this._PipeName);
            int win32Err = Marshal.GetLastWin32Error();
            if (this._hPipe.IsInvalid)
            {
                string message = string.Format("Could not create pipe {0} with error {1}", this._PipeName, win32Err);
                throw new System.ComponentModel.Win32Exception(win32Err, message);
            }
        }
        
        /// <summary>
        /// Does nothing if the pipe is not open; with bInNewThread false the call blocks until the
        /// pipe ends.
        /// </summary>
        public virtual void WaitForClientMessages(bool bInNewThread)
        {
            if (!this.IsPipeOpen())
            {
                Log.Error(new string[] {
                            "WaitForClientMessages: pipe already closed, cannot wait for messages"});
                return;
            }
            if (bInNewThread)
            {
                this._readerThread = new System.Threading.Thread(this.ServerPipeThreadProc);
                this._readerThread.Start();
                this._readerThread.Name = "NDA Pipe reader";
                Log.Debug(new string[] {
                            "Created new thread ",
                            this._readerThread.Name});
            }
            else
            {
                this.ServerPipeThreadProc();
            }
        }
        
        protected virtual com.sap.nw.nwbc.pipelib.NamedPipes.PipeAnswer OnAnswerMessage(com.sap.nw.nwbc.pipelib.NamedPipes.PipeMessage msgParam)
        {
            return null;
        }
        
        protected virtual void OnMessageReceived(com.sap.nw.nwbc.pipelib.NamedPipes.PipeMessage msg, ref com.sap.nw.nwbc.pipelib.NamedPipes.PipeAnswer answer)
        {
            msg.TraceVerbose("Received msg");
            NdaCmd ndaCmd = msg as com.sap.nw.nwbc.desktopagent.commands.NdaCmd;
            if ((ndaCmd != null))
            {
                ndaCmd.Parse();
                Log.Verbose(new string[] {
                            ("Message received: " + ndaCmd.GetCmdName())});
                this.FireNdaCmdReceived(ndaCmd);
            }
        }
        
        protected virtual void OnPipeBroken(int win32ErrorCode)
        {
            Log.Debug(new string[] {
                        ("Pipe broken with error code " + win32ErrorCode)});
        }
        
        protected virtual com.sap.nw.nwbc.pipelib.NamedPipes.PipeMessage CreateNewMessage()
        {
            return new com.sap.nw.nwbc.desktopagent.commands.NdaCmd();
        }
        
        /// <summary>
        /// Marks the message as answered so it is not answered a second time after
        /// OnMessageReceived.
        /// </summary>
        protected virtual void SendAnswer(com.sap.nw.nwbc.pipelib.NamedPipes.PipeAnswer answer, ref com.sap.nw.nwbc.pipelib.NamedPipes.PipeMessage msg)
        {
            this.WriteMessage(answer);
            msg.WasAnswered = true;
        }



        private void ServerPipeThreadProc()
        {
            Microsoft.Win32.SafeHandles.SafeFileHandle hPipe = this.Handle;
            try
            {
                Log.Debug(new string[] {
                            "Waiting for client to connect"});
                int lastErr = 0;
                bool flag;
                if (NamedPipeInterop.ConnectNamedPipe(hPipe, System.IntPtr.Zero))
                {
                    flag = true;
                }
                else
                {
                    lastErr = Marshal.GetLastWin32Error();
                    // Error 535 means the client connected before this call and counts as
                    // connected.
                    flag = (lastErr == 535);
                }
                Log.Debug(new object[] {
                            "ConnectNamedPipe returned ",
                            flag,
                            ", lastErr=",
                            lastErr});
                // This server connects once and serves one client; once the pipe breaks the thread
                // ends and no new client is accepted.
                for (; (true); )
                {
                    // take message instance from CreateNewMessage
                    com.sap.nw.nwbc.pipelib.NamedPipes.PipeMessage msg = this.CreateNewMessage();
                    this.ReadMessage(msg);
                    using (Footprint fp = new Footprint("New message received"))
                    {
                        com.sap.nw.nwbc.pipelib.NamedPipes.PipeAnswer answer = this.OnAnswerMessage(msg);
                        if ((answer != null))
                        {
                            this.SendAnswer(answer, ref msg);
                        }
                        // A handler may set an answer through ref, which is sent only if none was
                        // sent already.
                        this.OnMessageReceived(msg, ref answer);
                        if (((!msg.WasAnswered && (answer != null)) 
                                    && (answer != null)))
                        {
                            this.SendAnswer(answer, ref msg);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                if (((e is System.ComponentModel.Win32Exception) && (((System.ComponentModel.Win32Exception)(e)).NativeErrorCode == 109)))
                {
                    // A closed handle means the pipe was closed on purpose, so it is not reported
                    // as broken.
                    if (!this._hPipe.IsClosed)
                    {
                        this.OnPipeBroken(((System.ComponentModel.Win32Exception)(e)).NativeErrorCode);
                    }
                    else
                    {
                        Log.Debug(new string[] {
                                    "Broken pipe was caused by closing of handle during shutdown"});
                    }
                }
                else
                {
                    Log.LogException(e, "ending ServerPipeThreadProc due to this exception");
                }
            }

            if (!hPipe.IsInvalid && !hPipe.IsClosed)
            {
                NamedPipeInterop.FlushFileBuffers(hPipe);
                NamedPipeInterop.DisconnectNamedPipe(hPipe);
            }

            Log.Debug(new string[] {
                        "Pipe thread finished"});
        }
        
        public void SendAnswer(com.sap.nw.nwbc.pipelib.NamedPipes.PipeAnswer answer)
        {
            this.WriteMessage(answer);
        }
        
        public event ShellWndPipeServer.NdaCmdReceivedHandler NdaCmdReceived;
        
        private void FireNdaCmdReceived(com.sap.nw.nwbc.desktopagent.commands.NdaCmd msg)
        {
            ShellWndPipeServer.NdaCmdReceivedHandler handler1 = this.NdaCmdReceived;
            if ((handler1 != null))
            {
                handler1(msg);
            }
        }

        public delegate void NdaCmdReceivedHandler(com.sap.nw.nwbc.desktopagent.commands.NdaCmd msg);
    }
}

/*
 * Runs a named-pipe server for a single client on a uniquely named pipe. CreatePipe builds the
 * name from the prefix, the process id and a new GUID in braces, closing any earlier pipe first.
 * WaitForClientMessages then runs the reader on a new thread or on the caller's own. The reader
 * waits for the connection, reads messages of the CreateNewMessage type, and raises NdaCmdReceived
 * for each one that is an NdaCmd; answers come only from overrides of the virtual hooks.
 */
using Microsoft.Win32.SafeHandles;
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
    public class ShellWndPipeServer : PipeBase
    {
        private Thread _readerThread;
        
        [DllImport("browserutil.dll", EntryPoint="CreateNamedPipeRestrictedW", CharSet=CharSet.Unicode, SetLastError=true, CallingConvention=CallingConvention.StdCall)]
        private static extern SafeFileHandle CreateNamedPipeRestrictedW(string lpName);
        
        /// <summary>
        /// Must run before WaitForClientMessages. With prefix "X" and process id 4711 the name is
        /// \\.\pipe\X-4711-{guid}, where the tripled braces in the format string produce literal
        /// braces around the GUID.
        /// </summary>
        public virtual void CreatePipe(string strPrefix)
        {
            Config.SetGlobalXML_NS("NwbcDA");
            // An earlier pipe is closed before the name and handle are replaced, so at most one
            // instance is held at a time.
            if (this.IsPipeOpen())
            {
                Trace.Assert(!this._hPipe.IsInvalid);
                this.ClosePipe();
            }
            this._PipeName = string.Format("\\\\.\\pipe\\{0}-{1}-{{{2}}}", strPrefix, Process.GetCurrentProcess().Id, Guid.NewGuid());
            this._hPipe = CreateNamedPipeRestrictedW(this._PipeName);
            int win32Err = Marshal.GetLastWin32Error();
            if (this._hPipe.IsInvalid)
            {
                string message = string.Format("Could not create pipe {0} with error {1}", this._PipeName, win32Err);
                throw new Win32Exception(win32Err, message);
            }
        }
        
        /// <summary>
        /// When the pipe is not open, it logs an error and returns without starting a reader. With
        /// bInNewThread false, the call blocks until the reader loop ends.
        /// </summary>
        public virtual void WaitForClientMessages(bool bInNewThread)
        {
            if (!this.IsPipeOpen())
            {
                Log.Error("WaitForClientMessages: pipe already closed, cannot wait for messages");
                return;
            }
            if (bInNewThread)
            {
                this._readerThread = new Thread(this.ServerPipeThreadProc);
                this._readerThread.Start();
                this._readerThread.Name = "NDA Pipe reader";
                Log.Debug("Created new thread ", this._readerThread.Name);
            }
            else
            {
                this.ServerPipeThreadProc();
            }
        }
        
        protected virtual PipeAnswer OnAnswerMessage(PipeMessage msgParam)
        {
            return null;
        }
        
        /// <summary>
        /// The answer is passed by ref so an override can supply or replace it. The reader loop
        /// then sends it if it has not been sent already.
        /// </summary>
        protected virtual void OnMessageReceived(PipeMessage msg, ref PipeAnswer answer)
        {
            msg.TraceVerbose("Received msg");
            NdaCmd ndaCmd = msg as NdaCmd;
            if (ndaCmd != null)
            {
                ndaCmd.Parse();
                Log.Verbose("Message received: " + ndaCmd.GetCmdName());
                this.FireNdaCmdReceived(ndaCmd);
            }
        }
        
        protected virtual void OnPipeBroken(int win32ErrorCode)
        {
            Log.Debug("Pipe broken with error code " + win32ErrorCode);
        }
        
        protected virtual PipeMessage CreateNewMessage()
        {
            return new NdaCmd();
        }
        
        /// <summary>
        /// Setting WasAnswered keeps the reader loop from writing the same answer a second time
        /// after OnMessageReceived.
        /// </summary>
        protected virtual void SendAnswer(PipeAnswer answer, ref PipeMessage msg)
        {
            this.WriteMessage(answer);
            msg.WasAnswered = true;
        }



        /// <summary>
        /// Takes the handle once into a local for connect, flush and disconnect. The connection
        /// result is only logged; the read loop starts either way, and any read failure ends it
        /// through the catch block.
        /// </summary>
        private void ServerPipeThreadProc()
        {
            SafeFileHandle hPipe = this.Handle;
            try
            {
                Log.Debug("Waiting for client to connect");
                int lastErr = 0;
                bool connected;
                if (NamedPipeInterop.ConnectNamedPipe(hPipe, IntPtr.Zero))
                {
                    connected = true;
                }
                else
                {
                    lastErr = Marshal.GetLastWin32Error();
                    connected = (lastErr == 535);
                }
                Log.Debug("ConnectNamedPipe returned ", connected, ", lastErr=", lastErr);
                while (true)
                {
                    // take message instance from CreateNewMessage
                    PipeMessage msg = this.CreateNewMessage();
                    this.ReadMessage(msg);
                    using (new Footprint("New message received"))
                    {
                        PipeAnswer answer = this.OnAnswerMessage(msg);
                        if (answer != null)
                        {
                            this.SendAnswer(answer, ref msg);
                        }
                        this.OnMessageReceived(msg, ref answer);
                        // Sends an answer that OnMessageReceived produced or kept, unless one was
                        // already written for this message.
                        if (!msg.WasAnswered && answer != null)
                        {
                            this.SendAnswer(answer, ref msg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Code 109 with the handle still open is passed to OnPipeBroken; when the handle
                // is already closed, the break is treated as shutdown and only logged.
                if (e is Win32Exception && ((Win32Exception)e).NativeErrorCode == 109)
                {
                    if (!this._hPipe.IsClosed)
                    {
                        this.OnPipeBroken(((Win32Exception)e).NativeErrorCode);
                    }
                    else
                    {
                        Log.Debug("Broken pipe was caused by closing of handle during shutdown");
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

            Log.Debug("Pipe thread finished");
        }
        
        /// <summary>
        /// Unlike the protected overload, this writes without marking any message as answered.
        /// </summary>
        public void SendAnswer(PipeAnswer answer)
        {
            this.WriteMessage(answer);
        }
        
        public event NdaCmdReceivedHandler NdaCmdReceived;
        
        private void FireNdaCmdReceived(NdaCmd msg)
        {
            NdaCmdReceivedHandler handler = this.NdaCmdReceived;
            if (handler != null)
            {
                handler(msg);
            }
        }

        public delegate void NdaCmdReceivedHandler(NdaCmd msg);
    }
}

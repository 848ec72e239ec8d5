using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.desktopagent.pipe
{
    /// <summary>
    /// The client end of a pipe: the agent's way to send commands to a client's own pipe, and a
    /// client's way to the agent's pipe.
    /// </summary>
    public class NdaPipeClient : NdaPipeBase
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private const uint PIPE_READMODE_MESSAGE = 2;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PIPE_BUSY = 231;
        // How long one wait for a free instance of the pipe may take.
        private const uint WaitTimeout = 5000;

        public NdaPipeClient()
        {
        }

        /// <summary>
        /// Opens the pipe in message read mode. While the pipe is busy or not there yet, it waits
        /// for an instance (WaitTimeout) and tries again; throws Win32Exception when that wait fails.
        /// </summary>
        public void OpenPipe(string pipeName)
        {
            _PipeName = pipeName;
            while ((_hPipe = NamedPipeInterop.CreateFile(pipeName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero)).IsInvalid)
            {
                int lastError = Marshal.GetLastWin32Error();
                if ((lastError != ERROR_PIPE_BUSY && lastError != ERROR_FILE_NOT_FOUND) || !NamedPipeInterop.WaitNamedPipe(pipeName, WaitTimeout))
                {
                    throw new Win32Exception(lastError, "Could not open pipe " + pipeName);
                }
            }
            uint mode = PIPE_READMODE_MESSAGE;
            if (!NamedPipeInterop.SetNamedPipeHandleState(_hPipe, ref mode, IntPtr.Zero, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            VerboseTrace("Pipe " + pipeName + " opened");
        }

        /// <summary>
        /// A failure (also a pipe never opened or already closed) is logged and traced, not thrown:
        /// the server sends to every client in a row.
        /// </summary>
        public void SendMsg(PipeMessage msg)
        {
            try
            {
                WriteMessage(msg);
            }
            catch (Exception e)
            {
                Log.LogException(e, "SendMsg to pipe " + _PipeName + " failed");
                FireTraceChanged("SendMsg to pipe " + _PipeName + " failed: " + e.Message);
            }
        }

        private void VerboseTrace(string text)
        {
            Log.Verbose(text);
            FireTraceChanged(text);
        }

        public event TraceTextHandler TraceChanged;

        private void FireTraceChanged(string text)
        {
            TraceTextHandler handler = TraceChanged;
            if (handler != null)
            {
                handler(text);
            }
        }

        public delegate void TraceTextHandler(string text);
    }
} // namespace com.sap.nw.nwbc.desktopagent.pipe

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace com.sap.nw.nwbc.pipelib.NamedPipes
{
    /// <summary>
    /// One pipe handle and the reading and writing of whole messages. A failure throws
    /// Win32Exception with the last Win32 error, 109 (ERROR_BROKEN_PIPE) when the other end is gone.
    /// </summary>
    public class PipeBase : IDisposable
    {
        private const int ERROR_MORE_DATA = 234;
        private const int ReadBufferSize = 4096;

        protected SafeFileHandle _hPipe;
        protected string _PipeName;

        public SafeFileHandle Handle
        {
            get { return _hPipe; }
        }

        public string Name
        {
            get { return _PipeName; }
        }

        public bool IsPipeOpen()
        {
            return _hPipe != null && !_hPipe.IsInvalid && !_hPipe.IsClosed;
        }

        /// <summary>
        /// Closes the handle through CloseHandle, which ends a read waiting on it; the handle is
        /// marked closed first, so that reader sees IsClosed. (Under Mono, SafeFileHandle's own
        /// release does not close a descriptor of the pipe stand-in.)
        /// </summary>
        public void ClosePipe()
        {
            if (IsPipeOpen())
            {
                IntPtr handle = _hPipe.DangerousGetHandle();
                _hPipe.SetHandleAsInvalid();
                NamedPipeInterop.CloseHandle(handle);
            }
        }

        public void Dispose()
        {
            ClosePipe();
        }

        public void ReadMessage(PipeMessage msg)
        {
            ReadMessage(_hPipe, msg);
        }

        /// <summary>
        /// Reads one whole message into msg, however many reads it takes.
        /// </summary>
        public void ReadMessage(SafeFileHandle hPipe, PipeMessage msg)
        {
            byte[] buffer = new byte[ReadBufferSize];
            bool complete;
            do
            {
                uint read;
                complete = NamedPipeInterop.ReadFile(hPipe, buffer, (uint)buffer.Length, out read, IntPtr.Zero);
                int lastError = complete ? 0 : Marshal.GetLastWin32Error();
                if (!complete && lastError != ERROR_MORE_DATA)
                {
                    throw new Win32Exception(lastError);
                }
                msg.Write(buffer, 0, (int)read);
            }
            while (!complete);
        }

        public void WriteMessage(PipeMessage msg)
        {
            WriteMessage(_hPipe, msg);
        }

        public void WriteMessage(SafeFileHandle hPipe, PipeMessage msg)
        {
            byte[] bytes = msg.ToArray();
            uint written;
            if (!NamedPipeInterop.WriteFile(hPipe, bytes, (uint)bytes.Length, out written, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
} // namespace com.sap.nw.nwbc.pipelib.NamedPipes

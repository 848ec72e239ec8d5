/*
 * Declares the Win32 named-pipe calls that PipeBase uses to read, write and close handles. Each
 * sets SetLastError, so Marshal.GetLastWin32Error right after a failed call gives that call's
 * error, which PipeBase throws as Win32Exception. CreateFile and WaitNamedPipe bind the W entry
 * points with Unicode strings.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace com.sap.nw.nwbc.pipelib.NamedPipes
{
    /// <summary>
    /// The kernel32 named-pipe calls; on Linux App.config's dllmap sends them to libwin32stub.so.
    /// </summary>
    public static class NamedPipeInterop
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DisconnectNamedPipe(SafeFileHandle hNamedPipe);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FlushFileBuffers(SafeFileHandle hFile);

        /// <summary>
        /// With IntPtr.Zero as lpOverlapped the read blocks. False with error 234 means the message
        /// is longer than the buffer: the bytes read so far still count, and PipeBase reads again.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(SafeFileHandle hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// A failure returns a handle whose IsInvalid is true, not null.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool WaitNamedPipe(string lpNamedPipeName, uint nTimeOut);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetNamedPipeHandleState(SafeFileHandle hNamedPipe, ref uint lpMode, IntPtr lpMaxCollectionCount, IntPtr lpCollectDataTimeout);

        /// <summary>
        /// Takes the raw value, so ClosePipe can close it after marking the SafeFileHandle invalid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
} // namespace com.sap.nw.nwbc.pipelib.NamedPipes

/*
 * Declares the user32 ChangeWindowMessageFilter import with its MSGFLT_ADD flag, plus an HResult
 * enum holding only S_OK.
 */
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.util.win32
{
    public static class Native
    {
        public const uint MSGFLT_ADD = 1;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ChangeWindowMessageFilter(uint message, uint dwFlag);

        public enum HResult
        {
            S_OK = 0
        }
    }
}

/*
 * Entry point: runs the Windows Forms message loop with a new ControlCenter.
 */
using System;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.desktopagent
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new ControlCenter());
        }
    }
}

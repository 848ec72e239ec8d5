/*
 * Shows configuration problems to the user in a plain titled message box.
 */
using System.Windows.Forms;
using com.sap.nw.nwbc.uiutil.api;

namespace com.sap.nw.nwbc.desktopagent.UI
{
    public class ConfigurationMessageDialog : IMessageBox
    {
        public void ShowMessage(string text)
        {
            MessageBox.Show(text, "Desktop Agent configuration");
        }
    }
}

/*
 * Shows a text message; the implementer decides how.
 */
namespace com.sap.nw.nwbc.uiutil.api
{
    public interface IMessageBox
    {
        void ShowMessage(string text);
    }
}

/*
 * Shows a standard message box in front of the application's forms. It clears TopMost on a
 * registered top-most form for the duration of the call and then restores that form's earlier
 * value. SetTopMostForm must be called before Show, because Show uses EvvetoForm without a null
 * check.
 */
using System.Windows.Forms;

public static class MessageBoxHelper
{
    private static Form topMostForm;
    private static Form EvvetoForm;

    public static void SetTopMostForm(Form evvetoForm,Form topMostWindow)
    {
        EvvetoForm = evvetoForm;
        topMostForm = topMostWindow;
    }

    public static DialogResult Show(string text,string caption = "EVVETO",MessageBoxButtons buttons = MessageBoxButtons.OK,MessageBoxIcon icon = MessageBoxIcon.Information)
    {
        bool oldTopMost = topMostForm != null && topMostForm.TopMost;

        if (topMostForm != null)
        {
            topMostForm.TopMost = false;
        }

        EvvetoForm.BringToFront();
        EvvetoForm.Activate();

        var result = MessageBox.Show(text, caption, buttons, icon);

        if (topMostForm != null)
        {
            topMostForm.TopMost = oldTopMost;
        }

        return result;
    }
}

using System.Windows.Forms;

namespace BpNTClass
{
    /// <summary>
    /// Modale Meldungen der Schnittstelle: Show warns, ShowPanic reports an error.
    /// </summary>
    internal static class BpMessageBox
    {
        private const string Caption = "BpNT Connector";

        public static void Show(string Text)
        {
            MessageBox.Show(Text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ShowPanic(string Text)
        {
            MessageBox.Show(Text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

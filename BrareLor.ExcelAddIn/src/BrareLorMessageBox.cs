using System.Windows.Forms;

namespace BrareLor.ExcelAddIn
{
    /// <summary>The add-in's WinForms messages and Yes/No questions, under the BrareLor caption.</summary>
    internal static class BrareLorMessageBox
    {
        private const string Caption = "BrareLor";

        /// <summary>
        /// Without an owner, WinForms parents the box on the active window; from a dialog, use the
        /// owner overloads so the message stays above that dialog.
        /// </summary>
        public static DialogResult Show(string message, MessageBoxIcon icon)
        {
            return MessageBox.Show(message, Caption, MessageBoxButtons.OK, icon);
        }

        public static DialogResult Show(IWin32Window owner, string message, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, message, Caption, MessageBoxButtons.OK, icon);
        }

        /// <summary>True when the user answers Yes.</summary>
        public static bool Confirm(string message)
        {
            return MessageBox.Show(message, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public static bool Confirm(IWin32Window owner, string message)
        {
            return MessageBox.Show(owner, message, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}

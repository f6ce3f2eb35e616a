/*
 * Wraps MessageBox.Show so that every dialog can be silenced by one Program flag and, when an
 * owner window is given, is shown owned by that window.
 */
using System.Windows.Forms;

namespace WB2FSupportTool
{
    /// <summary>
    /// Message box over the owner window. Shows nothing while Program.m_CenterMessageBoxVisible is
    /// false.
    /// </summary>
    static class CenterMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text)
        {
            return Show(owner, text, "", MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (!Program.m_CenterMessageBoxVisible)
            {
                // Callers that compare the result with OK or Yes see None and take their
                // not-confirmed branch.
                return DialogResult.None;
            }
            // With no owner the box is shown unowned.
            if (owner == null)
            {
                return MessageBox.Show(text, caption, buttons, icon);
            }
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}

/*
 * Passes text, with or without a title, straight to the Windows Forms MessageBox.Show and returns
 * the DialogResult for the button the user pressed.
 */
using System.Windows.Forms;

namespace MessageBoxExample
{
    /// <summary>
    /// The program's own message box
    /// </summary>
    public static class MyMessageBox
    {
        public static DialogResult ShowBox(string message)
        {
            return MessageBox.Show(message);
        }

        public static DialogResult ShowBox(string message, string title)
        {
            return MessageBox.Show(message, title);
        }
    }
}

/*
 * Shows a small modal dialog with a caption, a message and a text box pre-filled with value, and
 * returns the text the user leaves in the box. Enter and Escape act as OK and Cancel through
 * AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Valrito.AutoReply
{
    internal static class Prompt
    {
        public static string Show(string text, string caption, string value)
        {
            using (var form = new Form())
            {
                form.Text = caption;
                form.Width = 520;
                form.Height = 170;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = form.MaximizeBox = false;
                form.Font = new Font("Segoe UI", 10F);

                var label = new Label { Left = 12, Top = 12, Width = 480, Text = text };
                var box = new TextBox { Left = 12, Top = 40, Width = 480, Text = value };
                var ok = new Button { Text = "OK", Left = 312, Width = 85, Top = 80, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 407, Width = 85, Top = 80, DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                // Any result other than OK, including closing the window, yields null, so callers
                // can tell a cancel from an empty entry.
                return form.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }
    }
}

/*
 * Edits the rule named "Out of office", or a fresh preset if there is none, through one dialog.
 * The dialog is prefilled from the rule. "Turn on" validates the input, writes all fields back
 * into that rule object, adds the rule to the settings if it is new and saves. Cancel leaves the
 * rule untouched.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Valrito.AutoReply
{
    /// <summary>One window to switch out of office on for a known window: pick the start and
    /// return times, optionally forward mail, then save and enable in one click.</summary>
    internal class QuickOooForm : Form
    {
        private DateTimePicker dtStart, dtEnd;
        private HtmlEditor editor;
        private TextBox txtFwd;
        private CheckBox chkFwd, chkOutside;

        public QuickOooForm()
        {
            Text = "Quick Out of Office"; Font = Ui.Font;
            StartPosition = FormStartPosition.CenterScreen; Size = new Size(900, 640);

            SettingsData s = Settings.Current;
            // If the rule exists in the settings, r is that same object, so the assignments on
            // "Turn on" change the stored rule directly.
            RuleData r = s.Rules.FirstOrDefault(x => x.Name == "Out of office") ?? Presets.OutOfOffice();
            // A rule without a date range or one that already ended is offered a new window: from
            // now until 5 PM seven days after today. The rule itself only changes on save.
            DateTime start = r.Start, end = r.End;
            if (!r.UseDateRange || r.End < DateTime.Now)
            {
                start = DateTime.Now;                          // away until next week by default
                // For example, on a Monday the default end is the following Monday at 17:00, while
                // the start is the current moment.
                end = DateTime.Today.AddDays(7).AddHours(17);
            }

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 128, Padding = new Padding(10),
                FlowDirection = FlowDirection.TopDown };
            dtStart = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "ddd MM/dd/yyyy  h:mm tt", Width = 230, Value = start };
            dtEnd = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "ddd MM/dd/yyyy  h:mm tt", Width = 230, Value = end };
            top.Controls.Add(Ui.Row(new Label { Text = "I am away from", AutoSize = true, Margin = new Padding(3, 6, 3, 0) }, dtStart,
                new Label { Text = "until", AutoSize = true, Margin = new Padding(6, 6, 6, 0) }, dtEnd));
            chkFwd = new CheckBox { Text = "Forward my emails to:", AutoSize = true, Checked = r.DoForward, Margin = new Padding(3, 8, 3, 0) };
            txtFwd = new TextBox { Width = 340, Text = r.ForwardTo, Margin = new Padding(3, 6, 3, 0) };
            top.Controls.Add(Ui.Row(chkFwd, txtFwd));
            chkOutside = new CheckBox { Text = "Only reply to people outside my company", AutoSize = true, Checked = r.OnlyOutsideCompany };
            top.Controls.Add(chkOutside);

            editor = new HtmlEditor { Dock = DockStyle.Fill }; editor.Html = r.MessageHtml;

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 50, Padding = new Padding(8) };
            Button cancel = new Button { Text = "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
            Button go = Ui.B("Turn on", 130, (a, b) =>
            {
                // The end must be strictly later than the start, so equal times are rejected.
                if (dtEnd.Value <= dtStart.Value) { MessageBox.Show("The end must be after the start.", "914 Auto Reply for Outlook"); return; }
                // The only check on the address is that it contains '@'. When forwarding is
                // unchecked, any text is accepted.
                if (chkFwd.Checked && txtFwd.Text.IndexOf('@') < 0) { MessageBox.Show("Enter the address to forward to.", "914 Auto Reply for Outlook"); return; }
                r.Enabled = true; r.UseDateRange = true;
                r.Start = dtStart.Value; r.End = dtEnd.Value;
                r.MessageHtml = editor.Html; r.DoForward = chkFwd.Checked; r.ForwardTo = txtFwd.Text.Trim();
                r.OnlyOutsideCompany = chkOutside.Checked;
                // The preset is inserted at the top of the list only once. A rule found by name is
                // already contained, so it is not added twice.
                if (!s.Rules.Contains(r)) s.Rules.Insert(0, r);
                // The global switch is turned on only when it is off and License.Ensure succeeds.
                // Otherwise the rule is still saved, but the global state is left as it was.
                if (!s.Enabled && License.Ensure(this)) { s.Enabled = true; s.EnabledSince = DateTime.Now; }
                Settings.Save();
                Log.Info("Quick Out of Office on: " + r.Start.ToString("g") + " - " + r.End.ToString("g"));
                DialogResult = DialogResult.OK; Close();
            });
            actions.Controls.Add(cancel); actions.Controls.Add(go);
            CancelButton = cancel;

            // The editor is added first so it fills the area between the top panel and the button
            // bar.
            Controls.Add(editor); Controls.Add(top); Controls.Add(actions);
        }
    }
}

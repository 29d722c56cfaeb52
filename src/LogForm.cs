/*
 * Shows the activity log in a filterable table and can export it to CSV. Both the table and the
 * export read rows through Rows, which applies the "Show" kind and the search text. Each row is a
 * string array whose second field is the entry kind, such as REPLIED or WAITING. Fill rebuilds the
 * whole list whenever either filter changes or after the log is cleared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Valrito.AutoReply
{
    internal class LogForm : Form
    {
        /// <summary>
        /// Table of log entries; its columns follow the order of a row's fields.
        /// </summary>
        private readonly ListView lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        private readonly TextBox find = new TextBox { Width = 260 };
        private readonly ComboBox kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };

        public LogForm()
        {
            Text = "914 Auto Reply for Outlook - Activity Log"; Font = Ui.Font;
            StartPosition = FormStartPosition.CenterScreen; Size = new Size(1150, 620);
            foreach (string n in new[] { "Time", "What", "Account", "From", "Subject", "Rule / reason" })
                lv.Columns.Add(n);
            // These entries must stay in the same order as the kind codes in Rows, because the
            // selected index is used to look up the code.
            kind.Items.AddRange(new object[] { "Everything", "Replies", "Actions", "Skipped", "Waiting", "Tests", "Info" });
            kind.SelectedIndex = 0;
            // Every keystroke refilters and redraws the whole list.
            find.TextChanged += (a, b) => Fill();
            kind.SelectedIndexChanged += (a, b) => Fill();

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6) };
            top.Controls.Add(new Label { Text = "Show:", AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
            top.Controls.Add(kind);
            top.Controls.Add(new Label { Text = "Search:", AutoSize = true, Margin = new Padding(12, 6, 3, 0) });
            top.Controls.Add(find);

            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            bottom.Controls.Add(Ui.B("Close", 100, (a, b) => Close()));
            bottom.Controls.Add(Ui.B("Export to Excel (CSV)...", 200, (a, b) => Export()));
            bottom.Controls.Add(Ui.B("Clear log", 110, (a, b) =>
            {
                if (MessageBox.Show("Delete the whole activity log?", "914 Auto Reply for Outlook", MessageBoxButtons.YesNo) == DialogResult.Yes) { Log.Clear(); Fill(); }
            }));

            // The list is added first so it is docked last and fills the space left between the
            // top and bottom bars.
            Controls.Add(lv); Controls.Add(top); Controls.Add(bottom);
            Fill();
        }

        /// <summary>
        /// Index 0 maps to an empty code, which lets every kind through. The search matches the
        /// fields joined by spaces, ignoring case. For example, "Tom Smith" would match a row whose
        /// From field ends in "Tom" and whose next field starts with "Smith".
        /// </summary>
        private IEnumerable<string[]> Rows()
        {
            string k = new[] { "", "REPLIED", "ACTION", "SKIPPED", "WAITING", "TEST", "INFO" }[kind.SelectedIndex];
            string q = find.Text.Trim();
            return Log.Read(5000).Where(r => (k == "" || r[1] == k) &&
                (q == "" || string.Join(" ", r).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void Fill()
        {
            lv.BeginUpdate(); lv.Items.Clear();
            // At most 3000 matching rows are shown. Export uses every matching row.
            foreach (string[] r in Rows().Take(3000))
            {
                ListViewItem item = new ListViewItem(r);
                // INFO and TEST rows, and any other kind, keep the default colour.
                if (r[1] == "REPLIED" || r[1] == "ACTION") item.ForeColor = Color.DarkGreen;
                else if (r[1] == "SKIPPED") item.ForeColor = Color.DimGray;
                else if (r[1] == "WAITING") item.ForeColor = Color.DarkGoldenrod;
                lv.Items.Add(item);
            }
            lv.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            // Widths are clamped to between 90 and 380 pixels so that short headers stay readable
            // and long subjects do not push the other columns off screen.
            foreach (ColumnHeader h in lv.Columns) { if (h.Width < 90) h.Width = 90; if (h.Width > 380) h.Width = 380; }
            lv.EndUpdate();
        }

        private void Export()
        {
            using (SaveFileDialog d = new SaveFileDialog { Filter = "CSV (Excel)|*.csv", FileName = "AutoReply log.csv" })
            {
                if (d.ShowDialog() != DialogResult.OK) return;
                List<string> lines = new List<string> { "Time,What,Account,From,Subject,Rule / reason" };
                // Each of the first six fields is quoted, and inner quotes are doubled, so commas
                // and quotes inside a subject stay in one cell. A null field becomes an empty
                // cell.
                lines.AddRange(Rows().Select(r => string.Join(",", r.Take(6).Select(x => "\"" + (x ?? "").Replace("\"", "\"\"") + "\""))));
                // A UTF-8 byte order mark is written so Excel reads non-ASCII characters correctly
                // when opening the file. A file that cannot be written (open elsewhere, no write
                // access) is reported rather than taking the window down.
                try { File.WriteAllLines(d.FileName, lines, new UTF8Encoding(true)); }
                catch (Exception ex) { MessageBox.Show("The log could not be saved: " + ex.Message, "914 Auto Reply for Outlook"); }
            }
        }
    }
}

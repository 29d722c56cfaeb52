/*
 * Drives the rules, quick out-of-office and activity log windows without ShowDialog, reaching
 * their private controls by reflection and pressing buttons found by caption. Field reads a
 * private instance field. Click searches the whole control tree that All yields for exactly one
 * button with the given text. Answering keeps a timer running while a click is in progress, so
 * modal dialogs that the click opens get a file name filled in and a confirming button pressed.
 * Each test checks both what the window shows and what reaches Settings.Current and the saved
 * settings.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Valrito.AutoReply.Tests
{
    // The windows are shown, not as dialogs, and driven through their controls.
    public class FormsTests : TestEnv
    {
        /// <summary>
        /// start: false leaves Connect.Engine null, since these tests only touch windows and
        /// settings.
        /// </summary>
        public FormsTests() : base(start: false) { }

        /// <summary>
        /// GetField returns null for an unknown or non-instance name, so a wrong name ends in a
        /// NullReferenceException rather than a clear assertion.
        /// </summary>
        internal static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Single fails unless exactly one button anywhere under root carries this exact caption,
        /// so captions must be unique within a window.
        /// </summary>
        internal static void Click(Control root, string text)
        {
            All(root).OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// Pre-order walk: each child comes before its own descendants, reaching controls nested in
        /// panels or group boxes; root itself is not yielded.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        // Answers the dialogs that the click opens, as a user would: the file dialog with the path
        // typed in, each message box with Yes or OK. Returns their captions in order.
        internal static List<string> Answering(string path, Action click)
        {
            // Captions of the modal dialogs answered, in the order they appeared.
            var seen = new List<string>();
            // The dialog answered last, so one still open on the next tick is not answered twice.
            Form last = null;
            // A Forms timer ticks from the message loop that a modal dialog runs, so the handler
            // gets to run while click() is blocked inside that dialog.
            using (var t = new Timer { Interval = 100 })
            {
                t.Tick += (a, b) =>
                {
                    // The last open form is taken as the top one; the window under test is not
                    // modal, so ticks before any dialog opens do nothing.
                    var top = Application.OpenForms.Cast<Form>().Last();
                    if (top == last || !top.Modal) return;
                    last = top; seen.Add(top.Text);
                    // A control of exactly type ComboBox whose text has an extension is taken as a
                    // file name box, and its text is replaced by the full path.
                    var name = All(top).FirstOrDefault(c => c.GetType() == typeof(ComboBox) && Path.HasExtension(c.Text));
                    if (name != null) name.Text = path;
                    // Clicked once the tick is over, as the button's dialog loops until it closes.
                    top.BeginInvoke((Action)All(top).OfType<Button>().First(x => new[] { "Save", "Yes", "OK" }.Contains(x.Text)).PerformClick);
                };
                // Started before the click so it is already ticking when the first dialog blocks.
                t.Start();
                click();
            }
            // The timer is disposed by then, so no tick reaches a dialog opened later.
            return seen;
        }

        /// <summary>
        /// Reads what was actually written to disk, as opposed to what only sits in
        /// Settings.Current.
        /// </summary>
        static string Saved() { return File.ReadAllText(Path.Combine(Settings.Dir, "settings.json")); }

        [Fact]
        public void Rules_window_ticks_duplicates_moves_and_saves_or_cancels()
        {
            // Saved first, so the file's contents before the window's own Save can be compared.
            Rule("Alpha"); Rule("Beta");
            Settings.Save();
            using (var f = new RulesForm())
            {
                f.Show();
                var lv = Field<ListView>(f, "_lv");
                // Beta is unticked here; after Save it sits at index 2 and must come back
                // disabled.
                lv.Items[1].Checked = false;
                lv.Items[0].Selected = true;
                // Duplicate inserts the copy right after the selected item, with " (copy)"
                // appended.
                Click(f, "Duplicate");
                Assert.Equal(new[] { "Alpha", "Alpha (copy)", "Beta" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
                // Selection stays on Alpha, so Move down swaps it with its copy and Alpha stays
                // selected at index 1.
                Click(f, "Move down");
                Assert.Equal(new[] { "Alpha (copy)", "Alpha", "Beta" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.True(lv.Items[1].Selected);
                // The first Move up puts Alpha back on top; the second finds it already there and
                // changes nothing.
                Click(f, "Move up"); Click(f, "Move up");
                Assert.Equal("Alpha", lv.Items[0].Text);
                // Nothing reaches the settings before Save.
                Assert.Equal(2, S.Rules.Count);
                Assert.Contains("\"Beta\"", Saved());
                // A file open elsewhere is reported, not thrown out of the window.
                string json = Path.Combine(Root, "rules.json");
                // FileShare.None keeps the file locked while Export runs, so the write fails and
                // the window must report it in a dialog.
                using (new FileStream(json, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    Answering(json, () => Click(f, "Export rules..."));
                // FileMode.Create left the file empty and the export could not write to it.
                Assert.Equal(0, new FileInfo(json).Length);
                Click(f, "Save");
                // Save closes the window with OK, which the checks after it rely on.
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            // The order from the window, duplicate included, is now in the settings.
            Assert.Equal(new[] { "Alpha", "Alpha (copy)", "Beta" }, Settings.Current.Rules.Select(r => r.Name));
            // The copy gets an Id of its own rather than Alpha's.
            Assert.NotEqual(S.Rules[0].Id, S.Rules[1].Id);
            Assert.False(S.Rules[2].Enabled);
            Assert.Contains("Alpha (copy)", Saved());

            // Closing without Save discards the untick, so the first rule stays enabled.
            using (var f = new RulesForm())
            {
                f.Show();
                Field<ListView>(f, "_lv").Items[0].Checked = false;
                f.Close();
            }
            Assert.True(Settings.Current.Rules[0].Enabled);
        }

        [Fact]
        public void Quick_out_of_office_saves_the_rule_first_and_turns_replies_on()
        {
            // An existing rule shows that the out-of-office rule is placed ahead of it at index 0.
            Rule("Other");
            // Replies are off, so Turn on has to switch them back on.
            S.Enabled = false;
            using (var f = new QuickOooForm())
            {
                f.Show();
                // 08:00 tomorrow, so the whole range lies ahead.
                var start = DateTime.Today.AddDays(1).AddHours(8);
                Field<DateTimePicker>(f, "dtStart").Value = start;
                Field<DateTimePicker>(f, "dtEnd").Value = start.AddDays(3);
                Field<HtmlEditor>(f, "editor").Html = "<p>Away until {return_date}</p>";
                Field<CheckBox>(f, "chkOutside").Checked = true;
                Click(f, "Turn on");
                Assert.Equal(DialogResult.OK, f.DialogResult);
                var r = S.Rules[0];
                Assert.Equal("Out of office", r.Name);
                Assert.True(r.Enabled && r.UseDateRange && r.OnlyOutsideCompany);
                Assert.Equal(start.AddDays(3), r.End);
                Assert.Equal("<p>Away until {return_date}</p>", r.MessageHtml);
            }
            // S.Enabled went from false to true and the rule reached settings.json without any
            // other Save.
            Assert.True(S.Enabled);
            Assert.Contains("Away until", Saved());

            // The saved rule is found again by its name, not added twice.
            using (var f = new QuickOooForm()) { f.Show(); Click(f, "Turn on"); }
            Assert.Equal(2, S.Rules.Count);

            // A window that has ended is offered a new one, but Cancel leaves the rule as it was.
            var ended = DateTime.Today.AddDays(-2);
            // Start is five days ago and End two days ago, so the range is over.
            S.Rules[0].Start = ended.AddDays(-3); S.Rules[0].End = ended;
            using (var f = new QuickOooForm())
            {
                f.Show();
                // The picker proposes an end later than now instead of the ended one.
                Assert.True(Field<DateTimePicker>(f, "dtEnd").Value > DateTime.Now);
                Click(f, "Cancel");
            }
            // Cancel writes nothing back, so End keeps the past date.
            Assert.Equal(ended, S.Rules[0].End);
        }

        [Fact]
        public void Activity_log_shows_newest_first_with_filter_and_search()
        {
            // Three rows of different kinds, written oldest to newest.
            Log.Activity("REPLIED", "you", "ann@client.test", "Prices", "Sales: replied");
            Log.Activity("SKIPPED", "you", "news@client.test", "Letter", "mailing-list / newsletter");
            Log.Activity("TEST", "you", "you@example.com", "[TEST] Hi", "Sales: test reply sent");
            using (var f = new LogForm())
            {
                f.Show();
                var lv = Field<ListView>(f, "lv");
                // SubItems[1] holds the kind; the list shows the newest row first.
                Assert.Equal(new[] { "TEST", "SKIPPED", "REPLIED" }, lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
                // The Tests filter keeps only TEST rows; SubItems[4] is the subject.
                Field<ComboBox>(f, "kind").SelectedItem = "Tests";
                Assert.Equal("[TEST] Hi", lv.Items.Cast<ListViewItem>().Single().SubItems[4].Text);
                Field<ComboBox>(f, "kind").SelectedItem = "Everything";
                // With the kind filter back on Everything, search ignores case: CLIENT.test
                // matches both client.test senders.
                Field<TextBox>(f, "find").Text = "CLIENT.test";
                Assert.Equal(2, lv.Items.Count);
                // newsletter appears only in the SKIPPED row's reason text, so search covers that
                // column too.
                Field<TextBox>(f, "find").Text = "newsletter";
                Assert.Equal("SKIPPED", lv.Items.Cast<ListViewItem>().Single().SubItems[1].Text);

                // Export writes the matching rows; a file open elsewhere is reported instead.
                string csv = Path.Combine(Root, "log.csv");
                Answering(csv, () => Click(f, "Export to Excel (CSV)..."));
                Assert.Equal(2, File.ReadAllLines(csv).Length);
                // Values are written in double quotes, followed by a comma.
                Assert.Contains("\"SKIPPED\",", File.ReadAllText(csv));
                // Opening with FileShare.None locks the existing file, so the second export fails
                // and is reported in a message box, the last caption Answering saw.
                using (new FileStream(csv, FileMode.Open, FileAccess.Read, FileShare.None))
                    Assert.Equal("914 Auto Reply for Outlook", Answering(csv, () => Click(f, "Export to Excel (CSV)...")).Last());
            }
        }
    }
}

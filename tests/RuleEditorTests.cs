/*
 * Checks that the rule editor copies each control back into a RuleData only when OK is pressed,
 * and that Test sends a sample reply. Controls are found by Name anywhere in the form's tree. The
 * first test closes once without OK to show the rule untouched, then fills each section and checks
 * the parsed values: trimmed text, split address lists, days and times as minutes. The second
 * expects the test reply in the rule's own account with placeholders filled with sample values.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Valrito.AutoReply.Tests
{
    public class RuleEditorTests : TestEnv
    {
        /// <summary>
        /// Controls.Find with searchAllChildren true looks through nested containers; Single fails
        /// if the name is missing or repeated.
        /// </summary>
        static T Get<T>(Form f, string name) where T : Control { return (T)f.Controls.Find(name, true).Single(); }

        [Fact]
        public void Editor_writes_every_section_into_the_rule_on_OK_only()
        {
            var r = Presets.OutOfOffice();
            using (var f = new RuleEditor(r, S))
            {
                f.Show();
                Get<TextBox>(f, "Name").Text = "Holiday";
                f.Close();
            }
            // Closing without OK keeps the name the preset gave.
            Assert.Equal("Out of office", r.Name);

            using (var f = new RuleEditor(r, S))
            {
                f.Show();
                // Surrounding spaces are trimmed on OK, giving Holiday.
                Get<TextBox>(f, "Name").Text = " Holiday ";
                Get<TextBox>(f, "Subject").Text = "Away: {subject}";
                Get<HtmlEditor>(f, "MessageHtml").InsertText("Back on ");
                // Index 1 of the signature list maps to the value own.
                Get<ComboBox>(f, "SignatureChoice").SelectedIndex = 1;
                Get<TextBox>(f, "ReplyCc").Text = "boss@example.org";
                // Days0 is the first entry of Days, so only index 0 becomes false.
                Get<CheckBox>(f, "Days0").Checked = false;
                Get<CheckBox>(f, "UseHours").Checked = true;
                // Times are stored as minutes since midnight: 18:00 gives 1080 and 07:30 gives
                // 450.
                Get<DateTimePicker>(f, "FromMinutes").Value = DateTime.Today.AddHours(18);
                Get<DateTimePicker>(f, "ToMinutes").Value = DateTime.Today.AddHours(7).AddMinutes(30);
                Get<NumericUpDown>(f, "DelayMinutes").Value = 5;
                ((CheckedListBox)Get<Control>(f, "Accounts")).SetItemChecked(0, true);
                // Entries are split on line breaks and semicolons and trimmed, and the repeated
                // @client.test is kept once.
                Get<TextBox>(f, "FromAny").Text = "@client.test\r\nann@x.test; @client.test";
                Get<TextBox>(f, "SubjectNone").Text = "invoice";
                Get<CheckBox>(f, "OnlyContacts").Checked = true;
                Get<NumericUpDown>(f, "MaxPerDay").Value = 3;
                Get<CheckBox>(f, "DoForward").Checked = true;
                Get<TextBox>(f, "ForwardTo").Text = "desk@example.org";
                Get<CheckBox>(f, "ForwardAsRedirect").Checked = true;
                Get<TextBox>(f, "Category").Text = "Away";
                Get<CheckBox>(f, "FlagFollowUp").Checked = true;
                Get<Button>(f, "OK").PerformClick();
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            Assert.Equal("Holiday", r.Name);
            Assert.Equal("Away: {subject}", r.Subject);
            Assert.Contains("Back on ", r.MessageHtml);
            Assert.Equal("own", r.SignatureChoice);
            Assert.Equal("boss@example.org", r.ReplyCc);
            Assert.Equal(new[] { false, true, true, true, true, true, true }, r.Days);
            Assert.True(r.UseHours && r.UseDateRange);
            Assert.Equal(new[] { 18 * 60, 7 * 60 + 30, 5 }, new[] { r.FromMinutes, r.ToMinutes, r.DelayMinutes });
            Assert.Equal(new[] { Sales }, r.Accounts);
            Assert.Equal(new[] { "@client.test", "ann@x.test" }, r.FromAny);
            Assert.Equal(new[] { "invoice" }, r.SubjectNone);
            // StopAfter, UseDateRange and OncePerSenderHours are not touched by the test.
            Assert.True(r.OnlyContacts && r.DoForward && r.ForwardAsRedirect && r.FlagFollowUp && r.StopAfter);
            Assert.Equal(new[] { "desk@example.org", "Away" }, new[] { r.ForwardTo, r.Category });
            Assert.Equal(new[] { 24, 3 }, new[] { r.OncePerSenderHours, r.MaxPerDay });
        }

        [Fact]
        public void Test_send_replies_to_the_accounts_own_address()
        {
            var r = new RuleData { Name = "Try", Subject = "Thanks: {subject}", MessageHtml = "<p>Hi {first_name}</p>", SignatureChoice = "none" };
            r.Accounts.Add(Me);
            using (var f = new RuleEditor(r, S))
            {
                f.Show();
                // Test sends without OK and without closing the window.
                Get<Button>(f, "Test").PerformClick();
            }
            // Exactly one mail lands in the Sent Items of the rule's account.
            string m = Assert.Single(Sent(Me));
            Assert.Contains("To: " + Me, m);
            // {subject} and {first_name} are filled with sample values and the subject gets a
            // [TEST] prefix.
            Assert.Contains("Subject: [TEST] Thanks: Sample subject", m);
            Assert.Contains("Hi Sample", m);
            Assert.StartsWith("TEST " + Me + " Try: test reply sent", Activity()[0]);
            // Nothing goes out from the other account.
            Assert.Empty(Sent(Sales));
        }
    }
}

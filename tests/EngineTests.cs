using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Valrito.AutoReply.Tests
{
    public class EngineTests : TestEnv
    {
        [Fact]
        public void Ribbon_toggle_turns_replies_on_and_off_with_its_labels()
        {
            var c = new Connect();
            // null stands for the ribbon control in this call and in each label getter below.
            c.OnOnOff(null, false);
            Assert.Equal("Auto Reply is OFF", c.GetOnOffLabel(null));
            Assert.Equal("Not replying", c.GetStatusLabel(null));
            Rule("Thanks");
            Deliver("From: Ann Lee <ann@client.test>|To: you@example.com|Subject: Off");
            // Pump is expected to return false: the check that some non-INFO activity line has
            // appeared never comes true within its 2500 wait, so the mail that arrived while
            // replies were off is left alone.
            Assert.False(Pump(() => Activity().Any(a => !a.StartsWith("INFO")), 2500));

            c.OnOnOff(null, true);
            Assert.True(c.GetOnOffPressed(null));
            Assert.Equal("1 of 1 rules active now", c.GetStatusLabel(null));
            Assert.StartsWith("REPLIED", Handled("From: Ann Lee <ann@client.test>|To: you@example.com|Subject: On"));
            // Only the reply to the On mail is counted; the mail delivered while replies were off
            // drew no reply.
            Assert.Equal("Replies today: 1", c.GetCountLabel(null));
        }

        /// <summary>
        /// A key must both be found in the pasted text and verify. A well-formed key with a bad
        /// signature is refused and leaves li null, text with no key is refused, and with no
        /// licence stored the add-in neither acts on mail nor sends any.
        /// </summary>
        [Fact]
        public void Licence_check_stays_in_force_without_a_key_that_verifies()
        {
            // A well-formed payload under a signature that does not verify, pasted inside other text.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("AR1|X-1|5|20260101|Mallory")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The payload is Base64 made URL-safe, with '=' trimmed and '+' and '/' turned into
            // '-' and '_'. The key is the AR1 prefix, payload and signature joined by dots, set
            // among other lines so that parsing has to pick it out of the surrounding text.
            LicenseInfo li;
            Assert.False(License.TryParse("Your key:\n  AR1." + payload + "." + Convert.ToBase64String(new byte[64]).TrimEnd('=') + "\nThanks", out li));
            Assert.Null(li);
            Assert.False(License.TryParse("no key here", out li));

            Rule("Thanks");
            License.Remove();
            Assert.Equal("Enter License", new Connect().GetLicenseLabel(null));
            Deliver("From: Ann Lee <ann@client.test>|To: you@example.com|Subject: Unlicensed");
            Assert.False(Pump(() => Activity().Any(a => !a.StartsWith("INFO")), 2500));
            Assert.Empty(Sent());

            // FormsTests.Field reads the form's private _status label so that its text can be
            // checked.
            using (var f = new LicenseForm(true))
            {
                f.Show();
                Assert.StartsWith("Not licensed yet", FormsTests.Field<System.Windows.Forms.Label>(f, "_status").Text);
            }
        }

        /// <summary>
        /// A reply must go out from the account that received the mail, carrying the rule's subject
        /// and message with their placeholders filled, the rule's Cc, Bcc and importance, the
        /// auto-reply headers, the signature and the rule's attachment.
        /// </summary>
        [Fact]
        public void Reply_is_filled_and_sent_from_the_receiving_account()
        {
            string logo = Path.Combine(Root, "logo.png"), doc = Path.Combine(Root, "terms.pdf");
            File.WriteAllText(logo, "png"); File.WriteAllText(doc, "pdf");
            S.Signature = "<p>Sales desk</p><img src=\"" + new Uri(logo).AbsoluteUri + "\">";
            Rule("Sales", r => {
                r.Subject = "Re: {subject}"; r.MessageHtml = "<p>Dear {first_name}, thanks for writing to {my_email}.</p>";
                r.ReplyCc = "boss@example.org"; r.ReplyBcc = "archive@example.org"; r.ReplyHighImportance = true;
                r.SignatureChoice = "own"; r.Attachments.Add(doc);
            });
            Assert.Equal("REPLIED Sales: replied", Handled("From: Lee, Ann <ann@client.test>|To: sales@example.org|Subject: Prices", Sales));

            Assert.Empty(Sent(Me));
            string m = Assert.Single(Sent(Sales));
            // Auto-Submitted and X-Auto-Response-Suppress can only appear because Send turns every
            // property set under the PS_HDR namespace into a header line; Importance: high is
            // written only for high importance.
            foreach (string h in new[] { "From: sales@example.org", "To: ann@client.test", "Cc: boss@example.org", "Bcc: archive@example.org",
                "Subject: Re: Prices", "Importance: high", "Auto-Submitted: auto-replied", "X-Auto-Response-Suppress: All",
                "Dear Ann, thanks for writing to sales@example.org.", "Sales desk", "X-Attachment: " + doc })
                Assert.Contains(h, m);
            // The logo goes inline: attached with a Content-ID, hidden, and referenced by it.
            string cid = m.Split('\n').Single(l => l.StartsWith("X-Attachment: " + logo)).Split(new[] { "cid=" }, StringSplitOptions.None)[1].Split(';')[0].Trim();
            // The cid is taken from the logo's X-Attachment line, written as 'path; cid=ID;
            // hidden'. Splitting at 'cid=' gives 'ID; hidden', and the text before ';' is ID,
            // which the HTML's img src must name as cid:ID in place of the file URI.
            Assert.Contains("src=\"cid:" + cid + "\"", m);
            Assert.Contains("hidden", m.Split('\n').Single(l => l.StartsWith("X-Attachment: " + logo)));
        }

        /// <summary>
        /// The rule takes either the signature Outlook has set for new mail on the receiving
        /// account, found through the registry and the signatures folder, or a signature the rule
        /// names.
        /// </summary>
        [Fact]
        public void Signature_is_the_accounts_Outlook_signature_or_one_by_name()
        {
            string dir = OutlookSignatures.Folder;
            Directory.CreateDirectory(Path.Combine(dir, "Work_files"));
            File.WriteAllText(Path.Combine(dir, "Work_files", "logo.png"), "png");
            // Work.htm is written in code page 1252 and declares that charset, so the é in Café
            // comes out right only when the file is read in that code page. Its head style and its
            // image in Work_files must also carry over.
            File.WriteAllText(Path.Combine(dir, "Work.htm"), "<html><head><meta http-equiv=Content-Type content=\"text/html; charset=windows-1252\">"
                + "<style>p.Sig{color:navy}</style></head><body lang=EN><p class=Sig>Caf\u00e9 team</p><img src=\"Work_files/logo.png\"></body></html>",
                Encoding.GetEncoding(1252));
            File.WriteAllText(Path.Combine(dir, "Short.htm"), "<html><body><p>Short one</p></body></html>");
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000002"))
            {
                k.SetValue("Account Name", Encoding.Unicode.GetBytes(Me + "\0"));
                k.SetValue("New Signature", "Work");
            }
            var r = Rule("Sig", x => x.SignatureChoice = "account");
            Handled("From: ann@client.test|To: you@example.com|Subject: One");
            string m = Assert.Single(Sent());
            Assert.Contains("Caf\u00e9 team", m);
            Assert.Contains("p.Sig{color:navy}", m);
            Assert.Contains("src=\"cid:", m);
            // The logo from Work_files is attached, so the X-Attachment line names that folder,
            // and the img refers to the logo by cid.
            Assert.Contains("Work_files", m.Split('\n').Single(l => l.StartsWith("X-Attachment:")));

            // r is the rule in use, so changing its choice here applies to the next mail;
            // name:Short picks Short.htm, whose text must appear without the Work signature's.
            r.SignatureChoice = "name:Short";
            Handled("From: bob@client.test|To: you@example.com|Subject: Two");
            Assert.Contains(Sent(), x => x.Contains("Short one") && !x.Contains("team"));
        }

        /// <summary>
        /// Each case gives the rule one setting and sends a mail that must be skipped for the
        /// stated reason; reasons such as a mailing list or a no-reply sender come without the
        /// rule's name. After that, the once-per-sender and daily limits are checked against
        /// replies actually sent.
        /// </summary>
        [Fact]
        public void What_is_never_answered_or_refused_by_a_rule_is_skipped_with_its_reason()
        {
            File.WriteAllText(Path.Combine(Root, Sales, "Contacts", "bo.contact"), "Email1Address: bo@client.test\n\n");
            App.Session.SendAndReceive(false);
            var r = Rule("Main");
            var cases = new (Action<RuleData> set, string mail, string why)[] {
                (x => { }, "From: club@client.test|List-Id: <n.client.test>|Subject: Hi", "mailing-list / newsletter"),
                (x => { }, "From: ann@client.test|Message-Class: IPM.Schedule.Meeting.Request|Subject: Meet", "not a normal email"),
                (x => { }, "From: no-reply@client.test|Subject: Hi", "no-reply / system address"),
                (x => { }, "From: ann@client.test|Auto-Submitted: auto-replied|Subject: Hi", "(Auto-Submitted)"),
                (x => x.Days = new[] { false, false, false, false, false, false, false }, "From: ann@client.test|Subject: Hi", "Main: outside schedule (not on "),
                (x => x.FromAny.Add("@partner.test"), "From: ann@client.test|Subject: Hi", "Main: sender not on the rule's list"),
                (x => x.Exclude.Add("*@client.*"), "From: ann@client.test|Subject: Hi", "Main: on the never-reply list"),
                (x => x.SubjectNone.Add("invoice"), "From: ann@client.test|Subject: Your INVOICE", "Main: subject has a blocked word"),
                (x => x.BodyAny.Add("order"), "From: ann@client.test|Subject: Hi", "Main: message words not found"),
                (x => x.OnlyWhenToMe = true, "From: ann@client.test|To: x@example.com|Cc: you@example.com|Subject: Hi", "Main: you were only CC'd"),
                (x => x.OnlyContacts = true, "From: ann@client.test|Subject: Hi", "Main: not in your contacts"),
                (x => x.NotContacts = true, "From: Bo@client.test|Subject: Hi", "Main: is in your contacts"),
                (x => x.Accounts.Add(Sales), "From: ann@client.test|Subject: Hi", "no rule matched"),
            };
            foreach (var c in cases)
            {
                // Each case starts from a new RuleData in place of the rule, keeping r's Id and no
                // signature, so no earlier case's setting carries over.
                var fresh = new RuleData { Name = "Main", Id = r.Id, SignatureChoice = "none" };
                c.set(fresh);
                S.Rules[0] = fresh;
                string got = Handled(c.mail);
                // On failure, the message shows the expected reason followed by the outcome that
                // was actually returned.
                Assert.True(got.StartsWith("SKIPPED ") && got.Contains(c.why), c.why + " -> " + got);
            }
            Assert.Empty(Sent());

            // Once per sender, then the daily cap, are counted from what was already sent.
            S.Rules[0] = new RuleData { Name = "Main", Id = r.Id, OncePerSenderHours = 24, MaxPerDay = 2, SignatureChoice = "none" };
            Assert.Equal("REPLIED Main: replied", Handled("From: ann@client.test|Subject: Hi"));
            Assert.Equal("SKIPPED Main: already replied in the last 24 hours", Handled("From: ANN@client.test|Subject: Again"));
            Assert.Equal("REPLIED Main: replied", Handled("From: cy@client.test|Subject: Hi"));
            Assert.Equal("SKIPPED Main: daily limit reached", Handled("From: di@client.test|Subject: Hi"));
            Assert.Equal(2, Sent().Length);
        }

        /// <summary>
        /// A rule with DelayMinutes 1 first reports WAITING and sends nothing. A reply must go out
        /// within the 75000 wait, and a further 2500 of waiting must not add a second one.
        /// </summary>
        [Fact]
        public void Delayed_rule_waits_then_replies_once()
        {
            Rule("Later", r => r.DelayMinutes = 1);
            Assert.Equal("WAITING Later: reply in 1 min", Handled("From: ann@client.test|Subject: Hi"));
            Assert.Empty(Sent());
            Assert.True(Pump(() => Sent().Length > 0, 75000));
            Pump(() => false, 2500);
            Assert.Single(Sent());
            // The sender's address is removed from the activity line before it is compared.
            Assert.Equal("REPLIED Later: replied", Activity()[0].Replace(" ann@client.test", ""));
        }

        /// <summary>
        /// Two rules act on one mail. Fwd, with StopAfter off so that the next rule still runs,
        /// forwards the mail with a note. Redirect resends the mail unchanged to another address,
        /// then marks it read, adds a category, flags it and moves it.
        /// </summary>
        [Fact]
        public void Other_actions_forward_redirect_and_tidy_the_mail()
        {
            Rule("Fwd", r => {
                r.DoReply = false; r.StopAfter = false; r.DoForward = true; r.ForwardTo = "desk@example.org";
                // {sender_name} is filled from the display name, so the note reads 'From Ann
                // Lee:'.
                r.ForwardNote = "From {sender_name}:";
            });
            Rule("Redirect", r => {
                r.DoReply = false; r.DoForward = true; r.ForwardAsRedirect = true; r.ForwardTo = "boss@example.org";
                r.MarkRead = true; r.Category = "Sales"; r.FlagFollowUp = true;
                var done = MailFolder(Me, "Done");
                r.MoveEntryId = done.EntryID; r.MoveStoreId = done.StoreID; r.MovePath = done.FolderPath;
            });
            Handled("From: Ann Lee <ann@client.test>|To: you@example.com|Categories: Sales Team|Subject: Order", body: "<p>Order 7</p>");
            var sent = Sent();
            Assert.Contains(sent, m => m.Contains("To: desk@example.org") && m.Contains("Subject: FW: Order") && m.Contains("From Ann Lee:") && m.Contains("Auto-Submitted: auto-forwarded"));
            Assert.Contains(sent, m => m.Contains("To: boss@example.org") && m.Contains("Subject: Order") && m.Contains("Reply-To: ann@client.test") && m.Contains("Order 7"));
            Assert.Contains("Redirect: redirected to boss@example.org, marked read, category Sales, flagged, moved to \\\\you@example.com\\Done", Activity()[0]);
            Assert.Contains("Fwd: forwarded to desk@example.org", Activity()[1]);
            // The mail now lies in the move's folder, its category added by whole name beside "Sales Team".
            string moved = Folder(Me, "Done");
            // 'Sales Team' already contains the word Sales, but not as a whole category name, so
            // Sales is appended after a comma and a space.
            Assert.Contains("Categories: Sales Team, Sales", moved);
            Assert.Contains("UnRead: false", moved);
            Assert.Empty(Directory.GetFiles(Path.Combine(Root, Me, "Inbox")));
        }

        /// <summary>
        /// A rule bound by FolderEntryId to Sales's Support folder replies to mail arriving there,
        /// and the reply goes out from Sales.
        /// </summary>
        [Fact]
        public void Rule_that_watches_another_folder_acts_on_mail_there()
        {
            Rule("Support", r => r.FolderEntryId = MailFolder(Sales, "Support").EntryID);
            Assert.Equal("REPLIED Support: replied", Handled("From: ann@client.test|Subject: Help", Sales, "Support"));
            Assert.Contains("Subject: RE: Help", Assert.Single(Sent(Sales)));
        }
    }
}

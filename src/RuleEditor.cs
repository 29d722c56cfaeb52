/*
 * Edits one rule in a four-tab dialog: Message, When, Who and Actions. Each page builder creates
 * its controls from the rule's current values and keeps them in fields, so every page must be
 * built before Save, which reads all of them back. The folder and move choices live in their own
 * fields until then, and the signature combo is backed by a parallel list of stored values. OK
 * checks the input and then saves into the rule itself. Test saves into a clone and sends that
 * clone's reply through the running Engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Valrito.AutoReply {
	// One rule, every condition and action of it. The controls are filled from r and written
	// back into r only on OK, so Cancel leaves the rule as it was. Each control's Name is the
	// RuleData member it edits.
	class RuleEditor : Form {
		const string Cap = "914 Auto Reply for Outlook";
		/// <summary>
		/// Each token becomes an insert button on the Message page, in this order.
		/// </summary>
		static readonly string[] Placeholders = { "{first_name}", "{sender_name}", "{sender_email}", "{subject}", "{my_email}", "{date}", "{time}", "{start_date}", "{end_date}", "{return_date}" };
		readonly RuleData _r;
		readonly SettingsData _s;
		/// <summary>
		/// Runs parallel to _signature.Items: item i in the combo stores the value _sigValues[i].
		/// AddSig adds to both at once, which keeps the indexes in step for Save.
		/// </summary>
		readonly List<string> _sigValues = new List<string>();
		/// <summary>
		/// Copied from the rule so the folder buttons can change them without touching the rule;
		/// Save writes them back.
		/// </summary>
		string _folderId, _moveId, _moveStore, _movePath;

		TextBox _name, _subject, _cc, _bcc, _fromAny, _exclude, _subjectAny, _subjectNone, _bodyAny, _bodyNone, _forwardTo, _forwardNote, _category;
		CheckBox _enabled, _doReply, _includeOriginal, _replyHigh, _useRange, _useHours, _toMe, _withAtt, _highOnly, _outside, _inside, _contacts, _notContacts, _stopAfter;
		CheckBox _doForward, _redirect, _markRead, _flag;
		readonly CheckBox[] _days = new CheckBox[7];
		HtmlEditor _editor;
		ComboBox _signature;
		ListBox _attachments;
		CheckedListBox _accounts;
		DateTimePicker _start, _end, _from, _to;
		NumericUpDown _delay, _oncePer, _maxPerDay;
		Label _folderLbl, _moveLbl, _tested;

		/// <summary>
		/// The tabs appear in the order the pages are added. The page builders must run before the
		/// OK button's handler, because that handler reads their fields.
		/// </summary>
		public RuleEditor(RuleData r, SettingsData s) {
			_r = r; _s = s;
			_folderId = r.FolderEntryId; _moveId = r.MoveEntryId; _moveStore = r.MoveStoreId; _movePath = r.MovePath;
			Text = "914 Auto Reply for Outlook - Rule";
			Font = Ui.Font;
			StartPosition = FormStartPosition.CenterScreen;
			Size = new Size(1000, 760);
			MinimumSize = new Size(900, 640);

			var tabs = new TabControl { Dock = DockStyle.Fill, Name = "Tabs" };
			tabs.TabPages.Add(MessagePage());
			tabs.TabPages.Add(WhenPage());
			tabs.TabPages.Add(WhoPage());
			tabs.TabPages.Add(ActionsPage());

			var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 50, Padding = new Padding(8) };
			var cancel = new Button { Text = "Cancel", Name = "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
			// Each failed check shows a message and returns, so the dialog stays open and nothing
			// is saved. The date check uses <=, so an end equal to the start is rejected.
			var ok = Ui.B("OK", 110, (a, b) => {
				if (_name.Text.Trim().Length == 0) { MessageBox.Show("Give the rule a name.", Cap); return; }
				if (_useRange.Checked && _end.Value <= _start.Value) { MessageBox.Show("The end must be after the start.", Cap); return; }
				// Only the presence of an '@' is checked; the address is trimmed later, in Save.
				if (_doForward.Checked && _forwardTo.Text.IndexOf('@') < 0) { MessageBox.Show("Enter the address to forward to.", Cap); return; }
				Save(_r);
				DialogResult = DialogResult.OK; Close();
			});
			ok.Name = "OK";
			var test = Ui.B("Send a test to myself", 200, (a, b) => Test());
			test.Name = "Test";
			_tested = new Label { AutoSize = true, ForeColor = Color.DarkGreen, Margin = new Padding(3, 10, 3, 3) };
			bottom.Controls.Add(cancel); bottom.Controls.Add(ok); bottom.Controls.Add(test); bottom.Controls.Add(_tested);
			CancelButton = cancel;
			Controls.Add(tabs); Controls.Add(bottom);
		}

		static TextBox T(string name, string text, int w) { return new TextBox { Name = name, Text = text, Width = w, Margin = new Padding(3, 6, 3, 3) }; }
		static TextBox Lines(string name, List<string> l, int w, int h) { var t = Ui.Lines(l, w, h); t.Name = name; return t; }
		static CheckBox C(string name, string text, bool v) { return new CheckBox { Name = name, Text = text, Checked = v, AutoSize = true, Margin = new Padding(3, 8, 12, 3) }; }
		/// <summary>
		/// NumericUpDown throws when Value falls outside its range, so v is clamped into 0..max
		/// first: -5 becomes 0, and 20000 with max 10000 becomes 10000.
		/// </summary>
		static NumericUpDown N(string name, int v, int max) { return new NumericUpDown { Name = name, Maximum = max, Value = Math.Min(Math.Max(v, 0), max), Width = 80, Margin = new Padding(3, 6, 3, 3) }; }
		/// <summary>
		/// In time mode the picker shows spin buttons and only the hour and minute; in date mode it
		/// shows the day, the date and the time.
		/// </summary>
		static DateTimePicker When(string name, DateTime v, bool time) {
			var d = new DateTimePicker { Name = name, Format = DateTimePickerFormat.Custom, Width = time ? 120 : 230, Margin = new Padding(3, 6, 3, 3), ShowUpDown = time };
			d.CustomFormat = time ? "h:mm tt" : "ddd MM/dd/yyyy  h:mm tt";
			d.Value = v;
			return d;
		}
		static FlowLayoutPanel Column(params Control[] c) {
			var p = Ui.Row(c);
			p.FlowDirection = FlowDirection.TopDown;
			return p;
		}

		TabPage MessagePage() {
			var r = _r;
			_name = T("Name", r.Name, 320);
			_enabled = C("Enabled", "Use this rule", r.Enabled);
			_doReply = C("DoReply", "Send an automatic reply", r.DoReply);
			_subject = T("Subject", r.Subject, 480);
			_editor = new HtmlEditor { Dock = DockStyle.Fill, Name = "MessageHtml" };
			_editor.Html = r.MessageHtml;
			// Placeholder buttons; Rules.Fill puts the sender's or the rule's values
			// in their place when the reply is sent.
			var ph = Placeholders.Select(p => Ui.B(p, TextRenderer.MeasureText(p, Ui.Font).Width + 20, (a, b) => _editor.InsertText(p))).ToArray<Control>();
			var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 172, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 4, 8, 0) };
			top.Controls.Add(Ui.Row(Ui.L("Rule name"), _name, _enabled));
			top.Controls.Add(Ui.Row(_doReply, Ui.L("Subject"), _subject));
			var phRow = Ui.Row(ph);
			// A fixed size with wrapping lets the ten placeholder buttons break over several lines
			// within 860 pixels.
			phRow.WrapContents = true; phRow.AutoSize = false; phRow.Size = new Size(860, 76);
			top.Controls.Add(Ui.Row(Ui.L("Insert:"), phRow));

			_includeOriginal = C("IncludeOriginal", "Include the original message", r.IncludeOriginal);
			_replyHigh = C("ReplyHighImportance", "High importance", r.ReplyHighImportance);
			_signature = new ComboBox { Name = "SignatureChoice", DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, Margin = new Padding(3, 6, 3, 3) };
			// The fixed values match the stored forms of SignatureChoice: none, own, account, or
			// name: followed by a signature.
			AddSig("none", "No signature"); AddSig("own", "The add-in's own signature"); AddSig("account", "The account's Outlook signature");
			// Each .htm file in Outlook's Signatures folder is offered as "name:" plus its file
			// name without the extension, sorted by path.
			if (Directory.Exists(OutlookSignatures.Folder))
				foreach (var f in Directory.GetFiles(OutlookSignatures.Folder, "*.htm").OrderBy(x => x))
					AddSig("name:" + Path.GetFileNameWithoutExtension(f), "Outlook signature: " + Path.GetFileNameWithoutExtension(f));
			// A named signature whose file is gone stays chosen rather than being silently lost.
			if (!_sigValues.Contains(r.SignatureChoice)) AddSig(r.SignatureChoice, "Outlook signature: " + r.SignatureChoice.Replace("name:", ""));
			// After the step above, the rule's value is in the list, so its index selects the
			// matching entry.
			_signature.SelectedIndex = _sigValues.IndexOf(r.SignatureChoice);
			_cc = T("ReplyCc", r.ReplyCc, 330);
			_bcc = T("ReplyBcc", r.ReplyBcc, 330);
			_attachments = new ListBox { Name = "Attachments", Width = 560, Height = 64, IntegralHeight = false, Margin = new Padding(3, 6, 3, 3) };
			// The stored paths are shown exactly as saved; they are not checked for existence
			// here.
			_attachments.Items.AddRange(r.Attachments.ToArray());
			var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 152, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 4, 8, 0) };
			bottom.Controls.Add(Ui.Row(_includeOriginal, _replyHigh, Ui.L("Signature"), _signature));
			bottom.Controls.Add(Ui.Row(Ui.L("CC"), _cc, Ui.L("BCC"), _bcc));
			bottom.Controls.Add(Ui.Row(Ui.L("Attachments"), _attachments, Column(Ui.B("Add...", 100, (a, b) => AddFiles()),
				Ui.B("Remove", 100, (a, b) => { if (_attachments.SelectedIndex >= 0) _attachments.Items.RemoveAt(_attachments.SelectedIndex); }))));

			var page = new TabPage("Message");
			// The Fill-docked editor goes in first so it takes what the top and bottom leave.
			page.Controls.Add(_editor); page.Controls.Add(top); page.Controls.Add(bottom);
			return page;
		}
		void AddSig(string value, string text) { _sigValues.Add(value); _signature.Items.Add(text); }
		void AddFiles() {
			using (var d = new OpenFileDialog { Multiselect = true, Title = "Files to attach to every reply" }) {
				if (d.ShowDialog(this) != DialogResult.OK) return;
				// A file already in the list, matched by its exact path string, is not added a
				// second time.
				foreach (var f in d.FileNames) if (!_attachments.Items.Contains(f)) _attachments.Items.Add(f);
			}
		}

		TabPage WhenPage() {
			var r = _r;
			var p = Ui.Flow();
			_useRange = C("UseDateRange", "Only between these dates", r.UseDateRange);
			_start = When("Start", r.Start, false);
			_end = When("End", r.End, false);
			p.Controls.Add(_useRange);
			p.Controls.Add(Ui.Row(Ui.L("From"), _start, Ui.L("until"), _end));
			p.Controls.Add(Ui.L("On these days"));
			var names = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
			// Index 0 is Sunday, as in RuleData.Days; the controls are named Days0 to Days6.
			for (int i = 0; i < 7; i++) _days[i] = C("Days" + i, names[i], r.Days[i]);
			p.Controls.Add(Ui.Row(_days));
			_useHours = C("UseHours", "Only between these hours", r.UseHours);
			// Minutes after midnight are shown as a time on today's date. FromMinutes 1020 shows
			// 5:00 PM, and Save turns it back into 17*60+0 = 1020.
			_from = When("FromMinutes", DateTime.Today.AddMinutes(r.FromMinutes), true);
			_to = When("ToMinutes", DateTime.Today.AddMinutes(r.ToMinutes), true);
			p.Controls.Add(_useHours);
			p.Controls.Add(Ui.Row(Ui.L("From"), _from, Ui.L("to"), _to));
			p.Controls.Add(Ui.Hint("When the first time is later than the second, the window runs past midnight: 5:00 PM to 9:00 AM covers the night."));
			// The wait can be at most 1440 minutes, one day.
			_delay = N("DelayMinutes", r.DelayMinutes, 1440);
			p.Controls.Add(Ui.Row(Ui.L("Wait"), _delay, Ui.L("minutes before acting on a message (0 = at once)")));
			var page = new TabPage("When");
			page.Controls.Add(p);
			return page;
		}

		TabPage WhoPage() {
			var r = _r;
			_accounts = new CheckedListBox { Name = "Accounts", Width = 420, Height = 70, CheckOnClick = true, IntegralHeight = false };
			// Without Outlook the list stays empty. Otherwise each account is ticked when the rule
			// lists its SMTP address, compared without regard to case.
			if (Connect.App != null)
				foreach (Outlook.Account a in Connect.App.Session.Accounts)
					_accounts.Items.Add(a.SmtpAddress, r.Accounts.Exists(x => string.Equals(x, a.SmtpAddress, StringComparison.OrdinalIgnoreCase)));
			_folderLbl = new Label { Name = "FolderEntryId", AutoSize = true, Margin = new Padding(3, 10, 3, 3), Text = FolderPath(_folderId) };
			var folderRow = Ui.Row(Ui.L("Folder:"), _folderLbl, Ui.B("Choose...", 100, (a, b) => {
				var f = Pick(); if (f != null) { _folderId = f.EntryID; _folderLbl.Text = f.FolderPath; }
			}), Ui.B("Inbox", 80, (a, b) => { _folderId = ""; _folderLbl.Text = FolderPath(""); }));
			_fromAny = Lines("FromAny", r.FromAny, 420, 64);
			_exclude = Lines("Exclude", r.Exclude, 420, 64);
			var left = Column(Ui.L("Accounts (none ticked = every account)"), _accounts, folderRow,
				Ui.L("Answer only these senders (empty = everyone)"), _fromAny, Ui.L("Never answer these senders"), _exclude,
				Ui.Hint("One entry a line: an address (ann@example.com), a whole company (@example.com or example.com), or a * wildcard (*@mail.*)."));
			left.Controls[left.Controls.Count - 1].MaximumSize = new Size(420, 0);

			_subjectAny = Lines("SubjectAny", r.SubjectAny, 240, 56);
			_subjectNone = Lines("SubjectNone", r.SubjectNone, 240, 56);
			_bodyAny = Lines("BodyAny", r.BodyAny, 240, 56);
			_bodyNone = Lines("BodyNone", r.BodyNone, 240, 56);
			_toMe = C("OnlyWhenToMe", "Only when I am on the To line", r.OnlyWhenToMe);
			_withAtt = C("OnlyWithAttachment", "Only with an attachment", r.OnlyWithAttachment);
			_highOnly = C("OnlyHighImportance", "Only high importance", r.OnlyHighImportance);
			_outside = C("OnlyOutsideCompany", "Only outside my company", r.OnlyOutsideCompany);
			_inside = C("OnlyInsideCompany", "Only inside my company", r.OnlyInsideCompany);
			_contacts = C("OnlyContacts", "Only my contacts", r.OnlyContacts);
			_notContacts = C("NotContacts", "Not my contacts", r.NotContacts);
			var right = Column(Ui.Row(Column(Ui.L("Subject has one of"), _subjectAny, Ui.L("Message has one of"), _bodyAny),
				Column(Ui.L("Subject has none of"), _subjectNone, Ui.L("Message has none of"), _bodyNone)),
				Ui.Row(Column(_toMe, _withAtt, _highOnly), Column(_outside, _inside, _contacts, _notContacts)));

			// Both limits accept 0 to 10000; 0 means no limit, as the labels on the page say.
			_oncePer = N("OncePerSenderHours", r.OncePerSenderHours, 10000);
			_maxPerDay = N("MaxPerDay", r.MaxPerDay, 10000);
			_stopAfter = C("StopAfter", "Stop checking later rules when this one handles a message", r.StopAfter);
			var p = Ui.Flow();
			p.Controls.Add(Ui.Row(left, right));
			p.Controls.Add(Ui.Row(Ui.L("Reply once per sender every"), _oncePer, Ui.L("hours (0 = no limit);  at most"), _maxPerDay, Ui.L("a day (0 = no limit)")));
			p.Controls.Add(_stopAfter);
			var page = new TabPage("Who");
			page.Controls.Add(p);
			return page;
		}

		TabPage ActionsPage() {
			var r = _r;
			var p = Ui.Flow();
			_doForward = C("DoForward", "Forward the message to", r.DoForward);
			_forwardTo = T("ForwardTo", r.ForwardTo, 360);
			_redirect = C("ForwardAsRedirect", "Redirect instead: send it on unchanged, so replies go to the original sender", r.ForwardAsRedirect);
			_forwardNote = new TextBox { Name = "ForwardNote", Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 600, Height = 70, Text = r.ForwardNote };
			p.Controls.Add(Ui.Row(_doForward, _forwardTo));
			p.Controls.Add(_redirect);
			p.Controls.Add(Ui.L("Note above the forwarded message (not for a redirect; placeholders work here too)"));
			p.Controls.Add(_forwardNote);
			_markRead = C("MarkRead", "Mark the message as read", r.MarkRead);
			_category = T("Category", r.Category, 240);
			_flag = C("FlagFollowUp", "Flag it for follow-up", r.FlagFollowUp);
			p.Controls.Add(_markRead);
			p.Controls.Add(Ui.Row(Ui.L("Category"), _category));
			p.Controls.Add(_flag);
			_moveLbl = new Label { Name = "MovePath", AutoSize = true, Margin = new Padding(3, 10, 3, 3), Text = MoveText() };
			p.Controls.Add(Ui.Row(Ui.L("Move it to:"), _moveLbl, Ui.B("Choose...", 100, (a, b) => {
				// A move needs the folder's entry id and its store id; the path is kept only for
				// display.
				var f = Pick(); if (f != null) { _moveId = f.EntryID; _moveStore = f.StoreID; _movePath = f.FolderPath; _moveLbl.Text = MoveText(); }
			}), Ui.B("Don't move", 110, (a, b) => { _moveId = _moveStore = _movePath = ""; _moveLbl.Text = MoveText(); })));
			var page = new TabPage("Actions");
			page.Controls.Add(p);
			return page;
		}

		// Without Outlook (Connect.App null) the folder buttons do nothing.
		static Outlook.MAPIFolder Pick() { return Connect.App == null ? null : Connect.App.Session.PickFolder(); }
		/// <summary>
		/// An empty id shows "Inbox". Any failure to resolve the id, including Connect.App being
		/// null, shows a neutral label instead of throwing.
		/// </summary>
		static string FolderPath(string id) {
			if (id.Length == 0) return "Inbox";
			try { return Connect.App.Session.GetFolderFromID(id).FolderPath; } catch { return "(a chosen folder)"; }
		}
		string MoveText() { return _moveId.Length == 0 ? "(don't move)" : _movePath; }

		// Used by OK (into the rule itself) and by the test (into a clone).
		void Save(RuleData t) {
			// The name, the CC and BCC, the forward address and the category are trimmed; the
			// subject, the message and the note are kept exactly as typed.
			t.Name = _name.Text.Trim(); t.Enabled = _enabled.Checked; t.DoReply = _doReply.Checked;
			t.Subject = _subject.Text; t.MessageHtml = _editor.Html; t.IncludeOriginal = _includeOriginal.Checked;
			// The combo's position maps through the parallel list to the stored value, for example
			// "name:Work" rather than its display text.
			t.SignatureChoice = _sigValues[_signature.SelectedIndex];
			t.ReplyCc = _cc.Text.Trim(); t.ReplyBcc = _bcc.Text.Trim(); t.ReplyHighImportance = _replyHigh.Checked;
			t.Attachments = _attachments.Items.Cast<string>().ToList();

			t.UseDateRange = _useRange.Checked; t.Start = _start.Value; t.End = _end.Value;
			t.Days = _days.Select(c => c.Checked).ToArray();
			t.UseHours = _useHours.Checked;
			// Only the hour and minute are kept, and the date part is dropped: 9:30 PM gives
			// 21*60+30 = 1290.
			t.FromMinutes = _from.Value.Hour * 60 + _from.Value.Minute; t.ToMinutes = _to.Value.Hour * 60 + _to.Value.Minute;
			t.DelayMinutes = (int)_delay.Value;

			// Only the accounts both listed and ticked are saved. An empty list means every
			// account, so ticking none widens the rule rather than disabling it.
			t.Accounts = _accounts.CheckedItems.Cast<string>().ToList();
			t.FolderEntryId = _folderId;
			// Ui.Parse turns each multi-line box back into the list that Ui.Lines showed.
			t.FromAny = Ui.Parse(_fromAny); t.Exclude = Ui.Parse(_exclude);
			t.SubjectAny = Ui.Parse(_subjectAny); t.SubjectNone = Ui.Parse(_subjectNone);
			t.BodyAny = Ui.Parse(_bodyAny); t.BodyNone = Ui.Parse(_bodyNone);
			t.OnlyWhenToMe = _toMe.Checked; t.OnlyWithAttachment = _withAtt.Checked; t.OnlyHighImportance = _highOnly.Checked;
			t.OnlyOutsideCompany = _outside.Checked; t.OnlyInsideCompany = _inside.Checked;
			t.OnlyContacts = _contacts.Checked; t.NotContacts = _notContacts.Checked;
			t.OncePerSenderHours = (int)_oncePer.Value; t.MaxPerDay = (int)_maxPerDay.Value; t.StopAfter = _stopAfter.Checked;

			t.DoForward = _doForward.Checked; t.ForwardTo = _forwardTo.Text.Trim(); t.ForwardAsRedirect = _redirect.Checked;
			t.ForwardNote = _forwardNote.Text; t.MarkRead = _markRead.Checked; t.Category = _category.Text.Trim(); t.FlagFollowUp = _flag.Checked;
			t.MoveEntryId = _moveId; t.MoveStoreId = _moveStore; t.MovePath = _movePath;
		}

		// The rule as edited, sent to the account's own address from a made-up sender, so the
		// reply can be seen without waiting for real mail.
		void Test() {
			// Connect.Engine is still null in the first seconds after start-up, and the test needs
			// it to send.
			if (Connect.Engine == null) { MessageBox.Show("Automatic replies start a few seconds after Outlook does, and they aren't running yet. Try again in a moment.", Cap); return; }
			try {
				// The clone keeps the Id, and the edits go only into it, so a test leaves the rule
				// untouched and Cancel still discards everything.
				var t = _r.Clone();
				Save(t);
				// The first ticked account is tried first. If none is ticked or it is not found,
				// the session's first account is used.
				Outlook.Account acct = t.Accounts.Count > 0 ? Connect.Engine.AccountBySmtp(t.Accounts[0]) : null;
				if (acct == null) foreach (Outlook.Account a in Connect.App.Session.Accounts) { acct = a; break; }
				// The made-up sender and subject feed the placeholders. The account's own address
				// stands in both for "me" and for the receiving account.
				var f = new MailFacts { Sender = "sample.sender@example.com", SenderName = "Sample Sender", Subject = "Sample subject", OwnAddress = acct.SmtpAddress, AccountSmtp = acct.SmtpAddress };
				// The last argument sends the reply to the account's own address; null is passed
				// where a real incoming item would go.
				Connect.Engine.SendReply(t, null, acct, f, _s, acct.SmtpAddress);
				// The subject is logged with its placeholders already filled by Rules.Fill and
				// marked [TEST], so it is distinct from real replies in the activity log.
				Log.Activity("TEST", acct.DisplayName, acct.SmtpAddress, "[TEST] " + Rules.Fill(t.Subject, f, t), t.Name + ": test reply sent to " + acct.SmtpAddress);
				_tested.Text = "Test reply sent to " + acct.SmtpAddress;
			} catch (Exception ex) {
				// Any failure is logged and shown, and the dialog stays open so the rule can be
				// corrected and tested again.
				Log.Error("test reply", ex);
				MessageBox.Show("The test reply could not be sent: " + ex.Message, Cap);
			}
		}
	}
}

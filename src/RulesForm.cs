using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Valrito.AutoReply {
	/// <summary>
	/// Static helpers shared by the rules dialogs: small control factories, list-box text
	/// conversion, and the one-line summaries shown in the rule list.
	/// </summary>
	static class Ui {
		public static Label L(string t) { return new Label { Text = t, AutoSize = true, Margin = new Padding(3, 10, 3, 3) }; }
		public static Label Hint(string t) { return new Label { Text = t, AutoSize = true, MaximumSize = new Size(760, 0), ForeColor = Color.DimGray, Margin = new Padding(3, 2, 3, 6) }; }
		public static FlowLayoutPanel Flow() {
			return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
		}
		public static FlowLayoutPanel Row(params Control[] c) {
			var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
			p.Controls.AddRange(c);
			return p;
		}
		/// <summary>
		/// Joins the entries with CRLF, one per line, so that Parse can read them back from the
		/// same box.
		/// </summary>
		public static TextBox Lines(List<string> l, int w, int h) {
			return new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = w, Height = h, Text = string.Join("\r\n", l) };
		}
		/// <summary>
		/// Splits on CR, LF or semicolon, trims each piece, drops blanks and any entry that matches
		/// an earlier one ignoring case; for example "a@x; A@x\r\nb" gives "a@x" and "b".
		/// </summary>
		public static List<string> Parse(TextBox t) {
			return t.Text.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}
		public static readonly Font Font = new Font("Segoe UI", 10f);
		/// <summary>
		/// A null handler is allowed; the New rule button passes null and wires its Click
		/// afterwards.
		/// </summary>
		public static Button B(string t, int w, EventHandler h) { var b = new Button { Text = t, Width = w, Height = 32 }; b.Click += h; return b; }
		/// <summary>
		/// Builds the When column from up to three parts: date range, weekdays and hours, joined
		/// with commas.
		/// </summary>
		public static string Describe(RuleData r) {
			var parts = new List<string>();
			if (r.UseDateRange) parts.Add(r.Start.ToString("M/d h:mm tt") + " - " + r.End.ToString("M/d h:mm tt"));
			// Weekdays are listed only when fewer than all seven are ticked, indexed Sunday first;
			// Days ticked Mon to Fri gives "Mon Tue Wed Thu Fri".
			if (r.Days.Count(d => d) < 7) {
				var names = new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
				parts.Add(string.Join(" ", names.Where((d, i) => r.Days[i])));
			}
			if (r.UseHours) parts.Add(Rules.Hm(r.FromMinutes) + "-" + Rules.Hm(r.ToMinutes));
			// A rule with no date range, all seven days and no hours reads "Always".
			return parts.Count == 0 ? "Always" : string.Join(", ", parts);
		}
		/// <summary>
		/// Builds the Does column; Category and Move appear only when their strings are non-empty,
		/// and a rule with no actions reads "(nothing)".
		/// </summary>
		public static string Does(RuleData r) {
			List<string> p = new List<string>();
			if (r.DoReply) p.Add("Reply");
			if (r.DoForward) p.Add((r.ForwardAsRedirect ? "Redirect to " : "Forward to ") + r.ForwardTo);
			if (r.MarkRead) p.Add("Mark read");
			if (r.Category.Length > 0) p.Add("Category");
			if (r.FlagFollowUp) p.Add("Flag");
			if (r.MoveEntryId.Length > 0) p.Add("Move to " + r.MovePath);
			return p.Count == 0 ? "(nothing)" : string.Join(", ", p);
		}
	}

	/// <summary>
	/// Dialog that lists, orders and edits rules on a private copy of the settings. Each list row
	/// matches the rule at the same index in _work.Rules. Only Save passes the copy to
	/// Settings.Replace.
	/// </summary>
	class RulesForm : Form {
		readonly SettingsData _work;
		readonly ListView _lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, CheckBoxes = true, HideSelection = false, MultiSelect = false, GridLines = true };
		/// <summary>
		/// Set while Fill rebuilds the rows, so the ItemChecked handler does not write to
		/// _work.Rules during the rebuild.
		/// </summary>
		bool _loading;

		public RulesForm() {
			// Work on copies so Cancel leaves the real settings alone.
			// Saving to a file and parsing it back gives _work its own copy of every rule, so
			// edits here never touch Settings.Current until Save.
			Settings.SaveTo(Path.Combine(Settings.Dir, "edit.tmp.json"), Settings.Current);
			using (var f = File.OpenRead(Path.Combine(Settings.Dir, "edit.tmp.json"))) _work = Settings.Parse(f);
			File.Delete(Path.Combine(Settings.Dir, "edit.tmp.json"));
			Text = "914 Auto Reply for Outlook - Rules";
			this.Font = Ui.Font;
			StartPosition = FormStartPosition.CenterScreen;
			Size = new Size(1050, 600);
			MinimumSize = new Size(800, 450);

			_lv.Columns.Add("Rule", 230);
			_lv.Columns.Add("When", 260);
			_lv.Columns.Add("Does", 330);
			_lv.Columns.Add("Today", 70);
			// The row index is used as the rule index, which holds only because Fill always
			// rebuilds the rows in list order.
			_lv.ItemChecked += (s, e) => { if (!_loading) _work.Rules[e.Item.Index].Enabled = e.Item.Checked; };
			_lv.DoubleClick += (s, e) => EditSel();

			var side = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 190, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
			var add = Ui.B("New rule", 170, null);
			var menu = new ContextMenuStrip();
			menu.Items.Add("Blank rule", null, (s, e) => AddRule(new RuleData()));
			menu.Items.Add(new ToolStripSeparator());
			// Clone keeps the preset itself unchanged.
			foreach (var p in Presets.All()) menu.Items.Add("Template: " + p.Name, null, (s, e) => AddRule(p.Clone()));
			// Opens the template menu just under the button instead of adding a rule straight
			// away.
			add.Click += (s, e) => menu.Show(add, new Point(0, add.Height));
			side.Controls.Add(add);
			side.Controls.Add(Ui.B("Edit...", 170, (s, e) => EditSel()));
			side.Controls.Add(Ui.B("Duplicate", 170, (s, e) => {
				var r = Sel();
				// The copy gets a new Id and goes right below the original; Fill then reselects
				// the original, because its index is unchanged.
				if (r != null) { var c = r.Clone(); c.Id = System.Guid.NewGuid().ToString("N"); c.Name += " (copy)"; _work.Rules.Insert(_lv.SelectedIndices[0] + 1, c); Fill(); }
			}));
			side.Controls.Add(Ui.B("Delete", 170, (s, e) => {
				var r = Sel(); if (r == null) return;
				// Removes the rule by reference, after a Yes/No confirmation.
				if (MessageBox.Show("Delete the rule \"" + r.Name + "\"?", "914 Auto Reply for Outlook", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { _work.Rules.Remove(r); Fill(); }
			}));
			side.Controls.Add(Ui.B("Move up", 170, (s, e) => Move(-1)));
			side.Controls.Add(Ui.B("Move down", 170, (s, e) => Move(1)));
			side.Controls.Add(new Label { Height = 12 });
			side.Controls.Add(Ui.B("Signature...", 170, (s, e) => EditSignature()));
			side.Controls.Add(Ui.B("Export rules...", 170, (s, e) => Export()));
			side.Controls.Add(Ui.B("Import rules...", 170, (s, e) => Import()));

			var top = new Label { Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 8, 10, 0), ForeColor = Color.DimGray, Text = "Rules are checked from the top down; the first rule that fits an email handles it. Tick a rule to use it.\r\nDouble-click a rule to change it." };
			var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 50, Padding = new Padding(8) };
			var cancel = new Button { Text = "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
			// Cancel needs no handler: its DialogResult closes the form, and _work is dropped.
			var ok = Ui.B("Save", 110, (s, e) => { Settings.Replace(_work); Log.Info("Rules saved (" + _work.Rules.Count + ")"); DialogResult = DialogResult.OK; Close(); });
			bottom.Controls.Add(cancel); bottom.Controls.Add(ok);
			CancelButton = cancel;

			// The list is added first and fills the space left over by the docked side, top and
			// bottom panels.
			Controls.Add(_lv); Controls.Add(side); Controls.Add(top); Controls.Add(bottom);
			Fill();
		}

		RuleData Sel() { return _lv.SelectedIndices.Count == 1 ? _work.Rules[_lv.SelectedIndices[0]] : null; }
		/// <summary>
		/// Rebuilds every row from _work.Rules and restores the selection by position, not by rule.
		/// Deleting the last of five rules keeps index 4, which no longer exists, so nothing ends
		/// up selected. The Today count is looked up by rule name.
		/// </summary>
		void Fill() {
			_loading = true;
			int keep = _lv.SelectedIndices.Count > 0 ? _lv.SelectedIndices[0] : -1;
			_lv.Items.Clear();
			foreach (RuleData r in _work.Rules) {
				var it = new ListViewItem(new[] { r.Name, Ui.Describe(r), Ui.Does(r), Log.CountToday(r.Name).ToString() });
				it.Checked = r.Enabled;
				_lv.Items.Add(it);
			}
			if (keep >= 0 && keep < _lv.Items.Count) _lv.Items[keep].Selected = true;
			_loading = false;
		}
		/// <summary>
		/// The editor works on r itself; only on OK is r inserted at the top of the list and
		/// selected, so a cancelled new rule is simply dropped.
		/// </summary>
		void AddRule(RuleData r) {
			using (var f = new RuleEditor(r, _work)) {
				if (f.ShowDialog(this) != DialogResult.OK) return;
				_work.Rules.Insert(0, r);
				Fill();
				_lv.Items[0].Selected = true;
			}
		}
		/// <summary>
		/// Edits a clone and puts it in place of the original, found by reference, only on OK, so
		/// Cancel leaves the rule unchanged.
		/// </summary>
		void EditSel() {
			RuleData r = Sel();
			if (r == null) return;
			var copy = r.Clone();
			using (var f = new RuleEditor(copy, _work)) {
				if (f.ShowDialog(this) == DialogResult.OK) { _work.Rules[_work.Rules.IndexOf(r)] = copy; Fill(); }
			}
		}
		/// <summary>
		/// Moves the selected rule one step by removing and reinserting it. Moving the first rule
		/// up gives j = -1, and the method returns without changing anything.
		/// </summary>
		void Move(int d) {
			if (_lv.SelectedIndices.Count != 1) return;
			int i = _lv.SelectedIndices[0], j = i + d;
			if (j < 0 || j >= _work.Rules.Count) return;
			RuleData r = _work.Rules[i];
			_work.Rules.RemoveAt(i);
			_work.Rules.Insert(j, r);
			Fill();
			_lv.Items[j].Selected = true;
		}
		/// <summary>
		/// OK writes the edited HTML to _work.Signature only; it reaches the real settings when the
		/// Rules form is saved.
		/// </summary>
		void EditSignature() {
			using (var f = new Form { Text = "Signature added under every reply", Font = Ui.Font, Size = new Size(820, 480), StartPosition = FormStartPosition.CenterParent }) {
				var ed = new HtmlEditor { Dock = DockStyle.Fill };
				ed.Html = _work.Signature;
				var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(6) };
				var ok = new Button { Text = "OK", Width = 100, Height = 32, DialogResult = DialogResult.OK };
				var cancel = new Button { Text = "Cancel", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
				bottom.Controls.Add(cancel); bottom.Controls.Add(ok);
				f.Controls.Add(ed); f.Controls.Add(bottom);
				if (f.ShowDialog(this) == DialogResult.OK) _work.Signature = ed.Html;
			}
		}
		/// <summary>
		/// Writes a new SettingsData with only Rules and Signature set; the rule list is the same
		/// list object as _work.Rules.
		/// </summary>
		void Export() {
			using (var d = new SaveFileDialog { Filter = "Auto Reply rules|*.json", FileName = "AutoReply rules.json" }) {
				if (d.ShowDialog() != DialogResult.OK) return;
				var copy = new SettingsData { Rules = _work.Rules, Signature = _work.Signature };
				try {
					Settings.SaveTo(d.FileName, copy);
					MessageBox.Show("Rules exported.", "914 Auto Reply for Outlook");
				} catch (Exception e) { MessageBox.Show("That file could not be written: " + e.Message, "914 Auto Reply for Outlook"); }
			}
		}
		/// <summary>
		/// Appends the file's rules at the bottom of the list, each with a new Id. The file's
		/// signature is taken only when the current one is empty. A file that cannot be opened or
		/// parsed shows a message instead of throwing.
		/// </summary>
		void Import() {
			using (var d = new OpenFileDialog { Filter = "Auto Reply rules|*.json" }) {
				if (d.ShowDialog() != DialogResult.OK) return;
				try {
					SettingsData s;
					using (var f = File.OpenRead(d.FileName)) s = Settings.Parse(f);
					foreach (RuleData r in s.Rules) { r.Id = System.Guid.NewGuid().ToString("N"); _work.Rules.Add(r); }
					if (string.IsNullOrEmpty(_work.Signature)) _work.Signature = s.Signature;
					Fill();
					MessageBox.Show(s.Rules.Count + " rule(s) added.", "914 Auto Reply for Outlook");
				} catch (Exception e) { MessageBox.Show("That file could not be read: " + e.Message, "914 Auto Reply for Outlook"); }
			}
		}
	}
}

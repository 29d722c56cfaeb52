/*
 * Turns a WebBrowser into an editable HTML surface by switching its document into design mode, and
 * puts a toolbar above it that edits the selection. Loading is asynchronous. The constructor
 * assigns a blank page, and DocumentCompleted runs InitDoc, which enables designMode, sets _ready
 * and moves any HTML held in _pending into the body. Font and size changes go through Wrap, which
 * pastes a CSS-styled span around the selection. Other formatting goes through Cmd, which calls
 * ExecCommand. Html, InsertHtml and InsertText use the live body once _ready is set, and before
 * that they read or write _pending.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valrito.AutoReply {
    /// <summary>
    /// Rich-text editor for the message body: a WebBrowser in designMode
    /// plus a toolbar for font, size, styles, colour, alignment, lists, pictures and links.
    /// The body HTML is kept bare (no &lt;html&gt; wrapper).
    /// </summary>
    internal class HtmlEditor : UserControl {
        private readonly WebBrowser _web = new WebBrowser();
        private readonly ToolStrip _bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4, 2, 4, 2) };
        /// <summary>
        /// Set only by InitDoc after designMode is switched on; it gates the font and size combos
        /// and decides whether Html uses the live body or _pending.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Holds body HTML assigned before the document is ready. It starts as "", so the first
        /// InitDoc writes an empty body, and InitDoc then nulls it so it is applied once.
        /// </summary>
        private string _pending = "";
        private ToolStripComboBox _font, _size;
        private static readonly string[] Fonts = { "Calibri", "Arial", "Aptos", "Cambria", "Candara", "Century Gothic", "Courier New",
            "Garamond", "Georgia", "Segoe UI", "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana" };
        private static readonly string[] Sizes = { "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "36" };

        public HtmlEditor() {
            _web.Dock = DockStyle.Fill;
            _web.ScriptErrorsSuppressed = true;
            _web.IsWebBrowserContextMenuEnabled = true;
            _web.AllowWebBrowserDrop = false;
            // Fires after the DocumentText assignment at the end of the constructor, so InitDoc
            // runs once the blank page has loaded.
            _web.DocumentCompleted += (s, e) => InitDoc();

            _font = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, ToolTipText = "Font" };
            _font.Items.AddRange(Fonts);
            _font.SelectedItem = "Calibri";
            // Choosing "Georgia" wraps the selection with font-family:'Georgia'. The _ready check
            // ignores changes made before the document is editable.
            _font.SelectedIndexChanged += (s, e) => { if (_ready) Wrap("font-family:'" + _font.SelectedItem + "'"); };
            _size = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 50, ToolTipText = "Size (pt)" };
            _size.Items.AddRange(Sizes);
            _size.SelectedItem = "11";
            // Choosing "14" produces font-size:14pt for the selected text.
            _size.SelectedIndexChanged += (s, e) => { if (_ready) Wrap("font-size:" + _size.SelectedItem + "pt"); };
            _bar.Items.Add(_font);
            _bar.Items.Add(_size);
            _bar.Items.Add(new ToolStripSeparator());
            Btn("B", "Bold", () => Cmd("Bold"), FontStyle.Bold);
            Btn("I", "Italic", () => Cmd("Italic"), FontStyle.Italic);
            Btn("U", "Underline", () => Cmd("Underline"), FontStyle.Underline);
            Btn("Color", "Text colour", PickColor, FontStyle.Regular);
            Btn("Highlight", "Highlight colour", PickBack, FontStyle.Regular);
            _bar.Items.Add(new ToolStripSeparator());
            Btn("Left", "Align left", () => Cmd("JustifyLeft"), FontStyle.Regular);
            Btn("Center", "Center", () => Cmd("JustifyCenter"), FontStyle.Regular);
            Btn("Right", "Align right", () => Cmd("JustifyRight"), FontStyle.Regular);
            Btn("Bullets", "Bulleted list", () => Cmd("InsertUnorderedList"), FontStyle.Regular);
            Btn("Numbers", "Numbered list", () => Cmd("InsertOrderedList"), FontStyle.Regular);
            _bar.Items.Add(new ToolStripSeparator());
            Btn("Picture...", "Insert a picture (logo, photo) into the message", InsertPicture, FontStyle.Regular);
            Btn("Link...", "Make the selected text a link", InsertLink, FontStyle.Regular);
            Btn("Line", "Insert a horizontal line", () => Cmd("InsertHorizontalRule"), FontStyle.Regular);
            Btn("Clear format", "Remove formatting from the selected text", () => Cmd("RemoveFormat"), FontStyle.Regular);

            // The browser is added before the toolbar, so the toolbar docks first and claims its
            // strip at the top, and the browser fills what remains.
            Controls.Add(_web);
            Controls.Add(_bar);
            _web.DocumentText = Page("");   // start a blank document
        }

        /// <summary>
        /// Runs each action inside a try/catch, so a failing command is logged rather than escaping
        /// the click handler. A non-regular style makes the button's own label show that style, for
        /// example a bold "B".
        /// </summary>
        private void Btn(string text, string tip, Action a, FontStyle st) {
            var b = new ToolStripButton(text) { ToolTipText = tip, DisplayStyle = ToolStripItemDisplayStyle.Text };
            if (st != FontStyle.Regular) b.Font = new Font(b.Font, st);
            b.Click += (s, e) => { try { a(); } catch (Exception ex) { Log.Error("editor", ex); } };
            _bar.Items.Add(b);
        }

        /// <summary>
        /// The X-UA-Compatible meta asks the embedded IE engine for its newest mode. The body CSS
        /// matches the combo defaults (Calibri, 11pt), and max-width keeps pictures inside the
        /// editor width.
        /// </summary>
        private static string Page(string body) {
            return "<html><head><meta http-equiv='X-UA-Compatible' content='IE=edge'><style>body{font-family:Calibri,Arial,sans-serif;font-size:11pt;margin:10px;} p{margin:0 0 10pt 0;} img{max-width:100%;}</style></head><body>" + body + "</body></html>";
        }

        private void InitDoc() {
            try {
                dynamic doc = _web.Document.DomDocument;
                // designMode must succeed before _ready is set, so the flag is true only when the
                // document can actually be edited.
                doc.designMode = "On";
                _ready = true;
                if (_pending != null) { _web.Document.Body.InnerHtml = _pending; _pending = null; }
            } catch (Exception ex) { Log.Error("editor init", ex); }
        }

        private void Cmd(string c) { Cmd(c, null); }
        /// <summary>
        /// Does nothing without a document. Focus returns to the browser so the caret stays in the
        /// text after a toolbar click.
        /// </summary>
        private void Cmd(string c, object v) {
            if (_web.Document == null) return;
            _web.Document.ExecCommand(c, false, v);
            _web.Focus();
        }

        /// <summary>
        /// Apply inline styling to the current selection by wrapping it in a styled span,
        /// so the font or size is written as CSS rather than as a &lt;font&gt; tag.
        /// </summary>
        private void Wrap(string css) {
            try {
                dynamic doc = _web.Document.DomDocument;
                // Uses the IE selection and TextRange model. htmlText is empty when nothing is
                // selected, and the early return then avoids inserting an empty span.
                dynamic sel = doc.selection;
                dynamic rng = sel.createRange();
                string html = rng.htmlText;
                if (string.IsNullOrEmpty(html)) return;
                // With css "font-size:14pt" and a selection of "<b>hi</b>", this pastes <span
                // style="font-size:14pt"><b>hi</b></span>. The CSS uses single quotes, so it fits
                // inside the double-quoted attribute.
                rng.pasteHTML("<span style=\"" + css + "\">" + html + "</span>");
                _web.Focus();
            } catch (Exception ex) { Log.Error("editor style", ex); }
        }

        private void PickColor() {
            // ToHtml gives a hex value such as "#FF8000", or a colour name for known colours,
            // which ExecCommand accepts.
            using (var d = new ColorDialog()) { if (d.ShowDialog() == DialogResult.OK) Cmd("ForeColor", ColorTranslator.ToHtml(d.Color)); }
        }
        private void PickBack() {
            using (var d = new ColorDialog()) { if (d.ShowDialog() == DialogResult.OK) Cmd("BackColor", ColorTranslator.ToHtml(d.Color)); }
        }

        private void InsertPicture() {
            using (var d = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp|All files|*.*", Title = "Choose a picture for the message" }) {
                if (d.ShowDialog() != DialogResult.OK) return;
                // Copy it into the image folder under a unique name.
                string dest = System.IO.Path.Combine(Settings.ImageDir, Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + System.IO.Path.GetFileName(d.FileName));
                System.IO.File.Copy(d.FileName, dest, true);
                int w = 0;
                // The width is capped at 600: a 1200-pixel image gets width="600" and a 300-pixel
                // one gets 300. If the file cannot be read as an image, w stays 0 and no width
                // attribute is written.
                try { using (var img = Image.FromFile(dest)) w = Math.Min(img.Width, 600); } catch { }
                string html = "<img src=\"" + new Uri(dest).AbsoluteUri + "\"" + (w > 0 ? " width=\"" + w + "\"" : "") + " alt=\"\">";
                dynamic doc = _web.Document.DomDocument;
                dynamic sel = doc.selection;
                dynamic rng = sel.createRange();
                // If pasting at the selection fails, the picture is appended to the end of the
                // body instead.
                try { rng.pasteHTML(html); }
                catch { _web.Document.Body.InnerHtml += html; }
            }
        }

        private void InsertLink() {
            string url = Prompt.Show("Link address (web page or mailto:):", "Insert link", "https://");
            if (!string.IsNullOrWhiteSpace(url) && url != "https://") Cmd("CreateLink", url.Trim());
        }

        /// <summary>Insert an HTML fragment at the cursor.</summary>
        public void InsertHtml(string html) {
            // If the paste fails, the fragment is appended through the Html setter, which writes
            // to _pending while the document is not ready.
            if (string.IsNullOrEmpty(html)) return;
            try {
                dynamic doc = _web.Document.DomDocument;
                dynamic sel = doc.selection;
                dynamic rng = sel.createRange();
                rng.pasteHTML(html);
                _web.Focus();
            } catch { Html += html; }
        }

        /// <summary>Insert plain text (HTML-encoded) at the cursor.</summary>
        public void InsertText(string t) {
            try {
                dynamic doc = _web.Document.DomDocument;
                dynamic sel = doc.selection;
                dynamic rng = sel.createRange();
                // Encoding makes characters such as < and & appear literally instead of being
                // parsed as markup.
                rng.pasteHTML(System.Net.WebUtility.HtmlEncode(t));
                _web.Focus();
            } catch { Html += System.Net.WebUtility.HtmlEncode(t); }
        }

        /// <summary>The body HTML, without the &lt;html&gt; wrapper.</summary>
        public string Html {
            // Reads the live body only when the document and body exist; otherwise it returns
            // _pending, and "" when _pending is null.
            get { return (_ready && _web.Document != null && _web.Document.Body != null) ? (_web.Document.Body.InnerHtml ?? "") : (_pending ?? ""); }
            set {
                // Null is stored as "". Before the page is ready, the value waits in _pending for
                // InitDoc.
                if (_ready && _web.Document != null && _web.Document.Body != null) _web.Document.Body.InnerHtml = value ?? "";
                else _pending = value ?? "";
            }
        }
    }
}

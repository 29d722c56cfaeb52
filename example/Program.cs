// The host's part of loading the add-in, standing in for Outlook's: it opens the Outlook stand-in
// on a mail folder, loads Connect as Outlook does, shows the ribbon that Connect describes and
// delivers mail every few seconds.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Valrito.AutoReply.Host {
    // Office hands every callback the control it is about; the add-in reads only its Id.
    class RibbonControl : IRibbonControl { public string Id { get; set; } }

    // The ribbon as Office keeps it: controls built once from the XML, their text and state read
    // through the callbacks the XML names, and read again on Invalidate.
    class Ribbon : IRibbonUI {
        readonly object _addIn;
        readonly List<Action> _reads = new List<Action>();
        readonly ToolTip _tips = new ToolTip();
        public Form Window;

        public Ribbon(object addIn) { _addIn = addIn; }

        // Office finds callbacks by name at run time, so the host does too; a failing callback is
        // reported and skipped, as Office skips it, rather than taking the host down.
        public object Call(string name, params object[] args) {
            try { return _addIn.GetType().GetMethod(name).Invoke(_addIn, args); }
            catch (Exception ex) {
                Console.Error.WriteLine("ribbon callback " + name + ": " + (ex.InnerException ?? ex));
                return null;
            }
        }

        // A get... callback wins over the fixed attribute, as in Office.
        string Text(XElement e, string attr) {
            var cb = (string)e.Attribute("get" + char.ToUpper(attr[0]) + attr.Substring(1));
            return cb != null ? Call(cb, Ctl(e)) as string ?? "" : (string)e.Attribute(attr) ?? "";
        }
        static RibbonControl Ctl(XElement e) => new RibbonControl { Id = (string)e.Attribute("id") };

        // The add-in may call this off the UI thread (an update check's callback), so the reads
        // are moved onto it.
        public void Invalidate() {
            if (Window != null && Window.IsHandleCreated && Window.InvokeRequired) { Window.BeginInvoke((Action)Invalidate); return; }
            foreach (var read in _reads) read();
        }

        public Form Build(string xml) {
            var root = XDocument.Parse(xml).Root;
            var ns = root.Name.Namespace;
            var tabs = new TabControl { Dock = DockStyle.Fill };
            foreach (var tab in root.Descendants(ns + "tab")) {
                var page = new TabPage((string)tab.Attribute("label") ?? "");
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                foreach (var group in tab.Elements(ns + "group")) row.Controls.Add(Group(group));
                page.Controls.Add(row);
                tabs.TabPages.Add(page);
            }
            Window = new Form { Text = "Outlook (stand-in)", Size = new Size(900, 190) };
            Window.Controls.Add(tabs);
            Invalidate();
            return Window;
        }

        // A group stacks small controls three to a column and gives a large one a column of its
        // own, as Office lays them out; placed by hand, since texts (and so widths) change on
        // every read.
        Control Group(XElement group) {
            var box = new GroupBox { Text = (string)group.Attribute("label") ?? "", Height = 106 };
            var items = group.Elements().Select(e => new { c = Item(e), large = (string)e.Attribute("size") == "large" })
                .Where(i => i.c != null).ToList();
            foreach (var i in items) box.Controls.Add(i.c);
            _reads.Add(() => {
                int x = 8; var column = new List<Control>();
                Action flush = () => {
                    if (column.Count == 0) return;
                    int w = column.Max(c => TextRenderer.MeasureText(c.Text, c.Font).Width + 20), y = 20;
                    foreach (var c in column) { c.SetBounds(x, y, w, 24); y += 27; }
                    x += w + 6; column.Clear();
                };
                foreach (var i in items) {
                    if (!i.large) { column.Add(i.c); if (column.Count == 3) flush(); continue; }
                    flush(); i.c.SetBounds(x, 20, 100, 78); x += 106;
                }
                flush();
                box.Width = Math.Max(x + 2, TextRenderer.MeasureText(box.Text, box.Font).Width + 20);
            });
            return box;
        }

        Control Item(XElement e) {
            var ctl = Ctl(e);
            var onAction = (string)e.Attribute("onAction");
            Control c;
            switch (e.Name.LocalName) {
                case "button":
                    c = new Button();
                    if (onAction != null) c.Click += (s, a) => Call(onAction, ctl);
                    break;
                case "toggleButton":
                    var t = new CheckBox { Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
                    // The click has already flipped the box; the add-in learns the new state, and
                    // its Invalidate puts back whatever getPressed then says.
                    if (onAction != null) t.Click += (s, a) => Call(onAction, ctl, t.Checked);
                    var getPressed = (string)e.Attribute("getPressed");
                    if (getPressed != null) _reads.Add(() => t.Checked = Call(getPressed, ctl) as bool? ?? false);
                    c = t;
                    break;
                case "labelControl":
                    c = new Label { TextAlign = ContentAlignment.MiddleLeft };
                    break;
                default: return null;   // only the kinds of control this add-in's XML uses
            }
            _reads.Add(() => { c.Text = Text(e, "label"); _tips.SetToolTip(c, Text(e, "screentip")); });
            return c;
        }
    }

    static class Program {
        [STAThread]
        static void Main(string[] args) {
            // The mail store lives in a folder, one subfolder per account; a new one gets an account.
            string root = Path.GetFullPath(args.Length > 0 ? args[0] : "mail");
            Directory.CreateDirectory(root);
            if (Directory.GetDirectories(root).Length == 0) Directory.CreateDirectory(Path.Combine(root, "you@example.com"));

            System.Windows.Forms.Application.EnableVisualStyles();
            var app = new Outlook.Application(root);
            Console.WriteLine("Mail root: " + root + " (one folder per account; drop a mail file into <account>/Inbox and it arrives within 3 seconds)");

            // The same handshake Outlook makes with a COM add-in at start-up, in Outlook's order.
            var addIn = new Connect();
            Array custom = new object[0];
            addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            string xml = addIn.GetCustomUI("Microsoft.Outlook.Explorer");
            var ribbon = new Ribbon(addIn);
            var onLoad = (string)XDocument.Parse(xml).Root.Attribute("onLoad");
            if (onLoad != null) ribbon.Call(onLoad, (IRibbonUI)ribbon);
            var window = ribbon.Build(xml);
            addIn.OnStartupComplete(ref custom);

            // Outlook checks for mail on its own; here that is the stand-in's delivery of new files.
            var sendReceive = new Timer { Interval = 3000 };
            sendReceive.Tick += (s, e) => {
                try { app.Session.SendAndReceive(false); }
                catch (Exception ex) { Console.Error.WriteLine("SendAndReceive: " + ex); }
            };
            sendReceive.Start();

            // Run returns when the window closes or when App.Quit ends the loop; either way the
            // add-in hears of the shutdown once.
            System.Windows.Forms.Application.Run(window);
            sendReceive.Stop();
            addIn.OnBeginShutdown(ref custom);
            addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }
    }
}

// Stands in for Outlook's mail item and what hangs off it (MailItem, PropertyAccessor, Attachments, Recipients,
// AddressEntry, ExchangeUser). A mail is a text file: "Name: value" header lines, a blank line, then the body.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public class MailItem
    {
        internal const string PR_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";
        internal const string PS_HDR = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";

        private readonly Application _app;
        internal string FilePath;
        private readonly List<string> _head = new List<string>();
        private string _html, _text = "";   // _html != null: an HTML body
        private bool _flag;

        // A new, unsent item.
        internal MailItem(Application app) { _app = app; }

        // An item of folder, read from its file.
        internal MailItem(Application app, MAPIFolder folder, string path)
        {
            _app = app; FilePath = path; Parent = folder; EntryID = Ids.New();
            ReceivedTime = File.GetLastWriteTime(path); Sent = true;
            var lines = File.ReadAllText(path).Replace("\r\n", "\n").Split('\n');
            int n = 0;
            for (; n < lines.Length && lines[n].Length > 0; n++) _head.Add(lines[n]);
            string body = string.Join("\n", lines.Skip(n + 1));
            if (Regex.IsMatch(body, @"</?(html|body|p|div|br|span|b|i|u|a|img|table|font|h[1-6]|ul|ol|li|hr)(\s[^>]*)?/?>", RegexOptions.IgnoreCase)) _html = body; else _text = body;

            string from = Header("From") ?? "";
            var m = Regex.Match(from, @"^(.*?)\s*<([^>]*)>");
            SenderEmailAddress = m.Success ? m.Groups[2].Value.Trim() : from.Trim();
            string name = m.Success ? m.Groups[1].Value.Trim(' ', '"') : "";
            SenderName = name.Length > 0 ? name : SenderEmailAddress;
            Sender = new AddressEntry(SenderEmailAddress);
            To = Header("To") ?? ""; CC = Header("Cc") ?? ""; Subject = Header("Subject") ?? "";
            Importance = string.Equals(Header("Importance"), "high", StringComparison.OrdinalIgnoreCase) ? OlImportance.olImportanceHigh : OlImportance.olImportanceNormal;
            MessageClass = Header("Message-Class") ?? "IPM.Note";
            UnRead = !string.Equals(Header("UnRead"), "false", StringComparison.OrdinalIgnoreCase);
            Categories = Header("Categories") ?? "";
            _flag = Header("Flag") != null;
            foreach (string a in Addresses(To)) Recipients.Add(a);
            foreach (string a in Addresses(CC)) Recipients.Add(a).Type = (int)OlMailRecipientType.olCC;
            foreach (string l in _head.Where(l => NameOf(l) == "x-attachment")) Attachments.Add(l.Substring(l.IndexOf(':') + 1).Split(';')[0].Trim());
            PropertyAccessor.Props[PR_HEADERS] = string.Join("\r\n", _head) + "\r\n";
        }

        public string EntryID { get; private set; }
        public object Parent { get; private set; }
        public string SenderName { get; }
        public string SenderEmailAddress { get; }
        /// <summary>
        /// This is always SMTP here; Outlook reports EX for senders in an Exchange directory.
        /// </summary>
        public string SenderEmailType => "SMTP";
        public AddressEntry Sender { get; }
        public string Subject { get; set; } = "";
        public string To { get; set; } = "";
        public string CC { get; set; } = "";
        public string BCC { get; set; } = "";
        public string Body
        {
            get => _html != null ? Text(_html) : _text;
            set { _text = value ?? ""; _html = null; }
        }
        public string HTMLBody
        {
            get => _html ?? "<html><body>" + WebUtility.HtmlEncode(_text).Replace("\n", "<br>") + "</body></html>";
            set => _html = value ?? "";
        }
        public OlBodyFormat BodyFormat => _html != null ? OlBodyFormat.olFormatHTML : OlBodyFormat.olFormatPlain;
        /// <summary>
        /// MessageClass is read-only here and comes only from the Message-Class header; in Outlook
        /// it can also be set.
        /// </summary>
        public string MessageClass { get; } = "IPM.Note";
        public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;
        public DateTime ReceivedTime { get; internal set; }
        public bool Sent { get; private set; }
        public bool UnRead { get; set; }
        public string Categories { get; set; } = "";
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public Attachments Attachments { get; } = new Attachments();
        public Recipients Recipients { get; } = new Recipients();
        public Recipients ReplyRecipients { get; } = new Recipients();
        public Account SendUsingAccount { get; set; }   // the add-in sets it by reflection

        /// <summary>
        /// Only the recipient and the RE: subject are filled in; Outlook's reply also carries the
        /// quoted original body.
        /// </summary>
        public MailItem Reply() => new MailItem(_app) { To = SenderEmailAddress, Subject = "RE: " + Subject };

        public MailItem Forward()
        {
            var f = new MailItem(_app) { Subject = "FW: " + Subject, HTMLBody = HTMLBody };
            foreach (var a in Attachments.List) f.Attachments.List.Add(a.Copy());
            return f;
        }

        /// <summary>
        /// The interval is ignored and only the flag is set; Outlook also sets the task's start and
        /// due dates from the interval.
        /// </summary>
        public void MarkAsTask(OlMarkInterval MarkInterval) => _flag = true;

        // Sending writes the mail into the sending account's Sent Items, where it becomes an item at once.
        public void Send()
        {
            var acct = SendUsingAccount ?? _app.Session.Default;
            var sent = acct.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            var h = new List<string> { "From: " + acct.SmtpAddress };
            void Add(string name, string value) { if (!string.IsNullOrEmpty(value)) h.Add(name + ": " + value); }
            Add("To", To); Add("Cc", CC); Add("Bcc", BCC);
            Add("Reply-To", string.Join(", ", ReplyRecipients.List.Select(r => r.Address)));
            Add("Subject", Subject);
            if (Importance == OlImportance.olImportanceHigh) Add("Importance", "high");
            foreach (var p in PropertyAccessor.Props.Where(p => p.Key.StartsWith(PS_HDR))) Add(p.Key.Substring(PS_HDR.Length), p.Value + "");
            foreach (var a in Attachments.List) Add("X-Attachment", a.Line);
            string path = Path.Combine(sent.Dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Ids.New().Substring(0, 8) + ".txt");
            File.WriteAllText(path, string.Join("\n", h) + "\n\n" + (_html ?? _text));
            var item = sent.Load(path);
            item.ReceivedTime = DateTime.Now; item.UnRead = false;
        }

        // Read state, categories and the flag are kept as headers of the mail's own file.
        public void Save()
        {
            _head.RemoveAll(l => NameOf(l) == "unread" || NameOf(l) == "categories" || NameOf(l) == "flag");
            _head.Add("UnRead: " + (UnRead ? "true" : "false"));
            if (!string.IsNullOrEmpty(Categories)) _head.Add("Categories: " + Categories);
            if (_flag) _head.Add("Flag: follow up");
            File.WriteAllText(FilePath, string.Join("\n", _head) + "\n\n" + (_html ?? _text));
            PropertyAccessor.Props[PR_HEADERS] = string.Join("\r\n", _head) + "\r\n";
        }

        // The moved file is an item of the new folder at once (so not delivered again), with a new id.
        public object Move(MAPIFolder DestFldr)
        {
            string to = Path.Combine(DestFldr.Dir, Path.GetFileName(FilePath));
            if (File.Exists(to)) to = Path.Combine(DestFldr.Dir, Ids.New().Substring(0, 8) + "-" + Path.GetFileName(FilePath));
            File.Move(FilePath, to);
            ((MAPIFolder)Parent).List.Remove(this);
            FilePath = to; Parent = DestFldr; EntryID = Ids.New();
            DestFldr.List.Add(this);
            return this;
        }

        internal string Header(string name)
        {
            string l = _head.FirstOrDefault(x => NameOf(x) == name.ToLowerInvariant());
            return l?.Substring(l.IndexOf(':') + 1).Trim();
        }

        private static string NameOf(string line) => line.IndexOf(':') > 0 ? line.Substring(0, line.IndexOf(':')).Trim().ToLowerInvariant() : "";

        // "Name <a@b>, c@d" -> a@b, c@d
        private static IEnumerable<string> Addresses(string list)
            => list.Split(',').Select(a => { var m = Regex.Match(a, "<([^>]*)>"); return (m.Success ? m.Groups[1].Value : a).Trim(); }).Where(a => a.Length > 0);

        private static string Text(string html)
        {
            string t = Regex.Replace(html, @"<(head|style|script)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            t = Regex.Replace(t, @"<br[^>]*>|</p>|</div>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]*>", "")).Trim();
        }
    }

    public class PropertyAccessor
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>();
        /// <summary>
        /// A property that was never set throws KeyNotFoundException here; Outlook raises a
        /// COMException for a property it cannot find.
        /// </summary>
        public object GetProperty(string SchemaName) => Props[SchemaName];
        public void SetProperty(string SchemaName, object Value) => Props[SchemaName] = Value;
    }

    public class Attachments
    {
        internal readonly List<Attachment> List = new List<Attachment>();
        public int Count => List.Count;

        /// <summary>
        /// Only the path is kept. Type, Position and DisplayName are ignored, and the file is
        /// neither read nor checked, whereas Outlook copies the file's content and fails if the
        /// file is missing.
        /// </summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            var a = new Attachment { Path = (string)Source };
            List.Add(a);
            return a;
        }
    }

    public class Attachment
    {
        private const string PR_CID = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";
        private const string PR_HIDDEN = "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";
        internal string Path;
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        // "path; cid=<Content-ID>; hidden", as written to X-Attachment
        internal string Line
            => Path + (PropertyAccessor.Props.TryGetValue(PR_CID, out object cid) ? "; cid=" + cid : "")
                    + (PropertyAccessor.Props.TryGetValue(PR_HIDDEN, out object h) && h is bool b && b ? "; hidden" : "");

        internal Attachment Copy()
        {
            var c = new Attachment { Path = Path };
            foreach (var p in PropertyAccessor.Props) c.PropertyAccessor.Props[p.Key] = p.Value;
            return c;
        }
    }

    public class Recipients : IEnumerable
    {
        internal readonly List<Recipient> List = new List<Recipient>();
        public IEnumerator GetEnumerator() => List.GetEnumerator();

        public Recipient Add(string Name)
        {
            var r = new Recipient(Name);
            List.Add(r);
            return r;
        }
    }

    public class Recipient
    {
        internal Recipient(string address)
        {
            Address = address;
            PropertyAccessor.Props[AddressEntry.PR_SMTP] = address;
        }
        public int Type { get; internal set; } = (int)OlMailRecipientType.olTo;
        public string Address { get; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        /// <summary>
        /// Resolve always returns true; Outlook returns false when a name cannot be resolved in its
        /// address books.
        /// </summary>
        public bool Resolve() => true;
    }

    public class AddressEntry
    {
        internal const string PR_SMTP = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        internal AddressEntry(string address) { PropertyAccessor.Props[PR_SMTP] = address; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        // Senders here are SMTP, never Exchange users.
        public ExchangeUser GetExchangeUser() => null;
    }

    public class ExchangeUser
    {
        /// <summary>
        /// PrimarySmtpAddress is never set, so it is always null; in Outlook it holds the user's
        /// SMTP address.
        /// </summary>
        public string PrimarySmtpAddress { get; }
    }
}

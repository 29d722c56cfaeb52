/*
 * Runs auto-reply rules inside Outlook. NewMailEx and ItemAdd on the watched folders put entry-ids
 * on a queue, and a one-second WinForms timer takes the due entries and handles them. For each
 * mail, Handle gathers facts and asks Rules for skip reasons. A matching rule either re-queues the
 * mail for later or acts on it: reply, forward or redirect, mark read, categorise, flag and move.
 * Settings.Current supplies the rules and the LastReplied map, and Log records every outcome.
 * Start must be called before anything is processed, and Rehook must be called again whenever the
 * rules change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Valrito.AutoReply
{
    internal class Engine
    {
        /// <summary>
        /// Facts reads this to give the rule checks the raw internet headers; a failed read is
        /// ignored.
        /// </summary>
        private const string PR_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";
        /// <summary>
        /// A header name is appended to this prefix to set that name as an internet header on an
        /// outgoing item, as done for Auto-Submitted.
        /// </summary>
        private const string PS_HDR = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
        /// <summary>
        /// Read as a fallback SMTP address when a recipient or an Exchange sender has no plain
        /// address.
        /// </summary>
        private const string PR_SMTP = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        /// <summary>
        /// EmbedImages sets these two on each inline image attachment.
        /// </summary>
        private const string PR_ATTACH_CONTENT_ID = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";
        private const string PR_ATTACHMENT_HIDDEN = "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";

        private readonly Outlook.Application _app;
        /// <summary>
        /// A WinForms timer raises Tick through the message loop of the thread that called Start,
        /// so Process runs on that thread.
        /// </summary>
        private System.Windows.Forms.Timer _timer;

        /// <summary>
        /// Raised at most once per Process pass, and only when at least one handled mail returned
        /// true, meaning it was logged as skipped, waiting or acted on.
        /// </summary>
        public event Action Changed;

        // Strong references to the event sources: without this the .NET GC can collect them and Outlook silently
        // stops firing new-mail events.
        private readonly List<Outlook.Items> _watched = new List<Outlook.Items>();
        /// <summary>
        /// Entry-ids of each account's default Inbox, refilled by Rehook; Facts uses them to set
        /// InInbox.
        /// </summary>
        private readonly HashSet<string> _inboxIds = new HashSet<string>();

        // entry-ids handled (or being waited for) - new-mail events fire more than once per item
        private readonly HashSet<string> _seen = new HashSet<string>();
        /// <summary>
        /// First-pass items are due at once; delayed rules add items due later with RuleId set.
        /// Every access holds a lock on this list.
        /// </summary>
        private readonly List<Pending> _queue = new List<Pending>();
        /// <summary>
        /// Handle ignores mail received more than two minutes before this time or before
        /// EnabledSince, whichever is later.
        /// </summary>
        private readonly DateTime _startedAt = DateTime.Now;

        /// <summary>
        /// One unit of queued work. StoreId is null when the entry came from NewMailEx, so the item
        /// is then looked up by entry-id alone.
        /// </summary>
        private class Pending
        {
            public string EntryId, StoreId;
            public DateTime Due;
            public string RuleId;          // null for the first pass
        }

        public Engine(Outlook.Application app) { _app = app; }

        /// <summary>
        /// Events are subscribed and folders hooked before the timer starts, so anything queued is
        /// drained on the first tick.
        /// </summary>
        public void Start()
        {
            _app.NewMailEx += OnNewMailEx;
            Rehook();
            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += OnTick;
            _timer.Start();
        }

        // Watches every account's Inbox and the folder of every ticked rule that names one;
        // called again whenever the rules change.
        public void Rehook()
        {
            // Unhooking first keeps repeated Rehook calls from subscribing OnItemAdd twice to the
            // same Items.
            Unhook();
            foreach (Outlook.Account a in _app.Session.Accounts)
            {
                try
                {
                    // A failure for one account is logged, and the remaining accounts are still
                    // watched.
                    var inbox = a.DeliveryStore.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                    _inboxIds.Add(inbox.EntryID);
                    Watch(inbox);
                }
                catch (Exception ex) { Log.Error("watch Inbox of " + a.SmtpAddress, ex); }
            }
            foreach (var r in Settings.Current.Rules)
            {
                // Only enabled rules that name a folder are watched. A folder that is both an
                // Inbox and a rule folder raises two events per mail, and _seen absorbs the
                // duplicate.
                if (!r.Enabled || r.FolderEntryId.Length == 0) continue;
                try { Watch(_app.Session.GetFolderFromID(r.FolderEntryId)); }
                catch (Exception ex) { Log.Error("watch folder of " + r.Name, ex); }
            }
        }

        /// <summary>
        /// Subscribes OnItemAdd and keeps the Items object in _watched so that Unhook can detach it
        /// later.
        /// </summary>
        private void Watch(Outlook.MAPIFolder folder)
        {
            var items = folder.Items;
            items.ItemAdd += OnItemAdd;
            _watched.Add(items);
        }

        private void Unhook()
        {
            foreach (var items in _watched) items.ItemAdd -= OnItemAdd;
            _watched.Clear();
            _inboxIds.Clear();
        }

        public void Stop()
        {
            // Entries still in _queue stay there but are not processed once the timer is gone.
            if (_timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
            _app.NewMailEx -= OnNewMailEx;
            Unhook();
        }

        /// <summary>
        /// NewMailEx delivers a comma-separated list of entry-ids; each is queued with no store id.
        /// </summary>
        private void OnNewMailEx(string ids)
        {
            foreach (string id in ids.Split(','))
                Enqueue(id.Trim(), null);
        }

        /// <summary>
        /// Only mail items are queued, with the store taken from the parent folder. Every item is
        /// released in finally, whether or not it was a mail.
        /// </summary>
        private void OnItemAdd(object item)
        {
            try
            {
                if (item is Outlook.MailItem m)
                    Enqueue(m.EntryID, ((Outlook.MAPIFolder)m.Parent).StoreID);
            }
            catch (Exception ex) { Log.Error("ItemAdd", ex); }
            finally { if (item != null) Marshal.ReleaseComObject(item); }
        }

        /// <summary>
        /// An empty id is dropped. An id already in _seen is dropped. When _seen passes 20000
        /// entries it is emptied completely, including the id just added.
        /// </summary>
        private void Enqueue(string entryId, string storeId)
        {
            if (string.IsNullOrEmpty(entryId)) return;
            lock (_queue)
            {
                if (!_seen.Add(entryId)) return;
                if (_seen.Count > 20000) _seen.Clear();
                _queue.Add(new Pending { EntryId = entryId, StoreId = storeId, Due = DateTime.Now });
            }
        }

        private bool _busy;   // re-entrancy guard
        /// <summary>
        /// Due items are taken out under the lock and handled outside it, so events can still
        /// enqueue while Handle runs. An exception from one item is logged, and the rest are still
        /// handled.
        /// </summary>
        private void Process()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var now = DateTime.Now;
                List<Pending> due;
                lock (_queue)
                {
                    // Both calls use the same "now" under one lock, so each due item is either
                    // taken or left in place, never lost between the two calls.
                    due = _queue.FindAll(p => p.Due <= now);
                    _queue.RemoveAll(p => p.Due <= now);
                }

                bool changed = false;
                foreach (var p in due)
                {
                    try { if (Handle(p)) changed = true; }
                    catch (Exception ex) { Log.Error("Handle", ex); }
                }
                if (changed) Changed?.Invoke();
            }
            finally { _busy = false; }
        }

        // ---------------- facts ----------------

        private MailFacts Facts(Outlook.MailItem mail, Outlook.Account acct)
        {
            // Body and IsContact are delegates, so the body read and the contact search happen
            // only if a rule asks for them.
            var f = new MailFacts();
            f.Sender         = SenderSmtp(mail);
            f.SenderName     = mail.SenderName ?? "";
            f.Subject        = mail.Subject ?? "";
            try { f.Headers  = (string)mail.PropertyAccessor.GetProperty(PR_HEADERS); } catch { }
            // The check is a case-insensitive prefix test: "IPM.Note.SMIME" counts as normal mail,
            // while "IPM.Schedule.Meeting.Request" does not.
            f.IsNormalMail   = (mail.MessageClass ?? "").StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase);
            f.OwnAddress     = acct != null ? acct.SmtpAddress : "";

            f.AccountSmtp     = f.OwnAddress;
            try
            {
                var folder = (Outlook.MAPIFolder)mail.Parent;
                f.FolderEntryId = folder.EntryID;
                // True only for the default Inbox folders collected by Rehook; a subfolder of the
                // Inbox has its own entry-id and does not count.
                f.InInbox = _inboxIds.Contains(folder.EntryID);
            }
            catch { }
            try { f.HasAttachment  = mail.Attachments.Count > 0; } catch { }
            try { f.HighImportance = mail.Importance == Outlook.OlImportance.olImportanceHigh; } catch { }
            f.ToMe           = IsToMe(mail, f.OwnAddress);
            f.Body           = () => { try { return mail.Body ?? ""; } catch { return ""; } };
            f.IsContact      = () => IsContact(f.Sender);
            return f;
        }

        /// <summary>
        /// Returns true once the mail's outcome is logged. Returns false without logging when the
        /// add-in is disabled or unlicensed, the item is not a MailItem, the mail is too old, or it
        /// was never sent.
        /// </summary>
        private bool Handle(Pending p)
        {
            var s = Settings.Current;
            if (!s.Enabled || !License.IsLicensed) return false;

            object obj = p.StoreId == null
                ? _app.Session.GetItemFromID(p.EntryId)
                : _app.Session.GetItemFromID(p.EntryId, p.StoreId);
            // Meeting requests, reports and other non-mail items are released and ignored.
            if (!(obj is Outlook.MailItem mail)) { if (obj != null) Marshal.ReleaseComObject(obj); return false; }

            try
            {
                // Example: started at 09:00 and EnabledSince 10:00 give rulesFrom 10:00. A mail
                // received at 09:58:30 passes, while one received at 09:57 is ignored.
                DateTime rulesFrom = s.EnabledSince > _startedAt ? s.EnabledSince : _startedAt;
                if (mail.ReceivedTime < rulesFrom.AddMinutes(-2) || !mail.Sent) return false;

                var acct = AccountFor(mail);
                var f = Facts(mail, acct);
                string acctName = acct != null ? acct.DisplayName : "";

                // A non-null global reason stops all rules for this mail.
                string glob = Rules.GlobalSkip(f);
                if (glob != null) { Log.Activity("SKIPPED", acctName, f.Sender, f.Subject, glob); return true; }

                var now = DateTime.Now;
                // Keeps the most recent meaningful reason so the SKIPPED entry can explain why
                // nothing ran.
                string fail = "no rule matched";
                bool ran = false;
                foreach (var r in s.Rules)
                {
                    // On a delayed pass only the rule that queued the mail is evaluated, and
                    // RuleSkip runs again at the due time.
                    if (p.RuleId != null && r.Id != p.RuleId) continue;

                    string why = Rules.RuleSkip(r, f, s, now);
                    if (why != null)
                    {
                        // Account and folder mismatches, and reasons from disabled rules, never
                        // replace fail, so the log shows a reason from a rule that could have
                        // applied.
                        if (r.Enabled && why != "other account" && why != "other folder" && why != "not the Inbox")
                            fail = r.Name + ": " + why;
                        continue;
                    }

                    // delayed rule - queue the mail again for this rule only
                    if (p.RuleId == null && r.DelayMinutes > 0)
                    {
                        // This second entry is added straight to _queue, bypassing the _seen
                        // check. Example: a delay of 15 makes it due now+15 min, and it is handled
                        // on the first tick after that. With StopAfter off, evaluation continues;
                        // if no later rule runs, the mail is also logged as SKIPPED.
                        lock (_queue) _queue.Add(new Pending { EntryId = p.EntryId, StoreId = p.StoreId, RuleId = r.Id, Due = now.AddMinutes(r.DelayMinutes) });
                        Log.Activity("WAITING", acctName, f.Sender, f.Subject, r.Name + ": reply in " + r.DelayMinutes + " min");
                        if (r.StopAfter) return true;
                        continue;
                    }

                    // The daily count comes from the activity log, keyed by rule name.
                    if (r.MaxPerDay > 0 && Log.CountToday(r.Name) >= r.MaxPerDay)
                    { fail = r.Name + ": daily limit reached"; continue; }

                    Act(r, mail, acct, f, s, acctName);
                    ran = true;
                    if (r.StopAfter) break;
                }
                if (!ran) Log.Activity("SKIPPED", acctName, f.Sender, f.Subject, fail);
                return true;
            }
            finally { Marshal.ReleaseComObject(mail); }
        }

        /// <summary>
        /// The reply goes first, then the forward, then the edits that need a single Save. The move
        /// comes last so the saved edits travel with the item.
        /// </summary>
        private void Act(RuleData r, Outlook.MailItem mail, Outlook.Account acct, MailFacts f, SettingsData s, string acctName)
        {
            var done = new List<string>();

            if (r.DoReply)
            {
                SendReply(r, mail, acct, f, s, null);
                lock (s.LastReplied) s.LastReplied[r.Id + "|" + f.Sender.ToLowerInvariant()] = DateTime.Now;
                PruneLastReplied(s);
                done.Add("replied");
            }
            // A forward failure is logged and noted, but the tidy actions below still run.
            if (r.DoForward && r.ForwardTo.Trim().Length > 0)
            {
                try { Forward(r, mail, acct, f); done.Add((r.ForwardAsRedirect ? "redirected to " : "forwarded to ") + r.ForwardTo.Trim()); }
                catch (Exception ex) { Log.Error("forward", ex); done.Add("FORWARD FAILED"); }
            }

            bool saved = false;
            try
            {
                if (r.MarkRead && mail.UnRead) { mail.UnRead = false; saved = true; done.Add("marked read"); }
                if (r.Category.Trim().Length > 0)
                {
                    string cat = mail.Categories ?? "";
                    // Outlook separates categories with ", "; each is compared by whole name, so
                    // "Sales Team" does not count as having "Sales".
                    if (!Array.Exists(cat.Split(new[] { ", " }, StringSplitOptions.None), c => string.Equals(c.Trim(), r.Category.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        // Example: "Red, Blue" plus category "Sales" becomes "Red, Blue, Sales";
                        // an empty Categories value becomes just "Sales".
                        mail.Categories = cat.Length > 0 ? cat + ", " + r.Category.Trim() : r.Category.Trim();
                        saved = true; done.Add("category " + r.Category.Trim());
                    }
                }
                if (r.FlagFollowUp) { mail.MarkAsTask(Outlook.OlMarkInterval.olMarkToday); saved = true; done.Add("flagged"); }
                // All three edits are stored with one Save.
                if (saved) mail.Save();

                if (r.MoveEntryId.Length > 0)
                {
                    var dest = _app.Session.GetFolderFromID(r.MoveEntryId, r.MoveStoreId);
                    mail.Move(dest);
                    done.Add("moved to " + r.MovePath);
                }
            }
            catch (Exception ex) { Log.Error("tidy actions", ex); done.Add("an action failed (see errors.log)"); }

            // Persists LastReplied and any other settings changes once per rule run.
            Settings.Save();
            // Example entry text: "Auto answer: replied, marked read, moved to Inbox/Done".
            Log.Activity(r.DoReply ? "REPLIED" : "ACTION", acctName, f.Sender, f.Subject, r.Name + ": " + string.Join(", ", done));
        }

        private void OnTick(object s, EventArgs e) { Process(); }

        // ---------------- send ----------------

        // testTo != null -> a "design it" test: send through the account but never reply to the real sender
        public void SendReply(RuleData r, Outlook.MailItem mail, Outlook.Account acct, MailFacts f, SettingsData s, string testTo)
        {
            Outlook.MailItem outMail;
            string quoted = "";
            if (testTo == null)
            {
                // Reply addresses the original sender. For quoting, only the inner part of the
                // original HTML body is kept; if no body tags match, the whole HTML is used.
                outMail = mail.Reply();
                // HTMLBody is replaced below, so the original is added back only when asked.
                if (r.IncludeOriginal)
                {
                    string orig = "";
                    try { orig = mail.HTMLBody ?? ""; } catch { }
                    // The pattern is greedy and single-line, so it spans from the first <body> tag
                    // to the last </body>.
                    var bodyMatch = Regex.Match(orig, "<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    quoted = "<hr style='border:none;border-top:1px solid #ccc'>"
                        + "<div style='font-family:Calibri,Arial,sans-serif;font-size:10pt;color:#555'>"
                        + "<b>From:</b> " + Esc(f.SenderName) + " &lt;" + Esc(f.Sender) + "&gt;<br>"
                        + "<b>Subject:</b> " + Esc(f.Subject) + "</div><br>"
                        + (bodyMatch.Success ? bodyMatch.Groups[1].Value : orig);
                }
            }
            else
            {
                // A test mail has no original, so quoted stays empty.
                outMail = (Outlook.MailItem)_app.CreateItem(Outlook.OlItemType.olMailItem);
                outMail.To = testTo;
            }

            try
            {
                // Template placeholders in the subject and body are filled by Rules.Fill.
                string subject = Rules.Fill(r.Subject, f, r);
                outMail.Subject = testTo == null ? subject : "[TEST] " + subject;
                if (r.ReplyCc.Trim().Length > 0) outMail.CC = r.ReplyCc.Trim();
                if (r.ReplyBcc.Trim().Length > 0) outMail.BCC = r.ReplyBcc.Trim();
                if (r.ReplyHighImportance) outMail.Importance = Outlook.OlImportance.olImportanceHigh;

                // sigStyle carries the signature's own CSS into the head style block below.
                var sigHtml = SignatureFor(r, acct, s, out string sigStyle);
                if (sigHtml.Length > 0) sigHtml = "<br>" + sigHtml;

                string body = Rules.Fill(r.MessageHtml, f, r) + sigHtml
                            + License.Footer();
                // Runs after outMail exists and before HTMLBody is set, because it adds
                // attachments to outMail and rewrites the image src values in body.
                body = EmbedImages(outMail, body);

                // The MsoNormal rule removes the paragraph margins that Word-style signature
                // markup would otherwise add.
                outMail.HTMLBody = "<html><head><meta charset='utf-8'><style>"
                                 + "p.MsoNormal,li.MsoNormal,div.MsoNormal,p.MsoAutoSig{margin:0;font-size:11.0pt;font-family:Calibri,sans-serif;}"
                                 + sigStyle + "</style></head><body>" + body + quoted + "</body></html>";

                // A missing file is logged, and the reply is still sent without it.
                foreach (var att in r.Attachments)
                {
                    if (File.Exists(att)) outMail.Attachments.Add(att);
                    else Log.Error("attachment missing", new FileNotFoundException(att));
                }

                // Auto-Submitted + Suppress-AutoReply: stops other auto-responders replying back
                try
                {
                    outMail.PropertyAccessor.SetProperty(PS_HDR + "Auto-Submitted", "auto-replied");
                    outMail.PropertyAccessor.SetProperty(PS_HDR + "X-Auto-Response-Suppress", "All");
                }
                catch (Exception ex) { Log.Error("set headers", ex); }

                // Sends from the account whose store holds the original mail; when no account
                // matched, the property is left unset.
                if (acct != null) outMail.GetType().InvokeMember("SendUsingAccount", System.Reflection.BindingFlags.SetProperty, null, outMail, new object[] { acct });
                outMail.Send();
            }
            finally { Marshal.ReleaseComObject(outMail); }
        }

        /// <summary>
        /// A redirect replaces the forward's subject and body with the original ones and adds the
        /// sender as reply-to. A plain forward may get a note prepended.
        /// </summary>
        private void Forward(RuleData r, Outlook.MailItem mail, Outlook.Account acct, MailFacts f)
        {
            var fwd = mail.Forward();
            try
            {
                fwd.To = r.ForwardTo.Trim();
                if (r.ForwardAsRedirect)
                {
                    fwd.Subject = mail.Subject;
                    if (mail.BodyFormat == Outlook.OlBodyFormat.olFormatHTML) fwd.HTMLBody = mail.HTMLBody; else fwd.Body = mail.Body;
                    if (f.Sender.Length > 0) { var rcp = fwd.ReplyRecipients.Add(f.Sender); rcp.Resolve(); }
                }
                else if (r.ForwardNote.Trim().Length > 0)
                    fwd.HTMLBody = "<div style='font-family:Calibri,Arial,sans-serif;font-size:11pt'>" + Esc(Rules.Fill(r.ForwardNote, f, r)).Replace("\n", "<br>") + "</div><br>" + fwd.HTMLBody;

                try { fwd.PropertyAccessor.SetProperty(PS_HDR + "Auto-Submitted", "auto-forwarded"); } catch { }
                if (acct != null) fwd.GetType().InvokeMember("SendUsingAccount", System.Reflection.BindingFlags.SetProperty, null, fwd, new object[] { acct });
                fwd.Send();
            }
            finally { Marshal.ReleaseComObject(fwd); }
        }

        // signature choice: none | own | account | name:<text>
        private string SignatureFor(RuleData r, Outlook.Account acct, SettingsData s, out string style)
        {
            style = "";
            // A null choice is treated as "account". Any value other than none, own or name: also
            // takes the account path below.
            string choice = r.SignatureChoice ?? "account";
            if (choice == "none") return "";
            if (choice == "own") return s.Signature ?? "";

            string name = "";
            if (choice.StartsWith("name:")) name = choice.Substring("name:".Length);
            else
            {
                // Looks up the default signature name for this account in the current profile. If
                // none is found, the rule falls back to the own signature.
                try { if (acct != null) name = OutlookSignatures.DefaultNameFor(_app.Session.CurrentProfileName, acct.SmtpAddress); }
                catch { }
                if (name.Length == 0) return s.Signature ?? "";
            }
            string html = OutlookSignatures.Html(name, out style);
            // An empty signature is logged, and the reply is still sent without one.
            if (html.Length == 0) Log.Error("signature", new FileNotFoundException("Outlook signature not found: " + name));
            return html;
        }

        // Every local image (signature logo included) becomes an inline attachment and is referenced by Content-ID.
        private static readonly Regex _imgSrc = new Regex("src\\s*=\\s*[\"']?(file:///[^\"'>\\s]+)[\"']?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static string EmbedImages(Outlook.MailItem m, string html)
        {
            int n = 0;
            var done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return _imgSrc.Replace(html, match =>
            {
                try
                {
                    string path = Uri.UnescapeDataString(new Uri(match.Groups[1].Value).LocalPath);
                    if (!File.Exists(path)) return match.Value;
                    if (done.ContainsKey(path)) return "src=\"cid:" + done[path] + "\"";

                    string cid = "img" + ++n + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    var attach = m.Attachments.Add(path, Outlook.OlAttachmentType.olByValue, 0, Path.GetFileName(path));
                    attach.PropertyAccessor.SetProperty(PR_ATTACH_CONTENT_ID, cid);
                    // hidden: an inline image is not listed as an ordinary attachment
                    try { attach.PropertyAccessor.SetProperty(PR_ATTACHMENT_HIDDEN, true); } catch { }
                    done[path] = cid;
                    return "src=\"cid:" + cid + "\"";
                }
                catch (Exception ex) { Log.Error("embed image", ex); return match.Value; }
            });
        }

        /// <summary>
        /// Null becomes an empty string before encoding.
        /// </summary>
        private static string Esc(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// Trims only once the map reaches 5000 entries, then drops entries older than 30 days. If
        /// every entry is newer than that, nothing is removed.
        /// </summary>
        private static void PruneLastReplied(SettingsData s)
        {
            if (s.LastReplied.Count < 5000) return;
            var cutoff = DateTime.Now.AddDays(-30);
            // The keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (string k in new List<string>(s.LastReplied.Keys))
                if (s.LastReplied[k] < cutoff) s.LastReplied.Remove(k);
        }

        /// <summary>
        /// Matches the delivery store of the account against the store of the mail's folder.
        /// Returns null when no account delivers to that store or the lookup fails.
        /// </summary>
        public Outlook.Account AccountFor(Outlook.MailItem mail)
        {
            try
            {
                string storeId = ((Outlook.MAPIFolder)mail.Parent).StoreID;
                foreach (Outlook.Account a in _app.Session.Accounts)
                {
                    try { if (a.DeliveryStore != null && a.DeliveryStore.StoreID == storeId) return a; }
                    catch { }
                }
            }
            catch (Exception ex) { Log.Error("AccountFor", ex); }
            return null;
        }

        /// <summary>
        /// Returns the first account whose SMTP address matches case-insensitively, or null.
        /// </summary>
        public Outlook.Account AccountBySmtp(string smtp)
        {
            foreach (Outlook.Account a in _app.Session.Accounts)
                if (string.Equals(a.SmtpAddress, smtp, StringComparison.OrdinalIgnoreCase))
                    return a;
            return null;
        }

        // true when one of the To recipients is the own address; unknown counts as yes
        private static bool IsToMe(Outlook.MailItem m, string own)
        {
            // Only To recipients count; CC does not. A missing own address or any exception gives
            // true.
            if (string.IsNullOrEmpty(own)) return true;
            try
            {
                foreach (Outlook.Recipient r in m.Recipients)
                {
                    if (r.Type != (int)Outlook.OlMailRecipientType.olTo) continue;
                    string addr = r.Address ?? "";
                    // Addresses without '@', such as Exchange ones, are replaced by the SMTP
                    // address property when it can be read.
                    try { if (addr.IndexOf('@') < 0) addr = (string)r.PropertyAccessor.GetProperty(PR_SMTP); } catch { }
                    if (string.Equals(addr, own, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// For Exchange senders, tries the primary SMTP address, then the SMTP property. Otherwise,
        /// or if both fail, it returns SenderEmailAddress.
        /// </summary>
        private static string SenderSmtp(Outlook.MailItem m)
        {
            try
            {
                if (m.SenderEmailType == "EX")
                {
                    Outlook.AddressEntry se = m.Sender;
                    if (se != null)
                    {
                        var eu = se.GetExchangeUser();
                        if (eu != null && !string.IsNullOrEmpty(eu.PrimarySmtpAddress)) return eu.PrimarySmtpAddress;
                        try { return (string)se.PropertyAccessor.GetProperty(PR_SMTP); } catch { }
                    }
                }
            }
            catch { }
            return m.SenderEmailAddress ?? "";
        }

        /// <summary>
        /// Searches the default Contacts folder for the address in any of the three email fields.
        /// Single quotes are doubled for the filter, so o'neil@x becomes o''neil@x. Any error gives
        /// false.
        /// </summary>
        private bool IsContact(string addr)
        {
            try
            {
                var items = _app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items;
                string s = addr.Replace("'", "''");
                return items.Find("[Email1Address] = '" + s + "' OR [Email2Address] = '" + s + "' OR [Email3Address] = '" + s + "'") != null;
            }
            catch { return false; }
        }
    }
}

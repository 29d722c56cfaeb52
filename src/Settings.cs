using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Valrito.AutoReply
{
    // Everything the add-in keeps between runs: the switch, the rules, the own signature and
    // the bookkeeping that the Engine and the updater need.
    public class SettingsData
    {
        public bool Enabled;
        public DateTime EnabledSince;
        public List<RuleData> Rules;
        public string Signature;                      // the add-in's own signature (HTML)
        public Dictionary<string, DateTime> LastReplied; // rule id + "|" + sender
        public DateTime LastUpdateCheck;
        public string UpdateUrl;                      // where the update manifest is fetched

        public SettingsData() { Defaults(); }

        // The serializer makes objects without running constructors, so members missing from an
        // older file get their defaults here.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext c) { Defaults(); }

        private void Defaults()
        {
            Rules = new List<RuleData>();
            Signature = "";
            LastReplied = new Dictionary<string, DateTime>();
            UpdateUrl = Updater.ManifestUrl;
        }
    }

    public class RuleData
    {
        public string Id, Name;
        public bool Enabled;
        public List<string> Accounts;                 // empty = every account
        public string FolderEntryId;                  // empty = the Inbox
        public bool UseDateRange;
        public DateTime Start, End;
        public bool[] Days;                           // seven flags, Sunday first
        public bool UseHours;
        public int FromMinutes, ToMinutes;            // minutes after midnight
        public List<string> FromAny, Exclude, SubjectAny, SubjectNone, BodyAny, BodyNone;
        public bool OnlyWhenToMe, OnlyWithAttachment, OnlyHighImportance, OnlyOutsideCompany, OnlyInsideCompany, OnlyContacts, NotContacts;
        public bool DoReply;
        public string Subject, MessageHtml;
        public bool IncludeOriginal;
        public string ReplyCc, ReplyBcc;
        public bool ReplyHighImportance;
        public string SignatureChoice;                // none | own | account | name:<signature>
        public List<string> Attachments;              // file paths
        public int OncePerSenderHours, DelayMinutes, MaxPerDay;
        public bool StopAfter;
        public bool DoForward;
        public string ForwardTo;
        public bool ForwardAsRedirect;
        public string ForwardNote;
        public bool MarkRead;
        public string Category;
        public bool FlagFollowUp;
        public string MoveEntryId, MoveStoreId, MovePath;

        public RuleData() { Defaults(); }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext c) { Defaults(); }

        // Strings start empty and lists empty, because rules and forms call Trim, Length and
        // Count on them without checks.
        private void Defaults()
        {
            Id = Guid.NewGuid().ToString("N");
            Name = FolderEntryId = Subject = MessageHtml = ReplyCc = ReplyBcc = ForwardTo = ForwardNote = Category = "";
            MoveEntryId = MoveStoreId = MovePath = "";
            Accounts = new List<string>(); Attachments = new List<string>();
            FromAny = new List<string>(); Exclude = new List<string>();
            SubjectAny = new List<string>(); SubjectNone = new List<string>();
            BodyAny = new List<string>(); BodyNone = new List<string>();
            Days = new[] { true, true, true, true, true, true, true };
            Start = DateTime.Today; End = DateTime.Today.AddDays(7);
            Enabled = DoReply = StopAfter = true;
            SignatureChoice = "account";
        }

        // A deep copy that keeps the Id; whoever wants a new rule gives it a new Id.
        public RuleData Clone()
        {
            var c = (RuleData)MemberwiseClone();
            c.Accounts = new List<string>(Accounts); c.Attachments = new List<string>(Attachments);
            c.FromAny = new List<string>(FromAny); c.Exclude = new List<string>(Exclude);
            c.SubjectAny = new List<string>(SubjectAny); c.SubjectNone = new List<string>(SubjectNone);
            c.BodyAny = new List<string>(BodyAny); c.BodyNone = new List<string>(BodyNone);
            c.Days = (bool[])Days.Clone();
            return c;
        }
    }

    internal static class Settings
    {
        private static readonly object Lock = new object();
        private static SettingsData _cur;

        public static string Dir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "914 Auto Reply");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        // Pictures put into messages are copied here, so the message keeps working when the
        // original file moves.
        public static string ImageDir
        {
            get
            {
                string d = Path.Combine(Dir, "images");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        private static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        public static SettingsData Current
        {
            get
            {
                lock (Lock)
                {
                    if (_cur == null)
                    {
                        try { if (File.Exists(FilePath)) using (var f = File.OpenRead(FilePath)) _cur = Parse(f); }
                        catch (Exception ex) { Log.Error("settings load", ex); }
                        if (_cur == null) _cur = new SettingsData();
                    }
                    return _cur;
                }
            }
        }

        // ISO dates keep every date writable whatever the time zone, and the dictionary reads as
        // a plain JSON object.
        private static DataContractJsonSerializer Json()
        {
            return new DataContractJsonSerializer(typeof(SettingsData), new DataContractJsonSerializerSettings
            { DateTimeFormat = new DateTimeFormat("o"), UseSimpleDictionaryFormat = true });
        }

        public static SettingsData Parse(Stream s) { return (SettingsData)Json().ReadObject(s); }

        public static void SaveTo(string path, SettingsData data)
        {
            using (var f = File.Create(path)) Json().WriteObject(f, data);
        }

        // Called from the UI thread and from the update check's worker thread; the Engine writes
        // LastReplied under the same lock.
        public static void Save()
        {
            var cur = Current;
            lock (Lock) lock (cur.LastReplied) SaveTo(FilePath, cur);
        }

        // The Rules window's Save: the Engine has gone on working meanwhile, so only what the
        // window edits is taken over.
        public static void Replace(SettingsData edited)
        {
            Current.Rules = edited.Rules;
            Current.Signature = edited.Signature;
            Save();
        }
    }

    // The templates offered for new rules.
    internal static class Presets
    {
        public static RuleData OutOfOffice()
        {
            return new RuleData
            {
                Name = "Out of office", UseDateRange = true,
                Start = DateTime.Now, End = DateTime.Today.AddDays(7).AddHours(17),
                Subject = "Out of office: {subject}", OncePerSenderHours = 24,
                MessageHtml = "<p>Hello {first_name},</p><p>Thank you for your email. I am out of the office until {return_date} "
                    + "and will answer your message when I am back.</p>"
            };
        }

        public static List<RuleData> All()
        {
            var afterHours = new RuleData
            {
                Name = "After hours", UseHours = true, FromMinutes = 17 * 60, ToMinutes = 9 * 60, // wraps past midnight
                Days = new[] { false, true, true, true, true, true, false }, OncePerSenderHours = 12,
                Subject = "Received: {subject}",
                MessageHtml = "<p>Hello {first_name},</p><p>Thank you for your email. Our office hours are 9 AM to 5 PM, "
                    + "Monday to Friday; we will answer you on the next working day.</p>"
            };
            var weekend = new RuleData
            {
                Name = "Weekend", Days = new[] { true, false, false, false, false, false, true }, OncePerSenderHours = 48,
                Subject = "Received: {subject}",
                MessageHtml = "<p>Hello {first_name},</p><p>Thank you for your email. I am away for the weekend and will "
                    + "answer you on Monday.</p>"
            };
            return new List<RuleData> { OutOfOffice(), afterHours, weekend };
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using Valrito.AutoReply;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

// The add-in keeps static state (Settings, Connect.App, Connect.Engine), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valrito.AutoReply.Tests
{
    // A mail store with two accounts on the stand-in, the add-in licensed by the test's own call, and
    // the Engine started as Connect starts it.
    public abstract class TestEnv : IDisposable
    {
        protected const string Me = "you@example.com", Sales = "sales@example.org";
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "ar-" + Guid.NewGuid().ToString("N"));
        internal readonly Outlook.Application App;
        internal readonly SettingsData S = Settings.Current;

        protected TestEnv(bool start = true)
        {
            Directory.CreateDirectory(Path.Combine(Root, Me, "Done"));
            Directory.CreateDirectory(Path.Combine(Root, Sales, "Support"));
            App = new Outlook.Application(Root);
            Connect.App = App;
            S.Rules.Clear(); S.LastReplied.Clear(); S.Signature = "";
            S.Enabled = true; S.EnabledSince = DateTime.Now; S.LastUpdateCheck = DateTime.MinValue;
            S.UpdateUrl = "http://127.0.0.1:9/autoreply/update.json";   // nothing listens there
            License.Save(new LicenseInfo { Id = "TEST-1", Name = "Test" });
            Log.Clear();
            if (start) { Connect.Engine = new Engine(App); Connect.Engine.Start(); }
        }

        public virtual void Dispose()
        {
            if (Connect.Engine != null) Connect.Engine.Stop();
            Connect.Engine = null;
            Connect.App = null;
        }

        internal RuleData Rule(string name, Action<RuleData> set = null)
        {
            var r = new RuleData { Name = name, Subject = "RE: {subject}", MessageHtml = "<p>Hello {first_name}</p>", SignatureChoice = "none" };
            set?.Invoke(r);
            S.Rules.Add(r);
            Connect.Engine?.Rehook();
            return r;
        }

        // Drops a mail file into a folder of an account and lets the stand-in deliver it.
        protected string Deliver(string headers, string account = Me, string folder = "Inbox", string body = "Hi there")
        {
            string path = Path.Combine(Root, account, folder, Guid.NewGuid().ToString("N") + ".eml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, headers.Replace("|", "\n") + "\n\n" + body);
            App.Session.SendAndReceive(false);
            return path;
        }

        // Runs the message loop, as Outlook does, until the condition holds.
        protected static bool Pump(Func<bool> until, int ms = 8000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!until() && DateTime.Now < end) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }

        protected static string[] Activity() { return Log.Read(1000).Select(r => r[1] + " " + r[3] + " " + r[5]).ToArray(); }

        // Delivers and waits for the Engine's row about it.
        protected string Handled(string headers, string account = Me, string folder = "Inbox", string body = "Hi there")
        {
            int before = Log.Read(1000).Count(r => r[1] != "INFO");
            Deliver(headers, account, folder, body);
            Assert.True(Pump(() => Log.Read(1000).Count(r => r[1] != "INFO") > before), "no activity row");
            return Log.Read(1)[0][1] + " " + Log.Read(1)[0][5];
        }

        protected string[] Sent(string account = Me)
        {
            return Directory.GetFiles(Path.Combine(Root, account, "Sent Items")).Select(File.ReadAllText).ToArray();
        }

        internal Outlook.MAPIFolder MailFolder(string account, string name)
        {
            return App.Session.Accounts.Cast<Outlook.Account>().Single(a => a.SmtpAddress == account).DeliveryStore.Folders.Single(f => f.Name == name);
        }

        protected string Folder(string account, string folder)
        {
            return string.Join("\n---\n", Directory.GetFiles(Path.Combine(Root, account, folder)).Select(File.ReadAllText));
        }
    }
}

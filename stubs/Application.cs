// Stands in for Outlook itself: its Application, NameSpace (session), accounts and stores (Outlook's object model,
// Microsoft.Office.Interop.Outlook), with a mail store kept in a folder: one subfolder per account, one per mail folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }
    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }
    public enum OlDefaultFolders { olFolderSentMail = 5, olFolderInbox = 6, olFolderContacts = 10 }
    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }
    public enum OlMarkInterval { olMarkToday = 0 }
    public enum OlAttachmentType { olByValue = 1 }

    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);

    public class Application
    {
        public NameSpace Session { get; }
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;

        // Each subfolder of root is an account; the first by name is the default.
        public Application(string root)
        {
            Session = new NameSpace(this);
            foreach (string d in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.Ordinal))
                Session.Accounts.List.Add(new Account(this, d));
        }

        public object CreateItem(OlItemType ItemType) => new MailItem(this);

        // Outlook's shutdown ends the host's message loop.
        public void Quit() => System.Windows.Forms.Application.Exit();

        internal void RaiseNewMail(string ids) => NewMailEx?.Invoke(ids);
    }

    public class NameSpace
    {
        private readonly Application _app;
        internal NameSpace(Application app) { _app = app; }

        public Accounts Accounts { get; } = new Accounts();
        /// <summary>
        /// The profile name is fixed here; Outlook gives the name of the profile that is actually
        /// loaded.
        /// </summary>
        public string CurrentProfileName => "Outlook";
        internal Account Default => Accounts.List[0];
        internal IEnumerable<MAPIFolder> Folders => Accounts.List.SelectMany(a => a.DeliveryStore.Folders);

        // Ids are unique across stores, so every store is searched whether or not one is named.
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
            => Folders.SelectMany(f => f.List).FirstOrDefault(i => i.EntryID == EntryIDItem)
               ?? throw new ArgumentException("The item could not be found: " + EntryIDItem);

        /// <summary>
        /// An unknown id throws ArgumentException here, where Outlook's interop raises a
        /// COMException, and the store argument is ignored.
        /// </summary>
        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null)
            => Folders.FirstOrDefault(f => f.EntryID == EntryIDFolder)
               ?? throw new ArgumentException("The folder could not be found: " + EntryIDFolder);

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => Default.DeliveryStore.GetDefaultFolder(FolderType);

        /// <summary>
        /// A flat list of every folder of every account, in store order, stands in for Outlook's
        /// folder-tree dialog; cancelling gives null, as it does in Outlook.
        /// </summary>
        public MAPIFolder PickFolder()
        {
            var all = Folders.ToList();
            using (var form = new Form { Text = "Select Folder", Width = 360, Height = 320, StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false })
            {
                var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                foreach (var f in all) list.Items.Add(f.FolderPath);
                if (all.Count > 0) list.SelectedIndex = 0;
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                bar.Controls.Add(cancel); bar.Controls.Add(ok);
                form.Controls.Add(list); form.Controls.Add(bar);
                form.AcceptButton = ok; form.CancelButton = cancel;
                list.DoubleClick += (s, e) => form.DialogResult = DialogResult.OK;
                return form.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0 ? all[list.SelectedIndex] : null;
            }
        }

        // Delivery: every file that appeared in a folder since the last call becomes new mail there.
        public void SendAndReceive(bool showProgressDialog)
        {
            // showProgressDialog is ignored, so no progress window is ever shown, whereas Outlook
            // shows one when the argument is true.
            var inbox = new List<string>();
            foreach (var f in Folders.ToList())
                foreach (string path in f.NewFiles())
                {
                    var m = f.Load(path);
                    m.ReceivedTime = DateTime.Now; m.UnRead = true;
                    f.Items.RaiseAdd(m);
                    if (f.Name == "Inbox") inbox.Add(m.EntryID);
                }
            if (inbox.Count > 0) _app.RaiseNewMail(string.Join(",", inbox));
        }
    }

    public class Accounts : IEnumerable
    {
        internal readonly List<Account> List = new List<Account>();
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class Account
    {
        internal Account(Application app, string dir)
        {
            SmtpAddress = DisplayName = Path.GetFileName(dir);
            DeliveryStore = new Store(app, dir);
        }
        public string SmtpAddress { get; }
        public string DisplayName { get; }
        public Store DeliveryStore { get; }
    }

    public class Store
    {
        internal readonly List<MAPIFolder> Folders = new List<MAPIFolder>();

        internal Store(Application app, string dir)
        {
            StoreID = Ids.Stable(Path.GetFileName(dir));
            foreach (string n in new[] { "Inbox", "Sent Items", "Contacts" }) Directory.CreateDirectory(Path.Combine(dir, n));
            foreach (string d in Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.Ordinal))
                Folders.Add(new MAPIFolder(app, this, d));
        }

        public string StoreID { get; }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            string name = FolderType == OlDefaultFolders.olFolderInbox ? "Inbox"
                        : FolderType == OlDefaultFolders.olFolderSentMail ? "Sent Items" : "Contacts";
            return Folders.First(f => f.Name == name);
        }
    }

    internal static class Ids
    {
        // Folder and store ids are kept in the add-in's settings, so they must be the same on every start.
        public static string Stable(string s)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }
        public static string New() => Guid.NewGuid().ToString("N").ToUpperInvariant();
    }
}

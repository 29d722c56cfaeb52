// Stands in for Outlook's mail folders and their item collections (MAPIFolder, Items): a folder is a directory,
// its items are the mail files in it that the stand-in knows of.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public class MAPIFolder
    {
        private readonly Application _app;
        internal readonly string Dir;
        internal readonly List<MailItem> List = new List<MailItem>();

        internal MAPIFolder(Application app, Store store, string dir)
        {
            _app = app; Dir = dir;
            Name = Path.GetFileName(dir);
            string acct = Path.GetFileName(Path.GetDirectoryName(dir));
            FolderPath = @"\\" + acct + @"\" + Name;
            EntryID = Ids.Stable(acct + @"\" + Name);
            StoreID = store.StoreID;
            Items = new Items(this);
            // Mail already here is old mail: loaded, no events.
            foreach (string p in NewFiles()) Load(p);
        }

        public string EntryID { get; }
        public string StoreID { get; }
        public string Name { get; }
        public string FolderPath { get; }
        public Items Items { get; }

        internal IEnumerable<string> NewFiles()
            => Directory.GetFiles(Dir).Where(p => !List.Any(i => i.FilePath == p)).OrderBy(p => p, StringComparer.Ordinal).ToList();

        internal MailItem Load(string path)
        {
            var m = new MailItem(_app, this, path);
            List.Add(m);
            return m;
        }
    }

    public class Items
    {
        private readonly MAPIFolder _folder;
        internal Items(MAPIFolder folder) { _folder = folder; }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;
        internal void RaiseAdd(object item) => ItemAdd?.Invoke(item);

        private static readonly Regex _term = new Regex(@"\[([^\]]+)\]\s*=\s*'((?:[^']|'')*)'");

        // Only the form "[Prop] = 'value' OR [Prop] = 'value' ...", each term against the item's header of that name.
        public object Find(string Filter)
        {
            var terms = _term.Matches(Filter).Cast<Match>().ToList();
            return _folder.List.FirstOrDefault(i => terms.Any(t =>
                string.Equals(i.Header(t.Groups[1].Value), t.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase)));
        }
    }
}

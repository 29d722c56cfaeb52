/*
 * Writes and reads two UTF-8 text logs in the settings folder: an activity log of tab-separated
 * rows and an error log. Every write and the activity read go through one lock, and failures are
 * swallowed so logging does not throw into callers. Read returns recent rows newest first, and
 * CountToday tallies today's replies from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Valrito.AutoReply
{
    internal static class Log
    {
        private static readonly object Lock = new object();

        private static string ErrorPath { get { return Path.Combine(Settings.Dir, "errors.log"); } }
        public static string ActivityPath { get { return Path.Combine(Settings.Dir, "activity.log"); } }

        private static void Append(string path, string line)
        {
            lock (Lock)
            {
                try
                {
                    var fi = new FileInfo(path);
                    // Rolls over once the file passes 5 MB: the previous .old copy is dropped and
                    // the current file becomes .old, so about two files' worth is kept.
                    if (fi.Exists && fi.Length > 5 * 1024 * 1024)            // keep it small: roll over at 5 MB
                    {
                        File.Delete(path + ".old");
                        File.Move(path, path + ".old");
                    }
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }

        private static string Clean(string s)
        {
            // Tabs and line breaks become spaces, so each entry stays on one line with exactly six
            // tab-separated fields.
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        // kind: e.g. REPLIED, ACTION, INFO
        public static void Activity(string kind, string account, string sender, string subject, string detail)
        {
            Append(ActivityPath, string.Join("\t", new[] {
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), kind, Clean(account), Clean(sender),
                Clean(subject), Clean(detail)
            }));
        }

        public static void Info(string msg) { Activity("INFO", "", "", "", msg); }

        public static void Error(string where, Exception ex)
        {
            Append(ErrorPath, DateTime.Now.ToString("s") + " " + where + ": " + ex);
        }

        // The most recent activity lines (newest first).
        public static List<string[]> Read(int max)
        {
            var rows = new List<string[]>();
            try
            {
                if (!File.Exists(ActivityPath)) return rows;
                string[] all;
                lock (Lock) all = File.ReadAllLines(ActivityPath, Encoding.UTF8);
                // Walks from the end so the newest rows come first, and stops at max; lines with
                // fewer than six fields are skipped.
                for (int i = all.Length - 1; i >= 0 && rows.Count < max; i--)
                {
                    var f = all[i].Split('\t');
                    if (f.Length >= 6) rows.Add(f);
                }
            }
            catch { }
            return rows;
        }

        public static int CountToday() { return CountToday(null); }

        // replies sent today, optionally only by one rule (its rows' detail starts with the rule's name and ":")
        public static int CountToday(string ruleName)
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            int n = 0;
            // Only the newest 5000 rows are scanned, so older entries from a very busy day are not
            // counted.
            foreach (var f in Read(5000))
            {
                // Row timestamps begin with yyyy-MM-dd in local time, so a string prefix match
                // picks today's rows.
                if (!f[0].StartsWith(today)) continue;               // not from today
                if (ruleName == null)
                {
                    if (f[1] == "REPLIED") n++;
                    continue;
                }
                // With a rule name, both REPLIED and ACTION rows count. For the rule "Away", the
                // detail "Away: sent" matches but "Away2: sent" does not, because the colon is
                // part of the prefix.
                if ((f[1] == "REPLIED" || f[1] == "ACTION") && f[5].StartsWith(ruleName + ":")) n++;
            }
            return n;
        }

        public static void Clear()
        {
            lock (Lock)
            {
                try { if (File.Exists(ActivityPath)) File.Delete(ActivityPath); } catch { }
            }
        }
    }
}

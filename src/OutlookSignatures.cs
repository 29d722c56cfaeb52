using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Valrito.AutoReply
{
    // Outlook's own signatures: which one an account uses for new mail (kept in the registry per
    // mail profile) and the HTML of one by name (kept as files in the user's Signatures folder).
    internal static class OutlookSignatures
    {
        private const string AccountsKey = "9375CFF0413111d3B88A00104B2A6676";

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures"); }
        }

        // The name of the account's default signature for new messages, "" when it has none.
        public static string DefaultNameFor(string profile, string smtp)
        {
            using (var office = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office"))
            {
                if (office == null) return "";
                // Each installed Office version keeps its own profiles, e.g. "16.0".
                foreach (string version in office.GetSubKeyNames())
                {
                    using (var accounts = office.OpenSubKey(version + @"\Outlook\Profiles\" + profile + @"\" + AccountsKey))
                    {
                        if (accounts == null) continue;
                        foreach (string sub in accounts.GetSubKeyNames())
                        {
                            using (var a = accounts.OpenSubKey(sub))
                            {
                                if (!string.Equals(Text(a.GetValue("Account Name")), smtp, StringComparison.OrdinalIgnoreCase)) continue;
                                return Text(a.GetValue("New Signature"));
                            }
                        }
                    }
                }
            }
            return "";
        }

        // Outlook writes these values either as strings or as UTF-16 bytes ending in a zero.
        private static string Text(object v)
        {
            var b = v as byte[];
            return (b != null ? Encoding.Unicode.GetString(b) : (v as string) ?? "").TrimEnd('\0');
        }

        private static readonly Regex Charset = new Regex("charset\\s*=\\s*[\"']?([\\w-]+)", RegexOptions.IgnoreCase);
        private static readonly Regex RelativeSrc = new Regex("(src\\s*=\\s*[\"'])([^\"':]+)([\"'])", RegexOptions.IgnoreCase);

        // The inner HTML of the signature's body, with its style blocks in style; "" when the
        // file is missing.
        public static string Html(string name, out string style)
        {
            style = "";
            string path = Path.Combine(Folder, name + ".htm");
            if (!File.Exists(path)) return "";
            byte[] raw = File.ReadAllBytes(path);
            var m = Charset.Match(Encoding.ASCII.GetString(raw));
            Encoding enc = Encoding.UTF8;
            try { if (m.Success) enc = Encoding.GetEncoding(m.Groups[1].Value); } catch (ArgumentException) { }
            string html = enc.GetString(raw);

            var sb = new StringBuilder();
            foreach (Match s in Regex.Matches(html, "<style[^>]*>(.*?)</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                sb.Append(s.Groups[1].Value);
            style = sb.ToString();

            var body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (body.Success) html = body.Groups[1].Value;
            // Pictures sit beside the file (e.g. "Name_files/image001.png"); absolute file:///
            // addresses let the Engine embed them.
            return RelativeSrc.Replace(html, x => x.Groups[1].Value
                + new Uri(Path.Combine(Folder, Uri.UnescapeDataString(x.Groups[2].Value))).AbsoluteUri + x.Groups[3].Value);
        }
    }
}

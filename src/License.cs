/*
 * Checks, stores and shows the product's license. A pasted key is cleaned and split into a payload
 * and a signature, and the signature is checked with ECDSA over SHA-256 against the embedded
 * public key. Only then do the payload's pipe-separated fields fill a LicenseInfo. Current reads
 * the saved key from license.txt once and caches the result; Save and Remove change the file and
 * that cache together, so IsLicensed reflects them without a reload. LicenseForm drives activation
 * and removal through these methods and redraws its status from Current after each.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Valrito.AutoReply
{
    // A license key looks like "AR1.<payload>.<signature>" and is verified locally against the public key below.

    internal class LicenseInfo
    {
        /// <summary>
        /// Key holds the whitespace-free text from "AR1." onward; Save writes it to disk and
        /// Current parses it back through TryParse.
        /// </summary>
        public string Id = "", Name = "", Key = "";
        /// <summary>
        /// Kept at 2 when the payload's computer count does not parse; see TryParse.
        /// </summary>
        public int Computers = 2;
        /// <summary>
        /// Stays DateTime.MinValue when the date field does not parse, and ShowStatus then leaves
        /// the issue date out.
        /// </summary>
        public DateTime Issued;
    }

    internal static class License
    {
        /// <summary>
        /// Public key in the CNG ECC public blob format, base64 encoded, with both string pieces
        /// joined into one constant.
        /// </summary>
        private const string PublicBlob =
            "RUNTMSAAAABBWTtuTWuxd26yKMIMGBSE+IEJ6msQGff26aMMfekEiTO9Rve34CrFUCPGeqNyW" + "CwL8uGjf8D/9C1u2L946rdG";

        // Where buyers come to get a licence.
        public const string BuyUrl = "https://vendor.example/auto-reply/#buy";

        private static LicenseInfo _cur;
        /// <summary>
        /// Kept apart from _cur so that a missing or invalid file, which leaves _cur null, is not
        /// read again on every check.
        /// </summary>
        private static bool _loaded;

        private static string FilePath { get { return Path.Combine(Settings.Dir, "license.txt"); } }

        public static LicenseInfo Current
        {
            get
            {
                if (!_loaded)
                {
                    // Set before the read so a failing or throwing load is not retried; besides
                    // this getter, only Save and Remove change the cache.
                    _loaded = true;
                    try
                    {
                        if (File.Exists(FilePath))
                        {
                            LicenseInfo li;
                            if (TryParse(File.ReadAllText(FilePath), out li)) _cur = li;
                        }
                    }
                    catch (Exception ex) { Log.Error("license load", ex); }
                }
                return _cur;
            }
        }
        public static bool IsLicensed { get { return Current != null; } }

        /// <summary>
        /// Turns base64url text into bytes by swapping the URL-safe characters back and restoring
        /// the padding. A length of 1 mod 4 gets no padding, so FromBase64String throws and
        /// TryParse returns false.
        /// </summary>
        private static byte[] B64u(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        // Accepts the key anywhere inside the pasted text (whitespace is ignored).
        public static bool TryParse(string text, out LicenseInfo info)
        {
            info = null;
            try
            {
                var sb = new StringBuilder();
                // Whitespace is removed first so a key wrapped across lines in an email still
                // joins into one token.
                foreach (char c in (text ?? "")) if (!char.IsWhiteSpace(c)) sb.Append(c);
                string s = sb.ToString();
                int start = s.IndexOf("AR1.", StringComparison.Ordinal);
                if (start < 0) return false;
                s = s.Substring(start);                          // drop anything typed before "AR1."
                var parts = s.Split(new[] { '.' });
                // Exactly three dot-separated parts are required, so any trailing text that
                // contains a dot makes the parse fail. For example "Key: AR1.xx.yy" becomes
                // "Key:AR1.xx.yy", is cut to "AR1.xx.yy" and splits into three parts.
                if (parts.Length != 3) return false;
                byte[] payload = B64u(parts[1]);
                byte[] sig = B64u(parts[2]);

                // The signature must cover the raw payload bytes, and the fields are read only
                // after it checks out; an import or decoding failure falls into the catch and
                // returns false.
                using (CngKey key = CngKey.Import(Convert.FromBase64String(PublicBlob), CngKeyBlobFormat.EccPublicBlob))
                using (var ec = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                { if (!ec.VerifyData(payload, sig)) return false; }

                string[] f = Encoding.UTF8.GetString(payload).Split('|');
                // Payload fields are AR1, id, computer count, issue date as yyyyMMdd and name; at
                // least five are needed and any extra ones are ignored.
                if (f.Length < 5 || f[0] != "AR1") return false;
                var li = new LicenseInfo { Id = f[1], Name = f[4], Key = s };
                // TryParse writes 0 on failure, so the count is taken only when it parses and
                // the default of 2 stays otherwise.
                int computers;
                if (int.TryParse(f[2], out computers)) li.Computers = computers;
                DateTime.TryParseExact(f[3], "yyyyMMdd", null,
                    System.Globalization.DateTimeStyles.None, out li.Issued);
                info = li;
                return true;
            }
            catch { return false; }
        }

        public static void Save(LicenseInfo li)
        {
            // The file is written before the cache changes, so if the write throws, the current
            // license stays as it was.
            File.WriteAllText(FilePath, li.Key);
            _cur = li; _loaded = true;
            Log.Info("License activated (" + li.Id + ")");
        }

        public static void Remove()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            // _loaded is set so that a file which could not be deleted is not read back into the
            // cache later.
            _cur = null; _loaded = true;
            Log.Info("License removed");
        }

        public static void OpenBuyPage()
        {
            try { Process.Start(BuyUrl); } catch { }
        }

        // Returns true if the add-in is licensed (shows the license window first if not).
        public static bool Ensure(IWin32Window owner)
        {
            if (IsLicensed) return true;
            // The dialog activates keys through Save, so IsLicensed after it closes tells whether
            // the user entered a valid key.
            using (var f = new LicenseForm(true)) f.ShowDialog(owner);
            return IsLicensed;
        }

        public static string Footer()
        {
            return "";
        }
    }

    /// <summary>
    /// Dialog for entering, viewing and removing a license. With needed set, the header asks for a
    /// key, and a successful activation closes the dialog with OK; otherwise the dialog stays open
    /// after activation.
    /// </summary>
    internal class LicenseForm : Form
    {
        private readonly TextBox _key;
        private readonly Label _status;
        private Button _remove;

        public LicenseForm(bool needed)
        {
            Text = "Harbor Auto Reply for Outlook - License";
            Font = Ui.Font;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(640, 330);

            var head = new Label
            {
                Left = 16,
                Top = 14,
                Width = 608,
                Height = 46,
                Text = needed ? "Enter your license key to turn on automatic replies. You can set up your rules "
                + "and messages before you buy."
                    : "Your license for Harbor Auto Reply for Outlook.",
            };
            _status = new Label { Left = 16, Top = 64, Width = 608, Height = 50, Font = new Font(Ui.Font, FontStyle.Bold) };

            var keyLabel = new Label { Left = 16, Top = 118, Width = 608, Height = 22, Text = "License key (paste the whole key from your email):" };
            _key = new TextBox { Left = 16, Top = 142, Width = 608, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical };

            var ok = new Button { Text = "Activate", Left = 16, Top = 246, Width = 130, Height = 34 };
            var buy = new Button { Text = "Buy a license...", Left = 156, Top = 246, Width = 200, Height = 34 };
            _remove = new Button { Text = "Remove license", Left = 366, Top = 246, Width = 140, Height = 34 };
            var close = new Button { Text = "Close", Left = 534, Top = 290, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) =>
            {
                LicenseInfo li;
                if (!License.TryParse(_key.Text, out li))
                {
                    MessageBox.Show(this, "That key is not valid. Please copy the whole key from your license "
                        + "email (it starts with AR1.) and paste it here.",
                        "Harbor Auto Reply for Outlook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Save can throw on the file write; the message then shows the reason, and the
                // pasted key stays in the box so the user can try again.
                try { License.Save(li); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Could not save the license: " + ex.Message, "Harbor Auto Reply for Outlook");
                    return;
                }
                ShowStatus();
                _key.Text = "";
                MessageBox.Show(this, "Thank you! Harbor Auto Reply for Outlook is licensed to " + li.Name + ".",
                    "Harbor Auto Reply for Outlook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (needed) { DialogResult = DialogResult.OK; Close(); }
            };
            buy.Click += (s, e) => License.OpenBuyPage();
            _remove.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "Remove the license from this computer? (Use this when moving it to "
                    + "another PC.) Automatic replies stop until a key is entered again.",
                    "Harbor Auto Reply for Outlook", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                License.Remove();
                var st = Settings.Current;
                // Removing the license also switches off automatic replies, saving the settings
                // only when they were on.
                if (st.Enabled) { st.Enabled = false; Settings.Save(); }
                ShowStatus();
            };
            _remove.Visible = License.IsLicensed;

            Controls.AddRange(new Control[] { head, _status, keyLabel, _key, ok, buy, _remove, close });
            CancelButton = close;
            AcceptButton = ok;
            ShowStatus();
        }

        /// <summary>
        /// Redraws the status line from License.Current. It uses orange text when there is no
        /// license, and green text with the name, id, computer count and, if it parsed, the issue
        /// date when there is one. The remove button shows only while licensed.
        /// </summary>
        private void ShowStatus()
        {
            var li = License.Current;
            if (li == null)
            {
                _status.ForeColor = Color.FromArgb(160, 60, 0);
                _status.Text = "Not licensed yet: automatic replies cannot be turned on.";
            }
            else
            {
                _status.ForeColor = Color.FromArgb(0, 110, 40);
                _status.Text = "Licensed to " + li.Name + "  (license " + li.Id + ", up to " + li.Computers + " computers"
                    + (li.Issued > DateTime.MinValue ? ", issued " + li.Issued.ToString("MMMM d, yyyy") : "") + ")";
            }
            if (_remove != null) _remove.Visible = (li != null);
        }
    }
}

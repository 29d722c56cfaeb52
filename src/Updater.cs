/*
 * Keeps the add-in's DLL up to date. A background check downloads a JSON manifest, checks its
 * fields and RSA signature, downloads the DLL it names into a staging folder, and checks that
 * file's size and SHA-256. The staged version goes into version.txt, and LoadStaged reads it back
 * into ReadyVersion on a later start. ApplyOnExit writes and launches a PowerShell script that
 * waits for the current process to exit, then copies the staged DLL over the loaded assembly.
 * ReadyVersion and ReadyNotes are static and shared by the check thread and its callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Valrito.AutoReply
{
    // Fetches the public manifest, checks it, downloads the DLL and installs it
    // when Outlook closes.
    internal static class Updater
    {
        public const string ManifestUrl = "http://203.0.113.10/autoreply/update.json";
        public const string Current = Product.Version;
        /// <summary>
        /// Null while no newer build is staged. It is set by LoadStaged or a successful check, and
        /// ApplyOnExit and CheckNow read it.
        /// </summary>
        public static string ReadyVersion;
        public static string ReadyNotes = "";
        public static string LastError = "";
        /// <summary>
        /// This is 1 while a check thread runs and 0 otherwise, and it changes only through
        /// Interlocked, so two callers cannot both start a check.
        /// </summary>
        private static int _busy;
        /// <summary>
        /// Set once the install script has been launched, so a second exit call does not write and
        /// start it again.
        /// </summary>
        private static bool _applyStarted;

        // The public half of the signing key, as .NET's own RSA XML.
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>8DMctj0KBhlZ/Wr+5//j2iTUId+POL0pMwYmpawcbAovEeFDdqAMQ/cEgqkZ/83B15dHOhxXRY6waFSKAQ/6tTOhvZ0eg4" +
            "OQAV1kh2qrhpjE+rs2fIMyKcF1OFMphmJUv1cQFWHzMfxKR5qjHcfrXAfaHgBuYfLzSHOfzYZRYsoUR8w2oycAY/Vs1MnxawaFM6g0kU0ha/OAG517+6VBvPuG" +
            "zunhUI6276piIO1nTXBEbj0Gsd2ittWqayNXIlXTFOqQt9+qCXFiR4y5ucJ7EXH+W4yMpCcG+5MnFj1xeeAPK4FyDwL28N6rHfxaBi2GNi/OPQR97Kt2fkGphkA" +
            "9IuB5L4z7q3wZcSjC8dv9iLkVBTHP5FuFrE+ZVa3eUTDR+qxiS9YlV9c5Y2vPcJKTlfRlnDJOIIE6iyp3TniVwQyP1YkzO/gnWLqiniqk0LXJfnx5AnK9/W4wPV" +
            "ol4IMVe1I26Rq9GRGjSsaGB01+ma+oorlvehsUFfgaN9uZ2ZaJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // Downloads must come from the folder that holds the manifest.
        private static string AllowedPrefix
        {
            // Keeps everything up to and including the last slash, so a manifest URL ending in
            // /autoreply/update.json only allows DLL URLs under that /autoreply/ folder.
            get { string u = Settings.Current.UpdateUrl; return u.Substring(0, u.LastIndexOf('/') + 1); }
        }

        private static string InstallDir
        {
            get { return Path.GetDirectoryName(typeof(Updater).Assembly.Location); }
        }

        private static string StageDir
        {
            get
            {
                // The folder is created on each access, so callers can write into it without
                // checking that it exists first.
                string d = Path.Combine(Settings.Dir, "update");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        private static string StagedDll
        {
            get { return Path.Combine(StageDir, "Valrito.AutoReply.dll"); }
        }

        private static string StagedInfo
        {
            get { return Path.Combine(StageDir, "version.txt"); }
        }

        // ---------- version arithmetic ----------

        public static int Compare(string a, string b)
        {
            string[] x = (a ?? "0").Split('.');
            string[] y = (b ?? "0").Split('.');
            for (var i = 0; i < 4; i++)
            {
                int p = 0, q = 0;
                if (i < x.Length) int.TryParse(x[i], out p);
                if (i < y.Length) int.TryParse(y[i], out q);
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        public static bool Verify(UpdateManifest m)
        {
            // The cheap field checks come first, so a malformed manifest is rejected before any
            // crypto work, and a missing signature fails outright.
            if (m == null || m.app != "autoreply" || string.IsNullOrEmpty(m.sig)) return false;
            if (!m.url.StartsWith(AllowedPrefix, StringComparison.Ordinal)) return false;
            // Size must be between 1 byte and 50 MiB, and the hash must be 64 characters long,
            // which is the hex length of a SHA-256 digest.
            if (m.size <= 0 || m.size > 50 * 1024 * 1024 || (m.sha256 ?? "").Length != 64) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the Windows key container store.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);
                    // The signature is checked over the UTF-8 bytes of SignedText with SHA-256. A
                    // bad Base64 signature or a key error throws, and the catch turns that into
                    // false.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(m.SignedText()),
                                          CryptoConfig.MapNameToOID("SHA256"),
                                          Convert.FromBase64String(m.sig));
                }
            }
            catch { return false; }
        }

        // ---------- staging ----------

        // An update that was downloaded last time may still be waiting to be
        // installed.
        public static void LoadStaged()
        {
            try
            {
                // Both files are needed, because CheckNow writes version.txt only after the DLL is
                // in place.
                if (File.Exists(StagedDll) && File.Exists(StagedInfo))
                {
                    var info = File.ReadAllLines(StagedInfo);
                    // A staged build that is not newer than the running one, for example one that
                    // has already been installed, falls through to the cleanup.
                    if (info.Length > 0 && Compare(info[0], Product.Version) > 0)
                    {
                        ReadyVersion = info[0];
                        ReadyNotes = info.Length > 1 ? info[1] : "";
                        return;
                    }
                }
                // Nothing newer staged: clear any half-finished files.
                if (Directory.Exists(StageDir))
                {
                    // File.Delete does not throw when the file is missing, so this also works when
                    // only one of the pair exists.
                    File.Delete(StagedDll);
                    File.Delete(StagedInfo);
                }
            }
            catch { }
        }

        // ---------- network ----------

        private static WebClient Client()
        {
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "914AutoReply/" + Product.Version;
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return c;
        }

        // Runs off the Outlook thread and reports back. Returns immediately.
        public static bool CheckAsync(Action<string> done)
        {
            // Exchange returns the old value, so only the caller that turns 0 into 1 goes on. Any
            // other caller gets false and its callback never runs.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return false;
            var worker = new Thread(() =>
            {
                string result;
                try { result = CheckNow(); }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    result = "Could not check for updates: " + ex.Message;
                    Log.Error("update check", ex);
                }
                finally { Interlocked.Exchange(ref _busy, 0); }
                // The check time is saved whether the check succeeded or failed, after _busy has
                // been cleared.
                try { Settings.Current.LastUpdateCheck = DateTime.Now; Settings.Save(); } catch { }
                // The callback gets "UPTODATE", "READY" or an error sentence, and it runs on the
                // worker thread, not the Outlook thread. Its exceptions are swallowed so they
                // cannot escape the thread.
                if (done != null) { try { done(result); } catch { } }
            });
            // A background thread, so a download in progress does not keep the process alive at
            // exit.
            worker.IsBackground = true;
            worker.Start();
            return true;
        }

        private static string CheckNow()
        {
            // Allow TLS 1.2 in addition to whatever is already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            UpdateManifest m;
            using (var http = Client())
            {
                // The '?t=' keeps any proxy in between from handing back an old
                // copy of this small file.
                byte[] raw = http.DownloadData(Settings.Current.UpdateUrl + "?t=" + DateTime.UtcNow.Ticks);
                using (var ms = new MemoryStream(raw))
                    m = (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(ms);
            }

            if (!Verify(m)) throw new Exception("the update information failed its security check, so it was ignored");
            // Verify runs before any version test, so an unsigned manifest raises an error even
            // when it claims an older version.
            if (Compare(m.version, Product.Version) <= 0) return "UPTODATE";
            // If an equal or newer build is already staged, nothing is downloaded again.
            if (ReadyVersion != null && Compare(ReadyVersion, m.version) >= 0) return "READY";

            // Downloading to a side file keeps an already staged DLL intact if the transfer fails
            // or the hash check rejects the new file.
            string tmp = StagedDll + ".download";
            using (var http = Client()) http.DownloadFile(m.url, tmp);

            var fi = new FileInfo(tmp);
            string sha;
            using (var sha256 = SHA256.Create())
            using (var fs = File.OpenRead(tmp)) sha = UpdateManifest.Hex(sha256.ComputeHash(fs));
            // Hex produces lowercase, so the manifest's hash is lowercased before comparing, and
            // the size is checked against the real file length.
            if (fi.Length != m.size || sha != m.sha256.ToLowerInvariant())
            {
                File.Delete(tmp);
                throw new Exception("the downloaded update did not match its signature, so it was deleted");
            }

            // File.Move fails if the target already exists, so the old staged DLL is removed
            // first.
            if (File.Exists(StagedDll)) File.Delete(StagedDll);
            File.Move(tmp, StagedDll);
            // Line breaks in the notes become spaces, because LoadStaged reads line one as the
            // version and line two as the notes.
            File.WriteAllLines(StagedInfo, new[] { m.version, (m.notes ?? "").Replace("\r", " ").Replace("\n", " ") });
            ReadyVersion = m.version;
            ReadyNotes = m.notes ?? "";
            Log.Info("Update " + m.version + " downloaded; it installs when Outlook closes");
            return "READY";
        }

        // ---------- install on exit ----------

        // Windows will not let a DLL be overwritten while Outlook has it loaded,
        // so a detached script waits for Outlook to close and puts the new
        // version in place. One backup is kept, in case a build ever needs
        // backing out by hand.
        public static void ApplyOnExit(bool restart)
        {
            if (_applyStarted || ReadyVersion == null || !File.Exists(StagedDll)) return;
            _applyStarted = true;

            // The copy target is the loaded assembly's own path, so the update replaces exactly
            // the file the host loaded.
            string dest = typeof(Updater).Assembly.Location;
            string exe = "";
            // If the host's executable path cannot be read, exe stays empty and the script's
            // restart step does nothing.
            try { exe = Process.GetCurrentProcess().MainModule.FileName; } catch { }

            string script = Path.Combine(StageDir, "apply.ps1");
            // PowerShell also ends a single-quoted string at typographic quotes, so those are doubled too.
            Func<string, string> lit = s => "'" + Regex.Replace(s ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
            var sb = new StringBuilder();
            sb.AppendLine("$src = " + lit(StagedDll) + "; $dst = " + lit(dest) + "; $info = " + lit(StagedInfo) + "; $exe = " + lit(exe));
            sb.AppendLine("$log = " + lit(Log.ActivityPath));
            // The script waits on this process ID for up to 900 seconds. If the process is still
            // running after that, it exits and leaves the staged files for the next start.
            sb.AppendLine("$pidWait = " + Process.GetCurrentProcess().Id);
            sb.AppendLine("try { Wait-Process -Id $pidWait -Timeout 900 -ErrorAction Stop } catch { }");
            sb.AppendLine("if (Get-Process -Id $pidWait -ErrorAction SilentlyContinue) { exit 1 }");
            sb.AppendLine("$ok = $false");
            // Makes up to 30 attempts, one second apart. Each attempt backs up the current DLL to
            // .bak, overwriting the last backup, and then copies the staged DLL over it.
            sb.AppendLine("for ($i = 0; $i -lt 30 -and -not $ok; $i++) { try { Copy-Item $dst ($dst + '.bak') -Force; Copy-Item $src $dst -Force -ErrorAction Stop; $ok = $true } catch { Start-Sleep 1 } }");
            sb.AppendLine("$t = (Get-Date).ToString('yyyy-MM-dd HH:mm:ss')");
            // Staged files are removed only after a successful copy, so a failed copy leaves them
            // for LoadStaged to offer again.
            sb.AppendLine("if ($ok) { Remove-Item $src, $info -Force -ErrorAction SilentlyContinue; Add-Content $log ($t + \"`tINFO`t`t`t`tUpdate installed\") }");
            sb.AppendLine("else { Add-Content $log ($t + \"`tINFO`t`t`t`tUpdate could not be installed (file busy); will retry next time\") }");
            // The restart waits two seconds and runs only when the host path was found.
            if (restart) sb.AppendLine("if ($exe) { Start-Sleep 2; Start-Process $exe }");

            // Written with a byte order mark so that Windows PowerShell reads non-ASCII paths as
            // UTF-8 rather than in the ANSI code page.
            File.WriteAllText(script, sb.ToString(), new UTF8Encoding(true));
            // Bypass lets the script run whatever the machine's execution policy is. The script is
            // started hidden and is never waited on.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            Process.Start(psi);
        }
    }

    // The manifest the update server publishes, as JSON.
    public class UpdateManifest
    {
        /// <summary>
        /// The field names match the JSON keys, because DataContractJsonSerializer maps public
        /// fields by name on a type without a data contract attribute.
        /// </summary>
        public string app, version, url, sha256, notes, sig;
        public long size;

        // The text the signature covers: every field but sig, in this order.
        public string SignedText()
        {
            // The fields are joined with newlines, null notes become empty, and size is written in
            // decimal, so the signer must build exactly the same text.
            return string.Join("\n", new[] { app, version, url, size.ToString(), sha256, notes ?? "" });
        }

        public static string Hex(byte[] b)
        {
            // Writes two lowercase hex digits per byte, so 0x0A gives 0a, and a 32-byte SHA-256
            // digest gives the 64 characters that Verify requires.
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}

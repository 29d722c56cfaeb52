/*
 * Exercises the update checker against a local HTTP listener and a staged update folder. Check
 * starts the asynchronous check and blocks until its callback hands back the message, so each test
 * reads the outcome in line. The first test serves a manifest whose hash and size match the bytes
 * but whose sig does not, then checks again once the listener is gone. The second leaves a build
 * and version.txt in the update folder and expects the ribbon to offer them after start-up.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Valrito.AutoReply.Tests
{
    public class UpdaterTests : TestEnv
    {
        public UpdaterTests() : base(start: false) { }

        static string Check()
        {
            string msg = null;
            var done = new ManualResetEvent(false);
            // CheckAsync must report that a check started; the event holds this thread until the
            // callback stores the message, for at most 20 seconds.
            Assert.True(Updater.CheckAsync(m => { msg = m; done.Set(); }));
            Assert.True(done.WaitOne(20000));
            return msg;
        }

        static string Staged { get { return Path.Combine(Settings.Dir, "update", "Valrito.AutoReply.dll"); } }

        [Fact]
        public void Check_refuses_a_manifest_not_signed_by_the_vendor_and_reports_a_silent_server()
        {
            // Port 0 asks the system for a free port, released at once so HttpListener can take
            // it.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            string folder = "http://127.0.0.1:" + port + "/autoreply/";
            byte[] dll = Encoding.ASCII.GetBytes("new build");
            // Size and sha256 match the served bytes, so only sig can fail the security check.
            string manifest = "{\"app\":\"autoreply\",\"version\":\"9.0.0\",\"url\":\"" + folder + "Valrito.AutoReply.dll\",\"size\":" + dll.Length
                + ",\"sha256\":\"" + UpdateManifest.Hex(System.Security.Cryptography.SHA256.Create().ComputeHash(dll)) + "\",\"notes\":\"Faster\",\"sig\":\"AAAA\"}";
            using (var http = new HttpListener())
            {
                http.Prefixes.Add(folder);
                http.Start();
                // Answers a single request; once the listener is disposed nothing answers on that
                // port.
                http.BeginGetContext(ar => {
                    var ctx = http.EndGetContext(ar);
                    byte[] b = Encoding.UTF8.GetBytes(manifest);
                    ctx.Response.OutputStream.Write(b, 0, b.Length); ctx.Response.Close();
                }, null);
                S.UpdateUrl = folder + "update.json";
                Assert.Equal("Could not check for updates: the update information failed its security check, so it was ignored", Check());
            }
            // Nothing was downloaded or marked ready.
            Assert.False(File.Exists(Staged));
            Assert.Null(Updater.ReadyVersion);

            S.UpdateUrl = folder + "update.json";   // the server is gone
            Assert.StartsWith("Could not check for updates: ", Check());
            // A failed check still records when it ran.
            Assert.True(S.LastUpdateCheck > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void Update_left_staged_shows_Update_Ready_with_its_version()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Staged));
            File.WriteAllText(Staged, "new build");
            // Version on the first line, notes on the second, as ReadyNotes shows later.
            File.WriteAllLines(Path.Combine(Settings.Dir, "update", "version.txt"), new[] { "9.1.0", "Faster" });
            try
            {
                // Found at start-up, and shown as soon as the ribbon is redrawn.
                var c = new Connect();
                string label = null, tip = null;
                // Label and tip are read inside Invalidate, when the ribbon would redraw.
                var ribbon = new StartTests.Ribbon { OnInvalidate = () => { label = c.GetUpdateLabel(null); tip = c.GetUpdateTip(null); } };
                Array custom = new object[0];
                c.OnConnection(App, ext_ConnectMode.ext_cm_Startup, null, ref custom);
                c.OnRibbonLoad(ribbon);
                c.OnStartupComplete(ref custom);
                Assert.True(Pump(() => label == "Update Ready", 8000));
                Assert.StartsWith("Version 9.1.0 is downloaded.", tip);
                Assert.Equal("Faster", Updater.ReadyNotes);
                c.OnBeginShutdown(ref custom);
            }
            finally { File.Delete(Staged); Updater.ReadyVersion = null; Updater.LoadStaged(); }
        }
    }
}

/*
 * Acts as the entry point Outlook loads and the host of the add-in's ribbon tab. Outlook's
 * application object is stored at connection, and on startup completion or on the first Explorer
 * ribbon request a one-shot four-second timer creates and starts the Engine, then begins periodic
 * update checks. Ribbon callbacks read Settings, License, Updater and Log to build labels and open
 * modal forms; confirmed forms rehook the Engine and invalidate the ribbon. App and Engine are
 * static shared state. OnBeginShutdown and OnDisconnection both run Shutdown, which nulls each
 * field it releases so a second run finds nothing left to stop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Timer = System.Windows.Forms.Timer;

/*
 * The add-in class Outlook loads: the OnConnection / OnStartupComplete /
 * OnBeginShutdown handshake, the ribbon callbacks, and the registration
 * attributes up top. Those calls hand off into the rest of the add-in:
 * starting the Engine, showing the dialogs, reacting to clicks, and
 * unwinding on shutdown.
 */
namespace Valrito.AutoReply {
    /// <summary>
    /// The ProgId and Guid are the identities COM registration uses to locate this class, so
    /// changing either detaches it from an existing registration.
    /// </summary>
    [ComVisible(true)]
    [ProgId("Valrito.AutoReply")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("6E1B7C3A-9D4F-4B8E-A2C1-914A0E5F7D21")]
    public class Connect : IDTExtensibility2, IRibbonExtensibility {
        /// <summary>
        /// Both are null until startup and again after shutdown, which is why callbacks test Engine
        /// before using it.
        /// </summary>
        static internal Outlook.Application App;
        static internal Engine Engine;
        /// <summary>
        /// Set only in OnRibbonLoad; until then Refresh does nothing.
        /// </summary>
        IRibbonUI _ribbon;

        // Called when the add-in is loaded. It only saves a reference to Outlook; it does NOT start reading mail yet.
        public void OnConnection(object application, ext_ConnectMode mode, object addIn, ref Array custom) {
            // If the cast fails App stays null, and GetCustomUI then never schedules the start.
            try { App = (Outlook.Application)application; }
            catch (Exception ex) { Log.Error("OnConnection", ex); }
        }

        Timer _startTimer;
        void ScheduleStart() {
            // Reached from both OnStartupComplete and GetCustomUI; whichever comes first arms the
            // timer and the other returns here.
            if (_startTimer != null || Engine != null) return;
            _startTimer = new Timer { Interval = 4000 }; // let Outlook finish loading first
            _startTimer.Tick += (s, e) => {
                // The timer is stopped and cleared before starting, so the tick runs once; if the
                // Engine constructor throws, Engine stays null and a later ScheduleStart can try
                // again.
                _startTimer.Stop(); _startTimer.Dispose(); _startTimer = null;
                try {
                    Engine = new Engine(App);
                    Engine.Start();
                    // Exactly one place subscribes Changed: here if the ribbon loaded first,
                    // otherwise OnRibbonLoad once the Engine exists.
                    if (_ribbon != null) Engine.Changed += () => Refresh();
                    Refresh();
                }
                catch (Exception ex) { Log.Error("Start", ex); }
                // Outside the try, so update checks begin even when the Engine failed to start.
                StartUpdateChecks(); // after the engine is up, so the check never slows startup
            };
            _startTimer.Start();
        }

        // Updates: pick up an update staged for install-on-close, and check the server now and then.
        Timer _updTimer;
        void StartUpdateChecks() {
            try {
                Updater.LoadStaged();
                Refresh();   // the Updates button shows an update staged earlier
                _updTimer = new Timer { Interval = 60000 }; // first check a minute after Outlook is up
                _updTimer.Tick += (s, e) => {
                    // After the first tick the timer fires every six hours, and the 20-hour test
                    // below skips most ticks: a last check 19 hours ago is skipped, one 20 hours
                    // or more ago goes ahead.
                    _updTimer.Interval = 6 * 3600 * 1000;   // then every six hours
                    if (DateTime.Now - Settings.Current.LastUpdateCheck < TimeSpan.FromHours(20)) return;
                    // The completion only invalidates the ribbon, letting the Updates button
                    // switch to its ready label.
                    Updater.CheckAsync(msg => Refresh());
                };
                _updTimer.Start();
            }
            catch (Exception ex) { Log.Error("update timer", ex); }
        }

        // Ribbon button: "Check for Updates" normally; "Update Ready" once a downloaded update is waiting.
        public string GetUpdateLabel(IRibbonControl c) {
            // A non-null ReadyVersion is the single test for a waiting update, shared by the
            // label, the tip and the click handler.
            return Updater.ReadyVersion != null ? "Update Ready" : "Check for Updates";
        }
        public string GetUpdateTip(IRibbonControl c) {
            return Updater.ReadyVersion != null
                ? "Version " + Updater.ReadyVersion + " is downloaded. It installs when Outlook closes, or click to restart Outlook now."
                : "You have version " + Updater.Current + ". Click to check for a newer version.";
        }
        public void OnUpdate(IRibbonControl c) {
            if (Updater.ReadyVersion != null) { OfferRestart(); return; }
            // Captured on the ribbon click so the completion, which may arrive elsewhere, can post
            // its message boxes back; with no context the callback runs inline.
            var ui = SynchronizationContext.Current;
            bool started = Updater.CheckAsync(msg => {
                SendOrPostCallback show = _ => {
                    Refresh();
                    // "READY" and "UPTODATE" are the two recognised results; any other text is
                    // shown as a warning.
                    if (msg == "READY") OfferRestart();
                    else if (msg == "UPTODATE") MessageBox.Show("You have the latest version (" + Updater.Current + ").", "914 Auto Reply for Outlook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else MessageBox.Show(msg, "914 Auto Reply for Outlook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                };
                if (ui != null) ui.Post(show, null); else show(null);
            });
            // A false return is reported as a check already in progress.
            if (!started) MessageBox.Show("Already checking for updates - one moment.", "914 Auto Reply for Outlook");
        }

        // Restart Outlook now so the downloaded update installs on the way back up.
        void OfferRestart() {
            string NL = Environment.NewLine;
            // The release notes section is added only when notes are non-empty.
            string notes = Updater.ReadyNotes.Length > 0 ? NL + NL + "What's new: " + Updater.ReadyNotes : "";
            var r = MessageBox.Show("Version " + Updater.ReadyVersion + " is ready to install." + notes + NL + NL
                + "Restart Outlook now to finish? (Choose No to install it automatically the next time you close Outlook.)",
                "914 Auto Reply for Outlook", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            // Any answer but Yes leaves the update staged, and Shutdown's ApplyOnExit(false)
            // installs it when Outlook closes.
            if (r != DialogResult.Yes) return;
            try {
                // Called before Quit, because quitting starts the shutdown sequence.
                Updater.ApplyOnExit(true);
                Log.Info("Restarting Outlook to install update " + Updater.ReadyVersion);
                App.Quit(); // Outlook shuts down; the update is applied as part of the shutdown
            }
            catch (Exception ex) {
                Log.Error("restart for update", ex);
                // The update stays staged, so closing Outlook still reaches ApplyOnExit in
                // Shutdown.
                MessageBox.Show("Please close Outlook yourself; the update installs as soon as it closes.", "914 Auto Reply for Outlook");
            }
        }

        void Shutdown() {
            // Each step has its own try so one failure cannot skip the steps after it.
            try { if (_updTimer != null) { _updTimer.Stop(); _updTimer.Dispose(); _updTimer = null; } } catch { }
            // apply a staged update (always, even if a later step throws) so it installs on close
            try { Updater.ApplyOnExit(false); } catch (Exception ex) { Log.Error("update apply", ex); }
            try { if (_startTimer != null) { _startTimer.Stop(); _startTimer.Dispose(); _startTimer = null; } } catch { }
            try { if (Engine != null) Engine.Stop(); } catch (Exception ex) { Log.Error("Stop", ex); }
            // Cleared even if Stop threw, so a repeated Shutdown skips Stop.
            Engine = null;
        }
        public void OnDisconnection(ext_DisconnectMode mode, ref Array custom) {
            Shutdown();
            // Dropping App and forcing collection and finalization lets released COM wrappers be
            // finalized before Outlook unloads the add-in.
            App = null; System.GC.Collect(); System.GC.WaitForPendingFinalizers();
        }
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { try { ScheduleStart(); } catch (Exception ex) { Log.Error("OnStartupComplete", ex); } }
        public void OnBeginShutdown(ref Array custom) { Shutdown(); }

        // Ribbon UI (one tab in Outlook Classic)
        public string GetCustomUI(string ribbonId) {
            // Only the main Explorer window gets the tab; other ribbon ids receive null, meaning
            // no custom UI.
            if (ribbonId != "Microsoft.Outlook.Explorer") return null;
            // A second start path, since the ribbon can be requested before OnStartupComplete.
            if (App != null) ScheduleStart();
            // Every callback name in this XML must match a public method of this class by name;
            // renaming one leaves its control without a handler. onLoad delivers the IRibbonUI to
            // OnRibbonLoad.
            return @"<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnRibbonLoad'>
  <ribbon><tabs>
    <tab id='tab914AutoReply' label='Auto Reply'>
      <group id='grpMain' label='Auto Reply'>
        <toggleButton id='btnOnOff' size='large' getLabel='GetOnOffLabel' getPressed='GetOnOffPressed' onAction='OnOnOff' imageMso='AutoReply' screentip='Turn automatic replies on or off'/>
        <button id='btnQuick' size='large' label='Quick Out of Office' imageMso='CalendarMiniMonth' onAction='OnQuick' screentip='Away? Set your dates and message in one step'/>
        <button id='btnSettings' size='large' label='Rules' imageMso='RulesManager' onAction='OnSettings' screentip='All your automatic-reply rules: messages, schedules, who gets replies, forwarding'/>
        <button id='btnLog' size='large' label='Activity Log' imageMso='ViewsEditView' onAction='OnLog' screentip='See who was sent a reply and when'/>
      </group>
      <group id='grpStatus' label='Status'>
        <labelControl id='lblStatus' getLabel='GetStatusLabel'/>
        <labelControl id='lblCount' getLabel='GetCountLabel'/>
      </group>
      <group id='grpHelp' label='Help'>
        <button id='btnUpdate' size='large' getLabel='GetUpdateLabel' getScreentip='GetUpdateTip' imageMso='Refresh' onAction='OnUpdate'/>
        <button id='btnLicense' getLabel='GetLicenseLabel' imageMso='AdpPrimaryKey' onAction='OnLicense'/>
        <button id='btnAbout' label='About' imageMso='Info' onAction='OnAbout'/>
      </group>
    </tab>
  </tabs></ribbon>
</customUI>";
        }
        public void OnRibbonLoad(IRibbonUI ribbon) {
            _ribbon = ribbon;
            if (Engine != null) Engine.Changed += () => Refresh();
        }
        /// <summary>
        /// Invalidate makes Office call every get callback again; failures are ignored so a refresh
        /// never breaks a handler.
        /// </summary>
        void Refresh() { try { if (_ribbon != null) _ribbon.Invalidate(); } catch { } }

        // Callbacks
        public string GetOnOffLabel(IRibbonControl c) { return Settings.Current.Enabled ? "Auto Reply is ON" : "Auto Reply is OFF"; }
        public bool   GetOnOffPressed(IRibbonControl c) { return Settings.Current.Enabled; }
        public void   OnOnOff(IRibbonControl c, bool pressed) {
            // Only turning on is gated. Refreshing redraws the toggle from Settings, which is
            // still off, so the button pops back up.
            if (pressed && !License.Ensure(null)) { Refresh(); return; }   // trial over and no valid key
            Settings.Current.Enabled = pressed;
            // EnabledSince is set only when switching on; switching off leaves the old value.
            if (pressed) Settings.Current.EnabledSince = DateTime.Now;
            Settings.Save();
            Log.Info(pressed ? "Turned ON" : "Turned OFF");
            Refresh();
        }
        public string GetStatusLabel(IRibbonControl c) {
            var s = Settings.Current;
            if (!s.Enabled) return "Not replying";
            // Example: three rules, two enabled, one of those scheduled now gives "1 of 2 rules
            // active now"; disabled rules are never counted.
            int ticked = 0, active = 0; string _;
            foreach (var r in s.Rules) {
                if (!r.Enabled) continue;
                ticked++;
                if (Rules.ScheduleActive(r, DateTime.Now, out _)) active++;
            }
            if (ticked == 0) return "No rules ticked";
            return active > 0 ? active + " of " + ticked + " rules active now" : "Waiting: no rule active right now";
        }
        public string GetCountLabel(IRibbonControl c) { return "Replies today: " + Log.CountToday(); }
        public void OnSettings(IRibbonControl c) {
            try {
                using (var f = new RulesForm()) {
                    if (f.ShowDialog() == DialogResult.OK) {
                        // Only an OK result rehooks the Engine; Cancel leaves it untouched.
                        if (Engine != null) Engine.Rehook();
                        Refresh();
                    }
                }
            }
            catch (Exception ex) { Log.Error("Rules", ex); MessageBox.Show(ex.Message, "914 Auto Reply for Outlook"); }
        }
        public void OnQuick(IRibbonControl c) {
            try {
                using (var f = new QuickOooForm()) {
                    if (f.ShowDialog() == DialogResult.OK) {
                        if (Engine != null) Engine.Rehook();   // reflect the new rule right away
                        Refresh();
                    }
                }
            }
            catch (Exception ex) { Log.Error("Quick OOO", ex); MessageBox.Show(ex.Message, "914 Auto Reply for Outlook"); }
        }
        public void OnLog(IRibbonControl c) {
            try { using (var f = new LogForm()) { f.ShowDialog(); } }
            catch (Exception ex) { Log.Error("Log", ex); }
        }
        public string GetLicenseLabel(IRibbonControl c) { return License.IsLicensed ? "License" : "Enter License"; }
        public void OnLicense(IRibbonControl c) {
            // The form is told whether no license exists yet; the ribbon refreshes whatever the
            // result so the license label can change.
            try { using (var f = new LicenseForm(!License.IsLicensed)) { f.ShowDialog(); } Refresh(); }
            catch (Exception ex) { Log.Error("license", ex); }
        }
        public void OnAbout(IRibbonControl c) {
            MessageBox.Show("914 Auto Reply for Outlook 1.0.0\nExample Software Ltd\nhttps://www.vendor.example", "914 Auto Reply for Outlook", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

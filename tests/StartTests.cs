/*
 * Loads Connect as Outlook would and checks its ribbon, its callbacks, the delayed Engine start,
 * the first update check and shutdown. Ribbon serves as both the ribbon and a ribbon control,
 * counting Invalidate calls and running an optional action on each. The test calls every callback
 * the ribbon XML names by reflection, then pumps the message loop to watch the Engine start late
 * and an update check fail against the address the base class sets.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Xunit;

namespace Valrito.AutoReply.Tests
{
    public class StartTests : TestEnv
    {
        internal class Ribbon : IRibbonUI, IRibbonControl
        {
            public int Invalidated;
            /// <summary>
            /// Lets a test read ribbon labels at the moment the ribbon would redraw.
            /// </summary>
            public Action OnInvalidate = () => { };
            public void Invalidate() { Invalidated++; OnInvalidate(); }
            public string Id { get; set; }
        }

        public StartTests() : base(start: false) { }

        [Fact]
        public void Host_loads_Connect_its_ribbon_answers_and_the_Engine_and_update_checks_start()
        {
            var c = new Connect();
            Array custom = new object[0];
            c.OnConnection(App, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            var xml = XDocument.Parse(c.GetCustomUI("Microsoft.Outlook.Explorer"));
            // Only the Explorer gets custom XML; the mail read window gets none.
            Assert.Null(c.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            var ribbon = new Ribbon();
            Assert.Equal("OnRibbonLoad", xml.Root.Attribute("onLoad").Value);
            c.OnRibbonLoad(ribbon);

            // Every callback the XML names is there, and every get... callback answers, as Office calls them.
            var calls = xml.Descendants().SelectMany(e => e.Attributes().Where(a => a.Name.LocalName.StartsWith("get") || a.Name.LocalName == "onAction")
                .Select(a => new { id = (string)e.Attribute("id"), kind = a.Name.LocalName, name = a.Value })).ToList();
            Assert.Equal(14, calls.Count);
            foreach (var call in calls)
            {
                var m = typeof(Connect).GetMethod(call.name);
                Assert.True(m != null, call.name);
                // btnOnOff's handler takes two parameters and every other handler takes one;
                // handlers are not invoked.
                if (call.kind == "onAction") { Assert.Equal(call.id == "btnOnOff" ? 2 : 1, m.GetParameters().Length); continue; }
                Assert.NotNull(m.Invoke(c, new object[] { new Ribbon { Id = call.id } }));
            }
            Assert.Equal("Check for Updates", c.GetUpdateLabel(null));

            var started = DateTime.Now;
            Updater.LastError = "";
            c.OnStartupComplete(ref custom);
            Assert.False(Pump(() => Connect.Engine != null, 3000));   // Outlook finishes loading first
            // It appears within the following three seconds.
            Assert.True(Pump(() => Connect.Engine != null, 3000));
            // Starting the Engine redrew the ribbon at least once.
            Assert.True(ribbon.Invalidated > 0);
            Rule("Thanks");
            // The running Engine answers a mail delivered now.
            Assert.StartsWith("REPLIED", Handled("From: ann@client.test|Subject: Hi"));

            // The first update check comes a minute after the Engine; nothing answers at the update address.
            Assert.True(Pump(() => S.LastUpdateCheck > started, 70000));
            Assert.NotEqual("", Updater.LastError);

            c.OnBeginShutdown(ref custom);
            c.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            // Shutdown clears both statics.
            Assert.Null(Connect.Engine);
            Assert.Null(Connect.App);
        }
    }
}

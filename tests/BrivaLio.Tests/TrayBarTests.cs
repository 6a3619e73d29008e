using BrivaLio.Entity;
using BrivaLio.Helper;
using BrivaLio.UI;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BrivaLio.Tests
{
    /// <summary>
    /// The tray of this process, shown under Xvfb, against the running service: its menu handlers
    /// talk to the service over the minedex pipe as the tray does.
    /// </summary>
    [Collection("service")]
    public sealed class TrayBarTests : IDisposable
    {
        readonly ServiceRun run;
        /// <summary>
        /// xunit builds a new test object per test, so each test gets a fresh tray.
        /// </summary>
        readonly TrayBar tray = new TrayBar();

        public TrayBarTests(ServiceRun run)
        {
            this.run = run;
        }

        public void Dispose()
        {
            tray.Clear();
            tray.Dispose();
        }

        /// <summary>
        /// Reads a private TrayBar field by name, so the name must match the field. of defaults to
        /// this test's tray.
        /// </summary>
        T Field<T>(string name, TrayBar of = null) => (T)typeof(TrayBar).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(of ?? tray);

        NotifyIcon Icon => Field<NotifyIcon>("notifyIcon");

        ToolStripMenuItem Toggle => Field<ToolStripMenuItem>("disableEnableToolStripMenuItem");

        void Click(string handler)
        {
            // Calls a private handler with a null sender, as a click would, minus the real sender.
            typeof(TrayBar).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { null, EventArgs.Empty });
        }

        /// <summary>The service's config as the tray gets it, changed as a test needs.</summary>
        Config Service(Action<Config> change = null)
        {
            var conf = run.Config();
            // The service's config with IsMinedexWorking set, which the tests then change as they
            // need.
            conf.IsMinedexWorking = true;
            change?.Invoke(conf);
            return conf;
        }

        /// <summary>Answers the next window of type T that opens, on its own thread.</summary>
        static Task Answer<T>(Func<T, bool> which, Action<T> act) where T : Form
        {
            // Runs on a pool thread, because the click shows the dialog modally and blocks the
            // test thread until it closes. Invoke runs act on the form's own thread.
            return Task.Run(() =>
            {
                T form = null;
                // form keeps the window found. It must also be visible before it is answered.
                Assert.True(Harness.WaitFor(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(which)) != null && form.Visible, 20));
                form.Invoke(new Action(() => act(form)));
            });
        }

        static Task Password(string password, DialogResult result) => Answer<DisablePassword>(x => true, form =>
        {
            ((TextBox)typeof(DisablePassword).GetField("passwordTextBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text = password;
            // Setting DialogResult closes a modal dialog with that result.
            form.DialogResult = result;
        });

        [Fact]
        public void TheTrayFollowsTheServicesConfig()
        {
            // The private static flag of the polling loop, set to false in the finally block.
            var work = typeof(Minedex).GetField("work", BindingFlags.NonPublic | BindingFlags.Static);
            Minedex.StartAsUI();
            var shown = Minedex.GetTrayBar();
            try
            {
                // The shown tray has the service's agent serial only once it got the config over
                // the pipe.
                Assert.True(Harness.WaitFor(() =>
                    Field<Config>("config", shown) is Config conf
                    && Harness.Plain(conf.AgentSerial) == Harness.Plain(run.Config().AgentSerial), 15));
                // this machine has no internet, so the service keeps protection off
                Assert.Equal("MineDex is disabled (SC off)", Field<NotifyIcon>("notifyIcon", shown).Text);
            }
            finally
            {
                // ends the polling loop of this process, as StopAsService does
                work.SetValue(null, false);
            }
        }

        [Fact]
        public void IconTooltipMenuAndBalloonsFollowTheState()
        {
            // Every SetSecured gets a whole config. Fields not set by the change come from the
            // service's Config.json.
            tray.SetSecured(Service(x => x.IsNotifEnabled = 1));
            Assert.Equal("MineDex is enabled (SC off)", Icon.Text);
            Assert.Equal("MineDex is enabled", Icon.BalloonTipText);
            Assert.Equal(("Disable", true), (Toggle.Text, Toggle.Available));
            Assert.Equal("Turn Off Notifications", Field<ToolStripMenuItem>("disableEnableNotifToolStripMenuItem").Text);

            tray.SetSecured(Service(x => { x.IsNotifEnabled = 1; x.IsSmartCacheEnabled = 1; }));
            Assert.Equal("MineDex is enabled (SC on)", Icon.Text);
            Assert.Equal("SmartCache is enabled", Icon.BalloonTipText);
            Assert.Equal((true, false), (tray.smartCacheDisableToolStripMenuItem.Available, tray.smartCacheEnableToolStripMenuItem.Available));

            tray.SetSecured(Service(x => { x.IsSmartCacheEnabled = 1; x.IsUserDisabledSmartCache = 1; x.IsUserDisabled = 1; }));
            Assert.Equal("MineDex is disabled (SC off)", Icon.Text);
            Assert.Equal(("Enable", true), (Toggle.Text, Toggle.Available));
            Assert.Equal((false, false), (tray.smartCacheDisableToolStripMenuItem.Available, tray.smartCacheEnableToolStripMenuItem.Available));

            tray.SetSecured(Service(x => x.IsDisabled = 1));
            Assert.False(Toggle.Available);

            tray.SetSecured(Service());
            // A null config shows the plain disabled state.
            tray.SetSecured(null);
            Assert.Equal("MineDex is disabled", Icon.Text);
        }

        [Fact]
        public void NotificationsTurnOnAndOff()
        {
            tray.SetSecured(Service(x => x.IsNotifEnabled = 1));
            Click("disableEnableNotifToolStripMenuItem_Click");
            Assert.True(Harness.WaitFor(() => run.Config().IsNotifEnabled == 0, 10));

            tray.SetSecured(Service(x => x.IsNotifEnabled = 0));
            Click("disableEnableNotifToolStripMenuItem_Click");
            Assert.True(Harness.WaitFor(() => run.Config().IsNotifEnabled == 1, 10));
        }

        [Fact]
        public void DisableAsksForThePasswordAndEnableDoesNot()
        {
            // Stored the way the password check reads it: the protected hex SHA-256 of "secret".
            var password = Protector.ProtectBase64(Harness.Sha256("secret"));
            tray.SetSecured(Service(x => x.DisablePassword = password));

            // The answering task starts before the click, since the click waits for the dialog to
            // close. Cancel leaves the setting as it was.
            var cancel = Password("secret", DialogResult.Cancel);
            Click("disableEnableToolStripMenuItem_Click");
            cancel.Wait();

            var wrong = Password("guess", DialogResult.OK);
            // A wrong password opens a window titled "Wrong password", which is closed here.
            var message = Answer<Form>(x => x.Text == "Wrong password", form => form.Close());
            Click("disableEnableToolStripMenuItem_Click");
            wrong.Wait();
            message.Wait();
            Assert.Equal(0, run.Config().IsUserDisabled);

            var right = Password("secret", DialogResult.OK);
            Click("disableEnableToolStripMenuItem_Click");
            right.Wait();
            Assert.True(Harness.WaitFor(() => run.Config().IsUserDisabled == 1, 10));

            // Enabling again needs no password.
            tray.SetSecured(Service(x => x.IsUserDisabled = 1));
            Click("disableEnableToolStripMenuItem_Click");
            Assert.True(Harness.WaitFor(() => run.Config().IsUserDisabled == 0, 10));
        }

        [Fact]
        public void SmartCacheItemsSwitchAndClearIt()
        {
            tray.SetSecured(Service(x => { x.IsSmartCacheEnabled = 1; x.IsNotifEnabled = 1; }));
            Click("smartCacheDisableToolStripMenuItem_Click");
            Assert.True(Harness.WaitFor(() => run.Config().IsUserDisabledSmartCache == 1, 10));

            tray.SetSecured(Service(x => { x.IsSmartCacheEnabled = 1; x.IsUserDisabledSmartCache = 1; x.IsNotifEnabled = 1; }));
            Click("smartCacheEnableToolStripMenuItem_Click");
            Assert.True(Harness.WaitFor(() => run.Config().IsUserDisabledSmartCache == 0, 10));

            Click("smartCacheClearToolStripMenuItem_Click");
            Assert.Equal("Smart Cache cleared", Icon.BalloonTipText);
        }

        [Fact]
        public void AboutShowsTheProductAndVersion()
        {
            Click("aboutToolStripMenuItem_Click");

            var about = Application.OpenForms.OfType<About>().Single();
            Assert.Equal("MineDex 1.0.0", about.Controls.OfType<Label>().Single().Text);
            about.Close();
        }
    }
}

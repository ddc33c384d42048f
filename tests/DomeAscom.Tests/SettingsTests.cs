/*
 * DriverSettings through the Profile, and the setup dialog that edits them.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DomeAscom.Tests
{
    /// <summary>
    /// Every test here reads or writes the real Profile; TestSupport turns off parallel runs, so no
    /// other test can change these entries while one is running.
    /// </summary>
    public sealed class SettingsTests
    {
        [Fact]
        public void SaveThenLoadGivesTheValuesBack()
        {
            DriverSettings settings = new DriverSettings();
            settings.Host = "127.0.0.1";
            settings.Port = 5000;
            settings.UseSimulator = true;
            settings.PollIntervalMilliseconds = 750;
            settings.ConnectTimeoutMilliseconds = 900;
            // The id is saved with a space on each side and must come back as "Mount.One", so the
            // round trip trims it.
            settings.TelescopeDriverId = " Mount.One ";
            settings.PreferDestinationSideOfPier = false;
            settings.AutoCheckTelescopeSideOfPierOnConnect = false;
            settings.SlitInterferencePredictionEnabled = true;
            settings.SlitWarningMarginAngleDegrees = 2.5;
            settings.Save();

            // A fresh Load reads the Profile rather than reusing the saved object, so each
            // assertion checks what was actually stored.
            DriverSettings loaded = DriverSettings.Load();
            Assert.Equal("127.0.0.1", loaded.Host);
            Assert.Equal(5000, loaded.Port);
            Assert.True(loaded.UseSimulator);
            Assert.Equal(750, loaded.PollIntervalMilliseconds);
            Assert.Equal(900, loaded.ConnectTimeoutMilliseconds);
            Assert.Equal("Mount.One", loaded.TelescopeDriverId);
            Assert.False(loaded.PreferDestinationSideOfPier);
            Assert.False(loaded.AutoCheckTelescopeSideOfPierOnConnect);
            Assert.True(loaded.SlitInterferencePredictionEnabled);
            Assert.Equal(2.5, loaded.SlitWarningMarginAngleDegrees);
        }

        [Fact]
        public void LoadBringsStoredValuesIntoRange()
        {
            // Each stored value is unusable in its own way: a blank host, port 70000 above the
            // 65535 TCP limit, a 100 ms poll, a timeout that is not a number, and a margin of 120
            // degrees.
            TestSupport.WriteProfile("Dome", TestSupport.DomeId,
                "Host", " ", "Port", "70000", "PollIntervalMilliseconds", "100", "ConnectTimeoutMilliseconds", "x",
                "SlitWarningMarginAngleDegrees", "120");

            DriverSettings loaded = DriverSettings.Load();
            Assert.Equal(DriverSettings.DefaultHost, loaded.Host);
            // 4030 is the port a new DriverSettings shows in the dialog test below, so the
            // out-of-range port falls back to that value.
            Assert.Equal(4030, loaded.Port);
            Assert.Equal(1000, loaded.PollIntervalMilliseconds);
            Assert.Equal(3000, loaded.ConnectTimeoutMilliseconds);
            // The 120-degree margin comes back capped at 90.
            Assert.Equal(90.0, loaded.SlitWarningMarginAngleDegrees);
        }

        [Fact]
        public void DialogOkReturnsTheEditedValues()
        {
            DriverSettings settings = new DriverSettings();
            settings.Host = "127.0.0.1";
            // The text boxes are filled from the settings in the constructor, so they can be
            // checked before the dialog is shown.
            using (SettingsDialog dialog = new SettingsDialog(settings))
            {
                Assert.Equal("127.0.0.1", Find<TextBox>(dialog, "Host").Text);
                Assert.Equal("4030", Find<TextBox>(dialog, "Port").Text);
                // The edits go in the Shown handler because ShowDialog blocks this thread until
                // the dialog closes; clicking the accept button from there ends the modal loop.
                dialog.Shown += delegate
                {
                    Find<TextBox>(dialog, "Host").Text = "localhost";
                    Find<TextBox>(dialog, "Port").Text = "4100";
                    Find<CheckBox>(dialog, "UseSimulator").Checked = true;
                    Find<TextBox>(dialog, "TelescopeDriverId").Text = "Mount.Two";
                    Find<TextBox>(dialog, "SlitWarningMarginAngleDegrees").Text = "1.5";
                    // An unparseable poll interval does not block OK; the test expects it to come
                    // back as 1000.
                    Find<TextBox>(dialog, "PollIntervalMilliseconds").Text = "not a number";
                    ((Button)dialog.AcceptButton).PerformClick();
                };

                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.Equal("localhost", dialog.Settings.Host);
                Assert.Equal(4100, dialog.Settings.Port);
                Assert.True(dialog.Settings.UseSimulator);
                Assert.Equal("Mount.Two", dialog.Settings.TelescopeDriverId);
                Assert.Equal(1.5, dialog.Settings.SlitWarningMarginAngleDegrees);
                Assert.Equal(1000, dialog.Settings.PollIntervalMilliseconds);
            }
        }

        [Fact]
        public void DialogCancelLeavesTheValues()
        {
            DriverSettings settings = new DriverSettings();
            settings.Host = "127.0.0.1";
            using (SettingsDialog dialog = new SettingsDialog(settings))
            {
                // These are the same kinds of edits, followed by Cancel: the dialog's Settings
                // must keep the constructor's values, not what the controls held.
                dialog.Shown += delegate
                {
                    Find<TextBox>(dialog, "Host").Text = "localhost";
                    Find<CheckBox>(dialog, "UseSimulator").Checked = true;
                    ((Button)dialog.CancelButton).PerformClick();
                };

                Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
                Assert.Equal("127.0.0.1", dialog.Settings.Host);
                Assert.False(dialog.Settings.UseSimulator);
            }
        }

        /// <summary>
        /// Controls.Find with true also searches nested containers by control Name; Single fails
        /// the test if no control, or more than one, has that name.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }
}

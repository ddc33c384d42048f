/*
 * The driver as a client uses it: created with new Dome() after the Profile selects the simulator,
 * and called through IDomeV2 only.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using Xunit;

namespace DomeAscom.Tests
{
    /// <summary>
    /// xUnit makes a new instance, and so a new dome, for each test. Dispose runs after each test,
    /// whether it passed or failed.
    /// </summary>
    public sealed class DomeTests : IDisposable
    {
        private readonly IDomeV2 dome = TestSupport.CreateSimulatorDome();

        public void Dispose()
        {
            // Disconnecting before Dispose leaves every test disconnected, whatever state it
            // stopped in.
            dome.Connected = false;
            dome.Dispose();
        }

        [Fact]
        public void ConnectAndDisconnectGuardStateReads()
        {
            dome.Connected = false;
            // Until Connected is true, state reads and actions throw NotConnectedException and do
            // not answer.
            Assert.Throws<NotConnectedException>(() => dome.Azimuth);
            Assert.Throws<NotConnectedException>(() => dome.ShutterStatus);
            Assert.Throws<NotConnectedException>(() => dome.Action("Status", string.Empty));

            dome.Connected = true;
            Assert.True(dome.Connected);
            Assert.InRange(dome.Azimuth, 0.0, 360.0);

            dome.Connected = false;
            Assert.False(dome.Connected);
            Assert.Throws<NotConnectedException>(() => dome.SlewToAzimuth(10));
        }

        [Fact]
        public void SlewSyncAbortHomeAndPark()
        {
            dome.Connected = true;
            dome.SyncToAzimuth(0);
            Assert.Equal(0.0, dome.Azimuth);

            // A target of -90 is expected to end at 270, that is, wrapped into 0 to 360. Slewing
            // is still true right after the call, so the simulator's move takes time.
            dome.SlewToAzimuth(-90);
            Assert.True(dome.Slewing);
            TestSupport.WaitUntil(() => !dome.Slewing, "the slew to -90");
            Assert.Equal(270.0, dome.Azimuth);

            dome.SyncToAzimuth(100);
            Assert.Equal(100.0, dome.Azimuth);

            // The azimuth read after AbortSlew is compared again 300 ms later; if it is unchanged,
            // the dome has stopped.
            dome.SlewToAzimuth(280);
            dome.AbortSlew();
            Assert.False(dome.Slewing);
            double stopped = dome.Azimuth;
            Thread.Sleep(300);
            Assert.Equal(stopped, dome.Azimuth);

            dome.FindHome();
            TestSupport.WaitUntil(() => !dome.Slewing, "homing");
            Assert.True(dome.AtHome);
            Assert.Equal(0.0, dome.Azimuth);

            // The synced 30 becomes the park position. The slew to 0 moves away from it, so AtPark
            // is false until Park brings the dome back to 30.
            dome.SyncToAzimuth(30);
            dome.SetPark();
            dome.SlewToAzimuth(0);
            TestSupport.WaitUntil(() => !dome.Slewing, "the slew to 0");
            Assert.False(dome.AtPark);
            dome.Park();
            TestSupport.WaitUntil(() => !dome.Slewing, "parking");
            Assert.True(dome.AtPark);
            Assert.Equal(30.0, dome.Azimuth);

            // NaN is rejected with InvalidValueException and starts no move.
            Assert.Throws<InvalidValueException>(() => dome.SlewToAzimuth(double.NaN));
        }

        [Fact]
        public void ShutterOpensAndCloses()
        {
            dome.Connected = true;
            dome.OpenShutter();
            // The shutter reports opening right after the call and reaches open only later, so the
            // test waits for it.
            Assert.Equal(ShutterState.shutterOpening, dome.ShutterStatus);
            TestSupport.WaitUntil(() => dome.ShutterStatus == ShutterState.shutterOpen, "the shutter to open");

            dome.CloseShutter();
            TestSupport.WaitUntil(() => dome.ShutterStatus == ShutterState.shutterClosed, "the shutter to close");
        }

        [Fact]
        public void ActionsAnswerByName()
        {
            dome.Connected = true;
            // The single letter w maps to the PierSide name pierWest. An unknown letter such as
            // north throws InvalidValueException.
            Assert.Equal("pierWest", dome.Action("SideOfPier", "w"));
            // The simulator's dome radius is reported in millimetres as the whole number 2000.
            Assert.Equal("2000", dome.Action("domeradius_mm", string.Empty));
            string status = dome.Action("Status", string.Empty);
            Assert.Contains("ShutterStatus=", status);
            Assert.Contains("SideOfPier=pierWest;", status);
            Assert.Throws<InvalidValueException>(() => dome.Action("SideOfPier", "north"));
            Assert.Throws<ActionNotImplementedException>(() => dome.Action("Unknown", string.Empty));
        }

        [Fact]
        public void SetupDialogAppliesToTheSameDriver()
        {
            // With the hardware controller aimed at port 4031, where nothing listens, connecting
            // must fail with DriverException.
            ConfirmSetupDialog(false);
            try
            {
                Assert.Throws<DriverException>(() => dome.Connected = true);
            }
            finally
            {
                // Ticking the simulator again in finally puts it back even when the assertion
                // above fails.
                ConfirmSetupDialog(true);
            }

            // The same dome instance connects after the dialog changes back, so the dialog's
            // settings apply to it without creating it again.
            dome.Connected = true;
            Assert.True(dome.Connected);
        }

        [Fact]
        public void RegisterAndUnregisterTheProfileEntry()
        {
            using (Profile profile = new Profile())
            {
                profile.DeviceType = "Dome";
                // Unregistering first gives a known starting point, whether or not an entry was
                // left before.
                Dome.UnregisterASCOM(typeof(Dome));
                Assert.False(profile.IsRegistered(TestSupport.DomeId));

                Dome.RegisterASCOM(typeof(Dome));
                Assert.True(profile.IsRegistered(TestSupport.DomeId));
                // The description is the value stored under the empty name, as Profile.Register
                // writes it.
                Assert.Equal("DaldaZa", profile.GetValue(TestSupport.DomeId, string.Empty, string.Empty, null));

                Dome.UnregisterASCOM(typeof(Dome));
                Assert.False(profile.IsRegistered(TestSupport.DomeId));
            }
        }

        /// <summary>
        /// Runs the driver's setup dialog and presses OK once it is up, with the simulator ticked
        /// or with the hardware controller pointed at 127.0.0.1 port 4031, where nothing listens.
        /// </summary>
        private void ConfirmSetupDialog(bool useSimulator)
        {
            // SetupDialog does not return while the dialog is open, so OK is pressed from an
            // Application.Idle handler that runs on this thread's message loop.
            Thread caller = Thread.CurrentThread;
            // The handler is set to null first, because an anonymous method cannot use its own
            // variable in the statement that declares it.
            EventHandler confirm = null;
            confirm = delegate
            {
                SettingsDialog dialog = Application.OpenForms.OfType<SettingsDialog>().FirstOrDefault();
                // Idle can fire before the dialog is shown, or on another thread. Such calls
                // return and wait for a later Idle.
                if (Thread.CurrentThread != caller || dialog == null || !dialog.Visible)
                {
                    return;
                }

                // The handler removes itself before changing the controls, so the dialog is
                // confirmed only once.
                Application.Idle -= confirm;
                dialog.Controls.Find("Host", true).Single().Text = "127.0.0.1";
                dialog.Controls.Find("Port", true).Single().Text = "4031";
                ((CheckBox)dialog.Controls.Find("UseSimulator", true).Single()).Checked = useSimulator;
                ((Button)dialog.AcceptButton).PerformClick();
            };
            Application.Idle += confirm;
            dome.SetupDialog();
        }
    }
}

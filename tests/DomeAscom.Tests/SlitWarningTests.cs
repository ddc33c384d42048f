/*
 * Slit interference warnings and the mount's pier side, through the telescope stand-in (a Profile
 * entry under Telescope) and, for the hardware controller, the controller board stand-in.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM.DeviceInterface;
using ASCOM.DriverAccess;
using ASCOM.Utilities;
using Xunit;

namespace DomeAscom.Tests
{
    /// <summary>
    /// The mount is the Telescope driver reading the Profile entry named MountId, so each test sets
    /// its readings by rewriting that entry between calls.
    /// </summary>
    public sealed class SlitWarningTests
    {
        private const string MountId = "Test.Mount";
        /// <summary>
        /// This is the prefix of the warning about the current target; the forecast warning uses
        /// other text and is checked in CalculatorForecastsARisingTarget.
        /// </summary>
        private const string CurrentWarning = "現在の目標でスリット端が望遠鏡口径にかかる可能性があります。";

        [Fact]
        public void CalculatorWarnsWhereTheBeamMeetsTheSlitEdge()
        {
            // The mount points at altitude 45 and azimuth 180, neither slewing nor tracking.
            WriteMount("Altitude", "45", "Azimuth", "180", "SideOfPier", "pierEast", "Slewing", "false", "Tracking", "false");
            using (Telescope telescope = new Telescope(MountId))
            {
                // A second argument of 190, ten degrees from the mount's azimuth of 180, gives the
                // current-target warning; 180 matches the mount and gives none; and the same 190
                // case with prediction disabled gives none.
                Assert.StartsWith(CurrentWarning, SlitPredictionCalculator.CreateWarning(telescope, 190, 200, 1, Geometry(true)));
                Assert.Equal(string.Empty, SlitPredictionCalculator.CreateWarning(telescope, 180, 200, 1, Geometry(true)));
                Assert.Equal(string.Empty, SlitPredictionCalculator.CreateWarning(telescope, 190, 200, 1, Geometry(false)));

                // The same position while the mount is slewing gives no warning.
                WriteMount("Altitude", "45", "Azimuth", "180", "SideOfPier", "pierEast", "Slewing", "true", "Tracking", "false");
                Assert.Equal(string.Empty, SlitPredictionCalculator.CreateWarning(telescope, 190, 200, 1, Geometry(true)));

                // A target below the horizon, at -5 degrees altitude, gives no warning either.
                WriteMount("Altitude", "-5", "Azimuth", "180", "SideOfPier", "pierEast", "Slewing", "false", "Tracking", "false");
                Assert.Equal(string.Empty, SlitPredictionCalculator.CreateWarning(telescope, 190, 200, 1, Geometry(true)));
            }
        }

        [Fact]
        public void CalculatorForecastsARisingTarget()
        {
            // On the celestial equator, four hours east of the meridian: it rises and its azimuth
            // moves away from the slit, which stands on the target now.
            double azimuth;
            // MountAt's readings are joined with the pier side, slewing and tracking pairs into
            // one flat name/value array for WriteMount.
            WriteMount(MountAt(-60, 0, 35, 139, out azimuth).Concat(new[] { "SideOfPier", "pierWest", "Slewing", "false", "Tracking", "true" }).ToArray());
            using (Telescope telescope = new Telescope(MountId))
            {
                string warning = SlitPredictionCalculator.CreateWarning(telescope, azimuth, 200, -1, Geometry(true));
                // The expected text is a forecast: it starts with 約 and names a number of minutes,
                // instead of starting with the current-target prefix.
                Assert.StartsWith("約", warning);
                Assert.Contains("分後にスリット端が望遠鏡口径にかかる可能性があります。", warning);
            }
        }

        [Fact]
        public void HardwareControllerReportsTheWarningAndThePierSide()
        {
            WriteMount("Altitude", "45", "Azimuth", "30", "SideOfPier", "pierEast", "Slewing", "false", "Tracking", "false");
            using (BoardProcess board = new BoardProcess("--slit-width", "60", "--view-angle", "100"))
            using (NissinDomeController controller = CreateController(MountId))
            {
                // Earlier windows are closed first so that connecting opens a fresh status window,
                // which the popup checks below depend on.
                TestSupport.CloseStatusWindow();
                IDomeV2 dome = new Dome(controller);
                dome.Connected = true;
                // The test waits until the board has received this command string before it polls
                // for the warning.
                board.WaitFor(":J1#");
                // The warning comes from the controller's polling, so the test waits for it
                // instead of reading it once.
                TestSupport.WaitUntil(() => dome.Action("SlitWarning", string.Empty).StartsWith(CurrentWarning, StringComparison.Ordinal), "the warning");
                // Status joins fields with semicolons; the pier side read from the mount comes
                // just before the warning text.
                Assert.Contains(";SideOfPier=pierEast;SlitWarning=" + CurrentWarning, dome.Action("Status", string.Empty));

                // The status window opens one popup for the first token, and none again for it.
                TestSupport.WaitUntil(() => Popups().Length == 1, "the popup");
                Form popup = Popups()[0];
                // The popup belongs to the status window's UI thread, so Close runs on that thread
                // through Invoke.
                popup.Invoke((MethodInvoker)popup.Close);
                // After 1.5 s with the same token still current, no replacement popup may have
                // opened.
                Thread.Sleep(1500);
                Assert.Empty(Popups());

                // A mount slew that ends raises the token: one new popup.
                WriteMount("Altitude", "45", "Azimuth", "30", "SideOfPier", "pierEast", "Slewing", "true", "Tracking", "false");
                // Starting a slew first clears the warning, so the reading that follows counts as
                // a new one rather than the same warning left standing.
                TestSupport.WaitUntil(() => dome.Action("SlitWarning", string.Empty) == string.Empty, "the slew to clear the warning");
                WriteMount("Altitude", "45", "Azimuth", "30", "SideOfPier", "pierEast", "Slewing", "false", "Tracking", "false");
                TestSupport.WaitUntil(() => Popups().Length == 1, "the popup for the new token");
                // After the slew has ended, the token reads 1.
                Assert.Equal(1, controller.SlitPredictionPopupToken);
                dome.Connected = false;
            }
        }

        [Fact]
        public void UnregisteredMountLeavesThePierSideUnknown()
        {
            using (BoardProcess board = new BoardProcess())
            using (NissinDomeController controller = CreateController("No.Such.Mount"))
            {
                IDomeV2 dome = new Dome(controller);
                dome.Connected = true;
                // With no Profile entry for the mount, the board receives this string, and the one
                // awaited in the previous test never arrives.
                board.WaitFor(":J9#");
                Assert.Equal("unknown", dome.Action("SideOfPier", string.Empty));
                Assert.False(board.Received(":J1#"));
                dome.Connected = false;
            }
        }

        private static Form[] Popups()
        {
            // Only popups that are not yet disposed count, so one that has just closed is left
            // out.
            return Application.OpenForms.OfType<SlitWarningPopupForm>().Where(f => !f.IsDisposed).ToArray();
        }

        private static NissinDomeController CreateController(string telescopeDriverId)
        {
            DriverSettings settings = new DriverSettings();
            settings.Host = "127.0.0.1";
            // A 250 ms poll keeps updates well inside WaitUntil's 10-second default.
            settings.PollIntervalMilliseconds = 250;
            settings.TelescopeDriverId = telescopeDriverId;
            settings.SlitInterferencePredictionEnabled = true;
            return new NissinDomeController(settings);
        }

        /// <summary>
        /// A 60 cm slit seen over 100 degrees, a 200 mm aperture, the mount at the dome's centre.
        /// </summary>
        private static DriverSettings Geometry(bool predictionEnabled)
        {
            DriverSettings settings = new DriverSettings();
            settings.SlitInterferencePredictionEnabled = predictionEnabled;
            settings.DomeSlitWidthCentimeters = 60;
            settings.SlitEffectiveViewAngleDegrees = 100;
            settings.TelescopeApertureMillimeters = 200;
            return settings;
        }

        /// <summary>
        /// Replaces the mount's Profile entry with these values.
        /// </summary>
        private static void WriteMount(params string[] namesAndValues)
        {
            using (Profile profile = new Profile())
            {
                profile.DeviceType = "Telescope";
                // Unregistering and then registering wipes the entry, so names from an earlier
                // call, such as RightAscension written by MountAt, do not carry over.
                profile.Unregister(MountId);
                profile.Register(MountId, "Test mount");
            }

            TestSupport.WriteProfile("Telescope", MountId, namesAndValues);
        }

        /// <summary>
        /// The mount's readings for a target at this hour angle and declination now, seen from this
        /// site (east longitude): right ascension from the mean sidereal time, altitude and azimuth
        /// from the hour angle.
        /// </summary>
        private static string[] MountAt(double hourAngle, double declination, double latitude, double longitude, out double azimuth)
        {
            // This counts days since 2000-01-01 12:00 UTC, the J2000.0 epoch that the sidereal
            // time formula counts from.
            double days = (DateTime.UtcNow - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            // Greenwich mean sidereal time in degrees, plus the east longitude, gives the local
            // sidereal time; the value grows without bound and is reduced on the next line.
            double siderealDegrees = 280.46061837 + 360.98564736629 * days + longitude;
            // Right ascension is local sidereal time minus hour angle, in hours. C#'s % keeps the
            // sign of the dividend, so adding 24 and applying % 24 again brings the result into 0
            // to 24. For example, 100 degrees of sidereal time and an hour angle of -60 give 160
            // degrees, about 10.67 hours.
            double rightAscension = ((((siderealDegrees - hourAngle) / 15.0) % 24.0) + 24.0) % 24.0;
            double h = hourAngle * Math.PI / 180.0;
            double d = declination * Math.PI / 180.0;
            double p = latitude * Math.PI / 180.0;
            // With the rising-target inputs (declination 0, latitude 35, hour angle -60),
            // sin(altitude) = cos 35 × cos 60 ≈ 0.410, so the altitude is about 24.2 degrees.
            double altitude = Math.Asin(Math.Sin(d) * Math.Sin(p) + Math.Cos(d) * Math.Cos(p) * Math.Cos(h)) * 180.0 / Math.PI;
            // Azimuth counts from north through east. For the same inputs, atan2(0.866, -0.287) ≈
            // 108.3 degrees, east of the meridian. Adding 360 and applying % 360 moves atan2's
            // negative results into 0 to 360.
            azimuth = (Math.Atan2(-Math.Cos(d) * Math.Sin(h), Math.Sin(d) * Math.Cos(p) - Math.Cos(d) * Math.Sin(p) * Math.Cos(h)) * 180.0 / Math.PI + 360.0) % 360.0;
            return new[]
            {
                "Altitude", Format(altitude), "Azimuth", Format(azimuth), "RightAscension", Format(rightAscension),
                "Declination", Format(declination), "SiteLatitude", Format(latitude), "SiteLongitude", Format(longitude)
            };
        }

        private static string Format(double value)
        {
            // "R" writes enough digits to read back the same double, and the invariant culture
            // always uses '.' as the decimal separator.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}

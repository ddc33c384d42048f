/*
 * Helpers shared by the tests: the Profile entries that the driver and the telescope stand-in read,
 * waiting for a state that background threads reach, and finding a control on a form. The tests
 * share the driver's static state (the shared controller, the status window and the Profile), so
 * they run one at a time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DomeAscom.Tests
{
    internal static class TestSupport
    {
        public const string DomeId = "ASCOM.DomeAscom.Dome";

        /// <summary>
        /// Writes name and value pairs into the driver's Profile entry.
        /// </summary>
        public static void WriteProfile(string deviceType, string driverId, params string[] namesAndValues)
        {
            using (Profile profile = new Profile())
            {
                profile.DeviceType = deviceType;
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    profile.WriteValue(driverId, namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        /// <summary>
        /// The driver as a client creates it, after the Profile points it at the simulator, so no
        /// hardware controller for the default host is ever built.
        /// </summary>
        public static Dome CreateSimulatorDome()
        {
            WriteProfile("Dome", DomeId, "UseSimulator", "true", "Host", "127.0.0.1");
            return new Dome();
        }

        public static void WaitUntil(Func<bool> condition, string what, int timeoutMilliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMilliseconds, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Closes the status window that earlier tests left, until none has been open for a second.
        /// Show and Hide drop what races with the window's close, so a window still closing would
        /// swallow the next Show.
        /// </summary>
        public static void CloseStatusWindow()
        {
            Stopwatch quiet = Stopwatch.StartNew();
            WaitUntil(() =>
            {
                if (Application.OpenForms.OfType<DomeStatusForm>().Any())
                {
                    DomeStatusWindow.Hide();
                    quiet.Restart();
                }

                return quiet.ElapsedMilliseconds > 1000;
            }, "the status window to close");
        }

        /// <summary>
        /// Every control below the parent, depth first.
        /// </summary>
        public static Control[] AllControls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c))).ToArray();
        }
    }
}

/*
 * Plays one sound file through the Windows Media Player COM object and turns the outcome into an
 * exit code. Main checks the arguments and builds a PlaybackContext, whose constructor starts
 * playback and arms a Windows Forms timer. While Application.Run pumps messages, each timer tick
 * polls the player through the late-bound helpers. A tick ends the loop when the deadline passes,
 * an error appears or the play state matches. Disposal then stops the player and releases its COM
 * objects.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DaldaZa.SoundPlayer {
    internal static class Program {
        private const int DefaultTimeoutMilliseconds = 8000;

        [STAThread]
        private static int Main(string[] args) {
            // A missing argument or a nonexistent file returns 1 before any COM or UI setup.
            if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]) || !File.Exists(args[0])) {
                return 1;
            }

            int timeoutMilliseconds = DefaultTimeoutMilliseconds;
            if (args.Length > 1) {
                int parsedTimeout;
                // A non-numeric, zero or negative value keeps the default: "-5" gives 8000, while
                // "3000" gives 3000.
                if (int.TryParse(args[1], out parsedTimeout) && parsedTimeout > 0) {
                    timeoutMilliseconds = parsedTimeout;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The constructor already tries to start playback. A nonzero ExitCode (2 or 3) means
            // setup failed, so the message loop is skipped. The using block disposes the context
            // on every path, which stops the player and releases its COM objects.
            using (var playbackContext = new PlaybackContext(args[0], timeoutMilliseconds)) {
                if (playbackContext.ExitCode != 0) {
                    return playbackContext.ExitCode;
                }

                // Run pumps messages so the Forms timer can tick, and it returns once Close calls
                // ExitThread.
                Application.Run(playbackContext);
                return playbackContext.ExitCode;
            }
        }

        /// <summary>
        /// Members are reached by name through InvokeMember, with no interop types. COM exceptions
        /// propagate to the caller's catch block.
        /// </summary>
        private static object GetComProperty(object target, string propertyName) {
            return target.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, target, null);
        }

        private static void SetComProperty(object target, string propertyName, object value) {
            target.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, target, new object[] { value });
        }

        private static object InvokeComMethod(object target, string methodName) {
            return target.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, target, null);
        }

        /// <summary>
        /// Errors are swallowed so that the remaining releases in Dispose still run.
        /// </summary>
        private static void ReleaseComObject(object target) {
            try {
                if (target != null && Marshal.IsComObject(target)) {
                    Marshal.ReleaseComObject(target);
                }
            } catch {
            }
        }

        private sealed class PlaybackContext : ApplicationContext {
            private readonly DateTime deadline;
            private readonly Timer timer;
            private object player;
            private object controls;
            private object settings;
            private bool closing;

            public PlaybackContext(string soundPath, int timeoutMilliseconds) {
                ExitCode = 0;
                // The deadline is fixed here, so the time spent creating the player counts against
                // the limit.
                deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
                timer = new Timer();
                // The timer polls every 100 ms, which at the default gives about 80 checks.
                timer.Interval = 100;
                timer.Tick += TimerTick;

                try {
                    Type playerType = Type.GetTypeFromProgID("WMPlayer.OCX");
                    // GetTypeFromProgID returns null when the ProgID is not registered, which
                    // yields exit code 2.
                    if (playerType == null) {
                        ExitCode = 2;
                        ExitThread();
                        return;
                    }

                    player = Activator.CreateInstance(playerType);
                    settings = GetComProperty(player, "settings");
                    controls = GetComProperty(player, "controls");

                    SetComProperty(settings, "volume", 100);
                    SetComProperty(player, "URL", soundPath);
                    InvokeComMethod(controls, "play");
                    timer.Start();
                } catch {
                    ExitCode = 3;
                    ExitThread();
                }
            }

            public int ExitCode {
                get;
                private set;
            }

            protected override void Dispose(bool disposing) {
                // Only the timer depends on disposing. The COM cleanup runs on both paths.
                if (disposing) {
                    timer.Dispose();
                }

                StopPlayer();
                ReleaseComObject(controls);
                ReleaseComObject(settings);
                ReleaseComObject(player);
                controls = null;
                settings = null;
                player = null;

                base.Dispose(disposing);
            }

            private void TimerTick(object sender, EventArgs e) {
                // The closing flag ignores ticks that arrive after Close.
                if (closing) {
                    return;
                }

                try {
                    // The deadline is checked first, so a timeout exits with 0 even if an error is
                    // pending. After that, errors give 4, play state 1 or 8 gives 0, and any
                    // exception gives 5.
                    if (DateTime.UtcNow >= deadline) {
                        ExitCode = 0;
                        Close();
                        return;
                    }

                    object errorState = GetComProperty(player, "Error");
                    int errorCount = Convert.ToInt32(GetComProperty(errorState, "errorCount"));
                    // The error object is released on every tick, so up to ten per second do not
                    // pile up.
                    ReleaseComObject(errorState);
                    if (errorCount > 0) {
                        ExitCode = 4;
                        Close();
                        return;
                    }

                    int playState = Convert.ToInt32(GetComProperty(player, "playState"));
                    if (playState == 1 || playState == 8) {
                        ExitCode = 0;
                        Close();
                    }
                } catch {
                    ExitCode = 5;
                    Close();
                }
            }

            private void Close() {
                // The flag is set and the timer stopped before anything else, so no later tick can
                // overwrite ExitCode.
                closing = true;
                timer.Stop();
                StopPlayer();
                ExitThread();
            }

            private void StopPlayer() {
                try {
                    // The controls object is null when setup failed early, and failures of stop
                    // are ignored.
                    if (controls != null) {
                        InvokeComMethod(controls, "stop");
                    }
                } catch {
                }
            }
        }
    }
}

/*
 * Simulates a dome whose state lives in fields guarded by one lock. Slews and shutter moves each
 * start a background task that is tied to its own cancellation source. Starting a new move cancels
 * the one before it. Each task re-checks its token under the lock before writing a final state, so
 * a move that was replaced never overwrites newer state. Abort, disconnect and Dispose all cancel
 * through the same helpers.
 */
using System;
using ASCOM;
using ASCOM.DeviceInterface;
using System.Threading.Tasks;
using System.Threading;

namespace DomeAscom
{
    internal sealed class SimulatedDomeController : IDomeController, IDisposable
    {
        /// <summary>
        /// Sets slew duration as distance divided by speed: a 90° move takes 3 s.
        /// </summary>
        private const double DegreesPerSecond = 30.0;
        /// <summary>
        /// Interval between azimuth updates while slewing, and the step by which cancellation is
        /// noticed.
        /// </summary>
        private const int MotionUpdateMilliseconds = 100;
        private const int ShutterTravelMilliseconds = 2500;

        /// <summary>
        /// Guards every mutable field below; the background tasks take it too before writing
        /// azimuth, flags or shutter state.
        /// </summary>
        private readonly object syncRoot = new object();
        private bool connected;
        private double azimuth;
        private int telescopeSideOfPier = 9;
        private double parkAzimuth;
        private bool atHome = true;
        private bool atPark;
        private bool slewing;
        private ShutterState shutterStatus = ShutterState.shutterClosed;
        /// <summary>
        /// Replaced on every new slew; the old source stays cancelled so its task exits.
        /// </summary>
        private CancellationTokenSource slewCancellation = new CancellationTokenSource();
        private CancellationTokenSource shutterCancellation = new CancellationTokenSource();

        public bool Connected
        {
            get { lock (syncRoot) { return connected; } }
            // Disconnecting stops any slew and faults a shutter caught mid-travel. Reconnecting
            // does not clear shutterError.
            set
            {
                lock (syncRoot)
                {
                    connected = value;
                    if (!connected)
                    {
                        CancelSlewLocked();
                        if (shutterStatus == ShutterState.shutterOpening || shutterStatus == ShutterState.shutterClosing)
                        {
                            CancelShutterLocked();
                            shutterStatus = ShutterState.shutterError;
                        }
                    }
                }
            }
        }

        public double Azimuth { get { lock (syncRoot) { return azimuth; } } }
        public double Altitude { get { return 0.0; } }
        public bool AtHome { get { lock (syncRoot) { return atHome; } } }
        public bool AtPark { get { lock (syncRoot) { return atPark; } } }
        public bool RainDetected { get { return false; } }
        public ShutterState ShutterStatus { get { lock (syncRoot) { return shutterStatus; } } }

        public bool Slewing
        {
            get
            {
                lock (syncRoot)
                {
                    // Reports true during shutter travel as well as rotation.
                    return slewing || shutterStatus == ShutterState.shutterOpening || shutterStatus == ShutterState.shutterClosing;
                }
            }
        }

        public int TelescopeSideOfPier { get { lock (syncRoot) { return telescopeSideOfPier; } } }
        public string SlitPredictionWarning { get { return string.Empty; } }
        public int SlitPredictionPopupToken { get { return 0; } }

        public void Abort()
        {
            lock (syncRoot)
            {
                CancelSlewLocked();
                // A shutter that is already open, closed or in error keeps its state; only one in
                // travel is cancelled and marked as an error.
                if (shutterStatus == ShutterState.shutterOpening || shutterStatus == ShutterState.shutterClosing)
                {
                    CancelShutterLocked();
                    shutterStatus = ShutterState.shutterError;
                }
            }
        }

        public void CloseShutter()
        {
            lock (syncRoot)
            {
                // Returns quietly if a close is already under way or done; from open, opening or
                // error it proceeds.
                if (shutterStatus == ShutterState.shutterClosing || shutterStatus == ShutterState.shutterClosed)
                {
                    return;
                }
            }

            // Throws NotConnectedException when disconnected, so the sound below only plays once a
            // move has actually started.
            StartShutterMove(ShutterState.shutterClosing, ShutterState.shutterClosed);
            ConnectionSoundPlayer.PlayClose();
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                // Cancelling before disposing lets running tasks leave through their cancellation
                // path.
                CancelSlewLocked();
                CancelShutterLocked();
                slewCancellation.Dispose();
                shutterCancellation.Dispose();
            }
        }

        public void EmergencyStop()
        {
            Abort();
        }

        public void FindHome()
        {
            // Completes at azimuth 0 with AtHome set and AtPark clear.
            StartSlew(0.0, true, false);
        }

        public int? GetDomeRadiusMillimeters()
        {
            return 2000;
        }

        public void OpenShutter()
        {
            lock (syncRoot)
            {
                if (shutterStatus == ShutterState.shutterOpening || shutterStatus == ShutterState.shutterOpen)
                {
                    return;
                }
            }

            StartShutterMove(ShutterState.shutterOpening, ShutterState.shutterOpen);
            ConnectionSoundPlayer.PlayOpen();
        }

        public void Park()
        {
            double target;
            lock (syncRoot)
            {
                // Reads the stored park azimuth under the lock, then slews without holding it.
                target = parkAzimuth;
            }

            StartSlew(target, false, true);
        }

        public void SetPark()
        {
            lock (syncRoot)
            {
                // Stores the current azimuth as the park position, even while a slew is in
                // progress.
                parkAzimuth = azimuth;
            }
        }

        public void SetTelescopeSideOfPier(int sideOfPier)
        {
            // Only these three values are accepted; any other value throws before the connection
            // check.
            if (sideOfPier != 1 && sideOfPier != -1 && sideOfPier != 9)
            {
                throw new InvalidValueException("SideOfPier", sideOfPier.ToString(), "1, -1, or 9");
            }

            lock (syncRoot)
            {
                EnsureConnectedLocked();
                telescopeSideOfPier = sideOfPier;
            }
        }

        public void SlewToAzimuth(double targetAzimuth)
        {
            StartSlew(targetAzimuth, false, false);
        }

        public void RotateDomeByStep(double direction, double degrees)
        {
            // Zero or negative step sizes do nothing.
            if (degrees <= 0)
            {
                return;
            }

            // A negative direction lowers azimuth: at 5° with direction -1 and 10°, the target is
            // -5, which normalizes to 355.
            var signedDelta = direction < 0 ? -degrees : degrees;
            StartSlew(NormalizeAzimuth(Azimuth + signedDelta), false, false);
        }

        public void SlewToDomeAzimuth(double targetAzimuth)
        {
            StartSlew(targetAzimuth, false, false);
        }

        public void SyncToAzimuth(double syncedAzimuth)
        {
            lock (syncRoot)
            {
                // Jumps straight to the value with no motion and no connection check. AtHome and
                // AtPark are recomputed with a 0.001° tolerance.
                azimuth = NormalizeAzimuth(syncedAzimuth);
                atHome = Math.Abs(azimuth) < 0.001;
                atPark = Math.Abs(AngularDistance(azimuth, parkAzimuth)) < 0.001;
            }
        }

        private void StartSlew(double targetAzimuth, bool markHomeWhenComplete, bool markParkWhenComplete)
        {
            CancellationToken token;
            double startAzimuth;

            lock (syncRoot)
            {
                // Every flag is changed in one locked block, so readers never see a half-started
                // slew.
                EnsureConnectedLocked();
                // Cancels any running slew before its source is replaced, so only the newest task
                // can finish.
                CancelSlewLocked();
                slewCancellation = new CancellationTokenSource();
                token = slewCancellation.Token;
                targetAzimuth = NormalizeAzimuth(targetAzimuth);
                startAzimuth = azimuth;
                atHome = false;
                atPark = false;
                slewing = true;
            }

            var distance = AngularDistance(startAzimuth, targetAzimuth);
            // Durations have a 0.2 s floor: 3° would take 0.1 s but is raised to 0.2 s, and a
            // zero-distance slew still runs briefly.
            var duration = TimeSpan.FromSeconds(Math.Max(0.2, distance / DegreesPerSecond));

            Task.Run(async () =>
            {
                var startTime = DateTime.UtcNow;
                try
                {
                    while (true)
                    {
                        // Checked on every pass so that a replaced or aborted slew stops writing
                        // azimuth.
                        token.ThrowIfCancellationRequested();
                        var elapsed = DateTime.UtcNow - startTime;
                        var fraction = elapsed.TotalMilliseconds / duration.TotalMilliseconds;
                        if (fraction >= 1.0)
                        {
                            break;
                        }

                        lock (syncRoot)
                        {
                            // fraction stays below 1 here, so the exact target is set only in the
                            // completion block.
                            azimuth = InterpolateShortestPath(startAzimuth, targetAzimuth, fraction);
                        }

                        await Task.Delay(MotionUpdateMilliseconds, token).ConfigureAwait(false);
                    }

                    lock (syncRoot)
                    {
                        // Re-checked under the lock because cancellation can arrive between the
                        // loop exit and this point; without it, a stale slew could clear slewing
                        // for a newer one.
                        if (!token.IsCancellationRequested)
                        {
                            azimuth = targetAzimuth;
                            atHome = markHomeWhenComplete;
                            atPark = markParkWhenComplete;
                            slewing = false;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        private void StartShutterMove(ShutterState movingState, ShutterState completedState)
        {
            CancellationToken token;

            lock (syncRoot)
            {
                EnsureConnectedLocked();
                CancelShutterLocked();
                shutterCancellation = new CancellationTokenSource();
                token = shutterCancellation.Token;
                // Set at once, so ShutterStatus and Slewing reflect the move before the delay
                // begins.
                shutterStatus = movingState;
            }

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(ShutterTravelMilliseconds, token).ConfigureAwait(false);
                    lock (syncRoot)
                    {
                        // Keeps an aborted or replaced move from overwriting shutterError or the
                        // newer target state.
                        if (!token.IsCancellationRequested)
                        {
                            shutterStatus = completedState;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        private void CancelSlewLocked()
        {
            if (!slewCancellation.IsCancellationRequested)
            {
                slewCancellation.Cancel();
            }
            // Clears slewing at once, since a cancelled task never reaches its own reset.
            slewing = false;
        }

        private void CancelShutterLocked()
        {
            if (!shutterCancellation.IsCancellationRequested)
            {
                shutterCancellation.Cancel();
            }
        }

        private void EnsureConnectedLocked()
        {
            if (!connected)
            {
                throw new NotConnectedException("Dome is not connected.");
            }
        }

        private static double AngularDistance(double start, double target)
        {
            // Example: 350° to 10° gives a raw delta of 340, and the shorter way is min(340, 20) =
            // 20°.
            var delta = Math.Abs(NormalizeAzimuth(target) - NormalizeAzimuth(start));
            return Math.Min(delta, 360.0 - delta);
        }

        private static double InterpolateShortestPath(double start, double target, double fraction)
        {
            var normalizedStart = NormalizeAzimuth(start);
            var normalizedTarget = NormalizeAzimuth(target);
            var delta = normalizedTarget - normalizedStart;
            // Folds the delta into -180..180 to pick the shorter direction. From 350 to 10, -340
            // becomes +20, and halfway gives 360, which normalizes to 0.
            if (delta > 180.0)
            {
                delta -= 360.0;
            }
            else if (delta < -180.0)
            {
                delta += 360.0;
            }

            return NormalizeAzimuth(normalizedStart + delta * fraction);
        }

        private static double NormalizeAzimuth(double value)
        {
            // In C#, % keeps the sign of the dividend, so -30 % 360 is -30; the correction below
            // makes that 330. 720 becomes 0.
            var normalized = value % 360.0;
            if (normalized < 0.0)
            {
                normalized += 360.0;
            }

            return normalized;
        }
    }
}

/*
 * Drives a dome roof controller over one TCP connection, and sends absolute rotation moves as HTTP
 * GET requests to the same host. Connect opens the socket, publishes the stream under syncRoot and
 * starts two background threads. The reader splits incoming bytes into delimited frames and feeds
 * ProcessFrame; the poller regularly requests status and refreshes mount data. Public commands
 * write ASCII strings through SendCommand and set optimistic state flags that later frames confirm
 * or overwrite. An optional ASCOM Telescope supplies pier side, altitude and slew state, which
 * feed the controller and a slit interference warning.
 */
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.DriverAccess;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DomeAscom
{
    /// <summary>
    /// Every getter takes syncRoot, so a value written by the reader thread is read whole. Dispose
    /// only calls Disconnect.
    /// </summary>
    internal sealed class NissinDomeController : IDomeController, IDisposable
    {
        /// <summary>
        /// Firmware settings frames overwrite the geometry fields on this instance after
        /// connecting, so these values can differ from what the caller passed in.
        /// </summary>
        private readonly DriverSettings settings;
        /// <summary>
        /// Guards every mutable field and every stream write. It is also the Monitor that
        /// GetDomeRadiusMillimeters waits on and that radius-bearing frames pulse.
        /// </summary>
        private readonly object syncRoot = new object();
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// Cancelled by Disconnect or by a failing worker; both worker loops watch its token.
        /// </summary>
        private CancellationTokenSource cancellation;
        private Thread readerThread;
        private Thread pollThread;
        /// <summary>
        /// Set only when a telescope driver id is configured and the Telescope could be created and
        /// connected.
        /// </summary>
        private Telescope telescope;
        private bool connected;
        /// <summary>
        /// True only when this controller switched the mount's Connected on. Disconnecting
        /// therefore leaves alone a mount that was already connected elsewhere.
        /// </summary>
        private bool telescopeConnectedByThisController;
        /// <summary>
        /// Pier side as 1 for east, -1 for west, and 9 when it cannot be read. It starts at 9.
        /// </summary>
        private int telescopeSideOfPier = 9;
        private bool rotationMoving;
        private bool findingHome;
        private bool parking;
        /// <summary>
        /// Set only by i position frames. CompleteRotation uses it to decide whether a real
        /// position arrived during the move, or whether the target should become the final azimuth.
        /// </summary>
        private bool receivedAzimuthDuringMove;
        private double rawAzimuth;
        /// <summary>
        /// Set by SyncToAzimuth. Position frames add it to rawAzimuth to give azimuth, and a $
        /// home frame resets it to 0.
        /// </summary>
        private double syncOffset;
        private double azimuth;
        private double altitude;
        /// <summary>
        /// The azimuth a move is heading for, or null when idle. CompleteRotation consumes it.
        /// </summary>
        private double? targetAzimuth;
        private ShutterState shutterStatus = ShutterState.shutterClosed;
        /// <summary>
        /// Stays 0 until SetPark, so at first AtHome and AtPark both test against north.
        /// </summary>
        private double parkAzimuth;
        /// <summary>
        /// Filled by a D frame or a V settings frame. It is null while an answer to :D# is awaited.
        /// </summary>
        private int? domeRadiusMillimeters;
        /// <summary>
        /// Rises by one each time a mount slew ends with the dome standing still. A display can
        /// compare it with the last value it saw to show the warning once per new pointing.
        /// </summary>
        private int slitPredictionPopupToken;
        private bool slitPredictionSawTelescopeSlew;
        /// <summary>
        /// This flag and the next keep slit predictions blank until a dome position and a full
        /// settings frame have both arrived on this connection.
        /// </summary>
        private bool receivedDomeAzimuth;
        private bool receivedFirmwareSettings;
        private string slitPredictionWarning = string.Empty;
        private bool rainDetected;
        private bool atHome;
        private bool atPark;

        public NissinDomeController(DriverSettings settings)
        {
            // Firmware frames later change fields on this object, so it is normalised here and
            // again after each settings frame.
            this.settings = settings.Clone();
            this.settings.Normalize();
        }

        public bool Connected
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.connected;
                }
            }
            // Both Connect and Disconnect return early when already in the requested state, so
            // repeated sets are harmless.
            set
            {
                if (value)
                {
                    this.Connect();
                }
                else
                {
                    this.Disconnect();
                }
            }
        }

        public double Azimuth
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.azimuth;
                }
            }
        }

        public double Altitude
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.altitude;
                }
            }
        }

        public bool AtHome
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.atHome;
                }
            }
        }

        public bool AtPark
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.atPark;
                }
            }
        }

        public bool RainDetected
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.rainDetected;
                }
            }
        }

        public ShutterState ShutterStatus
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.shutterStatus;
                }
            }
        }

        public bool Slewing
        {
            get
            {
                lock (this.syncRoot)
                {
                    // True while rotating or while the shutter is moving, so a client waiting on
                    // Slewing waits for both.
                    return this.rotationMoving || this.shutterStatus == ShutterState.shutterOpening || this.shutterStatus == ShutterState.shutterClosing;
                }
            }
        }

        public int TelescopeSideOfPier
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.telescopeSideOfPier;
                }
            }
        }

        public string SlitPredictionWarning
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.slitPredictionWarning;
                }
            }
        }

        public int SlitPredictionPopupToken
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.slitPredictionPopupToken;
                }
            }
        }

        /// <summary>
        /// Sends S, then clears the motion state so Slewing reads false at once, then sends M0. A
        /// shutter caught mid-move is marked shutterError until a later status, O or C frame
        /// reports a definite state.
        /// </summary>
        public void Abort()
        {
            this.EnsureConnected();
            this.SendCommand("S");
            lock (this.syncRoot)
            {
                if (this.shutterStatus == ShutterState.shutterOpening || this.shutterStatus == ShutterState.shutterClosing)
                {
                    this.shutterStatus = ShutterState.shutterError;
                }
                this.rotationMoving = false;
                this.findingHome = false;
                this.parking = false;
                this.targetAzimuth = null;
            }
            this.SendCommand("M0");
        }

        public void CloseShutter()
        {
            this.EnsureConnected();
            lock (this.syncRoot)
            {
                if (this.shutterStatus == ShutterState.shutterClosing || this.shutterStatus == ShutterState.shutterClosed)
                {
                    return;
                }
                this.shutterStatus = ShutterState.shutterClosing;
            }
            this.SendCommand("C");
            ConnectionSoundPlayer.PlayClose();
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        /// <summary>
        /// Unlike Abort, sends only the emergency command and then updates local state; no M0
        /// follows. It also clears receivedAzimuthDuringMove.
        /// </summary>
        public void EmergencyStop()
        {
            this.EnsureConnected();
            this.SendCommand("#EMG:");
            lock (this.syncRoot)
            {
                this.rotationMoving = false;
                this.findingHome = false;
                this.parking = false;
                this.receivedAzimuthDuringMove = false;
                this.targetAzimuth = null;
                if (this.shutterStatus == ShutterState.shutterOpening || this.shutterStatus == ShutterState.shutterClosing)
                {
                    this.shutterStatus = ShutterState.shutterError;
                }
            }
        }

        /// <summary>
        /// Flags a homing rotation before sending H, so CompleteRotation marks AtHome when STOP
        /// arrives. targetAzimuth is null, so no azimuth snap happens. A $ frame also ends homing,
        /// with azimuth 0.
        /// </summary>
        public void FindHome()
        {
            this.EnsureConnected();
            lock (this.syncRoot)
            {
                this.rotationMoving = true;
                this.findingHome = true;
                this.parking = false;
                this.receivedAzimuthDuringMove = false;
                this.targetAzimuth = null;
                this.atHome = false;
                this.atPark = false;
            }
            this.SendCommand("H");
        }

        /// <summary>
        /// Clears the cached radius, asks for it with :D#, and blocks until the reader thread
        /// stores a positive value or the deadline passes. On timeout it returns null.
        /// </summary>
        public int? GetDomeRadiusMillimeters()
        {
            this.EnsureConnected();
            lock (this.syncRoot)
            {
                this.domeRadiusMillimeters = null;
            }

            this.SendCommand(":D#");

            // Waits at least 1000 ms, or one poll interval if that is longer: a 2500 ms interval
            // gives a 2.5 s wait.
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(1000, this.settings.PollIntervalMilliseconds));
            lock (this.syncRoot)
            {
                while (!this.domeRadiusMillimeters.HasValue)
                {
                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }
                    // Monitor.Wait releases syncRoot, which lets the reader thread store the
                    // radius and call PulseAll. After each wake the remaining time is recomputed.
                    Monitor.Wait(this.syncRoot, remaining);
                }
                return this.domeRadiusMillimeters;
            }
        }

        /// <summary>
        /// Does nothing when the shutter is already opening or open, so repeated calls send no
        /// command and play no sound. The status is set before sending, so Slewing is true at once.
        /// </summary>
        public void OpenShutter()
        {
            this.EnsureConnected();
            lock (this.syncRoot)
            {
                if (this.shutterStatus == ShutterState.shutterOpening || this.shutterStatus == ShutterState.shutterOpen)
                {
                    return;
                }
                this.shutterStatus = ShutterState.shutterOpening;
            }
            this.SendCommand("O");
            ConnectionSoundPlayer.PlayOpen();
        }

        /// <summary>
        /// Marks the move as parking so CompleteRotation sets AtPark when STOP arrives. It then
        /// slews without mount data, so the move request carries only the azimuth.
        /// </summary>
        public void Park()
        {
            this.EnsureConnected();
            double park;
            lock (this.syncRoot)
            {
                park = this.parkAzimuth;
                this.parking = true;
            }
            this.SlewToDomeAzimuth(park);
        }

        /// <summary>
        /// Records the current reported azimuth as the park position, locally only; nothing is sent
        /// to the controller. AtPark becomes true at once.
        /// </summary>
        public void SetPark()
        {
            lock (this.syncRoot)
            {
                this.parkAzimuth = this.azimuth;
                this.atPark = true;
            }
        }

        /// <summary>
        /// Validates before checking the connection, so a bad value throws InvalidValueException
        /// even when disconnected. For example, -1 sends :J-1#.
        /// </summary>
        public void SetTelescopeSideOfPier(int sideOfPier)
        {
            if (sideOfPier != 1 && sideOfPier != -1 && sideOfPier != 9)
            {
                throw new InvalidValueException("SideOfPier", sideOfPier.ToString(CultureInfo.InvariantCulture), "1, -1, or 9");
            }

            this.EnsureConnected();
            this.SendCommand(":J" + sideOfPier.ToString(CultureInfo.InvariantCulture) + "#");
            lock (this.syncRoot)
            {
                this.telescopeSideOfPier = sideOfPier;
            }
        }

        /// <summary>
        /// The interface slew adds mount altitude, pier side and latitude to the move request when
        /// a telescope is available.
        /// </summary>
        public void SlewToAzimuth(double requestedAzimuth)
        {
            this.SlewToAzimuth(requestedAzimuth, true);
        }

        /// <summary>
        /// Moves relative to the current azimuth. Any negative direction turns one way; zero or
        /// positive turns the other. Steps under half a degree, which round to no command, NaN or
        /// infinite degrees return without sending, after the connection check. Steps over 360
        /// degrees turn 360, as the step command does. Example: azimuth 350, direction 1 and 20
        /// degrees give a target of 10.
        /// </summary>
        public void RotateDomeByStep(double direction, double degrees)
        {
            this.EnsureConnected();
            if (degrees < 0.5 || double.IsNaN(degrees) || double.IsInfinity(degrees))
            {
                return;
            }

            degrees = Math.Min(degrees, 360);

            var sign = direction < 0 ? -1 : 1;
            lock (this.syncRoot)
            {
                this.targetAzimuth = NormalizeAzimuth(this.azimuth + sign * degrees);
                this.rotationMoving = true;
                this.findingHome = false;
                this.receivedAzimuthDuringMove = false;
                this.atHome = false;
                this.atPark = false;
            }

            // The step command carries whole degrees, so the target kept here keeps the fraction
            // while the controller moves a rounded amount.
            this.SendAzimuthStepRequest(sign, degrees);
        }

        public void SlewToDomeAzimuth(double requestedAzimuth)
        {
            this.SlewToAzimuth(requestedAzimuth, includeTelescopeContext: false);
        }

        /// <summary>
        /// Target and hardware azimuth are computed under the lock. Hardware is the request minus
        /// syncOffset, both wrapped to 0–360, so -30 becomes 330. The mount is queried after the
        /// lock is released, because ASCOM calls can be slow and would otherwise block the reader
        /// thread. A move request that fails ends the move, parking included, before the error
        /// reaches the caller.
        /// </summary>
        private void SlewToAzimuth(double requestedAzimuth, bool includeTelescopeContext)
        {
            this.EnsureConnected();
            double hardware;
            lock (this.syncRoot)
            {
                requestedAzimuth = NormalizeAzimuth(requestedAzimuth);
                hardware = NormalizeAzimuth(requestedAzimuth - this.syncOffset);
                this.targetAzimuth = requestedAzimuth;
                this.rotationMoving = true;
                this.findingHome = false;
                this.receivedAzimuthDuringMove = false;
                this.atHome = false;
                this.atPark = false;
            }

            var context = includeTelescopeContext ? this.ReadTelescopeMoveContext() : default(TelescopeMoveContext);
            try
            {
                this.SendAzimuthMoveRequest(hardware, context);
            }
            catch
            {
                lock (this.syncRoot)
                {
                    this.rotationMoving = false;
                    this.parking = false;
                    this.targetAzimuth = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Sets syncOffset so that the reported azimuth becomes the synced one, then requests fresh
        /// status and sends q. Later position frames add the offset to the board's azimuth.
        /// Example: board at 120, sync to 100 gives an offset of -20.
        /// </summary>
        public void SyncToAzimuth(double syncedAzimuth)
        {
            this.EnsureConnected();
            lock (this.syncRoot)
            {
                this.syncOffset = NormalizeSignedOffset(syncedAzimuth - this.rawAzimuth);
                this.azimuth = NormalizeAzimuth(this.rawAzimuth + this.syncOffset);
            }

            this.SendCommand(":T#");
            this.SendCommand("q");
        }

        /// <summary>
        /// Opens the socket with a timeout and publishes it, then starts the reader and poll
        /// threads. It sends the initial queries, and attaches the mount when one is configured.
        /// </summary>
        private void Connect()
        {
            lock (this.syncRoot)
            {
                if (this.connected)
                {
                    return;
                }
            }

            var tcp = new TcpClient();
            try
            {
                // BeginConnect plus a wait on its handle gives a connect timeout. When it expires,
                // the client is closed and a DriverException is raised.
                var connectResult = tcp.BeginConnect(this.settings.Host, this.settings.Port, null, null);
                if (!connectResult.AsyncWaitHandle.WaitOne(this.settings.ConnectTimeoutMilliseconds))
                {
                    tcp.Close();
                    throw new DriverException("Timed out connecting to Teensy dome controller.");
                }
                tcp.EndConnect(connectResult);
                var networkStream = tcp.GetStream();
                // The 250 ms read timeout makes the blocked ReadByte in ReadLoop return regularly,
                // so the loop can notice cancellation.
                networkStream.ReadTimeout = 250;
                networkStream.WriteTimeout = 1000;
                var cancel = new CancellationTokenSource();
                var reader = new Thread(this.ReadLoop);
                var poll = new Thread(this.PollLoop);
                // Background threads do not keep the process alive if Disconnect is never called.
                reader.IsBackground = true;
                reader.Name = "NISSIN Dome TCP Reader";
                poll.IsBackground = true;
                poll.Name = "NISSIN Dome TCP Poll";

                // The stream and the connected flag are published before the threads start.
                // ReadLoop exits as soon as it finds a null stream, and SendCommand refuses to
                // write while disconnected.
                lock (this.syncRoot)
                {
                    this.client = tcp;
                    this.stream = networkStream;
                    this.cancellation = cancel;
                    this.connected = true;
                    this.receivedDomeAzimuth = false;
                    this.receivedFirmwareSettings = false;
                    this.slitPredictionWarning = string.Empty;
                    this.slitPredictionSawTelescopeSlew = false;
                }

                reader.Start(cancel.Token);
                poll.Start(cancel.Token);
                lock (this.syncRoot)
                {
                    this.readerThread = reader;
                    this.pollThread = poll;
                }

                // The initial requests mean the first replies start arriving without waiting a
                // full poll interval.
                this.SendCommand("q");
                this.SendCommand("X");
                this.SendCommand(":T#");
                this.SendCommand(":U#");
                this.SendCommand(":D#");
                this.SendCommand(":V#");
                // With a mount configured, the pier side is either read and sent or forced to 9.
                // Without one, :J9# is sent.
                if (this.NeedsTelescopeConnection())
                {
                    this.ConnectTelescopeSideOfPierSource();
                    if (this.settings.AutoCheckTelescopeSideOfPierOnConnect)
                    {
                        this.UpdateTelescopeSideOfPierFromAscom(forceSend: true);
                    }
                    else
                    {
                        this.SendUnknownTelescopeSideOfPier(forceSend: true);
                    }
                    this.UpdateSlitPredictionFromAscom();
                }
                else
                {
                    this.SendUnknownTelescopeSideOfPier(forceSend: true);
                }
            }
            catch (Exception ex)
            {
                // A failure releases any mount opened here and closes the socket. Other exception
                // types are wrapped, so callers see a DriverException with the cause attached.
                this.DisconnectTelescopeSideOfPierSource();
                tcp.Close();
                if (ex is DriverException)
                {
                    throw;
                }
                throw new DriverException("Unable to connect to Teensy dome controller: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Snapshots and clears all connection state in one lock, so later commands fail with
        /// NotConnectedException and the workers see a null stream. Cancelling the token and
        /// closing the stream then unblocks ReadByte. Each thread gets up to 500 ms to exit before
        /// the token source is disposed. When nothing is connected it returns at once.
        /// </summary>
        private void Disconnect()
        {
            CancellationTokenSource cancel;
            TcpClient tcp;
            NetworkStream networkStream;
            Thread reader;
            Thread poll;
            lock (this.syncRoot)
            {
                if (!this.connected && this.client == null)
                {
                    return;
                }
                cancel = this.cancellation;
                tcp = this.client;
                networkStream = this.stream;
                reader = this.readerThread;
                poll = this.pollThread;
                this.connected = false;
                this.rotationMoving = false;
                this.findingHome = false;
                this.parking = false;
                this.targetAzimuth = null;
                this.slitPredictionWarning = string.Empty;
                this.slitPredictionSawTelescopeSlew = false;
                this.client = null;
                this.stream = null;
                this.cancellation = null;
                this.readerThread = null;
                this.pollThread = null;
            }

            if (cancel != null)
            {
                cancel.Cancel();
            }

            if (networkStream != null)
            {
                networkStream.Close();
            }
            if (tcp != null)
            {
                tcp.Close();
            }
            JoinThread(reader);
            JoinThread(poll);
            if (cancel != null)
            {
                cancel.Dispose();
            }
            this.DisconnectTelescopeSideOfPierSource();
        }

        /// <summary>
        /// Skips a null thread and the calling thread itself.
        /// </summary>
        private static void JoinThread(Thread thread)
        {
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(500);
            }
        }

        /// <summary>
        /// Reads one byte at a time and builds frames that open with # or : and close with the
        /// other character. Example: the bytes :T123.4,45,O# yield the frame T123.4,45,O, and bytes
        /// outside a frame are dropped. End of stream, or any read failure other than a timeout,
        /// ends the loop and marks the connection lost.
        /// </summary>
        private void ReadLoop(object state)
        {
            var token = (CancellationToken)state;
            var frame = new StringBuilder();
            var inFrame = false;
            var closing = '\0';
            while (!token.IsCancellationRequested)
            {
                NetworkStream networkStream;
                lock (this.syncRoot)
                {
                    // The stream reference is read under the lock on each pass, so a Disconnect
                    // that nulls it stops the loop.
                    networkStream = this.stream;
                }
                if (networkStream == null)
                {
                    break;
                }
                int value;
                try
                {
                    value = networkStream.ReadByte();
                }
                catch (IOException ex)
                {
                    if (IsReadTimeout(ex))
                    {
                        continue;
                    }
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch
                {
                    break;
                }

                if (value < 0)
                {
                    break;
                }

                var ch = (char)value;
                if (!inFrame)
                {
                    if (ch == '#' || ch == ':')
                    {
                        inFrame = true;
                        closing = ch == '#' ? ':' : '#';
                        frame.Length = 0;
                    }
                    continue;
                }

                if (ch == closing)
                {
                    // ProcessFrame runs on this thread and takes syncRoot itself.
                    this.ProcessFrame(frame.ToString());
                    inFrame = false;
                    closing = '\0';
                    frame.Length = 0;
                    continue;
                }

                // A frame longer than 64 characters is discarded and the reader goes back to
                // looking for an opening delimiter. A lost closing byte therefore cannot grow the
                // buffer without limit.
                if (frame.Length < 64)
                {
                    frame.Append(ch);
                }
                else
                {
                    inFrame = false;
                    frame.Length = 0;
                }
            }
            // Also runs after a normal Disconnect. The state is then already cleared, and
            // MarkDisconnectedFromWorker returns early.
            this.MarkDisconnectedFromWorker();
        }

        /// <summary>
        /// A NetworkStream read timeout surfaces as an IOException wrapping a SocketException with
        /// TimedOut, or WouldBlock under Mono. Only that case keeps the loop running.
        /// </summary>
        private static bool IsReadTimeout(IOException ex)
        {
            var socketException = ex.InnerException as SocketException;
            return socketException != null && (socketException.SocketErrorCode == SocketError.TimedOut || socketException.SocketErrorCode == SocketError.WouldBlock);
        }

        /// <summary>
        /// WaitOne returns true when the token is cancelled, which ends the loop; otherwise it
        /// times out after one poll interval and the body runs. Any exception, including
        /// NotConnectedException from SendCommand, marks the connection lost and stops polling.
        /// </summary>
        private void PollLoop(object state)
        {
            var token = (CancellationToken)state;
            while (!token.WaitHandle.WaitOne(this.settings.PollIntervalMilliseconds))
            {
                try
                {
                    // Mount queries come first, so a changed pier side is sent ahead of the status
                    // requests.
                    if (this.NeedsTelescopeConnection())
                    {
                        if (this.settings.AutoCheckTelescopeSideOfPierOnConnect)
                        {
                            this.UpdateTelescopeSideOfPierFromAscom(forceSend: false);
                        }
                        this.UpdateSlitPredictionFromAscom();
                    }
                    this.SendCommand(":T#");
                    this.SendCommand(":U#");
                    this.SendCommand(":V#");
                    this.SendCommand("q");
                }
                catch
                {
                    this.MarkDisconnectedFromWorker();
                    break;
                }
            }
        }

        private bool NeedsTelescopeConnection()
        {
            return !string.IsNullOrWhiteSpace(this.settings.TelescopeDriverId);
        }

        /// <summary>
        /// Runs on the reader thread under syncRoot. Frames starting with i, D, V, T or U are
        /// dispatched by that first character; short event frames are matched by exact text, and
        /// anything else is ignored. The prefix checks come first, so a frame such as D150 never
        /// reaches the switch.
        /// </summary>
        private void ProcessFrame(string frame)
        {
            if (string.IsNullOrEmpty(frame))
            {
                return;
            }

            lock (this.syncRoot)
            {
                if (frame[0] == 'i')
                {
                    double parsed;
                    if (double.TryParse(frame.Substring(1), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
                    {
                        this.rawAzimuth = NormalizeAzimuth(parsed);
                        this.azimuth = NormalizeAzimuth(this.rawAzimuth + this.syncOffset);
                        this.receivedDomeAzimuth = true;
                        this.receivedAzimuthDuringMove = true;
                        // Home and park allow half a degree, measured across north: 359.7 is 0.3
                        // from 0, so AtHome is true.
                        this.atHome = AngularDistance(this.azimuth, 0) < 0.5;
                        this.atPark = AngularDistance(this.azimuth, this.parkAzimuth) < 0.5;
                    }
                    return;
                }

                if (frame[0] == 'D')
                {
                    int parsedRadius;
                    if (int.TryParse(frame.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedRadius) && parsedRadius > 0)
                    {
                        this.domeRadiusMillimeters = parsedRadius;
                        // Wakes GetDomeRadiusMillimeters. A zero, negative or unparsable radius
                        // leaves it waiting.
                        Monitor.PulseAll(this.syncRoot);
                    }
                    return;
                }

                if (frame[0] == 'V')
                {
                    this.ProcessFirmwareSettingsFrame(frame.Substring(1));
                    return;
                }

                if (frame[0] == 'T')
                {
                    this.ProcessStatusFrame(frame.Substring(1));
                    return;
                }

                if (frame[0] == 'U')
                {
                    this.ProcessTelescopeStateFrame(frame.Substring(1));
                    return;
                }

                // Open and closed events also clear the rain flag.
                switch (frame)
                {
                    case "O":
                    case "%":
                        this.SetRainDetectedLocked(false);
                        this.shutterStatus = ShutterState.shutterOpen;
                        break;
                    case "C":
                    case "&":
                        this.SetRainDetectedLocked(false);
                        this.shutterStatus = ShutterState.shutterClosed;
                        break;
                    case "R":
                        this.SetRainDetectedLocked(true);
                        // Rain forces closing when the shutter was open or moving, and closed
                        // otherwise. For example, open becomes closing and error becomes closed.
                        this.shutterStatus = this.shutterStatus == ShutterState.shutterOpen || this.shutterStatus == ShutterState.shutterOpening || this.shutterStatus == ShutterState.shutterClosing
                            ? ShutterState.shutterClosing
                            : ShutterState.shutterClosed;
                        break;
                    // Keeps a direction already set by OpenShutter or CloseShutter. From open,
                    // closed or error it assumes opening.
                    case "M":
                        if (this.shutterStatus != ShutterState.shutterOpening && this.shutterStatus != ShutterState.shutterClosing)
                        {
                            this.shutterStatus = ShutterState.shutterOpening;
                        }
                        break;
                    case "STOP":
                        this.CompleteRotation();
                        break;
                    // Home reached: the position resets to 0 and any pending target is dropped.
                    case "$":
                        this.rotationMoving = false;
                        this.findingHome = false;
                        this.rawAzimuth = 0;
                        this.syncOffset = 0;
                        this.azimuth = 0;
                        this.atHome = true;
                        this.atPark = false;
                        this.receivedAzimuthDuringMove = false;
                        this.targetAzimuth = null;
                        break;
                    // Sets only AtHome; the motion flags are left for STOP or $ to clear.
                    case "H":
                        this.atHome = true;
                        break;
                    // Both end every move locally and turn a moving shutter into an error, as
                    // EmergencyStop does.
                    case "BUSY":
                    case "EMG":
                        this.rotationMoving = false;
                        this.findingHome = false;
                        this.parking = false;
                        this.receivedAzimuthDuringMove = false;
                        this.targetAzimuth = null;
                        if (this.shutterStatus == ShutterState.shutterOpening || this.shutterStatus == ShutterState.shutterClosing)
                        {
                            this.shutterStatus = ShutterState.shutterError;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the ASCOM Telescope for the configured id and turns it on only if it was off,
        /// recording that for the later disconnect. Any failure undoes what was done and swallows
        /// the error. The telescope then stays null, so pier side falls back to 9 and moves carry
        /// no mount data.
        /// </summary>
        private void ConnectTelescopeSideOfPierSource()
        {
            if (string.IsNullOrWhiteSpace(this.settings.TelescopeDriverId))
            {
                return;
            }

            Telescope mount = null;
            var connectedByThisController = false;
            try
            {
                mount = new Telescope(this.settings.TelescopeDriverId);
                if (!mount.Connected)
                {
                    mount.Connected = true;
                    connectedByThisController = true;
                }

                lock (this.syncRoot)
                {
                    this.telescope = mount;
                    this.telescopeConnectedByThisController = connectedByThisController;
                }
            }
            catch
            {
                if (mount != null)
                {
                    try
                    {
                        if (connectedByThisController && mount.Connected)
                        {
                            mount.Connected = false;
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        mount.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Takes the mount out under the lock, disconnects it only if this controller connected it,
        /// then disposes it. Errors from either step are ignored, so they do not interrupt the dome
        /// disconnect.
        /// </summary>
        private void DisconnectTelescopeSideOfPierSource()
        {
            Telescope mount;
            bool connectedByThisController;
            lock (this.syncRoot)
            {
                mount = this.telescope;
                connectedByThisController = this.telescopeConnectedByThisController;
                this.telescope = null;
                this.telescopeConnectedByThisController = false;
            }

            if (mount == null)
            {
                return;
            }

            try
            {
                if (connectedByThisController && mount.Connected)
                {
                    mount.Connected = false;
                }
            }
            catch
            {
            }

            try
            {
                mount.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the local side to 9 and sends :J9# when it changed, or when forced as on connect.
        /// </summary>
        private void SendUnknownTelescopeSideOfPier(bool forceSend)
        {
            bool changed;
            lock (this.syncRoot)
            {
                changed = this.telescopeSideOfPier != 9;
                this.telescopeSideOfPier = 9;
            }
            if (changed || forceSend)
            {
                this.SendCommand(":J9#");
            }
        }

        /// <summary>
        /// Sends the side only on a change unless forced, so the poll loop repeats nothing while
        /// the mount stays on one side. Going from east to west sends :J-1# once.
        /// </summary>
        private void UpdateTelescopeSideOfPierFromAscom(bool forceSend)
        {
            var pier = this.ReadTelescopeSideOfPierFromAscom();
            bool changed;
            lock (this.syncRoot)
            {
                changed = this.telescopeSideOfPier != pier;
                this.telescopeSideOfPier = pier;
            }
            if (changed || forceSend)
            {
                this.SendCommand(":J" + pier.ToString(CultureInfo.InvariantCulture) + "#");
            }
        }

        /// <summary>
        /// Clears the warning when prediction is off, geometry is missing, no dome position or
        /// settings frame has arrived yet, the mount is slewing, or the dome is rotating. Otherwise
        /// it computes a warning from the mount, dome azimuth, radius and pier side. The lock is
        /// released around mount calls and the calculation.
        /// </summary>
        private void UpdateSlitPredictionFromAscom()
        {
            if (!this.settings.SlitInterferencePredictionEnabled ||
                this.settings.DomeSlitWidthCentimeters <= 0 ||
                this.settings.SlitEffectiveViewAngleDegrees <= 0)
            {
                lock (this.syncRoot)
                {
                    this.slitPredictionWarning = string.Empty;
                }
                return;
            }

            Telescope currentTelescope;
            double domeAzimuth;
            int pierSide;
            double domeRadius;
            lock (this.syncRoot)
            {
                currentTelescope = this.telescope;
                domeAzimuth = this.azimuth;
                pierSide = this.telescopeSideOfPier;
                if (!this.receivedDomeAzimuth || !this.receivedFirmwareSettings)
                {
                    this.slitPredictionWarning = string.Empty;
                    return;
                }
                // Radius is in centimetres: a firmware value of 1503 mm gives 150.3. Without one
                // it is half the configured diameter, or 200 when none is set.
                if (this.domeRadiusMillimeters.HasValue)
                {
                    domeRadius = this.domeRadiusMillimeters.Value / 10.0;
                }
                else
                {
                    domeRadius = this.settings.DomeDiameterCentimeters > 0
                        ? this.settings.DomeDiameterCentimeters / 2.0
                        : DriverSettings.DefaultDomeRadiusCentimeters;
                }
            }

            var telescopeSlewing = TryReadTelescopeSlewing(currentTelescope);
            lock (this.syncRoot)
            {
                if (telescopeSlewing)
                {
                    this.slitPredictionSawTelescopeSlew = true;
                    this.slitPredictionWarning = string.Empty;
                    return;
                }

                if (this.rotationMoving)
                {
                    this.slitPredictionWarning = string.Empty;
                    return;
                }

                // The first calm pass after a mount slew bumps the popup token once and then
                // clears the flag.
                if (this.slitPredictionSawTelescopeSlew)
                {
                    this.slitPredictionSawTelescopeSlew = false;
                    this.slitPredictionPopupToken++;
                }
            }

            var warning = SlitPredictionCalculator.CreateWarning(currentTelescope, domeAzimuth, domeRadius, pierSide, this.settings);
            lock (this.syncRoot)
            {
                this.slitPredictionWarning = warning ?? string.Empty;
            }
        }

        /// <summary>
        /// Reconnects the mount if it dropped and returns its Slewing. Any failure counts as not
        /// slewing, so prediction carries on.
        /// </summary>
        private static bool TryReadTelescopeSlewing(Telescope currentTelescope)
        {
            if (currentTelescope == null)
            {
                return false;
            }

            try
            {
                if (!currentTelescope.Connected)
                {
                    currentTelescope.Connected = true;
                }
                return currentTelescope.Slewing;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 1, -1 or 9. The actual and destination sides are tried in the configured order.
        /// It returns 9 when there is no mount, the mount cannot be connected, or neither source
        /// gives east or west.
        /// </summary>
        private int ReadTelescopeSideOfPierFromAscom()
        {
            Telescope currentTelescope;
            lock (this.syncRoot)
            {
                currentTelescope = this.telescope;
            }

            if (currentTelescope == null)
            {
                return 9;
            }

            try
            {
                if (!currentTelescope.Connected)
                {
                    currentTelescope.Connected = true;
                }
            }
            catch
            {
                return 9;
            }

            if (this.settings.PreferDestinationSideOfPier)
            {
                var destination = TryReadDestinationSideOfPier(currentTelescope);
                if (destination.HasValue)
                {
                    return destination.Value;
                }

                var actual = TryReadSideOfPier(currentTelescope);
                if (actual.HasValue)
                {
                    return actual.Value;
                }
            }
            else
            {
                var actual = TryReadSideOfPier(currentTelescope);
                if (actual.HasValue)
                {
                    return actual.Value;
                }

                var destination = TryReadDestinationSideOfPier(currentTelescope);
                if (destination.HasValue)
                {
                    return destination.Value;
                }
            }

            return 9;
        }

        /// <summary>
        /// Maps pierEast to 1 and pierWest to -1. pierUnknown or any exception gives null.
        /// </summary>
        private static int? TryReadSideOfPier(Telescope currentTelescope)
        {
            try
            {
                var pier = currentTelescope.SideOfPier;
                if (pier == PierSide.pierEast)
                {
                    return 1;
                }
                if (pier == PierSide.pierWest)
                {
                    return -1;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Asks which side the mount would use for its present right ascension and declination.
        /// Mapping and failures work as in TryReadSideOfPier.
        /// </summary>
        private static int? TryReadDestinationSideOfPier(Telescope currentTelescope)
        {
            try
            {
                var rightAscension = currentTelescope.RightAscension;
                var declination = currentTelescope.Declination;
                var pier = currentTelescope.DestinationSideOfPier(rightAscension, declination);
                if (pier == PierSide.pierEast)
                {
                    return 1;
                }
                if (pier == PierSide.pierWest)
                {
                    return -1;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Needs at least eight comma-separated numbers: radius, slit width, aperture, three
        /// offsets, the GEM axis offset and the view angle. One bad field discards the whole frame.
        /// Example: a radius of 150.25 gives a diameter of 300.5 and 1503 mm after rounding away
        /// from zero. Sizes are clamped at 0 and the view angle to 0–180; offsets keep their sign.
        /// </summary>
        private void ProcessFirmwareSettingsFrame(string payload)
        {
            var fields = payload.Split(',');
            if (fields.Length < 8)
            {
                return;
            }

            double radius, slitWidth, aperture, northSouth, eastWest, height, gemAxis, viewAngle;
            if (!TryParseInvariant(fields[0], out radius) ||
                !TryParseInvariant(fields[1], out slitWidth) ||
                !TryParseInvariant(fields[2], out aperture) ||
                !TryParseInvariant(fields[3], out northSouth) ||
                !TryParseInvariant(fields[4], out eastWest) ||
                !TryParseInvariant(fields[5], out height) ||
                !TryParseInvariant(fields[6], out gemAxis) ||
                !TryParseInvariant(fields[7], out viewAngle))
            {
                return;
            }

            this.settings.DomeDiameterCentimeters = Math.Max(0, radius * 2.0);
            this.settings.DomeSlitWidthCentimeters = Math.Max(0, slitWidth);
            this.settings.TelescopeApertureMillimeters = Math.Max(0, aperture);
            this.settings.DomeOffsetNorthSouthCentimeters = northSouth;
            this.settings.DomeOffsetEastWestCentimeters = eastWest;
            this.settings.DomeOffsetHeightCentimeters = height;
            this.settings.DomeOffsetGemAxisCentimeters = gemAxis;
            this.settings.SlitEffectiveViewAngleDegrees = Math.Max(0, Math.Min(180, viewAngle));
            this.settings.Normalize();
            if (radius > 0)
            {
                this.domeRadiusMillimeters = (int)Math.Round(radius * 10.0, MidpointRounding.AwayFromZero);
                Monitor.PulseAll(this.syncRoot);
            }
            // Set even when the radius is 0, in which case prediction uses the configured or
            // default radius.
            this.receivedFirmwareSettings = true;
        }

        /// <summary>
        /// NaN and infinity parse but are rejected, so neither reaches the settings.
        /// </summary>
        private static bool TryParseInvariant(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                   !double.IsNaN(value) &&
                   !double.IsInfinity(value);
        }

        /// <summary>
        /// Needs exactly az,alt,shutter, for example 123.4,45,O. It updates azimuth, altitude
        /// clamped to ±90, and the home and park flags, then maps the shutter letter as
        /// ProcessFrame does. An unknown letter leaves the shutter unchanged. Unlike an i frame it
        /// does not set receivedAzimuthDuringMove, so a move still snaps to its target at STOP.
        /// </summary>
        private void ProcessStatusFrame(string payload)
        {
            var fields = payload.Split(',');
            if (fields.Length != 3)
            {
                return;
            }

            double parsedAzimuth;
            double parsedAltitude;
            if (!double.TryParse(fields[0], NumberStyles.Number, CultureInfo.InvariantCulture, out parsedAzimuth) ||
                !double.TryParse(fields[1], NumberStyles.Number, CultureInfo.InvariantCulture, out parsedAltitude))
            {
                return;
            }

            this.rawAzimuth = NormalizeAzimuth(parsedAzimuth);
            this.azimuth = NormalizeAzimuth(this.rawAzimuth + this.syncOffset);
            this.receivedDomeAzimuth = true;
            this.altitude = Math.Max(-90, Math.Min(90, parsedAltitude));
            this.atHome = AngularDistance(this.azimuth, 0) < 0.5;
            this.atPark = AngularDistance(this.azimuth, this.parkAzimuth) < 0.5;
            switch (fields[2])
            {
                case "O":
                    this.SetRainDetectedLocked(false);
                    this.shutterStatus = ShutterState.shutterOpen;
                    break;
                case "C":
                    this.SetRainDetectedLocked(false);
                    this.shutterStatus = ShutterState.shutterClosed;
                    break;
                case "R":
                    this.SetRainDetectedLocked(true);
                    this.shutterStatus = this.shutterStatus == ShutterState.shutterOpen || this.shutterStatus == ShutterState.shutterOpening || this.shutterStatus == ShutterState.shutterClosing
                        ? ShutterState.shutterClosing
                        : ShutterState.shutterClosed;
                    break;
                case "M":
                    if (this.shutterStatus != ShutterState.shutterOpening && this.shutterStatus != ShutterState.shutterClosing)
                    {
                        this.shutterStatus = ShutterState.shutterOpening;
                    }
                    break;
            }
        }

        /// <summary>
        /// Needs altitude,pier with pier 1 or -1: 30.5,-1 sets altitude 30.5 and west. A pier of 9,
        /// or any bad field, ignores the whole frame.
        /// </summary>
        private void ProcessTelescopeStateFrame(string payload)
        {
            var fields = payload.Split(',');
            if (fields.Length != 2)
            {
                return;
            }

            double parsedAltitude;
            int parsedPier;
            if (!double.TryParse(fields[0], NumberStyles.Number, CultureInfo.InvariantCulture, out parsedAltitude) ||
                !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPier) ||
                (parsedPier != 1 && parsedPier != -1))
            {
                return;
            }

            // Shares the altitude field with status frames; whichever arrives last wins.
            this.altitude = Math.Max(-90, Math.Min(90, parsedAltitude));
            this.telescopeSideOfPier = parsedPier;
        }

        /// <summary>
        /// The caller holds syncRoot. The rain sound plays only on the change from dry to rain, not
        /// on every repeated R.
        /// </summary>
        private void SetRainDetectedLocked(bool detected)
        {
            if (detected && !this.rainDetected)
            {
                ConnectionSoundPlayer.PlayRain();
            }
            this.rainDetected = detected;
        }

        /// <summary>
        /// Finishes a move on STOP, under the caller's lock. If no i frame came during the move,
        /// the target becomes the reported azimuth. Homing or parking sets the matching flag. A
        /// plain move tests both against a 0.001 degree tolerance, which is tighter than the 0.5
        /// used for position frames. Example: target 90 with park at 90 and no i frame gives
        /// azimuth 90 and AtPark true.
        /// </summary>
        private void CompleteRotation()
        {
            this.rotationMoving = false;
            if (this.targetAzimuth.HasValue && !this.receivedAzimuthDuringMove)
            {
                this.azimuth = NormalizeAzimuth(this.targetAzimuth.Value);
                this.rawAzimuth = NormalizeAzimuth(this.azimuth - this.syncOffset);
            }
            if (this.findingHome)
            {
                this.atHome = true;
                this.atPark = false;
            }
            else if (this.parking)
            {
                this.atPark = true;
                this.atHome = false;
            }
            else
            {
                this.atHome = Math.Abs(this.azimuth) < 0.001;
                this.atPark = Math.Abs(AngularDistance(this.azimuth, this.parkAzimuth)) < 0.001;
            }
            this.findingHome = false;
            this.parking = false;
            this.receivedAzimuthDuringMove = false;
            this.targetAzimuth = null;
        }

        /// <summary>
        /// Encodes as ASCII and writes under syncRoot, so commands from callers and from the poll
        /// thread never interleave; each is flushed at once. Throws NotConnectedException when no
        /// stream is open, and socket write errors propagate to the caller.
        /// </summary>
        private void SendCommand(string command)
        {
            var data = Encoding.ASCII.GetBytes(command);
            lock (this.syncRoot)
            {
                this.EnsureConnectedLocked();
                this.stream.Write(data, 0, data.Length);
                this.stream.Flush();
            }
        }

        /// <summary>
        /// Optional mount data for a move request. The default value has HasValue false and adds
        /// nothing to the URL.
        /// </summary>
        private struct TelescopeMoveContext
        {
            public bool HasValue;
            public double Altitude;
            public int SideOfPier;
            public bool HasLatitude;
            public double Latitude;
        }

        /// <summary>
        /// Returns the empty context when there is no mount, it cannot connect, its altitude is not
        /// finite, or any call throws. Pier side follows the same order as
        /// ReadTelescopeSideOfPierFromAscom, with 9 as fallback. Latitude is added only when finite
        /// and within ±90, and a latitude failure alone does not drop the rest.
        /// </summary>
        private TelescopeMoveContext ReadTelescopeMoveContext()
        {
            var result = new TelescopeMoveContext();
            Telescope currentTelescope;
            lock (this.syncRoot)
            {
                currentTelescope = this.telescope;
            }

            if (currentTelescope == null)
            {
                return result;
            }

            try
            {
                if (!currentTelescope.Connected)
                {
                    currentTelescope.Connected = true;
                }

                var altitude = currentTelescope.Altitude;
                if (double.IsNaN(altitude) || double.IsInfinity(altitude))
                {
                    return result;
                }

                int? pier = null;
                if (this.settings.PreferDestinationSideOfPier)
                {
                    pier = TryReadDestinationSideOfPier(currentTelescope) ?? TryReadSideOfPier(currentTelescope);
                }
                else
                {
                    pier = TryReadSideOfPier(currentTelescope) ?? TryReadDestinationSideOfPier(currentTelescope);
                }

                result.HasValue = true;
                result.Altitude = Math.Max(-90, Math.Min(90, altitude));
                result.SideOfPier = pier ?? 9;

                try
                {
                    var latitude = currentTelescope.SiteLatitude;
                    if (!double.IsNaN(latitude) && !double.IsInfinity(latitude) && latitude >= -90 && latitude <= 90)
                    {
                        result.HasLatitude = true;
                        result.Latitude = latitude;
                    }
                }
                catch
                {
                }
                return result;
            }
            catch
            {
                return result;
            }
        }

        private void SendAzimuthMoveRequest(double hardwareAzimuth, TelescopeMoveContext moveContext)
        {
            var azimuthText = FormatAzimuthCommand(hardwareAzimuth);
            var url = string.Format(
                CultureInfo.InvariantCulture,
                "http://{0}/azmove?az={1}",
                this.settings.Host,
                azimuthText);
            if (moveContext.HasValue)
            {
                url += string.Format(
                    CultureInfo.InvariantCulture,
                    "&alt={0:0.###}&pier={1}",
                    moveContext.Altitude,
                    moveContext.SideOfPier);
                if (moveContext.HasLatitude)
                {
                    url += string.Format(CultureInfo.InvariantCulture, "&lat={0:0.######}", moveContext.Latitude);
                }
            }
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            // Both timeouts are at least one second, whatever the connect timeout.
            request.Timeout = Math.Max(1000, this.settings.ConnectTimeoutMilliseconds);
            request.ReadWriteTimeout = Math.Max(1000, this.settings.ConnectTimeoutMilliseconds);

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var status = (int)response.StatusCode;
                    if (status < 200 || status >= 400)
                    {
                        throw new DriverException("Unexpected response from dome web azimuth move: HTTP " + status.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        var status = (int)response.StatusCode;
                        if (status >= 200 && status < 400)
                        {
                            return;
                        }
                    }
                }
                throw new DriverException("Unable to send dome web azimuth move: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Rounds to whole degrees away from zero and caps at 360: 2.5 sends :R3# or :L3#, 500
        /// sends 360, and under 0.5 sends nothing.
        /// </summary>
        private void SendAzimuthStepRequest(int direction, double degrees)
        {
            var steps = (long)Math.Round(Math.Abs(degrees), MidpointRounding.AwayFromZero);
            if (steps <= 0)
            {
                return;
            }
            if (steps > 360)
            {
                steps = 360;
            }
            var command = string.Format(
                CultureInfo.InvariantCulture,
                direction < 0 ? ":L{0}#" : ":R{0}#",
                steps);
            this.SendCommand(command);
        }

        private void EnsureConnected()
        {
            lock (this.syncRoot)
            {
                this.EnsureConnectedLocked();
            }
        }

        /// <summary>
        /// The caller must hold syncRoot.
        /// </summary>
        private void EnsureConnectedLocked()
        {
            if (!this.connected || this.stream == null)
            {
                throw new NotConnectedException("Dome is not connected.");
            }
        }

        /// <summary>
        /// Teardown run from a worker thread. It clears state and closes the socket like
        /// Disconnect, but joins no thread, since it runs on one of the workers. It returns early
        /// when Disconnect has already run.
        /// </summary>
        private void MarkDisconnectedFromWorker()
        {
            CancellationTokenSource cancel;
            TcpClient tcp;
            NetworkStream networkStream;
            lock (this.syncRoot)
            {
                if (!this.connected && this.client == null && this.stream == null)
                {
                    return;
                }
                cancel = this.cancellation;
                tcp = this.client;
                networkStream = this.stream;
                this.connected = false;
                this.rotationMoving = false;
                this.findingHome = false;
                this.parking = false;
                this.targetAzimuth = null;
                this.client = null;
                this.stream = null;
                this.cancellation = null;
                this.readerThread = null;
                this.pollThread = null;
            }
            if (cancel != null)
            {
                cancel.Cancel();
            }
            if (networkStream != null)
            {
                networkStream.Close();
            }
            if (tcp != null)
            {
                tcp.Close();
            }
            this.DisconnectTelescopeSideOfPierSource();
        }

        /// <summary>
        /// Wraps, rounds to whole degrees away from zero and pads to three digits: 7.2 gives 007,
        /// and 359.6 rounds to 360 and becomes 000.
        /// </summary>
        private static string FormatAzimuthCommand(double azimuth)
        {
            var rounded = (int)Math.Round(NormalizeAzimuth(azimuth), MidpointRounding.AwayFromZero);
            if (rounded >= 360)
            {
                rounded = 0;
            }
            return rounded.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shortest separation in degrees, from 0 to 180: 350 and 10 are 20 apart.
        /// </summary>
        private static double AngularDistance(double start, double target)
        {
            var delta = Math.Abs(NormalizeAzimuth(target) - NormalizeAzimuth(start));
            return Math.Min(delta, 360 - delta);
        }

        /// <summary>
        /// Maps to -180 through 180: 270 gives -90, and 180 stays 180.
        /// </summary>
        private static double NormalizeSignedOffset(double value)
        {
            value = NormalizeAzimuth(value);
            if (value > 180)
            {
                value -= 360;
            }
            return value;
        }

        /// <summary>
        /// The C# remainder keeps the sign of the dividend, so negative results need 360 added: -10
        /// gives 350, and 725 gives 5.
        /// </summary>
        private static double NormalizeAzimuth(double value)
        {
            var normalized = value % 360;
            if (normalized < 0)
            {
                normalized += 360;
            }
            return normalized;
        }
    }
}

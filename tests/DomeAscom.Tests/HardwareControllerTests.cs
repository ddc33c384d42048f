/*
 * The hardware controller, NissinDomeController with Host 127.0.0.1, against the controller board
 * stand-in, through the driver's own calls: Dome over IDomeV2, and the controller's own commands
 * that the status window uses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ASCOM;
using ASCOM.DeviceInterface;
using Xunit;

namespace DomeAscom.Tests
{
    /// <summary>
    /// For each test, xUnit makes a new board process and a new controller. The BoardProcess
    /// constructor waits for the board to print that it is listening on 4030, so the board is ready
    /// before the controller is created.
    /// </summary>
    public sealed class HardwareControllerTests : IDisposable
    {
        /// <summary>
        /// The board answers the D query with the radius in millimetres: 150.3 cm × 10 = 1503, and
        /// the format 0.## prints it as 1503.
        /// </summary>
        private readonly BoardProcess board = new BoardProcess("--radius", "150.3");
        private readonly NissinDomeController controller = CreateController(4030);
        private readonly IDomeV2 dome;

        public HardwareControllerTests()
        {
            dome = new Dome(controller);
        }

        /// <summary>
        /// The order matters: disconnect first, then dispose the controller, and only then stop the
        /// board, so the driver does not see the board vanish while it is still connected.
        /// </summary>
        public void Dispose()
        {
            dome.Connected = false;
            controller.Dispose();
            board.Dispose();
        }

        [Fact]
        public void ConnectReadsTheBoardsState()
        {
            // Nothing listens on port 4031, so connecting through that controller must throw
            // DriverException.
            using (NissinDomeController nothingThere = CreateController(4031))
            {
                Assert.Throws<DriverException>(() => new Dome(nothingThere).Connected = true);
            }

            // The board is left at azimuth 200 with the shutter open. Clear then drops the
            // commands seen so far, so the waits below match only the commands sent when the
            // second controller connects.
            dome.Connected = true;
            dome.SlewToAzimuth(200);
            dome.OpenShutter();
            TestSupport.WaitUntil(() => dome.ShutterStatus == ShutterState.shutterOpen, "the shutter to open");
            dome.Connected = false;
            board.Clear();

            using (NissinDomeController second = CreateController(4030))
            {
                IDomeV2 reconnected = new Dome(second);
                reconnected.Connected = true;
                // On connect the driver is expected to send each of these queries. WaitFor matches
                // the start of a printed line, and the order is not checked.
                foreach (string query in new[] { "q", "X", ":T#", ":U#", ":D#", ":V#", ":J9#" })
                {
                    board.WaitFor(query);
                }

                // The answers arrive over time, so the test waits until both the azimuth and the
                // shutter show the board's state.
                TestSupport.WaitUntil(() => reconnected.Azimuth == 200.0 && reconnected.ShutterStatus == ShutterState.shutterOpen, "the board's state");
                Assert.Equal("1503", reconnected.Action("DomeRadius_mm", string.Empty));
                reconnected.Connected = false;
            }
        }

        [Fact]
        public void ShutterAndRain()
        {
            dome.Connected = true;
            dome.OpenShutter();
            board.WaitFor("O");
            TestSupport.WaitUntil(() => dome.ShutterStatus == ShutterState.shutterOpen, "the shutter to open");
            dome.CloseShutter();
            board.WaitFor("C");
            TestSupport.WaitUntil(() => dome.ShutterStatus == ShutterState.shutterClosed, "the shutter to close");

            dome.OpenShutter();
            TestSupport.WaitUntil(() => dome.ShutterStatus == ShutterState.shutterOpen, "the shutter to open again");
            // A line typed into the board goes to the driver unchanged, so this sends the rain
            // frame. The driver is expected to report rain and start closing the shutter.
            board.Send(":R#");
            TestSupport.WaitUntil(() => dome.Action("RainDetected", string.Empty) == "true", "rain");
            Assert.Equal(ShutterState.shutterClosing, dome.ShutterStatus);
        }

        [Fact]
        public void RotationHomeAndPark()
        {
            dome.Connected = true;
            dome.SlewToAzimuth(120);
            // A slew is sent to the board as an HTTP GET /azmove request, not as a serial command.
            board.WaitFor("/azmove?az=120");
            TestSupport.WaitUntil(() => dome.Azimuth == 120.0 && !dome.Slewing, "the slew to 120");
            board.Clear();
            // The sync sends only the q query; the board itself stays at 120. The azimuth is read
            // again after 300 ms and must still be 100, so the driver keeps an offset of 20
            // instead of taking the board's answer.
            dome.SyncToAzimuth(100);
            board.WaitFor("q");
            Thread.Sleep(300);
            Assert.Equal(100.0, dome.Azimuth);
            dome.SlewToAzimuth(110);
            // With an offset of 20, a target of 110 becomes 110 + 20 = 130 on the board, and the
            // dome still reports 110.
            board.WaitFor("/azmove?az=130");
            TestSupport.WaitUntil(() => dome.Azimuth == 110.0 && !dome.Slewing, "the slew to 110");
            // The board is at 130, so a sync to 120 sets the offset to 10. A step of R5 moves the
            // board to 135 and the dome to 125, and L10 then gives 115.
            dome.SyncToAzimuth(120);

            controller.RotateDomeByStep(1, 5);
            board.WaitFor(":R5#");
            TestSupport.WaitUntil(() => dome.Azimuth == 125.0, "the step right");
            controller.RotateDomeByStep(-1, 10);
            board.WaitFor(":L10#");
            TestSupport.WaitUntil(() => dome.Azimuth == 115.0, "the step left");

            dome.SetPark();
            dome.FindHome();
            board.WaitFor("H");
            TestSupport.WaitUntil(() => dome.AtHome && dome.Azimuth == 0.0, "home");
            Assert.False(dome.AtPark);

            dome.Park();
            // After homing, the board and the dome both read 0, so parking at 115 sends az=115
            // with no offset added.
            board.WaitFor("/azmove?az=115");
            TestSupport.WaitUntil(() => dome.AtPark && !dome.Slewing, "park");
            Assert.Equal(115.0, dome.Azimuth);
        }

        [Fact]
        public void StopsAndSideOfPier()
        {
            dome.Connected = true;
            // ":J9#" is the last query that connecting is expected to send, so the connection is
            // up before frames are typed.
            board.WaitFor(":J9#");
            // ":M#" sent without a request makes the driver report slewing, as it would for a move
            // the board started itself.
            board.Send(":M#");
            TestSupport.WaitUntil(() => dome.Slewing, "the board's move");
            dome.AbortSlew();
            // AbortSlew is expected to send S and then M0. The board reads M together with one
            // digit as a single command. Afterwards the shutter status is expected to be
            // shutterError.
            board.WaitFor("S");
            board.WaitFor("M0");
            Assert.False(dome.Slewing);
            Assert.Equal(ShutterState.shutterError, dome.ShutterStatus);

            board.Send(":M#");
            TestSupport.WaitUntil(() => dome.Slewing, "the board's second move");
            // EmergencyStop sends "#EMG:", which the board reads from # up to :, and slewing is
            // expected to end.
            controller.EmergencyStop();
            board.WaitFor("#EMG:");
            Assert.False(dome.Slewing);

            Assert.Equal("pierEast", dome.Action("SideOfPier", "e"));
            board.WaitFor(":J1#");
        }

        [Fact]
        public void FailedMoveRequestEndsTheMove()
        {
            // The board is stopped so that port 4030 is free. A plain listener then accepts the
            // command connection, but nothing answers on port 80, so the HTTP move request fails.
            // The later Dispose in the test's cleanup does nothing to the board, which has already
            // exited.
            board.Dispose();
            TcpListener commandsOnly = new TcpListener(IPAddress.Loopback, 4030);
            commandsOnly.Start();
            try
            {
                dome.Connected = true;
                Assert.Throws<DriverException>(() => dome.SlewToAzimuth(90));
                Assert.False(dome.Slewing);
            }
            finally
            {
                // Stopping the listener in finally frees port 4030 even when an assertion fails.
                commandsOnly.Stop();
            }
        }

        [Fact]
        public void BoardClosingDisconnects()
        {
            dome.Connected = true;
            board.WaitFor(":J9#");
            // Killing the board closes its end of the connection, and the driver is expected to
            // mark itself disconnected.
            board.Dispose();
            TestSupport.WaitUntil(() => !dome.Connected, "the driver to notice");
            Assert.Throws<NotConnectedException>(() => dome.Azimuth);
        }

        private static NissinDomeController CreateController(int port)
        {
            DriverSettings settings = new DriverSettings();
            settings.Host = "127.0.0.1";
            settings.Port = port;
            // A 60-second poll interval is much longer than these tests run, so timed polling does
            // not add to the commands the board prints during a test.
            settings.PollIntervalMilliseconds = 60000;
            return new NissinDomeController(settings);
        }
    }
}

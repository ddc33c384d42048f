/*
 * The example client, started as a program with commands piped into its standard input, against
 * the simulator.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DomeAscom.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the client process and the Profile write belong
    /// to this one test.
    /// </summary>
    public sealed class ClientTests
    {
        [Fact]
        public void PipedCommandsDriveTheSimulator()
        {
            // The client runs in its own process, and the Profile re-reads its file on every call,
            // so the simulator selected here is what that process sees when it creates the dome.
            TestSupport.WriteProfile("Dome", TestSupport.DomeId, "UseSimulator", "true", "Host", "127.0.0.1");
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(ClientTests).Assembly.Location), "DomeClient.exe"));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            using (Process client = Process.Start(startInfo))
            {
                // Each command line gives one output line, in order. The first Azimuth comes
                // before Connected true and so fails. SlewToAzimuth with no number gives
                // FormatException, and the unknown member gives MissingMemberException.
                client.StandardInput.Write("Azimuth\nConnected true\nSyncToAzimuth 120\nAzimuth\nShutterStatus\nAction SideOfPier w\nAction Status\nSlewToAzimuth\nNoSuchMember\nConnected false\n");
                // Closing standard input ends the client's input, so it can finish and close its
                // output for ReadToEnd.
                client.StandardInput.Close();
                string output = client.StandardOutput.ReadToEnd();
                Assert.True(client.WaitForExit(30000));

                // Carriage returns are removed so the expected text, written with \n only, matches
                // Windows line endings.
                Assert.Equal(
                    "NotConnectedException: Dome is not connected.\nok\nok\n120\nshutterClosed\npierWest\n"
                    + "Azimuth=120.0;Altitude=0.0;ShutterStatus=shutterClosed;RainDetected=false;Slewing=false;SideOfPier=pierWest;SlitWarning=\n"
                    + "FormatException: Input string was not in a correct format.\n"
                    + "MissingMemberException: Member 'IDomeV2.NoSuchMember' not found.\nok\n",
                    output.Replace("\r", string.Empty));
            }
        }
    }
}

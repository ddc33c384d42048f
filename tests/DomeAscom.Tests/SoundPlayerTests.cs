/*
 * Notification sounds: DaldaZa.SoundPlayer.exe run as ConnectionSoundPlayer runs it, from beside
 * DomeAscom.dll, and the chain that connecting the driver sets going.
 */
using System;
using System.Diagnostics;
using System.IO;
using ASCOM.DeviceInterface;
using Xunit;

namespace DomeAscom.Tests
{
    public sealed class SoundPlayerTests
    {
        [Fact]
        public void ExitCodeTellsWhatWentWrong()
        {
            // Running with no argument, or with a path to a file that does not exist, both end
            // with exit code 1.
            Assert.Equal(1, RunHelper(string.Empty));
            // The quotes keep the path as one argument, since the file name contains spaces.
            Assert.Equal(1, RunHelper("\"" + Path.Combine(Path.GetTempPath(), "no such sound.mp3") + "\""));

            // GetTempFileName creates an empty file, so this path exists but holds no sound.
            string sound = Path.GetTempFileName();
            // No player can be created here: exit code 3.
            Assert.Equal(3, RunHelper("\"" + sound + "\" 1000"));
            File.Delete(sound);
        }

        [Fact]
        public void ConnectingExtractsTheSoundAndRunsTheHelper()
        {
            // The extracted sound and the log both sit under the DaldaZa folder in local
            // application data.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaldaZa");
            string extracted = Path.Combine(folder, "Sounds", "connect.mp3");
            string log = Path.Combine(folder, "sound.log");
            IDomeV2 dome = TestSupport.CreateSimulatorDome();
            // Disconnecting first makes the next assignment a real connect, which is what sets the
            // sound chain going.
            dome.Connected = false;
            // Deleting the extracted file means the final check proves that this connect wrote it.
            File.Delete(extracted);
            // Only log text written after this offset is read, so lines from earlier runs cannot
            // satisfy the checks.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;

            dome.Connected = true;
            // Exit code 3 is the same outcome the first test gets from the helper, which shows the
            // chain ran the helper to its end.
            TestSupport.WaitUntil(() => ReadFrom(log, start).Contains("Playback helper exited with code 3 for connect.mp3."), "the helper's outcome");
            dome.Connected = false;
            Assert.Contains("Queue sound: connect.mp3", ReadFrom(log, start));
            Assert.DoesNotContain("not found", ReadFrom(log, start));
            Assert.True(File.Exists(extracted));
        }

        /// <summary>
        /// What the log gained since the given length; sound threads may be writing to it.
        /// </summary>
        private static string ReadFrom(string path, long start)
        {
            try
            {
                // FileShare.ReadWrite lets the file open while sound threads still hold it for
                // writing.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                {
                    stream.Seek(start, SeekOrigin.Begin);
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                // An IOException counts as no new text, so WaitUntil simply tries again.
                return string.Empty;
            }
        }

        private static int RunHelper(string arguments)
        {
            // The helper is looked up beside the assembly that holds Dome.
            string helper = Path.Combine(Path.GetDirectoryName(typeof(Dome).Assembly.Location), "DaldaZa.SoundPlayer.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(helper, arguments);
            // The exe is started directly, not through the shell.
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                // The test fails if the helper runs past 30 seconds; ExitCode can only be read
                // once the process has exited.
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
        }
    }
}

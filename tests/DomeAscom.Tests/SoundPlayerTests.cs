/*
 * DaldaZa.SoundPlayer.exe, run as ConnectionSoundPlayer runs it, from beside DomeAscom.dll.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DomeAscom.Tests
{
    public sealed class SoundPlayerTests
    {
        [Fact]
        public void ExitCodeTellsWhatWentWrong()
        {
            Assert.Equal(1, RunHelper(string.Empty));
            Assert.Equal(1, RunHelper("\"" + Path.Combine(Path.GetTempPath(), "no such sound.mp3") + "\""));

            string sound = Path.GetTempFileName();
            // No player can be created here: exit code 3.
            Assert.Equal(3, RunHelper("\"" + sound + "\" 1000"));
            File.Delete(sound);
        }

        private static int RunHelper(string arguments)
        {
            string helper = Path.Combine(Path.GetDirectoryName(typeof(Dome).Assembly.Location), "DaldaZa.SoundPlayer.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(helper, arguments);
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
        }
    }
}

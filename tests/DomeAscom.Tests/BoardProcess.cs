/*
 * Runs the controller board stand-in as a program for a test: collects the commands it prints,
 * types frames into its standard input, and stops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DomeAscom.Tests
{
    internal sealed class BoardProcess : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public BoardProcess(params string[] options)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(
                Path.Combine(Path.GetDirectoryName(typeof(BoardProcess).Assembly.Location), "DomeControllerBoard.exe"),
                string.Join(" ", options));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            process = Process.Start(startInfo);
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                lock (lines)
                {
                    lines.Add(e.Data);
                }
            };
            process.BeginOutputReadLine();
            WaitFor("Listening on 127.0.0.1:4030");
        }

        /// <summary>
        /// Waits until the board has printed a line that starts with the text, for example the
        /// command ":J1#" or the request "/azmove?az=120".
        /// </summary>
        public void WaitFor(string text)
        {
            TestSupport.WaitUntil(() => Received(text), "the board to receive " + text);
        }

        public bool Received(string text)
        {
            lock (lines)
            {
                return lines.Any(line => line != null && line.StartsWith(text, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Forgets what was received so far.
        /// </summary>
        public void Clear()
        {
            lock (lines)
            {
                lines.Clear();
            }
        }

        public void Send(string frame)
        {
            process.StandardInput.WriteLine(frame);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Stops the board at once, as pulling its plug would; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}

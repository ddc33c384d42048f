/*
 * Stand-in for the dome's controller board, the device that the driver's NissinDomeController
 * talks to. It is not the board's firmware: it keeps a plain state (azimuth, shutter, mount
 * altitude and pier side) and answers the driver's protocol so that the driver's hardware code
 * can run. It listens on 127.0.0.1 only: TCP port 4030 (or --port N) for the serial-style
 * commands, which arrive back to back with no separator, and HTTP port 80 for GET /azmove. Moves
 * finish at once. Answers are frames ":<payload>#". Every command received is printed on standard
 * output as it came, and every line typed on standard input is sent to the driver as it is, so any
 * frame (rain: ":R#") can be sent by hand. The geometry of the V settings frame comes from the
 * options --radius (cm, also the D answer in mm), --slit-width (cm), --aperture (mm),
 * --north-south, --east-west, --height, --gem-axis (cm) and --view-angle (deg).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DomeControllerBoard
{
    internal static class Program
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<string, string> Options = new Dictionary<string, string>();
        private static NetworkStream driver;
        private static double azimuth;
        private static bool shutterOpen;
        private static string altitude = "0";
        private static string pierSide = "9";

        private static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                Options[args[i].TrimStart('-')] = args[i + 1];
            }

            TcpListener commandListener = Listen(int.Parse(Option("port", "4030"), CultureInfo.InvariantCulture));
            TcpListener httpListener = Listen(80);
            Start(delegate { ServeCommands(commandListener); });
            Start(delegate { ServeHttp(httpListener); });
            Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)commandListener.LocalEndpoint).Port + " and 127.0.0.1:80");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Send(line);
            }

            // Without standard input the board keeps serving until it is stopped.
            Thread.Sleep(Timeout.Infinite);
        }

        private static string Option(string name, string defaultValue)
        {
            string value;
            return Options.TryGetValue(name, out value) ? value : defaultValue;
        }

        private static TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        private static void Start(ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Serves one driver connection at a time, reading commands until the driver closes it.
        /// </summary>
        private static void ServeCommands(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    lock (SyncRoot)
                    {
                        driver = stream;
                    }

                    try
                    {
                        string command;
                        while ((command = ReadCommand(stream)) != null)
                        {
                            Console.WriteLine(command);
                            Answer(command);
                        }
                    }
                    catch (IOException)
                    {
                    }

                    lock (SyncRoot)
                    {
                        driver = null;
                    }
                }
            }
        }

        /// <summary>
        /// A command that opens with ':' runs to '#', one that opens with '#' runs to ':', M takes
        /// the digit after it, and any other character is a command of its own. Null at the end of
        /// the stream.
        /// </summary>
        private static string ReadCommand(Stream stream)
        {
            int first = stream.ReadByte();
            if (first < 0)
            {
                return null;
            }

            StringBuilder command = new StringBuilder();
            command.Append((char)first);
            char closing = first == ':' ? '#' : first == '#' ? ':' : '\0';
            int length = first == 'M' ? 2 : closing == '\0' ? 1 : int.MaxValue;
            while (command.Length < length)
            {
                int next = stream.ReadByte();
                if (next < 0)
                {
                    return null;
                }

                command.Append((char)next);
                if (next == closing)
                {
                    break;
                }
            }

            return command.ToString();
        }

        private static void Answer(string command)
        {
            lock (SyncRoot)
            {
                string body = command.Trim(':', '#');
                double degrees;
                switch (command)
                {
                    case "q":
                        Send(PositionFrame());
                        return;
                    case "X":
                        Send(shutterOpen ? ":O#" : ":C#");
                        return;
                    case "O":
                    case "C":
                        shutterOpen = command == "O";
                        Send(":M#");
                        Send(":" + command + "#");
                        return;
                    case "H":
                        azimuth = 0;
                        Send(":$#");
                        return;
                    case "S":
                        Send(":STOP#");
                        return;
                    case "#EMG:":
                        Send(":EMG#");
                        return;
                    case ":T#":
                        Send(":T" + Format(azimuth) + "," + altitude + "," + (shutterOpen ? "O" : "C") + "#");
                        return;
                    case ":U#":
                        Send(":U" + altitude + "," + pierSide + "#");
                        return;
                    case ":D#":
                        Send(":D" + Format(Math.Round(double.Parse(Option("radius", "200"), CultureInfo.InvariantCulture) * 10)) + "#");
                        return;
                    case ":V#":
                        Send(":V" + string.Join(",", Option("radius", "200"), Option("slit-width", "60"), Option("aperture", "200"),
                            Option("north-south", "0"), Option("east-west", "0"), Option("height", "0"), Option("gem-axis", "0"),
                            Option("view-angle", "100")) + "#");
                        return;
                }

                if (body.StartsWith("J", StringComparison.Ordinal))
                {
                    pierSide = body.Substring(1);
                }
                else if ((body.StartsWith("L", StringComparison.Ordinal) || body.StartsWith("R", StringComparison.Ordinal))
                    && double.TryParse(body.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out degrees))
                {
                    Rotate(body[0] == 'L' ? azimuth - degrees : azimuth + degrees);
                }
            }
        }

        /// <summary>
        /// Answers GET /azmove?az=...&amp;alt=...&amp;pier=... with 200 after moving there; the
        /// altitude and pier side are kept for the U frame. Any other request gets 404.
        /// </summary>
        private static void ServeHttp(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                {
                    string[] request = (reader.ReadLine() ?? string.Empty).Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    string target = request.Length > 1 ? request[1] : string.Empty;
                    Console.WriteLine(target);
                    string status = Move(target) ? "200 OK" : "404 Not Found";
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    client.GetStream().Write(response, 0, response.Length);
                }
            }
        }

        private static bool Move(string target)
        {
            if (!target.StartsWith("/azmove?", StringComparison.Ordinal))
            {
                return false;
            }

            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (string pair in target.Substring("/azmove?".Length).Split('&'))
            {
                string[] parts = pair.Split('=');
                query[parts[0]] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            }

            double degrees;
            if (!query.ContainsKey("az") || !double.TryParse(query["az"], NumberStyles.Float, CultureInfo.InvariantCulture, out degrees))
            {
                return false;
            }

            lock (SyncRoot)
            {
                if (query.ContainsKey("alt"))
                {
                    altitude = query["alt"];
                }

                if (query.ContainsKey("pier"))
                {
                    pierSide = query["pier"];
                }

                Rotate(degrees);
            }

            return true;
        }

        /// <summary>
        /// Arrives at once: the new position, then STOP. The caller holds SyncRoot.
        /// </summary>
        private static void Rotate(double target)
        {
            azimuth = ((target % 360) + 360) % 360;
            Send(PositionFrame());
            Send(":STOP#");
        }

        private static string PositionFrame()
        {
            return ":i" + Format(azimuth) + "#";
        }

        private static string Format(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes to the connected driver, if any; a failed write is left to the reader to notice.
        /// </summary>
        private static void Send(string text)
        {
            lock (SyncRoot)
            {
                if (driver == null)
                {
                    return;
                }

                byte[] data = Encoding.ASCII.GetBytes(text);
                try
                {
                    driver.Write(data, 0, data.Length);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}

/*
 * Stand-in for the ASCOM Platform's Profile store, where drivers are registered and keep their
 * settings. It stores for real, as plain text: one file per device type and driver id, at
 * <local application data>/ASCOM/Profile/<DeviceType>/<driver id>.txt, with one name=value line per
 * value. Register writes the description as the value with the empty name. Every call reads the
 * file afresh, so a value written by one process is seen by the next read in another.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ASCOM.Utilities
{
    public sealed class Profile : IDisposable
    {
        /// <summary>
        /// Names the folder that the driver ids below belong to, for example Dome or Telescope.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// Creates the driver's entry, keeping any values already stored in it.
        /// </summary>
        public void Register(string driverId, string description)
        {
            WriteValue(driverId, string.Empty, description);
        }

        public void Unregister(string driverId)
        {
            File.Delete(GetEntryPath(driverId));
        }

        /// <summary>
        /// True when the driver's entry exists.
        /// </summary>
        public bool IsRegistered(string driverId)
        {
            return File.Exists(GetEntryPath(driverId));
        }

        /// <summary>
        /// Returns the stored value, or defaultValue when the entry or the value is missing.
        /// </summary>
        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            string value;
            return ReadValues(driverId).TryGetValue(GetValueName(name, subKey), out value) ? value : defaultValue;
        }

        /// <summary>
        /// Stores the value, creating the entry when it does not exist yet.
        /// </summary>
        public void WriteValue(string driverId, string name, string value)
        {
            Dictionary<string, string> values = ReadValues(driverId);
            values[name] = value ?? string.Empty;
            string path = GetEntryPath(driverId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in values)
            {
                lines.Add(pair.Key + "=" + pair.Value);
            }

            File.WriteAllLines(path, lines);
        }

        public void Dispose()
        {
        }

        private Dictionary<string, string> ReadValues(string driverId)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string path = GetEntryPath(driverId);
            if (!File.Exists(path))
            {
                return values;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator >= 0)
                {
                    values[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }

            return values;
        }

        private static string GetValueName(string name, string subKey)
        {
            return string.IsNullOrEmpty(subKey) ? name : subKey + "\\" + name;
        }

        private string GetEntryPath(string driverId)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ASCOM",
                "Profile",
                DeviceType,
                driverId + ".txt");
        }
    }
}

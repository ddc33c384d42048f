/*
 * Stand-in for the ASCOM Platform's Telescope client, which would load the mount driver that the
 * id names. Here the mount is the Profile entry of that id under the device type Telescope: each
 * reading is the stored value of the same name, read afresh on every call, so the mount's state
 * can be set by hand or by a test while the driver runs. A value that is not stored throws, as a
 * mount driver without that member would. Pier sides are stored as the PierSide names.
 */
using System;
using System.Globalization;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

namespace ASCOM.DriverAccess
{
    public sealed class Telescope : IDisposable
    {
        private readonly string driverId;

        /// <summary>
        /// Throws DriverException when the id has no Telescope entry in the Profile.
        /// </summary>
        public Telescope(string telescopeId)
        {
            using (Profile profile = CreateProfile())
            {
                if (!profile.IsRegistered(telescopeId))
                {
                    throw new DriverException("Telescope driver " + telescopeId + " is not registered.");
                }
            }

            driverId = telescopeId;
        }

        public bool Connected { get; set; }

        public double Altitude
        {
            get { return ReadDouble("Altitude"); }
        }

        public double Azimuth
        {
            get { return ReadDouble("Azimuth"); }
        }

        public double RightAscension
        {
            get { return ReadDouble("RightAscension"); }
        }

        public double Declination
        {
            get { return ReadDouble("Declination"); }
        }

        public double SiteLatitude
        {
            get { return ReadDouble("SiteLatitude"); }
        }

        public double SiteLongitude
        {
            get { return ReadDouble("SiteLongitude"); }
        }

        public bool Slewing
        {
            get { return bool.Parse(ReadValue("Slewing")); }
        }

        public bool Tracking
        {
            get { return bool.Parse(ReadValue("Tracking")); }
        }

        public PierSide SideOfPier
        {
            get { return ReadPierSide("SideOfPier"); }
        }

        /// <summary>
        /// The stored side is the one the mount would take for any position.
        /// </summary>
        public PierSide DestinationSideOfPier(double rightAscension, double declination)
        {
            return ReadPierSide("DestinationSideOfPier");
        }

        public void Dispose()
        {
        }

        private static Profile CreateProfile()
        {
            Profile profile = new Profile();
            profile.DeviceType = "Telescope";
            return profile;
        }

        private string ReadValue(string name)
        {
            using (Profile profile = CreateProfile())
            {
                string value = profile.GetValue(driverId, name, string.Empty, null);
                if (value == null)
                {
                    throw new DriverException(name + " is not implemented by telescope driver " + driverId + ".");
                }

                return value;
            }
        }

        private double ReadDouble(string name)
        {
            return double.Parse(ReadValue(name), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private PierSide ReadPierSide(string name)
        {
            return (PierSide)Enum.Parse(typeof(PierSide), ReadValue(name));
        }
    }
}

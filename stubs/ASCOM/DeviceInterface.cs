/*
 * Stand-in for the ASCOM Platform's device interface types: the shutter and pier side values and
 * the Dome interface through which a client calls the driver.
 */
using System.Collections;

namespace ASCOM.DeviceInterface
{
    public enum ShutterState
    {
        shutterOpen = 0,
        shutterClosed = 1,
        shutterOpening = 2,
        shutterClosing = 3,
        shutterError = 4
    }

    public enum PierSide
    {
        pierUnknown = -1,
        pierEast = 0,
        pierWest = 1
    }

    /// <summary>
    /// The members a client calls on a Dome driver.
    /// </summary>
    public interface IDomeV2
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        ArrayList SupportedActions { get; }
        double Altitude { get; }
        bool AtHome { get; }
        bool AtPark { get; }
        double Azimuth { get; }
        bool CanFindHome { get; }
        bool CanPark { get; }
        bool CanSetAltitude { get; }
        bool CanSetAzimuth { get; }
        bool CanSetPark { get; }
        bool CanSetShutter { get; }
        bool CanSlave { get; }
        bool CanSyncAzimuth { get; }
        ShutterState ShutterStatus { get; }
        bool Slaved { get; set; }
        bool Slewing { get; }
        string Action(string ActionName, string ActionParameters);
        void AbortSlew();
        void CloseShutter();
        void CommandBlind(string Command, bool Raw);
        bool CommandBool(string Command, bool Raw);
        string CommandString(string Command, bool Raw);
        void Dispose();
        void FindHome();
        void OpenShutter();
        void Park();
        void SetPark();
        void SetupDialog();
        void SlewToAltitude(double Altitude);
        void SlewToAzimuth(double Azimuth);
        void SyncToAzimuth(double Azimuth);
    }
}

/*
 * Declares the driver's ASCOM identifier, name, description and device type. It also defines the
 * contract a dome controller implements: connection, position, shutter, park and rain state, the
 * slit-prediction warning with its popup token, the telescope pier-side handoff, and the commands
 * for the shutter, homing, parking and slewing.
 */
using ASCOM.DeviceInterface;
using System;

namespace DomeAscom
{
    internal static class DriverConstants
    {
        public const string DriverId = "ASCOM.DomeAscom.Dome";
        public const string DriverName = "DaldaZa";
        public const string DriverDescription = "DaldaZa dome driver";
        public const string DeviceType = "Dome";
    }

    /// <summary>
    /// Extends IDisposable, so the code that creates a controller must dispose it.
    /// </summary>
    internal interface IDomeController : IDisposable
    {
        bool Connected { get; set; }
        double Azimuth { get; }
        double Altitude { get; }
        bool AtHome { get; }
        bool AtPark { get; }
        bool RainDetected { get; }
        ShutterState ShutterStatus { get; }
        bool Slewing { get; }
        int TelescopeSideOfPier { get; }
        string SlitPredictionWarning { get; }
        int SlitPredictionPopupToken { get; }
        void Abort();
        void CloseShutter();
        void EmergencyStop();
        void FindHome();
        int? GetDomeRadiusMillimeters();
        void OpenShutter();
        void Park();
        void SetPark();
        void SetTelescopeSideOfPier(int sideOfPier);
        void RotateDomeByStep(double direction, double degrees);
        void SlewToDomeAzimuth(double azimuth);
        void SlewToAzimuth(double azimuth);
        void SyncToAzimuth(double azimuth);
    }
}

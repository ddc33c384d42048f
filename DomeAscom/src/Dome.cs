/*
 * Implements the ASCOM IDomeV2 interface as a COM-visible driver that forwards almost every call
 * to an IDomeController. All Dome instances created through the public constructor share one
 * controller held in a static field. That controller is created lazily from saved settings and
 * replaced when the setup dialog is confirmed. State-reading properties and commands first check
 * the connection and throw NotConnectedException when disconnected. Connecting and disconnecting
 * also show or hide the status window and play a sound on a real state change. Extra readings are
 * exposed through named Action calls.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Globalization;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using ASCOM.DriverAccess;

namespace DomeAscom
{
  [Guid("221b2d1f-4ac1-4175-962f-40021853bc3e")]
  [ProgId(DriverConstants.DriverId)]
  [ClassInterface(ClassInterfaceType.None)]
  [ComVisible(true)]
  public sealed class Dome : IDomeV2
  {
    private const string DomeRadiusAction = "DomeRadius_mm";
    private const string RainDetectedAction = "RainDetected";
    private const string SideOfPierAction = "SideOfPier";
    private const string StatusAction = "Status";
    private const string SlitWarningAction = "SlitWarning";
    private static readonly object SharedControllerLock = new object();
    /// <summary>
    /// One controller per process, guarded by SharedControllerLock. It stays null until the first
    /// call to the public constructor.
    /// </summary>
    private static IDomeController sharedController;

    /// <summary>
    /// Set at construction, and to the new shared controller when this instance's setup dialog is
    /// confirmed. The internal constructor lets a caller supply any controller in place of the
    /// shared one.
    /// </summary>
    private IDomeController controller;
    private bool slaved;

    public Dome()
      : this(GetSharedController())
    {
    }

    internal Dome(IDomeController controller)
    {
      this.controller = controller;
    }

    public bool Connected
    {
      get
      {
        return controller.Connected;
      }
      // The old state is read before assigning, so sounds play only on a real transition.
      // Reconnecting an already connected controller shows the window but plays nothing. A connect
      // attempt that leaves the controller disconnected also plays nothing.
      set
      {
        bool wasConnected = controller.Connected;
        controller.Connected = value;

        if (value)
        {
          DomeStatusWindow.Show(controller);
          if (!wasConnected && controller.Connected)
          {
            ConnectionSoundPlayer.PlayConnect();
          }
        }
        else
        {
          DomeStatusWindow.Hide();
          if (wasConnected && !controller.Connected)
          {
            ConnectionSoundPlayer.PlayDisconnect();
          }
        }
      }
    }

    public string Description
    {
      get
      {
        return DriverConstants.DriverDescription;
      }
    }

    public string DriverInfo
    {
      get
      {
        return "ASCOM Dome driver draft for rotation and shutter control.";
      }
    }

    public string DriverVersion
    {
      get
      {
        return Assembly.GetExecutingAssembly().GetName().Version.ToString();
      }
    }

    public short InterfaceVersion
    {
      get
      {
        return 2;
      }
    }

    public string Name
    {
      get
      {
        return DriverConstants.DriverName;
      }
    }

    /// <summary>
    /// Builds a new list on each call naming the actions that Action accepts. Action compares those
    /// names without regard to case.
    /// </summary>
    public ArrayList SupportedActions
    {
      get
      {
        return new ArrayList
        {
          DomeRadiusAction,
          RainDetectedAction,
          SideOfPierAction,
          StatusAction,
          SlitWarningAction
        };
      }
    }

    public double Altitude
    {
      get
      {
        EnsureConnected();
        return controller.Altitude;
      }
    }

    public bool AtHome
    {
      get
      {
        EnsureConnected();
        return controller.AtHome;
      }
    }

    public bool AtPark
    {
      get
      {
        EnsureConnected();
        return controller.AtPark;
      }
    }

    public double Azimuth
    {
      get
      {
        EnsureConnected();
        return controller.Azimuth;
      }
    }

    public bool CanFindHome
    {
      get
      {
        return true;
      }
    }

    public bool CanPark
    {
      get
      {
        return true;
      }
    }

    public bool CanSetAltitude
    {
      get
      {
        return false;
      }
    }

    public bool CanSetAzimuth
    {
      get
      {
        return true;
      }
    }

    public bool CanSetPark
    {
      get
      {
        return true;
      }
    }

    public bool CanSetShutter
    {
      get
      {
        return true;
      }
    }

    public bool CanSlave
    {
      get
      {
        return true;
      }
    }

    public bool CanSyncAzimuth
    {
      get
      {
        return true;
      }
    }

    public ShutterState ShutterStatus
    {
      get
      {
        EnsureConnected();
        return controller.ShutterStatus;
      }
    }

    public bool Slaved
    {
      get
      {
        return slaved;
      }
      set
      {
        slaved = value;
      }
    }

    public bool Slewing
    {
      get
      {
        EnsureConnected();
        return controller.Slewing;
      }
    }

    /// <summary>
    /// Dispatches on the action name ignoring case, and throws ActionNotImplementedException for
    /// any other name. Every known action requires a connection.
    /// </summary>
    public string Action(string ActionName, string ActionParameters)
    {
      if (string.Equals(ActionName, DomeRadiusAction, StringComparison.OrdinalIgnoreCase))
      {
        EnsureConnected();
        // A null radius is reported as a timeout by the exception below. A value is returned as
        // invariant digits, for example 3200.
        int? radius = controller.GetDomeRadiusMillimeters();
        if (radius.HasValue)
        {
          return radius.Value.ToString(CultureInfo.InvariantCulture);
        }

        throw new DriverException("Timed out waiting for DomeRadius_mm from Teensy.");
      }

      if (string.Equals(ActionName, RainDetectedAction, StringComparison.OrdinalIgnoreCase))
      {
        EnsureConnected();
        return controller.RainDetected ? "true" : "false";
      }

      // A non-empty parameter sets the side first. The returned text is the side as read back
      // afterwards, so "w" sets -1 and returns "pierWest".
      if (string.Equals(ActionName, SideOfPierAction, StringComparison.OrdinalIgnoreCase))
      {
        EnsureConnected();
        if (!string.IsNullOrWhiteSpace(ActionParameters))
        {
          controller.SetTelescopeSideOfPier(ParseSideOfPier(ActionParameters));
        }

        return FormatSideOfPier(controller.TelescopeSideOfPier);
      }

      // Builds one semicolon-separated line with one decimal for each angle, for example
      // Azimuth=123.4;Altitude=0.0;ShutterStatus=shutterOpen;... Each value is a separate
      // controller read.
      if (string.Equals(ActionName, StatusAction, StringComparison.OrdinalIgnoreCase))
      {
        EnsureConnected();
        return string.Format(
          CultureInfo.InvariantCulture,
          "Azimuth={0:0.0};Altitude={1:0.0};ShutterStatus={2};RainDetected={3};Slewing={4};SideOfPier={5};SlitWarning={6}",
          controller.Azimuth,
          controller.Altitude,
          controller.ShutterStatus,
          controller.RainDetected ? "true" : "false",
          controller.Slewing ? "true" : "false",
          FormatSideOfPier(controller.TelescopeSideOfPier),
          controller.SlitPredictionWarning);
      }

      if (string.Equals(ActionName, SlitWarningAction, StringComparison.OrdinalIgnoreCase))
      {
        EnsureConnected();
        return controller.SlitPredictionWarning;
      }

      throw new ActionNotImplementedException(ActionName);
    }

    public void AbortSlew()
    {
      EnsureConnected();
      controller.Abort();
    }

    public void CloseShutter()
    {
      EnsureConnected();
      controller.CloseShutter();
    }

    public void CommandBlind(string Command, bool Raw)
    {
      throw new MethodNotImplementedException("CommandBlind");
    }

    public bool CommandBool(string Command, bool Raw)
    {
      throw new MethodNotImplementedException("CommandBool");
    }

    public string CommandString(string Command, bool Raw)
    {
      throw new MethodNotImplementedException("CommandString");
    }

    /// <summary>
    /// Leaves the shared controller and its connection untouched. The status window is hidden only
    /// when the controller is already disconnected.
    /// </summary>
    public void Dispose()
    {
      if (!controller.Connected)
      {
        DomeStatusWindow.Hide();
      }
    }

    public void FindHome()
    {
      EnsureConnected();
      controller.FindHome();
    }

    public void OpenShutter()
    {
      EnsureConnected();
      controller.OpenShutter();
    }

    public void Park()
    {
      EnsureConnected();
      controller.Park();
    }

    public void SetPark()
    {
      EnsureConnected();
      controller.SetPark();
    }

    /// <summary>
    /// Edits a freshly loaded copy of the settings. Only OK saves them and rebuilds the shared
    /// controller, and this instance and Dome instances created after that use the new controller.
    /// </summary>
    public void SetupDialog()
    {
      using (SettingsDialog dialog = new SettingsDialog(DriverSettings.Load()))
      {
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
          dialog.Settings.Save();
          ResetSharedController(dialog.Settings);
          controller = GetSharedController();
        }
      }
    }

    public void SlewToAltitude(double Altitude)
    {
      throw new MethodNotImplementedException("SlewToAltitude");
    }

    /// <summary>
    /// The azimuth is wrapped into the range 0 to 360 before the controller sees it. SyncToAzimuth
    /// does the same.
    /// </summary>
    public void SlewToAzimuth(double Azimuth)
    {
      EnsureConnected();
      Azimuth = NormalizeClientAzimuth(Azimuth);
      controller.SlewToAzimuth(Azimuth);
    }

    public void SyncToAzimuth(double Azimuth)
    {
      EnsureConnected();
      Azimuth = NormalizeClientAzimuth(Azimuth);
      controller.SyncToAzimuth(Azimuth);
    }

    /// <summary>
    /// Runs during COM registration of the assembly and adds the ProgId to the ASCOM profile as a
    /// Dome driver so clients can list it. UnregisterASCOM removes the same entry.
    /// </summary>
    [ComRegisterFunction]
    public static void RegisterASCOM(Type type)
    {
      using (Profile profile = new Profile())
      {
        profile.DeviceType = DriverConstants.DeviceType;
        profile.Register(DriverConstants.DriverId, DriverConstants.DriverName);
      }
    }

    [ComUnregisterFunction]
    public static void UnregisterASCOM(Type type)
    {
      using (Profile profile = new Profile())
      {
        profile.DeviceType = DriverConstants.DeviceType;
        profile.Unregister(DriverConstants.DriverId);
      }
    }

    private void EnsureConnected()
    {
      if (!Connected)
      {
        throw new NotConnectedException("Dome is not connected.");
      }
    }

    /// <summary>
    /// Rejects NaN and infinities, then wraps the value into the range from 0 up to but not
    /// including 360. C# % keeps the sign of the dividend, so -90 stays -90 and becomes 270 after
    /// adding 360, while 725 gives 5.
    /// </summary>
    private static double NormalizeClientAzimuth(double azimuth)
    {
      if (double.IsNaN(azimuth) || double.IsInfinity(azimuth))
      {
        throw new InvalidValueException("Azimuth", azimuth.ToString(CultureInfo.InvariantCulture), "finite numeric value");
      }

      double normalized = azimuth % 360.0;
      if (normalized < 0.0)
      {
        normalized += 360.0;
      }

      return normalized;
    }

    /// <summary>
    /// Trims the text and matches it without regard to case. East forms give 1, west forms give -1
    /// and unknown forms give 9. Anything else throws InvalidValueException naming the original
    /// text.
    /// </summary>
    private static int ParseSideOfPier(string value)
    {
      string text = value.Trim();
      if (string.Equals(text, "pierEast", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "east", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "e", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "1", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "+1", StringComparison.OrdinalIgnoreCase))
      {
        return 1;
      }

      if (string.Equals(text, "pierWest", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "west", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "w", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "-1", StringComparison.OrdinalIgnoreCase))
      {
        return -1;
      }

      if (string.Equals(text, "unknown", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "u", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(text, "9", StringComparison.OrdinalIgnoreCase))
      {
        return 9;
      }

      throw new InvalidValueException(SideOfPierAction, value, "pierEast, pierWest, unknown, 1, -1, or 9");
    }

    /// <summary>
    /// Maps 1 and -1 to names for display. Every other value, including 9, gives "unknown".
    /// </summary>
    private static string FormatSideOfPier(int sideOfPier)
    {
      if (sideOfPier == -1)
      {
        return "pierWest";
      }

      if (sideOfPier == 1)
      {
        return "pierEast";
      }

      return "unknown";
    }

    /// <summary>
    /// Checked and assigned under the lock so that concurrent activations build only one
    /// controller.
    /// </summary>
    private static IDomeController GetSharedController()
    {
      lock (SharedControllerLock)
      {
        if (sharedController == null)
        {
          sharedController = CreateController(DriverSettings.Load());
        }

        return sharedController;
      }
    }

    /// <summary>
    /// Hides the window first, because it was given the old controller, and disposes that
    /// controller before creating its replacement.
    /// </summary>
    private static void ResetSharedController(DriverSettings settings)
    {
      lock (SharedControllerLock)
      {
        DomeStatusWindow.Hide();
        if (sharedController != null)
        {
          sharedController.Dispose();
        }

        sharedController = CreateController(settings);
      }
    }

    private static IDomeController CreateController(DriverSettings settings)
    {
      settings.Normalize();
      if (settings.UseSimulator)
      {
        return new SimulatedDomeController();
      }

      return new NissinDomeController(settings);
    }
  }

}

/*
 * Provides three Windows Forms and settings pieces for a dome driver: a self-closing warning
 * popup, a custom-drawn caption/value tile, and a settings record kept in the ASCOM Profile under
 * the Dome device type. DriverSettings starts from constructor defaults, Load overlays stored
 * strings parsed with invariant culture, and Normalize forces every value back into range. Save
 * runs Normalize first, so the record and the stored values agree. The popup and tile hold no
 * state beyond their own fields and are driven by whatever form creates them.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ASCOM.Utilities;

namespace DomeAscom
{
    /// <summary>
    /// Borderless-control warning window with no close button; it dismisses itself after a fixed
    /// delay or when its owner closes it.
    /// </summary>
    internal sealed class SlitWarningPopupForm : Form
    {
        /// <summary>
        /// Windows Forms timer, so Tick runs on the UI thread and can call Close directly.
        /// </summary>
        private readonly Timer closeTimer;
        /// <summary>
        /// Shared by the form and its label so the label's fill matches the window around its
        /// border.
        /// </summary>
        private static readonly Color WarningBack = Color.FromArgb(0xff, 0xe8, 0xe8);

        /// <summary>
        /// The message is shown as given in one docked label; long text is not wrapped to a new
        /// window size, because ClientSize is fixed.
        /// </summary>
        public SlitWarningPopupForm(string message)
        {
            Text = "スリット干渉未来予想";
            // FixedToolWindow together with ControlBox false leaves no caption buttons, so the
            // timer or the owner must close the form.
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // TopMost keeps the warning above the observing software even when another window has
            // focus.
            TopMost = true;
            BackColor = WarningBack;
            Font = new Font("Segoe UI", 11, FontStyle.Bold);
            ClientSize = new Size(680, 110);

            Label messageLabel = new Label();
            messageLabel.Text = message;
            // Fill docking makes the label cover the whole 680 by 110 client area, so padding and
            // alignment control where the text sits.
            messageLabel.Dock = DockStyle.Fill;
            messageLabel.Margin = new Padding(0);
            messageLabel.Padding = new Padding(12, 8, 12, 8);
            messageLabel.TextAlign = ContentAlignment.MiddleLeft;
            messageLabel.ForeColor = Color.Black;
            messageLabel.BackColor = WarningBack;
            messageLabel.BorderStyle = BorderStyle.FixedSingle;
            messageLabel.Font = new Font("Segoe UI", 13, FontStyle.Bold);
            this.Controls.Add(messageLabel);

            closeTimer = new Timer();
            // 30000 ms, so the popup closes itself 30 seconds after construction unless closed
            // earlier.
            closeTimer.Interval = 30000;
            closeTimer.Tick += delegate
            {
                // Stopping first keeps a second tick from calling Close again on a form that is
                // already closing.
                closeTimer.Stop();
                Close();
            };
            closeTimer.Start();
        }

        /// <summary>
        /// Runs on every close path, timer or external, so the timer is always stopped and released
        /// along with the form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closeTimer.Stop();
            closeTimer.Dispose();
            base.OnFormClosed(e);
        }
    }

    /// <summary>
    /// Tile that paints a small caption over a bordered value box; all drawing is done in OnPaint
    /// from the fields below.
    /// </summary>
    internal sealed class StatusIndicatorControl : Control
    {
        private readonly string caption;
        private Color panelBackColor;
        private Color captionColor;
        private Color textColor;
        private Color valueBackColor;
        /// <summary>
        /// Starts as a dash so an unset tile still shows a placeholder.
        /// </summary>
        private string valueText = "-";

        public StatusIndicatorControl(string caption)
        {
            this.caption = caption;
            // UserPaint with AllPaintingInWmPaint skips the separate background erase, and double
            // buffering draws off-screen, so repeated value updates do not flicker; ResizeRedraw
            // repaints on every size change.
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        /// <summary>
        /// Each colour and text setter calls Invalidate, so one assignment is enough to repaint the
        /// tile.
        /// </summary>
        public Color PanelBackColor
        {
            get { return panelBackColor; }
            set
            {
                panelBackColor = value;
                Invalidate();
            }
        }

        public Color CaptionColor
        {
            get { return captionColor; }
            set
            {
                captionColor = value;
                Invalidate();
            }
        }

        public Color TextColor
        {
            get { return textColor; }
            set
            {
                textColor = value;
                Invalidate();
            }
        }

        public Color ValueBackColor
        {
            get { return valueBackColor; }
            set
            {
                valueBackColor = value;
                Invalidate();
            }
        }

        public string ValueText
        {
            get { return valueText; }
            set
            {
                // Null or empty input is stored as a dash, so ValueText never returns null or an
                // empty string.
                valueText = string.IsNullOrEmpty(value) ? "-" : value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Rectangle full = ClientRectangle;
            // A collapsed control has nothing to draw, and the rectangles below would have zero or
            // negative sizes.
            if (full.Width <= 0 || full.Height <= 0)
            {
                return;
            }

            e.Graphics.Clear(panelBackColor);
            ControlPaint.DrawBorder(
                e.Graphics,
                full,
                Color.FromArgb(92, 96, 98),
                ButtonBorderStyle.Solid);

            // Worked layout for a 100 by 60 tile: content is (5,5,90,50), the caption band is
            // (5,5,90,20), and the value box is (6,33,88,20), leaving an 8 px gap under the
            // caption.
            Rectangle content = Rectangle.Inflate(full, -5, -5);
            Rectangle captionArea = new Rectangle(content.Left, content.Top, content.Width, 20);
            Rectangle valueArea = new Rectangle(
                content.Left + 1,
                content.Top + 28,
                content.Width - 2,
                Math.Max(1, content.Height - 30));

            // Fonts, brushes and the format are created and disposed on each paint, so the colour
            // fields can change between paints without any cached objects.
            using (Font captionFont = new Font("Segoe UI", 6.5F, FontStyle.Bold))
            using (Font valueFont = new Font("Segoe UI", 9F, FontStyle.Bold))
            using (Brush captionBrush = new SolidBrush(captionColor))
            using (Brush valueBrush = new SolidBrush(valueBackColor))
            using (Brush textBrush = new SolidBrush(textColor))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.None;
                // NoWrap with no trimming keeps text on one centred line; anything wider than its
                // area is clipped at the edges, not shortened with an ellipsis.
                format.FormatFlags = StringFormatFlags.NoWrap;

                e.Graphics.DrawString(caption, captionFont, captionBrush, captionArea, format);
                // The value box is filled before its border and text so they are drawn on top of
                // the fill.
                e.Graphics.FillRectangle(valueBrush, valueArea);
                ControlPaint.DrawBorder(
                    e.Graphics,
                    valueArea,
                    Color.FromArgb(130, 140, 145),
                    ButtonBorderStyle.Solid);
                e.Graphics.DrawString(valueText, valueFont, textBrush, valueArea, format);
            }
        }
    }

    /// <summary>
    /// Mutable settings record; callers can edit a Clone and Save it without touching the instance
    /// already in use.
    /// </summary>
    internal sealed class DriverSettings
    {
        public const string DefaultHost = "192.168.2.20";
        public const int DefaultPort = 4030;
        public const int DefaultPollIntervalMilliseconds = 1000;
        public const int DefaultConnectTimeoutMilliseconds = 3000;
        public const double DefaultSlitEffectiveViewAngleDegrees = 0.0;
        public const double DefaultSlitWarningMarginAngleDegrees = 3.0;
        public const double DefaultDomeRadiusCentimeters = 200.0;

        /// <summary>
        /// Key names under which Load and Save store values; renaming one makes existing stored
        /// values unreachable, so Load falls back to the default for it.
        /// </summary>
        private const string HostKey = "Host";
        private const string PortKey = "Port";
        private const string UseSimulatorKey = "UseSimulator";
        private const string PollIntervalKey = "PollIntervalMilliseconds";
        private const string ConnectTimeoutKey = "ConnectTimeoutMilliseconds";
        private const string TelescopeDriverIdKey = "TelescopeDriverId";
        private const string PreferDestinationSideOfPierKey = "PreferDestinationSideOfPier";
        private const string AutoCheckTelescopeSideOfPierOnConnectKey = "AutoCheckTelescopeSideOfPierOnConnect";
        private const string SlitInterferencePredictionEnabledKey = "SlitInterferencePredictionEnabled";
        private const string SlitWarningMarginAngleDegreesKey = "SlitWarningMarginAngleDegrees";

        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseSimulator { get; set; }
        public int PollIntervalMilliseconds { get; set; }
        public int ConnectTimeoutMilliseconds { get; set; }
        public string TelescopeDriverId { get; set; }
        public bool PreferDestinationSideOfPier { get; set; }
        public bool AutoCheckTelescopeSideOfPierOnConnect { get; set; }
        public bool SlitInterferencePredictionEnabled { get; set; }
        /// <summary>
        /// The view angle and the dome and telescope geometry below have no Profile key in this
        /// class, so Load leaves them at constructor values and Save does not store them; Normalize
        /// and Clone still cover them.
        /// </summary>
        public double SlitEffectiveViewAngleDegrees { get; set; }
        public double SlitWarningMarginAngleDegrees { get; set; }
        public double DomeOffsetNorthSouthCentimeters { get; set; }
        public double DomeOffsetEastWestCentimeters { get; set; }
        public double DomeOffsetHeightCentimeters { get; set; }
        public double DomeOffsetGemAxisCentimeters { get; set; }
        public double DomeDiameterCentimeters { get; set; }
        public double DomeSlitWidthCentimeters { get; set; }
        public double TelescopeApertureMillimeters { get; set; }

        /// <summary>
        /// Constructor values are the fallback for every property Load cannot read, so they must
        /// themselves pass Normalize unchanged.
        /// </summary>
        public DriverSettings()
        {
            Host = DefaultHost;
            Port = DefaultPort;
            UseSimulator = false;
            PollIntervalMilliseconds = DefaultPollIntervalMilliseconds;
            ConnectTimeoutMilliseconds = DefaultConnectTimeoutMilliseconds;
            TelescopeDriverId = string.Empty;
            PreferDestinationSideOfPier = true;
            AutoCheckTelescopeSideOfPierOnConnect = true;
            SlitInterferencePredictionEnabled = false;
            SlitEffectiveViewAngleDegrees = DefaultSlitEffectiveViewAngleDegrees;
            SlitWarningMarginAngleDegrees = DefaultSlitWarningMarginAngleDegrees;
            DomeOffsetNorthSouthCentimeters = 0.0;
            DomeOffsetEastWestCentimeters = 0.0;
            DomeOffsetHeightCentimeters = 0.0;
            DomeOffsetGemAxisCentimeters = 0.0;
            DomeDiameterCentimeters = 0.0;
            DomeSlitWidthCentimeters = 0.0;
            TelescopeApertureMillimeters = 0.0;
        }

        /// <summary>
        /// Each stored string is parsed on its own, and a missing or unparsable value falls back to
        /// that property's default.
        /// </summary>
        public static DriverSettings Load()
        {
            DriverSettings settings = new DriverSettings();

            try
            {
                using (Profile profile = new Profile())
                {
                    profile.DeviceType = DriverConstants.DeviceType;
                    settings.Host = profile.GetValue(DriverConstants.DriverId, HostKey, string.Empty, DefaultHost);
                    settings.Port = ParseInt(profile.GetValue(DriverConstants.DriverId, PortKey, string.Empty, DefaultPort.ToString(CultureInfo.InvariantCulture)), DefaultPort);
                    settings.UseSimulator = ParseBool(profile.GetValue(DriverConstants.DriverId, UseSimulatorKey, string.Empty, "false"), false);
                    settings.PollIntervalMilliseconds = ParseInt(profile.GetValue(DriverConstants.DriverId, PollIntervalKey, string.Empty, DefaultPollIntervalMilliseconds.ToString(CultureInfo.InvariantCulture)), DefaultPollIntervalMilliseconds);
                    settings.ConnectTimeoutMilliseconds = ParseInt(profile.GetValue(DriverConstants.DriverId, ConnectTimeoutKey, string.Empty, DefaultConnectTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture)), DefaultConnectTimeoutMilliseconds);
                    settings.TelescopeDriverId = profile.GetValue(DriverConstants.DriverId, TelescopeDriverIdKey, string.Empty, string.Empty);
                    settings.PreferDestinationSideOfPier = ParseBool(profile.GetValue(DriverConstants.DriverId, PreferDestinationSideOfPierKey, string.Empty, "true"), true);
                    settings.AutoCheckTelescopeSideOfPierOnConnect = ParseBool(profile.GetValue(DriverConstants.DriverId, AutoCheckTelescopeSideOfPierOnConnectKey, string.Empty, "true"), true);
                    settings.SlitInterferencePredictionEnabled = ParseBool(profile.GetValue(DriverConstants.DriverId, SlitInterferencePredictionEnabledKey, string.Empty, "false"), false);
                    settings.SlitWarningMarginAngleDegrees = ParseDouble(profile.GetValue(DriverConstants.DriverId, SlitWarningMarginAngleDegreesKey, string.Empty, DefaultSlitWarningMarginAngleDegrees.ToString(CultureInfo.InvariantCulture)), DefaultSlitWarningMarginAngleDegrees);
                }
            }
            catch
            {
                // A Profile failure returns early without Normalize: properties read before the
                // failure keep their stored values and the rest keep constructor defaults.
                return settings;
            }

            // Stored text can parse cleanly but still be out of range, for example Port 70000 or
            // PollInterval 100, so every successful load is clamped here.
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Normalize changes this instance before writing, so after Save the caller sees the same
        /// clamped values that were stored. Profile errors are not caught here and reach the
        /// caller.
        /// </summary>
        public void Save()
        {
            Normalize();

            using (Profile profile = new Profile())
            {
                profile.DeviceType = DriverConstants.DeviceType;
                profile.WriteValue(DriverConstants.DriverId, HostKey, Host);
                // Integers and the double are written with invariant culture, matching the
                // invariant parsing in Load, so the values round-trip whatever the machine's
                // locale.
                profile.WriteValue(DriverConstants.DriverId, PortKey, Port.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(DriverConstants.DriverId, UseSimulatorKey, UseSimulator ? "true" : "false");
                profile.WriteValue(DriverConstants.DriverId, PollIntervalKey, PollIntervalMilliseconds.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(DriverConstants.DriverId, ConnectTimeoutKey, ConnectTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(DriverConstants.DriverId, TelescopeDriverIdKey, TelescopeDriverId ?? string.Empty);
                profile.WriteValue(DriverConstants.DriverId, PreferDestinationSideOfPierKey, PreferDestinationSideOfPier ? "true" : "false");
                profile.WriteValue(DriverConstants.DriverId, AutoCheckTelescopeSideOfPierOnConnectKey, AutoCheckTelescopeSideOfPierOnConnect ? "true" : "false");
                profile.WriteValue(DriverConstants.DriverId, SlitInterferencePredictionEnabledKey, SlitInterferencePredictionEnabled ? "true" : "false");
                profile.WriteValue(DriverConstants.DriverId, SlitWarningMarginAngleDegreesKey, SlitWarningMarginAngleDegrees.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Copies all eighteen properties one by one; a property added to the class must also be
        /// added here or the clone keeps its constructor default. Strings are shared, which is
        /// harmless because they are immutable.
        /// </summary>
        public DriverSettings Clone()
        {
            DriverSettings clone = new DriverSettings();
            clone.Host = Host;
            clone.Port = Port;
            clone.UseSimulator = UseSimulator;
            clone.PollIntervalMilliseconds = PollIntervalMilliseconds;
            clone.ConnectTimeoutMilliseconds = ConnectTimeoutMilliseconds;
            clone.TelescopeDriverId = TelescopeDriverId;
            clone.PreferDestinationSideOfPier = PreferDestinationSideOfPier;
            clone.AutoCheckTelescopeSideOfPierOnConnect = AutoCheckTelescopeSideOfPierOnConnect;
            clone.SlitInterferencePredictionEnabled = SlitInterferencePredictionEnabled;
            clone.SlitEffectiveViewAngleDegrees = SlitEffectiveViewAngleDegrees;
            clone.SlitWarningMarginAngleDegrees = SlitWarningMarginAngleDegrees;
            clone.DomeOffsetNorthSouthCentimeters = DomeOffsetNorthSouthCentimeters;
            clone.DomeOffsetEastWestCentimeters = DomeOffsetEastWestCentimeters;
            clone.DomeOffsetHeightCentimeters = DomeOffsetHeightCentimeters;
            clone.DomeOffsetGemAxisCentimeters = DomeOffsetGemAxisCentimeters;
            clone.DomeDiameterCentimeters = DomeDiameterCentimeters;
            clone.DomeSlitWidthCentimeters = DomeSlitWidthCentimeters;
            clone.TelescopeApertureMillimeters = TelescopeApertureMillimeters;
            return clone;
        }

        /// <summary>
        /// Brings every property into range in place. Integers below their floor are reset to their
        /// default, not raised to the floor: a poll interval of 100 becomes 1000, not 250.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Host))
            {
                Host = DefaultHost;
            }

            // Valid ports are 1 to 65535; 0, negatives and 70000 all become 4030.
            if (Port <= 0 || Port > 65535)
            {
                Port = DefaultPort;
            }

            if (PollIntervalMilliseconds < 250)
            {
                PollIntervalMilliseconds = DefaultPollIntervalMilliseconds;
            }

            // A 400 ms timeout is reset to 3000 ms; 500 ms and above are kept as they are.
            if (ConnectTimeoutMilliseconds < 500)
            {
                ConnectTimeoutMilliseconds = DefaultConnectTimeoutMilliseconds;
            }

            // Whitespace-only or null IDs become empty, and other IDs lose surrounding spaces, so
            // later comparisons against the ID are not thrown off by padding.
            TelescopeDriverId = string.IsNullOrWhiteSpace(TelescopeDriverId) ? string.Empty : TelescopeDriverId.Trim();

            // Non-finite values are caught before the range check because NaN fails both
            // comparisons and would otherwise pass through unchanged.
            if (double.IsNaN(SlitEffectiveViewAngleDegrees) || double.IsInfinity(SlitEffectiveViewAngleDegrees))
            {
                SlitEffectiveViewAngleDegrees = DefaultSlitEffectiveViewAngleDegrees;
            }

            if (SlitEffectiveViewAngleDegrees < 0.0)
            {
                SlitEffectiveViewAngleDegrees = 0.0;
            }
            else if (SlitEffectiveViewAngleDegrees > 180.0)
            {
                SlitEffectiveViewAngleDegrees = 180.0;
            }


            if (double.IsNaN(SlitWarningMarginAngleDegrees) || double.IsInfinity(SlitWarningMarginAngleDegrees))
            {
                SlitWarningMarginAngleDegrees = DefaultSlitWarningMarginAngleDegrees;
            }

            // The margin is clamped, not reset: -2 becomes 0 and 120 becomes 90, while NaN or
            // infinity becomes 3.
            if (SlitWarningMarginAngleDegrees < 0.0)
            {
                SlitWarningMarginAngleDegrees = 0.0;
            }
            else if (SlitWarningMarginAngleDegrees > 90.0)
            {
                SlitWarningMarginAngleDegrees = 90.0;
            }

            // Geometry values use ClampDouble, so non-finite input becomes 0 and finite input is
            // pinned to its range, for example a 25000 cm diameter becomes 20000 and -5 becomes 0.
            DomeOffsetNorthSouthCentimeters = ClampDouble(DomeOffsetNorthSouthCentimeters, -1000.0, 1000.0, 0.0);
            DomeOffsetEastWestCentimeters = ClampDouble(DomeOffsetEastWestCentimeters, -1000.0, 1000.0, 0.0);
            DomeOffsetHeightCentimeters = ClampDouble(DomeOffsetHeightCentimeters, -1000.0, 1000.0, 0.0);
            DomeOffsetGemAxisCentimeters = ClampDouble(DomeOffsetGemAxisCentimeters, -1000.0, 1000.0, 0.0);
            DomeDiameterCentimeters = ClampDouble(DomeDiameterCentimeters, 0.0, 20000.0, 0.0);
            DomeSlitWidthCentimeters = ClampDouble(DomeSlitWidthCentimeters, 0.0, 10000.0, 0.0);
            TelescopeApertureMillimeters = ClampDouble(TelescopeApertureMillimeters, 0.0, 100000.0, 0.0);
        }

        /// <summary>
        /// NumberStyles.Integer accepts surrounding whitespace and a leading sign but no decimal
        /// point or thousands separator, so "4030.0" or a null value gives the default.
        /// </summary>
        private static int ParseInt(string value, int defaultValue)
        {
            int parsed;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return defaultValue;
            }

            return parsed;
        }

        private static bool ParseBool(string value, bool defaultValue)
        {
            bool parsed;
            // bool.TryParse accepts only true or false in any letter case, with surrounding
            // whitespace, so "1" or "yes" yields the default.
            if (!bool.TryParse(value, out parsed))
            {
                return defaultValue;
            }

            return parsed;
        }

        private static double ParseDouble(string value, double defaultValue)
        {
            double parsed;
            // Float style with invariant culture accepts a dot decimal point and exponents such as
            // "3e0", but rejects a comma decimal like "3,5", which then gives the default.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return defaultValue;
            }

            return parsed;
        }

        /// <summary>
        /// Non-finite input returns defaultValue instead of a bound, because NaN compares false
        /// against both limits and infinity would otherwise be pinned to the nearest bound.
        /// </summary>
        private static double ClampDouble(double value, double minimum, double maximum, double defaultValue)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return defaultValue;
            }

            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }
    }

}

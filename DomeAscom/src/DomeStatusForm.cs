/*
 * Builds a fixed-size, always-on-top dark control panel and keeps it in sync with an
 * IDomeController by polling it every 500 ms on the UI thread. RefreshStatus reads connection,
 * azimuth, shutter, rain, motion, pier side and the slit prediction, then repaints labels and
 * indicator controls through the SetIndicator overloads. Button clicks go through
 * ExecuteControllerCommand, which checks the connection, runs the command, reports the result in
 * the status strip and refreshes at once. A slit warning turns the title and azimuth text red and
 * opens an owned popup, which opens again only when the controller reports a new popup token.
 * SetController can swap or clear the controller at any time, and closing the form stops the timer
 * and closes the popup.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ASCOM.DeviceInterface;

namespace DomeAscom
{
    /// <summary>
    /// Panel whose only outside inputs are the controller handed to the constructor or
    /// SetController; every display change comes from RefreshStatus or a command handler, all on
    /// the UI thread.
    /// </summary>
    internal sealed class DomeStatusForm : Form
    {
        private static readonly Color CabinetBack = Color.FromArgb(43, 47, 50);
        private static readonly Color PanelBack = Color.FromArgb(24, 28, 31);
        private static readonly Color TextLight = Color.FromArgb(230, 235, 238);
        private static readonly Color TextMuted = Color.FromArgb(165, 172, 176);
        private static readonly Color LampOff = Color.FromArgb(72, 76, 78);
        private static readonly Color LampGreen = Color.FromArgb(35, 150, 82);
        private static readonly Color LampRed = Color.FromArgb(195, 55, 55);
        private static readonly Color LampAmber = Color.FromArgb(218, 159, 45);
        private static readonly Color LampBlue = Color.FromArgb(50, 112, 180);
        private static readonly Color TitleWarning = Color.FromArgb(255, 80, 80);
        private static readonly Color AzimuthText = Color.FromArgb(100, 220, 230);

        private readonly Label titleLabel;
        private readonly Label connectionValue;
        private readonly Label azimuthValue;
        private readonly StatusIndicatorControl shutterValue;
        private readonly StatusIndicatorControl slewingValue;
        private readonly StatusIndicatorControl pierSideValue;
        private readonly TextBox stepTextBox;
        private readonly TextBox targetTextBox;
        private readonly Label commandStatusValue;
        private readonly Timer timer;
        /// <summary>
        /// Not readonly, because SetController replaces it. Methods copy it into a local first, so
        /// one call uses a single instance from start to finish.
        /// </summary>
        private IDomeController controller;
        /// <summary>
        /// Set while a warning popup is open. The popup's FormClosed handler clears it, so null
        /// means no popup is showing.
        /// </summary>
        private SlitWarningPopupForm slitWarningPopup;
        /// <summary>
        /// Token of the last popup shown. int.MinValue is the sentinel for none yet, so the first
        /// real token differs from it and opens a popup. SetDisconnectedValues resets it to the
        /// sentinel.
        /// </summary>
        private int lastSlitWarningPopupToken = int.MinValue;

        public DomeStatusForm(IDomeController controller)
        {
            this.controller = controller;

            Text = "DaldaZa Status";
            // FixedToolWindow with ControlBox false leaves no title-bar buttons, so the user
            // cannot close or minimise the panel; only code can close it.
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = CabinetBack;
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);
            // The six absolute rows below add up to 594 px (34+88+132+68+224+48). With 12 px
            // padding on each side that is 618 px, which fits in the 660 px client height.
            ClientSize = new Size(320, 660);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(12);
            layout.ColumnCount = 1;
            layout.RowCount = 6;
            // One RowStyle per row, in order: title, azimuth, indicators, emergency stop, manual
            // control, connection strip.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 224));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.BackColor = CabinetBack;
            Controls.Add(layout);

            titleLabel = new Label();
            titleLabel.Text = "DOME CONTROL PANEL";
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.Margin = new Padding(0);
            titleLabel.TextAlign = ContentAlignment.MiddleCenter;
            titleLabel.Font = new Font("Segoe UI", 10.0f, FontStyle.Bold, GraphicsUnit.Point);
            titleLabel.ForeColor = TextLight;
            titleLabel.BackColor = Color.FromArgb(30, 34, 37);
            titleLabel.BorderStyle = BorderStyle.FixedSingle;
            layout.Controls.Add(titleLabel, 0, 0);

            Panel azimuthPanel = CreatePanel();
            TableLayoutPanel azimuthLayout = new TableLayoutPanel();
            azimuthLayout.Dock = DockStyle.Fill;
            azimuthLayout.ColumnCount = 1;
            azimuthLayout.RowCount = 2;
            azimuthLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            // The caption gets a fixed 24 px and the large azimuth readout takes the rest of the
            // panel.
            azimuthLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            azimuthLayout.BackColor = PanelBack;
            azimuthPanel.Controls.Add(azimuthLayout);

            Label azimuthCaption = new Label();
            azimuthCaption.Text = "AZIMUTH";
            azimuthCaption.Dock = DockStyle.Fill;
            azimuthCaption.Margin = new Padding(0);
            azimuthCaption.TextAlign = ContentAlignment.MiddleCenter;
            azimuthCaption.Font = new Font("Segoe UI", 8.0f, FontStyle.Bold, GraphicsUnit.Point);
            azimuthCaption.ForeColor = TextMuted;
            azimuthLayout.Controls.Add(azimuthCaption, 0, 0);

            azimuthValue = new Label();
            // Placeholder shown until the first connected refresh. The same text is written back
            // whenever the azimuth is unknown.
            azimuthValue.Text = "---.- deg";
            azimuthValue.Dock = DockStyle.Fill;
            azimuthValue.Margin = new Padding(0);
            azimuthValue.TextAlign = ContentAlignment.MiddleCenter;
            azimuthValue.Font = new Font("Consolas", 22.0f, FontStyle.Bold, GraphicsUnit.Point);
            azimuthValue.ForeColor = AzimuthText;
            azimuthValue.BackColor = Color.Black;
            azimuthValue.BorderStyle = BorderStyle.Fixed3D;
            azimuthLayout.Controls.Add(azimuthValue, 0, 1);
            layout.Controls.Add(azimuthPanel, 0, 1);

            TableLayoutPanel indicatorRow = new TableLayoutPanel();
            indicatorRow.Dock = DockStyle.Fill;
            indicatorRow.ColumnCount = 5;
            indicatorRow.RowCount = 1;
            indicatorRow.Padding = new Padding(0, 10, 0, 10);
            // The two 50% columns on either side centre the three 92 px indicator columns. With
            // 296 px of usable width, 276 px goes to the indicators and about 10 px pads each
            // side.
            indicatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            indicatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            indicatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            indicatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            indicatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            indicatorRow.BackColor = CabinetBack;
            layout.Controls.Add(indicatorRow, 0, 2);

            // CreateIndicator assigns the readonly field through its out parameter and returns the
            // same instance, so each indicator is stored and placed in the grid in one statement.
            indicatorRow.Controls.Add(CreateIndicator("SHUTTER", out shutterValue), 1, 0);
            indicatorRow.Controls.Add(CreateIndicator("MOVE", out slewingValue), 2, 0);
            indicatorRow.Controls.Add(CreateIndicator("PIER", out pierSideValue), 3, 0);

            Panel emergencyPanel = CreatePanel();
            emergencyPanel.Margin = new Padding(0, 0, 0, 8);
            // CreateCommandRow sets only the column count, so each caller adds one ColumnStyle per
            // column right after creating the row.
            TableLayoutPanel emergencyGrid = CreateCommandRow(2);
            emergencyGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            emergencyGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            emergencyPanel.Controls.Add(emergencyGrid);

            emergencyGrid.Controls.Add(CreateCommandLabel("EMG"), 0, 0);

            // Every button handler goes through ExecuteControllerCommand, so all commands get the
            // same connection check and status reporting.
            Button emergencyStopButton = CreateCommandButton("EMG STOP", delegate
            {
                ExecuteControllerCommand("EMG STOP", delegate(IDomeController c)
                {
                    c.EmergencyStop();
                });
            });
            emergencyStopButton.BackColor = LampRed;
            // Overrides the shared hover colour that CreateCommandButton sets, so the red stop
            // button keeps a red tone on hover.
            emergencyStopButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(150, 38, 38);
            emergencyGrid.Controls.Add(emergencyStopButton, 1, 0);

            layout.Controls.Add(emergencyPanel, 0, 3);

            Panel manualControlPanel = CreatePanel();
            manualControlPanel.Margin = new Padding(0, 0, 0, 8);
            TableLayoutPanel manualControlLayout = new TableLayoutPanel();
            manualControlLayout.Dock = DockStyle.Fill;
            manualControlLayout.ColumnCount = 1;
            manualControlLayout.RowCount = 5;
            manualControlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            manualControlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            manualControlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            manualControlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            // Three 44 px command rows sit under a 28 px caption. The last row, the command status
            // label, takes the remaining height.
            manualControlLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            manualControlLayout.BackColor = PanelBack;
            manualControlPanel.Controls.Add(manualControlLayout);

            Label controlCaption = new Label();
            controlCaption.Text = "MANUAL CONTROL";
            controlCaption.Dock = DockStyle.Fill;
            controlCaption.Margin = new Padding(0);
            controlCaption.TextAlign = ContentAlignment.MiddleCenter;
            controlCaption.Font = new Font("Segoe UI", 8.0f, FontStyle.Bold, GraphicsUnit.Point);
            controlCaption.ForeColor = TextMuted;
            manualControlLayout.Controls.Add(controlCaption, 0, 0);

            TableLayoutPanel shutterCommandRow = CreateCommandRow(3);
            shutterCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            shutterCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            shutterCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            shutterCommandRow.Controls.Add(CreateCommandLabel("SHUTTER"), 0, 0);
            shutterCommandRow.Controls.Add(CreateCommandButton("OPEN", delegate
            {
                ExecuteControllerCommand("OPEN", delegate(IDomeController c)
                {
                    c.OpenShutter();
                });
            }), 1, 0);
            shutterCommandRow.Controls.Add(CreateCommandButton("CLOSE", delegate
            {
                ExecuteControllerCommand("CLOSE", delegate(IDomeController c)
                {
                    c.CloseShutter();
                });
            }), 2, 0);
            manualControlLayout.Controls.Add(shutterCommandRow, 0, 1);

            TableLayoutPanel stepCommandRow = CreateCommandRow(4);
            stepCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            stepCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            // A fixed 72 px centre column holds the step size text box between the two direction
            // buttons.
            stepCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            stepCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            stepCommandRow.Controls.Add(CreateCommandLabel("STEP"), 0, 0);
            // The sign passed here is the only thing that tells left from right. The step size
            // always comes from the text box as a positive number.
            stepCommandRow.Controls.Add(CreateCommandButton("<", delegate { RotateByStep(-1.0); }), 1, 0);
            // Default step of 10, read again on every click, so edits take effect without any
            // confirm action.
            stepTextBox = CreateCommandTextBox("10");
            stepCommandRow.Controls.Add(stepTextBox, 2, 0);
            stepCommandRow.Controls.Add(CreateCommandButton(">", delegate { RotateByStep(1.0); }), 3, 0);
            manualControlLayout.Controls.Add(stepCommandRow, 0, 2);

            TableLayoutPanel gotoCommandRow = CreateCommandRow(3);
            gotoCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            gotoCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            gotoCommandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
            gotoCommandRow.Controls.Add(CreateCommandLabel("TARGET"), 0, 0);
            // Default target of 0. The value is normalised to [0, 360) only when GOTO is pressed;
            // the box itself is never rewritten.
            targetTextBox = CreateCommandTextBox("0");
            gotoCommandRow.Controls.Add(targetTextBox, 1, 0);
            Button gotoButton = CreateCommandButton("GOTO", delegate { SlewToTarget(); });
            gotoButton.Margin = new Padding(4, 0, 0, 0);
            gotoCommandRow.Controls.Add(gotoButton, 2, 0);
            manualControlLayout.Controls.Add(gotoCommandRow, 0, 3);

            commandStatusValue = new Label();
            // Idle text. From then on it only changes through SetCommandStatus, which shows the
            // last command result or error.
            commandStatusValue.Text = "READY";
            commandStatusValue.Dock = DockStyle.Fill;
            commandStatusValue.Margin = new Padding(0);
            commandStatusValue.TextAlign = ContentAlignment.MiddleCenter;
            commandStatusValue.Font = new Font("Segoe UI", 8.0f, FontStyle.Bold, GraphicsUnit.Point);
            commandStatusValue.ForeColor = TextMuted;
            commandStatusValue.BackColor = Color.FromArgb(18, 22, 24);
            commandStatusValue.BorderStyle = BorderStyle.FixedSingle;
            manualControlLayout.Controls.Add(commandStatusValue, 0, 4);
            layout.Controls.Add(manualControlPanel, 0, 4);

            TableLayoutPanel bottomStrip = new TableLayoutPanel();
            bottomStrip.Dock = DockStyle.Fill;
            bottomStrip.ColumnCount = 2;
            bottomStrip.RowCount = 1;
            // The caption gets a fixed 104 px column and the connection lamp fills the rest of the
            // strip.
            bottomStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            bottomStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottomStrip.BackColor = Color.FromArgb(30, 34, 37);
            bottomStrip.Padding = new Padding(8, 8, 8, 8);
            layout.Controls.Add(bottomStrip, 0, 5);

            Label connectionCaption = new Label();
            connectionCaption.Text = "CONNECTION";
            connectionCaption.Dock = DockStyle.Fill;
            connectionCaption.Margin = new Padding(0);
            connectionCaption.TextAlign = ContentAlignment.MiddleCenter;
            connectionCaption.Font = new Font("Segoe UI", 8.0f, FontStyle.Bold, GraphicsUnit.Point);
            connectionCaption.ForeColor = TextMuted;
            bottomStrip.Controls.Add(connectionCaption, 0, 0);

            connectionValue = new Label();
            connectionValue.Text = "DISCONNECTED";
            connectionValue.Dock = DockStyle.Fill;
            connectionValue.Margin = new Padding(0);
            connectionValue.TextAlign = ContentAlignment.MiddleCenter;
            connectionValue.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold, GraphicsUnit.Point);
            connectionValue.ForeColor = TextLight;
            connectionValue.BackColor = LampOff;
            connectionValue.BorderStyle = BorderStyle.FixedSingle;
            bottomStrip.Controls.Add(connectionValue, 1, 0);

            // System.Windows.Forms.Timer raises Tick on the UI thread. That is why RefreshStatus
            // can touch controls and the popup with no Invoke.
            timer = new Timer();
            timer.Interval = 500;
            timer.Tick += delegate
            {
                RefreshStatus();
            };
            // Started before the first manual refresh. Ticks cannot run until the constructor
            // returns to the message loop, so the order has no effect.
            timer.Start();

            // Paints real values at once instead of leaving the placeholders up for the first 500
            // ms.
            RefreshStatus();
        }

        /// <summary>
        /// Swaps the controller and refreshes immediately. Passing null takes the
        /// SetDisconnectedValues path, which also clears the popup and resets the popup token.
        /// </summary>
        public void SetController(IDomeController controller)
        {
            this.controller = controller;
            RefreshStatus();
        }

        /// <summary>
        /// Closes the owned popup and stops the timer before base handling, so no tick runs
        /// RefreshStatus against a form that is closing.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            CloseSlitWarningPopup();
            timer.Stop();
            timer.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Shared frame for the azimuth, emergency and manual-control sections. The 8 px top margin
        /// spaces them apart in the main layout.
        /// </summary>
        private static Panel CreatePanel()
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                Margin = new Padding(0, 8, 0, 0),
                BackColor = PanelBack,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Builds a StatusIndicatorControl with the panel's colours and starts it in the off state.
        /// The caller receives it twice: through the out parameter and as the return value.
        /// </summary>
        private static StatusIndicatorControl CreateIndicator(string caption, out StatusIndicatorControl valueControl)
        {
            valueControl = new StatusIndicatorControl(caption);
            valueControl.Dock = DockStyle.Fill;
            valueControl.Margin = new Padding(1, 0, 1, 0);
            valueControl.PanelBackColor = PanelBack;
            valueControl.CaptionColor = TextMuted;
            valueControl.TextColor = TextLight;
            valueControl.ValueBackColor = LampOff;
            return valueControl;
        }

        /// <summary>
        /// Creates a one-row grid with vertical padding but no ColumnStyles. The caller must add
        /// exactly columnCount of them or the column widths fall back to defaults.
        /// </summary>
        private static TableLayoutPanel CreateCommandRow(int columnCount)
        {
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = columnCount;
            row.RowCount = 1;
            row.Padding = new Padding(0, 4, 0, 4);
            row.BackColor = PanelBack;
            return row;
        }

        private static Label CreateCommandLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = TextMuted
            };
        }

        /// <summary>
        /// All command buttons share the flat dark style. The click handler is attached here, so
        /// callers pass their action inline.
        /// </summary>
        private static Button CreateCommandButton(string text, EventHandler clickHandler)
        {
            Button button = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderColor = Color.FromArgb(78, 84, 88),
                    MouseOverBackColor = Color.FromArgb(56, 66, 78)
                },
                BackColor = Color.FromArgb(48, 63, 82),
                ForeColor = TextLight,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleCenter
            };
            button.Click += clickHandler;
            return button;
        }

        /// <summary>
        /// Black text box in a monospaced font for numeric entry. No input filter is applied;
        /// validation happens in TryReadAngle when a button is pressed.
        /// </summary>
        private static TextBox CreateCommandTextBox(string text)
        {
            return new TextBox
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 4, 0),
                TextAlign = HorizontalAlignment.Center,
                BackColor = Color.Black,
                ForeColor = TextLight,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 10.0f, FontStyle.Bold, GraphicsUnit.Point)
            };
        }

        /// <summary>
        /// Runs one command against a snapshot of the controller. If it is missing or disconnected,
        /// CanSendCommand shows NOT CONNECTED and nothing is sent. On success the strip shows
        /// "&lt;label&gt; SENT" in green and RefreshStatus runs at once so the new state appears
        /// without waiting for the timer. Any exception from the command is caught and its message
        /// shown in red, so a failing driver never escapes the click handler.
        /// </summary>
        private void ExecuteControllerCommand(string label, Action<IDomeController> command)
        {
            IDomeController currentController = controller;
            if (!CanSendCommand(currentController))
            {
                return;
            }

            try
            {
                command(currentController);
                SetCommandStatus(label + " SENT", LampGreen);
                RefreshStatus();
            }
            catch (Exception ex)
            {
                SetCommandStatus(ex.Message, LampRed);
            }
        }

        /// <summary>
        /// Checks the connection before reading the step box, so with no connection the user sees
        /// NOT CONNECTED even if the step text is bad. The check runs again inside
        /// ExecuteControllerCommand.
        /// </summary>
        private void RotateByStep(double direction)
        {
            IDomeController currentController = controller;
            if (!CanSendCommand(currentController))
            {
                return;
            }

            double step;
            // Zero and negative steps are rejected. Direction is carried only by the sign
            // argument, so the size must be positive. For example, "-5" gives INVALID STEP.
            if (!TryReadAngle(stepTextBox, "STEP", out step) || step <= 0.0)
            {
                SetCommandStatus("INVALID STEP", LampRed);
                return;
            }

            try
            {
                // The label uses the invariant culture with one decimal. A right click with "7,25"
                // under a comma-decimal culture parses to 7.25 and shows "RIGHT 7.3 SENT".
                ExecuteControllerCommand((direction < 0 ? "LEFT " : "RIGHT ") + step.ToString("0.0", CultureInfo.InvariantCulture), delegate(IDomeController c)
                {
                    c.RotateDomeByStep(direction, step);
                });
            }
            catch (Exception ex)
            {
                SetCommandStatus(ex.Message, LampRed);
            }
        }

        /// <summary>
        /// Parses before any connection check, so an unreadable target shows INVALID TARGET even
        /// when disconnected. ExecuteControllerCommand then does the connection check.
        /// </summary>
        private void SlewToTarget()
        {
            double target;
            if (!TryReadAngle(targetTextBox, "TARGET", out target))
            {
                SetCommandStatus("INVALID TARGET", LampRed);
                return;
            }

            // Wraps the target into [0, 360) before sending. For example, 725 becomes 5 and -30
            // becomes 330, and the wrapped value is what the label shows.
            target = NormalizeAzimuth(target);
            ExecuteControllerCommand("GOTO " + target.ToString("0.0", CultureInfo.InvariantCulture), delegate(IDomeController c)
            {
                c.SlewToDomeAzimuth(target);
            });
        }

        /// <summary>
        /// Single gate shared by all commands. A null controller and a disconnected one are treated
        /// the same and both write NOT CONNECTED to the status strip. A Connected getter that
        /// throws shows its message in red, as a failing command does.
        /// </summary>
        private bool CanSendCommand(IDomeController currentController)
        {
            try
            {
                if (currentController == null || !currentController.Connected)
                {
                    SetCommandStatus("NOT CONNECTED", LampRed);
                    return false;
                }
            }
            catch (Exception ex)
            {
                SetCommandStatus(ex.Message, LampRed);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Always resets the text colour, because the back colour changes between green and red.
        /// </summary>
        private void SetCommandStatus(string text, Color backColor)
        {
            commandStatusValue.Text = text;
            commandStatusValue.BackColor = backColor;
            commandStatusValue.ForeColor = TextLight;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture. Under a comma-decimal
        /// culture "12,5" parses on the first try, and "12.5" fails there (NumberStyles.Float does
        /// not allow group separators) but parses invariantly. Float allows leading and trailing
        /// spaces, a sign and an exponent, so "1e2" reads as 100.
        /// </summary>
        private static bool TryReadAngle(TextBox textBox, string name, out double value)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = "ANGLE";
            }

            string text = textBox.Text.Trim();
            // When both parses fail, value is forced to 0 so the out parameter is always defined.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                value = 0.0;
                return false;
            }

            // Text such as the culture's NaN or infinity symbol parses, but it is rejected here.
            // value still holds that non-finite number, which callers ignore because they act only
            // on a true result.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// The % operator keeps the sign of the dividend, so negative inputs need the +360 step.
        /// For example, -30 % 360 is -30, which becomes 330, and 720 % 360 is 0.
        /// </summary>
        private static double NormalizeAzimuth(double value)
        {
            double normalized = value % 360.0;
            if (normalized < 0.0)
            {
                normalized += 360.0;
            }

            return normalized;
        }

        /// <summary>
        /// Runs on every timer tick and after each command. It copies the controller once, then
        /// decides among three paths: no controller, connected false, or full status. Every
        /// property read is wrapped, so a throwing driver shows ERROR instead of stopping the
        /// timer's refresh.
        /// </summary>
        private void RefreshStatus()
        {
            IDomeController currentController = controller;

            if (currentController == null)
            {
                SetDisconnectedValues();
                return;
            }

            try
            {
                bool connected = currentController.Connected;
                // The connection lamp is updated first, so it is correct even on the disconnected
                // early-return path.
                SetIndicator(connectionValue, connected ? "CONNECTED" : "DISCONNECTED", connected ? LampGreen : LampOff);

                if (!connected)
                {
                    azimuthValue.Text = "---.- deg";
                    SetIndicator(shutterValue, "-", LampOff);
                    SetIndicator(slewingValue, "-", LampOff);
                    SetIndicator(pierSideValue, "-", LampOff);
                    // Passes an empty warning, which closes any popup but keeps
                    // lastSlitWarningPopupToken. If the same token comes back after reconnecting,
                    // no second popup opens.
                    SetSlitWarning(string.Empty, currentController.SlitPredictionPopupToken);
                    return;
                }

                // Always formats with the invariant culture and one decimal, so the readout uses a
                // dot regardless of the system locale.
                azimuthValue.Text = currentController.Azimuth.ToString("0.0", CultureInfo.InvariantCulture) + " deg";
                SetShutterIndicator(currentController.ShutterStatus, currentController.RainDetected);
                // Slewing is read twice, once for the text and once for the colour. The lamp is
                // amber while moving and green when idle.
                SetIndicator(slewingValue, currentController.Slewing ? "MOVING" : "IDLE", currentController.Slewing ? LampAmber : LampGreen);
                SetPierSideIndicator(currentController.TelescopeSideOfPier);
                SetSlitWarning(currentController.SlitPredictionWarning, currentController.SlitPredictionPopupToken);
            }
            catch (Exception ex)
            {
                SetIndicator(connectionValue, "ERROR", LampRed);
                azimuthValue.Text = "---.- deg";
                SetIndicator(shutterValue, ex.Message, LampRed);
                SetIndicator(slewingValue, "-", LampOff);
                SetIndicator(pierSideValue, "-", LampOff);
                // Clears the warning colours and closes the popup. The last token is left
                // unchanged, so the same token will not reopen a popup after the error clears.
                SetSlitWarning(string.Empty, 0);
            }
        }

        /// <summary>
        /// Used only when there is no controller at all. Unlike the not-connected path, it resets
        /// the popup token, so a later controller's first warning always opens a popup.
        /// </summary>
        private void SetDisconnectedValues()
        {
            SetIndicator(connectionValue, "DISCONNECTED", LampOff);
            azimuthValue.Text = "---.- deg";
            SetIndicator(shutterValue, "-", LampOff);
            SetIndicator(slewingValue, "-", LampOff);
            SetIndicator(pierSideValue, "-", LampOff);
            SetSlitWarning(string.Empty, 0);
            lastSlitWarningPopupToken = int.MinValue;
        }

        /// <summary>
        /// Rain outranks the shutter state, so RAIN in red is shown even while the shutter reports
        /// open or closing.
        /// </summary>
        private void SetShutterIndicator(ShutterState status, bool rainDetected)
        {
            if (rainDetected)
            {
                SetIndicator(shutterValue, "RAIN", LampRed);
                return;
            }

            switch (status)
            {
                case ShutterState.shutterOpen:
                    SetIndicator(shutterValue, "OPEN", LampGreen);
                    break;
                case ShutterState.shutterClosed:
                    SetIndicator(shutterValue, "CLOSE", LampBlue);
                    break;
                case ShutterState.shutterOpening:
                    SetIndicator(shutterValue, "OPENING", LampAmber);
                    break;
                case ShutterState.shutterClosing:
                    SetIndicator(shutterValue, "CLOSING", LampAmber);
                    break;
                // Covers the error state and any value outside the four named states.
                default:
                    SetIndicator(shutterValue, "ERROR", LampRed);
                    break;
            }
        }

        /// <summary>
        /// Maps the integer from the controller: -1 shows W in blue, 1 shows E in green, and any
        /// other value, including 0, shows a neutral dash.
        /// </summary>
        private void SetPierSideIndicator(int sideOfPier)
        {
            if (sideOfPier == -1)
            {
                SetIndicator(pierSideValue, "W", LampBlue);
            }
            else if (sideOfPier == 1)
            {
                SetIndicator(pierSideValue, "E", LampGreen);
            }
            else
            {
                SetIndicator(pierSideValue, "-", LampOff);
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only warnings all become empty. A visible warning recolours
        /// the title and azimuth readout on every refresh, but a popup opens only when the token
        /// changes.
        /// </summary>
        private void SetSlitWarning(string warning, int popupToken)
        {
            warning = string.IsNullOrWhiteSpace(warning) ? string.Empty : warning.Trim();
            bool visible = !string.IsNullOrWhiteSpace(warning);
            titleLabel.ForeColor = visible ? TitleWarning : TextLight;
            azimuthValue.ForeColor = visible ? TitleWarning : AzimuthText;

            if (!visible)
            {
                CloseSlitWarningPopup();
                return;
            }

            ShowSlitWarningPopup(warning, popupToken);
        }

        /// <summary>
        /// Because of the token check, a warning repeated on every 500 ms tick opens one popup. If
        /// the user closes it, it does not come back until the controller reports a different
        /// token.
        /// </summary>
        private void ShowSlitWarningPopup(string warning, int popupToken)
        {
            if (lastSlitWarningPopupToken == popupToken)
            {
                return;
            }

            // The token is recorded before the old popup closes and the new one opens, so a later
            // tick with the same token returns early.
            lastSlitWarningPopupToken = popupToken;
            CloseSlitWarningPopup();

            slitWarningPopup = new SlitWarningPopupForm(warning);
            // Clears the field however the popup closes, whether by the user, by
            // CloseSlitWarningPopup or by this form closing.
            slitWarningPopup.FormClosed += delegate
            {
                slitWarningPopup = null;
            };
            // Show with this form as owner keeps the popup above the panel and closes it along
            // with the panel.
            slitWarningPopup.Show(this);
        }

        /// <summary>
        /// Accepts a missing or already-disposed popup and simply clears the field. Otherwise Close
        /// runs the popup's FormClosed handler, which clears the field.
        /// </summary>
        private void CloseSlitWarningPopup()
        {
            if (slitWarningPopup == null || slitWarningPopup.IsDisposed)
            {
                slitWarningPopup = null;
                return;
            }

            try
            {
                slitWarningPopup.Close();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Label overload, used only for the connection lamp. It resets the text colour along with
        /// the new background.
        /// </summary>
        private static void SetIndicator(Label label, string text, Color backColor)
        {
            label.Text = text;
            label.BackColor = backColor;
            label.ForeColor = TextLight;
        }

        /// <summary>
        /// Indicator overload. It changes only the value text and background; text colours stay as
        /// CreateIndicator set them.
        /// </summary>
        private static void SetIndicator(StatusIndicatorControl indicator, string text, Color backColor)
        {
            indicator.ValueText = text;
            indicator.ValueBackColor = backColor;
        }
    }
}

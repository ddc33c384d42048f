/*
 * Builds the driver's setup dialog in code: one labelled control for each setting that
 * DriverSettings.Load and Save store, each showing the value it was given. OK copies the edited
 * values into Settings and closes with DialogResult.OK; Cancel closes and changes nothing. Range
 * rules are left to DriverSettings.Normalize, which Save applies, so a number that does not parse
 * keeps the value it was given.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DomeAscom
{
    /// <summary>
    /// Modal dialog that edits the settings record it is given; each control's Name is the name of
    /// the setting it shows.
    /// </summary>
    internal sealed class SettingsDialog : Form
    {
        private readonly TextBox hostTextBox;
        private readonly TextBox portTextBox;
        private readonly CheckBox useSimulatorCheckBox;
        private readonly TextBox pollIntervalTextBox;
        private readonly TextBox connectTimeoutTextBox;
        private readonly TextBox telescopeDriverIdTextBox;
        private readonly CheckBox preferDestinationSideOfPierCheckBox;
        private readonly CheckBox autoCheckTelescopeSideOfPierOnConnectCheckBox;
        private readonly CheckBox slitInterferencePredictionEnabledCheckBox;
        private readonly TextBox slitWarningMarginAngleTextBox;
        private readonly TableLayoutPanel layout;

        public SettingsDialog(DriverSettings settings)
        {
            Settings = settings;

            Text = "DaldaZa Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);
            ClientSize = new Size(460, 400);

            // Two columns: the caption on the left and the control on the right, one row per
            // setting and a last row for the buttons.
            layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(12);
            layout.ColumnCount = 2;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(layout);

            hostTextBox = AddTextBox("Host", "Host", settings.Host);
            portTextBox = AddTextBox("Port", "Port", FormatInt(settings.Port));
            useSimulatorCheckBox = AddCheckBox("UseSimulator", "Use simulator", settings.UseSimulator);
            pollIntervalTextBox = AddTextBox("PollIntervalMilliseconds", "Poll interval (ms)", FormatInt(settings.PollIntervalMilliseconds));
            connectTimeoutTextBox = AddTextBox("ConnectTimeoutMilliseconds", "Connect timeout (ms)", FormatInt(settings.ConnectTimeoutMilliseconds));
            telescopeDriverIdTextBox = AddTextBox("TelescopeDriverId", "Telescope driver id", settings.TelescopeDriverId);
            preferDestinationSideOfPierCheckBox = AddCheckBox("PreferDestinationSideOfPier", "Prefer destination side of pier", settings.PreferDestinationSideOfPier);
            autoCheckTelescopeSideOfPierOnConnectCheckBox = AddCheckBox("AutoCheckTelescopeSideOfPierOnConnect", "Check side of pier on connect", settings.AutoCheckTelescopeSideOfPierOnConnect);
            slitInterferencePredictionEnabledCheckBox = AddCheckBox("SlitInterferencePredictionEnabled", "Slit interference prediction", settings.SlitInterferencePredictionEnabled);
            slitWarningMarginAngleTextBox = AddTextBox("SlitWarningMarginAngleDegrees", "Slit warning margin (deg)", settings.SlitWarningMarginAngleDegrees.ToString(CultureInfo.InvariantCulture));

            FlowLayoutPanel buttonRow = new FlowLayoutPanel();
            buttonRow.Dock = DockStyle.Fill;
            buttonRow.FlowDirection = FlowDirection.RightToLeft;
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            okButton.Click += delegate
            {
                ApplyValues();
            };
            buttonRow.Controls.Add(cancelButton);
            buttonRow.Controls.Add(okButton);
            layout.Controls.Add(buttonRow, 1, layout.RowCount);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// The record given to the constructor; OK writes the edited values into it.
        /// </summary>
        public DriverSettings Settings { get; private set; }

        /// <summary>
        /// Copies every control back into Settings. Text that does not parse as a number leaves
        /// that setting as it was.
        /// </summary>
        private void ApplyValues()
        {
            Settings.Host = hostTextBox.Text.Trim();
            Settings.Port = ParseInt(portTextBox, Settings.Port);
            Settings.UseSimulator = useSimulatorCheckBox.Checked;
            Settings.PollIntervalMilliseconds = ParseInt(pollIntervalTextBox, Settings.PollIntervalMilliseconds);
            Settings.ConnectTimeoutMilliseconds = ParseInt(connectTimeoutTextBox, Settings.ConnectTimeoutMilliseconds);
            Settings.TelescopeDriverId = telescopeDriverIdTextBox.Text.Trim();
            Settings.PreferDestinationSideOfPier = preferDestinationSideOfPierCheckBox.Checked;
            Settings.AutoCheckTelescopeSideOfPierOnConnect = autoCheckTelescopeSideOfPierOnConnectCheckBox.Checked;
            Settings.SlitInterferencePredictionEnabled = slitInterferencePredictionEnabledCheckBox.Checked;

            double margin;
            if (double.TryParse(slitWarningMarginAngleTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out margin))
            {
                Settings.SlitWarningMarginAngleDegrees = margin;
            }
        }

        private TextBox AddTextBox(string name, string caption, string value)
        {
            TextBox textBox = new TextBox();
            textBox.Name = name;
            textBox.Text = value;
            textBox.Dock = DockStyle.Fill;
            AddRow(caption, textBox);
            return textBox;
        }

        private CheckBox AddCheckBox(string name, string caption, bool value)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Name = name;
            checkBox.Checked = value;
            checkBox.Dock = DockStyle.Fill;
            AddRow(caption, checkBox);
            return checkBox;
        }

        /// <summary>
        /// Appends one row of fixed height holding the caption and the control.
        /// </summary>
        private void AddRow(string caption, Control control)
        {
            Label label = new Label();
            label.Text = caption;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.Controls.Add(label, 0, layout.RowCount);
            layout.Controls.Add(control, 1, layout.RowCount);
            layout.RowCount++;
        }

        private static string FormatInt(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static int ParseInt(TextBox textBox, int currentValue)
        {
            int parsed;
            return int.TryParse(textBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : currentValue;
        }
    }
}

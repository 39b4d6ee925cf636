using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RFID;
using RFID.Reader;
using AsyncRFIDReader;
using rfid_reader_engineering;

namespace rfid_console
{
    /// <summary>
    /// Sensarray contains the reader console application using the RFID engineering SDK.
    /// </summary>
    public partial class SensArray : Form
    {
        #region User feedback display mechanisms

        /// <summary>
        /// Turns a caller member name into readable words for the status lines below.
        /// </summary>
        static string CC2Str(string caller)
        {
            // A name wrapped in single quotes is shown as is, minus the quotes. Any other name
            // gets a space before each capital, so "SetWiFiConfiguration" becomes "Set Wi Fi
            // Configuration".
            if (caller[0] == '\'' && caller[caller.Length - 1] == '\'')
                return caller.Substring(1, caller.Length - 2);
            return Regex.Replace(caller, "([A-Z])", " $1").Trim();
        }

        public void DisplayUserCommandStatus(RFIDStatus status,
         [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // Calls from "Sleep" print nothing, but the wait cursor below is still cleared.
            if (caller != "Sleep")
            {
                if (caller == "SetWiFiConfiguration")
                {
                    DisplayUserMessage(CC2Str(caller) + " " + (status == RFIDStatus.OPERATION_SUCCESSFUL ? "succeeded" : "failed"));
                    // The SSID/password hint is added only for a MAC error, not for every failure.
                    if (status == RFIDStatus.FAILED_MAC_ERROR) DisplayUserMessage("  Make sure your SSID and Password are correct, then retry.");
                }
                else
                    DisplayUserMessage(CC2Str(caller) + " " + (status == RFIDStatus.OPERATION_SUCCESSFUL ? "succeeded" : "failed"));
            }

            // Clears the wait cursor that command handlers such as btnConnectWiFi_Click set before
            // sending.
            if (Application.UseWaitCursor)
                Application.UseWaitCursor = false;
        }

        /// <summary>
        /// Display the result of a user command exception. The calling method's name 
        /// is used in the message.
        /// </summary>
        /// <param name="ex"></param>
        public void DisplayUserCommandException(Exception ex,
         [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // For WiFi the hint is printed for any exception type, not only for credential errors.
            if (caller == "SetWiFiConfiguration")
            {
                DisplayUserMessage(CC2Str(caller) + " exception: " + ex.Message);
                DisplayUserMessage("  Make sure your SSID and Password are correct, then retry.");
            }
            else
                DisplayUserMessage(CC2Str(caller) + " exception: " + ex.Message);

            if (Application.UseWaitCursor)
                Application.UseWaitCursor = false;
        }

        public void DisplayUserMessage(string message = "")
        {
            // Every control update in these display routines goes through DoInvokedUpdate. The
            // lambda appends the captured message and ignores its own argument.
            DoInvokedUpdate(x =>
            {
                messageResult.AppendText(message + Environment.NewLine);
            }, message);
        }

        /// <summary>
        /// This is used to record data revieved from the reader that is not in response to
        /// a user request. This includes asynchronous events such as inventory, tag access, etc.
        /// </summary>
        public void DisplayEngineeringMessage(string message = "")
        {
            DoInvokedUpdate(x =>
            {
                txtEngineeringMessages.AppendText(message + Environment.NewLine);
            }, message);
        }
        public void DisplayTagAccessMessage(string message = "")
        {
            DoInvokedUpdate(x =>
            {
                txtWriteTagsMessages.AppendText(message + Environment.NewLine);
            }, message);
        }

        /// <summary>
        ///  Display the result of a tag access user command. The calling method's name 
        ///  is used in the message.
        /// </summary>
        /// <param name="status"></param>
        public void DisplayTagAccessCommandStatus(RFIDStatus status,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // CallerMemberName fills caller with the calling method's name, so renaming a caller
            // changes the text shown.
            DisplayTagAccessMessage(CC2Str(caller) + " "
                + (status == RFIDStatus.OPERATION_SUCCESSFUL ? "succeeded" : "failed"));
        }

        /// <summary>
        /// Display the result of a tag access message exception. The calling method's name 
        /// is used in the message.
        /// </summary>
        /// <param name="ex"></param>
        public void DisplayTagAccessCommandException(Exception ex,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            DisplayTagAccessMessage(CC2Str(caller) + " exception: " + ex.Message);

        }
        #endregion

        #region Reader Console Tab

        /// <summary>
        /// This is the code to allow the user to save their console settings.
        /// After a successful connection the console settings should have the 
        /// values loaded from the reader.
        /// </summary>
        private void btnSaveConsoleSettings_Click(object sender, EventArgs e)
        {
            if (radFirstReads.Checked == true)
            {
                // Stored codes are 1 = first reads, 0 = recording off, and 2 for the remaining
                // radio button. Readers of TagRecordSetting must use the same codes.
                Properties.Settings.Default.TagRecordSetting = 1;
            }
            else if (radRecordingOff.Checked == true)
            {
                Properties.Settings.Default.TagRecordSetting = 0;
            }
            else
            {
                Properties.Settings.Default.TagRecordSetting = 2;
            }

            // Folder and base filename are saved exactly as typed. Nothing here checks that the
            // folder exists.
            Properties.Settings.Default.TagRecordingFolder = txtTagSaveFolder.Text;
            Properties.Settings.Default.TagRecordingBaseFilename = txtTagDataFilename.Text;

            Properties.Settings.Default.Save();
            // The log is cleared first, so only the confirmation line is left.
            messageResult.Clear();
            DisplayUserMessage("Console settings saved.");
        }
        /// <summary>
        /// This is the code to allow the user to revert back to the default console settings.
        /// After a successful connection the console settings should have the 
        /// values loaded from the reader. If updated they need to be saved.
        /// </summary>
        private void btnDefaultConsoleSettings_Click(object sender, EventArgs e)
        {
            // reset the controls for console settings.
            Properties.Settings.Default.TagRecordSetting = 0;
            // The setting and its control are reset together, so the UI matches the saved defaults
            // without another save.
            radRecordingOff.Checked = true;
            Properties.Settings.Default.TagRecordingFolder = "";
            Properties.Settings.Default.TagRecordingBaseFilename = "TagData";
            Properties.Settings.Default.Save();
            txtTagSaveFolder.Text = "";
            txtTagDataFilename.Text = "TagData";
        }

        #endregion

        #region Utility Tab

        /// <summary>
        /// This method configures the reader to join a WiFi network based on user 
        /// selection of SSID and Password.
        /// </summary>
        private void btnConnectWiFi_Click(object sender, EventArgs e)
        {
            // Every reader command in this form is sent only if SetupCommunications(false) returns
            // true.
            if (!SetupCommunications(false)) return;

            // Clear the message log to indicate new action.
            DisplayUserMessage();

            // Send command to set the Wireless accesss point and password using current form values
            string newSSID = txtSSID.Text.Trim();
            string newPassword = txtPassword.Text.Trim();
            // Leaving both fields empty is allowed and clears the reader's WiFi settings. Filling
            // in only one of them is rejected below.
            if (newSSID != "" || newPassword != "")
            {
                // The longest SSID or password accepted is 63 characters; a length of 64 or more
                // is refused.
                if (newSSID.Length >= 64)
                {
                    DisplayUserMessage("The access point name cannot be longer than 63 characters.");
                    return;
                }
                if (newPassword.Length >= 64)
                {
                    DisplayUserMessage("The password cannot be longer than 63 characters.");
                    return;
                }
                if (newSSID == "")
                {
                    DisplayUserMessage("The access point cannot be empty when a password is entered.");
                    return;
                }
                if (newPassword == "")
                {
                    DisplayUserMessage("The password cannot be empty when an SSID is entered.");
                    return;
                }
            }

            if (newSSID == "" && newPassword == "")
                DisplayUserMessage("Clearing the current WiFi Settings");
            else
                DisplayUserMessage(String.Format("Setting WiFi Settings to: {0}, {1}", txtSSID.Text, txtPassword.Text));

            DisplayUserMessage("This can take as much as a minute. Please wait...");
            // DisplayUserCommandStatus and DisplayUserCommandException are what clear this cursor.
            Application.UseWaitCursor = true;

            // Only the trimmed values reach the reader.
            ActiveReader.SetWiFiConfiguration(new InterfaceSettings( newSSID, newPassword ));
        }

        #endregion

        #region Inventory Tab

        /// <summary>
        /// This method forces the NumericUpDown control to select all the text in the control.
        /// </summary>
        private void nudSelectAllText(object sender, EventArgs e)
        {
            NumericUpDown nud = (NumericUpDown)sender;
            // Selects the first eight characters, which covers the whole text of the values these
            // controls hold.
            nud.Select(0, 8);
        }

        private void radSelectMode_CheckedChanged(object sender, EventArgs e)
        {
            // enable/disable massTag antenna controls
            currentView.SetExtraSelectModeVisibility();
        }

        /// <summary>
        /// Show Min/Max Q values only if Static Q Selected. Otherwise the controls are not needed.
        /// </summary>
        private void cbxAlgorithm_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any algorithm other than index 0 shows the Min/Max Q controls.
            lblMinQ.Visible = (cbxAlgorithm.SelectedIndex != 0); // index 0 = Dynamic Q
            cbxMinQ.Visible = (cbxAlgorithm.SelectedIndex != 0);
            lblMaxQ.Visible = (cbxAlgorithm.SelectedIndex != 0);
            cbxMaxQ.Visible = (cbxAlgorithm.SelectedIndex != 0);
        }
        #endregion

        #region GPS Tab
        private void btnGetGPSInfo_Click(object sender, EventArgs e)
        {
            // User message handled by display routine
            if (!SetupCommunications(false)) return;

            ActiveReader.GetGPSInfo();
        }

        private void DisplayGPSInfo(RFIDStatus status, GPSData gpsDataRead, string caller)
        {
            DoInvokedUpdate(gpsData =>
            {
                // Latitude and longitude are shown to five decimals, altitude, speed and heading
                // to one. The status bar mirrors latitude, longitude and altitude.
                txtLatitude.Text = gpsData.latitude.ToString("0.00000");
                txtLongitude.Text = gpsData.longitude.ToString("0.00000");
                txtAltitude.Text = gpsData.altitude.ToString("0.0");
                // Shows the time on a 12-hour clock with hundredths of a second.
                txtGPSTime.Text = gpsData.gpsTime.ToString("M/d/yyyy h:mm:ss.ff tt");
                txtSpeed.Text = gpsData.speed.ToString("0.0");
                txtHeading.Text = gpsData.heading.ToString("0.0");

                //Update latitude and longitude on status bar
                lblGPSLatitude.Text = gpsData.latitude.ToString("0.00000");
                lblGPSlongitude.Text = gpsData.longitude.ToString("0.00000");
                lblGPSElevation.Text = gpsData.altitude.ToString("0.0");
            }, gpsDataRead);
        }

        private void btnSetGPSConfig_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            GPSConfig gpsConfig = new GPSConfig();
            gpsConfig.location_enabled = chkLocation.Checked;
            gpsConfig.elevation_enabled = chkElevation.Checked;
            gpsConfig.heading_enabled = chkHeading.Checked;
            gpsConfig.speed_enabled = chkSpeed.Checked;
            gpsConfig.gps_time_enabled = chkGPSTime.Checked;
            gpsConfig.reader_time_enabled = chkRdrTime.Checked;
            // The NumericUpDown decimal is cast to ushort, so any fraction is dropped.
            gpsConfig.refresh_rate = (ushort)nudGPSRefreshRate.Value;
            gpsConfig.include_in_data_stream = chkGPSData.Checked;

            messageResult.Clear();
            DisplayUserMessage("Sending Set GPS Configuration message.");
            Application.UseWaitCursor = true;
            // The button stays disabled until DisplayGPSConfiguration re-enables it.
            btnSetGPSConfig.Enabled = false;
            ActiveReader.SetGPSConfiguration(gpsConfig);
            // Reading the configuration right after setting it refreshes the controls with what
            // the reader holds.
            ActiveReader.GetGPSConfiguration();
        }

        private void DisplayGPSConfiguration(RFIDStatus status, GPSConfig cfg, string caller)
        {
            DoInvokedUpdate(gpsConfig =>
            {
                chkLocation.Checked = gpsConfig.location_enabled;
                chkElevation.Checked = gpsConfig.elevation_enabled;
                chkHeading.Checked = gpsConfig.heading_enabled;
                chkSpeed.Checked = gpsConfig.speed_enabled;
                chkGPSTime.Checked = gpsConfig.gps_time_enabled;
                chkRdrTime.Checked = gpsConfig.reader_time_enabled;
                // NumericUpDown.Value throws if refresh_rate lies outside the control's
                // Minimum..Maximum.
                nudGPSRefreshRate.Value = gpsConfig.refresh_rate;
                chkGPSData.Checked = gpsConfig.include_in_data_stream;

                btnSetGPSConfig.Enabled = true;
                Application.UseWaitCursor = false;
            }, cfg);
        }
        #endregion

        #region IMU Tab
        private void btnGetIMUInfo_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            // This flag lets only the first IMU result after this click print the failure message.
            // DisplayIMUInfo clears it after any result.
            _gbReportError = true;
            ActiveReader.GetIMUInfo();
        }

        private string FormatNullableDecimal(decimal? value, string format)
        {
            // A missing value shows "NA", unlike the "--" used when the whole read failed.
            return (value.HasValue ? value.Value.ToString(format) : "NA");
        }

        private void DisplayIMUInfo(RFIDStatus status, IMUData imuDataRead, string caller)
        {
            DoInvokedUpdate(imuData =>
            {
                // On a read failure every field shows "--" and the failure label is shown.
                // Otherwise each field shows its value or "NA".
                if (imuData.readFailure == false)
                {
                    txtAccelerometerX.Text = FormatNullableDecimal(imuData.accelerometerX, "0.00000");
                    txtAccelerometerY.Text = FormatNullableDecimal(imuData.accelerometerY, "0.00000");
                    txtAccelerometerZ.Text = FormatNullableDecimal(imuData.accelerometerZ, "0.00000");
                    txtGyroscopeX.Text = FormatNullableDecimal(imuData.gyroscopeX, "0.00000");
                    txtGyroscopeY.Text = FormatNullableDecimal(imuData.gyroscopeY, "0.00000");
                    txtGyroscopeZ.Text = FormatNullableDecimal(imuData.gyroscopeZ, "0.00000");
                    txtMagnetometerX.Text = FormatNullableDecimal(imuData.magnetometerX, "0.00000");
                    txtMagnetometerY.Text = FormatNullableDecimal(imuData.magnetometerY, "0.00000");
                    txtMagnetometerZ.Text = FormatNullableDecimal(imuData.magnetometerZ, "0.00000");
                    if (imuData.temperature.HasValue)
                        txtThermometer.Text = imuData.temperature.Value.ToString("0.0");
                    else
                        txtThermometer.Text = "NA";

                    lblIMUFailure.Visible = false;
                }
                else
                {
                    txtAccelerometerX.Text = "--";
                    txtAccelerometerY.Text = "--";
                    txtAccelerometerZ.Text = "--";
                    txtGyroscopeX.Text = "--";
                    txtGyroscopeY.Text = "--";
                    txtGyroscopeZ.Text = "--";
                    txtMagnetometerX.Text = "--";
                    txtMagnetometerY.Text = "--";
                    txtMagnetometerZ.Text = "--";
                    txtThermometer.Text = "--";

                    lblIMUFailure.Visible = true;
                    if (_gbReportError)
                    {                        
                        DisplayUserMessage("IMU sensor failure. Chip is probably not populated.");
                    }
                }
                _gbReportError = false;
            }, imuDataRead);
        }
        private void btnSetIMUConfig_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            IMUConfig imuConfig = new IMUConfig();
            imuConfig.accelerometerEnabled = chkAccelerometer.Checked;
            imuConfig.gyroscopeEnabled = chkGyroscope.Checked;
            imuConfig.magnetometerEnabled = chkMagnetometer.Checked;
            imuConfig.thermometerEnabled = chkThermometer.Checked;
            imuConfig.reader_time_enabled = chkIMUReaderTime.Checked;
            imuConfig.refreshRate = (ushort)nudImuRefreshRate.Value;
            imuConfig.includeInDataStream = chkImuDataStream.Checked;

            messageResult.Clear();
            DisplayUserMessage("Sending Set IMU Configuration message.");
            Application.UseWaitCursor = true;
            btnSetIMUConfig.Enabled = false;
            ActiveReader.SetIMUConfiguration(imuConfig);
            ActiveReader.GetIMUConfiguration();
        }

        private void DisplayIMUConfiguration(RFIDStatus status, IMUConfig imuConfigRead, string caller)
        {
            DoInvokedUpdate(imuConfig =>
            {
                try
                {
                    // The refresh rate is set first. If it throws, the remaining fields are
                    // skipped and the catch disables both IMU groups.
                    nudImuRefreshRate.Value = imuConfig.refreshRate;
                    chkAccelerometer.Checked = imuConfig.accelerometerEnabled;
                    chkGyroscope.Checked = imuConfig.gyroscopeEnabled;
                    chkMagnetometer.Checked = imuConfig.magnetometerEnabled;
                    chkThermometer.Checked = imuConfig.thermometerEnabled;
                    chkIMUReaderTime.Checked = imuConfig.reader_time_enabled;
                    chkImuDataStream.Checked = imuConfig.includeInDataStream;

                    // Both IMU groups are re-enabled once a configuration loads without error.
                    gbxImuConfig.Enabled = true;
                    gbxImuInfo.Enabled = true;
                }
                catch (Exception)
                {
                    gbxImuConfig.Enabled = false;
                    gbxImuInfo.Enabled = false;
                    DisplayUserMessage("IMU Chip not available");
                }

                // Runs on both paths, so the button and cursor never stay locked after a reply.
                btnSetIMUConfig.Enabled = true;
                Application.UseWaitCursor = false;
            }, imuConfigRead);
        }

        #endregion

        #region Advanced Tag Access Tab
        private void DisplayInventoryFilter(RFIDStatus status, TagFilter tagFilter, string caller)
        {
            // This uses Invoke directly, which blocks the calling thread until the UI update
            // finishes.
            this.Invoke(new MethodInvoker(() =>
            {
                if (tagFilter != null)
                {
                    cbxFilterMaskBank.SelectedItem = tagFilter.memoryBankId;
                    // Casting memoryBankId to an index assumes the combo items are in the same
                    // order as the enum values.
                    cbxFilterMaskBank.SelectedIndex = (int)tagFilter.memoryBankId;
                    txtFilterMaskLength.Text = tagFilter.lengthOfFilterInBits.ToString();
                    txtFilterStartAddress.Text = tagFilter.offsetFromStartOfMemoryBankInBits.ToString();

                    // parse data back to matching text fields
                    string mask;
                    int byteIndex = 0;
                    int byteMax = tagFilter.dataBits.Length;

                    // Eight mask boxes each take two bytes as four hex digits, so up to 16 bytes
                    // are shown and any more are ignored. For dataBits {0x30, 0x08, 0x33} box 1
                    // gets "3008", box 2 gets "33", and boxes 3 to 8 are left empty.
                    for (int i = 1; i < 9; ++i)
                    {
                        mask = "";
                        if (byteIndex < byteMax) mask += tagFilter.dataBits[byteIndex++].ToString("X2");
                        if (byteIndex < byteMax) mask += tagFilter.dataBits[byteIndex++].ToString("X2");

                        if (i == 1)
                            txtFilterMask1.Text = mask;
                        else if (i == 2)
                            txtFilterMask2.Text = mask;
                        else if (i == 3)
                            txtFilterMask3.Text = mask;
                        else if (i == 4)
                            txtFilterMask4.Text = mask;
                        else if (i == 5)
                            txtFilterMask5.Text = mask;
                        else if (i == 6)
                            txtFilterMask6.Text = mask;
                        else if (i == 7)
                            txtFilterMask7.Text = mask;
                        else if (i == 8)
                            txtFilterMask8.Text = mask;
                    }
                }
                else
                {
                    // With no filter the fields reset to bank 0, zero length and offset, and empty
                    // masks.
                    cbxFilterMaskBank.SelectedItem = 0;
                    cbxFilterMaskBank.SelectedIndex = 0;
                    txtFilterMaskLength.Text = "0";
                    txtFilterStartAddress.Text = "0";
                    txtFilterMask1.Text = "";
                    txtFilterMask2.Text = "";
                    txtFilterMask3.Text = "";
                    txtFilterMask4.Text = "";
                    txtFilterMask5.Text = "";
                    txtFilterMask6.Text = "";
                    txtFilterMask7.Text = "";
                    txtFilterMask8.Text = "";
                }
            }));
        }

        #endregion

        #region EPC Encode Tab
        private void btnEncodeEPC_Click(object sender, EventArgs e)
        {
            FEC_BCH fec = new FEC_BCH(96, 4, 68);
            // Twelve data bytes are read from six boxes txtFEC_01..txtFEC_06, four hex digits
            // each, high byte first.
            byte[] data = new byte[12];    // Convert 12 hex octects to bytes
            byte[] parity;              // fec output
            int i = 0;

            for (int j = 0; j < 6; j++)
            {
                ushort word;

                // Find searches nested controls. Indexing [0] throws if a box with that name does
                // not exist.
                TextBox tb = (TextBox)(Controls.Find("txtFEC_0" + (j + 1), true)[0]);

                // convert 4 hex to ushort; a blank or non-hex box is reported and nothing is encoded
                if (!ushort.TryParse(tb.Text, System.Globalization.NumberStyles.HexNumber, null, out word))
                {
                    DisplayTagAccessMessage("Invalid character(s) or blank field in EPC Data");
                    DisplayTagAccessMessage("    Data can only contain [0-9A-F] with");
                    DisplayTagAccessMessage("    no spaces or special characters.");
                    return;
                }

                // For example "1A2B" stores 0x1A and then 0x2B.
                data[i++] = (byte)((word >> 8) & 0xFF);    // Put hi byte into array
                data[i++] = (byte)(word & 0xFF);   // Put lo byte into array
            }

            // At least 12 parity bytes are read back below, into txtFEC_11..txtFEC_16.
            fec.encode(data, out parity);   // calculate parity

            for (int j = 0; j < 6; j++)
            {
                TextBox tb = (TextBox)(Controls.Find("txtFEC_1" + (j + 1), true)[0]);

                // convert byte to 4 hex
                tb.Text = (string.Format("{0:X2}{1:X2}", parity[j * 2], parity[j * 2 + 1]));
            }

        }
        #endregion

        #region Hardware Settings
        private void cbxSeqx_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateAntennaDisplay();
        }

        /// <summary>
        /// This method updates the ui to show which antennas are and are not being used.
        /// </summary>
        private void UpdateAntennaDisplay()
        {
            // calculate the indexs and substrings of selected antennae
            byte[] values = GetAntennaSequenceFromUI();

            // copy the UI selected antennas into the global variable
            for (byte i = 0; i < values.Length; i++)
                antennaSequenceG[i] = values[i];
            // Unused slots are padded with 127 so earlier, longer selections leave nothing behind.
            for (int i = values.Length; i < antennaSequenceG.Length; i++)
                antennaSequenceG[i] = 127; // The invalid antenna values

            // Update the UI display to show what is possible and what is being used
            badAntennaSelection = currentView.UpdateConnectedAntennas(connectedAntennasG, antennaSequenceG);
        }
        private void lblStatusAntx_Paint(object sender, PaintEventArgs e)
        {
            Label lbl = (Label)sender;

            // Debug info
            Console.WriteLine(lbl.Name);

            // Only white (available) labels get a 2-pixel green border. Every other colour gets no
            // border.
            if (lbl.BackColor == Color.White)
                ControlPaint.DrawBorder(e.Graphics, lbl.DisplayRectangle,
                 Color.Green, 2, ButtonBorderStyle.Solid, // left
                 Color.Green, 2, ButtonBorderStyle.Solid, // top
                 Color.Green, 2, ButtonBorderStyle.Solid, // right
                 Color.Green, 2, ButtonBorderStyle.Solid);// bottom
            else
                ControlPaint.DrawBorder(e.Graphics, lbl.DisplayRectangle, Color.Red, ButtonBorderStyle.None);
        }
        private void lblStatusAntX_MouseEnter(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;

            // The tooltip is derived from BackColor, so whatever sets the label colours must keep
            // using green, white and red with these meanings.
            if (lbl.BackColor == Color.Green) toolTips.SetToolTip(lbl, "In Use - Antenna connected and assigned in Sequencing.");
            else if (lbl.BackColor == Color.White) toolTips.SetToolTip(lbl, "Available - Antenna connected but not used in Sequencing.");
            else if (lbl.BackColor == Color.Red) toolTips.SetToolTip(lbl, "STOP! - No antenna detected but used in Sequencing.");
            else toolTips.SetToolTip(lbl, "No Antenna - No antenna detected.");
        }
        #endregion

        #region EPIC
        #region EPIC/Reader Sub-Tab
        /// <summary>
        /// This method handles the check change of the auto clear tag list check box
        /// and saves the setting.
        /// </summary>
        private void chkAutoClearTagList_CheckedChanged(object sender, EventArgs e)
        {
            // Each of these checkboxes saves its setting as soon as it changes.
            rfid_console.Properties.Settings.Default.AutoClearTagList = chkAutoClearTagList.Checked;
            rfid_console.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// This method sets up the event handler when the user clicks the detailed view button check box.
        /// </summary>
        private void chkDetailedView_CheckedChanged(object sender, EventArgs e)
        {
            rfid_console.Properties.Settings.Default.DetailedViewActive = chkDetailedView.Checked;
            rfid_console.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// This method sets up the event handler when the PC Word is chosen for display.
        /// </summary>
        private void chkDispPC_CheckedChanged(object sender, EventArgs e)
        {
            rfid_console.Properties.Settings.Default.DisplayPcWord = chkDispPC.Checked;
            rfid_console.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// This method sets up the event handler when the XPC1 values is chosen for display.
        /// </summary>
        private void chkDispXpc1_CheckedChanged(object sender, EventArgs e)
        {
            // The XPC column object is captured the first time this handler runs, so it can be
            // inserted again after removal. That first call must happen while the column is still
            // at index 3.
            if (xpcColumn == null)
                xpcColumn = lstTagDisplay.Columns[3]; // this is default index
            Console.Write("xpcColumn info: "); Console.WriteLine(xpcColumn);
            if (chkDispXpc1.Checked)
            {
                // Skips the insert when the column is already at index 3.
                if (lstTagDisplay.Columns[3] != xpcColumn)
                {
                    lstTagDisplay.Columns.Insert(3, xpcColumn);
                }
                lstTagDisplay.Columns[3].Width = 60;

                // All items need to be updated with the new values as they are not stored.
                foreach (ListViewItem rowData in lstTagDisplay.Items)
                {
                    // A blank sub-item is inserted in every row to keep sub-item indexes aligned
                    // with the columns. XPC values are not kept, so existing rows show blank.
                    rowData.SubItems.Insert(3, new ListViewItem.ListViewSubItem());
                    rowData.SubItems[3].Text = "";
                }
            }
            else
            {
                lstTagDisplay.Columns.Remove(xpcColumn);
                // All items need to be updated with the new values as they are not stored.
                foreach (ListViewItem rowData in lstTagDisplay.Items)
                {
                    // Removes the same sub-item position as the column, keeping the rows aligned.
                    rowData.SubItems.RemoveAt(3);
                }
            }
            rfid_console.Properties.Settings.Default.DisplayXPC = chkDispXpc1.Checked;
            rfid_console.Properties.Settings.Default.Save();
        }
        #endregion
        #region EPIC / Customer Key Sub-Tab

        /// <summary>
        /// This method takes the customer key file and uploads it to the 
        /// reader.
        /// </summary>
        private void btnUploadCustomerKeyToReader_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            string keyFilename = txtCustomerKey.Text;

            // The file must be non-blank, exist, and be no larger than 512 bytes.
            if (!CustomerKeyFileIsValid(keyFilename))
                return;

            string customerKeyData = "";
            using (StreamReader fileReader = new StreamReader(keyFilename, Encoding.UTF8))
            {
                // The whole file is sent as one UTF-8 string.
                customerKeyData = fileReader.ReadToEnd();
            }

            ActiveReader.SetCustomerKey(customerKeyData);

            // Asks for the EPIC status after the upload so the display shows the reader's result.
            ActiveReader.GetEpicStatus();
        }

        /// <summary>
        /// This method asks the user for a password before the EPIC tab can be used.
        /// The entered password is checked against the stored SHA-256 hash.
        /// </summary>
        private void tabctlConfigurationPages_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabctlConfigurationPages.SelectedTab.Text == "EPIC")
            {
                // This is the hash of the correct password.
                byte[] correctPasswordHash = {0x00, 0x00, 0x00, 0x00, 
                 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                 0x00, 0x00, 0x00, 0x00};
                bool correctPassword = false;

                // if entered already stop the check. 
                string readerPassword = Properties.Settings.Default.EPICPassword;
                if (readerPassword != "" && readerPassword == BitConverter.ToString(correctPasswordHash))
                    correctPassword = true;
                else
                {
                    DialogRequestPassword requestForPassword = new DialogRequestPassword();
                    requestForPassword.Text = "Access EPIC";
                    if (requestForPassword.ShowDialog() == DialogResult.OK)
                    {
                        // get the password from the dialog
                        string enteredPassword = requestForPassword.txtPassword.Text;

                        // convert it to a hash
                        byte[] hashOfEnteredPassword = System.Text.Encoding.UTF8.GetBytes(enteredPassword);
                        hashOfEnteredPassword = new System.Security.Cryptography.SHA256Managed().ComputeHash(hashOfEnteredPassword);

                        // check it against the correct password
                        correctPassword = hashOfEnteredPassword.SequenceEqual(correctPasswordHash);
                    }
                }
                if (correctPassword)
                {
                    // Save the password value.
                    Properties.Settings.Default.EPICPassword = BitConverter.ToString(correctPasswordHash);
                    Properties.Settings.Default.Save();
                    return;
                }
                else
                    tabctlConfigurationPages.SelectedIndex = 0; // When cancelled or a wrong password, 
                                                                // send them back in the right direction
            }
        }
        #endregion
        #region EPIC / Decode Options Sub_Tab
        /// <summary>
        /// This method is to set the decode option on the reader end to use EPIC and CC
        /// decodes.
        /// </summary>
        private void cbEPICEnabled_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.EPICPowered = cbEPICEnabled.Checked;
            Properties.Settings.Default.Save();

            if (!cbEPICEnabled.Checked)
                tabctlEpicMultiSelect.TabPages.Remove(tbEPIC);
            else if (!tabctlEpicMultiSelect.TabPages.Contains(tbEPIC))
                tabctlEpicMultiSelect.TabPages.Insert(0, tbEPIC);
        }

        /// <summary>
        /// This method handles the event handler when the Decode on the Console
        /// checkbox is modified and saves the setting.
        /// </summary>
        private void chkDecodeOnConsole_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.DecodeOnConsole = chkDecodeOnConsole.Checked;
            Properties.Settings.Default.Save();
        }

        #endregion
        #region EPIC / Console Options
        /// <summary>
        /// This method allow the user to set the customer key to be used in the decoding of EPIC/CC tags within 
        /// the console software.
        /// </summary>
        private void btnLoadConsoleCustomerKey_Click(object sender, EventArgs e)
        {
            try
            {
                // calls the codec methods in the dll
                _gValidCustomerKey = CheckCustomerKey();
                if (_gValidCustomerKey)
                {
                    DisplayUserMessage("Customer key for EPIC decoding was successfully loaded");
                    txtNotifications.Text = "Customer key for EPIC decoding was successfully loaded";
                }
                else
                {
                    DisplayUserMessage("Customer key file was not valid.");
                    txtNotifications.Text = "Customer key file was not valid.";
                }
                DisplayConsoleCustomerKeyInfo(_gValidCustomerKey);
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// This method takes the user's given customer key file and stores properties  
        /// for use in this file.
        /// </summary>
        private void btnBrowseForConsoleCustomerKey_Click(object sender, EventArgs e)
        {
            string oldKeyFilename = txtConsoleCustomerKeyFile.Text;
            HandleBrowseForCustomerKeyFile(txtConsoleCustomerKeyFile, "CustomerKey");
            // The "New key" note appears only when the chosen file differs from the previous one.
            if (oldKeyFilename != txtConsoleCustomerKeyFile.Text)
                lblConsoleCustKeyInfo.Text = "New key. Click \"Load Customer Key\" to activate";
        }

        private void btnBrowseForReaderCustomerKeyFile_Click(object sender, EventArgs e)
        {
            HandleBrowseForCustomerKeyFile(txtCustomerKey, "ReaderCustomerKey");
        }

        /// <summary>
        /// This method provides a standard method for browsing for the customer key file.
        /// A valid, changed filename is written to the textbox and saved in the given setting.
        /// </summary>
        /// <param name="txtKeyFilename"></param>
        /// <param name="keyProperty"></param>
        private void HandleBrowseForCustomerKeyFile(TextBox txtKeyFilename, String keyProperty)
        {
            // Step 1: Get validated filename, if different update Properties
            // Step 1a: Get current keyfilename
            string customerKey = txtKeyFilename.Text;
            // Step 1b: Set up the dialog box
            openFileDialog.Title = "Select customer key to be used in decoding process.";
            // The dialog starts at the current key file and lists only .dat files.
            openFileDialog.FileName = customerKey;
            openFileDialog.Filter = ".dat Files | *.dat";
            // Step 1c: Browse and get filename
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                customerKey = openFileDialog.FileName;
                // Step 1d: Validate
                if (!CustomerKeyFileIsValid(customerKey))
                    return;
                // Step 1e: If different, update control and settings
                if (customerKey != txtKeyFilename.Text)
                {
                    txtKeyFilename.Text = customerKey;
                    // The setting is looked up by name. keyProperty must name an existing setting,
                    // such as "CustomerKey" or "ReaderCustomerKey", or the indexer throws.
                    Properties.Settings.Default[keyProperty] = customerKey;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// This method checks that the customer key file name is not blank, the file exists
        /// and is not too large.
        /// </summary>
        /// <returns></returns>
        private bool CustomerKeyFileIsValid(string filename)
        {
            // Step 1: check to make sure there is not a blank filename
            if (filename == "")
            {
                DisplayUserMessage("A non-blank customer key file name must be provided.");
                return false;
            }

            // Step 2: get the fileinfo so we can ascertain if this is indeed a file.
            FileInfo fileInfo = new FileInfo(filename);
            if (!fileInfo.Exists)
            {
                DisplayUserMessage("The customer key file specified does not exist.");
                return false;
            }

            // Step 3: Make sure it is less than 512 bytes in length.
            if (fileInfo.Length > 512)
            {
                DisplayUserMessage("Invalid customer key file: too large.");
                return false;
            }
            return true;
        }

        private bool CheckCustomerKey()
        {
            // Calls method from the C# compatible codec dll. The translation of
            // data types occurs when this call is made. 
            IntPtr filename = Marshal.StringToHGlobalAnsi(txtConsoleCustomerKeyFile.Text);
            bool result = false;

            codec0.CallCodecInit(filename);
            result = codec0.CallCodecIsValid();

            // codec1 is initialised only if codec0 accepted the key, so the result is true only
            // when both accept it.
            if (result)
            {
                codec1.CallCodecInit(filename);
                result = codec1.CallCodecIsValid();
            }

            Marshal.FreeHGlobal(filename);
            return result;
        }

        private void DisplayConsoleCustomerKeyInfo(bool keyValid)
        {
            if (!keyValid)
            {
                lblConsoleCustKeyInfo.Text = "Console Customer Key Not Loaded";
                return;
            }
            var json = File.ReadAllText(txtConsoleCustomerKeyFile.Text);
            string customerId = "Unknown";
            string codecId = "Unknown";
            // After the case-insensitive match the code skips "Customer " and takes 8 characters
            // starting at "SU". For example "Customer SU000042" gives "SU000042". The codec id
            // takes 6 characters starting at "SC". If a marker is absent, its field stays
            // "Unknown".
            int idx = json.IndexOf("Customer SU", StringComparison.InvariantCultureIgnoreCase);
            if (idx >= 0)
            {
                idx += "Customer ".Length;
                customerId = json.Substring(idx, 8);
            }
            idx = json.IndexOf("Codec SC", StringComparison.InvariantCultureIgnoreCase);
            if (idx >= 0)
            {
                idx += "Codec ".Length;
                codecId = json.Substring(idx, 6);
            }
            lblConsoleCustKeyInfo.Text = "Customer Id: " + customerId + ", Codec Id: " + codecId;
        }
        #endregion
        #endregion

        private void btnSetReaderType_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            // With no reader type selected, nothing is sent.
            if (cbxReaderType.SelectedIndex < 0) return;
            Console.WriteLine("Setting reader type to: " + cbxReaderType.SelectedItem.ToString());

            ActiveReader.SetReaderType(cbxReaderType.SelectedItem.ToString());
        }

        /// <summary>
        /// This method takes the clipboard text, checks its length and splits it
        /// into eight groups of four characters.
        /// </summary>
        private void ParseData(ref string[] saParsedData)
        {
            // Dashes and spaces are removed before the length check.
            string data = Clipboard.GetText();
            data = data.Replace("-", "").Trim();
            data = data.Replace(" ", "");

            // A 36-character value has its first four characters dropped, leaving 32 characters,
            // which split into eight groups of four. On any other length a warning is shown and
            // the array is left as it was.
            if (data.Length == 36)
                data = data.Remove(0, 4);
            else if (data.Length != 32)
            {
                MessageBox.Show("Data is the incorrect length",
                    "Incorrect Length", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            for (int i = 0; i < 8; i++)
                saParsedData[i] = data.Substring(i * 4, 4);
        }

        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string[] arrData = new string[8];
            ParseData(ref arrData);
            if (arrData[0] == null)
                return;

            txtEPC1.Text = arrData[0];
            txtEPC2.Text = arrData[1];
            txtEPC3.Text = arrData[2];
            txtEPC4.Text = arrData[3];
            txtEPC5.Text = arrData[4];
            txtEPC6.Text = arrData[5];
            txtEPC7.Text = arrData[6];
            txtEPC8.Text = arrData[7];
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The boxes are joined with no separators, in the same form ParseData accepts back.
            Clipboard.SetText(
            "" + txtEPC1.Text + txtEPC2.Text + txtEPC3.Text + txtEPC4.Text +
                 txtEPC5.Text + txtEPC6.Text + txtEPC7.Text + txtEPC8.Text);
        }

        private void toolStripMenuItem1_Click(object sender, EventArgs e)
        {
            string[] arrData = new string[8];
            ParseData(ref arrData);
            if (arrData[0] == null)
                return;

            txtUM1.Text = arrData[0];
            txtUM2.Text = arrData[1];
            txtUM3.Text = arrData[2];
            txtUM4.Text = arrData[3];
            txtUM5.Text = arrData[4];
            txtUM6.Text = arrData[5];
            txtUM7.Text = arrData[6];
            txtUM8.Text = arrData[7];
        }

        private void copyToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(
                "" + txtUM1.Text + txtUM2.Text + txtUM3.Text + txtUM4.Text +
                     txtUM5.Text + txtUM6.Text + txtUM7.Text + txtUM8.Text);
        }

        /// <summary>
        /// This method saves the inventory KeepAlive Interval setting 
        /// based on the user's new entries.
        /// </summary>
        private void nudKeepaliveInterval_ValueChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.InventoryKeepaliveInterval = (int)nudKeepaliveInterval.Value;
            Properties.Settings.Default.Save();
        }

        private void chkKeepIPV4Setup_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.KeepIPv4Setup = chkKeepIPV4Setup.Checked;
            Properties.Settings.Default.Save();

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {

                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

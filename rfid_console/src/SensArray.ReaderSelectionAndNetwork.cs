using System;
using System.Collections.Generic;
using System.Data;
using System.Media;
using System.IO.Ports;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using System.Net;

using RFID.Reader;
using AsyncRFIDReader;

namespace rfid_console
{
    /// <summary>
    /// The SensArray Communications Console.
    /// </summary>
    public partial class SensArray : Form
    {
        /// <summary>
        /// Clears the all the GPI and GPO check marks.
        /// </summary>
        [Helper]
        public void ClearGPIOCheckMarks()
        {
            // Indeterminate marks each state as neither on nor off until the next reader reports
            // it.
            chkGPO1.CheckState = CheckState.Indeterminate;
            chkGPO2.CheckState = CheckState.Indeterminate;
            chkGPO3.CheckState = CheckState.Indeterminate;
            chkGPO4.CheckState = CheckState.Indeterminate;
            chk24VState.CheckState = CheckState.Indeterminate;
            chkActivateOnStartup.CheckState = CheckState.Indeterminate;
        }

        /// <summary>
        /// Clears the PSE/POE I and V reading from the previous module.
        /// </summary>
        [Helper]
        public void ClearIVReadings()
        {
            txtPSE_I1.Text = "";
            txtPSE_I2.Text = "";
            txtPSE_I3.Text = "";
            txtPSE_I4.Text = "";
            txtPSE_V1.Text = "";
            txtPSE_V2.Text = "";
            txtPSE_V3.Text = "";
            txtPSE_V4.Text = "";
        }

        /// <summary>
        /// Shows the sensor array List context menu when there's a right click on it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [UI_Only]
        private void lstSensors_MouseDown(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo info = lstSensors.HitTest(e.Location);

            // This opens the menu only for a right click on empty space. Right clicks on a row are
            // handled in the MouseClick handler, which enables the reader items instead.
            if (e.Button == MouseButtons.Right && info.Location == ListViewHitTestLocations.None)
            {
                // Right click on blank. Show popup menu.
                mniAddReader.Enabled = true;
                mniEditReaderIPAddress.Enabled = false;
                mniCloseReaderConnection.Enabled = false;
                mniShowHeartbeatProperties.Enabled = false;
                mniRemoveReader.Enabled = false;
                mnuReaderPopup.Show(lstSensors, e.Location.X, e.Location.Y);
            }
        }

        /// <summary>
        /// Handles clicking of the sensor array list box.
        /// When the user clicks on a sensor it will make that sensor the 
        /// active sensor in the sensor editor and fetch its information.
        /// </summary>
        /// <param name="sender">The source of this event.</param>
        /// <param name="e">The MouseClick event information.</param>
        [UI_Only]
        private void listSensors_MouseClick(object sender, MouseEventArgs e)
        {
            if (lstSensors.SelectedItems.Count > 0)
            {
                // Equality means Ctrl alone; Ctrl together with Shift or Alt falls through to the
                // normal read.
                if (Control.ModifierKeys == Keys.Control)
                {
                    // User wants to see the heartbeat data
                    ShowHeartbeatProperties();
                }
                else // No key get the sensor configuration
                {
                    string readerName;
                    bool connected;

                    for (int index = 0; index < lstSensors.Items.Count; index++)
                    {
                        // The row under the pointer is found by its bounds, and the first hit ends
                        // the loop through the break below.
                        if (lstSensors.GetItemRect(index).Contains(e.Location))
                        {
                            // Get the sensor info and show it
                            SensArrayProperties props = (SensArrayProperties)(lstSensors.Items[index].Tag);

                            string macAddress = props.FindItem("MACAddress");
                            readerName = props.FindItem("ReaderName");
                            connected = props.FindItem("Connected").ToUpper() == "Y";

                            bool connectedToPc = false;

                            // A right click opens the item menu before any connection check, so
                            // the menu is offered even for a reader held elsewhere.
                            if (e.Button == MouseButtons.Right)
                            {
                                mniAddReader.Enabled = false;
                                mniEditReaderIPAddress.Enabled = true;
                                mniCloseReaderConnection.Enabled = true;
                                mniShowHeartbeatProperties.Enabled = true;
                                mniRemoveReader.Enabled = true;
                                mnuReaderPopup.Show(lstSensors, e.Location.X, e.Location.Y);
                                return;
                            }

                            int i;
                            // Check if already connected...
                            if (connected)
                            {
                                // This loop has an empty body and only advances i. It stops at the
                                // first reader in this program's collection that has the same MAC
                                // and is connected, so i reaching Length means no match.
                                for (i = 0;
                                  i < readerCollection.Length && (macAddress != readerCollection[i].MACAddress ||
                                    !readerCollection[i].reader.isConnected());
                                  i++) ;

                                if (i < readerCollection.Length) connectedToPc = true;
                            }

                            // The list reports a connection, yet none of this program's readers
                            // holds it. The reader is treated as taken by another program and is
                            // not read.
                            if (connected && !connectedToPc)
                            {
                                // Yes. Choose another sensor
                                SystemSounds.Beep.Play();
                                messageResult.Clear();
                                messageResult.AppendText(string.Format("Cannot connect to reader \"{0}\".", readerName)
                                    + Environment.NewLine);
                                messageResult.AppendText("  Reader is already connected to another program.");
                                lblInitialMessage.Visible = true;
                                tabctlConfigurationPages.Visible = false;
                                return;
                            }
                            else
                            {
                                lstSensors.Items[index].Selected = true;
                                lstSensors.Select();

                                // Change the name on the configuration screen
                                txtReaderName.Text = readerName;

                                gbxEpicConfiguration.Text = "EPIC Configuration for \"" + readerName + "\"";
                                // Show it on the status bar
                                lblSensorReaderName.Text = readerName;
                                // Make wants appropriate for this sensor
                                currentView.SetModuleDependentFieldVisibility(props.GetModuleType(), props.FindItem("ReaderVersion"));
                                currentView.SetModelDependentFieldVisibility(props);
                                // This repaints the visibility changes now, before the reader is
                                // queried.
                                this.Update();

                                if (e.Button == MouseButtons.Left)
                                {
                                    // Read the current sensor setup
                                    ReadSensorSetup();

                                    // Only APP and AUT change the AutoSens controls; any other
                                    // mode leaves them as they were.
                                    String opMode = props.FindItem("OpMode");
                                    if (opMode == "APP")
                                    {
                                        currentView.SetAutoSensRunningActiveControls(false);
                                    }

                                    if (opMode == "AUT")
                                    {
                                        currentView.SetAutoSensRunningActiveControls(true);
                                    }

                                    if (opMode == "UPD")
                                    {
                                        // Ask user if they want to update the firmware
                                        if (MessageBox.Show(this,
                                            "Reader is in application update mode. The main application firmware needs to be updated before being able to use reader. Would you like to start the application firmware update process?",
                                            "Application Update Needed", MessageBoxButtons.OKCancel,
                                            MessageBoxIcon.Exclamation) == DialogResult.OK)
                                        {
                                            tabctlConfigurationPages.SelectedTab = tpgUpdatesNew;
                                            tabctlConfigurationPages.Update();
                                            // The update handler is called directly with null
                                            // arguments, so it must not rely on sender or e.
                                            btnUpdateAll_Click(null, null);
                                        }
                                    }
                                }

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If the user clicks a list item's check box, read the settings.
        /// This event get triggers any time a checkbox changes, so need
        /// to be sure that opteration is only performed when the item is checked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [UI_Only]
        private void lstSensors_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            ListViewItem listItem = e.Item;
            // ItemChecked also fires on unchecking. This handler reads only when an item becomes
            // checked and is not already the selected row.
            if (listItem.Checked && !listItem.Selected)
            {
                // Get the sensor info and show it
                SensArrayProperties props = (SensArrayProperties)listItem.Tag;
                String readerName = props.FindItem("ReaderName");

                // The row is selected first because ReadSensorSetup reads the op mode from
                // SelectedItems[0].
                listItem.Selected = true;
                lstSensors.Select();

                // Change the name on the configuration screen
                txtReaderName.Text = readerName;

                gbxEpicConfiguration.Text = "EPIC Configuration for \"" + readerName + "\"";
                // Show it on the status bar
                lblSensorReaderName.Text = readerName;

                // Make wants appropriate for this sensor
                currentView.SetModuleDependentFieldVisibility(props.GetModuleType(), props.FindItem("ReaderVersion"));
                currentView.SetModelDependentFieldVisibility(props);

                // Pull the sensor info when the check box is checked
                ReadSensorSetup();

                if (props.FindItem("OpMode") == "UPD")
                {
                    // Ask user if they want to update the firmware
                    if (MessageBox.Show(this,
                        "Reader is in application update mode. The main application firmware needs to be updated before being able to use reader. Would you like to start the application firmware update process?",
                        "Application Update Needed", MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Exclamation) == DialogResult.OK)
                    {
                        tabctlConfigurationPages.SelectedTab = tpgUpdatesNew;
                        tabctlConfigurationPages.Update();
                        btnUpdateAll_Click(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Get the Reader's configuration.
        /// </summary>
        [Reworked]
        private void ReadSensorSetup()
        {
            // Fields are cleared first so values from the previously shown reader never remain
            // when this reader does not answer.
            ClearAllFormFields(null, null);

            if (!SetupCommunications(false))
                return;

            // A selected row is required here, and both callers select one before calling.
            string opMode = ((SensArrayProperties)lstSensors.SelectedItems[0].Tag).FindItem("OpMode");
            // In update and bootloader modes no settings are queried, and the messages below are
            // the only output.
            if (opMode == "UPD")
            {
                // Need to clear the fields that need it. It was done by ClaerAll...
                txtBLPortNumber.Text = DEFAULT_FIRMWARE_UPDATER_PORT.ToString();
                messageResult.AppendText("*************************************************************" + Environment.NewLine);
                messageResult.AppendText("You must reload the application firmware for this" + Environment.NewLine);
                messageResult.AppendText("reader before you will can change its settings." + Environment.NewLine);
                messageResult.AppendText("*************************************************************");
                return;
            }

            if (opMode == "BLU")
            {
                // Need to clear the fields that need it. It was done by ClaerAll...
                txtBLPortNumber.Text = DEFAULT_FIRMWARE_UPDATER_PORT.ToString();
                messageResult.AppendText("This reader is in bootloader update mode. Reboot or restart bootloader updater.");
                return;
            }

            // Autostart mode also skips the connection check, so CheckReaderConnectivityHandler
            // never runs for it.
            if (opMode == "AUT")
            {
                // Display message that the sensor is running the auto program. Only netsettings and version can be changed
                // when its running.
                ReadAutostartSensorSetup();
                return;
            }

            messageResult.AppendText(string.Format("Reading Sensor Setup for {0}", gIPAddress) + Environment.NewLine);

            // Starts the asynchronous communications. The reader settings are requested
            // once the connection has been verified.
            ActiveReader.CheckSensorConnection();
        }

        /// <summary>
        /// Get all reader settings after reader connection has been verified.
        /// This function is called from the CheckReaderConnectivity event callback.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="connected"></param>
        /// <param name="caller"></param>
        [Helper]
        private void CheckReaderConnectivityHandler(RFIDStatus status, bool connected, string caller)
        {
            // This runs from the reader's callback rather than the UI thread, so every control
            // access below is wrapped in Invoke.
            AsyncRFIDReader.AsyncReader reader = ActiveReader;

            if (reader.modType == MODULE_TYPE.MTYPE_M7E)
            {
                // Respond on the gui thread.
                this.Invoke(new MethodInvoker(() =>
                {
                    DisplayUserMessage("M-Powered");
                }));
            }

            // Grab the reader ids
            reader.GetReaderIds();

            // The wait cursor is set only for this module type and is cleared when the IPv4
            // settings are displayed.
            if (ActiveReader.modType == MODULE_TYPE.MTYPE_M5e_M6E)
                Application.UseWaitCursor = true;

            // Get IP Settings
            reader.GetIPv4Settings();

            // Get Heartbeat
            reader.GetHeartbeatSettings();

            // Get SNTP, so the group never shows the previous reader's settings
            reader.GetSntpSettings();

            // Grab the local IP address
            this.Invoke(new MethodInvoker(() =>
            {
                lblLocalIpAddress.Text = reader.reader.GetLocalIpAddress();
            }));

            reader.GetLocatorSignalState();

            // Update-only mode skips the identity and module queries. GPIO, 24V, POE or AutoSens,
            // bootloader port and error log are still read below in both modes.
            if (!chkUpdateFirmwareOnly.Checked)
            {
                reader.GetReaderName();

                // Show the build version in the search bar and use inside of AsyncReader to check against
                // update ability.
                reader.GetBuildVersion();

                reader.GetReaderType();

                // Finished querying the sensor translator, query the module
                reader.GetModuleIds();

                if (reader.modType == MODULE_TYPE.MTYPE_M5e_M6E)
                {
                    // Grab the inventory filter
                    reader.GetInventoryFilter();

                    // Grab GPS information
                    reader.GetGPSInfo();

                    reader.GetGPSConfiguration();

                    // The IMU queries are sent only for builds that CompareTo orders at or after
                    // IMU_INITIAL_BUILD_NUMBER.
                    if (reader.buildNumber.CompareTo(IMU_INITIAL_BUILD_NUMBER) >= 0)
                    {
                        _gbReportError = false;
                        // Grab current IMU Sample rate settings
                        reader.GetIMUConfiguration();
                        reader.GetIMUInfo();
                    }
                }

                reader.GetPowerSettings();

                reader.GetAntennaConnections();

                reader.GetModuleTemperature();

                reader.GetReadGapTimes();

                reader.GetAntennaReadSequence();

                reader.GetTemperatureNotificationSettings();

                reader.GetGen2Parameters();

                reader.GetRFMode();

                reader.GetSearchMode();

                reader.GetHoppingTable();

                this.Invoke(new MethodInvoker(() =>
                {
                    // The region list is filled for this module type before the region setting is
                    // requested.
                    SetupRegionComboBox(reader.modType);
                }));

                reader.GetRegionSetting();

                // AEON modules skip the DRM, Expresso, SJC, hop time, select and EPIC queries.
                if (reader.modType != MODULE_TYPE.MTYPE_AEON)
                {
                    if (reader.buildNumber.CompareTo(DRM_MOD_INITIAL_BUILD_NUMBER) >= 0)
                    {
                        reader.GetDrmState();
                    }

                    if (HasDirectExpressoModeSupport(reader))
                    {
                        reader.GetExpressoModeParameters();
                    }

                    // Grab the SJC setup
                    reader.GetSjcSetup();

                    // Frequency hop time
                    reader.GetFrequencyHopTime();

                    reader.GetSelectParameters();

                    if (hasEpicSupport(reader))
                    {
                        reader.GetEpicStatus();
                    }
                }
            }
            else
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    DisplayUserMessage("UPDATE ONLY MODE: Skipping module query calls.");
                }));
            }

            reader.GetGPIOSetup();

            reader.Get24VStatus();

            // Get POE info here if AEON
            if (reader.modType == MODULE_TYPE.MTYPE_AEON)
                reader.GetPOESetup();
            else
                GetAutoSensSettings();

            reader.GetBootloaderPortNumber();

            reader.GetErrorList();
        }

        /// <summary>
        /// Handle the exception during connectivity checking.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="caller"></param>
        [Helper]
        private void ConnectivityExceptionHandler(Exception ex, string caller)
        {
            // The exception arrives from the reader's callback, so the messages are marshalled to
            // the UI thread.
            this.Invoke(new MethodInvoker(() =>
            {
                DisplayUserMessage("Reader IDs: " + ex.Message);
                DisplayUserMessage("Reader communications reset while getting Reader IDs.");
                DisplayUserMessage("    Click on the reader again to reconnect.");
            }));
        }

        /// <summary>
        /// Read the sensor settings and show them.
        /// </summary>
        [Reworked]
        public void ReadAutostartSensorSetup()
        {
            // This is set without Invoke, so callers must be on the UI thread; ReadSensorSetup is.
            tsIPValue.Text = ActiveReader.ipAddress;

            // Module types other than these two get no message here.
            if (ActiveReader.modType == MODULE_TYPE.MTYPE_M7E || ActiveReader.modType == MODULE_TYPE.MTYPE_M5e_M6E)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    DisplayUserMessage("M-Powered.");

                    // A running tag inventory and a running AutoSens get separate messages, but
                    // both block setting changes.
                    if (continuousReadState == ContinuousReadState.RUNNING)
                    {
                        DisplayUserMessage("Tag inventory is running.");
                        DisplayUserMessage("You will need to stop the tag inventory before you will be able to change reader settings.");
                    }
                    else
                    {
                        DisplayUserMessage("AutoSens is running.");
                        DisplayUserMessage("You will need to stop AutoSens before you will be able to change reader settings.");
                    }
                }));
            }
        }

        /// <summary>
        /// Set's the module's inventory read filter.
        /// </summary>
        /// <param name="sender">The source of this event.</param>
        /// <param name="e">The EventArgs with information.</param>
        [Reworked]
        private void btnApplyInventoryFilter_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            txtEngineeringMessages.Clear();

            // Position 0 of the bank list means no filter, and only that case clears it.
            if (cbxFilterMaskBank.SelectedIndex == 0)
            {
                // Disable the filter
                ActiveReader.ClearInventoryFilter();

                return;
            }
            else
            {
                // Set the filter
                TagFilter filter = new TagFilter();

                try
                {
                    // The list position is used directly as the memory bank id, so the bank order
                    // in the list must match the reader's numbering.
                    filter.memoryBankId = (byte)(cbxFilterMaskBank.SelectedIndex);

                    // Initialize from UI entries
                    filter.offsetFromStartOfMemoryBankInBits = Convert.ToUInt16(txtFilterStartAddress.Text);
                    filter.lengthOfFilterInBits = Convert.ToUInt16(txtFilterMaskLength.Text);

                    // Get the number of bytes to allocate (it will always be at least 1)
                    UInt32 filterDataBytes = (uint)((filter.lengthOfFilterInBits + 7) / 8);

                    // Get the number of words
                    UInt32 filterWordCount = (uint)((filter.lengthOfFilterInBits + 15) / 16);

                    filter.dataBits = new byte[filterDataBytes];

                    // Get the bit data
                    for (int filterMaskBox = 0; filterMaskBox < filterWordCount; filterMaskBox++)
                    {
                        // The mask boxes are looked up by name, numbered from 1, and the search
                        // includes nested containers. A missing box makes [0] throw, which lands
                        // in the catch below.
                        TextBox maskWord = (TextBox)Controls.Find("txtFilterMask" + (filterMaskBox + 1).ToString(), true)[0];
                        // Short entries are padded on the right to four hex digits, so "AB"
                        // becomes 0xAB00 and the typed digits stay in the leading position. An
                        // entry longer than four characters makes Substring throw, and non-hex
                        // text makes ToUInt16 throw.
                        UInt16 filterWord = Convert.ToUInt16(maskWord.Text + "0000".Substring(0, 4 - maskWord.Text.Length), 16);

                        // Each word is stored high byte first.
                        filter.dataBits[(filterMaskBox * 2)] = (byte)((filterWord >> 8) & 0xFF);

                        // The last word's low byte is dropped when the bit length ends inside its
                        // high byte. With 20 bits, word 1 fills byte 2 only.
                        if ((filterMaskBox * 2) + 1 < filterDataBytes)
                            filter.dataBits[(filterMaskBox * 2) + 1] = (byte)(filterWord & 0xFF);
                    }
                }
                catch (Exception ex)
                {
                    // Any parse or lookup failure ends here, before SetInventoryFilter, so the
                    // reader never receives a partly built filter.
                    DisplayEngineeringMessage("Set Inventory Filter exception: " + ex.Message);
                    return;     // Don't attempt to set anything
                }

                // Set and then grab it back
                ActiveReader.SetInventoryFilter(filter);

                // Read back so the displayed filter is what the reader now holds.
                ActiveReader.GetInventoryFilter();
            }

        }

        /// <summary>
        /// Retrieves the sensor sequence from the check boxes.
        /// </summary>
        /// <returns>True if there is one sensor checked, or false.</returns>
        public bool GetReaderSequence()
        {
            // -1 means no slot has been filled yet. Each match pre-increments it, so it ends as
            // the index of the last filled slot.
            int activeIndex = -1;

            // Clear out the array
            for (int j = 0; j < readerSequence.Length; j++)
                readerSequence[j] = -1;

            // Get all the checkboxes that have checks for array management
            for (int itemIndex = 0; itemIndex < lstSensors.Items.Count; itemIndex++)
            {
                ListViewItem item = lstSensors.Items[itemIndex];

                // Get all the checked boxes in sequence
                if (item.Checked)
                {
                    string MAC = ((SensArrayProperties)item.Tag).FindItem("MACAddress");

                    // The search starts at 1, so readerCollection[0] is never put in the sequence,
                    // and the first MAC match wins.
                    for (int j = 1; j < readerCollection.Length; j++)
                        if (readerCollection[j].MACAddress == MAC)
                        {
                            activeIndex++;
                            // Slots fill in the list order of the checked rows. Checked rows
                            // matching collection entries 3 and 1 give {3, 1, -1, ...}.
                            readerSequence[activeIndex] = (byte)j;
                            break;
                        }
                }
            }

            // If nothing is selected, use the row selected gray bar
            if (activeIndex == -1 && lstSensors.SelectedItems.Count > 0)
            {
                // When no checked row matched, the highlighted row becomes a one-item sequence.
                string MAC = ((SensArrayProperties)lstSensors.SelectedItems[0].Tag).FindItem("MACAddress");
                for (int j = 1; j < readerCollection.Length; j++)
                    if (readerCollection[j].MACAddress == MAC)
                    {
                        activeIndex++;
                        readerSequence[activeIndex] = (byte)j;
                        break;
                    }

            }

            // Returns true when at least one reader was placed.
            return (activeIndex > -1);
        }

        /// <summary>
        /// Sends the IPv4 settings to the reader and gets confirmation.
        /// Called when the user clicks on the Configure IP Info button.
        /// </summary>
        /// <param name="sender">The source of the function call.</param>
        /// <param name="e">The information for the call.</param>
        [Reworked]
        private void btnSetIpv4Info_Click(object sender, EventArgs e)
        {
            // Commands are issued sequencially for IP info commands so that the reader connection
            // can be dropped if the user wants to force a reconnect. Opening the port will reconnect
            // the user to the module.
            if (!SetupCommunications(false))
                return;

            AsyncRFIDReader.IPv4Settings ipv4Info = new AsyncRFIDReader.IPv4Settings();

            ipv4Info.usingDHCP = radAutomaticIP.Checked;
            messageResult.Clear();

            DisplayUserMessage(string.Format("Updating IPv4 on {0} to {1}", gIPAddress, txtIPv4Address.Text));

            // Every field is validated before anything is sent, and the first bad field stops the
            // whole update.
            if (!IPAddress.TryParse(txtIPv4Address.Text, out ipv4Info.IPv4Address))
            {
                DisplayUserMessage("  The IP Address is not valid.");
                DisplayUserMessage("  The IP Address must adhere to standard IPv4 dotted notation.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }

            if (!IPAddress.TryParse(txtNetmask.Text, out ipv4Info.ipv4Netmask))
            {
                DisplayUserMessage("  The Netmask is not valid.");
                DisplayUserMessage("  The Netmask must adhere to standard IPv4 dotted notation.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }

            if (!IPAddress.TryParse(txtGateway.Text, out ipv4Info.ipv4Gateway))
            {
                DisplayUserMessage("  The Gateway IP Address is not valid.");
                DisplayUserMessage("  The Gateway IP Address must adhere to standard IPv4 dotted notation.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }

            if (!IPAddress.TryParse(txtDNSServer.Text, out ipv4Info.ipv4DnsServer))
            {
                DisplayUserMessage("  The DNS Server IP Address is not valid.");
                DisplayUserMessage("  The DNS Server IP Address must adhere to standard IPv4 dotted notation.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }

            // Parsing as ushort already caps the port at 65535, so only the lower bound is
            // checked.
            if (!ushort.TryParse(txtSensorPort.Text, out ipv4Info.sensorPort) || ipv4Info.sensorPort < 1024)
            {
                DisplayUserMessage("  The communication port number is not valid.");
                DisplayUserMessage("  The communication port number must be between 1024 and 65535.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }

            // Communications already setup. Activate on the sensor
            ActiveReader.SetIPv4Settings(ipv4Info);

            // Grab the new info when complete.
            if (ActiveReader.modType == MODULE_TYPE.MTYPE_M5e_M6E)
                Application.UseWaitCursor = true;
            // The fields are cleared before the read-back, so they stay empty until the reader's
            // reply fills them instead of showing what was typed.
            ClearIPv4Settings();
            ActiveReader.GetIPv4Settings();
        }

        /// <summary>
        /// Clears the IPv4 settings fields.
        /// </summary>
        [Helper]
        private void ClearIPv4Settings()
        {
            txtIPv4Address.Text = "";
            txtNetmask.Text = "";
            txtGateway.Text = "";
            txtDNSServer.Text = "";
            txtSensorPort.Text = "";
        }

        /// <summary>
        /// Callback for AsyncReader.SetIPv4Settings and AsyncReader.GetIPv4Settings that
        /// displays the result of the command.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="ipv4Settings"></param>
        /// <param name="caller"></param>
        [Helper]
        private void DisplayIPv4Settings(RFIDStatus status, IPv4Settings ipv4Settings, string caller)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                {
                    // Got results, update all form fields
                    byte[] bytes = ipv4Settings.IPv4Address.GetAddressBytes();
                    // GetAddressBytes yields four bytes for an IPv4 address, which are written
                    // back in dotted form.
                    txtIPv4Address.Text = string.Format("{0}.{1}.{2}.{3}", bytes[0], bytes[1], bytes[2], bytes[3]);
                    tsIPValue.Text = txtIPv4Address.Text;

                    bytes = ipv4Settings.ipv4Netmask.GetAddressBytes();
                    txtNetmask.Text = string.Format("{0}.{1}.{2}.{3}", bytes[0], bytes[1], bytes[2], bytes[3]);
                    bytes = ipv4Settings.ipv4Gateway.GetAddressBytes();
                    txtGateway.Text = string.Format("{0}.{1}.{2}.{3}", bytes[0], bytes[1], bytes[2], bytes[3]);
                    bytes = ipv4Settings.ipv4DnsServer.GetAddressBytes();
                    txtDNSServer.Text = string.Format("{0}.{1}.{2}.{3}", bytes[0], bytes[1], bytes[2], bytes[3]);

                    if (ipv4Settings.usingDHCP)
                        radAutomaticIP.Checked = true;
                    else
                        radStaticIP.Checked = true;

                    txtSensorPort.Text = ipv4Settings.sensorPort.ToString();

                    // This clears the wait cursor set before the IPv4 request.
                    Application.UseWaitCursor = false;
                }
            }));
        }

        /// <summary>
        /// Sends the heartbeat settings to the reader and gets confirmation.
        /// Called when the user clicks on the Configure Heartbeat Info button.
        /// </summary>
        /// <param name="sender">The source of the function call.</param>
        /// <param name="e">The information for the call.</param>
        [Reworked]
        private void btnSetHeartbeatInfo_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            DisplayUserMessage(string.Format("Setting heartbeat info for {0}", gIPAddress));

            // Each entry is validated in turn, and the first bad one ends the update with nothing
            // sent.
            AsyncRFIDReader.HeartbeatSettings hbInfo = new AsyncRFIDReader.HeartbeatSettings();

            // Validate the text entries
            if (!IPAddress.TryParse(txtHBIP.Text, out hbInfo.ipAddress))
            {
                DisplayUserMessage("The heartbeat IP Address was not a valid value.");
                DisplayUserMessage("  The heartbeat IP Address must adhere to the standard dotted notation.");
                DisplayUserMessage("Setting heartbeat info failed.");
                return;
            }

            if (!uint.TryParse(txtHBPortNumber.Text, out hbInfo.portNumber) || hbInfo.portNumber < 1024 || hbInfo.portNumber > 65535)
            {
                DisplayUserMessage("  The heartbeat port number was not a valid value.");
                DisplayUserMessage("  The heartbeat port number must be between 1024 and 65535.");
                DisplayUserMessage("Setting heartbeat info failed.");
                return;
            }

            if (!uint.TryParse(txtHBInterval.Text, out hbInfo.interval))
            {
                DisplayUserMessage("  The heartbeat interval was not a valid value.");
                DisplayUserMessage("  The heartbeat interval must a number greater than 0.");
                DisplayUserMessage("Setting heartbeat info failed.");
                return;
            }

            if (!int.TryParse(txtHeartbeatCount.Text, out hbInfo.hbCount))
            {
                messageResult.AppendText("  The heartbeat count was not a valid value." + Environment.NewLine);
                messageResult.AppendText("  The heartbeat count must a number greater than 0." + Environment.NewLine);
                messageResult.AppendText("Setting heartbeat info failed." + Environment.NewLine);
                return;
            }

            // The settings are set and then read back, so the fields show what the reader
            // accepted.
            ActiveReader.SetHeartbeatSettings(hbInfo);

            ActiveReader.GetHeartbeatSettings();
        }

        /// <summary>
        /// Callback for AsyncReader.SetHeartbeatSettings and AsyncReader.GetHeartbeatSettings that
        /// displays the result of the command.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="hbSettings"></param>
        /// <param name="caller"></param>
        [Helper]
        private void DisplayHeartbeatSettings(RFIDStatus status, AsyncRFIDReader.HeartbeatSettings hbSettings, string caller)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // Got results
                byte[] bytes = hbSettings.ipAddress.GetAddressBytes();
                txtHBIP.Text = string.Format("{0}.{1}.{2}.{3}", bytes[0], bytes[1], bytes[2], bytes[3]);
                txtHBPortNumber.Text = hbSettings.portNumber.ToString();
                txtHBInterval.Text = hbSettings.interval.ToString();
                txtHeartbeatCount.Text = hbSettings.hbCount.ToString();
            }));
        }

        private void btnSetSntpInfo_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            DisplayUserMessage(string.Format("Setting SNTP info for {0}", gIPAddress));

            AsyncRFIDReader.SntpSettings sntpInfo = new AsyncRFIDReader.SntpSettings();

            sntpInfo.sntpEnabled = chkSntpEnabled.Checked;
            // Surrounding spaces are trimmed; the server text is otherwise sent as entered.
            sntpInfo.sntpServer = txtSntpServer.Text.Trim();

            ActiveReader.SetSntpSettings(sntpInfo);

            ActiveReader.GetSntpSettings();
        }

        private void DisplaySntpSettings(RFIDStatus status, AsyncRFIDReader.SntpSettings sntpSettings, string caller)
        {
            // Marshalled to the UI thread like the other display callbacks.
            this.Invoke(new MethodInvoker(() =>
            {
                chkSntpEnabled.Checked = sntpSettings.sntpEnabled;
                txtSntpServer.Text = sntpSettings.sntpServer;
            }));
        }

        /// <summary>
        /// Sets the locator signal state.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnToggleLocatorSignal_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            // The wanted state comes from the button caption that DisplayLocatorSignalState
            // writes. The caption strings must stay identical in both places.
            bool locatorState = (btnToggleLocatorSignal.Text == "Turn Locator On");

            readerCollection[activeReaderIndex].SetLocatorSignalState(locatorState);
            readerCollection[activeReaderIndex].GetLocatorSignalState();
        }

        /// <summary>
        /// Updates UI with the current locator signal state.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="locatorState"></param>
        /// <param name="caller"></param>
        [Helper]
        private void DisplayLocatorSignalState(RFIDStatus status, bool locatorState, string caller)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                txtLocatorSignalStatus.Text = locatorState ? "On" : "Off";
                // This branches on the text just written, so the "On"/"Off" strings and the
                // captions below are tied together.
                if (txtLocatorSignalStatus.Text == "Off")
                {
                    btnToggleLocatorSignal.Text = "Turn Locator On";
                }
                else
                {
                    btnToggleLocatorSignal.Text = "Turn Locator Off";
                }
            }));
        }

        /// <summary>
        /// Getsting the bootloader port number.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnGetBLPortNumber_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            messageResult.AppendText(string.Format("Getting Bootloader Port Info using {0}", gIPAddress) + Environment.NewLine);
            readerCollection[activeReaderIndex].GetBootloaderPortNumber();
        }

        /// <summary>
        /// Displays the bootloader's port number.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="blInfo"></param>
        /// <param name="caller"></param>
        [Helper]
        private void DisplayBootloaderPortNumber(RFIDStatus status, AsyncRFIDReader.BootloaderInfo blInfo, string caller)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                {
                    txtBLPortNumber.Text = blInfo.portNumber.ToString();

                    // A major version of 0 is shown as unknown.
                    if (blInfo.major == 0)
                        lblBLVersionNumber.Text = "V?.?";
                    else
                        lblBLVersionNumber.Text = String.Format("V{0}.{1}", blInfo.major, blInfo.minor);
                }
            }));
        }

        /// <summary>
        /// Called to set the bootloader port number.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnSetBLPortNumber_Click(object sender, EventArgs e)
        {
            UInt16 portNumber;

            // The input is checked before SetupCommunications, so a bad entry never opens a
            // connection.
            if (!UInt16.TryParse(txtBLPortNumber.Text, out portNumber) || portNumber < 0 || portNumber > 65535)
            {
                MessageBox.Show("Please input an integer between 0 to 65535 only.");
                return;
            }

            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            // No read-back follows, so the field keeps the typed value.
            readerCollection[activeReaderIndex].SetBootloaderPortNumber(portNumber);
        }

        /// <summary>
        /// Called when the user clicks the show errors button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnShowErrors_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            readerCollection[activeReaderIndex].GetErrorList();
        }

        /// <summary>
        /// Parses and displays the retrieved errors.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="errorList"></param>
        /// <param name="caller"></param>
        [Helper]
        private void DisplayErrorList(RFIDStatus status, AsyncRFIDReader.ErrorList errorList, string caller)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // errorCount drives the loop, so errors must hold at least that many entries.
                if (errorList.errorCount > 0)
                {
                    for (int index = 0; index < errorList.errorCount; index++)
                        DisplayUserMessage(errorList.errors[index].ToString());
                }
                else
                    DisplayUserMessage("No errors logged.");

                txtErrorCount.Text = errorList.errorCount.ToString();
            }));
        }

        /// <summary>
        /// Sends the command to the sensor to reset the error list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnClearErrorList_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            readerCollection[activeReaderIndex].ClearErrorList();
        }

        /// <summary>
        /// Grabs reader IDs to use when sending reports. Gets the reader's serial number.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="sensArrayIds"></param>
        /// <param name="caller"></param>
        [FunctionGroup("Helper functions for displaying reader/module ids")]
        [Helper]
        private void DisplayReaderIds(RFIDStatus status, String[] sensArrayIds, string caller)
        {
            DoInvokedUpdate<string[]>(x =>
            {
                // Index 2 of the id array is shown as the serial number, so the array needs at
                // least three entries.
                tsSensArraySerialNumber.Text = x[2];
                lblSerialNumber.Text = x[2];
            }, sensArrayIds);
        }

        [Helper]
        private void DisplayBuildVersion(RFIDStatus status, string buildVersion, string caller)
        {
            DoInvokedUpdate<string>((buildVer) =>
            {
                ListView.SelectedListViewItemCollection selectedItems = lstSensors.SelectedItems;
                if (selectedItems.Count > 0)
                {
                    SensArrayProperties props = (SensArrayProperties)selectedItems[0].Tag;

                    // The readerlist is updated with the build version in manual mode
                    if (props.FindItem("Manual") == "Yes")
                    {
                        props["ReaderVersion"] = buildVer;
                        lblFirmwareVersion.Text = buildVer;
                        tsBuildNumber.Text = buildVer;
                    }

                    // The list is saved whenever a row is selected, even when the entry is not
                    // manual and nothing changed.
                    SaveReaderListManualEntries();
                }
            }, buildVersion);
        }

        /// <summary>
        /// Grabs the module IDs to use when sending reports. Gets the RFID module's firmware number and serial
        /// number.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="moduleIds"></param>
        /// <param name="caller"></param>
        [Helper]
        private void DisplayModuleIds(RFIDStatus status, String[] moduleIds, string caller)
        {
            DoInvokedUpdate<string[]>(x =>
            {
                // Index 1 is the firmware id and index 2 the reader id, so at least three entries
                // are needed.
                txtFirmwareId.Text = x[1];
                lblModuleBuild.Text = x[1];
                txtReaderId.Text = x[2];
            }, moduleIds);
        }

        /// <summary>
        /// Clears the Gen2 RF parameters.
        /// </summary>
        [FunctionGroup("RF Parameters: Search, Session, Gen2")]
        [Helper]
        private void ClearGen2Params()
        {
            // -1 leaves each box with no selection.
            int index = -1;

            cbxAlgorithm.SelectedIndex = index;
            cbxStartQ.SelectedIndex = index;
            cbxMinQ.SelectedIndex = index;
            cbxMaxQ.SelectedIndex = index;
            cbxLinkFreq.SelectedIndex = index;
            cbxTarget.SelectedIndex = index;
            cbxAction.SelectedIndex = index;
            cbxTruncate.SelectedIndex = index;
            cbxGen2Session.SelectedIndex = index;
            cbxQTarget.SelectedIndex = index;
            cbxSel.SelectedIndex = index;
            cbxDR.SelectedIndex = index;
            cbxM.SelectedIndex = index;
            cbxTRext.SelectedIndex = index;
        }

        /// <summary>
        /// Displays the Gen2 parameters when received from the reader.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="gen2Params"></param>
        /// <param name="caller"></param>
        [Helper]
        private void DisplayGen2Parameters(RFIDStatus status, byte[] gen2Params, string caller)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // Configure the Q params
                cbxAlgorithm.SelectedIndex = gen2Params[0] & 0x01;
                // Byte 1 carries start Q in the high nibble and min Q in the low nibble. Start Q
                // is shifted down by one, so 0x42 gives start Q index 3 and min Q index 2. A
                // stored start Q of 0 gives -1, which leaves the box empty.
                cbxStartQ.SelectedIndex = ((gen2Params[1] >> 4) & 0x0F) - 1;
                cbxMinQ.SelectedIndex = gen2Params[1] & 0x0F;
                // Byte 2 holds max Q in the high nibble, DR in bit 3, M in bits 1-2 and TRext in
                // bit 0; the last three are read further down.
                cbxMaxQ.SelectedIndex = (gen2Params[2] >> 4) & 0x0F;

                // Configure the Session parameters
                cbxLinkFreq.SelectedIndex = (gen2Params[3] & 0x07);
                cbxTarget.SelectedIndex = (gen2Params[0] >> 5) & 0x07;
                cbxAction.SelectedIndex = (gen2Params[0] >> 2) & 0x07;
                cbxTruncate.SelectedIndex = (gen2Params[0] >> 1) & 0x01;
                cbxGen2Session.SelectedIndex = (gen2Params[3] >> 4) & 0x03;
                cbxQTarget.SelectedIndex = (gen2Params[3] >> 3) & 0x01;
                cbxSel.SelectedIndex = (gen2Params[3] >> 6) & 0x03;
                cbxDR.SelectedIndex = (gen2Params[2] >> 3) & 0x01;
                cbxM.SelectedIndex = (gen2Params[2] >> 1) & 0x03;
                cbxTRext.SelectedIndex = (gen2Params[2]) & 0x01;
            }));

            return;
        }
    }
}

#region Using directives

using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using System.Net;
using System.Net.NetworkInformation;  // to get and display network connection information
using System.Net.Security;            // for TLS communication

using AsyncRFIDReader;                // Application Specific Files
using RFID.Notifications;
using RFID.Reader;
using rfid_console.Properties;

using System.Data;
using System.Data.Odbc;

#endregion

namespace rfid_console
{
    /// <summary>
    /// Main form listing the readers on the network and their configuration pages.
    /// </summary>
    public partial class SensArray : System.Windows.Forms.Form
    {
        /// <summary> 
        /// check for readers that have quit sending heartbeats every two minutes
        /// a reader not sending a hearbeat will be marked for removal will remain 
        /// for at least two more minutes before being removed unless it starts 
        /// sending heartbeats again. If it does resume sending heartbeats, the 
        /// more detailed heartbeat message write will update its state to completely
        /// removed the not connected designation.
        /// </summary>
        void CheckForTimedOutReadersTimer_Tick(Object state)
        {
            // This runs on a System.Threading.Timer thread-pool thread. The list view may only be
            // read and changed on the UI thread, so the whole pass is marshalled with Invoke.
            this.Invoke(new MethodInvoker(() =>
            {
                SensArrayProperties sensorProperties = null;
                ListViewItem lvitem = null;
                int heartbeatCount = -1;

                // traverse the listview collection in reverse since we
                // are removing items found with no recent heartbeats
                for (int i = lstSensors.Items.Count - 1; i >= 0; i--)
                {
                    lvitem = lstSensors.Items[i];
                    sensorProperties = (SensArrayProperties)(lvitem.Tag);
                    try
                    {
                        heartbeatCount = Convert.ToInt32(lvitem.SubItems[3].Text);
                    }
                    catch
                    {
                        // Text that will not parse counts as 0 on every tick. Such an entry
                        // therefore never changes and is removed on its second tick.
                        heartbeatCount = 0;
                    }
                    // previousHeartbeatCount == -1 means this reader has not been through a tick
                    // yet. A reader is removed only when its count is unchanged across two
                    // consecutive ticks. With the 120000 ms period that is at least two minutes of
                    // silence. Example: count 12 on one tick and still 12 on the next removes it;
                    // 12 then 13 keeps it.
                    if (sensorProperties.previousHeartbeatCount == -1)
                    {
                        // this is the first iteration of the Timer routine. We know nothing about
                        // these readers. They will be displayed on the first pass and be given
                        // a reasonable amount of time for heartbeats to resume.
                        sensorProperties.previousHeartbeatCount = heartbeatCount;
                    }
                    else if (sensorProperties.previousHeartbeatCount == heartbeatCount)
                    {
                        // the heartbeats are not increasing between hearbeat messages we have someone
                        // whose host device is not running the .NET application or it's unplugged
                        // from network, or it is on a different subnet which has lost its connection.

                        // Before removing the reader, we must find its readerManager and close it
                        // because this is an abnormal reader exit.
                        String readerMacAddress = sensorProperties.FindItem("MACAddress");
                        // This search starts at slot 0, so the forced-address manager can also be
                        // matched and closed. SetupCommunications only searches from slot 1
                        // onward.
                        for (int j = 0; j < readerCollection.Length; j++)
                        {
                            if (readerCollection[j].MACAddress == readerMacAddress)
                            {
                                // This should issue an abnormal reader exit that will activate
                                // the removal of this reader from the list later
                                readerCollection[j].Close();
                                break;
                            }
                        }

                        // Now we can remove it from the list without any messy subscription
                        // and unsubscription difficulties.
                        lstSensors.Items.Remove(lvitem);
                    }
                    else
                    {
                        sensorProperties.previousHeartbeatCount = heartbeatCount;
                    }
                }
            }
                )            // ends lambda expression
            );           // ends call to delegate method
        }

        /// <summary>
        /// GetAntennaStringFromNumber accepts an integer value to place in the
        /// tag table output display for AR modules. For readers with digital data
        /// source types, the antenna string names are used.
        /// </summary>
        /// <param name="modType">RFID Module Type being set up for communications</param>
        /// <param name="antennaNumber">given antenna index associated with the read tag</param>
        /// <returns></returns>
        public static string GetAntennaStringFromNumber(RFID.Reader.MODULE_TYPE modType, int antennaNumber)
        {
            string[] antennaNames;
            if (modType == RFID.Reader.MODULE_TYPE.Type_SensArraySeN65StateC)
            {
                antennaNames = new string[] { "Ant 1", "Ant 2", "Ant 3", "Ant 4" };
            }
            else
            {
                antennaNames = new string[] { "Int", "Ant 1", "Ant 2", "Ant 3" };
            }


            try
            {
                // Index 0 is "Ant 1" for the StateC module type and "Int" for all others. Example:
                // antenna 2 gives "Ant 3" on StateC and "Ant 2" elsewhere.
                return antennaNames[antennaNumber];
            }
            catch (Exception)
            {
                // Any index outside 0–3, including negatives, ends up here. Only 32 and 33 have
                // names.
                if (antennaNumber == 32)
                {
                    return "GPS";
                }

                if (antennaNumber == 33)
                {
                    return "IMU";
                }

                return "OOPS";
            }
        }

        /// <summary>
        /// class method converts an int value to a byte. It exists in order to perform a return to caller if called from another thread.
        /// </summary>
        /// <param name="selectedIndex"></param>
        /// <returns></returns>
        public static byte CbxAntennaValueToByte(int selectedIndex)
        {
            // No selection (-1) maps to 0. In the default unchecked context, values above 255
            // wrap; for example, 256 becomes 0.
            return (byte)(((selectedIndex >= 0) ? selectedIndex : 0));
        }


        /// <summary>
        /// verify that the selected reader item in the listview control has a
        /// heartbeat. If not, then command actions are prohibited.
        /// </summary>
        /// <returns>true if the selected item does have a heartbeat, false otherwise</returns>
        bool SelectedReaderHasHeartbeat()
        {
            bool hasHeartbeat = true; // benefit of the doubt

            try
            {
                // With nothing selected, SelectedItems[0] throws, and the catch reports no
                // heartbeat.
                SensArrayProperties sensorProperties = (SensArrayProperties)(lstSensors.SelectedItems[0].Tag);
                // "?" is the Connected value given to readers added by hand, which send no
                // heartbeat.
                if (sensorProperties.FindItem("Connected") == "?")
                {
                    hasHeartbeat = false;
                }
            }
            catch
            {
                hasHeartbeat = false;
            }

            return hasHeartbeat;
        }

        /// <summary>
        /// Perform call back to SetupCommunications that acts on the UI thread
        /// when called from Thread 2
        /// </summary>
        /// <returns>true on setup okay, false if error</returns>
        bool SetupCommunications(bool messageForEngineering = false)
        {
            // determine whether selected reader is busy
            if (readerCollection[activeReaderIndex].IsBusy())
            {
                if (!messageForEngineering)
                {
                    messageResult.AppendText("Previous command still running. Please wait." + Environment.NewLine);
                }
                else
                {
                    txtEngineeringMessages.AppendText("Previous command still running. Please wait." + Environment.NewLine);
                }
                return false;
            }
            
            // determine whether they are attempting to use a forced ip address and port number
            if ((txtForcedIPAddress.Text != "") && (txtForcedPortNumber.Text != ""))
            {
                gIPAddress = txtForcedIPAddress.Text.Trim();

                // Convert.ToUInt16 throws on non-numeric text or values above 65535. No exception
                // is caught here.
                sensorPort = Convert.ToUInt16(txtForcedPortNumber.Text.Trim());
                // The forced address always uses manager slot 0. The MAC-based lookup below never
                // uses this slot.
                activeReaderIndex = 0;

                tsIPValue.Text = gIPAddress;

                // This message allows communication with the hard-wired IP address and port
                // through our application's manager for IPv4
                readerCollection[activeReaderIndex].SetIPv4CommLink(gIPAddress, sensorPort);
                if (sensorPort == 5080)
                {
                    readerCollection[0].TLSHostName = gIPAddress;
                }

                return true;
            }

            // Shouldn't be a place that is reached now that we are using the SelectedItems[0] exclusively
            ListView.SelectedListViewItemCollection sic = lstSensors.SelectedItems;
            if (sic.Count == 0)
            {
                // this should not happen
                MessageBox.Show(this, "Please select one of the listed sensors.", "Select Sensor");
                return false;
            }

            Console.WriteLine("SetupCommunications SelectedItems[0].Index = " + sic[0].Index.ToString());

            // grab this sensor properties if one was selected from UI List of Sensors
            SensArrayProperties sensorProperties = (SensArrayProperties)(sic[0].Tag);

            string readerMacAddress = "";
            string readerBuildVersion = "";

            if (sensorProperties.FindItem("OpMode") == "")
            {
                // Spartan sensors do not have an OpMode, these units will disable communication
                messageResult.AppendText("Communication with this reader model is not supported in this application." + Environment.NewLine);
                return false;
            }

            readerMacAddress = sensorProperties.FindItem("MACAddress");
            readerBuildVersion = sensorProperties.FindItem("ReaderVersion");

            // find the existing reader or a free reader in the applications reader management array
            activeReaderIndex = -1;
            // Slot 0 is reserved for the forced IP address path, so the search starts at 1. A
            // reader already holding a slot with this MAC reuses that manager before any free slot
            // is taken.
            for (int i = 1; i < readerCollection.Length; i++)
            {
                if (readerCollection[i].MACAddress == readerMacAddress)
                {
                    activeReaderIndex = i;
                    break;
                }
            }

            if (activeReaderIndex == -1)
            {
                for (int i = 1; i < readerCollection.Length; i++)
                {
                    // An empty MACAddress marks a free manager slot. When no slot matches and none
                    // is free, activeReaderIndex stays -1 and the user is told below.
                    if (readerCollection[i].MACAddress == "")
                    {
                        activeReaderIndex = i;
                        break;
                    }
                }
            }

            Console.WriteLine("Active Reader Manager Index: " + activeReaderIndex.ToString());

            if (activeReaderIndex == -1)
            {
                MessageBox.Show(this, "The maximum number of readers that can be set up has been exceeded." +
                                Environment.NewLine + "    Clear the reader list and try again.");
                return false;
            }

            // Only the first letter of ReaderVersion selects the module type: A, B or C. Any other
            // letter leaves ActiveReader.modType at its previous value.
            if (readerBuildVersion.Substring(0, 1).Equals("A"))
            {
                ActiveReader.modType = MODULE_TYPE.Type_SensArraySeB31Seq;
            }
            else if (readerBuildVersion.Substring(0, 1).Equals("B"))
            {
                ActiveReader.modType = MODULE_TYPE.Type_SensArraySeB61Mux;
            }
            else if (readerBuildVersion.Substring(0, 1).Equals("C"))
            {
                ActiveReader.modType = MODULE_TYPE.Type_SensArraySeN65StateC;
            }
            ActiveReader.MACAddress = readerMacAddress;
            ActiveReader.oldFirmware = FirmwareIsOld(readerBuildVersion);
            // -1 and -100.0 are reset values for the newly selected reader. -100.0 lies outside
            // the 20–90 window that DoModuleTemperatureDisplay accepts, so it is never displayed.
            ActiveReader.LastReceivedSequenceNumber = -1;
            ActiveReader.CurrentTemperature = -100.0;

            lblInitialMessage.Visible = false;
            tabctlConfigurationPages.Visible = true;

            // attempt communication with the selected reader at the displayed address and port
            gIPAddress = sensorProperties.FindItem("IPAddress");
            sensorPort = Convert.ToUInt16(sensorProperties.FindItem("CommandPort"));

            tsIPValue.Text = gIPAddress;
            tsBuildNumber.Text = sensorProperties.FindItem("ReaderVersion");
            lblFirmwareVersion.Text = tsBuildNumber.Text;
            tsReaderModelNumber.Text = sensorProperties.GetModelName();
            lblModel.Text = tsReaderModelNumber.Text;

            // Establish communications
            ActiveReader.SetIPv4CommLink(gIPAddress, sensorPort);
            // Port 5080 is the only port for which a TLS host name is set. A ReaderName containing
            // a dot is taken as a DNS name; otherwise the IP address is used.
            if (sensorPort == 5080)
            {
                string readerName = sensorProperties.FindItem("ReaderName");
                // is it a dns name?
                if (readerName.Contains("."))
                {
                    ActiveReader.TLSHostName = readerName;
                }
                else
                {
                    ActiveReader.TLSHostName = gIPAddress;
                }
            }

            return true;
        }





        // -------------------------------------------
        // module temperature read by ALL ONE schedule
        /// <summary>
        /// class method DoModuleTemperatureDisplay performs the function in a sequence where there is
        /// a delay between command completion and next thing. It needs to perform a return to
        /// the calling thread.
        /// </summary>
        /// <param name="moduleTemperature"></param>
        public void DoModuleTemperatureDisplay(double moduleTemperature)
        {
            // place in text display box
            if ((moduleTemperature > 20.0) && (moduleTemperature < 90.0))
            {
                // Only readings strictly between 20 and 90 are shown. Anything else leaves both
                // labels as they were.
                lblModuleTemp.Text = moduleTemperature.ToString("0.00");

                // read and configure modules can read the temperature implying the green background
                if (moduleTemperature < 60.0)              // show green background
                {
                    lblModTempReadPage.BackColor = Color.Green;
                    lblModTempReadPage.ForeColor = Color.White;
                }
                else if (moduleTemperature < 75.0)             // show yellow background
                {
                    lblModTempReadPage.BackColor = Color.Yellow;
                    lblModTempReadPage.ForeColor = Color.Black;
                }
                else                                    // show red background
                {
                    lblModTempReadPage.BackColor = Color.Red;
                    lblModTempReadPage.ForeColor = Color.White;
                }
                lblModuleTemp.BackColor = lblModTempReadPage.BackColor;
                lblModuleTemp.ForeColor = lblModTempReadPage.ForeColor;
                lblModTempReadPage.Text = moduleTemperature.ToString("0.00");
            }
        }


        // -----------------------------------------
        // The PROGRESS BAR for FIRMWARE PROGRAMMING (APPLICATION and BOOTLOADER)
        // This is updated from a separate low duty cycle Timer to prevent blocking I/O encountered with approach on evaluation board.
        // Function is same for both application and bootloader programming progress bar.
        void tmrProgressBar_Tick(object sender, EventArgs e)
        {
            // handles bootloader first if it is being done. This code must remain
            // because setting the programming file takes place before the bootloader
            // state is entered. You can't rearrange this code again.
            if (blUpdater.state == CodeUpdater.UpdaterStates.ERASED)
            {
                // ProgressBar.Value throws when set above Maximum, so the line count is capped.
                // The bootloader is tested first, so if both updaters are programming, only its
                // bar moves.
                progbarBLProgramming.Value = Math.Min(blUpdater.currentProgramLine, progbarBLProgramming.Maximum);
            }
            else if (appUpdater.state == CodeUpdater.UpdaterStates.ERASED)
            {
                progbarProgramming.Value = Math.Min(appUpdater.currentProgramLine, progbarProgramming.Maximum);
            }
        }


        // Show the selected number of Animal Detection Sequence boxes.
        void numOfAntInSeq_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Make the needed comboboxes visible
            for (int i = 0; i < int.Parse(numOfAntInSeq.Text); i++)
            {
                // numOfAntInSeq.Text must parse to a whole number from 0 to 8. The first N of the
                // eight boxes are shown and the rest hidden.
                cbxSeq[i].Visible = true;
            }

            // Hide the remaining visible comboboxes
            for (int i = int.Parse(numOfAntInSeq.Text); i < MAX_ANTENNA_SEQUENCE_SIZE; i++)
            {
                cbxSeq[i].Visible = false;
            }

            //update the antennas displayed in the TagTable
            UpdateAntennaDisplay();
        }

        /// <summary>
        /// GetModelName returns the string describing the reader model from the index
        /// returned in the heartbeat message's ReaderConfig field.
        /// </summary>
        /// <param name="readerConfig"></param>
        /// <returns></returns>
        public string GetModelName(int readerConfig)
        {
            
            // model numbers by index, 0-6
            string[] readerModel = { "S33111",
                      "S32000",
                      "SO21000",
                      "SO21330",
                      "SP13350",
                      "SE24370",
                      "SX11480"
                    };
            // readerConfig must be 0–6. Any other value throws IndexOutOfRangeException.
            return readerModel[readerConfig];
        }





        // -----------------------------------------
        // The PROGRESS BAR for MODULE FW OTA UPDATE
        //
        /// <summary>
        /// ModuleFirmwareProgress is a delegate passed to the module firmware processing engine.
        /// This routine is performed on the engine's thread 2 and must execute its access to 
        /// the thread 1 object properties via a callback to the UI thread.
        /// </summary>
        /// <param name="currentValue"></param>
        public void ModuleFirmwareProgress(int currentValue)
        {
            // Use updated call-back thread instead of direct to control.
            this.Invoke(new MethodInvoker(() =>
            {
                progbarModuleFwProgramming.Minimum = 0;
                progbarModuleFwProgramming.Maximum = 100;
                // Value must be within 0–100 or ProgressBar throws. Invoke blocks the update
                // engine's thread until the UI thread has applied the value.
                progbarModuleFwProgramming.Value = currentValue;
            }));
        }

        /// <summary>
        /// DisplayModuleFirmwareMessage is the callback routine for the module
        /// firmware update engine to perform its updates (thread 2) on the UI thread.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="progressMessage"></param>
        public void DisplayModuleFirmwareMessage(string message, string progressMessage)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // An empty string means "leave as is", so a caller can update the message log or
                // the progress label without touching the other.
                if (message != "")
                {
                    messageResult.AppendText(message + Environment.NewLine);
                }
                if (progressMessage != "")
                {
                    lblModFwProgressMessage.Text = progressMessage;
                }
            }));
        }

        /// <summary>
        /// FindReaderManager iterates over the class var array of readerManagers until it
        /// finds the blackboard object associated with the sIp address
        /// </summary>
        /// <param name="sIPAddress"></param>
        /// <returns></returns>
        AsyncReader FindReaderManager(String sIPAddress)
        {
            // Returns the first manager whose ipAddress matches, slot 0 included, or null when
            // none does.
            for (int i = 0; i < readerCollection.Length; i++)
            {
                if (readerCollection[i].ipAddress == sIPAddress)
                {
                    return readerCollection[i];
                }
            }
            //it has not been found
            return null;
        }

        /// <summary>
        /// event handler below for List View (tag table) keypress detection 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void lstTagDisplay_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.A:
                        selectAllToolStripMenuItem_Click(null, null);
                        break;
                    case Keys.C:
                        copyCtrlCToolStripMenuItem_Click(null, null);
                        break;
                }
            }
        }
        /// <summary>
        /// EventHandler below for Select all context menu selection
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void selectAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem lvi in lstTagDisplay.Items)
            {
                lvi.Selected = true;
            }
            lstTagDisplay.Select();
        }

        /// <summary>
        /// EventHandler below to put content saved in LTV into the clipboard.
        /// Note: context menu item text may include ctrl-c shortcut, but other code
        /// is required to make that shortcut work.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void copyCtrlCToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // save current ListViewTab table to the clipboard
            StringBuilder sb = new StringBuilder();
            // The header row is always present, so the text passed to Clipboard.SetText is never
            // empty. Rows are separated by "\n" and columns by tabs, with no tab after the last
            // column.
            sb.Append("Rdr #\tAnt. #\tEPC\tRSSI\tCount\tUnique");
            foreach (ListViewItem lvi in lstTagDisplay.Items)
            {
                sb.Append("\n");
                for (int col = 0; col < lvi.SubItems.Count - 1; col++)
                {
                    sb.Append(lvi.SubItems[col].Text);
                    sb.Append("\t");
                }
                sb.Append(lvi.SubItems[lvi.SubItems.Count - 1].Text);
            }

            Clipboard.SetText(sb.ToString());
        }

        public ushort GetReaderNumber(ushort readerIndex)
        {
            // readerSequence maps a display index to a slot in readerCollection.
            return readerCollection[readerSequence[readerIndex]].ReaderNumber;
        }


        /// <summary>
        /// Event handler below allows timer control when enabling non-communicating
        /// reader removal from the list view entements.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void chkClearNonCommunicatingReaders_CheckedChanged(object sender, EventArgs e)
        {
            if (chkClearNonCommunicatingReaders.Checked)
            {
                // The first check runs 30 s after enabling and then every 120 s. Timeout.Infinite
                // as the due time stops further ticks. The choice is saved right away.
                checkTimedOutReadersTimer.Change(30000, 120000);
            }
            else
            {
                checkTimedOutReadersTimer.Change(Timeout.Infinite, 120000);
            }
            rfid_console.Properties.Settings.Default.ClearNonCommReaders = chkClearNonCommunicatingReaders.Checked;
            rfid_console.Properties.Settings.Default.Save();
        }

        void chkShowAllAlienReaders_CheckedChanged(object sender, EventArgs e)
        {
            // Store the value from the control
            rfid_console.Properties.Settings.Default.ShowAllReaders = chkShowAllAlienReaders.Checked;
            rfid_console.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// comparison of reader version with a threshold. Firmware versions with versions at
        /// or less than the threshold are considered old and require different message transfers.
        /// </summary>
        /// <param name="readerVersion"></param>
        /// <returns></returns>
        bool FirmwareIsOld(string readerVersion)
        {
            bool result;
            string threshold = "A.17.10.10.01";
            // String.Compare uses culture-sensitive ordering of the whole version string. The
            // threshold itself counts as old. Example: "A.17.10.09.99" is old, while
            // "B.20.09.00.00" is not.
            int comparisonResult = String.Compare(readerVersion, threshold);

            if (comparisonResult <= 0)
            {
                result = true;       // old version
            }
            else
            {
                result = false;
            }
            return result;
        }

        void txtHex_KeyPress(object sender, KeyPressEventArgs e)
        {
            char c = e.KeyChar;
            // 0x08 is backspace. Every character not allowed below is swallowed by setting
            // Handled.
            if (c == 0x08)  // this allows backspace only
            {
                return;
            }

            // this only allows hex numbers
            if (c >= 'A' && c <= 'F')
            {
                return;
            }

            if (c >= 'a' && c <= 'f')
            {
                return;
            }

            if (c >= '0' && c <= '9')
            {
                return;
            }

            e.Handled = true;

        }

        /// <summary>
        /// Occurs when the user selects a new page on the ConfigurationPages tabControl
        /// The kind of setup to which we are switching is identified
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void tabConsoleSetup_Selected(object sender, TabControlEventArgs e)
        {
            // All of the database page state is rebuilt only when the database tab is selected.
            if (tabConsoleSetup.SelectedTab == tbpSaveToDb)
            {
                List<string> dataSourceNames = new List<string>();
                lstSystemDataSources.Items.Clear();
                lstUserDataSources.Items.Clear();
                lstTables.Items.Clear();
                ClearDbFieldComboBoxes();

                // get the System DSN from the odbc data manager and store that away
                dataSourceNames.AddRange(dbConnection.EnumSystemDSNs(Microsoft.Win32.Registry.LocalMachine));
                foreach (string s in dataSourceNames)
                {
                    lstSystemDataSources.Items.Add(s);
                    Console.WriteLine(s);
                }

                // get the User (Local Machine) DSN from the odbc data manager and store that away
                dataSourceNames.Clear();
                dataSourceNames.AddRange(dbConnection.EnumUserDSNs(Microsoft.Win32.Registry.CurrentUser));
                foreach (string s in dataSourceNames)
                {
                    lstUserDataSources.Items.Add(s);
                    Console.WriteLine(s);
                }

                // Only the user DSN list is searched for the saved name. System DSNs are listed
                // but never matched.
                if (dbConnection.dsnName != "")
                {
                    int dsn_index = lstUserDataSources.FindStringExact(dbConnection.dsnName);
                    if (dsn_index == -1)
                        // It isn't here
                    {
                        MessageBox.Show(this, "The saved ODBC Data Set Name (" + dbConnection.dsnName + ") is no longer valid." + Environment.NewLine +
                            "Please set up and save a new database configuration.", "Database Setting Error");
                        if (rfid_console.Properties.Settings.Default.DbWritingEnabled)
                        {
                            radDbWritesDisabled.Checked = true;
                            rfid_console.Properties.Settings.Default.DbWritingEnabled = false;
                            rfid_console.Properties.Settings.Default.Save();
                        }
                        return;
                    }
                    else
                    {
                        String dbName = dbConnection.dbName;
                        String dbTableName = dbConnection.tableName;
                        // Selecting the DSN raises lstUserDataSources_SelectedIndexChanged, which
                        // clears dbName and tableName and refills lstTables. That is why both are
                        // saved just above and written back just below. It is also why the table
                        // lookup can only run after this line.
                        lstUserDataSources.SetSelected(dsn_index, true);
                        // this restores values required after event processing
                        dbConnection.dbName = dbName;
                        dbConnection.tableName = dbTableName;
                    }
                }
                else
                {
                    // With no saved DSN, the page stays at the freshly cleared lists and
                    // placeholders.
                    return;
                }

                // lstTables was filled by the DSN selection above, so the saved table can be
                // looked up here.
                if (dbConnection.tableName != "")
                {
                    int table_index = lstTables.FindStringExact(dbConnection.tableName);
                    if (table_index == -1)
                        // It isn't here
                    {
                        MessageBox.Show(this, "The saved Data Table Name (" + dbConnection.tableName + ") is no longer valid." + Environment.NewLine +
                            "Please set up and save a new database configuration.", "Database Setting Error");
                        if (rfid_console.Properties.Settings.Default.DbWritingEnabled)
                        {
                            radDbWritesDisabled.Checked = true;
                            rfid_console.Properties.Settings.Default.DbWritingEnabled = false;
                            rfid_console.Properties.Settings.Default.Save();
                        }
                        return;
                    }
                    else
                    {
                        lstTables.SetSelected(table_index, true);
                        // update the field names displayed in the comboboxes
                        lstTables_SelectedIndexChanged(null, null);
                    }
                }
                else
                {
                    // no odbc data source was used before
                    return;
                }

                // The saved field names are applied only when there are exactly four, in the order
                // reader number, antenna, EPC, timestamp. This is the order btnSaveDbSetup_Click
                // joins them.
                if (dbConnection.fieldNames.Length == 4)
                {
                    cbxFieldReaderNumber.Text = dbConnection.fieldNames[0];
                    cbxFieldAntennaNumber.Text = dbConnection.fieldNames[1];
                    cbxFieldEPC.Text = dbConnection.fieldNames[2];
                    cbxFieldTimestamp.Text = dbConnection.fieldNames[3];
                }

                if (rfid_console.Properties.Settings.Default.DbWritingEnabled)
                {
                    radDbWritesEnabled.Checked = true;
                }
            }
        }

        /// <summary>
        /// Occurs when the user selects an ODBC data source from the user scope data sources
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void lstUserDataSources_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when the selection is cleared, for example when
            // lstUserDataSources.Items.Clear runs.
            if (lstUserDataSources.SelectedItem == null)
            {
                return;
            }

            String dsnName = lstUserDataSources.SelectedItem.ToString();

            try
            {
                lstTables.Items.Clear();
                ClearDbFieldComboBoxes();
                // The names are reset only after GetSchemaTables succeeds. If it throws, the error
                // is shown and lstTables stays empty.
                dbConnection.GetSchemaTables(dsnName);

                dbConnection.dbName = "";
                dbConnection.tableName = "";

                // Update the Db comboboxes with new DB and Table name available
                foreach (string entry in dbConnection.dsnDbTableDictionary.Keys)
                {
                    lstTables.Items.Add(entry);
                }
            }
            catch (Exception E)
            {
                Console.WriteLine(E.Message);
                MessageBox.Show(this, "The tables of the data source could not be read:" + Environment.NewLine + E.Message, "Database Error");
            }
        }

        /// <summary>
        /// Occurs when the user selects a table from the selection listbox for database insertion.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void lstTables_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when the selection is cleared, for example when
            // lstTables.Items.Clear runs.
            if (lstTables.SelectedItem == null)
            {
                return;
            }

            String tableName = lstTables.SelectedItem.ToString();

            try
            {
                // get the dictionary of Field Names for the Table selected
                dbConnection.GetTableFields(tableName);

                // update the fields in comboboxes
                ClearDbFieldComboBoxes();
                // Every field of the table is offered in all four boxes, after the placeholder at
                // index 0.
                foreach (KeyValuePair<string, string> entry in dbConnection.fieldDictionary)
                {
                    Console.WriteLine(entry.Key + " --> " + entry.Value);
                    cbxFieldReaderNumber.Items.Add(entry.Key);
                    cbxFieldAntennaNumber.Items.Add(entry.Key);
                    cbxFieldEPC.Items.Add(entry.Key);
                    cbxFieldTimestamp.Items.Add(entry.Key);
                }
            }
            catch (Exception E)
            {
                Console.WriteLine(E.Message);
            }
        }

        /// <summary>
        /// Empties the four database field selection comboboxes and resets to empty state.
        /// </summary>
        void ClearDbFieldComboBoxes()
        {
            cbxFieldReaderNumber.Items.Clear();
            // "<Select Field>" at index 0 is the "not chosen" value that btnSaveDbSetup_Click
            // tests for.
            cbxFieldReaderNumber.Items.Add("<Select Field>");
            cbxFieldAntennaNumber.Items.Clear();
            cbxFieldAntennaNumber.Items.Add("<Select Field>");
            cbxFieldEPC.Items.Clear();
            cbxFieldEPC.Items.Add("<Select Field>");
            cbxFieldTimestamp.Items.Clear();
            cbxFieldTimestamp.Items.Add("<Select Field>");
            cbxFieldReaderNumber.SelectedIndex = 0;
            cbxFieldAntennaNumber.SelectedIndex = 0;
            cbxFieldEPC.SelectedIndex = 0;
            cbxFieldTimestamp.SelectedIndex = 0;
        }

        /// <summary>
        /// Use currently configured connection data to make a connection to the 
        /// database and attempt a test data insert.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnTestDbConnection_Click(object sender, EventArgs e)
        {
            try
            {
                // Reader 0, antenna 99 and EPC "00:00:00:00" mark the test row so it can be
                // counted and deleted afterwards.
                int testReaderNum = 0;
                int testAntennaNum = 99;
                String testEpc = "00:00:00:00";

                // Assumes dbName and tableName are already set from the listbox selections
                dbConnection.SetInsertFields(cbxFieldReaderNumber.SelectedItem.ToString(),
                        cbxFieldAntennaNumber.SelectedItem.ToString(),
                        cbxFieldEPC.SelectedItem.ToString(),
                        cbxFieldTimestamp.SelectedItem.ToString());

                dbConnection.OpenConnection();
                dbConnection.WriteDbRecord(testReaderNum, testAntennaNum, testEpc, DateTime.Now.ToString(DB_TIMESTAMP_FORMAT));
                dbConnection.CloseConnection();

                // The count runs over a fresh connection, not the one that wrote the row. Zero
                // rows is reported as a failed connection.
                dbConnection.OpenConnection();
                if (dbConnection.CountTestRecords(testReaderNum, testAntennaNum, testEpc) == 0)
                {
                    dbConnection.CloseConnection();
                    MessageBox.Show(this, "The connection to your database failed." + Environment.NewLine);
                    return;
                }
                dbConnection.DeleteTestRecords(testReaderNum, testAntennaNum, testEpc);

                dbConnection.CloseConnection();
                MessageBox.Show(this, "The connection to your database succeeded." + Environment.NewLine);


            }
            catch (Exception ex)
            {
                dbConnection.CloseConnection();
                // Display message
                MessageBox.Show(this, "The connection to your database failed:" + Environment.NewLine + ex.Message);
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// Event handler for the radio button DbWritesEnabled check and uncheck.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void radDbWritesEnabled_CheckedChanged(object sender, EventArgs e)
        {
            // The choice takes effect on dbConnection and is saved to the settings at once.
            dbConnection.dbWritesEnabled = radDbWritesEnabled.Checked;
            rfid_console.Properties.Settings.Default.DbWritingEnabled = dbConnection.dbWritesEnabled;
            rfid_console.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Write out to program settings file with the current db configuration as set in the controls for later reuse.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnSaveDbSetup_Click(object sender, EventArgs e)
        {
            try
            {
                Boolean incompleteSetup = false;

                // check if settings being saved are going to be blank in one or more places
                if (dbConnection.dsnName == "")
                {
                    incompleteSetup = true;
                }

                // An incomplete setup is still saved; the user is only warned.
                if ((dbConnection.dbName == "") || (dbConnection.tableName == ""))
                {
                    incompleteSetup = true;
                }
                if ((cbxFieldReaderNumber.SelectedItem.ToString() == "<Select Field>") ||
                    (cbxFieldAntennaNumber.SelectedItem.ToString() == "<Select Field>") ||
                    (cbxFieldEPC.SelectedItem.ToString() == "<Select Field>") ||
                    (cbxFieldTimestamp.SelectedItem.ToString() == "<Select Field>"))
                {
                    incompleteSetup = true;
                }

                messageResult.Clear();
                messageResult.AppendText("Saving Database setup ..." + Environment.NewLine);
                if (incompleteSetup)
                {
                    messageResult.AppendText(Environment.NewLine);
                    messageResult.AppendText("  One or more database configuration items have not been specified." + Environment.NewLine);
                    messageResult.AppendText("  The items that have been specified will be saved." + Environment.NewLine);
                    messageResult.AppendText(Environment.NewLine);
                    messageResult.AppendText("  You will not be able to save data to the database until this problem is fixed." + Environment.NewLine);
                    messageResult.AppendText(Environment.NewLine);
                }


                rfid_console.Properties.Settings.Default.OdbcDsn = dbConnection.dsnName;
                // The database and table are joined with ';', for example "Plant" and "Reads"
                // become "Plant;Reads". The four field names are joined the same way, in reader,
                // antenna, EPC, timestamp order.
                rfid_console.Properties.Settings.Default.DbTableName = dbConnection.dbName + ";" + dbConnection.tableName;
                rfid_console.Properties.Settings.Default.DbFields =
                    cbxFieldReaderNumber.SelectedItem.ToString() + ";" +
                    cbxFieldAntennaNumber.SelectedItem.ToString() + ";" +
                    cbxFieldEPC.SelectedItem.ToString() + ";" +
                    cbxFieldTimestamp.SelectedItem.ToString();
                // Reads write to the fields saved here, even when the connection was not tested.
                dbConnection.SetInsertFields(cbxFieldReaderNumber.SelectedItem.ToString(), cbxFieldAntennaNumber.SelectedItem.ToString(),
                        cbxFieldEPC.SelectedItem.ToString(), cbxFieldTimestamp.SelectedItem.ToString());
                rfid_console.Properties.Settings.Default.Save();
                messageResult.AppendText("Database setup saved." + Environment.NewLine);
            }
            catch (Exception ex)
            {
                messageResult.AppendText("Database setup was not saved properly" + Environment.NewLine
                    + "  " + ex.Message + Environment.NewLine);
            }

        }

        void btnChangeAutoconnAddress_Click(object sender, EventArgs e)
        {
        }


        void mniCloseReaderConnection_Click(object sender, EventArgs e)
        {
            // SetupCommunications selects ActiveReader for the chosen list entry, so the Close
            // below acts on that reader.
            if (SetupCommunications())
            {
                // Display some content the user can work with.
                SensArrayProperties sensorProperties = (SensArrayProperties)(lstSensors.SelectedItems[0].Tag);
                String readerName = sensorProperties.FindItem("ReaderName");

                messageResult.Text = "Disconnecting from " + readerName + " ..." + Environment.NewLine;

                ActiveReader.Close();

                // no indication of connection is given to the reader's tag display
                ActiveReader.ChangeReadTagsKeepaliveCallback(DisplayTagReadNotificationMessages);
                ActiveReader.ChangeReadTagsTimeoutCallback(DisplayTagReadNotificationMessages);

                msIPAddressOfReaderDisconnecting = sensorProperties.FindItem("IPAddress");

                btnInventoryTags.Enabled = true;        // so it can be toggled backed on ...
            }
        }

        void mniShowHeartbeatProperties_Click(object sender, EventArgs e)
        {
            ShowHeartbeatProperties();
        }

        /// <summary>
        /// examine the heartbeat collection related to the reader selected in the UI List of Sensors
        /// and display them in the dialog messages box.
        /// </summary>
        void ShowHeartbeatProperties()
        {
            ListView.SelectedListViewItemCollection sic = lstSensors.SelectedItems;
            if (sic.Count > 0)
            {
                SensArrayProperties sensorProperties = (SensArrayProperties)(sic[0].Tag);
                foreach (var kvp in sensorProperties)
                {
                    messageResult.AppendText(kvp.Key + ": " + kvp.Value + Environment.NewLine);
                }

                ipv6Address = sensorProperties.FindItem("IPv6Address");
                messageResult.AppendText("(IPv6: " + ipv6Address + ")" + Environment.NewLine);

                // update reader manager with the new ipv6 address in case TLS is used
                readerCollection[activeReaderIndex].SetIPv6Address(ipv6Address);
            }
        }

        /// <summary>
        /// Displays an input prompt for IP Address of a reader to be added to the ListView items as not a reader
        /// operating on the network. It's listView placement is an existing sorted  based on IPAddress, not 
        /// alphabetically by the ReaderName.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void mniAddReader_Click(object sender, EventArgs e)
        {
            // In this routine, everything for entry is done on the UI thread. Since we only receive
            // heartbeats in another thread but do not process them, there is no more work to do.
            DialogRequestInput dlg = new DialogRequestInput();
            dlg.lblPrompt.Text = "Enter IP Address of Reader:";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                Console.WriteLine(dlg.txtValue.Text);

                System.Net.IPAddress ipaddress;
                if (!IPAddress.TryParse(dlg.txtValue.Text, out ipaddress))
                {
                    DisplayUserMessage("  The IP Address is not valid.");
                    DisplayUserMessage("  The IP Address must adhere to standard IPv4 dotted notation.");
                    return;
                }

                // else fake-up a dialog createListViewItem
                HeartbeatEventArgs heartbeatEventArgs = new HeartbeatEventArgs();
                heartbeatEventArgs.HeartbeatProperties = new HeartbeatProperties();
                heartbeatEventArgs.EventTime = DateTime.Now;
                // The "** ip **" name form is what mniEditReaderIPAddress_Click tests to decide
                // whether the name may still be rewritten.
                heartbeatEventArgs.HeartbeatProperties.Add("ReaderName", "** " + ipaddress.ToString() + " **");
                heartbeatEventArgs.HeartbeatProperties.Add("ReaderType", "SensArray Enterprise, Model SE24370");
                heartbeatEventArgs.HeartbeatProperties.Add("IPAddress", ipaddress.ToString());
                heartbeatEventArgs.HeartbeatProperties.Add("Netmask", "0.0.0.0");
                heartbeatEventArgs.HeartbeatProperties.Add("CommandPort", "5000");
                byte[] addressBytes = ipaddress.GetAddressBytes();
                heartbeatEventArgs.HeartbeatProperties.Add("MACAddress",
                    String.Format("00:00:{0:X02}:{1:X02}:{2:X02}:{3:X02}", addressBytes[0], addressBytes[1], addressBytes[2], addressBytes[3]));
                heartbeatEventArgs.HeartbeatProperties.Add("ReaderVersion", "B.20.09.00.00");
                heartbeatEventArgs.HeartbeatProperties.Add("OpMode", "MAN");
                // "?" is the marker SelectedReaderHasHeartbeat checks, so command actions are
                // refused for this entry.
                heartbeatEventArgs.HeartbeatProperties.Add("Connected", "?");
                heartbeatEventArgs.HeartbeatProperties.Add("HBCount", "0");
                heartbeatEventArgs.HeartbeatProperties.Add("Uptime", "0");

                HeartbeatMessageHandler(null, heartbeatEventArgs);        // include it in the collection
            }
        }

        /// <summary>
        /// Displays an edit prompt for IP Address of the selected manually entered reader in the UI ListView items.
        /// entries from heartbeats cannot be edited.
        /// Note: it's listView placement is an existing sorted  based on IPAddress, not 
        /// alphabetically by the ReaderName, so it does not need to be removed from the list when the user
        /// cancels the editing process.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void mniEditReaderIPAddress_Click(object sender, EventArgs e)
        {
            ListView.SelectedListViewItemCollection sic = lstSensors.SelectedItems;
            if (sic.Count > 0)
            {
                ListViewItem lvi = sic[0];
                SensArrayProperties sensorProperties = (SensArrayProperties)(lvi.Tag);
                DialogRequestInput dlg = new DialogRequestInput();
                dlg.lblPrompt.Text = "Edit IP Address of Reader:";
                dlg.txtValue.Text = sensorProperties.FindItem("IPAddress");
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Console.WriteLine(dlg.txtValue.Text);

                    String strIpAddress = dlg.txtValue.Text;
                    System.Net.IPAddress ipaddress;
                    if (!IPAddress.TryParse(strIpAddress, out ipaddress))
                    {
                        DisplayUserMessage("  The IP Address is not valid.");
                        DisplayUserMessage("  The IP Address must adhere to standard IPv4 dotted notation.");
                        return;
                    }

                    messageResult.Text = "Disconnecting from " + sensorProperties["ReaderName"] + Environment.NewLine;

                    // The active reader is closed before its entry is changed, so no connection
                    // remains to the old address.
                    ActiveReader.Close();

                    // no indication of connection is given to the reader's tag display
                    ActiveReader.ChangeReadTagsKeepaliveCallback(DisplayTagReadNotificationMessages);
                    ActiveReader.ChangeReadTagsTimeoutCallback(DisplayTagReadNotificationMessages);

                    // modify what we need to: manual entries only, and the reader name only while it's "fake"
                    if (sensorProperties.FindItem("Manual") == "Yes")
                    {
                        if (sensorProperties.FindItem("ReaderName") == "** " + sensorProperties.FindItem("IPAddress") + " **")
                        {
                            sensorProperties["ReaderName"] = String.Format("** {0} **", ipaddress);
                            lvi.Text = sensorProperties["ReaderName"];
                        }
                        sensorProperties["IPAddress"] = strIpAddress;
                        lvi.SubItems[1].Text = strIpAddress;
                        SaveReaderListManualEntries();
                    }
                }
            }
        }

        /// <summary>
        /// Remove the selected manually entered reader from the UI ListView items.
        /// entries from heartbeats cannot be removed.
        /// Rationale: the selected manual entry can be removed from the list without any adverse consequences.
        ///            There is no associated Reader object in the Ghost Reader Collection to cause 
        ///            problems for removing ALL the listed items at the same time.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void mniRemoveReader_Click(object sender, EventArgs e)
        {
            ListView.SelectedListViewItemCollection sic = lstSensors.SelectedItems;
            if (sic.Count > 0)
            {
                ListViewItem lvi = sic[0];
                SensArrayProperties sensorProperties = (SensArrayProperties)(lvi.Tag);
                messageResult.Text = "Disconnecting from " + sensorProperties["ReaderName"] + Environment.NewLine;

                // remove the entry from the User Interface
                lstSensors.Items.Remove(lvi);
                // and clear selection so auto-connection IPAddressValue is empty
                lstSensors.SelectedItems.Clear();

                // Save the manually added readers to NVM so they persist for future restarts of the application software
                SaveReaderListManualEntries();
            }
        }


        /// <summary>
        /// method extracts current ListView items flagged as Manual entries and saves them 
        /// as a JSON string into Non Volatile Memory where they will remain for this program name and version
        /// </summary>
        void SaveReaderListManualEntries()
        {
            // Only entries whose Manual item is "Yes" are serialized, and an empty result is saved
            // as "[]".
            List<SensArrayProperties> manualReaders = new List<SensArrayProperties>();
            foreach (ListViewItem lvi in lstSensors.Items)
            {
                // retrieve the properties of this reader
                SensArrayProperties sensorProperties = (SensArrayProperties)(lvi.Tag);
                if (sensorProperties.FindItem("Manual") == "Yes")
                {
                    // this reader properties object can be saved
                    manualReaders.Add(sensorProperties);
                }
            }

            // serialize the list of class objects and save it into NVM
            String jsonForSavedReaders = Newtonsoft.Json.JsonConvert.SerializeObject(manualReaders);
            rfid_console.Properties.Settings.Default.SavedReaders = jsonForSavedReaders;
            rfid_console.Properties.Settings.Default.Save();
        }
        /// <summary>
        /// method loads the saved list of previously added manual readers from NVM where
        /// they will remain for this program name and version
        /// </summary>
        void LoadReaderListManualEntries()
        {
            // deserialize the JSON string from NVM into a list of class objects
            String jsonFromSavedReaders = rfid_console.Properties.Settings.Default.SavedReaders;
            if (jsonFromSavedReaders == "")
            {
                // JsonConvert.DeserializeObject returns null for an empty string, and the foreach
                // below would then throw. "[]" yields an empty list instead.
                jsonFromSavedReaders = "[]";
            }

            List<SensArrayProperties> savedReaders = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SensArrayProperties>>(jsonFromSavedReaders);
            foreach (SensArrayProperties sensorProperties in savedReaders)
            {
                HeartbeatEventArgs heartbeatEventArgs = new HeartbeatEventArgs();
                heartbeatEventArgs.HeartbeatProperties = sensorProperties;
                // Saved entries are replayed through the heartbeat handler with a null sender,
                // exactly as a received heartbeat would be. EventTime keeps its default value.
                HeartbeatMessageHandler(null, heartbeatEventArgs);        // include it in the collection
            }
        }

        /// <summary>
        /// Handle the reply from the GUI of the SensArray Instance once an attempt to get the reader's name has been 
        /// initiated by either autoconnection or manual selection of the list of readers and selecting which one
        /// to use.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="readerName"></param>
        /// <param name="caller"></param>
        void HandleReaderNameReply(RFID.Reader.RFIDStatus status, string readerName, string caller)
        {
            // have to invoke here because we are updating a non-UI object in the ListView items tag.
            DoInvokedUpdate<string>(name =>
            {
                ListView.SelectedListViewItemCollection sic = lstSensors.SelectedItems;
                if (sic.Count > 0)
                {
                    SensArrayProperties srp = (SensArrayProperties)(sic[0].Tag);
                    // Only manually entered readers take the replied name. For every selected
                    // reader, the manual list is saved again anyway. The reply is applied to
                    // whatever item is selected when it arrives.
                    if (srp.FindItem("Manual") == "Yes")
                    {   // This reader proplist and display only make sense if manually entered and block
                        //   updates from other readers
                        // respond to a manual entry for a reader
                        srp["ReaderName"] = name;           // change it in the blackboard
                        lblSensorReaderName.Text = name;    // change tis display item
                        // The list text keeps the "** **" wrapping, but srp["ReaderName"] holds
                        // the bare name.
                        sic[0].Text = "** " + name + " **";  // change the item saying manual in the ListItem

                    }

                    // update any manual readers in the persistent storage
                    SaveReaderListManualEntries();
                }
            }, readerName);

        }

        /// <summary>
        /// Respond to a reply about the reader type in the form of a tuple:
        ///    SE24370 SensArray Enterprise (72 )
        /// </summary>
        /// <param name="status"></param>
        /// <param name="readerType"></param>
        /// <param name="caller"></param>
        void HandleReaderTypeReply(RFID.Reader.RFIDStatus status, string readerType, string caller)
        {
            DoInvokedUpdate<string>(rdrType =>
            {
                ListView.SelectedListViewItemCollection sic = lstSensors.SelectedItems;
                if (sic.Count > 0)
                {
                    SensArrayProperties srp = (SensArrayProperties)(sic[0].Tag);
                    if (srp.FindItem("Manual") == "Yes")
                    {   // respond to a manual entry for a reader
                        // Storing ReaderType first lets GetModelName derive the model picture from
                        // the new type.
                        srp["ReaderType"] = rdrType;
                        currentView.SetReaderPictureByModel(srp.GetModelName());
                    }

                    // update any manual readers in the persistent storage
                    SaveReaderListManualEntries();
                }
            }, readerType);

        }

        /// <summary>
        /// Generic function for UI Invoked void call. It calls a given action that needs to be invoked
        /// by first determining the need to invoke. The action passed is a lambda expression with a
        /// single parameter in the form of ((string arg1)=> {code}).
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="action"></param>
        /// <param name="arg1"></param>
        public void DoInvokedUpdate<T>(Action<T> action, T arg1)
        {
            // for control invocations requiring only one argument
            if (InvokeRequired)
            {
                // Invoke is synchronous, so the action has finished before DoInvokedUpdate
                // returns, whichever thread called it.
                this.Invoke(new MethodInvoker(() =>
                {
                    action(arg1);
                }));
            }
            else
            {
                action(arg1);
            }
        }

        /// <summary>
        /// Generic function gets a value out of a :field or :property lambda expression that
        /// can return a string value. The lambda expression's parameter is given directly in the
        /// function from a field or property whose value is needed if it is not possible to Invoke
        /// the function where you are from a call back function.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public string DoInvokedGet(Func<string> func)
        {
            string sReturn = "";
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    // This works only because Invoke waits for the delegate to finish, so sReturn
                    // is already set when the method returns. An asynchronous BeginInvoke would
                    // return the initial "" instead.
                    sReturn = func();
                }));
            }
            else
            {
                sReturn = func();
            }
            return sReturn;
        }
        public Byte DoInvokedGet(Func<Byte> func)
        {
            Byte bReturn = 0;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    // As with the string overload, the synchronous Invoke guarantees that bReturn
                    // holds func's result, not the initial 0, when it is returned.
                    bReturn = func();
                }));
            }
            else
            {
                bReturn = func();
            }
            return bReturn;
        }
    }
}

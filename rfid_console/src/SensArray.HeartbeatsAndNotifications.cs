/*
 * Handles the console's reader-facing events: button clicks that send antenna and module-error
 * requests to the reader at activeReaderIndex, menu items that swap the current view behind a
 * password check, heartbeat messages that keep lstSensors and readerCollection in step, and a
 * background loop that receives UDP notification datagrams and shows them. Heartbeat and
 * notification handlers run their control updates through Invoke, so that work happens on the UI
 * thread. Each heartbeat also passes through HandleOpModeSwitching, which moves the application
 * and bootloader updaters between IDLE and READY_TO_CONNECT as a reader changes operating mode.
 * DisplayFirmwareUpdateProgress mirrors updater state on labels and progress bars. A commissioning
 * path saves a reader's settings, applies new powers and a one-antenna sequence, and then starts a
 * continuous read.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Policy;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Security.Cryptography;

using RFID.Reader;
using RFID.Notifications;
using System.Security.Cryptography.X509Certificates;
using RFID.TagList;
using AsyncRFIDReader;
using System.Net.Security;
using RFID;

namespace rfid_console
{
    public partial class SensArray : Form
    {


        #region Event Handlers
        [Reworked]
        private void btnGetActiveAntenna_Click(object sender, EventArgs e)
        {
            // Nothing is sent when communications can't be set up. The reply comes back later
            // through the reader, not as a return value here.
            if (!SetupCommunications())
                return;

            // The message box is cleared before the request so that only output from this command
            // is shown in it.
            txtEngineeringMessages.Clear();
            readerCollection[activeReaderIndex].GetActiveAntenna();
        }

        /// <summary>
        /// Shows the antenna number whatever the status is. DoInvokedUpdate is given the value and
        /// a lambda that writes it, so the label update can be run on the UI thread.
        /// </summary>
        [Helper]
        private void DisplayActiveAntenna(RFIDStatus status, uint activeAntenna, string caller)
        {
            this.DoInvokedUpdate(x => lblGetActiveAntenna.Text = x.ToString(), activeAntenna);
        }

        [Reworked]
        private void btnSetActiveAntenna_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications())
                return;

            txtEngineeringMessages.Clear();
            // Text that is not a number, or a negative number, makes Convert.ToUInt32 throw here,
            // before any request reaches the reader.
            uint antenna = Convert.ToUInt32(txtSetActiveAntenna.Text);
            readerCollection[activeReaderIndex].SetActiveAntenna(antenna);
        }

        /// <summary>
        /// Switches to ProductionView only after a password check; otherwise it falls back to
        /// StandardView and unchecks the menu item. The check runs only when the item is being
        /// checked. Unchecking it while CertificationView is showing puts the check mark back and
        /// leaves the view unchanged.
        /// </summary>
        [FunctionGroup("User Interface Reconfiguration")]
        [UI_Only]
        private void mniViewProductionTab_Click(object sender, EventArgs e)
        {
            // SHA-256 hash of the production view password (placeholder)
            byte[] hash = new byte[32];

            // Determine if the user should be allowed to view this tab pane
            bool viewAllowed = false;

            if (mniProductionView.Checked)
            {
                // The stored setting holds the hash as BitConverter text, which is dash-separated
                // hex pairs such as "0A-1B-...". If the stored text matches, the prompt is
                // skipped.
                string hashString = Properties.Settings.Default.MfgPassword;
                if ((hashString != "") && (hashString == BitConverter.ToString(hash)))
                    viewAllowed = true;
                else
                {
                    // On the prompt path, the typed password is encoded as UTF-8 and hashed with
                    // SHA-256, and the 32 result bytes are compared one by one with the expected
                    // hash. Cancelling the dialog leaves viewAllowed false.
                    DialogRequestPassword dlg = new DialogRequestPassword();
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        string password = dlg.txtPassword.Text;
                        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
                        SHA256Managed sha = new SHA256Managed();
                        byte[] hashCheck = sha.ComputeHash(passwordBytes);

                        viewAllowed = Enumerable.SequenceEqual<byte>(hashCheck, hash);
                    }
                }
            }
            else if (currentView is CertificationView)
            {
                mniProductionView.Checked = true;
                return;
            }

            if (viewAllowed)
            {
                // The matching hash text is saved to the settings so later selections pass the
                // first check without asking again. The old view is closed before the new one is
                // opened.
                Properties.Settings.Default.MfgPassword = BitConverter.ToString(hash);
                Properties.Settings.Default.Save();

                currentView.Close();
                currentView = new ProductionView(this);
                currentView.Open(true);
            }
            else
            {
                // A failed or cancelled check clears the menu tick and shows the standard view
                // instead.
                mniProductionView.Checked = false;
                currentView.Close();
                currentView = new StandardView(this);
                currentView.Open(true);
            }
        }

        /// <summary>
        /// Follows the same password flow as the production menu, but against the EngPassword
        /// setting, and it opens CertificationView. A failed check only clears the menu tick and
        /// leaves the current view open. Unchecking while CertificationView is active puts the tick
        /// back and keeps that view.
        /// </summary>
        private void mniCertificationView_Click(object sender, EventArgs e)
        { 
            bool viewAllowed = false;

            // SHA-256 hash of the certification view password (placeholder)
            byte[] hash = new byte[32];

            if (mniCertificationView.Checked)
            {
                string hashString = Properties.Settings.Default.EngPassword;
                if ((hashString != "") && (hashString == BitConverter.ToString(hash)))
                    viewAllowed = true;
                else
                {
                    DialogRequestPassword dlg = new DialogRequestPassword();
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        string password = dlg.txtPassword.Text;
                        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
                        SHA256Managed sha = new SHA256Managed();
                        byte[] hashCheck = sha.ComputeHash(passwordBytes);

                        viewAllowed = Enumerable.SequenceEqual<byte>(hashCheck, hash);
                    }
                }
            }
            else if (currentView is CertificationView)
            {
                mniCertificationView.Checked = true;
                return;
            }

            if (viewAllowed)
            {
                {
                    // Saving the hash text lets the next selection skip the password prompt, as
                    // long as the setting still matches.
                    Properties.Settings.Default.EngPassword = BitConverter.ToString(hash);
                    Properties.Settings.Default.Save();

                    currentView.Close();
                    currentView = new CertificationView(this);
                    currentView.Open(true);
                }
            }
            else
            {
                mniCertificationView.Checked = false;
            }

        }

        /// <summary>
        /// Needs no password: it always closes whatever view is current and opens StandardView.
        /// </summary>
        private void mniViewStandardTabs_Click(object sender, EventArgs e)
        {
            currentView.Close();
            currentView = new StandardView(this);
            currentView.Open(true);
        }

        public void showHideControlsRunContinuous()
        {
            // The select-all option is shown only when both the concurrent and the continuous read
            // buttons show their idle captions, that is, when neither read is running.
            bool showSelectAll = (btnReadConcurrently.Text == "Start Concurrent Read") && (btnReadContinuous.Text == "Read");

            currentView.SetTagInventoryView(showSelectAll);
        }
        #endregion
        #region About Tab Event Handler

        /// <summary>
        /// Passes the clicked link text to Process.Start so the shell can open it. A failure is
        /// only written to the console, so the About tab keeps working.
        /// </summary>
        private void rtbLicenseAgreementText_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            try
            {
                //Call the Process.Start method to open the default browser 
                //with a URL:
                System.Diagnostics.Process.Start(e.LinkText);
            }
            catch (Exception ex)
            {
                Console.WriteLine("About Link Problem: " + ex.Message);
            }
        }
        #endregion
        #region MTI Extended Error Code Tab Event Handlers

        /// <summary>
        /// Asks the module for its extended error code. The answer arrives in
        /// DisplayExtendedErrorCode.
        /// </summary>
        [FunctionGroup("MTI Module Extended Error Code Access")]
        [Reworked]
        private void btnGetExtendedErrorCode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications())
                return;

            readerCollection[activeReaderIndex].GetModuleExtendedErrorCode();
        }

        private void DisplayExtendedErrorCode(RFIDStatus status, ushort errorCode, string caller)
        {
            // A success shows the code as four hex digits; for example, 42 is shown as "Extended
            // Error Code: 0x002A". Any other status goes to the general command-status display
            // with the caller's name.
            if (status == RFIDStatus.OPERATION_SUCCESS)
                DisplayEngineeringMessage("Extended Error Code: 0x" + errorCode.ToString("X4"));
            else
                DisplayEngineeringCommandStatus(status, caller);
        }

        [Reworked]
        private void btnClearExtendedErrorCode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications())
                return;

            readerCollection[activeReaderIndex].ClearModuleExtendedErrorCode();
        }

        #endregion


        #region Notification/Heartbeat Worker Event Handlers
        /// <summary>
        /// Turns one heartbeat into a row in lstSensors, keyed by the MAC address in column 2.
        /// Columns are name, IP, MAC, uptime and heartbeat count, in that order. It also links the
        /// sender to a readerCollection slot, runs mode-switch handling, and colours the row by
        /// connection state. Every step after the filter runs inside Invoke.
        /// </summary>
        private void HeartbeatMessageHandler(object sender, RFID.Notifications.HeartbeatEventArgs e)
        {
            SensArrayProperties properties = new SensArrayProperties(e.HeartbeatProperties);

            //  filter out the empty (unprocessed) heartbeats
            //  only display those with a valid opmode if chkShowAllAlienReaders not checked, since devices in boot mode (BOOT.TXT) or APP mode (
            //  Front panel Communications Key setting) would not provide a defined opmode
            if ((properties.FindItem("OpMode") == "" && !chkShowAllAlienReaders.Checked) || properties.FindItem("CommandPort") == "")
                return;

            Invoke(new MethodInvoker(() =>
            {
                ListViewItem itemToModify = null;
                string macAddress = properties.FindItem("MACAddress");
                // Only an existing row with the same MAC text is updated; otherwise a new row is
                // added. Matching uses exact string equality.
                for (int i = 0; i < lstSensors.Items.Count; i++)
                {
                    if (lstSensors.Items[i].SubItems[2].Text == macAddress)
                    {
                        itemToModify = lstSensors.Items[i];
                        break;
                    }
                }

                string ipaddress = properties.FindItem("IPAddress");
                string version = properties.FindItem("ReaderVersion");
                // The filter above guarantees CommandPort is not empty here. Text that is not a
                // number, or is above 65535, still throws inside the Invoke.
                ushort commandPort = Convert.ToUInt16(properties.FindItem("CommandPort"));

                if (itemToModify == null)
                {
                    //  if not found, add an item to the list
                    string currentName = properties.FindItem("ReaderName");
                    //  if Manual posted, prefix device with *name* to signify it being manual (an added entry's "** ip **" name already has it)
                    if (properties.FindItem("Manual") == "Yes" && !currentName.StartsWith("** "))
                        itemToModify = lstSensors.Items.Add("** " + properties.FindItem("ReaderName") + " **");
                    else
                        itemToModify = lstSensors.Items.Add(currentName);

                    itemToModify.SubItems.Add(ipaddress);
                    itemToModify.SubItems.Add(macAddress);
                    string modelName = properties.GetModelName();
                    string hbCount = properties.FindItem("HBCount");
                    string uptimeStr = properties.FindItem("Uptime");
                    // Uptime comes in whole seconds and is shown as a TimeSpan. For example, 3725
                    // seconds becomes 3725 × TicksPerSecond ticks, shown as "01:02:05". A missing
                    // uptime leaves the column blank.
                    if (uptimeStr == "")
                        itemToModify.SubItems.Add("");
                    else
                        itemToModify.SubItems.Add(new TimeSpan(Int64.Parse(uptimeStr) * TimeSpan.TicksPerSecond).ToString());
                    // A missing HBCount starts the column at "1". The update branch then adds one
                    // to it on each heartbeat that also has no HBCount.
                    if(hbCount == "")
                        itemToModify.SubItems.Add("1");
                    else
                        itemToModify.SubItems.Add(hbCount);

                    bool alreadyListed = false;
                    // Slot 0 of readerCollection is not searched, here or in the slot assignment
                    // below. A MAC that already has a slot is not given a second one.
                    for (int j = 1; j < readerCollection.Length; j++)
                    {
                        if (readerCollection[j].MACAddress == macAddress)
                        {
                            Console.WriteLine("Item already in ReaderManager list");
                            alreadyListed = true;
                            break;
                        }
                    }

                    if (!alreadyListed)
                    {
                        // The first slot from 1 upward whose MACAddress is empty takes this
                        // reader. If every slot is taken, the row is still added but no reader
                        // object is linked to it.
                        for (int j = 1; j < readerCollection.Length; j++)
                        {
                            if (readerCollection[j].MACAddress == "")
                            {
                                readerCollection[j].MACAddress = macAddress;
                                if (ipaddress != "")
                                {
                                    readerCollection[j].SetIPv4CommLink(ipaddress, commandPort);
                                }
                                // ReaderNumber is the row's position in the list plus one, so the
                                // first row gets 1.
                                readerCollection[j].ReaderNumber = (ushort)(lstSensors.Items.IndexOf(itemToModify) + 1);
                                readerCollection[j].buildNumber = version;
                                readerCollection[j].readerType = modelName;
                                // Only when the command port is 5080 is the active reader's TLS
                                // host name set. It uses the reader name if the name contains a
                                // dot, otherwise the IP address.
                                if (commandPort == 5080)
                                {
                                    if (currentName.Contains("."))
                                        ActiveReader.TLSHostName = currentName;
                                    else
                                        ActiveReader.TLSHostName = ipaddress;
                                }
                                break;
                            }
                        }
                    }
                }
                else
                {
                    //  if found, update uptime and hbcount
                    string currentName = properties.FindItem("ReaderName");
                    // A known row is refreshed in place: name and IP are overwritten on every
                    // heartbeat.
                    itemToModify.SubItems[0].Text = currentName;

                    itemToModify.SubItems[1].Text = ipaddress;

                    string hbCount = properties.FindItem("HBCount");
                    if (hbCount == "")
                    {
                        // Without an HBCount the displayed count is parsed and increased by one,
                        // so it counts heartbeats seen by this console. With one, the reader's own
                        // count replaces it.
                        int count = Convert.ToInt32(itemToModify.SubItems[4].Text);
                        count++;
                        itemToModify.SubItems[4].Text = count.ToString();
                    }
                    else
                        itemToModify.SubItems[4].Text = hbCount;

                    string uptimeStr = properties.FindItem("Uptime");
                    if (uptimeStr != "")
                        itemToModify.SubItems[3].Text = new TimeSpan(Int64.Parse(uptimeStr) * TimeSpan.TicksPerSecond).ToString();

                    // Tag holds the properties stored from the previous heartbeat for this row.
                    // Its antenna sequence is copied into the new properties so it survives when
                    // Tag is replaced below. The copy runs over the old array's length, so the new
                    // array must be at least that long.
                    SensArrayProperties existingProperties = (SensArrayProperties)itemToModify.Tag;
                    
                    for (int i = 0; i < existingProperties.antennaSequence.Length; i++)
                        properties.antennaSequence[i] = existingProperties.antennaSequence[i];

                    // The slot with this MAC gets its IPv4 link and build number refreshed, so an
                    // address change reported by heartbeat is picked up. Slot 0 is again skipped.
                    for (int i = 1; i < readerCollection.Length; i++)
                    {
                        if (readerCollection[i].MACAddress == macAddress)
                        {
                            if (ipaddress != "")
                            {
                                readerCollection[i].SetIPv4CommLink(ipaddress, commandPort);
                            }
                            if (commandPort == 5080)
                            {
                                if (currentName.Contains("."))
                                    ActiveReader.TLSHostName = currentName;
                                else
                                    ActiveReader.TLSHostName = gIPAddress;
                            }
                            readerCollection[i].buildNumber = version;
                            break;
                        }
                    }
                }


                // Mode switching runs before Tag is replaced and before state changes are
                // reported, so the firmware updaters see each heartbeat first.
                HandleOpModeSwitching(properties);

                itemToModify.Tag = properties;
                ReportReaderStateChanges(properties, ipaddress);

                // Only "Y" in any letter case counts as connected. An empty or missing value
                // counts as not connected.
                bool connected = properties.FindItem("Connected").ToUpper() == "Y";

                bool foundMatch = false;

                if (connected)
                {
                    // This search includes slot 0. The row is marked as a live link only if some
                    // slot with this MAC reports isConnected.
                    for (int i = 0; i < readerCollection.Length; i++)
                    {
                        if (readerCollection[i].MACAddress == macAddress)
                        {
                            if (readerCollection[i].reader.isConnected())
                            {
                                foundMatch = true;
                                break;
                            }
                        }
                    }

                    Color newColor;
                    // Colour priority: AutoSens mode (AUT) is blue, a connected reader with a live
                    // link here is green, and a connected reader without one is red. Green rows
                    // are also made bold.
                    if (properties.FindItem("OpMode") == "AUT")
                        newColor = Color.Blue;
                    else if (foundMatch)
                        newColor = Color.Green;
                    else
                        newColor = Color.Red;

                    // Subitems are restyled only when the first column's colour changes. This
                    // stops a new Font object being made on every heartbeat, but it also means the
                    // bold or regular style changes only together with the colour.
                    if (itemToModify.SubItems[0].ForeColor != newColor)
                    {
                        for (int i = 0; i < itemToModify.SubItems.Count; i++)
                        {
                            if (foundMatch)
                                itemToModify.SubItems[i].Font = new System.Drawing.Font(itemToModify.SubItems[i].Font, FontStyle.Bold);
                            else
                                itemToModify.SubItems[i].Font = new System.Drawing.Font(itemToModify.SubItems[i].Font, FontStyle.Regular);
                            itemToModify.SubItems[i].ForeColor = newColor;
                        }
                    }
                }
                else
                {
                    // A disconnected reader is blue in AUT mode and otherwise uses the normal
                    // window text colour, always in a regular font.
                    Color newColor;
                    if (properties.FindItem("OpMode") == "AUT")
                        newColor = Color.Blue;
                    else
                        newColor = SystemColors.WindowText;

                    if (itemToModify.SubItems[0].ForeColor != newColor)
                    {
                        for (int i = 0; i < itemToModify.SubItems.Count; i++)
                        {
                            itemToModify.SubItems[i].Font = new System.Drawing.Font(itemToModify.SubItems[i].Font, FontStyle.Regular);
                            itemToModify.SubItems[i].ForeColor = newColor;
                        }
                    }
                }

                // A reader reporting MAN mode is flagged Manual in the stored properties, and the
                // manual entry list is saved on every such heartbeat.
                if (properties.FindItem("OpMode") == "MAN")
                {
                    properties["Manual"] = "Yes";
                    SaveReaderListManualEntries();
                }
            }
            ));
        }

        /// <summary>
        /// Handles two one-shot flags. mbReportAutoSensStarted clears once the active reader's IP
        /// reports AUT mode. msIPAddressOfReaderDisconnecting clears once that IP reports Connected
        /// as "N". Each flag triggers its control and message update only once and is then reset.
        /// </summary>
        private void ReportReaderStateChanges(SensArrayProperties properties, string sIPAddress)
        {
            //  Check if we need to indicate if the AutoSens Module started
            if (mbReportAutoSensStarted)
            {
                string opmode = properties.FindItem("OpMode");

                // Matching is by IP address, so a heartbeat from another reader never ends the
                // wait for the active one.
                if ((sIPAddress == ActiveReader.ipAddress) && (opmode == "AUT"))
                {
                    currentView.SetAutoSensRunningActiveControls(true);

                    DisplayEngineeringMessage("AutoSens Mode started");
                    mbReportAutoSensStarted = false;
                }
            }
            //  Check if we need to revert to NOT Running after Running        
            if (msIPAddressOfReaderDisconnecting != "")
            {
                string connected = properties.FindItem("Connected");
                // Only an exact "N" ends the disconnect wait; a missing Connected value does not.
                if ((sIPAddress == msIPAddressOfReaderDisconnecting) && (connected == "N"))
                {
                    currentView.SetAutoSensRunningActiveControls(false);
                    DisplayEngineeringMessage("'" + properties.FindItem("ReaderName") + "' Disconnected");
                    DisplayUserMessage("'" + properties.FindItem("ReaderName") + "' Disconnected");
                    msIPAddressOfReaderDisconnecting = "";
                }
            }

        }

        /// <summary>
        /// Drives the firmware updaters from the operating mode each heartbeat reports, and returns
        /// that mode unchanged. While firmwareUpdaterStateMachine exists and the heartbeat comes
        /// from the active reader, the state machine receives the heartbeat and the switch below is
        /// skipped.
        /// </summary>
        private String HandleOpModeSwitching(HeartbeatProperties properties)
        {
            string opMode = properties.FindItem("OpMode");
            string ipAddress = properties.FindItem("IPAddress");
            string macAddress = properties.FindItem("MACAddress");

            //  if updating firmware, state machine handler updates reader firmware
            if (firmwareUpdaterStateMachine != null && (ActiveReader.MACAddress == macAddress))
            {
                // The firmware state machine takes priority here, so the updater branches below
                // don't also act on the active reader's heartbeats during its update.
                firmwareUpdaterStateMachine.ProcessHeartbeatMessage(properties);
                return opMode;
            }

            switch (opMode)
            {
                // A heartbeat in APP or AUT mode from the MAC an updater is working on means the
                // reader has restarted into normal firmware. Any updater not yet IDLE is reset to
                // IDLE, and the wait cursor, progress bar and clearedToUpdate are cleared.
                case "APP":
                case "AUT":

                    //  application updater (if actually updating) waiting for app mode to report success
                    if (appUpdater.macAddress == macAddress)
                    {
                        if (appUpdater.state != AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE)
                        {
                            appUpdater.state = AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE;
                            lblStatus.Text = appUpdater.StateString();
                            lblBLVersionNumber.ForeColor = SystemColors.ControlText;

                            // This turns off the wait cursor that the WAIT_FOR_RESTART step in
                            // DisplayFirmwareUpdateProgress turned on.
                            Application.UseWaitCursor = false;
                            Cursor.Position = Cursor.Position;      // set cursor to Arrow cursor
                            progbarProgramming.Value = 0;
                            // Resetting clearedToUpdate means a reader seen later in BLU or UPD
                            // mode won't start another update until it is set again.
                            clearedToUpdate = false;
                            DisplayUserMessage("Click on reader to reconnect");
                        }
                    }

                    //  bldr updater (if actually updating) waiting for app mode to report success
                    if (blUpdater.macAddress == macAddress)
                    {
                        if (blUpdater.state != AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE)
                        {
                            blUpdater.state = AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE;
                            lblBLStatus.Text = blUpdater.StateString();

                            Application.UseWaitCursor = false;
                            Cursor.Position = Cursor.Position;      // set cursor to Arrow cursor
                            progbarBLProgramming.Value = 0;
                            clearedToUpdate = false;
                            DisplayUserMessage("Click on reader to reconnect");
                        }
                    }

                    break;

                // An update starts only from IDLE with clearedToUpdate set. Moving to
                // READY_TO_CONNECT makes later heartbeats in the same mode leave the running update
                // alone.
                case "BLU":
                    //  bldr updater waiting for BLU mode to start update
                    if (blUpdater.state == AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE && clearedToUpdate)
                    {
                        // The updater gets the address and MAC from this heartbeat and the fixed
                        // updater port, and is then passed to the selected reader's
                        // UpdateFirmware.
                        blUpdater.sIPAddress = ipAddress;
                        blUpdater.macAddress = macAddress;
                        blUpdater.port = (ushort)DEFAULT_FIRMWARE_UPDATER_PORT;
                        blUpdater.state = AsyncRFIDReader.CodeUpdater.UpdaterStates.READY_TO_CONNECT;

                        btnBLNext.Enabled = true;
                        lblBLStatus.Text = blUpdater.StateString();
                        readerCollection[activeReaderIndex].UpdateFirmware(blUpdater);
                    }
                    break;

                case "UPD":
                    // app updater waiting for UPD mode to start update
                    if (appUpdater.state == AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE && clearedToUpdate)
                    {
                        // Same start-up as the bootloader case, but for the application updater,
                        // triggered by UPD mode. It enables btnNext instead of btnBLNext.
                        appUpdater.sIPAddress = ipAddress;
                        appUpdater.macAddress = macAddress;
                        appUpdater.port = (ushort)DEFAULT_FIRMWARE_UPDATER_PORT;
                        appUpdater.state = AsyncRFIDReader.CodeUpdater.UpdaterStates.READY_TO_CONNECT;
                        
                        btnNext.Enabled = true;
                        lblStatus.Text = appUpdater.StateString();
                        readerCollection[activeReaderIndex].UpdateFirmware(appUpdater);
                    }
                    break;
            }
            return opMode;
        }

        /// <summary>
        /// Called with an updater whose state has changed, and shows that state on screen through
        /// Invoke. APPLICATION uses the application label and bar; BOOTLOADER and BOOTSTRAP share
        /// the bootloader label and bar.
        /// </summary>
        [Helper]
        private void DisplayFirmwareUpdateProgress(CodeUpdater updater)
        {
            Invoke(new MethodInvoker(() =>
            {
                if (updater.Type == CodeUpdater.UpdaterType.APPLICATION)
                {
                    lblStatus.Text = updater.StateString();
                }
                else if (updater.Type == CodeUpdater.UpdaterType.BOOTLOADER)
                {
                    lblBLStatus.Text = updater.StateString();
                }
                else if (updater.Type == CodeUpdater.UpdaterType.BOOTSTRAP)
                {
                    lblBLStatus.Text = updater.StateString();
                }

                switch (updater.state)
                {
                    // At CONNECTED each progress bar's maximum becomes the hex file line
                    // count, so progress is counted in lines. BOOTLOADER and BOOTSTRAP share the bootloader
                    // labels and bar.
                    case AsyncRFIDReader.CodeUpdater.UpdaterStates.CONNECTED:
                        switch (updater.Type)
                        {
                            case CodeUpdater.UpdaterType.APPLICATION:
                                // The version shown on the application side is built from the
                                // updater's BLMajorNumber and BLMinorNumber, formatted as
                                // "V{major}.{minor}". For example, 2 and 5 show as "V2.5".
                                lblBLVersionNumber.Text = string.Format("V{0}.{1}", updater.BLMajorNumber, updater.BLMinorNumber);
                                lblBLVersionNumber.ForeColor = Color.Green;
                                progbarProgramming.Maximum = updater.hexFileLineCount;
                                progbarProgramming.Value = 0;
                                break;
                            case CodeUpdater.UpdaterType.BOOTLOADER:
                            case CodeUpdater.UpdaterType.BOOTSTRAP:
                                lblBldrBLVersionNumber.Text = updater.BLMajorNumber.ToString() + "." + updater.BLMinorNumber.ToString();
                                progbarBLProgramming.Maximum = updater.hexFileLineCount;
                                progbarBLProgramming.Value = 0;
                                break;
                            default:
                                break;
                        }
                        // The progress timer starts at CONNECTED and stops at WAIT_FOR_RESTART, so
                        // it runs only while lines are being written.
                        tmrProgressBar.Enabled = true;
                        break;

                    case AsyncRFIDReader.CodeUpdater.UpdaterStates.WAIT_FOR_RESTART:
                        if (updater.Type == CodeUpdater.UpdaterType.APPLICATION)
                        {
                            DisplayUserMessage("Updating application firmware succeeded.");
                        }
                        else if(updater.Type == CodeUpdater.UpdaterType.BOOTLOADER)
                        {
                            DisplayUserMessage("Updating bootloader firmware succeeded.");
                        }
                        else if (updater.Type == CodeUpdater.UpdaterType.BOOTSTRAP)
                        {
                            DisplayUserMessage("Updating bootstrap firmware succeeded.");
                        }
                        tmrProgressBar.Enabled = false;
                        // The wait cursor stays on until the reader reports APP or AUT mode and
                        // HandleOpModeSwitching resets the updater.
                        Application.UseWaitCursor = true;
                        break;
                    case AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE:
                        break;
                    default:
                        break;
                }
                // Refresh repaints the form straight away, so each state change is drawn before
                // the next one arrives.
                this.Refresh();
            }
            ));
        }

        /// <summary>
        /// Shows an updater error message on the UI thread, since the caller may be on another
        /// thread.
        /// </summary>
        [Helper]
        private void DisplayFirmwareUpdaterError(String errorMessage)
        {
            Invoke(new MethodInvoker(() =>
            {
                DisplayUserMessage(errorMessage);
            }
            ));
        }

        /// <summary>
        /// Background worker loop that receives UDP notifications on notificationListenerPort from
        /// any address and shows them in txtNotifications. The reader's IP is at bytes 4 to 7,
        /// uptime at bytes 9 to 12, the counter at bytes 14 to 17, the notice type at byte 18, and
        /// data from byte 19 on. Multi-byte fields are read big-endian.
        /// </summary>
        private void notificationListener_DoWork(object sender, DoWorkEventArgs e)
        {


            // One 2048-byte buffer is reused for every datagram. Invoke is synchronous, so the UI
            // delegate has finished reading it before the next Array.Clear.
            byte[] message = new byte[2048];
            int lastReceivedSequenceNumber = -1;

            //  start up a socket to receive notifications            
            IPEndPoint receiveEP = new IPEndPoint(IPAddress.Any, notificationListenerPort);

            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            EndPoint recvEP = new IPEndPoint(IPAddress.Any, 0);
            string strMessage = "";
            // For use with testing on the same machine 
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            // ReuseAddress together with non-exclusive use lets a second listener on the same
            // machine bind the same port.
            s.ExclusiveAddressUse = false;
            //  Bind to socket
            s.Bind(receiveEP);

            while (true)
            {
                // Cancellation is checked only between datagrams. ReceiveFrom blocks on this
                // socket, so a cancel request takes effect after the next datagram arrives or
                // after a receive error.
                if (notificationListener.CancellationPending == true)
                {
                    e.Cancel = true;
                    s.Close();
                    break;
                }
                Array.Clear(message, 0, message.Length);

                try
                {
                    // A datagram shorter than the fields read below still has them read from the
                    // cleared buffer, so the missing bytes read as zero.
                    int size = s.ReceiveFrom(message, ref recvEP);

                    if (size > 0)
                    {
                        Invoke(new MethodInvoker(() =>
                        {
                            String strIPAddr = String.Format("{0}.{1}.{2}.{3}", message[4], message[5], message[6], message[7]);
                            // Big-endian assembly: bytes 00 00 01 2C give 0x0000012C, which is
                            // 300.
                            UInt32 uptime = (((UInt32)message[9]) << 24) + (((UInt32)message[10]) << 16) + (((UInt32)message[11]) << 8) + message[12];
                            UInt32 counter = (((UInt32)message[14]) << 24) + (((UInt32)message[15]) << 16) + (((UInt32)message[16]) << 8) + message[17];

                            AsyncRFIDReader.AsyncReader notificationReader;
                            // Each reader keeps its own last sequence number. Readers not found by
                            // IP share the local value of -1.
                            notificationReader = FindReaderManager(strIPAddr);
                            if (notificationReader == null)
                                lastReceivedSequenceNumber = -1;
                            else
                                lastReceivedSequenceNumber = notificationReader.LastReceivedSequenceNumber;

                            // Only a counter strictly greater than the last one stored for this
                            // reader is shown, so repeated or older notices are dropped. An
                            // unknown reader starts from -1, so any counter from 0 to int.MaxValue
                            // passes. A counter of 0x80000000 or above turns negative under the
                            // cast and never passes. System Booted always passes: a rebooted reader
                            // counts from the start again.
                            if ((int)counter > lastReceivedSequenceNumber || message[18] == 0x01)
                            {
                                lastReceivedSequenceNumber = (int)counter;
                                if (notificationReader != null)
                                    notificationReader.LastReceivedSequenceNumber = lastReceivedSequenceNumber;

                                // Temperature reports (0x20), USART errors (0xe1) and debug text
                                // (0xc0) get no header or blank-line footer, so routine traffic
                                // doesn't fill up the notification box.
                                if (message[18] != 0x20 && message[18] != 0xe1 && message[18] != 0xc0)
                                {
                                    txtNotifications.AppendText("Notice: " + Environment.NewLine);
                                    txtNotifications.AppendText("  IP Address: " + strIPAddr + Environment.NewLine);
                                    txtNotifications.AppendText("  Uptime:     " + uptime.ToString() + Environment.NewLine);
                                    txtNotifications.AppendText("  Counter:    " + counter.ToString() + Environment.NewLine);
                                }
                                ushort usartErrorNumber;
    
                                switch (message[18])
                                {
                                    case 0x01:
                                        txtNotifications.AppendText("  System Booted");
                                        // This runs after lastReceivedSequenceNumber has just been
                                        // set from counter, so the condition is false and this
                                        // branch does not change the stored value.
                                        if ((notificationReader != null) && ((int)counter != lastReceivedSequenceNumber))
                                            notificationReader.LastReceivedSequenceNumber = lastReceivedSequenceNumber;                           
                                        break;
                                    case 0x02:
                                        txtNotifications.AppendText(string.Format("  Code Checksum: {0:X2} {1:X2} {2:X2} {3:X2} -- {4:X2} {5:X2} {6:X2} {7:X2}",
                                            message[19], message[20], message[21], message[22], message[23], message[24], message[25], message[26]));
                                        break;
                                    case 0x10:
                                        //  update the current status of the GPIO indicators                                        
                                        byte gpios = message[19];
                                        txtNotifications.AppendText(string.Format("  GPI Changed: {0}", gpios));
                                        chkGPI1.CheckState = (gpios & 0x01) == 0 ? CheckState.Unchecked : CheckState.Checked;
                                        chkGPI2.CheckState = (gpios & 0x02) == 0 ? CheckState.Unchecked : CheckState.Checked;
                                        chkGPI3.CheckState = (gpios & 0x04) == 0 ? CheckState.Unchecked : CheckState.Checked;
                                        chkGPI4.CheckState = (gpios & 0x08) == 0 ? CheckState.Unchecked : CheckState.Checked;
                                        break;
                                    case 0x11:
                                        txtNotifications.AppendText("  Antenna Connection Changed:");
                                        txtNotifications.AppendText(string.Format("    {0}-{1}-{2} {3}-{4}-{5}",
                                                    message[19], message[20], message[21], message[22], message[23], message[24]));
                                        // The status labels are changed only for the reader whose
                                        // IP is in tsIPValue. Bytes 19 to 21 set lblStatusAnt1 to
                                        // 3: green for 0x01, red for anything else. Controls.Find
                                        // throws if a label with that name is missing.
                                        if (strIPAddr == tsIPValue.Text)
                                        {
                                            for (int i = 1; i < 4; i++)
                                            {
                                                string labelName = "lblStatusAnt" + i.ToString();
                                                if (message[18 + i] == 0x01)
                                                    Controls.Find(labelName, true)[0].BackColor = Color.FromName("Green");
                                                else
                                                    Controls.Find(labelName, true)[0].BackColor = Color.FromName("Red");
                                            }
                                        }
                                        break;
                                    case 0x12:
                                        txtNotifications.AppendText(string.Format("  Antenna {0} disconnected.", message[19]));
                                        break;
                                    case 0x13:
                                        txtNotifications.AppendText(string.Format("  Antenna {0} reconnected.", message[19]));
                                        break;
                                    case 0x20:
                                        // Temperature is two big-endian bytes in hundredths of a
                                        // degree. For example, 0x0A 0x28 is 2600, which gives
                                        // 26.00. The value is stored on a known reader, and it is
                                        // shown only when the IP matches the reader picked for the
                                        // continuous read display.
                                        double currentTemperature = ((message[19] << 8) | (message[20])) / 100.0;
                                        if (notificationReader != null)
                                            notificationReader.CurrentTemperature = currentTemperature;

                                        if (strIPAddr == lblContReadIP.Text)
                                            DoModuleTemperatureDisplay(currentTemperature);
                                        break;
                                    case 0xa0:
                                        // Warning and alarm notices use the same
                                        // hundredths-of-a-degree encoding as 0x20. They update the
                                        // display for the matching reader and are logged in every
                                        // case.
                                        double currentTemperatureWarning = ((message[19] << 8) | (message[20])) / 100.0;
                                        if (strIPAddr == lblContReadIP.Text)
                                            DoModuleTemperatureDisplay(currentTemperatureWarning);
                                        txtNotifications.AppendText(string.Format("  Over-Temperature Warning: {0}", currentTemperatureWarning));
                                        break;
                                    case 0xa1:
                                        double currentTemperatureAlarm = ((message[19] << 8) | (message[20])) / 100.0;
                                        if (strIPAddr == lblContReadIP.Text)
                                            DoModuleTemperatureDisplay(currentTemperatureAlarm);
                                        txtNotifications.AppendText(string.Format("  Over-Temperature Alarm: {0}", currentTemperatureAlarm));
                                        break;
                                    case 0xa2:
                                        txtNotifications.AppendText(string.Format("  Temperature Limit (85C) hit")
        );
                                        break;
                                    case 0xa3:
                                        txtNotifications.AppendText(string.Format("  AutoSens Connection problem: Error={0}; Count={1}",
                                                    message[19], ((ushort)(message[20] << 8) | (message[21]))));
                                        break;
                                    case 0x80:
                                        txtNotifications.AppendText("  I2C Bus Fault cleared");
                                        break;
                                    case 0xc0:
                                        // Byte 2 gives the total length; the debug text starts at
                                        // byte 19 and is capped at what was actually received. For
                                        // example, a length of 40 and a 60-byte datagram give 21
                                        // bytes of text. A length below 19 gives an empty string.
                                        int debugLength = Math.Min((int)message[2], size) - 19;
                                        if (debugLength < 0)
                                            debugLength = 0;
                                        string debugMessage = System.Text.Encoding.UTF8.GetString(message, 19, debugLength);
                                        Console.WriteLine("Debug: " + debugMessage);
                                        txtHttpResponse.AppendText(debugMessage + Environment.NewLine);
                                        break;
                                    case 0xe0:
                                        txtNotifications.AppendText("  I2C Bus Fault detected");
                                        break;
                                    case 0xe1:
                                        // The data length from byte 20 is capped at the bytes
                                        // actually received after offset 24, so the hex dump never
                                        // reads past the datagram.
                                        int dataLength = Math.Min((int)message[20], Math.Max(size - 24, 0));
                                        String theData = BitConverter.ToString(message, 24, dataLength);
                                        // The USART error number is the big-endian 16-bit value in
                                        // bytes 21 and 22. The details go only to the console.
                                        usartErrorNumber = (ushort)((message[21] << 8) | (message[22]));

                                        Console.WriteLine("--> USART Error ({3}). Expected msg length: {0:X2}, Msg length read: {1:X2}, Error Code: {2}.",
                                          message[19], message[20], message[23], usartErrorNumber);
                                        break;
                                    case 0xe2:
                                        txtNotifications.AppendText("  Module firmware needs to be programmed");
                                        break;
                                    case 0x61:
                                        txtNotifications.AppendText("  POE Input Counts");
                                        txtNotifications.AppendText(string.Format("    {0} {1} {2} {3} {4}", message[19], message[20], message[21], message[22], message[32]));
                                        break;
                                    case 0xb0:
                                        txtNotifications.AppendText("  Debug Info 1");
                                        txtNotifications.AppendText(string.Format("    {0} {1} {2} {3}", message[19], message[20], message[21], message[22]));
                                        break;
                                    case 0xb1:
                                        txtNotifications.AppendText("  Debug Info 2");
                                        txtNotifications.AppendText(string.Format("    {0} {1} {2} {3}", message[19], message[20], message[21], message[22]));
                                        break;
                                    case 0xa4:
                                        txtNotifications.AppendText("  MTI Inventory Error");
                                        txtNotifications.AppendText(string.Format("    {0} {1} {2} {3}", message[19], message[20], message[21], message[22]));
                                        break;
                                    case 0xe3:
                                        txtNotifications.AppendText("  CRC Error");
                                        txtNotifications.AppendText(string.Format("    {0:X2} {1:X2} -- {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2}",
                                            message[19], message[20], message[21], message[22], message[23], message[24], message[25], message[26]));
                                        break;
                                    default:
                                        txtNotifications.AppendText("  Other Notification");
                                        txtNotifications.AppendText(string.Format("    Number: {0}", message[18]));
                                        break;
                                }
                                if (message[18] != 0x20 && message[18] != 0xe1 && message[18] != 0xc0)
                                {
                                    txtNotifications.AppendText(Environment.NewLine + Environment.NewLine);
                                }
                            }
                        }));
                    }
                }
                catch(System.Exception ex)
                {
                    // Errors are shown only once the form has a window handle, because Invoke
                    // needs one. The loop then goes on receiving.
                    if (this.IsHandleCreated)
                    {
                        Invoke(new MethodInvoker(() =>
                        {
                            txtNotifications.AppendText("HB Error: " + ex.Message + Environment.NewLine);
                            txtNotifications.AppendText(strMessage + Environment.NewLine);
                        })
                        );
                    }       
                }
            }
        }

        #endregion




        #region Functions
        /// <summary>
        /// Starts a commissioning read on the given reader: it clears the messages, records the
        /// reader's IP in lblContReadIP and asks for its current settings. The notification loop
        /// later uses that IP to decide which temperatures to display.
        /// </summary>
        [Helper]
        private void StartCommissioningInventoryRead(AsyncReader reader)
        {
            txtWriteTagsMessages.Clear();
            txtWriteTagsMessages.AppendText("Performing Tag Inventory" + Environment.NewLine + Environment.NewLine);
            lblContReadIP.Text = reader.ipAddress; 

            //  Save current reader configuration settings
            reader.GetReaderSettings();
        }

        [Helper]
        private void GetReaderSettingsHandler(RFIDStatus status, CommissioningReaderSettings oldSettings, string caller)
        {
            // The reported settings are copied and kept, whatever the status, so they are on hand
            // once commissioning ends.
            this.oldSettings = new CommissioningReaderSettings(oldSettings);

            // The new settings are built and applied only when this is called off the UI thread. A
            // call on the UI thread just stores the old settings.
            if (this.InvokeRequired)
            {
                newSettings = new CommissioningReaderSettings();

                this.Invoke((MethodInvoker)(() =>
                    {
                            // On failure the problem report is shown and no new settings are
                            // built. The status check after the Invoke then skips sending them.
                            if (status != RFIDStatus.OPERATION_SUCCESS)
                            {
                                txtWriteTagsMessages.AppendText(oldSettings.problemReport + Environment.NewLine);
                                return;
                            }

                            // Fixed commissioning timing is used: readTime 1000 and gapTime 10.
                            newSettings.readTime = 1000;
                            newSettings.gapTime = 10;

                            // The power combo boxes' item text must parse as a double. With
                            // nothing selected, SelectedIndex is -1 and the lookup throws.
                            string readPowerText = cbxCommissioningPowerLevel.Items[cbxCommissioningPowerLevel.SelectedIndex].ToString();
                            string writePowerText = cbxCommissioningWritePowerLevel.Items[cbxCommissioningWritePowerLevel.SelectedIndex].ToString();

                            double readPowerLevel = double.Parse(readPowerText);
                            double writePowerLevel = double.Parse(writePowerText);

                            //  Set read and write power of all ports to the selected levels
                            for (int index = 0; index < 4; index++)
                            {
                                newSettings.readPowers[index] = readPowerLevel;
                                newSettings.writePowers[index] = writePowerLevel;
                            }

                            //  Set antenna sequence to only include the selected write station antenna
                            byte[] antennaNumbers = new byte[1];
                            // The antenna number is the combo box index, so the first item gives
                            // antenna 0. The sequence holds only that one antenna.
                            antennaNumbers[0] = (byte)cbxWriteStationAntenna.SelectedIndex;
                            newSettings.SetAntennaSequence(1, antennaNumbers);
                            

                    }));
                // Invoke has returned by now, so newSettings is complete before it goes to the
                // reader chosen by readerSequence[readerSequenceIndex].
                if (status == RFIDStatus.OPERATION_SUCCESS)
                {
                    //  apply new reader settings
                    readerCollection[readerSequence[readerSequenceIndex]].SetReaderSettings(newSettings);
                }
            }
        }

        [Helper]
        private void SetReaderSettingsHandler(RFIDStatus status, string problemReport, string caller)
        {
            // A failure with a problem report is shown on the UI thread. The return inside the
            // lambda only leaves the lambda.
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() =>
                {
                    if (status != RFIDStatus.OPERATION_SUCCESS && problemReport != "")
                    {
                        txtWriteTagsMessages.AppendText(problemReport + Environment.NewLine);
                        return;
                    }
                }));
            }
            // After settings are applied successfully, a continuous read starts on the same
            // sequenced reader. It uses the fast TID and reader timestamp check boxes and the
            // keepalive interval, which is converted to UInt16.
            if (status == RFIDStatus.OPERATION_SUCCESS)
            {
                readerCollection[readerSequence[readerSequenceIndex]].StartContinuousRead(chkFastTidActive.Checked, chkIncludeReaderTimestamp.Checked, (UInt16)nudKeepaliveInterval.Value);
                return;
            }
        }
        #endregion

        #region Events
        public event EventHandler<int> ReadTagTimerTick;
        protected virtual void OnReadTagTimerTick(int e)
        {
            // The handler is copied to a local first, so another thread unsubscribing between the
            // null check and the call can't cause a null invocation.
            EventHandler<int> handler = ReadTagTimerTick;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        



        public event EventHandler<TagInfoData> TagCountInfo;
       
        #endregion










    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using RFID;
using AsyncRFIDReader;

namespace rfid_console
{
    public partial class SensArray : Form
    {
        #region Reboot
        /// <summary>
        /// Desc:  Click event for Reboot button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnReboot_Click(object sender, EventArgs e)
        {
            // Every reader command returns early when communications cannot be set up.
            if (!SetupCommunications(false))
                return;
            // The device is only rebooted after the user confirms.
            if (MessageBox.Show("Are you sure you want to reboot the device?", "Reboot SensArray", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                messageResult.Clear();
                DisplayUserMessage(String.Format("Rebooting {0}", gIPAddress));
                readerCollection[activeReaderIndex].Reboot();
            }
        }
        #endregion
        #region Bootloader Update
        #region browseBLFirmware
        /// <summary>
        /// Desc:  Click event for the Choose Bootloader Firmware File button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [UI_Only]
        private void btnBrowseBLFW_Click(object sender, EventArgs e)
        {
            // objFileDialog is shared by every browse button, so each handler sets its own Filter.
            // When no file is stored, the directory and name left by the previous browse remain.
            string scurrentfile = Properties.Settings.Default.UpdaterBLFwFilename.ToString();
            if (scurrentfile != @"")
            {
                try
                {
                    FileInfo objFI = new FileInfo(scurrentfile);
                    // A stored path that is no longer valid is ignored, and the dialog opens with
                    // its current settings.
                    objFileDialog.InitialDirectory = objFI.Directory.FullName;
                    objFileDialog.FileName = objFI.Name;
                }
                catch
                {
                }
            }
            objFileDialog.Filter = "Hex Files | *.hex";
            if (objFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtBLFirmwareFilename.Text = objFileDialog.FileName;
                // Settings are only saved when the chosen file differs from the stored one.
                if (scurrentfile != txtBLFirmwareFilename.Text)
                {
                    Properties.Settings.Default.UpdaterBLFwFilename = txtBLFirmwareFilename.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Desc:  Validation to check if file name matches reader type
        /// </summary>
        /// <param name="sInputFile"></param>
        /// <param name="iType"> Integer to reference the type of file required for upgrade</param>
        /// <returns></returns>
        [Helper]
        private bool ValidUpgradeCheck(string sInputFile, int iType)
        {
            // An item must be selected in lstSensors, because SelectedItems[0] throws on an empty
            // selection.
            string modelName = ((SensArrayProperties)lstSensors.SelectedItems[0].Tag).GetModelName();
            Dictionary<string, string[]> fileNamesByModel = new Dictionary<string, string[]>()
            {
                { "S33111", new string[] { "test1" } },
                { "S32000", new string[] { "test1" } },
                { "SO21000", new string[] { "test1" } },

                { "SP13350", new string[] { "SAPro_BL", "SAPro_PICFW", "SAPro_Bootstrap" } },
                { "SE24370", new string[] { "SAEnt_BL", "SAEnt_PICFW", "SAEnt_Bootstrap" } }
            };

            // Indexes into the model's list: 0 is bootloader, 1 is application and 2 is bootstrap,
            // for the two models with three entries. The three models with one entry only have
            // index 0, so no file validates for 1 or 2, nor for a model missing from the table.
            // The match is a case-sensitive substring test, so "SAPro_BL" accepts "x_SAPro_BL_v2.hex".
            if (fileNamesByModel.TryGetValue(modelName, out string[] names) && iType < names.Length && sInputFile.Contains(names[iType]))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Desc:  Validation to check config .json file used for firmware update
        /// </summary>
        /// <param name="sInputFile"></param>
        /// <returns></returns>
        [Helper]
        private bool UpdaterFilesAreValid(string sInputFile)
        {
            try
            {
                int stepCount = 0;
                // jConfigInfo is a field that is overwritten on every call, even when validation
                // later fails. btnUpdateAll_Click hands this same object to the state machine, so
                // this method must run first.
                jConfigInfo = JsonConvert.DeserializeObject<FirmwareUpdaterStateMachine.UpdaterConfigInfo>(File.ReadAllText(sInputFile));
                Console.WriteLine(JsonConvert.SerializeObject(jConfigInfo, Formatting.Indented));

                // The title must equal this exact string, so case and spacing both matter.
                if (jConfigInfo.Title == null)
                    return false;
                else
                    if (jConfigInfo.Title != "ElreNex Updater Configuration")
                       return false;



                if (jConfigInfo.ReaderType == null)
                    return false;
                    else
                        if (jConfigInfo.ReaderType != "SensArray Pro" &&
                            jConfigInfo.ReaderType != "SensArray Enterprise" &&
                            jConfigInfo.ReaderType != "SensArray-One Pro" &&
                            jConfigInfo.ReaderType != "SensArray Core")
                            return false;

                // Config reader types map to accepted model prefixes: Enterprise accepts SE or SO,
                // Pro accepts SP or S3, and One Pro and Core accept only SO.
                if (jConfigInfo.ReaderType == "SensArray Enterprise" && ActiveReader.readerType.Substring(0, 2) != "SE" && ActiveReader.readerType.Substring(0, 2) != "SO")
                    return false;
                if (jConfigInfo.ReaderType == "SensArray Pro" && ActiveReader.readerType.Substring(0, 2) != "SP" && ActiveReader.readerType.Substring(0, 2) != "S3")
                    return false;
                if (jConfigInfo.ReaderType == "SensArray-One Pro" && ActiveReader.readerType.Substring(0, 2) != "SO")
                    return false;
                if (jConfigInfo.ReaderType == "SensArray Core" && ActiveReader.readerType.Substring(0, 2) != "SO")
                    return false;

                // ReleaseDate is only checked for presence; its value is never read here.
                if (jConfigInfo.ReleaseDate == null)
                    return false;

                string configFolderLoc = Path.GetDirectoryName(sInputFile);

                for (int i = 0; i < jConfigInfo.Steps.Length; i++)
                {
                    // Every step must be one of these three code types. A single unknown type
                    // rejects the whole file rather than being skipped.
                    if(jConfigInfo.Steps[i].code_type == "bootloader" || jConfigInfo.Steps[i].code_type == "bootstrap" || jConfigInfo.Steps[i].code_type == "application")
                    {
                        string tempFileLoc = jConfigInfo.Steps[i].file_location;  
                        if (tempFileLoc == "")
                            return false;
                        tempFileLoc = Path.Combine(configFolderLoc, tempFileLoc);
                        if (!File.Exists(tempFileLoc))
                            return false;
                        jConfigInfo.Steps[i].file_location = tempFileLoc;
                        stepCount++;
                    }
                    else
                        return false;
                }
                // An empty Steps array is rejected, so a valid config always has at least one
                // step.
                if(stepCount == 0)
                    return false;
            } 
            catch (Exception ex)
            {
                // Any exception becomes a plain false, including unreadable or malformed JSON,
                // null Steps, a null file_location, or a readerType shorter than two characters.
                // The detail is only written to the console.
                Console.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }
        #endregion browseBLFirmware

        #region next2view
        /// <summary>
        /// Bootloader Update Step 1 - Open the file and go to the view which will allow an application 
        /// update to enter the BL UPD mode
        /// 
        /// Desc:  UI handling to advance to next step of bootloader update process (prepare to program)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnBLNext_Click(object sender, EventArgs e)
        {
            // Developer view skips the filename check. Otherwise index 2 checks bootstrap names
            // and index 0 checks bootloader names.
            if (!developerView)
            {
                // Make sure the correct file is being programmed
                if (!ValidUpgradeCheck(txtBLFirmwareFilename.Text, chkBootstrapCode.Checked ? 2 : 0))
                {
                    MessageBox.Show("Mismatch of file and reader." + Environment.NewLine + "Please verify the file, before trying again.", 
                        "File Mismatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // An update may only start from the idle state. The exception handlers put the updater
            // back into it.
            if (blUpdater.state != AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE)
            {
                messageResult.AppendText("Bootloader Updater in invalid state." + Environment.NewLine);
                MessageBox.Show("Bootloader Updater in invalid state." + Environment.NewLine +
                    "Click the Reboot button to restart.");
                return;
            }

            if (!SetupCommunications(false))
                return;

            blUpdater.sIPAddress = gIPAddress;
            
            try
            {
                // Convert.ToUInt16 throws on non-numeric text and on values outside 0 to 65535,
                // for example "70000" or "-1". Those cases are reported here rather than later.
                blUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Problem with port number:" + Environment.NewLine + ex.Message);
                return;
            }
            
            if (txtBLFirmwareFilename.Text == "")
            {
                MessageBox.Show("Please enter the name of the "+(chkBootstrapCode.Checked ? "BOOTSTRAP": "Bootloader")+" hex file before proceeding.",
                    "Filename Error");
                return;
            }

            if (!File.Exists(txtBLFirmwareFilename.Text))
            {
                MessageBox.Show("The firmware file you entered doesn't exist.", "Filename Error");
                return;
            }
            if (chkBootstrapCode.Checked)
            {
                var selectedItems = lstSensors.SelectedItems;
                if (selectedItems.Count != 0)
                {
                    SensArrayProperties prop = (SensArrayProperties)selectedItems[0].Tag;
                    if (prop.FindItem("ReaderVersion").Substring(2).CompareTo("19.04.26.01") < 0)
                    {
                        MessageBox.Show(@"You need to update your application firmware before updating the Bootstrap code." + System.Environment.NewLine
                            + @"Your firmware version must be newer than *.19.04.26.01.", "Firmware Out of Date Error");
                        return;
                    }
                }
                blUpdater.Type = CodeUpdater.UpdaterType.BOOTSTRAP;
            }
            else
            {
                blUpdater.Type = CodeUpdater.UpdaterType.BOOTLOADER;
            }

            // SO readers count as Enterprise here, which matches the SO entries accepted for
            // Enterprise configs in UpdaterFilesAreValid.
            blUpdater.bReaderIsEnterprise = ActiveReader.readerType.Substring(0, 2) == "SE" || ActiveReader.readerType.Substring(0, 2) == "SO";

            // The file is opened and verified before the user confirms, so a bad file is reported
            // without touching the reader. A cancel closes it again.
            if (!blUpdater.OpenFile(txtBLFirmwareFilename.Text))
            {
                MessageBox.Show(@"Error verifying firmware file." + Environment.NewLine +
                    blUpdater.ErrorMessage, "Firmware File Error");
                return;
            }

            if (MessageBox.Show("Are you sure you want to update the reader's " + (chkBootstrapCode.Checked ? "BOOTSTRAP" : "Bootloader") + "?",
                "Confirm " + (chkBootstrapCode.Checked ? "BOOTSTRAP" : "Bootloader") + " Update", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                messageResult.Clear();
                messageResult.AppendText(String.Format("Entering Bootloader Update Mode on {0}", gIPAddress) + Environment.NewLine);
                lblBLStatus.Text = "Starting Bootloader Updater ...";

                // Disable the update button to prevent double clicking from putting the 
                // reader in the wrong state.
                btnBLNext.Enabled = false;
                Application.UseWaitCursor = true;

                // This is set only after the user has confirmed the update.
                clearedToUpdate = true;

                // Check if the current firmware on the reader is in application mode.  If not, bootloader mode is already set
                // up to upload code and the download process should start immediately.
                String opMode = ((SensArrayProperties)lstSensors.SelectedItems[0].Tag).FindItem("OpMode");
                // Only APP or MER sends the enter-mode command. In any other mode the button stays
                // disabled and the wait cursor stays on until the updater reports back.
                if (opMode == "APP" || opMode == "MER")
                {
                    try
                    {
                        blUpdater.sIPAddress = gIPAddress;
                        blUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);

                        AsyncReader ar = readerCollection[activeReaderIndex];
                        // Both handlers are removed before one is added. Removing a handler that
                        // is not subscribed does nothing, so after this exactly one handler is
                        // attached, however many times Next is clicked. Errors then reach the
                        // bootloader controls and not the application ones.
                        ar.BootloaderActionException -= new AsyncRFIDReader.SetValueExceptionHandler(BootloaderExceptionHandler);
                        ar.BootloaderActionException -= new AsyncRFIDReader.SetValueExceptionHandler(ApplicationUpdaterExceptionHandler);
                        ar.BootloaderActionException += new AsyncRFIDReader.SetValueExceptionHandler(BootloaderExceptionHandler);
                    }
                    catch (Exception ex)
                    {
                        DisplayUserMessage("Problem with bootloader setup: " + ex.Message);
                        return;
                    }
                    if (chkBootstrapCode.Checked)
                    {
                        readerCollection[activeReaderIndex].EnterBootstrapProgrammingMode();
                    }
                    else
                    {
                        readerCollection[activeReaderIndex].EnterBootloaderProgrammingMode();
                    }
                    
                }
            }
            else
            {
                // Cancelling releases the file that was opened for verification.
                blUpdater.CloseFile();
                if (!chkBootstrapCode.Checked && !tabUpdateOptions.TabPages.Contains(tabUpdateApplication))
                {
                    tabUpdateOptions.TabPages.Add(tabUpdateApplication);
                }
            }
            // Whenever the bootloader (not bootstrap) path was chosen, the application tab is
            // restored whether or not the update was confirmed. The Contains check keeps it from
            // being added twice.
            if (!chkBootstrapCode.Checked && !tabUpdateOptions.TabPages.Contains(tabUpdateApplication))
            {
                tabUpdateOptions.TabPages.Add(tabUpdateApplication);
            }
        }

        [Helper]
        private void BootloaderExceptionHandler(Exception ex, string caller)
        {//Invokes the thread safe delegate for UI
            this.Invoke((MethodInvoker)delegate
            {
                btnBLNext.Enabled = true;
                Application.UseWaitCursor = false;
                // Returning to IDLE lets the state check in btnBLNext_Click pass
                // again on the next attempt.
                blUpdater.state = CodeUpdater.UpdaterStates.IDLE;
                lblBLStatus.Text = blUpdater.StateString();
                DisplayUserMessage("Enter Bootloader Programming Mode Problem: " + ex.Message);
            });
        }
        #endregion next2view


        #region verify
        /// <summary>
        /// Desc:  Click event for button that verifies that the current bootloader image that has been
        /// loaded can be read and is complete.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void mniBLVerifyFirmware_Click(object sender, EventArgs e)
        {
            readerCollection[activeReaderIndex].VerifyBootloaderFirmware(blUpdater);
        }
        #endregion verify


        #region restart
        /// <summary>
        /// Desc:  Restart the application after it has been updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void mniBLRestartApplication_Click(object sender, EventArgs e)
        {
            progbarBLProgramming.Enabled = false;
            Application.UseWaitCursor = true;
            try
            {
                blUpdater.sIPAddress = gIPAddress;
                blUpdater.macAddress = readerCollection[activeReaderIndex].MACAddress;   // its APP heartbeat ends the wait
                // An empty port box is filled with the default and written back, so the user sees
                // the value that was used.
                if (txtBLPortNumber.Text == "")
                    txtBLPortNumber.Text = DEFAULT_FIRMWARE_UPDATER_PORT.ToString();
                blUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch (Exception ex)
            {
                progbarBLProgramming.Enabled = true;
                Application.UseWaitCursor = false;
                DisplayUserMessage("Restart Application setup failed: " + ex.Message);
                return;
            }
            readerCollection[activeReaderIndex].RestartApplication(blUpdater);
        }
        #endregion restart
        #endregion Bootloader Update

        #region Application Firmware Update
        #region browseAppFirmware
        /// <summary>
        /// Desc:  Click event for the Choose Application Firmware File button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnBrowseAppFW_Click(object sender, EventArgs e)
        {
            string scurrentfile = Properties.Settings.Default.UpdaterAppFwFilename.ToString();
            if (scurrentfile != @"")
            {
                try
                {
                    FileInfo objFI = new FileInfo(scurrentfile);
                    objFileDialog.InitialDirectory = objFI.Directory.FullName;
                    objFileDialog.FileName = objFI.Name;
                }
                catch
                {
                }
            }
            objFileDialog.Filter = "Hex Files | *.hex";
            if (objFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtAppFirmwareFilename.Text = objFileDialog.FileName;

                // If the application filename is not the same as what was there that is also a new default.
                if (scurrentfile != txtAppFirmwareFilename.Text)
                {
                    Properties.Settings.Default.UpdaterAppFwFilename = txtAppFirmwareFilename.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }
        #endregion browseAppFirmware


        #region Next2View
        /// <summary>
        /// Application Firmware Update Step 1 - Open the file and go to the view which will allow an application 
        /// update to enter the APP UPD mode
        /// 
        /// Desc:  UI handling to advance to next step of the application firmware update process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnNext_Click(object sender, EventArgs e)
        {

            // Developer view skips the filename check. Index 1 selects the application firmware
            // name for the model.
            if (!developerView)
            {
                // Make sure the correct file is being programmed
                if (!ValidUpgradeCheck(txtAppFirmwareFilename.Text, 1))
                {
                    MessageBox.Show("Mismatch of file and reader." + Environment.NewLine + "Please verify the file before trying again.",
                        "File Mismatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            if (appUpdater.state != AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE)
            {
                messageResult.AppendText("Firmware Updater in invalid state." + Environment.NewLine);
                MessageBox.Show("Firmware Updater in invalid state." + Environment.NewLine +
                    "Click the Reboot button to restart.");
                return;
            }

            btnNext.Enabled = true;

            if (!SetupCommunications(false))
                return;

            appUpdater.sIPAddress = gIPAddress;
            
            try
            {
                // The application flow reads its port from the bootloader port text box as well.
                appUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Problem with port number:" + Environment.NewLine + ex.Message);
                return;
            }
            
            if (txtAppFirmwareFilename.Text == "")
            {
                MessageBox.Show("Please enter the name of the firmware file before proceeding.", "Filename Error");
                return;
            }

            if (!File.Exists(txtAppFirmwareFilename.Text))
            {
                MessageBox.Show("The firmware file you entered doesn't exist.", "Filename Error");
                return;
            }

            // The same prefix rule as the bootloader flow applies: SE or SO is treated as
            // Enterprise.
            appUpdater.bReaderIsEnterprise = ActiveReader.readerType.Substring(0, 2) == "SE" || ActiveReader.readerType.Substring(0, 2) == "SO";

            if (!appUpdater.OpenFile(txtAppFirmwareFilename.Text))
            {
                MessageBox.Show(@"Unable to open the specified file." + Environment.NewLine +
                    appUpdater.ErrorMessage, "Filename Error");
                return;
            }

            if (MessageBox.Show("Are you sure you want to update the reader's firmware?",
                "Confirm Firmware Update", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                // Display a visual indicator to the user that the update is in progress.
                messageResult.Clear();
                messageResult.AppendText(String.Format("Entering Firmware Update Mode on {0}", gIPAddress) + Environment.NewLine);
                lblStatus.Text = "Starting Firmware Updater ...";

                // Disable the update button to prevent double clicking from putting the 
                // reader in the wrong state.
                btnNext.Enabled = false;
                Application.UseWaitCursor = true;

                clearedToUpdate = true;

                // Check if the current firmware on the reader is in bootloader mode.  If not, application mode is already set
                // up to upload code and the download process should start immediately.
                String sOpMode;
                // If there is no selection or OpMode cannot be read, the mode defaults to "APP",
                // so the programming-mode request is still sent.
                try
                {
                    sOpMode = ((SensArrayProperties)lstSensors.SelectedItems[0].Tag).FindItem("OpMode");
                }
                catch
                {
                    sOpMode = "APP";
                }
                if (sOpMode == "APP" || sOpMode == "MER")
                {
                    AsyncReader ar = readerCollection[activeReaderIndex];
                    try
                    {
                        appUpdater.sIPAddress = gIPAddress;
                        appUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);

                        // This is the mirror of the bootloader flow. The shared
                        // BootloaderActionException event must carry only the application handler,
                        // or a failure would reset blUpdater and the bootloader label instead.
                        ar.BootloaderActionException -= new AsyncRFIDReader.SetValueExceptionHandler(BootloaderExceptionHandler);
                        ar.BootloaderActionException -= new AsyncRFIDReader.SetValueExceptionHandler(ApplicationUpdaterExceptionHandler);
                        ar.BootloaderActionException += new AsyncRFIDReader.SetValueExceptionHandler(ApplicationUpdaterExceptionHandler);
                    }
                    catch (Exception ex)
                    {
                        DisplayUserMessage("Problem with application programming setup: " + ex.Message);
                        return;
                    }
                    ar.EnterApplicationProgrammingMode();
                }
            }
            else
            {
                appUpdater.CloseFile();
                this.chkBootstrapCode.Enabled = true;
            }
            
            // The bootstrap checkbox is re-enabled whether or not the update was confirmed, but
            // not after an early return.
            this.chkBootstrapCode.Enabled = true;
        }
        #endregion Next2View

        #endregion

        
        #region UpdateEverything
        #region Browse
        /// <summary>
        /// Desc:  Click event for the Choose Update Configuration File button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnBrowseUpdateConfigFile_Click(object sender, EventArgs e)
        {
            string scurrentfile = Properties.Settings.Default.UpdateConfigFilename;
            if (scurrentfile != @"")
            {
                try
                {
                    FileInfo objFI = new FileInfo(scurrentfile);
                    objFileDialog.InitialDirectory = objFI.Directory.FullName;
                    objFileDialog.FileName = objFI.Name;
                }
                catch
                {
                }
            }
            objFileDialog.Filter = "Cfg Files | *.cfg";
            if (objFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtUpdaterConfigFile.Text = objFileDialog.FileName;
                if (scurrentfile != txtUpdaterConfigFile.Text)
                {
                    Properties.Settings.Default.UpdateConfigFilename = txtUpdaterConfigFile.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }
        #endregion browse


        #region Update
        /// <summary>
        /// Desc:  Click event for Update All button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnUpdateAll_Click(object sender, EventArgs e)
        {
            // check if file exists
            if (!File.Exists(txtUpdaterConfigFile.Text.Trim()))
            {
                MessageBox.Show("Configuration file specified doesn't exist." + Environment.NewLine + "Please check the configuration file before trying again.",
                        "File Mismatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // check if configFile is valid for the reader
            txtUpdateAllProgress.Clear();
            txtUpdateAllProgress.Text = "Checking configuration file ... ";
            // Validation must come before the state machine is built, because it loads jConfigInfo
            // and resolves the step file paths.
            if (!UpdaterFilesAreValid(txtUpdaterConfigFile.Text))
            {
                MessageBox.Show("Configuration file and reader type don't match." + Environment.NewLine + "Please verify the update configuration before trying again.",
                       "File Mismatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtUpdateAllProgress.AppendText("Failed!");
                return;
            }
            else
                txtUpdateAllProgress.AppendText("OK" + Environment.NewLine);


            if (!SetupCommunications(false))
                return;

            
            if (MessageBox.Show("Are you sure you want to update the reader's firmware?", "Confirm Firmware Update", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                messageResult.Clear();
                messageResult.AppendText(String.Format("Updating Firmware on {0}", gIPAddress) + Environment.NewLine);

                // True only when the selected reader currently reports OpMode "UPD".
                bool readerInUpdateMode = ((SensArrayProperties)lstSensors.SelectedItems[0].Tag).FindItem("OpMode") == "UPD";
                firmwareUpdaterStateMachine = new FirmwareUpdaterStateMachine(ActiveReader, gIPAddress, jConfigInfo, readerInUpdateMode);
                // The handler is attached before UpdateAllFirmware starts, so the first IDLE
                // report is not missed. A new state machine is built on every click.
                firmwareUpdaterStateMachine.OnProgressInfoSent += UpdaterProgressHandler;
                ActiveReader.UpdateAllFirmware(firmwareUpdaterStateMachine);
            }
        }

        [Helper]
        private void UpdaterProgressHandler(FirmwareUpdaterStateMachine.UpdaterState state, Object progressInfo)
        {//Invokes the thread safe delegate for UI
            this.Invoke((MethodInvoker)delegate
            {
                switch (state)
                {
                    case FirmwareUpdaterStateMachine.UpdaterState.IDLE:
                        // A null progressInfo marks the start of the whole update and locks the
                        // button. A string marks the start of a single step and resets the bar to
                        // 0 of 100.
                        if (progressInfo == null)
                        {
                            txtUpdateAllProgress.AppendText("Starting update" + Environment.NewLine);
                            txtUpdateAllProgress.AppendText(Environment.NewLine);
                            btnUpdateAll.Enabled = false;
                            Application.UseWaitCursor = true;
                        }
                        else
                        {
                            string stepInfo = (string)progressInfo;
                            txtUpdateAllProgress.AppendText(stepInfo + Environment.NewLine);
                            progbarFwAll.Maximum = 100;
                            progbarFwAll.Value = 0;
                        }
                        break;
                    case FirmwareUpdaterStateMachine.UpdaterState.STARTING_UPLOAD:
                        string sUpdateMode = (string)progressInfo;
                        txtUpdateAllProgress.AppendText(sUpdateMode + Environment.NewLine);
                        break;
                    case FirmwareUpdaterStateMachine.UpdaterState.READY_TO_CONNECT:
                    case FirmwareUpdaterStateMachine.UpdaterState.CONNECTED:
                    case FirmwareUpdaterStateMachine.UpdaterState.ERASED:
                    case FirmwareUpdaterStateMachine.UpdaterState.PROGRAMMED:
                        // Under these states, progressInfo must not be null, because GetType
                        // would throw. An int is written directly to the bar, so it must stay
                        // within 0 and Maximum (100), or the ProgressBar throws
                        // ArgumentOutOfRangeException.
                        if (progressInfo.GetType() == typeof(String))
                        {
                            string executingSteps = (string)progressInfo;
                            txtUpdateAllProgress.AppendText(executingSteps + Environment.NewLine);
                        }
                        else if (progressInfo.GetType() == typeof(int))
                        {
                            int progress = (int)progressInfo;
                            progbarFwAll.Value = progress;
                        }
                            
                        break;
                    case FirmwareUpdaterStateMachine.UpdaterState.FINAL_REBOOT:
                        string updateStepsFin = (string)progressInfo;
                        txtUpdateAllProgress.AppendText(updateStepsFin + Environment.NewLine);
                        break;
                    case FirmwareUpdaterStateMachine.UpdaterState.UPDATER_STEP_COMPLETE:
                        // The step name is upper-cased for display: "bootloader" becomes
                        // "BOOTLOADER update step complete".
                        string updateStepsSucc = ((string)progressInfo).ToUpper();
                        txtUpdateAllProgress.AppendText(updateStepsSucc + " update step complete" + Environment.NewLine + Environment.NewLine);
                        break;
                    case FirmwareUpdaterStateMachine.UpdaterState.WAITING_FOR_OPMODE_SWITCH:
                        string exitUpdateMode = (string)progressInfo;
                        txtUpdateAllProgress.AppendText(exitUpdateMode + Environment.NewLine);
                        break;
                    // Each terminal state (succeeded, failed and internal error) re-enables the
                    // button, clears the wait cursor and hands heartbeats back to the op-mode
                    // handling. Only UPDATE_ERROR also shows a message box.
                    case FirmwareUpdaterStateMachine.UpdaterState.ALL_STEPS_COMPLETE:
                        txtUpdateAllProgress.AppendText("Reader firmware update succeeded" + Environment.NewLine);
                        btnUpdateAll.Enabled = true;
                        Application.UseWaitCursor = false;
                        progbarFwAll.Value = 0;
                        progbarFwAll.Maximum = 100;
                        firmwareUpdaterStateMachine = null;
                        break;
                    case FirmwareUpdaterStateMachine.UpdaterState.UPDATE_ERROR:
                        txtUpdateAllProgress.AppendText(Environment.NewLine);
                        txtUpdateAllProgress.AppendText("*******************************************************" + Environment.NewLine);
                        string sError = (string)progressInfo + Environment.NewLine + "Check reader connections and power, then restart the update.";
                        txtUpdateAllProgress.AppendText("ERROR: " + sError + Environment.NewLine);
                        // This runs inside Invoke, which is synchronous. The thread that raised
                        // the progress event stays blocked until the user dismisses this box.
                        System.Windows.Forms.MessageBox.Show(this, sError, "Firmware Update Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        btnUpdateAll.Enabled = true;
                        Application.UseWaitCursor = false;
                        progbarFwAll.Value = 0;
                        progbarFwAll.Maximum = 100;
                        firmwareUpdaterStateMachine = null;
                        break;
                    case FirmwareUpdaterStateMachine.UpdaterState.INTERNAL_ERROR:
                        txtUpdateAllProgress.AppendText(Environment.NewLine);
                        txtUpdateAllProgress.AppendText("*******************************************************" + Environment.NewLine);
                        string sInternalError = (string)progressInfo;
                        txtUpdateAllProgress.AppendText("ERROR: " + sInternalError + Environment.NewLine);
                        btnUpdateAll.Enabled = true;
                        Application.UseWaitCursor = false;
                        progbarFwAll.Value = 0;
                        progbarFwAll.Maximum = 100;
                        firmwareUpdaterStateMachine = null;
                        break;
                    default:
                        break;
                }


                
            });
        }
        #endregion

        #endregion

        #region Application Firmware update

        #region ExceptionHandler
        /// <summary>
        /// Desc:  Handler to catch any exceptions during the download/programming process
        /// </summary>
        /// <param name="ex"></param>
        [Helper]
        private void ApplicationUpdaterExceptionHandler(Exception ex, string caller)
        {//Invokes the thread safe delegate for UI
            this.Invoke((MethodInvoker)delegate
            {
                btnNext.Enabled = true;
                Application.UseWaitCursor = false;
                // Returning to IDLE lets the state check in btnNext_Click pass
                // again.
                appUpdater.state = CodeUpdater.UpdaterStates.IDLE;
                lblStatus.Text = appUpdater.StateString();
                DisplayUserMessage("Enter Application Programming Mode Problem: " + ex.Message);
            });
        }
        #endregion ExceptionHandler

        #region Verify FW update 
        /// <summary>
        /// Desc:  Click event for button to verify the firmware that has been loaded after programming  
        /// the application firmware.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [UI_Only]
        private void mniVerifyFirmware_Click(object sender, EventArgs e)
        {
            readerCollection[activeReaderIndex].VerifyApplicationFirmware(appUpdater);
        }
        #endregion verify

        #region restart
        /// <summary>
        /// Desc:  Restart the application after it has been updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void mniRestartApplication_Click(object sender, EventArgs e)
        {
            progbarProgramming.Enabled = false;
            Application.UseWaitCursor = true;
            try
            {
                appUpdater.sIPAddress = gIPAddress;
                appUpdater.macAddress = readerCollection[activeReaderIndex].MACAddress;   // its APP heartbeat ends the wait
                // An empty port box is filled with the default and written back to the shared text
                // box.
                if (txtBLPortNumber.Text == "")
                    txtBLPortNumber.Text = DEFAULT_FIRMWARE_UPDATER_PORT.ToString();
                appUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch (Exception ex)
            {
                progbarProgramming.Enabled = true;
                Application.UseWaitCursor = false;
                DisplayUserMessage("Restart Application setup failed: " + ex.Message);
                return;
            }
            readerCollection[activeReaderIndex].RestartApplication(appUpdater);
        }
        #endregion restart
        #endregion Application Firmware update


        #region Module Firmware Update
        #region browseModFirmware 
        /// <summary>
        /// Desc:  Click event for the Choose Module Firmware File button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnBrowseModuleFw_Click(object sender, EventArgs e)
        {
            string scurrentfile = Properties.Settings.Default.UpdaterModFwFilename.ToString();
            if (scurrentfile != @"")
            {
                try
                {
                    FileInfo objFI = new FileInfo(scurrentfile);
                    objFileDialog.InitialDirectory = objFI.Directory.FullName;
                    objFileDialog.FileName = objFI.Name;
                }
                catch
                {
                }
                // After the try, the dialog's file name is set to the full stored path, which
                // replaces the bare name set above.
                objFileDialog.FileName = scurrentfile;
            }
            objFileDialog.Filter = "Bin Files | *.bin";
            if (objFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtModuleFirmwareFilename.Text = objFileDialog.FileName;

                // If the module filename is not the same as what was there that is also a new default.
                if (scurrentfile != txtModuleFirmwareFilename.Text)
                {
                    Properties.Settings.Default.UpdaterModFwFilename = txtModuleFirmwareFilename.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }
        #endregion browseModFirmware

        #region Update
        /// <summary>
        /// Desc:  Click event for the Update Module Firmware button - informs the user that module
        /// firmware updates are not available.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnUpdateModuleFw_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Module firmware update for the MTI module needs to be coded." + Environment.NewLine +
                "Module firmware updates for the M701 have been disabled.");
        }
        #endregion
        #endregion Module Firmware Update


        #region ViewHFreqTable
        /// <summary>
        /// Desc:  Click event for the Save Table to File button - allows the file to be saved to file of  
        /// user's choosing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mniSaveToFile_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            SaveFileDialog savefile = new SaveFileDialog();
            // set filters - this can be done in properties as well
            savefile.Filter = "Txt file (*.txt)|*.txt|All files (*.*)|*.*";
            // FilterIndex is 1-based, so 1 selects the "Txt file" entry.
            savefile.FilterIndex = 1;
            savefile.RestoreDirectory = true;
            savefile.Title = "Save Hopping Frequency Table";
            // this saves each list item to its own line in the file
            if (savefile.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    StreamWriter saveData = new StreamWriter(savefile.FileName);
                    // Each list entry is written on its own line using its ToString text, in the
                    // order shown in the list.
                    for (int i = 0; i < lstHoppingFrequencies.Items.Count; i++)
                    {
                        saveData.WriteLine(lstHoppingFrequencies.Items[i].ToString());
                    }
                    saveData.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

        }
        #endregion ViewHFreqTable

        #region TagReadToFile

        /// <summary>
        /// Desc:  Tag Read To File - allows user to target a folder to save a text file containing the tag
        /// read information.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnBrowseForTagSaveFolder_Click(object sender, EventArgs e)
        {
            string scurrentfolder = Properties.Settings.Default.TagRecordingFolder.ToString();

            FolderBrowserDialog objBrowseForFolder = new FolderBrowserDialog();
            objBrowseForFolder.Description = "Select folder where tag information is to be saved.";
            objBrowseForFolder.ShowNewFolderButton = true;
            // With no stored folder the dialog starts in the user's Documents folder.
            if (scurrentfolder == "")
                objBrowseForFolder.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            else
                objBrowseForFolder.SelectedPath = scurrentfolder;

            if (objBrowseForFolder.ShowDialog() == DialogResult.OK)
            {
                txtTagSaveFolder.Text = objBrowseForFolder.SelectedPath;
                if (scurrentfolder != txtTagSaveFolder.Text)
                {
                    Properties.Settings.Default.TagRecordingFolder = txtTagSaveFolder.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }
        #endregion TagReadToFile

        #region Engineering Functions

        #region WatchDogTimer

        /// <summary>
        /// Desc:  Button click event to test the operation of the WDT
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [FunctionGroup("Engineering Test Functions")]
        [Reworked]
        private void btnTestWDT_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            txtEngineeringMessages.AppendText(String.Format("TESTING WDT for {0}", gIPAddress) + Environment.NewLine);
            readerCollection[activeReaderIndex].TestWatchDogTimer();
        }
        #endregion WatchDogTimer

        #region VerifyBogusResponse
        /// <summary>
        /// Verify reader responds with the correct response to a message that doesn't exist
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnSendBogusMessage_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            string message = txtInvalidCommandCode.Text;
            // An empty code is refused. Any other text is sent exactly as typed, without trimming.
            if (message == "")
            {
                MessageBox.Show("Please enter a code to test.");
                return;
            }
            readerCollection[activeReaderIndex].CheckBogusMessageCorrectResponse(message);
        }

        #endregion decide response
        #endregion Engineering Functions

        #region Additional Functions

        #region ConnectedAntennas

        /// <summary>
        /// Desc:  Handler for Get Connected Antennas
        /// </summary>
        /// <param name="status"></param>
        /// <param name="antennaIsConnected"></param>
        [Helper]
        private void DisplayConnectedAntennas(RFID.Reader.RFIDStatus status, bool[] antennaIsConnected, string caller)
        {

            // connectedAntennasG must be at least as long as antennaIsConnected. Any extra entries
            // keep their previous values.
            for (int i = 0; i < antennaIsConnected.Length; i++)
                connectedAntennasG[i] = antennaIsConnected[i];
        }
        #endregion ConnectedAntennas


        #region ResetI2CBus
        /// <summary>
        /// Desc:  Function for button to reset the I2C Bus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnResetI2CBus_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            // An empty message separates this reset from earlier output.
            DisplayEngineeringMessage("");
            DisplayEngineeringMessage(String.Format("Resetting I2C Bus on {0}", gIPAddress));
            readerCollection[activeReaderIndex].ResetI2CBus();
        }
        #endregion ResetI2CBus

        #region SetModuleEnabledState
        /// <summary>
        /// Set the module enabled state on the reader - this only works for a 
        /// SensArray Enterprise
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void btnSetModuleEnabledState_Click(object sender, EventArgs e)
        {
            
            if (!SetupCommunications(false))
                return;
            DisplayEngineeringMessage(String.Format("Setting Module Enabled state on {0}", gIPAddress));
            readerCollection[activeReaderIndex].SetModuleEnabledState(chkModuleEnabled.Checked);
        }
        #endregion SetModuleEnabledState

        #region PoECounts
        [Reworked]
        private void btnGetPoECounts_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            DisplayEngineeringMessage(String.Format("Getting PoE Counts for {0}", gIPAddress));
            readerCollection[activeReaderIndex].GetPoECounts();

        }
        [Helper]
        private void DisplayPoECounts(RFID.Reader.RFIDStatus status, byte[] poeCounts, string caller)
        {
            // Byte 0 is the 48VDC count and bytes 1 to 4 are PoE channels 0 to 3, so at least five
            // bytes are required. For example, {3,0,1,0,2} prints "48VDC: 3" and then "PoE Ch 0:
            // 0" through "PoE Ch 3: 2".
            DoInvokedUpdate(delegate(byte[] x)
            {
                DisplayEngineeringMessage("48VDC: " + x[0]);
                for (int i = 1; i < 5; i++)
                {
                    DisplayEngineeringMessage("PoE Ch " + (i-1) + ": " + x[i]);
                }

            }, poeCounts);
        }
        #endregion PoECounts
        #endregion Additional Functions
    }
}

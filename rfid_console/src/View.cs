/*
 * Shared control logic for every view on the SensArray form. Subclasses implement Open and Close,
 * and the public helpers switch form controls on and off by reader idleness, AutoSens state,
 * select mode, reader model, module type with its firmware build string, and antenna connection.
 * All of them act on the single form passed to the constructor. UpdateConnectedAntennas routes
 * each label change through the form's Invoke, so it can run off the UI thread and still set its
 * result. The other helpers write controls directly, which Windows Forms allows only on the UI
 * thread.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace rfid_console
{
    public abstract class View
    {
        /// <summary>
        /// The form every method reads and writes. It is set once in the constructor and used by
        /// subclasses to add and remove their tab pages.
        /// </summary>
        protected SensArray sensArrayForm;

        /// <summary>
        /// With activate true a view applies itself fully. The derived views shown call their base
        /// with false, so the base adds its pages but skips its menu check and tab selection.
        /// </summary>
        public abstract void Open(bool activate = true);

        public abstract void Close();

        public View(SensArray theForm)
        {
            sensArrayForm = theForm;
        }

        /// <summary>
        /// Enables the listed tabs and controls only when idle is true. The Antenna Sequence and
        /// RFID Power pages of the RFID setup tabs keep their current state.
        /// </summary>
        public void SetTagInventoryView(bool idle)
        {
            // The button captions tell which read is in progress, and the other start button is
            // disabled. When idle is true both buttons are re-enabled below, so this exclusion
            // only lasts when idle is false.
            if (sensArrayForm.btnReadContinuous.Text == "Stop")
            {
                sensArrayForm.btnReadConcurrently.Enabled = false;
            }
            else if (sensArrayForm.btnReadConcurrently.Text == "Stop Concurrent Read")
            {
                sensArrayForm.btnReadContinuous.Enabled = false;
            }

            if (idle)
            {
                sensArrayForm.btnReadConcurrently.Enabled = true;
                sensArrayForm.btnReadContinuous.Enabled = true;
            }

            // These are set through the form's fields rather than through a tab collection, so
            // pages such as tpgCertification, tpgUpdates and tpgPoE follow idle even while a view
            // has detached them.
            sensArrayForm.tpgCertification.Enabled = idle;
            sensArrayForm.tpgNetwork.Enabled = idle;
            sensArrayForm.tpgEPIC.Enabled = idle;
            sensArrayForm.tpgUpdates.Enabled = idle;
            sensArrayForm.tpgUpdatesNew.Enabled = idle;
            sensArrayForm.gbx24VControl.Enabled = idle;
            sensArrayForm.tpgCommissionTags.Enabled = idle;
            sensArrayForm.tpgPoE.Enabled = idle;
            sensArrayForm.tpgSaveToFile.Enabled = idle;
            sensArrayForm.btnShowNotifications.Enabled = idle;
            sensArrayForm.btnClearNotificationList.Enabled = idle;
            sensArrayForm.btnSaveCurrentConfiguration.Enabled = idle;
            sensArrayForm.btnRestoreSavedConfig.Enabled = idle;
            sensArrayForm.btnResetToDefaultConfig.Enabled = idle;
            sensArrayForm.btnCheckTemperature.Enabled = idle;
            sensArrayForm.txtStopAfter.Enabled = idle;
            sensArrayForm.chkDetailedView.Enabled = idle;
            sensArrayForm.chkDispPC.Enabled = idle;
            sensArrayForm.chkDispXpc1.Enabled = idle;
            sensArrayForm.txtReaderDwellTime.Enabled = idle;

            // Pages are recognised by their Name string, so renaming tpgAntSeq or tpgRFIDPower
            // would make them follow idle too.
            foreach (TabPage page in sensArrayForm.tabctlRfidSetup.TabPages)
            {
                if (!page.Name.Equals("tpgAntSeq") && !page.Name.Equals("tpgRFIDPower"))
                {
                    page.Enabled = idle;
                }
            }

            // Only pages currently attached to the collection are touched. A page removed by a
            // view keeps its old Enabled state until it is added back and this method runs again.
            foreach (TabPage page in sensArrayForm.tabctlProduction.TabPages)
            {
                page.Enabled = idle;
            }

            foreach (TabPage page in sensArrayForm.tabctlAdvanced.TabPages)
            {
                page.Enabled = idle;
            }

            sensArrayForm.tabctlEpicMultiSelect.Enabled = idle;
        }

        /// <summary>
        /// Start and stop controls are kept mutually exclusive. True enables only the stop button
        /// and the pause interval box; false enables only the start, program, connection and
        /// startup-state controls.
        /// </summary>
        public void SetAutoSensRunningActiveControls(bool _bAutoSensRunning)
        {
            sensArrayForm.btnStartAutoSens.Enabled = !_bAutoSensRunning;
            sensArrayForm.btnStopAutomode.Enabled = _bAutoSensRunning;
            sensArrayForm.btnSetAutoSensProgram.Enabled = !_bAutoSensRunning;
            sensArrayForm.btnSetConnectionInfo.Enabled = !_bAutoSensRunning;
            sensArrayForm.btnSetAutoSensStartupState.Enabled = !_bAutoSensRunning;
            sensArrayForm.txtConnectionURL.Enabled = !_bAutoSensRunning;
            sensArrayForm.txtAutoSensProgram.Enabled = !_bAutoSensRunning;
            sensArrayForm.chkAutoSensStartupState.Enabled = !_bAutoSensRunning;
            sensArrayForm.cbxAutoSensPauseInterval.Enabled = _bAutoSensRunning;

            // The wait cursor is cleared whichever state was passed.
            sensArrayForm.UseWaitCursor = false;
        }

        public void SetExtraSelectModeVisibility()
        {
            // The three post-select boxes are editable only in the read-before-select and
            // select-before-read modes. Standard or any other mode disables them.
            bool showExtraSelectSettings = sensArrayForm.radReadB4Select.Checked || sensArrayForm.radSelectB4Read.Checked;

            sensArrayForm.nudPostSelectsPerCycle.Enabled = showExtraSelectSettings;
            sensArrayForm.nudPostSelectCycleCount.Enabled = showExtraSelectSettings;
            sensArrayForm.nudPostSelectInterval.Enabled = showExtraSelectSettings;
        }

        public void SetModelDependentFieldVisibility(SensArrayProperties properties)
        {
            // An empty model name skips both updates, so the picture and GPIO boxes keep their
            // previous state.
            string model = properties.GetModelName();
            if (model != "")
            {
                SetReaderPictureByModel(model);
                SetGPIOsByModel(model);
            }
        }

        /// <summary>
        /// Gpi3/4 and Gpo 3/4 aren't available on SX models
        /// </summary>
        /// <param name="model"></param>
        private void SetGPIOsByModel(string model)
        {
            // All eight boxes are shown first, so moving from an SX11480 to another model brings
            // back GPI3/4 and GPO3/4.
            foreach (CheckBox chk in new CheckBox[] { sensArrayForm.chkGPI1, sensArrayForm.chkGPI2, sensArrayForm.chkGPI3, sensArrayForm.chkGPI4, sensArrayForm.chkGPO1, sensArrayForm.chkGPO2, sensArrayForm.chkGPO3, sensArrayForm.chkGPO4 })
            {
                chk.Visible = true;
            }

            if (model == "SX11480")
            {
                sensArrayForm.chkGPI3.Visible = false;
                sensArrayForm.chkGPI4.Visible = false;
                sensArrayForm.chkGPO3.Visible = false;
                sensArrayForm.chkGPO4.Visible = false;
            }
        }

        public void EnableEpicTab()
        {
        }

        public void SetReaderPictureByModel(string model)
        {
            if (model == "")
            {
                return;
            }

            // The status strip item is written first and lblModel copies it, so both carry the
            // same text.
            sensArrayForm.tsReaderModelNumber.Text = model;
            sensArrayForm.lblModel.Text = sensArrayForm.tsReaderModelNumber.Text;

            // Every picture is hidden before the switch, so at most one shows afterwards. S33111
            // and SP13350 share the Plus picture, while SO21000 and any model not listed leave all
            // five hidden.
            foreach (PictureBox pic in new PictureBox[] { sensArrayForm.picSensArray,
                    sensArrayForm.picSensArrayPlus,
                    sensArrayForm.picSensArrayEnterprise,
                    sensArrayForm.picSensX,
                    sensArrayForm.picSensArrayOnePro })
            {
                pic.Visible = false;
            }

            switch (model)
            {
                case "S33111":
                    sensArrayForm.picSensArrayPlus.Visible = true;
                    return;

                case "S32000":
                    sensArrayForm.picSensArray.Visible = true;
                    return;

                case "SO21000":
                    return;

                case "SO21330":
                    sensArrayForm.picSensArrayOnePro.Visible = true;
                    return;

                case "SP13350":
                    sensArrayForm.picSensArrayPlus.Visible = true;
                    return;

                case "SE24370":
                    sensArrayForm.picSensArrayEnterprise.Visible = true;
                    return;

                case "SX11480":
                    sensArrayForm.picSensX.Visible = true;
                    return;
            }
        }

        /// <summary>
        /// Shows/hides fields on General Config by module type.
        /// </summary>
        /// <param name="modType"></param>
        public void SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE modType, string sBuildNumber)
        {
            // Engineering modules get the module firmware update page and lose the AutoSens tab;
            // every other type gets the reverse. The Contains checks stop either page from being
            // added twice when this runs again.
            if (modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING)
            {
                if (!sensArrayForm.tabUpdateOptions.TabPages.Contains(sensArrayForm.tpgUpdateModFW))
                {
                    sensArrayForm.tabUpdateOptions.TabPages.Add(sensArrayForm.tpgUpdateModFW);
                }

                if (sensArrayForm.tabctlTopLevel.TabPages.Contains(sensArrayForm.tpgAutoSens))
                {
                    sensArrayForm.tabctlTopLevel.TabPages.Remove(sensArrayForm.tpgAutoSens);
                }
            }
            else
            {
                if (sensArrayForm.tabUpdateOptions.TabPages.Contains(sensArrayForm.tpgUpdateModFW))
                {
                    sensArrayForm.tabUpdateOptions.TabPages.Remove(sensArrayForm.tpgUpdateModFW);
                }

                if (!sensArrayForm.tabctlTopLevel.TabPages.Contains(sensArrayForm.tpgAutoSens))
                {
                    sensArrayForm.tabctlTopLevel.TabPages.Add(sensArrayForm.tpgAutoSens);
                }
            }


            if (modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING_NO_REGION)
            {
                //Add GPS Advanced Config Tab
                if (!sensArrayForm.tabctlConfigurationPages.TabPages.Contains(sensArrayForm.tpgGPS))
                {
                    // IndexOf returns -1 when tpgGPIO is not attached, so index becomes 0 and GPS
                    // goes first. Otherwise GPS lands right after GPIO.
                    int index = sensArrayForm.tabctlConfigurationPages.TabPages.IndexOf(sensArrayForm.tpgGPIO) + 1;
                    sensArrayForm.tabctlConfigurationPages.TabPages.Insert(index, sensArrayForm.tpgGPS);
                }

                //Add IMU Advanced Config Tab
                if (!sensArrayForm.tabctlConfigurationPages.TabPages.Contains(sensArrayForm.tpgIMU))
                {
                    // The build is compared as a string with the culture-aware CompareTo, which
                    // follows version order only while builds keep the same fixed-width layout.
                    // For example "C.21.03.00.00" passes and "C.20.12.31.00" does not.
                    if (sBuildNumber.CompareTo("C.21.02.01.01") >= 0)
                    {
                        // IMU goes right after GPS, which the step above has just made sure is
                        // attached.
                        int index = sensArrayForm.tabctlConfigurationPages.TabPages.IndexOf(sensArrayForm.tpgGPS);
                        sensArrayForm.tabctlConfigurationPages.TabPages.Insert(index + 1, sensArrayForm.tpgIMU);
                    }
                }
                else if (sensArrayForm.tabctlConfigurationPages.TabPages.Contains(sensArrayForm.tpgIMU) && sBuildNumber.CompareTo("C.21.02.01.01") < 0)
                {
                    // An attached IMU page is dropped when the build sorts below the threshold, so
                    // the page follows the build each time this runs.
                    sensArrayForm.tabctlConfigurationPages.TabPages.Remove(sensArrayForm.tpgIMU);
                }

                // If the user has radSelectB4Read selected then we want to switch that in favor of standard
                // because radSelectB4Read isn't supported by this module.
                if (sensArrayForm.radSelectB4Read.Checked) sensArrayForm.radStdMode.Checked = true;
                //Hide "Select Before Read" radio box, and AutoSens timing controls
                sensArrayForm.radSelectB4Read.Visible = false;
                sensArrayForm.lblAutoSensPause.Visible = false;
                sensArrayForm.cbxAutoSensPauseInterval.Visible = false;
                sensArrayForm.gbxAutoSensStartupState.Visible = false;
                //Resize the Program selection groupbox to be equal in width to the connection groupbox
                sensArrayForm.gbxAutoResumeCtls.Width = sensArrayForm.gbxAutoSensProgram.Width;

                // not all FW versions support IPV4 read operation for engineering module
                sensArrayForm.chkKeepIPV4Setup.Visible = false;
            }
            else
            {
                //Remove GPS Advanced Config Tab
                if (sensArrayForm.tabctlConfigurationPages.TabPages.Contains(sensArrayForm.tpgGPS))
                {
                    // Any other module type loses the GPS page here and the IMU page below,
                    // regardless of build string.
                    sensArrayForm.tabctlConfigurationPages.TabPages.Remove(sensArrayForm.tpgGPS);
                }

                //Remove IMU Advanced Config Tab
                if (sensArrayForm.tabctlConfigurationPages.TabPages.Contains(sensArrayForm.tpgIMU))
                {
                    sensArrayForm.tabctlConfigurationPages.TabPages.Remove(sensArrayForm.tpgIMU);
                }

                //Show "Select Before Read" radio box and AutoSens timing controls
                sensArrayForm.radSelectB4Read.Visible = true;
                sensArrayForm.lblAutoSensPause.Visible = true;
                sensArrayForm.cbxAutoSensPauseInterval.Visible = true;
                sensArrayForm.gbxAutoSensStartupState.Visible = true;
                //Resize the Program selection groupbox to be equal in width to the connection groupbox
                sensArrayForm.gbxAutoResumeCtls.Width = sensArrayForm.gbxAutoSensConnection.Width;

                //Ensure EPIC Config tab is visible for other module types
                if (!sensArrayForm.tabctlConfigurationPages.TabPages.Contains(sensArrayForm.tpgEPIC))
                {
                    // If tpgNetwork is not attached, idx is -1 and EPIC is inserted first.
                    // Otherwise it goes right after Network.
                    int idx = sensArrayForm.tabctlConfigurationPages.TabPages.IndexOf(sensArrayForm.tpgNetwork);
                    sensArrayForm.tabctlConfigurationPages.TabPages.Insert(idx + 1, sensArrayForm.tpgEPIC);
                }

                // Only UHF modules change the IPV4 check box in this branch. Other types keep
                // whatever visibility it last had.
                if (modType == RFID.Reader.MODULE_TYPE.MODULE_UHF)
                {
                    // The last two characters are cut before comparing, so "B.23.01.11.26" becomes
                    // "B.23.01.11." and, being equal to the threshold, shows the box. A build
                    // string shorter than two characters makes Substring throw
                    // ArgumentOutOfRangeException.
                    if (sBuildNumber.Substring(0, sBuildNumber.Length - 2).CompareTo("B.23.01.11.") >= 0) // Last two are always 26 or 51
                    {
                        sensArrayForm.chkKeepIPV4Setup.Visible = true;
                    }
                    else
                    {
                        sensArrayForm.chkKeepIPV4Setup.Visible = false;
                    }
                }
            }

            //Randt Waveform Groupbox
            sensArrayForm.gbxRandomDataPulseTime.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);
            // These groups are usable on every module type except engineering. The frequency
            // hopping table below is the opposite, enabled only on engineering modules.
            sensArrayForm.gbxTransmitRandom.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);
            sensArrayForm.gbxAntTestConfig.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);
            sensArrayForm.gbxCWMode.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);
            sensArrayForm.btnSetToRegionOpMode.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);

            // Disable FHT GroupBox for EA modules
            sensArrayForm.gbxFreqHoppingTable.Enabled = (modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);

            // Disable locator signal groupbox for XPortal modules
            sensArrayForm.gbxLocatorSignal.Visible = !(modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING_NO_REGION);

            // module specific commands
            sensArrayForm.gbxModuleCommands.Visible = (modType != RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);

            // Status info
            // Disable as its component button is causing ESD issues when somebody hits Get Config rapidly.
            sensArrayForm.gbxGetFirmwareStateInfo.Visible = false;

            // AFEC Group Box
            sensArrayForm.gbxAFECSettings.Visible = (modType != RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);

            // GPS Info
            sensArrayForm.pnlOverviewGPSInfo.Visible = (modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING_NO_REGION);

            // Wi-Fi setup
            if (modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING_NO_REGION)
            {
                // The Wi-Fi box takes the SNTP box's position. For this module type the SNTP step
                // below always hides that box, so the two never show together.
                sensArrayForm.gbxConfigureWiFi.Location = sensArrayForm.gbxSntpSetup.Location;
                sensArrayForm.gbxConfigureWiFi.Visible = true;
            }
            else
            {
                sensArrayForm.gbxConfigureWiFi.Visible = false;
            }

            // SNTP setup
            if (modType == RFID.Reader.MODULE_TYPE.MODULE_UHF && sBuildNumber.EndsWith("51"))
            {
                // Only UHF builds ending in "51" can show SNTP, and only when the whole string
                // sorts after "B.21.03.31.00". A build equal to that string stays hidden.
                sensArrayForm.gbxSntpSetup.Visible = sBuildNumber.CompareTo("B.21.03.31.00") > 0;
            }
            else
            {
                sensArrayForm.gbxSntpSetup.Visible = false;
            }

            // Gaptime
            sensArrayForm.txtGapTime.Visible = sensArrayForm.lblGapTime.Visible = (modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING);

            // Remove unwanted modes from Link Parameters combobox
            sensArrayForm.cbxLinkParameters.Items.Clear();
            // The list is rebuilt from modeList on every call, so the removal below does not add
            // up over repeated calls.
            sensArrayForm.cbxLinkParameters.Items.AddRange(sensArrayForm.modeList.Select(x => x.modeName).ToArray());

            if (modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING)
            {
                // The third mode is removed by position, so modeList needs at least three entries
                // or RemoveAt throws.
                sensArrayForm.cbxLinkParameters.Items.RemoveAt(2);
            }

            // The selection returns to the first mode on each call, whatever was chosen before.
            sensArrayForm.cbxLinkParameters.SelectedIndex = 0;

            //Set the text on RFID Setup and Antenna sequence page.
            string[] antText;
            // Engineering and UHF modules number ports from an internal port at index 0, then
            // Antenna 1 to 3. Other types label the same four indexes Antenna 1 to 4. Only the
            // label text changes, not the index.
            if (modType == RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING || modType == RFID.Reader.MODULE_TYPE.MODULE_UHF)
            {
                antText = new string[] { "Int", "Ant 1", "Ant 2", "Ant 3" };

                sensArrayForm.lblStatusAnt0Title.Text = "Internal";
                sensArrayForm.lblStatusAnt1Title.Text = "Antenna 1";
                sensArrayForm.lblStatusAnt2Title.Text = "Antenna 2";
                sensArrayForm.lblStatusAnt3Title.Text = "Antenna 3";

                sensArrayForm.lblPowerPort0.Text = "Internal";
                sensArrayForm.lblPowerPort1.Text = "Antenna 1";
                sensArrayForm.lblPowerPort2.Text = "Antenna 2";
                sensArrayForm.lblPowerPort3.Text = "Antenna 3";

                // The 24 V control group shows only for these two types, and GPS info only for the
                // others.
                sensArrayForm.gbx24VControl.Visible = true;

                sensArrayForm.gbxGPSInfo.Visible = false;
            }
            else
            {
                antText = new string[] { "Ant 1", "Ant 2", "Ant 3", "Ant 4" };

                sensArrayForm.lblStatusAnt0Title.Text = "Antenna 1";
                sensArrayForm.lblStatusAnt1Title.Text = "Antenna 2";
                sensArrayForm.lblStatusAnt2Title.Text = "Antenna 3";
                sensArrayForm.lblStatusAnt3Title.Text = "Antenna 4";

                sensArrayForm.lblPowerPort0.Text = "Antenna 1";
                sensArrayForm.lblPowerPort1.Text = "Antenna 2";
                sensArrayForm.lblPowerPort2.Text = "Antenna 3";
                sensArrayForm.lblPowerPort3.Text = "Antenna 4";

                sensArrayForm.gbx24VControl.Visible = false;

                sensArrayForm.gbxGPSInfo.Visible = true;
            }

            // Update the items in the combobox while keeping the selection
            for (int i = 0; i < sensArrayForm.cbxSeq.Length; i++)
            {
                // The selected index is saved, the items relabelled, and the index reapplied
                // through the new text; -1 means no selection and is left alone. Index 1 shows
                // "Ant 1" on UHF but "Ant 2" elsewhere. antText has four entries, so each box must
                // hold no more than four items.
                int index = sensArrayForm.cbxSeq[i].SelectedIndex;
                for (int j = 0; j < sensArrayForm.cbxSeq[i].Items.Count; j++)
                {
                    sensArrayForm.cbxSeq[i].Items[j] = antText[j];
                }
                if (index >= 0)
                {
                    sensArrayForm.cbxSeq[i].Text = antText[index];
                }
            }

            // Update the items in the combobox while keeping the selection
            int selectedAnt = sensArrayForm.cbxPortLossAntennaNumber.SelectedIndex;
            // Same relabelling for the port loss antenna selector, with the same four-item limit.
            for (int j = 0; j < sensArrayForm.cbxPortLossAntennaNumber.Items.Count; j++)
            {
                sensArrayForm.cbxPortLossAntennaNumber.Items[j] = antText[j];
            }
            if (selectedAnt >= 0)
            {
                sensArrayForm.cbxPortLossAntennaNumber.Text = antText[selectedAnt];
            }
        }

        /// <summary>
        /// Sets the indicator visual for the specified antenna(s)
        /// </summary>
        /// <param name="connectedAntennasArg">Connected antennas structure</param>
        /// <param name="antennaSequenceArg">Array data type of the antenna sequence</param>
        /// <returns>Returns true if incorrect antenna is selected in the antenna sequence while that port is not connected </returns>
        public bool UpdateConnectedAntennas(bool[] connectedAntennasArg, byte[] antennaSequenceArg)
        {
            // Only written inside an Invoke delegate. Invoke waits for the UI thread to run it, so
            // any change is in place before the return.
            bool badAntennaSelection = false;

            // Port i is matched against sequence bytes equal to i, and its label is found by the
            // name "lblStatusAnt" plus i, so the array index must match the label suffix.
            // Connected and in the sequence gives green. Connected but not in the sequence gives
            // white with green text. In the sequence but not connected gives red, which flags a
            // bad selection. Neither gives silver.
            for (int i = 0; i < connectedAntennasArg.Length; i++)
            {
                // With an empty sequence neither inner loop runs, so no label changes and false is
                // returned.
                if (connectedAntennasArg[i] == true)
                {
                    // Port is connected
                    for (int j = 0; j < antennaSequenceArg.Length; j++)
                    {
                        // Is the Antenna Sequence containing this port?
                        if (antennaSequenceArg[j] == i)
                        {
                            // Seq contains the port; turn it green
                            sensArrayForm.Invoke(new MethodInvoker(
                            delegate ()
                            {
                                // Invoke runs the delegate before returning, so the captured i
                                // still holds this port's index. Find searches nested controls and
                                // [0] takes the first match. If no label has that name, the
                                // indexing throws and Invoke passes the exception back to the
                                // caller.
                                this.sensArrayForm.Controls.Find("lblStatusAnt" + i.ToString(), true)[0].BackColor = Color.FromName("Green");
                                this.sensArrayForm.Controls.Find("lblStatusAnt" + i.ToString(), true)[0].ForeColor = Color.Transparent;
                            }));

                            break; // Stop checking antennaSequence for this port
                        }
                        // Port is connected, but not in the sequence.  (Useful if user is trying to set up a sequence)
                        else if (j == (antennaSequenceArg.Length - 1))
                        {
                            // Reached only on the last entry, so no entry in the sequence names
                            // this port.
                            sensArrayForm.Invoke(new MethodInvoker(
                            delegate ()
                            {
                                this.sensArrayForm.Controls.Find("lblStatusAnt" + i.ToString(), true)[0].BackColor = Color.FromName("White");
                                this.sensArrayForm.Controls.Find("lblStatusAnt" + i.ToString(), true)[0].ForeColor = Color.FromName("Green");
                            }));
                            break;
                        }

                    } // for
                }
                else // port is not connected
                {
                    // Is the Antenna Sequence containing this port?
                    for (int j = 0; j < antennaSequenceArg.Length; j++)
                    {
                        if (antennaSequenceArg[j] == i)
                        {
                            // Port is not connected, but sequence contains port.  Turn it red.
                            sensArrayForm.Invoke(new MethodInvoker(
                            delegate ()
                            {
                                this.sensArrayForm.Controls.Find("lblStatusAnt" + i.ToString(), true)[0].BackColor = Color.FromName("Red");
                                this.sensArrayForm.Controls.Find("lblStatusAnt" + i.ToString(), true)[0].ForeColor = Color.Transparent;

                                // A single red port is enough to make the method return true.
                                badAntennaSelection = true;
                            }));
                            break;
                        }
                        else if (j == (antennaSequenceArg.Length - 1))
                        {
                            // Port is dead and sequence doesn't contain the port.  Turn it silver - default.
                            sensArrayForm.Invoke(new MethodInvoker(
                            delegate ()
                            {
                                // Silver is the default look for a port that is neither connected
                                // nor in the sequence.
                                this.sensArrayForm.Controls.Find("lblStatusAnt" + i.ToString(), true)[0].BackColor = Color.FromName("Silver");
                                this.sensArrayForm.Controls.Find("lblStatusAnt" + i.ToString(), true)[0].ForeColor = Color.Transparent;
                            }));
                            break;
                        }


                    } // for
                }
            } // for
            return badAntennaSelection;
        } // function
    }
}

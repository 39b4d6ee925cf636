/*
 * Lets the user read and change settings on the active RFID reader: Gen2 and RF-mode parameters,
 * EPIC, reader name and configuration, PoE switches, GPIO and 24 V outputs, temperature alerts,
 * saved configurations, antenna sequence, status readings and bootloader or bootstrap selection.
 * Every button handler calls SetupCommunications(false) and quits if it fails, then checks the
 * inputs and sends requests to the active reader. Most set requests are followed by the matching
 * get. Replies come back through the Display helpers, which take a status, a payload and the
 * caller name, and write the payload into controls through Invoke or DoInvokedUpdate. Several
 * pieces of state are shared between these paths: modeList, antennaSequenceG, the selected sensor
 * item's Tag, and button captions, which act as flags for the EPIC toggle and for whether a read
 * is running.
 */
#region SensArray
using System;
using System.Windows.Forms;
using RFID.Reader;
using AsyncRFIDReader;
using System.Linq;

namespace rfid_console
{
    public partial class SensArray : System.Windows.Forms.Form
    {

        #region Support_GPONTs

        /// <summary>
        /// Sets the GEN2 parameters of the reader with current values.
        /// </summary>
        [Reworked]
        private void btnSetGen2Params_Click(object sender, EventArgs e)
        {
            // Nothing is packed or sent unless communications with the active reader can be set
            // up.
            if (!SetupCommunications(false))
                return;

            // The reader takes an 8-byte Gen2 block. Bytes 0 to 3 are filled from the combo boxes
            // below, and bytes 4 to 7 stay zero.
            byte[] gen2_setting = new byte[8];

            // The Q range checks apply only when the algorithm combo is at index 1. Any other
            // choice sends the Q fields unchecked.
            if (cbxAlgorithm.SelectedIndex == 1)
            {
                // confirm that maximum Q is greater or equal to minimum Q
                if (cbxMaxQ.SelectedIndex < cbxMinQ.SelectedIndex)
                {
                    MessageBox.Show("Max Q must be larger than Min Q");
                    return;
                }
                // The start Q value sent is the combo index plus one, and it must lie within the
                // min and max indexes. For example, with min 2 and max 5, start index 3 gives 4,
                // which passes.
                if (cbxStartQ.SelectedIndex + 1 < cbxMinQ.SelectedIndex ||
                    cbxStartQ.SelectedIndex + 1 > cbxMaxQ.SelectedIndex)
                {
                    MessageBox.Show("Start Q must be greater than Min Q and less than Max Q");
                    return;
                }
            }
            // Byte 0 holds the algorithm index in its low bits, truncate at bit 1, action from bit
            // 2 and target from bit 5.
            gen2_setting[0] |= (byte)cbxAlgorithm.SelectedIndex;
            // Byte 1 packs start Q (index + 1) in the high nibble and min Q in the low nibble. For
            // example, start index 3 and min index 2 give 0x42.
            gen2_setting[1] |= (byte)((cbxStartQ.SelectedIndex + 1) << 4);
            gen2_setting[1] |= (byte)cbxMinQ.SelectedIndex;
            // Byte 2 carries max Q in its high nibble. DR at bit 3, M at bits 1 to 2 and TRext at
            // bit 0 are ORed in further down.
            gen2_setting[2] |= (byte)(cbxMaxQ.SelectedIndex << 4);
            // Byte 3 gets the link frequency index in its low bits. Q target, session and Sel are
            // ORed in above it further down.
            gen2_setting[3] |= (byte)cbxLinkFreq.SelectedIndex;

            gen2_setting[0] |= (byte)(cbxTarget.SelectedIndex << 5);
            gen2_setting[0] |= (byte)(cbxAction.SelectedIndex << 2);
            gen2_setting[0] |= (byte)(cbxTruncate.SelectedIndex << 1);

            gen2_setting[3] |= (byte)(cbxGen2Session.SelectedIndex << 4);
            // Q target index 2 is sent as a 0 bit and also switches the search mode to 0 below.
            // DisplaySearchMode maps a reported mode 0 back to index 2.
            int value = cbxQTarget.SelectedIndex;
            if (cbxQTarget.SelectedIndex == 2)
                value = 0;
            gen2_setting[3] |= (byte)(value << 3);
            gen2_setting[3] |= (byte)(cbxSel.SelectedIndex << 6);

            gen2_setting[2] |= (byte)(cbxDR.SelectedIndex << 3);
            gen2_setting[2] |= (byte)(cbxM.SelectedIndex << 1);
            gen2_setting[2] |= (byte)cbxTRext.SelectedIndex;

            byte searchMode = 0x01;
            if (cbxQTarget.SelectedIndex == 2)
                searchMode = 0x00;

            // The order is set, then ClearGen2Params, then get, so the fields shown afterwards are
            // those written by the get reply's handler. The search mode is set and read back after
            // the Gen2 block.
            messageResult.Clear();
            DisplayUserMessage(String.Format("Setting Gen2 parameters for {0}", gIPAddress));
            readerCollection[activeReaderIndex].SetGen2Parameters(gen2_setting);
            ClearGen2Params();
            readerCollection[activeReaderIndex].GetGen2Parameters();
            readerCollection[activeReaderIndex].SetSearchMode(searchMode);
            readerCollection[activeReaderIndex].GetSearchMode();
        }

        [Helper]
        private void DisplayRfMode(RFIDStatus status, byte rfMode, string caller)
        {
            // Selects the first modeList entry whose modeNumber matches the reported RF mode. If
            // none matches, the current selection stays as it is.
            this.DoInvokedUpdate<byte>((x) =>
            {
                for (int i = 0; i < modeList.Length; ++i)
                {
                    if (modeList[i].modeNumber == x)
                    {
                        cbxLinkParameters.SelectedIndex = i;
                        break;
                    }
                }
            }, rfMode);

        }

        [Reworked]
        private void btnSetLinkParameters_Click(object sender, EventArgs e)
        {
            // An Expresso mode choice needs a positive tag population and a dwell time of at least
            // 100 ms. Other modes skip both checks and leave them at 0.
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();

            // if Expresso mode and tag population value is not valid then display message and return
            int tagPopulation = 0;
            double antennaDwellTime = 0.0;
            try
            {

                // With no list item chosen, SelectedIndex is -1 and indexing modeList throws. The
                // catch below turns that into the prompt to choose an item.
                if (modeList[cbxLinkParameters.SelectedIndex].modeNumber == (byte)SEARCH_MODE.EXPRESSO)
                {
                    if (!int.TryParse(txtTagPop.Text, out tagPopulation) || tagPopulation <= 0)
                    {
                        MessageBox.Show("Invalid value for the estimated tag population." + Environment.NewLine + "Value must be positive number");
                        return;
                    }
                    if (!double.TryParse(txtAntennaDwellTime.Text, out antennaDwellTime) || antennaDwellTime < 100.0)
                    {
                        MessageBox.Show("Invalid value for the antenna dwell time." + Environment.NewLine + "Value must be greater than 100 milliseconds");
                        return;
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("You must choose one of the items in the Link Parameters list.");
                return;
            }

            messageResult.AppendText(String.Format("Setting RF Mode for {0}", gIPAddress) + Environment.NewLine);
            // The RF mode is sent for every valid choice. The Expresso parameters are added only
            // for the Expresso mode.
            ActiveReader.SetRfMode(modeList[cbxLinkParameters.SelectedIndex].modeNumber);
            ActiveReader.GetRFMode();

            // Start Q is floor(log2(population)) + 1, clamped to 3..15. For example, a population
            // of 100 gives 6 + 1 = 7, and a population of 1 gives 1, which is raised to 3.
            if (modeList[cbxLinkParameters.SelectedIndex].modeNumber == (byte)SEARCH_MODE.EXPRESSO)
            {
                // make sure q value falls within correct range
                // q = floor(log2(estimated tag population)) + 1
                byte qvalue = (byte)Math.Min(Math.Max((int)Math.Truncate(Math.Log(tagPopulation) /
                    Math.Log(2.0)) + 1, 3), 15);

                // The second phase starts 2 lower once Q is above 4, so Q 7 gives 5, while Q 3 or
                // 4 stays the same.
                byte phase2Qvalue = qvalue > 4 ? (byte)(qvalue - 2) : qvalue;
                
                Console.WriteLine("Start Q: phase1 = {0}, phase2 = {1}", qvalue, phase2Qvalue);


                // Integer division rounds the population down to a multiple of EXPRESSO_READ_RATE.
                // A population below that rate gives 0, which is raised to 150 reads. The result
                // is cast to ushort.
                ushort phase1Reads = (ushort)Math.Max((tagPopulation / EXPRESSO_READ_RATE) *
                    EXPRESSO_READ_RATE, 150);

                // Only M300 and M302 modules get Expresso parameters. Any other module type throws
                // from the default branch.
                switch (ActiveReader.modType)
                {
                    case MODULE_TYPE.MODULE_M300:
                    case MODULE_TYPE.MODULE_M302:
                        // Readers reported by HasDirectExpressoModeSupport take read count and
                        // phase-2 Q. The others get population, dwell time, fixed ant and aop
                        // values, a sequence index and the read power.
                        if (HasDirectExpressoModeSupport(ActiveReader))
                            ActiveReader.SetExpressoModeParameters(phase1Reads, phase2Qvalue);
                        else
                        { 
                            double pwr = (double)nudReadPower1.Value;
                            int seq = cbxSeq1.SelectedIndex;

                            // On M302 the sequence index is remapped so that 1 and 3 swap, while 0
                            // and 2 stay the same.
                            if (ActiveReader.modType == MODULE_TYPE.MODULE_M302)
                                seq = new int[] { 0, 3, 2, 1 }[seq];

                            int ant = 3;
                            int aop = 1;

                            ActiveReader.SetExpressoModeParameters(tagPopulation, antennaDwellTime, ant, aop, seq, pwr);
                        }
                        break;

                    default:
                        throw new Exception("TODO: Expresso mode not valid for M701 units. Need to filter list in UI");
                }


            }
            // The search mode is read back after every RF mode change. Expresso parameters are
            // read only where direct support exists, and their reply feeds
            // DisplayExpressoModeParameters.
            ActiveReader.GetSearchMode();

            if (HasDirectExpressoModeSupport(ActiveReader))
            {
                // now get the expresso parameters and update the GUI
                ActiveReader.GetExpressoModeParameters(); // the handler of these results does the UI update
            }
        }

        private void DisplayExpressoModeParameters(RFIDStatus status, ExpressoModeParameters expressoParams, string caller)
        {
            // Derives a whole-number tag population from the reply's phase1Time by casting to int,
            // then writes it into the tag population box.
            int tagPop = (int)(expressoParams.phase1Time * EXPRESSO_READ_RATE / EXPRESSO_READ_RATE);
            this.DoInvokedUpdate<string>((x) =>
            {
                txtTagPop.Text = x;
            }, tagPop.ToString());
        }

        private void cbxLinkParameters_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The tag population box is editable only while the Expresso RF mode is chosen, which
            // matches the only case that reads it.
            txtTagPop.Enabled = (modeList[cbxLinkParameters.SelectedIndex].modeNumber == (byte)SEARCH_MODE.EXPRESSO);
        }

        private void btnToggleEpicActiveState_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            AsyncRFIDReader.EpicInfo EpicInfo = new AsyncRFIDReader.EpicInfo();
            EpicInfo.epicMode = (byte)cbxAfecMode.SelectedIndex;
            // The button caption acts as the toggle state. The caption "Enable EPIC in Reader"
            // sends enabled = true, and any other caption sends false. DisplayEpicInfo rewrites
            // the caption after the get reply.
            EpicInfo.epicEnabled = btnToggleEpicActiveState.Text == "Enable EPIC in Reader" ? true : false;

            // The AFEC mode combo index is sent as the EPIC mode, and GetEpicStatus then refreshes
            // the labels through DisplayEpicInfo.
            ActiveReader.SetEpicMode(EpicInfo);
            ActiveReader.GetEpicStatus();
        }

        [Helper]
        private void DisplayEpicInfo(RFIDStatus status, AsyncRFIDReader.EpicInfo EpicInfo, string caller)
        {
            // Any exception while applying the reply, such as a mode value outside the combo's
            // range, is written to the console so that the remaining fields are not left half-set
            // with an error dialog.
            this.DoInvokedUpdate<AsyncRFIDReader.EpicInfo>((epicInfo) =>
            {
                try
                {
                    cbxAfecMode.SelectedIndex = epicInfo.epicMode;

                    if (epicInfo.customerKeyLoaded)
                        lblCustomerKeyStatus.Text = "Customer Key Loaded -- Customer Id: " + epicInfo.customerId + ", Codec: " + epicInfo.codecId;
                    else
                        lblCustomerKeyStatus.Text = "Customer Key Not Loaded";

                    // The caption always offers the opposite of the reported state, which is what
                    // btnToggleEpicActiveState_Click reads to decide what to send.
                    if (epicInfo.epicEnabled)
                    {
                        lblEpicActiveState.Text = "EPIC Enabled in Reader";
                        btnToggleEpicActiveState.Text = "Disable EPIC in Reader";
                    }
                    else
                    {
                        lblEpicActiveState.Text = "EPIC Disabled in Reader";
                        btnToggleEpicActiveState.Text = "Enable EPIC in Reader";
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }


            }, EpicInfo);
        }

        [Helper]
        private void DisplayM200RegisterPokeResults(RFIDStatus status, byte[] results, string caller)
        {
            // The reply bytes are shown as dash-separated hex pairs, so {0x01, 0xAB} appears as
            // "01-AB".
            DisplayUserMessage("M200 reply: " + BitConverter.ToString(results));
        }

        [Helper]
        private void DisplaySearchMode(RFIDStatus status, byte searchMode, string caller)
        {
            this.DoInvokedUpdate<byte>((x) =>
            {
                // Only a search mode of 0 changes the UI, selecting Q target index 2. Other values
                // leave the combo as it is.
                if (x == 0)
                {
                    cbxQTarget.SelectedIndex = 2;
                }
                
            }, searchMode);
        }
        #endregion

        #region Get_Set_General_Settings
        [FunctionGroup("Get/Set Reader Name, Type & Configuration")]
        [Reworked]
        private void btnSetReaderName_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            DisplayUserMessage("");
            // The name is trimmed first, so a name of only spaces counts as empty. It must end up
            // between 1 and 31 characters.
            string readerName = txtReaderName.Text.Trim();
            if (readerName == "")
            {
                DisplayUserMessage("The reader name cannot be empty.");
                return;
            }
            if (readerName.Length > 31)
            {
                DisplayUserMessage("The reader name cannot be longer than 31 characters.");
                return;
            }
            DisplayUserMessage(String.Format("Setting Reader Name {0}", gIPAddress));
            // No get follows the set here, so the name box keeps showing what the user typed.
            ActiveReader.SetReaderName(readerName);
        }
        #endregion

        #region configuration_functions
        [Reworked]
        private void btnGetReaderConfig_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            txtEngineeringMessages.Clear();
            txtEngineeringMessages.AppendText(String.Format("Getting Reader Configuration {0}", gIPAddress) + Environment.NewLine);
            // The reply is shown by DisplayReaderConfiguration.
            readerCollection[activeReaderIndex].GetReaderConfiguration();
        }

        [Helper]
        private void DisplayReaderConfiguration(RFIDStatus status, ReaderConfig readerConfig, string caller)
        {
            // Invoke runs the update on the form's thread and blocks the calling thread until it
            // finishes.
            this.Invoke((MethodInvoker)(() =>
            {
                txtCfgNumAntennas.Text = readerConfig.numberOfAntennas.ToString();
                txtCfgNumEthernetPorts.Text = readerConfig.numberOfEthernetPorts.ToString();
                txtCfgNumGPIs.Text = readerConfig.numberOfGPIs.ToString();
                txtCfgNumGPOs.Text = readerConfig.numberOfGPOs.ToString();
                // hasDCInput is shown as the text "Yes" or "No" rather than as a boolean.
                txtHasDCInput.Text = readerConfig.hasDCInput ? "Yes" : "No";
            }));
        }
        #endregion
        #region Tag_Access
        [FunctionGroup("Tag Access Command Handling")]
        private bool CheckRSSIThreshold(string epc)
        {
            // A stored RSSI of -150 or lower fails, while -149.9 passes. On failure the tag access
            // box is cleared and the user is asked to move the tag closer and inventory again.
            double dictRSSI = GetDictionaryRSSI(epc);
            double minRSSI = -150.0;
            if (dictRSSI <= minRSSI)
            {
                txtWriteTagsMessages.Clear();
                DisplayTagAccessMessage("");
                DisplayTagAccessMessage("Tag signal is too low to commission.");
                DisplayTagAccessMessage("");
                DisplayTagAccessMessage("Move tag closer and inventory tags again.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// An empty password box leaves the caller's value unchanged and returns true. Otherwise
        /// the text is parsed as hex, so "1A2B" gives 0x1A2B. Bad characters or a value too large
        /// for 32 bits end in the catch and return false.
        /// </summary>
        private bool ValidateAccessPassword(ref uint accessPassword)
        {
            try
            {
                if (txtAuthenticatingAccessPassword.Text.Trim() != "")
                {
                    accessPassword = Convert.ToUInt32(txtAuthenticatingAccessPassword.Text.Trim(), 16);
                }
            }
            catch
            {
                DisplayTagAccessMessage("Access Password contains bad characters.");
                DisplayTagAccessMessage("    Passwords can only contain [0-9A-F] with no spaces or special characters.");
                return false;
            }
            return true;
        }

        private bool ValidateUserDataOffset(ushort[] dataBankAddress)
        {
            try
            {

                // The accepted range is 0 to 100 inclusive. Both branches report the same message
                // to the user.
                if (nudUserDataOffset.Value < 0 || nudUserDataOffset.Value > 100)
                {
                    DisplayTagAccessMessage("User Data offset was invalid.");
                    DisplayTagAccessMessage("    Offset must be a number between 0 and 100.");
                    return false;
                }
            }
            catch
            {
                DisplayTagAccessMessage("User Data offset was invalid.");
                DisplayTagAccessMessage("    Offset must be a number between 0 and 100.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each iteration flips one random bit in a random word at index 2 or above, so the first
        /// two words are never changed. The same bit can be hit twice and restored.
        /// </summary>
        private static void AddRandomDataErrors(ref TagData tagData, decimal numberOfErrors)
        {
            var rnd = new Random();
            // The count is a decimal compared with an int counter, so a fractional count rounds
            // up. For example, 2.5 runs for i = 0, 1 and 2.
            for (var i = 0; i < numberOfErrors; i++)
            {
                var pos = 2 + rnd.Next(tagData.dataWordLength - 2);
                ushort bitError = (ushort)(1 << rnd.Next(16));
                tagData.data[pos] = (ushort)(tagData.data[pos] ^ bitError);
            }
        }
        #endregion

        #region FAA_POE

        [FunctionGroup("POE Query and Control")]
        [Reworked]
        private void btnGetPOESetup_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            // The PoE reply is shown through the NC, NO and PSE switch and IV reading helpers.
            readerCollection[activeReaderIndex].GetPOESetup();
        }

        [Helper]
        private void DisplayNcSwitchStatus(RFIDStatus status, byte[] ncSwitchStatus, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                // NC boxes are inverted: a zero byte shows as checked. btnUpdateNCSetup_Click
                // writes 0 for a checked box, so the two stay consistent.
                chkNC1.CheckState = ncSwitchStatus[0] != 0 ? CheckState.Unchecked : CheckState.Checked;
                chkNC2.CheckState = ncSwitchStatus[1] != 0 ? CheckState.Unchecked : CheckState.Checked;
                chkNC3.CheckState = ncSwitchStatus[2] != 0 ? CheckState.Unchecked : CheckState.Checked;
                chkNC4.CheckState = ncSwitchStatus[3] != 0 ? CheckState.Unchecked : CheckState.Checked;
            }));
        }

        [Helper]
        private void DisplayNoSwitchStatus(RFIDStatus status, byte[] noSwitchStatus, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                // NO boxes use the direct mapping, where non-zero means checked.
                chkNO1.CheckState = noSwitchStatus[0] == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkNO2.CheckState = noSwitchStatus[1] == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkNO3.CheckState = noSwitchStatus[2] == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkNO4.CheckState = noSwitchStatus[3] == 0 ? CheckState.Unchecked : CheckState.Checked;
            }));
        }

        [Helper]
        private void DisplayPseSwitchStatus(RFIDStatus status, byte[] pseSwitchStatus, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                // PSE boxes map in reverse order, so box 1 reads byte 3 and box 4 reads byte 0.
                // btnUpdatePseSetup_Click writes in the same reversed order.
                chkPSE1.CheckState = pseSwitchStatus[3] == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkPSE2.CheckState = pseSwitchStatus[2] == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkPSE3.CheckState = pseSwitchStatus[1] == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkPSE4.CheckState = pseSwitchStatus[0] == 0 ? CheckState.Unchecked : CheckState.Checked;
            }));

        }

        [Helper]
        private void DisplayPSEIVReadings(RFIDStatus status, uint[] ivValue, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                // Values 0 to 3 are currents and values 4 to 7 are voltages, and the array must
                // hold at least eight entries.
                ClearIVReadings();
                // Currents arrive in thousandths, so 120 is shown as 0.120.
                txtPSE_I1.Text = (ivValue[0] / (double)1000).ToString("F3");
                txtPSE_I2.Text = (ivValue[1] / (double)1000).ToString("F3");
                txtPSE_I3.Text = (ivValue[2] / (double)1000).ToString("F3");
                txtPSE_I4.Text = (ivValue[3] / (double)1000).ToString("F3");
                // Voltages arrive in millionths, so 48000000 is shown as 48.0.
                txtPSE_V1.Text = (ivValue[4] / (double)1000000).ToString("F1");
                txtPSE_V2.Text = (ivValue[5] / (double)1000000).ToString("F1");
                txtPSE_V3.Text = (ivValue[6] / (double)1000000).ToString("F1");
                txtPSE_V4.Text = (ivValue[7] / (double)1000000).ToString("F1");
            }));

        }


        [Reworked]
        private void btnUpdateNCSetup_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            byte[] newNCStates = new byte[4];
            // A checked NC box is sent as 0 and an unchecked box as 1, the inverse of the NO
            // handler. GetPOESetup then re-reads all switch states.
            newNCStates[0] = (byte)(chkNC1.Checked ? 0 : 1);
            newNCStates[1] = (byte)(chkNC2.Checked ? 0 : 1);
            newNCStates[2] = (byte)(chkNC3.Checked ? 0 : 1);
            newNCStates[3] = (byte)(chkNC4.Checked ? 0 : 1);
            readerCollection[activeReaderIndex].SetNcSwitches(newNCStates);
            readerCollection[activeReaderIndex].GetPOESetup();
        }

        [Reworked]
        private void btnUpdateNOSetup_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            byte[] newNOStates = new byte[4];
            // Each checked box is sent as 1. The reply to GetPOESetup redraws the boxes from the
            // reader's actual state.
            newNOStates[0] = (byte)(chkNO1.Checked ? 1 : 0);
            newNOStates[1] = (byte)(chkNO2.Checked ? 1 : 0);
            newNOStates[2] = (byte)(chkNO3.Checked ? 1 : 0);
            newNOStates[3] = (byte)(chkNO4.Checked ? 1 : 0);
            readerCollection[activeReaderIndex].SetNoSwitches(newNOStates);
            readerCollection[activeReaderIndex].GetPOESetup();
        }

        [Reworked]
        private void btnUpdatePseSetup_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            byte[] newPSEStates = new byte[4];
            // A checked PSE box is sent as 0x03 and an unchecked box as 0, written into the array
            // in reverse so that box 4 goes first.
            newPSEStates[0] = (byte)(chkPSE4.Checked ? 0x03 : 0);
            newPSEStates[1] = (byte)(chkPSE3.Checked ? 0x03 : 0);
            newPSEStates[2] = (byte)(chkPSE2.Checked ? 0x03 : 0);
            newPSEStates[3] = (byte)(chkPSE1.Checked ? 0x03 : 0);
            readerCollection[activeReaderIndex].SetPseSwitches(newPSEStates);
            readerCollection[activeReaderIndex].GetPOESetup();
        }
        #endregion

        #region GPIO
        [Reworked]
        private void btnUpdateGPOs_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();

            // GPOs 1 to 4 take bits 0 to 3. For example, GPO1 and GPO3 checked give 0x05.
            byte newGpoState = 0;

            newGpoState |= (byte)(chkGPO1.Checked ? 0x01 : 0);
            newGpoState |= (byte)(chkGPO2.Checked ? 0x02 : 0);
            newGpoState |= (byte)(chkGPO3.Checked ? 0x04 : 0);
            newGpoState |= (byte)(chkGPO4.Checked ? 0x08 : 0);

            Console.WriteLine("Setting GPO: " + newGpoState.ToString());

            readerCollection[activeReaderIndex].SetGPOState(newGpoState);

            // The GPIO state is read back only when no continuous or concurrent read is running,
            // judged from the two button captions.
            if (btnReadContinuous.Text == "Read" && btnReadConcurrently.Text.StartsWith("Start"))
            {
                readerCollection[activeReaderIndex].GetGPIOSetup();
            }
        }


        [Helper]
        private void DisplayGPIOs(RFIDStatus status, byte gpioStatus, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                Console.WriteLine("Getting GPIOS: " + gpioStatus.ToString());
                // The high nibble holds the GPIs and the low nibble the GPOs. For example, 0x25
                // checks GPI2, GPO1 and GPO3.
                chkGPI1.CheckState = (gpioStatus & 0x10) == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkGPI2.CheckState = (gpioStatus & 0x20) == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkGPI3.CheckState = (gpioStatus & 0x40) == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkGPI4.CheckState = (gpioStatus & 0x80) == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkGPO1.CheckState = (gpioStatus & 0x01) == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkGPO2.CheckState = (gpioStatus & 0x02) == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkGPO3.CheckState = (gpioStatus & 0x04) == 0 ? CheckState.Unchecked : CheckState.Checked;
                chkGPO4.CheckState = (gpioStatus & 0x08) == 0 ? CheckState.Unchecked : CheckState.Checked;
            }));

        }

        [Reworked]
        private void btnUpdate24V_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            // Index 0 is the 24 V output now and index 1 is whether it turns on at startup.
            // Display24VStatus reads the reply in the same order.
            bool[] statuses = new bool[2];
            statuses[0] = chk24VState.Checked;
            statuses[1] = chkActivateOnStartup.Checked;
            readerCollection[activeReaderIndex].Set24VConfiguration(statuses);
            readerCollection[activeReaderIndex].Get24VStatus();
        }

        [Helper]
        private void Display24VStatus(RFIDStatus status, bool[] statuses, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                bool activate24VNow = statuses[0];
                bool activate24VAtBoot = statuses[1];
                chk24VState.CheckState = activate24VNow ? CheckState.Checked : CheckState.Unchecked;
                chkActivateOnStartup.CheckState = activate24VAtBoot ? CheckState.Checked : CheckState.Unchecked;
            }));

        }
        #endregion
        #region temp_alerts
        [Reworked]
        private void btnUpdateTempAlerts_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            TemperatureNotificationSettings tns = new TemperatureNotificationSettings();
            try
            {
                // All four values are parsed before anything is sent, so a bad entry means no
                // request at all. UInt16.Parse also rejects values outside 0 to 65535, such as
                // 70000.
                tns.notificationInterval = UInt16.Parse(txtNotificationInterval.Text);
                tns.alertInterval = UInt16.Parse(txtAlertInterval.Text);
                tns.warningThreshold = Double.Parse(txtWarningThreshold.Text);
                tns.alertThreshold = Double.Parse(txtAlertThreshold.Text);
            }
            catch (Exception)
            {
                MessageBox.Show(this, "One of the Temperature Notification settings was not a valid number.", "Invalid Value");
                return;
            }
            // The settings are read back after being set, and
            // DisplayTemperatureNotificationSettings shows them with two decimals for the
            // thresholds.
            readerCollection[activeReaderIndex].SetTemperatureNotificationSettings(tns);
            readerCollection[activeReaderIndex].GetTemperatureNotificationSettings();
        }

        [Helper]
        private void DisplayTemperatureNotificationSettings(RFIDStatus status, TemperatureNotificationSettings tns, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                txtNotificationInterval.Text = tns.notificationInterval.ToString();
                txtAlertInterval.Text = tns.alertInterval.ToString();
                txtWarningThreshold.Text = tns.warningThreshold.ToString("F2");
                txtAlertThreshold.Text = tns.alertThreshold.ToString("F2");
            }));
        }
        #endregion 

        #region restore_save_config
        [Reworked]
        private void btnSaveCurrentConfiguration_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            // Nothing is sent unless the user confirms with OK.
            if (DialogResult.OK == MessageBox.Show("Are you sure you want to save the current configuration?", "Save Current Configuration", MessageBoxButtons.OKCancel))
            {
                DisplayUserMessage("");
                DisplayUserMessage(String.Format("Saving current configuration for {0}", gIPAddress));
                readerCollection[activeReaderIndex].SaveCurrentConfiguration();
            }
        }

        [Reworked]
        private void btnRestoreSavedConfig_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            if (DialogResult.OK == MessageBox.Show("Are you sure you want to restore the saved configuration?", "Restore Configuration", MessageBoxButtons.OKCancel))
            {
                DisplayUserMessage("");
                DisplayUserMessage(String.Format("Restoring saved configuration for {0}", gIPAddress));
                readerCollection[activeReaderIndex].RestoreSavedConfiguration();
            }
        }

        [Reworked]
        private void btnResetToDefaultConfig_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            if (DialogResult.OK == MessageBox.Show("Are you sure you want to reset the configuration back to the default settings?", "Restore Configuration", MessageBoxButtons.OKCancel))
            {
                DisplayUserMessage("");
                DisplayUserMessage(String.Format("Restoring default configuration for {0}", gIPAddress));
                // The keep-IPv4 box is passed as 1 when checked and 0 otherwise.
                readerCollection[activeReaderIndex].ResetToDefaultConfiguration(chkKeepIPV4Setup.Checked ? 1 : 0);
            }
        }
        #endregion

        #region antenna_sequence
        [Reworked]
        public void btnUpdateAntennaSequence_Click(object sender, EventArgs e)
        {
            // A running read is detected from the button captions. Only one of the two restart
            // flags is set, with continuous read checked first.
            bool isReading = (btnReadConcurrently.Text == "Stop Concurrent Read") || (btnReadContinuous.Text == "Stop");
            bool needToRestartConcurrentRead = false;
            bool needToRestartContinuousRead = false;

            if (isReading)
            {
                if (btnReadContinuous.Text == "Stop")
                {
                    btnReadContinous_Click(null, null);
                    needToRestartContinuousRead = true;
                }
                else if (btnReadConcurrently.Text == "Stop Concurrent Read")
                {
                    needToRestartConcurrentRead = true;
                    btnReadConcurrently_Click(null, null);
                }
                // The sequence change is made only after the read has been stopped, the 500 ms
                // pause has passed and ContinuousReadStopped(false) has run. Returning early
                // further down leaves that read stopped.
                System.Threading.Thread.Sleep(500);
                ContinuousReadStopped(false);
            }


            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            DisplayUserMessage(String.Format("Updating antenna sequence for {0}", gIPAddress));
            ushort readTime = 0;
            // The read time must parse as a ushort of at least 50 ms.
            if (!UInt16.TryParse(txtAntennaDwellTime.Text, out readTime) || readTime < 50)
            {
                DisplayUserMessage("  The read time value is invalid.");
                DisplayUserMessage("  The read time must be a number >= 50 ms.");
                DisplayUserMessage("Updating antenna sequence failed.");
                return;
            }
            // The gap defaults to 500 ms and is taken from the box only while the box is visible,
            // where it must be at least 1 ms.
            ushort readGap = 500;
            if (txtGapTime.Visible)
            {
                if (!UInt16.TryParse(txtGapTime.Text, out readGap) || readGap < 1)
                {
                    DisplayUserMessage("  The gap time value is invalid.");
                    DisplayUserMessage("  The gap time must be a number >= 1 ms.");
                    DisplayUserMessage("Updating antenna sequence failed.");
                    return;
                }
            }
            readerCollection[activeReaderIndex].SetReadGapTimes(readTime, readGap);
            // A sensor must be selected in lstSensors. Its properties are updated with the new
            // sequence and stored back into the item's Tag.
            SensArrayProperties sap = (SensArrayProperties)lstSensors.SelectedItems[0].Tag;
            byte[] antennaSequence = GetAntennaSequenceFromUI();
            Array.Copy(antennaSequence, sap.antennaSequence, antennaSequence.Length);
            for (int i = 0; i < antennaSequence.Length; ++i)
            {
                sap.antennaSequence[i] = antennaSequence[i];
            }
            lstSensors.SelectedItems[0].Tag = sap;
            readerCollection[activeReaderIndex].SetAntennaReadSequence(antennaSequence);

            // The read that was stopped above is restarted by calling the same handler that
            // stopped it.
            if (needToRestartContinuousRead)
            {
                btnReadContinous_Click(null, null);
            }
            if (needToRestartConcurrentRead)
            {
                btnReadConcurrently_Click(null, null);
            }
            // Slots past the new length are reset to 0x7f, as DisplayAntennaReadSequence does.
            for (byte ant = 0; ant < antennaSequenceG.Length; ++ant)
            {
                antennaSequenceG[ant] = ant < antennaSequence.Length ? antennaSequence[ant] : (byte)0x7f;
            }
            // The shared sequence and the connected antennas are passed to the current view, and
            // its result is kept in badAntennaSelection.
            badAntennaSelection = currentView.UpdateConnectedAntennas(connectedAntennasG, antennaSequenceG);
        }




        private byte[] GetAntennaSequenceFromUI()
        {
            // The length comes from the text in numOfAntInSeq, and a non-numeric value throws. The
            // first numOfAnt combo boxes are converted through CbxAntennaValueToByte.
            int numOfAnt = Int32.Parse(numOfAntInSeq.Text);
            byte[] antSeq = new byte[numOfAnt];

            for (int i = 0; i < numOfAnt; i++)
            {
                antSeq[i] = CbxAntennaValueToByte(cbxSeq[i].SelectedIndex);
            }
            return antSeq;
        }

        [Helper]
        private void DisplayReadGapTimes(RFIDStatus status, ushort[] times, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                // times[0] is the dwell or read time and times[1] is the gap, the same order in
                // which SetReadGapTimes receives them.
                txtAntennaDwellTime.Text = times[0].ToString();
                txtGapTime.Text = times[1].ToString();
            }));
        }

        [Helper]
        private void DisplayAntennaReadSequence(RFIDStatus status, byte[] antennaSequence, string caller)
        {
            // The shared sequence is reset to 0x7f and then overwritten with the reply on the
            // calling thread, before the UI update. For example, a 3-entry reply into 8 slots
            // leaves slots 3 to 7 at 0x7f.
            for (byte ant = 0; ant < antennaSequenceG.Length; ++ant)
            {
                antennaSequenceG[ant] = 0x7f;
            }
            for (byte i = 0; i < antennaSequence.Length; ++i)
            {
                antennaSequenceG[i] = antennaSequence[i];
            }

            // The selected sensor's stored sequence and the visible combo boxes are updated
            // together, with each reply byte used directly as a combo index.
            this.Invoke((MethodInvoker)(() =>
            {
                SensArrayProperties sap = (SensArrayProperties)lstSensors.SelectedItems[0].Tag;
                numOfAntInSeq.Text = antennaSequence.Length.ToString();
                for (byte i = 0; i < antennaSequence.Length; i++)
                {
                    sap.antennaSequence[i] = antennaSequence[i];
                    cbxSeq[i].SelectedIndex = antennaSequence[i];
                    cbxSeq[i].Visible = true;
                }

            }));
            // Runs after the blocking Invoke, so the view sees the updated shared sequence.
            badAntennaSelection = currentView.UpdateConnectedAntennas(connectedAntennasG, antennaSequenceG);
        }
        #endregion
        #region status_info

        [Reworked]
        private void btnCheckTemperature_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            // The reply goes to DisplayModuleTemperature.
            readerCollection[activeReaderIndex].GetModuleTemperature();
        }

        [Helper]
        public void DisplayModuleTemperature(RFIDStatus status, double temperature, string caller)
        {
            // The temperature is shown only on success. Any other status is reported as a command
            // status instead.
            if (status == RFIDStatus.OPERATION_SUCCESSFUL)
            {
                this.DoInvokedUpdate<double>((x) =>
                    {
                        DoModuleTemperatureDisplay(x);
                    }, temperature);
            }
            else
            {
                DisplayUserCommandStatus(status, caller);
            }
        }

        [Reworked]
        private void btnGetReturnLoss_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            DisplayEngineeringMessage("Reading port return loss for " + cbxPortLossAntennaNumber.Text + ".");
            // The combo index is converted to the reader's antenna number through the same helper
            // that the antenna sequence uses.
            uint selectedAntenna = CbxAntennaValueToByte(cbxPortLossAntennaNumber.SelectedIndex);
            readerCollection[activeReaderIndex].GetPortReturnLoss(selectedAntenna);
        }

        [Helper]
        private void DisplayPortReturnLoss(RFIDStatus status, double portReturnLoss, string caller)
        {
            this.DoInvokedUpdate<double>((x) =>
            {
                // Return loss is shown with one decimal place.
                txtPortReturnLoss.Text = x.ToString("0.0");
            }, portReturnLoss);
        }

        [Reworked]
        private void btnGetProfileTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            readerCollection[activeReaderIndex].GetProfileTime();
        }

        [Helper]
        private void DisplayProfileTime(RFIDStatus status, uint profileTime, string caller)
        {
            this.DoInvokedUpdate<uint>((x) =>
            {
                // The profile time arrives in tenths, so 1234 is shown as 123.4.
                txtProfileTime.Text = (x / 10.0).ToString("F1");
            }, profileTime);
        }

        #endregion
        #region firmware_updates
        [FunctionGroup("Firmware Upgrade Methods")]
        [UI_Only]
        private void chkBootstrapCode_CheckedChanged(object sender, EventArgs e)
        {
            // The checkbox chooses whether the updater writes bootstrap or bootloader code. The
            // prompt, the button caption and the status label follow that choice.
            if (chkBootstrapCode.Checked)
            {
                lblBootloaderFilePrompt.Text = "Bootstrap Firmware Filename:";
                btnBLNext.Text = "Update Bootstrap";
                blUpdater.Type = AsyncRFIDReader.CodeUpdater.UpdaterType.BOOTSTRAP;
            }
            else
            {
                lblBootloaderFilePrompt.Text = "Bootloader Firmware Filename:";
                btnBLNext.Text = "Update Bootloader";
                blUpdater.Type = AsyncRFIDReader.CodeUpdater.UpdaterType.BOOTLOADER;
            }
            lblBLStatus.Text = blUpdater.StateString();

        }


        #endregion
    }
}
#endregion

/*
 * Drives the console's Engineering tab, where most button handlers first call
 * SetupCommunications(false), read hex or decimal text from the form, and send one request to the
 * reader through readerCollection[activeReaderIndex] or ActiveReader. Results come back later
 * through the Display* and Update* callbacks. These reach the UI thread through Invoke or
 * DoInvokedUpdate and write into labels, combo boxes and the engineering message box. Many setters
 * are followed at once by the matching getter, so the reader's reply, not the value typed, is what
 * ends up on screen. Raw MTI commands share the GetMtiRegisterContentsReply event, and several
 * handlers swap its subscriber around a single command. The same file also puts the advanced tabs
 * behind a warning dialog whose answer is kept in the application settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Concurrent;

using RFID.Reader;
using AsyncRFIDReader;

namespace rfid_console
{
    public partial class SensArray : Form
    {
    #region general helper functions

        /// <summary>
        /// Builds the status line for a reader callback. When no caller is passed, CallerMemberName
        /// fills it with the name of the calling member, and CC2Str turns that name into the text
        /// shown. RFIDStatus.Success prints "succeeded", and every other status value prints
        /// "failed".
        /// </summary>
        public void DisplayEngineeringCommandStatus(RFIDStatus status, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            DisplayEngineeringMessage(CC2Str(caller) + " " + (status == RFIDStatus.Success ? "succeeded" : "failed"));
        }

        /// <summary>
        /// Reports an exception under the name of the calling member, the same way the status line
        /// does. Only ex.Message is shown, so the stack trace and any inner exception are left out.
        /// </summary>
        public void DisplayEngineeringCommandException(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            DisplayEngineeringMessage(CC2Str(caller) + " exception: " + ex.Message);
        }

        /// <summary>
        /// Clearing the combo box before AddRange keeps region names from an earlier module type
        /// from piling up when this is called again. The list comes from
        /// RFIDReader.GetRegionNameList for the given module type.
        /// </summary>
        public void SetupRegionComboBox(MODULE_TYPE modType)
        {
            cbxRegionCode.Items.Clear();
            cbxRegionCode.Items.AddRange(RFIDReader.GetRegionNameList(modType));
        }
    #endregion general helper functions

    #region "Engineering" tab UI event handlers

        #region "Region Code" group

        /// <summary>
        /// Sends the selected region to the reader and then asks for it back, so the combo box and
        /// message list show what the reader actually stored. If SetupCommunications fails, nothing
        /// is sent.
        /// </summary>
        private void btnSetRegionCode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            var regionName = (string)cbxRegionCode.SelectedItem;
            // The format puts the numeric code {2} before the name {1}, even though the arguments
            // are given as name then code. For example, it prints "Setting Region Code for <ip> to
            // (code) NAME".
            DisplayEngineeringMessage(String.Format("Setting Region Code for {0} to ({2}) {1}",
                gIPAddress, regionName, RFIDReader.GetRegionCode(regionName)));

            // To help customers provision an entire industry vertical with one SKU, SetRegionCode may set
            // between the given set of subbands AND the "Custom" ChinaMode for non-default module types.
            // The application (customer) must take responsibility for performing the custom programming
            // between the given subbands, before setting it to "Custom."  If you try to set it to "Custom"
            // without first programming it, you will get a range of no access.
            if(readerCollection[activeReaderIndex].modType != default(MODULE_TYPE) &&
                new[] { "INDONESIA", "MALAYSIA", "PHILIPPINES", "SINGAPORE", "THAILAND", "VIETNAM" }.
                    Any(s => regionName.ToUpper().Contains(s)))
            {
                // Programs the custom subbands for the named region first, so that the "Custom"
                // code set on the next line points at a programmed range. The check above uses an
                // upper-cased substring match, so any region name that contains one of the six
                // listed words goes down this path, but only when the module type is not the
                // default.
                ActiveReader.ProgramCustomRegion(regionName);
                ActiveReader.SetRegionSetting(RFIDReader.GetRegionCode("Custom"));
            }
            else
            {
                // Default module types and all other regions get the region's own code directly,
                // with no custom programming.
                ActiveReader.SetRegionSetting(RFIDReader.GetRegionCode(regionName));
            }

            // Now get the setting back from the reader to display
            readerCollection[activeReaderIndex].GetRegionSetting();
            // The binary setting and the readable string are requested one after the other. Their
            // replies go to DisplayRegionSetting and DisplayRegionSettingString as separate
            // messages.
            readerCollection[activeReaderIndex].GetRegionSettingString();
        }

        /// <summary>
        /// Clears only the engineering message box. Reader state and other controls are left alone.
        /// </summary>
        private void btnClearEngineeringMessageList_Click(object sender, EventArgs e)
        {
            txtEngineeringMessages.Clear();
        }

        /// <summary>
        /// Read-only counterpart of the set handler. It issues the same two getters, so the combo
        /// box and the region string both refresh from the reader.
        /// </summary>
        private void btnGetRegionCode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            DisplayEngineeringMessage(String.Format("Getting Region Code for {0}", gIPAddress));
            readerCollection[activeReaderIndex].GetRegionSetting();
            readerCollection[activeReaderIndex].GetRegionSettingString();
        }

        /// <summary>
        /// Callback for a region read. Invoke runs the lambda on the UI thread and waits for it, so
        /// the combo box is updated before the status line is written.
        /// </summary>
        private void DisplayRegionSetting(RFIDStatus status, byte regionCode, string caller)
        {
            Invoke((MethodInvoker)(() =>
                {
                    // The combo box is updated only on success. On a failed read the current
                    // selection stays as it was, and only the "failed" status line appears.
                    if (status == RFIDStatus.Success)
                    {
                        try
                        {
                            var name = RFIDReader.GetRegionName(regionCode);
                            // FindStringExact returns -1 when the reader's region name is not in
                            // the list, and setting SelectedIndex to -1 clears the selection
                            // rather than throwing.
                            cbxRegionCode.SelectedIndex = cbxRegionCode.FindStringExact(name);
                        }
                        catch (Exception ex)
                        {
                            // A lookup error, such as a region code that has no name, is shown in
                            // the message box instead of reaching the reader's callback thread.
                            DisplayEngineeringMessage(ex.Message);
                        }
                    }
                }));

            DisplayEngineeringCommandStatus(status, caller);
        }

        [Helper]
        private void DisplayRegionSettingString(RFIDStatus status, string regionSettingString, string caller)
        {
            // Shows the reader's own text for the region. The text is printed even when the status
            // is not Success.
            DisplayEngineeringMessage("Region: " + regionSettingString);
            DisplayEngineeringCommandStatus(status, caller);
        }
        #endregion "Region Code" group

        #region "Hopping Frequency Table" group

        /// <summary>
        /// Loads a hopping table from a text file, sends it to the reader, and then reads the table
        /// back for display. Communications are not checked first, so any failure to reach the
        /// reader is caught by the catch below and shown in a message box.
        /// </summary>
        private void btnUpdateFrequencyTable_Click(object sender, EventArgs e)
        {
            // from http://msdn.microsoft.com/en-us/library/system.windows.forms.openfiledialog.aspx
            // but adapted...
            var openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = "Txt file (*.txt)|*.txt|All files (*.*)|*.*";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.Title = "Read Hopping Frequency Table";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    string line = "";
                    var fileParams = new HoppingTable();
                    fileParams.numberOfFreqs = 0;
                    // The file must hold one decimal frequency per line. Each line fills the next
                    // slot and raises numberOfFreqs, so a file with three lines sends a table
                    // whose count is 3.
                    StreamReader sr = new StreamReader(openFileDialog1.FileName);
                    try
                    {
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Convert.ToUInt32 throws on a blank, signed or non-numeric line. That
                            // aborts the whole load before anything is sent, and the error is
                            // shown by the catch below.
                            fileParams.frequencies[fileParams.numberOfFreqs++] = Convert.ToUInt32(line);
                        }
                    }
                    finally
                    {
                        // Closing in finally releases the file even when a line fails to parse.
                        sr.Close();
                    }

                    messageResult.Clear();

                    // The table is sent only after the entire file has parsed, so a bad line never
                    // leaves a half-written table on the reader.
                    readerCollection[activeReaderIndex].SetTestFrequency(fileParams);
                    // Get hopping table here for display
                    readerCollection[activeReaderIndex].GetHoppingTable();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Shows the table the reader reports. The count box always gets numberOfFreqs, and the
        /// list is rebuilt from scratch on each reply.
        /// </summary>
        [Helper]
        private void DisplayHoppingTable(RFIDStatus status, HoppingTable hoppingTable, string caller)
        {
            Invoke((MethodInvoker)(() =>
            {
                txtNumFreqs.Text = hoppingTable.numberOfFreqs.ToString();
                lstHoppingFrequencies.Items.Clear();
                // A count of zero means the reader is hopping on its region table instead of a
                // custom list. This is the state that the "set to region operation mode" handler
                // asks for by sending an empty table.
                if (hoppingTable.numberOfFreqs > 0)
                {
                    for (int i = 0; i < hoppingTable.numberOfFreqs; i++)
                    {
                        lstHoppingFrequencies.Items.Add(hoppingTable.frequencies[i].ToString());
                    }
                }
                else
                {
                    lstHoppingFrequencies.Items.Add("Using MTI Region Hopping Table");
                }
            }));
        }
        #endregion "Hopping Frequency Table" group

        /// <summary>
        /// The register id is parsed as hexadecimal with no "0x" prefix, and the value is read back
        /// through Display5980RegisterContents.
        /// </summary>
        private void btnRead5980Register_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            messageResult.Clear();
            uint registerId;
            if (!UInt32.TryParse(txt5980Register.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out registerId))
            {
                DisplayEngineeringMessage("Improperly formatted register id. Please enter a hex value");
                return;
            }

            // Only the low byte of the parsed id is sent. For example, "1FF" parses to 0x1FF and
            // goes out as 0xFF.
            readerCollection[activeReaderIndex].Get5980RegisterContents((byte)registerId);
        }

        [Helper]
        private void Display5980RegisterContents(RFIDStatus status, byte registerValue, string caller)
        {
            // "X" formats in upper-case hex with no padding, so a register value of 10 shows as
            // "A".
            DoInvokedUpdate((x) => lbl5980ValueRead.Text = x.ToString("X"), registerValue);
        }

        /// <summary>
        /// Both the id and the value are hex text. Each is parsed as a uint and then cut to its low
        /// byte before it is sent. This handler does not read the register back afterwards.
        /// </summary>
        private void btnWrite5980Register_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            messageResult.Clear();
            uint registerId;
            if (!UInt32.TryParse(txt5980Register.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out registerId))
            {
                DisplayEngineeringMessage("Improperly formatted register id. Please enter a hex value");
                return;
            }

            uint registerValue;
            if (!UInt32.TryParse(txt5980ValueToWrite.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out registerValue))
            {
                DisplayEngineeringMessage("Improperly formatted value. Please enter a hex value");
                return;
            }

            readerCollection[activeReaderIndex].Write5980Register((byte)registerId, (byte)registerValue);
        }

        private void btnReprogram23880_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            // The request is sent with no parameters and no confirmation step.
            readerCollection[activeReaderIndex].Reprogram23880SRAM();
        }

        /// <summary>
        /// Same hex parsing and low-byte truncation as the 5980 register read. The reply arrives in
        /// DisplayEthernetRegisterValue.
        /// </summary>
        private void btnReadEthChipRegister_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            messageResult.Clear();
            uint registerId;
            if (!UInt32.TryParse(txtEthChipRegister.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out registerId))
            {
                DisplayEngineeringMessage("Improperly formatted register id. Please enter a hex value");
                return;
            }

            readerCollection[activeReaderIndex].ReadEthernetChipRegister((byte)registerId);
        }

        [Helper]
        private void DisplayEthernetRegisterValue(RFIDStatus status, byte registerValue, string caller)
        {
            DoInvokedUpdate((x) => lblEthRegReadValue.Text = x.ToString("X"), registerValue);
        }

        /// <summary>
        /// All three fields must parse as hex before anything is sent. The mask field's error is
        /// written straight into the message box through AppendText.
        /// </summary>
        private void btnWriteEthChipRegister_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            messageResult.Clear();
            uint registerId;
            if (!UInt32.TryParse(txtEthChipRegister.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out registerId))
            {
                DisplayEngineeringMessage("Improperly formatted register id. Please enter a hex value");
                return;
            }

            uint registerValue;
            if (!UInt32.TryParse(txtEthChipWriteValue.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out registerValue))
            {
                DisplayEngineeringMessage("Improperly formatted register value. Please enter a hex value");
                return;
            }

            uint registerMask;
            if (!UInt32.TryParse(txtEthChipWriteMask.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out registerMask))
            {
                txtEngineeringMessages.AppendText("Improperly formatted data mask. Please enter a hex value");
                return;
            }

            // The reader method takes its arguments in the order id, mask, value. This differs
            // from the order of the text boxes parsed above, so keep that order if the fields
            // change.
            readerCollection[activeReaderIndex].WriteEthernetRegister((byte)registerId, (byte)registerMask, (byte)registerValue);
        }

        /// <summary>
        /// Sends a raw MTI command. The command code must be a single hex byte, so "100" fails to
        /// parse and is rejected.
        /// </summary>
        private void btnReadMtiRegister_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }
            byte commandId;
            if (!byte.TryParse(txtMtiCommandCode.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out commandId))
            {
                DisplayEngineeringMessage("Improperly formatted command code. Please enter a hex byte");
                return;
            }

            // Item indexes are hex bytes separated by '-'. For example, "01-0A-" splits into "01",
            // "0A" and "", which becomes the bytes 0x01, 0x0A, 0x00. Empty text sends one zero
            // byte.
            string[] itemIndexes = txtItemIndex.Text.Trim().Split('-');
            byte[] itemIndexarray = new byte[itemIndexes.Length];
            for (int i = 0; i < itemIndexes.Length; i++)
            {
                byte itemIndex;

                // An empty segment becomes 0 instead of being rejected, so stray or doubled dashes
                // add zero bytes to the list.
                if (itemIndexes[i].Trim() == "")
                {
                    itemIndex = 0;
                }
                else if (!byte.TryParse(itemIndexes[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out itemIndex))
                {
                    // The item number in the message is zero-based, matching its place in the
                    // dash-separated list.
                    DisplayEngineeringMessage("Item #" + i + " was not a valid hex byte. Please enter a hex byte");
                    return;
                }
                itemIndexarray[i] = itemIndex;
            }
            ActiveReader.GetMtiRegisterContents(commandId, itemIndexarray);
        }

        [Helper]
        private void DisplayMtiRegisterContents(RFIDStatus status, byte[] registerValue, string caller)
        {
            // BitConverter.ToString prints the bytes as upper-case hex pairs joined by '-', for
            // example "01-0A-FF". This is the same layout the item index field accepts.
            DoInvokedUpdate((x) => lblMtiRegisterContents.Text = BitConverter.ToString(x), registerValue);
        }

        /// <summary>
        /// Requests firmware state information for the chosen subsystem and subcommand. The reply
        /// goes to DisplayFirmwareStateInfo.
        /// </summary>
        private void btnGetFirmwareInfo_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            // The combo index is sent as the subsystem id, and index 0 or no selection is refused.
            byte subsysId = (byte)cbxSubsystemID.SelectedIndex;
            if (cbxSubsystemID.SelectedIndex < 1)
            {
                DisplayEngineeringMessage("Please select a subsystem for your info request.");
                return;
            }

            // The subcommand must be exactly one hex byte after trimming. Blank text fails to
            // parse and is rejected.
            string scId = txtSubcommandID.Text.Trim();
            byte subcommandId = 0;
            if (!byte.TryParse(scId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out subcommandId))
            {
                DisplayEngineeringMessage("Subcommand ID was not a valid hex byte. Please enter a hex byte");
                return;
            }

            ActiveReader.GetFirmwareStateInfo(subsysId, subcommandId);
        }

        [Helper]
        private void DisplayFirmwareStateInfo(RFIDStatus status, byte[] stateInfo, string caller)
        {
            // The reply bytes are shown as dash-separated hex, the same way as a raw MTI register
            // read.
            DoInvokedUpdate((x) => lblFirmwareStateInfo.Text = BitConverter.ToString(x), stateInfo);
        }

        /// <summary>
        /// Sends MTI command 0x84 with the on time and off time. Both are decimal values from 0 to
        /// 65535.
        /// </summary>
        private void btnSetRandomDataPulseTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            byte commandId = 0x84;
            ushort onTime = 0;
            if (!ushort.TryParse(txtRandPulseOnTime.Text, out onTime))
            {
                DisplayEngineeringMessage("Pulse on time is not a valid number. (Value must be between 0 and 65535.)");
                return;
            }

            ushort offTime = 0;
            if (!ushort.TryParse(txtRandPulseOffTime.Text, out offTime))
            {
                DisplayEngineeringMessage("Pulse off time is not a valid number. (Value must be between 0 and 65535.)");
                return;
            }

            // Each time is packed low byte first. For example, an on time of 300 (0x012C) becomes
            // 0x2C, 0x01.
            byte[] commandParameters = new byte[] {
                (byte)(onTime & 0xff),
                (byte)((onTime & 0xff00) >> 8),
                (byte)(offTime & 0xff),
                (byte)((offTime & 0xff00) >> 8)
            };
            // Replies to this command are routed to DisplaySetRegisterResponse instead of the
            // usual register display, and the usual handler is restored afterwards. Removing
            // before adding keeps either handler from being attached twice. The reply goes to the
            // handlers attached when the command is queued, so the swapped one gets it.
            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContents(commandId, commandParameters);
            ActiveReader.GetMtiRegisterContentsReply -= DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
        }

        /// <summary>
        /// Interprets replies to the raw MTI set commands. Byte 5 holds the command code the reader
        /// echoes back, and byte 6 holds its result, where 0 means success.
        /// </summary>
        private void DisplaySetRegisterResponse(RFIDStatus status, byte[] registerValue, string caller)
        {
            DoInvokedUpdate((x) =>
            {
                switch (x[5])
                {
                    case 0x80: // set modulation frequency
                    case 0x82: // set test frequency
                    case 0x84: // set transmit random data pulse time
                    case 0x8b: // schedule random data test
                        DisplayEngineeringMessage(String.Format("Command 0x{0:X} {1}", x[5], x[6] == 0 ? "succeeded" : "failed"));
                        break;
                    // Any other command code, such as the 0x85 pulse-time read, is not
                    // interpreted. Its whole reply is shown as raw hex in the register label.
                    default:
                        lblMtiRegisterContents.Text = BitConverter.ToString(x);
                        break;
                }
            }, registerValue);
        }

        /// <summary>
        /// Reads the pulse times with command 0x85 and no parameters. It uses the same handler swap
        /// as the set command, so the reply falls into DisplaySetRegisterResponse's raw-hex default
        /// branch.
        /// </summary>
        private void btnGetRandomDataPulseTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            byte commandId = 0x85;
            byte[] commandParameters = new byte[0];
            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContents(commandId, commandParameters);
            ActiveReader.GetMtiRegisterContentsReply -= DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
        }

        /// <summary>
        /// Sends MTI command 0x50 with no parameters. During this call the reply goes to
        /// DisplayStopModulationResponse instead of the register display.
        /// </summary>
        private void btnStopModulation_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            byte commandId = 0x50;
            byte[] commandParameters = new byte[0];
            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplayStopModulationResponse;
            ActiveReader.GetMtiRegisterContents(commandId, commandParameters);
            ActiveReader.GetMtiRegisterContentsReply -= DisplayStopModulationResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
        }

        /// <summary>
        /// Prints the same message for any reply. Neither the status nor the reply bytes are
        /// checked.
        /// </summary>
        private void DisplayStopModulationResponse(RFIDStatus status, byte[] registerValue, string caller)
        {
            DisplayEngineeringMessage("Modulation stopped.");
        }

        /// <summary>
        /// Sets a single test frequency, entered as a decimal unsigned integer. It is sent as a
        /// one-entry hopping table, so the reader treats it as a fixed frequency list of length 1.
        /// </summary>
        private void btnSetTestFrequency_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            uint freq = 0;
            if (!uint.TryParse(txtFrequencyToSet.Text, out freq))
            {
                DisplayEngineeringMessage("The frequency that you specified is not a valid number: '"
                    + txtFrequencyToSet.Text + "'");
                return;
            }

            var input = new HoppingTable() { numberOfFreqs = 1 };
            input.frequencies[0] = freq;
            ActiveReader.SetTestFrequency(input);
        }

        /// <summary>
        /// An empty table, with numberOfFreqs set to 0, tells the reader to stop using a custom
        /// list and hop on its region table instead. DisplayHoppingTable shows this same state as
        /// "Using MTI Region Hopping Table".
        /// </summary>
        private void btnSetToRegionOpMode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            var input = new HoppingTable() { numberOfFreqs = 0 };
            ActiveReader.SetTestFrequency(input);
        }

        /// <summary>
        /// Builds the six-byte parameter block for MTI command 0x8b: the mode byte, four duration
        /// bytes, and the input source byte. The reader's reply is reported through the 0x8b case
        /// of DisplaySetRegisterResponse.
        /// </summary>
        private void btnTransmitRandomData_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            // Checking Continuous sends 0x00, and any other choice sends 0x01.
            byte continuous = (radContinuous.Checked ? (byte)0x00 : (byte)0x01);
            uint duration = 0;
            if (!uint.TryParse(txtXmitRandomDataDuration.Text, out duration))
            {
                DisplayEngineeringMessage("The duration you specified is not a valid number: '"
                    + txtXmitRandomDataDuration.Text + "'");
                return;
            }
            byte inputSelect = (radInternalRandom.Checked ? (byte)0x00 : (byte)0x01);
            // The duration is packed low byte first. For example, 70000 (0x00011170) goes out as
            // 0x70, 0x11, 0x01, 0x00.
            byte[] input = new byte[]{
                continuous,
                (byte)(duration & 0x0ff),
                (byte)((duration >> 8) & 0x0ff),
                (byte)((duration >> 16) & 0x0ff),
                (byte)((duration >> 24) & 0x0ff),
                inputSelect
            };

            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContents(0x8b, input);
            ActiveReader.GetMtiRegisterContentsReply -= DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
        }

        /// <summary>
        /// Sends MTI command 0x80 with the port number and a power level in tenths. The reply is
        /// reported through the 0x80 case of DisplaySetRegisterResponse.
        /// </summary>
        private void btnSetPortTestConfiguration_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            byte portNum = (byte)nudPortNum.Value;
            double powerLevelD = (double)nudPowerLevel.Value;
            byte[] portTestConfig = new byte[3];
            portTestConfig[0] = portNum;
            // The power is scaled by 10, and the cast to ushort drops any fraction. For example,
            // 27.5 becomes 275 (0x0113) and is sent as 0x13, 0x01, while 27.55 also becomes 275.
            portTestConfig[1] = (byte)(((ushort)(powerLevelD * 10)) & 0x0ff);
            portTestConfig[2] = (byte)((((ushort)(powerLevelD * 10)) >> 8) & 0x0ff);

            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContents(0x80, portTestConfig);
            ActiveReader.GetMtiRegisterContentsReply -= DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
        }

        /// <summary>
        /// Clears the message box, then asks the reader to toggle continuous wave on the chosen
        /// port and power, and then reads the setting back.
        /// </summary>
        private void btnCwOnOff_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            txtEngineeringMessages.Clear();
            txtEngineeringMessages.AppendText(String.Format("Toggling CW setting for {0}",
                gIPAddress) + Environment.NewLine);
            byte portNum = (byte)nudPortNum.Value;
            double powerLevelD = (double)nudPowerLevel.Value;
            readerCollection[activeReaderIndex].ToggleContinuousWaveSetting(portNum, powerLevelD);

            // Now get the setting back from the reader to display
            readerCollection[activeReaderIndex].GetContinuousWaveSetting();
        }

        /// <summary>
        /// Sends MTI command 0x88 with no parameters. During this call the reply goes to
        /// DisplayContWaveSetting, which sets the CW buttons from the result.
        /// </summary>
        private void btnTurnCWOn_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            byte commandId = 0x88;
            byte[] commandParameters = new byte[0];
            DisplayEngineeringMessage("Turning CW On ...");
            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplayContWaveSetting;
            ActiveReader.GetMtiRegisterContents(commandId, commandParameters);
            ActiveReader.GetMtiRegisterContentsReply -= DisplayContWaveSetting;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
        }

        /// <summary>
        /// Sends MTI command 0x89 with no parameters. It uses the same reply routing as the turn-on
        /// command.
        /// </summary>
        private void btnTurnCWOff_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            byte commandId = 0x89;
            byte[] commandParameters = new byte[0];
            DisplayEngineeringMessage("Turning CW Off ...");
            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplayContWaveSetting;
            ActiveReader.GetMtiRegisterContents(commandId, commandParameters);
            ActiveReader.GetMtiRegisterContentsReply -= DisplayContWaveSetting;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
        }

        /// <summary>
        /// Works out the CW state from the command echo in byte 5 and the result in byte 6. A
        /// successful 0x88 means On. For any other command, a non-zero result means On, so a failed
        /// 0x89 reports CW as still on, and a failed 0x88 reports it as off.
        /// </summary>
        [Helper]
        private void DisplayContWaveSetting(RFIDStatus status, byte[] commandReply, string caller)
        {
            DoInvokedUpdate((x) =>
            {
                string contWaveSetting = "Off";
                if (x[5] == 0x88)
                {
                    if (x[6] == 0x00)
                        contWaveSetting = "On";
                }
                else
                {
                    if (x[6] != 0x00)
                        contWaveSetting = "On";
                }
                // Only the button for the opposite action stays enabled, so the user cannot send
                // "on" while the reply says CW is already on.
                if (contWaveSetting == "On")
                {
                    btnTurnCWOn.Enabled = false;
                    btnTurnCWOff.Enabled = true;
                }
                else
                {
                    btnTurnCWOn.Enabled = true;
                    btnTurnCWOff.Enabled = false;
                }
                DisplayEngineeringMessage("CW Setting is " + contWaveSetting);
            }, commandReply);
        }

        /// <summary>
        /// Shows the advanced features warning when the tab is entered, unless it has been
        /// suppressed in the settings or already accepted in this session.
        /// </summary>
        private void tabAdvanced_Enter(object sender, EventArgs e)
        {
            if (Properties.Settings.Default.SuppressAdvancedFeaturesWarning || advancedTabOkForSession) return;

            var warning = new AdvancedFeaturesWarning();
            if (warning.ShowDialog(this) == DialogResult.Cancel)
            {
                // Cancelling sends the user back to the Configure tab. Nothing is saved, so the
                // warning appears again on the next visit.
                tabctlTopLevel.SelectedTab = tpgConfigure;
                return;
            }
            // advancedTabOkForSession is shared with the Gen2 settings tab, so accepting the
            // warning on either tab skips it on the other for the rest of the session.
            advancedTabOkForSession = true;
            Properties.Settings.Default.SuppressAdvancedFeaturesWarning = warning.chkSuppressWarning.Checked;
            // Any dialog result other than Cancel counts as accepted, and the state of the
            // suppress checkbox is saved to the user settings right away.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Same warning gate as the advanced tab. On Cancel it falls back to the RFID Power page of
        /// the setup tab control.
        /// </summary>
        private void tpgGen2Settings_Enter(object sender, EventArgs e)
        {
            if (Properties.Settings.Default.SuppressAdvancedFeaturesWarning || advancedTabOkForSession) return;

            var warning = new AdvancedFeaturesWarning();
            if (warning.ShowDialog(this) == DialogResult.Cancel)
            {
                tabctlRfidSetup.SelectedTab = tpgRFIDPower;
                return;
            }
            advancedTabOkForSession = true;
            Properties.Settings.Default.SuppressAdvancedFeaturesWarning = warning.chkSuppressWarning.Checked;
            Properties.Settings.Default.Save();
        }

        private void btnToggleDRM_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            // The button's caption decides the direction. It must match the exact text that
            // UpdateDrmToggleButton sets, or the toggle always sends "off".
            var turnOn = (btnToggleDRM.Text == "Turn DRM On");
            ActiveReader.SetDrmState(turnOn);
            // Reading the state back right after setting it lets the callback reset the button
            // caption and label from what the reader reports.
            ActiveReader.GetDrmState();
        }

        [Helper]
        private void UpdateDrmToggleButton(RFIDStatus status, bool drmOn, string caller)
        {
            DoInvokedUpdate((x) =>
                {
                    // The caption always offers the opposite of the reported state. This is what
                    // makes the next click toggle it.
                    btnToggleDRM.Text = x ? "Turn DRM Off" : "Turn DRM On";
                    lblDrmState.Text = x ? "DRM Is On" : "DRM Is Off";
                }, drmOn);
        }

        /// <summary>
        /// The combo index chooses the hop time: 0→50, 1→100, 2→200, 3→400. The value is then read
        /// back from the reader to confirm it.
        /// </summary>
        private void btnSetHopTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            uint[] timeToSet = { 50, 100, 200, 400 };
            if (cbxFreqHopTime.SelectedIndex < 0)
            {
                DisplayEngineeringMessage("Please select a frequency hop time.");
                return;
            }
            // The index is used directly in the four-entry array, so the combo box's item order
            // has to match this table.
            uint hoppingTime = timeToSet[cbxFreqHopTime.SelectedIndex];

            ActiveReader.SetFrequencyHopTime(hoppingTime);
            ActiveReader.GetFrequencyHopTime();
        }

        [Helper]
        private void UpdateFreqHopTime(RFIDStatus status, uint hoppingTime, string caller)
        {
            DoInvokedUpdate((x) =>
                {
                    DisplayEngineeringMessage("Frequency Hop Time: " + hoppingTime.ToString());
                    try
                    {
                        // Maps the reported time back to a combo index. This is the reverse of the
                        // array in btnSetHopTime, so both tables must change together.
                        cbxFreqHopTime.SelectedIndex =
                            new Dictionary<uint,int>(){ {50,0}, {100,1}, {200,2}, {400,3} } [hoppingTime];
                    }
                    catch (Exception)
                    {
                        // A time that is not in the table, such as 300, throws
                        // KeyNotFoundException from the dictionary lookup. It lands here, and the
                        // combo box keeps its previous selection.
                        DisplayEngineeringMessage("Retrieved unexpected Frequency Hop Time: " 
                            + hoppingTime.ToString());
                    }
                }, hoppingTime);
        }

        [Helper]
        private void DisplayFreqHopTimeSettingStatus(RFIDStatus status, RFIDStatus setStatus, string caller)
        {
            // Reports setStatus, the result of the set command itself, instead of the callback's
            // status argument.
            DisplayEngineeringMessage("Setting Frequency Hop Time "
                + (setStatus == RFIDStatus.Success ? "succeeded" : "failed"));
        }

        /// <summary>
        /// Builds SJC parameters from the form and sends them, then reads them back. The values the
        /// reader returns are written over the controls.
        /// </summary>
        private void btnSetSjcParameters_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }
            
            SJC_Parameters sjcParms = new SJC_Parameters();
            // Combo index 1 means enabled. Index 0 or no selection means disabled, and the RSSI
            // reporting option follows the same rule.
            sjcParms.SJC_Enabled = (cbxSJC_Active.SelectedIndex == 1);
            sjcParms.CoarseScanStep = (int)nudSJC_CoarseStepSize.Value;
            sjcParms.CoarseScanSize = (int)nudSJC_CoarseScanSize.Value;
            sjcParms.FineScanCount = (int)nudMinorScanCount.Value;
            sjcParms.RSSI_ReportingEnabled = (cbxSJC_RSSI_Reporting.SelectedIndex == 1);

            ActiveReader.SetSjcParameters(sjcParms);
            ActiveReader.GetSjcSetup();
        }

        [Helper]
        private void DisplaySjcSettings(RFIDStatus status, SJC_Parameters sjcParameters, string caller)
        {
            DoInvokedUpdate((x) =>
                {
                    // The label is set before the try block, so the reader's raw text still shows
                    // even if a numeric control rejects a value below.
                    lblSJC_RegContents.Text = sjcParameters.ToString();
                    try
                    {
                        cbxSJC_Active.SelectedIndex = (sjcParameters.SJC_Enabled == true ? 1 : 0);
                        // NumericUpDown.Value throws ArgumentOutOfRangeException for a value
                        // outside the control's Minimum and Maximum. Any assignments before the
                        // failing one stay in place.
                        nudSJC_CoarseStepSize.Value = sjcParameters.CoarseScanStep;
                        nudSJC_CoarseScanSize.Value = sjcParameters.CoarseScanSize;
                        nudMinorScanCount.Value = sjcParameters.FineScanCount;
                        cbxSJC_RSSI_Reporting.SelectedIndex = (sjcParameters.RSSI_ReportingEnabled == true ? 1 : 0);
                    }
                    catch (Exception ex)
                    {
                        DisplayEngineeringMessage("Error displaying SJC settings: " + ex.Message);
                    }
                }, sjcParameters);
        }

        [Helper]
        private void DisplaySetSjcParametersStatus(RFIDStatus status, RFIDStatus setStatus, string caller)
        {
            // Like the hop-time status, this reports setStatus from the set command itself.
            DisplayEngineeringMessage("Setting SJC Parameters "
                + (setStatus == RFIDStatus.Success ? "succeeded" : "failed"));
        }

        /// <summary>
        /// Programs the custom mode, switches the region to "Custom", and reads the region back.
        /// Only the binary setting is requested here, so the region string display is not
        /// refreshed.
        /// </summary>
        private void btnProgramCustomRegion_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }
            ActiveReader.ProgramChinaCustomMode();
            ActiveReader.SetRegionSetting(RFIDReader.GetRegionCode("Custom"));
            ActiveReader.GetRegionSetting();
        }

        /// <summary>
        /// The combo indexes are sent as the inventory mode and the number of preselects, then read
        /// back to confirm.
        /// </summary>
        private void btnSetSelectParameters_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            byte invMode = (byte)cbxInventoryMode.SelectedIndex;
            byte numSels = (byte)cbxNumberOfPreselects.SelectedIndex;
            ActiveReader.SetSelectParameters(invMode, numSels);
            ActiveReader.GetSelectParameters();
        }

        [Helper]
        private void DisplaySelectParameters(RFIDStatus status, byte[] selectParameters, string caller)
        {
            // Bytes 0 and 1 of the reply become the two combo indexes. A value beyond either list
            // throws, and the error is written only to the console, not to the message box.
            DoInvokedUpdate((selParams) =>
                {
                    try
                    {
                        cbxInventoryMode.SelectedIndex = selParams[0];
                        cbxNumberOfPreselects.SelectedIndex = selParams[1];
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }, selectParameters);
        }

        /// <summary>
        /// Sends the AFEC mode as the selected combo index. This handler does not read the mode
        /// back.
        /// </summary>
        private void btnSetEpicMode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            byte afecMode = (byte)cbxAfecMode.SelectedIndex;
            ActiveReader.SetAfecMode(afecMode);
        }

        [Helper]
        private void DisplayAfecMode(RFIDStatus status, byte afecMode, string caller)
        {
            // Selects the reported AFEC mode by index. An index outside the list goes to the
            // console, as it does for the select parameters.
            DoInvokedUpdate((afec) =>
                {
                    try
                    {
                        cbxAfecMode.SelectedIndex = afec;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }, afecMode);
        }

        /// <summary>
        /// Only sends the baud rate request. This handler does nothing with the result.
        /// </summary>
        private void btnGetBaudRate_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) { return; }

            readerCollection[activeReaderIndex].GetBaudRate();
        }
    #endregion "Engineering" tab UI event handlers
    }
}

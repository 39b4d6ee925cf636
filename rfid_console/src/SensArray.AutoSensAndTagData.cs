/*
 * Drives a reader's AutoSens settings and a tag commissioning workflow from a Windows Forms form.
 * Commands go out through ActiveReader and return at once. Replies come back through callbacks
 * that update controls via DoInvokedUpdate or Invoke, and most setters are followed by a matching
 * getter so the form shows what the reader reports. Inventory fills tagTIDs, tagPCs and the list
 * box from a TID access-data stream, keyed by EPC. Selecting a tag starts a read chain:
 * ReadTargettedTagData issues one bank read chosen by _uiActiveDataBank, and DisplayTagData shows
 * the result, retries or advances the index, and calls it again until the banks are done.
 * Inventory, chained reads and writes each apply the commissioning power levels first and write
 * the antenna's saved read power back when they finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RFID;
using RFID.Reader;
using AsyncRFIDReader;
using Newtonsoft.Json.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace rfid_console
{
    public partial class SensArray : Form
    {
        /// <summary>
        /// Wires four reply events of the given reader to this form's display handlers. The reader
        /// raises them asynchronously, so each handler pushes its result onto the form through
        /// DoInvokedUpdate or Invoke rather than setting controls directly. Calling this twice on
        /// the same reader adds each handler a second time, because += on an event does not check
        /// for duplicates.
        /// </summary>
        private void RegisterAutoSensCallbacks(AsyncReader reader)
        {
            reader.GetConnectionInfoReply += new AsyncReader.DeliverDataCallback<string>(DisplayConnectionInfo);
            reader.GetAutoSensStartupStateReply += new AsyncReader.DeliverDataCallback<bool>(DisplayAutoSensStartupState);
            reader.GetAutoSensProgramReply += new AsyncReader.DeliverDataCallback<string>(DisplayAutoSensProgram);
            reader.GetClearBufferReply += new AsyncReader.DeliverDataCallback<RFIDStatus>(HandleClearBufferEvent);
        }

        private void GetAutoSensSettings()
        {
            // Queues four queries and returns at once, so the boxes fill later as the replies
            // arrive. The connection, startup-state and program replies come through the handlers
            // wired in RegisterAutoSensCallbacks. Slot 0 is the only connection slot this file
            // reads or writes.
            ActiveReader.GetReaderDateTime();
            ActiveReader.GetConnectionInfo(0);
            ActiveReader.GetAutoSensStartupState();
            ActiveReader.GetAutoSensProgram();
        }

        private void DisplayReaderDateTime(RFIDStatus status, string dateAndTime, string caller)
        {
            // A 'T' separator, as in the format btnSetDateTime_Click sends, is replaced by a space
            // for the label, while the engineering log keeps the raw string.
            this.DoInvokedUpdate<string>(
                x => { lblCurrentDateTime.Text = "Current Setting: " + (x.Replace('T', ' ')); }, dateAndTime
            );          
            DisplayEngineeringMessage("Reader Date/Time = " + dateAndTime);
        }

        private void btnSetDateTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            // Sends the PC's local clock. In this custom format the unquoted 'T' is not a
            // specifier, so it passes through literally and joins the date and the time. The
            // GetReaderDateTime that follows makes the label show the reader's value after the
            // set.
            string newDate = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            ActiveReader.SetReaderDateTime(newDate);
            ActiveReader.GetReaderDateTime();
        }

        private void DisplayConnectionInfo(RFIDStatus status, string connectionString, string caller)
        {
            DisplayEngineeringMessage("Connection string: " + connectionString);
            this.DoInvokedUpdate<string>(
                connInfo =>
                {
                    // Trim on a null connection string throws NullReferenceException. The catch
                    // writes it to the engineering log instead of letting it escape the UI update.
                    try
                    {
                            txtConnectionURL.Text = connectionString.Trim();                      
                    }
                    catch (Exception eError)
                    {
                        DisplayEngineeringMessage("Display Connection Info error: ");
                        DisplayEngineeringMessage(eError.ToString());
                    }
                }, connectionString
            );
        }

        private void btnSetConnectionInfo_Click(object sender, EventArgs e)
        {
            // Writes the trimmed box text into connection slot 0, then reads slot 0 back so
            // DisplayConnectionInfo refills the box from the reader's reply.
            string conString = txtConnectionURL.Text.Trim();
            ActiveReader.SetConnectionInfo(0, conString);
            ActiveReader.GetConnectionInfo(0);
        }


        private void DisplayAutoSensStartupState(RFIDStatus status, Boolean startupState, string caller)
        {
            // Mirrors the reader's flag onto the checkbox; btnSetAutoSensStartupState_Click sends
            // the checkbox state back.
            this.DoInvokedUpdate<Boolean>( 
                x => { chkAutoSensStartupState.Checked = x; }, startupState
            );
        }

        private void DisplayAutoSensProgram(RFIDStatus status, string autoSensProgram, string caller)
        {
            this.DoInvokedUpdate<string>(
                theProg =>
                {
                    // The reply is reflowed for the box: each ';' item becomes one line, with its
                    // ',' fields joined by ", " and the line ended by ';'. An empty item, such as
                    // the one after a trailing ';' or an empty reply, still yields a line holding
                    // only ";".
                    StringBuilder sb = new StringBuilder();
                    DisplayEngineeringMessage("AutoSens Program => " + autoSensProgram);
                    txtAutoSensProgram.Clear();
                    foreach (string line in theProg.Split(';'))
                    {
                        string[] parts = line.Split(',');
                        for (int iPart = 0; iPart < parts.Length; iPart++)
                        {
                            // Items in the program are separated by ';' and fields by ','. An
                            // "i,l,N" item shows N as the character with that code, so "i,l,65"
                            // shows as "i, l, A;". An "r" item whose second field is a substring
                            // of "bl" and whose fourth field is not "0" shows that fourth field
                            // the same way. A number that fails to parse leaves charCode at 0 and shows
                            // char 0.
                            if (iPart == 2 && parts[0] == "i" && parts[1] == "l")
                            {
                                uint charCode;
                                uint.TryParse(parts[2].Trim(), out charCode);
                                sb.Append(((char)charCode).ToString());
                            }
                            else if (iPart == 3 && parts[0] == "r" && "bl".Contains(parts[1]) && parts[3] != "0")
                            {
                                uint charCode;
                                uint.TryParse(parts[3].Trim(), out charCode);
                                sb.Append(((char)charCode).ToString());
                            }
                            else 
                            {
                                sb.Append(parts[iPart]);
                            }
                            sb.Append(", ");
                        }
                        // Drops the final ", " separator. Split always returns at least one
                        // element, so every item appended at least one ", ", and this removal
                        // never runs past the start of the builder.
                        sb.Remove(sb.Length - 2, 2);
                        sb.AppendLine(";");
                    }
                    txtAutoSensProgram.Text = sb.ToString();
                }, autoSensProgram
            );
        }

        private void btnSetAutoSensProgram_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            // Sends the box text unchanged, then reads the program back so DisplayAutoSensProgram
            // rewrites the box in its display layout.
            ActiveReader.SetAutoSensProgram(txtAutoSensProgram.Text);
            ActiveReader.GetAutoSensProgram();
        }

        private void btnStartAutoSens_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
               
                // The message goes through Invoke although a click handler already runs on the UI
                // thread; Control.Invoke called on the owning thread runs the delegate directly.
                // The start command then depends on the module type.
                this.Invoke((MethodInvoker)(() => DisplayEngineeringMessage("Starting AutoSens...")));
                if (ActiveReader.modType != MODULE_TYPE.MODULE_MAGNUSS_S3)
                {
                    ActiveReader.StartAutoSensProgram();
                }
                else
                { 
                    // Auto sens started when autosens startup state is set to true.
                    ActiveReader.SetAutoSensStartupState(true);
                }
            // Shows the wait cursor and sets mbReportAutoSensStarted. The handler does not wait
            // for any reply before returning.
            UseWaitCursor = true;
            mbReportAutoSensStarted = true;
            
        }
                        
                                                                                                                                                                
        private void btnStopAutomode_Click(object sender, EventArgs e)
        {

            // The stop command and the change to continuousReadState happen together under
            // stopLock, so other code that takes the same lock sees either both or neither. Non-S3
            // modules get StopContinuousRead with the pause-interval combo's selected index, not
            // its text, narrowed to a byte; the third entry sends 2, and no selection turns -1
            // into 255 in the default unchecked context.
            lock (stopLock)
            {
                this.Invoke((MethodInvoker)(() => DisplayEngineeringMessage("Stopping AutoSens...")));
                if (ActiveReader.modType != MODULE_TYPE.MODULE_MAGNUSS_S3)
                {
                    int pauseIntervalIndex=cbxAutoSensPauseInterval.SelectedIndex;
                    ActiveReader.StopContinuousRead((byte)pauseIntervalIndex);
                }
                else
                {
                    ActiveReader.SetAutoSensStartupState(false);
                }
                continuousReadState = ContinuousReadState.USER_ISSUED_STOP;
            }
          // After the lock is released, the handler sets the wait cursor, calls
          // ContinuousReadStopped(true) and then ClearInputBuffer. HandleClearBufferEvent, wired
          // to GetClearBufferReply, closes the reader when that reply comes in.
          UseWaitCursor = true;             
            ContinuousReadStopped(true);
            ActiveReader.ClearInputBuffer();
        }
                                  
        private void btnSetAutoSensStartupState_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            // Sends the checkbox value, then queries it back so DisplayAutoSensStartupState sets
            // the checkbox from the reader's reply.
            ActiveReader.SetAutoSensStartupState(chkAutoSensStartupState.Checked);
            ActiveReader.GetAutoSensStartupState();
        }

        private void HandleClearBufferEvent(RFIDStatus status, RFIDStatus clearStatus, string caller)
        {
            // The address is copied before Close, so the log message and
            // msIPAddressOfReaderDisconnecting get the value held before closing. The field is set
            // only after Close returns, and not at all if Close throws.
            string sIPAddress = ActiveReader.ipAddress;
            this.Invoke((MethodInvoker)(() => DisplayEngineeringMessage("Disconnecting from " + sIPAddress + " ...")));
            ActiveReader.Close();
            msIPAddressOfReaderDisconnecting = sIPAddress;
        }

        private void btnInventoryTags_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
             // Resets the inventory: txtInventoryTime is set to "2", and the list box and the
             // three per-tag collections are emptied so that only records from this run appear.
             txtInventoryTime.Text = "2";
                lstTagInventory.Items.Clear();
                tagTIDs.Clear();
                tagPCs.Clear();
                tagRSSIList.Clear();

                try
                {
                    // The button stays disabled until DisplayAccessDataStreamRecord receives a
                    // non-success record, or until the catch below runs if setup throws.
                    btnInventoryTags.Enabled = false;
                    _ucSavedAntennaId = (byte)cbxWriteStationAntenna.SelectedIndex;
                    // Reads six words of the TID bank, starting at word 0, with access password 0
                    // on the write-station antenna. The antenna number is the combo's selected
                    // index.
                    const uint accessPassword = 0;
                    const byte dataBank = (byte)RFIDMemoryBank.TIDTDS; // TID Memory bank.
                    const ushort dataStart = 0;
                    const ushort dataLength = 6;

                    // Use commission power levels for inventory
                    _nSavedReadPower = ReadPowerBoxes[_ucSavedAntennaId].Value;
                    // _nSavedReadPower, saved just above, is the value
                    // DisplayAccessDataStreamRecord restores when the stream ends. The
                    // commissioning levels are parsed from the combo text: with no selection, the
                    // string cast gives null, Double.Parse throws, and the catch reports it.
                    var thePowerSettings = new PowerSettings();
                    thePowerSettings.numberOfAntennas = 1;
                    thePowerSettings.readPower[0] = Double.Parse((string)cbxCommissioningPowerLevel.SelectedItem);
                    thePowerSettings.writePower[0] = Double.Parse((string)cbxCommissioningWritePowerLevel.SelectedItem);
                    ActiveReader.reader.SetAntennaPowerSetting(_ucSavedAntennaId, thePowerSettings.readPower[0], thePowerSettings.writePower[0]);
                    txtAccessDataStream.AppendText(
                        string.Format("Reading Access Data Stream: {0}, {1}, {2}, {3}, {4}",
                                        _ucSavedAntennaId, accessPassword, dataBank, dataStart, dataLength) + Environment.NewLine);

                    // The record handler is registered before the read is issued, so it is in
                    // place when records start arriving. The same handler serves
                    // btnReadAccessData_Click.
                    ActiveReader.SetReadAccessDataStreamCallback(new AccessDataStreamHandler(DisplayAccessDataStreamRecord));
                    ActiveReader.ReadAccessDataStream(_ucSavedAntennaId, accessPassword, dataBank, dataStart, dataLength);
                }
                catch (Exception xcp)
                {
                    txtAccessDataStream.AppendText("Command failed:" + Environment.NewLine);
                    txtAccessDataStream.AppendText("  " + xcp.ToString());
                    btnInventoryTags.Enabled = true;
                }            

        }

        private void btnReadAccessData_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            txtAccessDataStream.Clear();

            try
            {
                // Unlike the inventory, this read keeps the current antenna power, but
                // _nSavedReadPower is still refreshed because DisplayAccessDataStreamRecord
                // restores it on the closing record. The bank comes from the combo index. Start
                // and length must parse as ushort, so "-1" or "70000" throws OverflowException and
                // an empty box throws FormatException, both reported by the catch.
                _ucSavedAntennaId = (byte)cbxWriteStationAntenna.SelectedIndex;
                _nSavedReadPower = ReadPowerBoxes[_ucSavedAntennaId].Value;
                const uint accessPassword = 0;
                byte dataBank = (byte)cbxAccessDataBank.SelectedIndex;
                ushort dataStart = ushort.Parse(txtAccessDataStart.Text);
                ushort dataLength = ushort.Parse(txtDataLength.Text);

                txtAccessDataStream.AppendText(
                    string.Format("Reading Access Data Stream: {0}, {1}, {2}, {3}, {4}",
                                    _ucSavedAntennaId, accessPassword, dataBank, dataStart, dataLength) + Environment.NewLine);

                ActiveReader.SetReadAccessDataStreamCallback(new AccessDataStreamHandler(DisplayAccessDataStreamRecord));
                ActiveReader.ReadAccessDataStream(_ucSavedAntennaId, accessPassword, dataBank, dataStart, dataLength);
            }
            catch (Exception xcp)
            {
                txtAccessDataStream.AppendText("Command failed:" + Environment.NewLine);
                txtAccessDataStream.AppendText("  " + xcp.ToString());
            }
        }

        private void DisplayAccessDataStreamRecord(AccessInfo accessInfo, RFIDReader reader, object obj)
        {

            // Records are handled on the UI thread through Invoke. The final else pairs with the
            // status test, not the tab test, so any non-success record takes the restore path. A
            // successful record goes to the commissioning list or to the text log, depending on
            // the selected tab.
            this.Invoke((MethodInvoker)(() =>
                {
                    if (accessInfo.Status == RFIDStatus.OPERATION_SUCCESS)
                        // Check to see if we're in commissioning mode
                        if (tabctlTopLevel.SelectedTab == tpgCommissionTags)
                        {
                            // Tags are keyed by EPC, so a tag reported again in the same inventory
                            // keeps its first entries and is listed only once.
                            if (!tagTIDs.ContainsKey(accessInfo.EPC))
                            {
                                tagTIDs.Add(accessInfo.EPC, accessInfo.TagField);
                                tagPCs.Add(accessInfo.EPC, accessInfo.EPCLength);
                                lstTagInventory.Items.Add(accessInfo.EPC);
                            }
                        }
                        else
                        {
                            txtAccessDataStream.AppendText("EPC: " + accessInfo.EPC + Environment.NewLine +
                                   "  Data: " + accessInfo.TagField + Environment.NewLine);

                        }
                    else
                    {
                        // Restore read power level
                        ActiveReader.reader.SetAntennaPowerSetting(_ucSavedAntennaId, (double)_nSavedReadPower, (double)_nSavedReadPower);
                        // The error code prints as four uppercase hex digits; for example, 31
                        // shows as "001F". The restore above uses the saved read power for both
                        // read and write power.
                        txtAccessDataStream.AppendText(string.Format("Completed with error code {0:X4}", accessInfo.ErrorCode) + Environment.NewLine);
                        btnInventoryTags.Enabled = true;
                    }
                    
                }));
        }

        private void chkUpdatePC_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void chkUpdateEPC_CheckedChanged(object sender, EventArgs e)
        {
  
        }

        /// <summary>
        /// Respond to the selection of a TID in the inventory list by 
        /// issuing a read command.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Reworked]
        private void lstTagInventory_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Returns early when the selection is cleared, when communications fail, or when the
            // data-bank offset or access password check fails. The password check takes
            // _uiAccessPassword by ref, and ReadTargettedTagData sends that value with each read.
            if (lstTagInventory.SelectedItem == null)
                return;

            if (!SetupCommunications(false))
                return;

            clearTagDataFields();
            txtWriteTagsMessages.Clear();
            txtWriteTagsMessages.AppendText("Reading tag data for selected tag." + Environment.NewLine);
            if (!ValidateUserDataOffset(_uiaDataBankAddress) || !ValidateAccessPassword(ref _uiAccessPassword))
                return;

            Console.WriteLine("User Data Offset: " + _uiaDataBankAddress[4]);         

            // Starts the bank chain at index 0 with no retries used. The TID lookup uses the list
            // text, which is the EPC key stored by DisplayAccessDataStreamRecord.
            _uiActiveDataBank = 0;
            _uiBankRetryCount = 0;
            string sTID = tagTIDs[lstTagInventory.SelectedItem.ToString()];

            _bIsMagnusTag = true;
            string[] sHexValues = sTID.Split('-');

            // Each of the six TID boxes gets one dash-separated word group, so the TID string
            // needs six groups. _bIsMagnusTag stays true only when group 0 is "E282" and group 1
            // starts with "40".
            for (int i = 0; i < 6; i++)
            {
                ((TextBox)Controls.Find("txtTID" + (i + 1).ToString(), true)[0]).Text = sHexValues[i];

                if (i == 0)
                {
                    if (sHexValues[0] != "E282")
                        _bIsMagnusTag = false;
                }
                else if (i == 1)
                {
                    if (sHexValues[1].Substring(0, 2) != "40")
                        _bIsMagnusTag = false;
                }
            }

            // Saves the antenna's read power and applies the commissioning levels for the whole
            // chain. DisplayTagData writes the saved value back once the last bank has been
            // handled.
            _ucSavedAntennaId = (byte)cbxWriteStationAntenna.SelectedIndex;
            _nSavedReadPower = ReadPowerBoxes[_ucSavedAntennaId].Value;
            // Use commission power levels for inventory read
            var thePowerSettings = new PowerSettings();
            thePowerSettings.numberOfAntennas = 1;
            thePowerSettings.readPower[_ucSavedAntennaId] = Double.Parse((string)cbxCommissioningPowerLevel.SelectedItem);
            thePowerSettings.writePower[_ucSavedAntennaId] = Double.Parse((string)cbxCommissioningWritePowerLevel.SelectedItem);
            ActiveReader.reader.SetAntennaPowerSetting(_ucSavedAntennaId, thePowerSettings.readPower[_ucSavedAntennaId], thePowerSettings.writePower[_ucSavedAntennaId]);

            // Starts the chain; each DisplayTagData call issues the next read, so this handler
            // returns long before the fields are filled.
            ReadTargettedTagData(ActiveReader);

        }

        /// <summary>
        /// For each tag data value, this method functions as a callback from the async
        /// tag data read.  After the operation, it queues the next data bank read to the async reader
        /// and then quits.  Communication with the reader is quite slow, so callbacks
        /// are used to let tag reads overlap.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="tagData"></param>
        /// <param name="caller"></param>
        private void DisplayTagData(RFIDStatus status, TagData tagData, string caller)
        {
            // Set inside the Invoke delegate and read after it. Control.Invoke blocks until the
            // delegate has run, so the flag is final by the time the retry logic tests it.
            Boolean bReadErrorDetected = false;

            this.Invoke((MethodInvoker)(() =>
                {
                    if (status == RFIDStatus.OPERATION_SUCCESS)
                    {
                        switch (tagData.bank)
                        {
                            case (byte)RFIDMemoryBank.RESERVED:
                                if (tagData.startWord == 0)
                                {
                                    // Two 16-bit words form one 32-bit password, high word first:
                                    // words 0x1234 and 0x5678 give (0x1234 << 16) + 0x5678 =
                                    // 0x12345678, shown as "12345678". Start word 0 fills the kill
                                    // password box, and any other start word fills the access
                                    // password box.
                                    txtKillPassword.Text = ((tagData.data[0] << 16) + tagData.data[1]).ToString("X8");
                                }
                                else
                                {
                                    txtAccessPassword.Text = ((tagData.data[0] << 16) + tagData.data[1]).ToString("X8");
                                }

                                break;
                            case (byte)RFIDMemoryBank.EPC:
                                txtEpcCRC.Text = tagData.data[0].ToString("X4");
                                txtEpcPC.Text = tagData.data[1].ToString("X4");
                                // The top five bits of the PC word give the EPC length in words;
                                // PC 0x3000 >> 11 is 6, so _uiaDataBankLengths[3] becomes 8,
                                // covering CRC, PC and six EPC words. ReadTargettedTagData takes
                                // each read's length from that array, so an EPC reply sets the
                                // length used for index 3.
                                ushort epcLength = (ushort)((tagData.data[1] >> 11) & 0x1f);
                                _uiaDataBankLengths[3] = (ushort)(epcLength + 2); //This is required to ensure that the TXT box for word 8 is populated when available

                                if (_uiActiveDataBank == 3)
                                {
                                    // Only the read at index 3 fills the EPC word boxes; other EPC
                                    // reads update just CRC and PC. AddRandomDataErrors gets
                                    // tagData by ref, with the count from nudSimulatedErrorCount,
                                    // before the EPC words are packed, so its changes reach both
                                    // the decoder input and the boxes.
                                    AddRandomDataErrors(ref tagData, nudSimulatedErrorCount.Value);

                                    // Packs the EPC words from word 2 onward into bytes, high byte
                                    // first. The array is sized for all dataWordLength words, so
                                    // the last four bytes stay zero: with dataWordLength 8, words
                                    // 2 to 7 fill bytes 0 to 11 and bytes 12 to 15 are zero.
                                    byte[] baEPC = new byte[tagData.dataWordLength * 2];
                                    for (int i = 2; i < tagData.dataWordLength; i++)
                                    {
                                        baEPC[(i - 2) * 2] = (byte)((tagData.data[i] >> 8) & 0xff);
                                        baEPC[(i - 2) * 2 + 1] = (byte)((tagData.data[i] >> 0) & 0xff);
                                    }

                                    byte[] baCorrectedEPC = null;
                                    int iCorrectedErrors = 0;
                                    byte[] baMessage = null;
                                    // Of the decoder's outputs, only the error count is used here:
                                    // a negative count turns the label red, and zero or more turns
                                    // it green. The boxes below show the words as read, not the
                                    // corrected bytes.
                                    FEC_BCH bchEngine = new FEC_BCH(96, 4, 68);
                                    bchEngine.decode(baEPC, out baCorrectedEPC, out iCorrectedErrors, out baMessage);

                                    // Display number of errors detected
                                    txtErrorsCorrected.Text = iCorrectedErrors.ToString();

                                    if (iCorrectedErrors < 0)
                                        lblCorrectedEPC.ForeColor = System.Drawing.Color.Red;
                                    else
                                        lblCorrectedEPC.ForeColor = System.Drawing.Color.Green;

                                    // Words 2 through epcLength+1 go to txtEPC1 through
                                    // txtEPC{epcLength}; with epcLength 6, that is txtEPC1 to
                                    // txtEPC6.
                                    for (int iWord = 2; iWord < epcLength + 2; iWord++)
                                    {
                                        string wordString = tagData.data[iWord].ToString("X4");
                                        ((TextBox)Controls.Find("txtEPC" + (iWord - 1).ToString(), true)[0]).Text = wordString;
                                    }
                                }
                                break;
                            case (byte)RFIDMemoryBank.TIDTDS:
                                //TID CODE
                                {
                                    // The TID boxes are filled from the inventory string for the
                                    // selected tag, not from the words in this reply; the reply
                                    // only sets how many boxes are filled, one per returned word.
                                    // The Magnus flag is recomputed the same way as in
                                    // lstTagInventory_SelectedIndexChanged.
                                    string sTID = tagTIDs[lstTagInventory.SelectedItem.ToString()];

                                    _bIsMagnusTag = true;
                                    string[] sHexValues = sTID.Split('-');

                                    for (int j = 0; j < tagData.dataWordLength; j++)
                                    {
                                        ((TextBox)Controls.Find("txtTID" + (j + 1).ToString(), true)[0]).Text = sHexValues[j];

                                        if (j == 0)
                                        {
                                            if (sHexValues[0] != "E282")
                                                _bIsMagnusTag = false;
                                        }
                                        else if (j == 1)
                                        {
                                            if (sHexValues[1].Substring(0, 2) != "40")
                                                _bIsMagnusTag = false;
                                        }
                                    }
                                }
                                break;
                            case (byte)RFIDMemoryBank.USER:
                                {
                                    // Display is capped at eight words, txtUM1 to txtUM8; a longer
                                    // read still fills only those boxes.
                                    int iWordCount = Math.Min(8, (int)tagData.dataWordLength);

                                    for (int i = 0; i < iWordCount; i++)
                                    {
                                        string wordString = tagData.data[i].ToString("X4");
                                        ((TextBox)Controls.Find("txtUM" + (i + 1).ToString(), true)[0]).Text = wordString;
                                    }
                                }
                                break;

                            // The three sensor-style banks each show only their first word, in
                            // decimal, in the tag message log.
                            case (byte)RFIDMemoryBank.SENSOR:
                                // Display sensor raw data.
                                DisplayTagAccessMessage("Temperature Bytes: " + tagData.data[0].ToString());
                                break;
                            case (byte)RFIDMemoryBank.RSSI:
                                // Display sensor raw data.
                                DisplayTagAccessMessage("On-Chip RSSI Bytes: " + tagData.data[0].ToString());
                                break;
                            case (byte)RFIDMemoryBank.SENSOR_CODE:
                                // Display sensor raw data.
                                DisplayTagAccessMessage("Sensor Code Bytes: " + tagData.data[0].ToString());
                                break;
                        }

                    }
                    else
                    {
                        // A failed read is only logged and flagged here; the retry decision is
                        // made after Invoke returns.
                        Console.WriteLine(string.Format("Read Tag Data ({0}) failed. Error Code: {1}. Retry count: {2}", tagData.DataBankName, tagData.accessError, _uiBankRetryCount));

                        bReadErrorDetected = true;
                    }
                }));

            if (bReadErrorDetected)
            {
                // The count is post-incremented, so a bank is given up only on its fifth failure.
                // Failures seen with counts 0 to 3 just bump the count and re-read the same bank;
                // the one seen at 4 logs "after 5 attempts" and moves on. Success and giving up
                // both advance the bank index and reset the count.
                if ((_uiBankRetryCount++) >= 4)
                {
                    if (_uiBankRetryCount >= 4 && bReadErrorDetected)
                        DisplayTagAccessMessage(string.Format("Unable to read tag field {0} after {1} attempts.", tagData.DataBankName, _uiBankRetryCount));

                    
                    _uiActiveDataBank++;
                    _uiBankRetryCount = 0;
                }
            }
            else
            {
                _uiActiveDataBank++;
                _uiBankRetryCount = 0;
            }

            // Indexes 0 to 4 are always read. Higher indexes are read only for a tag flagged as
            // Magnus, up to the length of _uiaDataBankAddress. When the chain ends, the saved read
            // power is written back as both read and write power.
            if (_uiActiveDataBank < 5
                ||
                (_bIsMagnusTag && (ulong)_uiActiveDataBank < (ulong)_uiaDataBankAddress.Length))
            {
                ReadTargettedTagData(ActiveReader);
            }
            else
                ActiveReader.reader.SetAntennaPowerSetting(_ucSavedAntennaId, (double)_nSavedReadPower, (double)_nSavedReadPower);

        }

        private void ReadTargettedTagData(AsyncReader reader)
        {
            try
            {
                // The filter selects the tag by the first 96 bits of its TID bank: (96 + 7) / 8 =
                // 12 bytes, taken from the first 24 hex digits of the dash-free TID. For example,
                // "0011-2233-4455-6677-8899-AABB" gives bytes 00 11 22 through AA BB. A shorter
                // TID string makes Substring throw, which the catch reports.
                TagFilter tagFilter = new TagFilter();

                // The list box is read through Invoke so the lookup runs on the UI thread,
                // whichever thread calls this; _sTagTID holds the result afterwards.
                this.Invoke((MethodInvoker)(() => { _sTagTID = tagTIDs[lstTagInventory.SelectedItem.ToString()].Replace("-", ""); }));

                tagFilter.memoryBankId = (byte)RFIDMemoryBank.TIDTDS;
                tagFilter.offsetFromStartOfMemoryBankInBits = 0;
                tagFilter.lengthOfFilterInBits = 96;
                tagFilter.dataBits = new byte[((tagFilter.lengthOfFilterInBits + 7) / 8)];
                for (int i = 0; i < tagFilter.dataBits.Length; i++)
                {
                    tagFilter.dataBits[i] = byte.Parse(_sTagTID.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                }

                Console.WriteLine("Filter: " + BitConverter.ToString(tagFilter.dataBits));

                // On an Astra module, when the bank index equals RESERVED's value, the filter is
                // set five times (iCount 0 to 4) and reader.Sleep(1500) runs before the read is
                // issued. Other modules get no separate filter command here, only the filter
                // passed with the read.
                if (_uiActiveDataBank == (int)RFIDMemoryBank.RESERVED && reader.modType == MODULE_TYPE.MODULE_ASTRA)
                {
                    for (int iCount = 0; iCount <= 4; iCount++)
                        reader.SetInventoryFilter(tagFilter);
                    reader.Sleep(1500);
                }

                // Each read's bank, start word and length come from three parallel arrays at the
                // same index. Those arrays must stay aligned and be at least as long as the
                // highest index the chain reaches.
                TagData myTagData = new TagData();
                myTagData.bank = _baReadDataBanks[_uiActiveDataBank];
                myTagData.startWord = _uiaDataBankAddress[_uiActiveDataBank];
                myTagData.dataWordLength = _uiaDataBankLengths[_uiActiveDataBank];

                // Update TAG User Data offset.
                if (myTagData.bank == (int)RFIDMemoryBank.USER)
                {
                    // User-memory reads ignore the array entries and take start and length from
                    // the two numeric controls, the same ones btnUpdateTagData_Click uses for
                    // writes.
                    myTagData.startWord = (ushort)nudUserDataOffset.Value;
                    myTagData.dataWordLength = (ushort)nudUserDataWordsToRead.Value;
                }

                Console.WriteLine(string.Format("Bank: {0}, Start: {1}, Length: {2}", myTagData.bank, myTagData.startWord, myTagData.dataWordLength));

                // If reading a standard tag data bank, use the ReadTagData method.
                if (_uiActiveDataBank <= 4)
                {
                    // Indexes up to 4 use ReadTagData. Higher indexes call ReadRfMicronSensorData
                    // with the bank value minus 3, and pass the filter field by field instead of
                    // as a TagFilter.
                    reader.ReadTagData(_uiAccessPassword, tagFilter, myTagData);
                }
                else // Else if reading a sensor bank, use the ReadRfMicronSensorData method.
                {
                    reader.ReadRfMicronSensorData((byte)(myTagData.bank - 3), (byte)RFMicronSensorReadIDFFormat.SENSOR_TAGS_READ_TEMPERATURE_SENSOR_AS_IDF,
                                                  _uiAccessPassword, tagFilter.memoryBankId, tagFilter.offsetFromStartOfMemoryBankInBits, tagFilter.lengthOfFilterInBits, tagFilter.dataBits, myTagData);
                }
                // The filter is cleared after the read is issued: five times on Astra modules and
                // once on other modules.
                for (int iCount = 0; iCount <= ((reader.modType == MODULE_TYPE.MODULE_ASTRA) ? 4 : 0); iCount++)
                    reader.ClearInventoryFilter();
            }
            catch (Exception xcp)
            {
                DisplayTagAccessMessage("Read Tag Data: " + xcp.Message);
            }
        }

        private void btnUpdateTagData_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            txtWriteTagsMessages.Clear();
            DisplayTagAccessMessage("Writing Tag Fields");
            DisplayTagAccessMessage("");
            // bCommandValid decides, field by field, whether a write is sent. It is reset at the
            // top of each pass and cleared when the field's box is unchecked or its text fails to
            // convert.
            Boolean bCommandValid = true;
            try
            {
                // Make sure all characters in EPC data fields only contain [0-9][A-F] etc.
                TagFilter tagFilter = null;
                // An empty authenticating password box leaves authPwd at 0; otherwise the text is
                // parsed as hex. A bad character raises FormatException, handled below, while nine
                // or more digits raise OverflowException, which falls to the outer catch.
                uint authPwd = 0;
                try
                {
                    // Returns before any power change when no tag is selected, so there is nothing
                    // to restore.
                    if (lstTagInventory.SelectedIndex < 0)
                    {
                        DisplayTagAccessMessage("Please select a tag before trying to update data fields.");
                        return;
                    }
                    if (txtAuthenticatingAccessPassword.Text.Trim() != "")
                    {
                        authPwd = Convert.ToUInt32(txtAuthenticatingAccessPassword.Text.Trim(), 16);
                    }
                    tagFilter = GetTIDFilter();
                    if (tagFilter == null)
                        return;
                }
                catch (FormatException)
                {
                    DisplayTagAccessMessage("Invalid character(s) in Authenticating Password");
                    DisplayTagAccessMessage("    Paswords can only contain [0-9A-F] ");
                    DisplayTagAccessMessage("    with no spaces or special characters.");
                    return;
                }

                // Saves the antenna's read power and applies the commissioning read and write
                // levels for the writes; the saved value is written back after the loop.
                _ucSavedAntennaId = (byte)cbxWriteStationAntenna.SelectedIndex;
                _nSavedReadPower = ReadPowerBoxes[_ucSavedAntennaId].Value;
                // Use high power levels for tag update
                var theWritePowerSettings = new PowerSettings();
                theWritePowerSettings.numberOfAntennas = 1;
                theWritePowerSettings.readPower[_ucSavedAntennaId] = Double.Parse((string)cbxCommissioningPowerLevel.SelectedItem);
                theWritePowerSettings.writePower[_ucSavedAntennaId] = Double.Parse((string)cbxCommissioningWritePowerLevel.SelectedItem);
                ActiveReader.reader.SetAntennaPowerSetting(_ucSavedAntennaId, theWritePowerSettings.readPower[_ucSavedAntennaId], theWritePowerSettings.writePower[_ucSavedAntennaId]);


                // unique memory data banks to write. 
                byte[] bankDataList = { (int)RFIDMemoryBank.RESERVED, (int)RFIDMemoryBank.RESERVED, (int)RFIDMemoryBank.EPC, (int)RFIDMemoryBank.EPC, (int)RFIDMemoryBank.USER };
                // # of words in each field to write.
                ushort[] wordCountList = { 2, 2, 1, 6, 8 };
                // Word offset in each field to write.
                ushort[] wordOffsetList = { 0, 2, 1, 2, 0 };

                // Entry i of the three tables names one field: 0 is the kill password at reserved
                // word 0, 1 the access password at reserved word 2, 2 the PC at EPC word 1, 3 the
                // EPC data from EPC word 2, and 4 the user data from word 0. Each pass builds one
                // TagData and sends it only if bCommandValid is still true after the switch.
                for (int i = 0; i < bankDataList.Length; i++)

                {
                    TagData tagDataToWrite = new TagData();
                    RFIDWriteMethod writeMethod = default(RFIDWriteMethod);
                    bCommandValid = true; // Reset flag on every pass
                    tagDataToWrite.bank = bankDataList[i];
                    tagDataToWrite.startWord = wordOffsetList[i];
                    tagDataToWrite.dataWordLength = wordCountList[i];
                    // EPC entries other than the PC get two extra words when txtEPC8 is shown, so
                    // entry 3 becomes 8 words. When the EPC box is checked, case 3 replaces that
                    // length with the count taken from the PC word.
                    if (i != 2 && tagDataToWrite.bank == (int)RFIDMemoryBank.EPC && txtEPC8.Visible)
                        tagDataToWrite.dataWordLength += 2;

                    switch (i)
                    {
                        case 0: // Kill password
                            if (chkUpdateKillPwd.Checked)
                            {
                                try
                                {
                                    // Splits the 32-bit value high word first: "12345678" gives
                                    // data[0] = 0x1234 (shift 16) and data[1] = 0x5678 (shift 0).
                                    // An empty box makes Convert.ToUInt32 with base 16 throw
                                    // ArgumentOutOfRangeException, which is why that catch reports
                                    // a blank field; nine or more digits overflow into the general
                                    // catch.
                                    uint killPwd = Convert.ToUInt32(this.txtKillPassword.Text, 16);
                                    for (int j = 0; j < 2; j++)
                                    {
                                        tagDataToWrite.data[j] = (ushort)((killPwd >> ((1 - j) * 16)) & 0xffff);
                                    }
                                }
                                catch (FormatException)
                                {
                                    DisplayTagAccessMessage("Invalid character(s) in Kill Password");
                                    DisplayTagAccessMessage("    Kill Password can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bCommandValid = false;
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    DisplayTagAccessMessage("Kill Password fields cannot be blank. ");
                                    bCommandValid = false;
                                }
                                catch (Exception x)
                                {
                                    DisplayTagAccessMessage("Kill Password field error: " + x.Message);
                                    bCommandValid = false;
                                }
                            }
                            else
                            {
                                DisplayTagAccessMessage("Skipping update of Kill Password");
                                bCommandValid = false;
                            }
                            break;
                        case 1: // Access password
                            if (chkUpdateAccessPwd.Checked)
                            {
                                try
                                {
                                    // Same high-word-first split as the kill password, written to
                                    // reserved words 2 and 3.
                                    uint accessPwd = Convert.ToUInt32(this.txtAccessPassword.Text, 16);
                                    for (int j = 0; j < 2; j++)
                                    {
                                        tagDataToWrite.data[j] = (ushort)((accessPwd >> ((1 - j) * 16)) & 0xffff);
                                    }
                                }
                                catch (FormatException)
                                {
                                    DisplayTagAccessMessage("Invalid character(s) in Access Password");
                                    DisplayTagAccessMessage("    Access Password can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bCommandValid = false;
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    DisplayTagAccessMessage("Access Password fields cannot be blank. ");
                                    bCommandValid = false;
                                }
                                catch (Exception x)
                                {
                                    DisplayTagAccessMessage("Access Password field error: " + x.Message);
                                    bCommandValid = false;
                                }
                            }
                            else
                            {
                                DisplayTagAccessMessage("Skipping update of Access Password");
                                bCommandValid = false;
                            }
                            break;
                        case 2: // EPC PC data
                            if (chkUpdatePC.Checked)
                            {
                                try
                                {
                                    // The PC word is written on its own at EPC word 1, which
                                    // changes the tag's EPC length field without touching the EPC
                                    // words.
                                    tagDataToWrite.data[0] = Convert.ToUInt16(txtEpcPC.Text, 16);
                                    DisplayTagAccessMessage("Updating PC Data ...");
                                }
                                catch (FormatException)
                                {
                                    DisplayTagAccessMessage("Invalid character(s) in PC Data");
                                    DisplayTagAccessMessage("    PC data can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bCommandValid = false;
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    DisplayTagAccessMessage("The PC Data field cannot be blank.");
                                    bCommandValid = false;
                                }
                                catch (Exception x)
                                {
                                    DisplayTagAccessMessage("PC Data field error: " + x.Message);
                                    bCommandValid = false;
                                }
                            }
                            else
                            {
                                DisplayTagAccessMessage("Skipping update of PC Data");
                                bCommandValid = false;
                            }
                            break;
                        case 3: // EPC data
                            if (chkUpdateEPC.Checked)
                            {
                                try
                                {
                                    // Take highest 5 bits (EPC length in words) and set word length to that.
                                    UInt16 iWordsToWrite = Convert.ToUInt16(txtEpcPC.Text, 16);
                                    // Shifting a 16-bit value right by 11 leaves only its top five
                                    // bits, the length in words. PC "3000" gives 6, so txtEPC1 to
                                    // txtEPC6 are written from EPC word 2, and a PC of "0000"
                                    // gives 0, sending the write with no words. A length beyond
                                    // the existing boxes makes Controls.Find return an empty
                                    // array, and indexing it throws into the general catch.
                                    iWordsToWrite >>= 11;
                                    tagDataToWrite.dataWordLength = iWordsToWrite;

                                    // Write words to output.
                                    for (int iWord = 0; iWord < tagDataToWrite.dataWordLength; iWord++)
                                    {
                                        // retrieve characters in EPC Data word fields.
                                        ushort wordValue = Convert.ToUInt16(((TextBox)Controls.Find("txtEPC" + (iWord + 1).ToString(), true)[0]).Text, 16);
                                        tagDataToWrite.data[iWord] = wordValue;
                                    }
                                    DisplayTagAccessMessage(string.Format("Updating EPC Data ({0} words) ...", tagDataToWrite.dataWordLength));
                                }
                                catch (FormatException)
                                {
                                    DisplayTagAccessMessage("Invalid character(s) in PC or EPC Data");
                                    DisplayTagAccessMessage("    Data can only contain [0-9A-F] with");
                                    DisplayTagAccessMessage("    no spaces or special characters.");
                                    bCommandValid = false;
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    DisplayTagAccessMessage("Blank field in PC or EPC Data");
                                    DisplayTagAccessMessage("    Data fields cannot be blank.");
                                    bCommandValid = false;
                                }
                                catch (Exception x)
                                {
                                    DisplayTagAccessMessage("PC or EPC Data field error: " + x.Message);
                                    bCommandValid = false;
                                }
                            }
                            else
                            {
                                DisplayTagAccessMessage("Skipping update of EPC Data");
                                bCommandValid = false;
                            }
                            break;
                        case 4: // User data
                            if (chkUpdateUserData.Checked)
                            {
                                try
                                {
                                    // Start and length come from the numeric controls shared with
                                    // the user-memory read. Words are taken from txtUM1 onward, so
                                    // a length that names a missing box makes the Find index throw
                                    // into the general catch.
                                    tagDataToWrite.dataWordLength = (ushort)nudUserDataWordsToRead.Value;
                                    tagDataToWrite.startWord = (ushort)nudUserDataOffset.Value;

                                    // Write words to output.
                                    for (int iWord = 0; iWord < tagDataToWrite.dataWordLength; iWord++)
                                    {
                                        // retrieve characters in User Data word fields.
                                        ushort wordValue = Convert.ToUInt16(((TextBox)Controls.Find("txtUM" + (iWord + 1).ToString(), true)[0]).Text, 16);
                                        tagDataToWrite.data[iWord] = wordValue;
                                    }
                                    DisplayTagAccessMessage("Updating User Data ...");
                                }
                                catch (FormatException)
                                {
                                    DisplayTagAccessMessage("Invalid character(s) in User Data");
                                    DisplayTagAccessMessage("    User data can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bCommandValid = false;
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    DisplayTagAccessMessage("Blank field in User Data");
                                    DisplayTagAccessMessage("    User data fields cannot be blank. ");
                                    bCommandValid = false;
                                }
                                catch (Exception x)
                                {
                                    DisplayTagAccessMessage("User Data field error: " + x.Message);
                                    bCommandValid = false;
                                }
                            }
                            else
                            {
                                DisplayTagAccessMessage("Skipping update of User Data");
                                bCommandValid = false;
                            }
                            break;
                    }
                    if (bCommandValid)
                    {
                        // The TID filter, built once before the loop, selects the tag for every
                        // write; authPwd, the constants and the default write method are the same
                        // for all five fields.
                        ActiveReader.WriteTagData(authPwd, tagFilter, tagDataToWrite, 0x4, writeMethod, 0x7, true, true);
                    }
                }

                // After all writes are issued, the filter is cleared five times on Astra modules
                // and once on others, and the saved read power is written back as both read and
                // write power.
                for (int iCount = 0; iCount <= ((ActiveReader.modType == MODULE_TYPE.MODULE_ASTRA) ? 4 : 0); iCount++)
                    ActiveReader.ClearInventoryFilter();

                ActiveReader.reader.SetAntennaPowerSetting(_ucSavedAntennaId, (double)_nSavedReadPower, (double)_nSavedReadPower);
            }
            catch (Exception xcp)
            {
                // Reports the full exception text, stack included, for any failure not handled
                // inside a field's own catch.
                DisplayTagAccessMessage("Update Selected Tag Fields: " + xcp.ToString());
            }
        }

        /// <summary>
        /// Build selection filter using the values in the TID filter data fields.
        /// </summary>
        /// <returns>A tag filter matching any data set in the TID filter fields</returns>
        [Helper]
        private TagFilter GetTIDFilter()
        {
            // Builds the same 96-bit TID filter as ReadTargettedTagData: 12 bytes from the first
            // 24 hex digits of the selected tag's dash-free TID, so
            // "0011-2233-4455-6677-8899-AABB" gives 00 11 22 through AA BB. It reads SelectedItem
            // directly; btnUpdateTagData_Click checks for a selection first, because a null
            // SelectedItem would throw here.
            TagFilter tagFilter = new TagFilter();

            tagFilter.memoryBankId = (byte)RFIDMemoryBank.TIDTDS;
            tagFilter.offsetFromStartOfMemoryBankInBits = 0;
            tagFilter.lengthOfFilterInBits = 96;
            int filterLengthInBytes = (tagFilter.lengthOfFilterInBits + 7) / 8;
            tagFilter.dataBits = new byte[filterLengthInBytes];

            string sTID = tagTIDs[lstTagInventory.SelectedItem.ToString()].Replace("-", "");

            for (int i = 0; i < filterLengthInBytes; i++)
            {
                tagFilter.dataBits[i] = byte.Parse(sTID.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return tagFilter;
        }
    }
}

/*
 * Handles tag memory access, EPIC sensor decoding and the multi-reader concurrent read for the
 * main form. Button handlers build a TID filter from the selected tag and send lock or kill
 * commands to the active reader. Reply handlers marshal reader results back to the UI thread with
 * Invoke and report them. EPICPower, DetermineCodec and the hex helpers pick a BCH or RS decoder
 * from the PC word, decode the PC and EPC bytes, and rewrite the read's EPC, PC and status;
 * GetEpicAnnotations turns the resulting error code into a label and a highlight color. The
 * concurrent read starts every reader in readerSequence, stops them all when the dwell timer
 * fires, and restarts them once each has reported NO_TAG_FOUND; continuousReadState, guarded by
 * contStopLock, decides whether that last report restarts or ends the run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

using Console = System.Console;

using AsyncRFIDReader;
using RFID.Reader;
using System.Threading;
using Newtonsoft.Json;


namespace rfid_console
{
    public partial class SensArray : System.Windows.Forms.Form
    {
        /// <summary>
        /// Reports a write result on the UI thread; Invoke blocks the calling thread until the UI
        /// work is done. Only a successful write into the EPC bank at word 2 or later renames the
        /// selected tag in the list. Word 1 is the PC and word 0 is the CRC, so a write there
        /// changes nothing in the list.
        /// </summary>
        void WriteTagDataReply(RFIDStatus status, TagData tagData, string caller)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                if (status == RFIDStatus.OPERATION_SUCCESS && tagData.bank == (byte)RFIDMemoryBank.EPC && tagData.startWord>=2)
                {

                    // Rebuilds the written words as big-endian bytes so the new EPC is formatted
                    // like the list entries. For example, the words 0x3000 and 0x1234 become the
                    // bytes 30 00 12 34 and the string "30-00-12-34".
                    byte[] writeDataBytes = new byte[tagData.dataWordLength * 2];
                    for (int i = 0; i < tagData.dataWordLength; i++)
                    {
                        ushort wordData = tagData.data[i];
                        writeDataBytes[i * 2] = (byte)((wordData >> 8) & 0xff);
                        writeDataBytes[i * 2 + 1] = (byte)((wordData >> 0) & 0xff);
                    }

                    // The selected list entry is taken to be the tag that was written, so a
                    // selection must still exist when this reply arrives.
                    string oldEpc = lstTagInventory.SelectedItem.ToString();
                    string newEpc = BitConverter.ToString(writeDataBytes, 0, tagData.dataWordLength * 2);
                    // The old entry is removed and the new EPC is appended, so the tag moves to
                    // the end of the list and index is its new position.
                    lstTagInventory.Items.RemoveAt(lstTagInventory.SelectedIndex);
                    int index = lstTagInventory.Items.Add(newEpc);
                    // This re-keys tagTIDs from the old EPC to the new one while keeping the
                    // TID, before the selection below looks it up. The old key must exist, and the
                    // new EPC must not already be a key, or Add throws.
                    string tagTID = tagTIDs[oldEpc];
                    tagTIDs.Remove(oldEpc);
                    tagTIDs.Add(newEpc, tagTID);                   
                    // The reader is still busy with this write, so the selection handler reads
                    // nothing; the whole chain is read again here, into emptied EPC boxes.
                    lstTagInventory.SelectedIndex = index;
                    for (int i = 1; i <= 16; i++)
                        ((TextBox)Controls.Find("txtEPC" + i, true)[0]).Text = "";
                    _uiActiveDataBank = 0;
                    ReadTargettedTagData(ActiveReader);
                }
                // The label depends on bank and start word alone. In the reserved bank, word 0 is
                // the kill password and any other word is the access password. In the EPC bank,
                // word 1 is the PC and any other word, including 0, counts as EPC data. A bank not
                // listed keeps the placeholder text.
                string writtenField = "Oops";
                switch (tagData.bank)
                {
                    case (byte)RFIDMemoryBank.RESERVED:
                        if (tagData.startWord == 0)
                        {
                            writtenField = "Kill Password";
                        }
                        else
                        {
                            writtenField = "Access Password";
                        }
                        break;
                    case (byte)RFIDMemoryBank.EPC:
                        if (tagData.startWord == 1)
                        {
                            writtenField = "PC Data";
                        }
                        else
                        {
                            writtenField = "EPC Data";
                        }
                        break;
                    case (byte)RFIDMemoryBank.USER:
                        writtenField = "User Data";
                        break;
                }

                // A message is shown for every reply, after any list update above; on failure
                // tagData.accessError carries the tag's error code.
                if (status == RFIDStatus.OPERATION_SUCCESS)
                {
                    DisplayTagAccessMessage("Write " + writtenField + " succeeded.");
                }
                else
                {
                    DisplayTagAccessMessage("Write " + writtenField + " failed. Error Code: " + tagData.accessError);
                }
            }));
        }
                
        /// <summary>
        /// Sends one lock command addressed by the TID of the tag shown in the TID boxes. Nothing
        /// here reports success; the outcome is shown when DisplayTagLockReply is called with the
        /// reader's status.
        /// </summary>
        private void btnUpdateTagLocks_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
            {
                return;
            }
            DisplayTagAccessMessage("");
            DisplayTagAccessMessage("Locking tag data");
            try
            {
                // An empty first TID box means no tag has been selected, so nothing is sent.
                if (txtTID1.Text.Trim() == "")
                {
                    DisplayTagAccessMessage("Please select a tag before trying to lock data fields.");
                    return;
                }
                TagFilter tagFilter = GetTIDFilter();
                // A null filter ends the handler here without a message of its own.
                if (tagFilter == null)
                {
                    return;
                }
                // A blank password box leaves the access password at 0. Any other text is parsed
                // as hex, and text that is not hex or does not fit in 32 bits throws into the
                // catch below, which reports it as a setup problem.
                uint accessPassword = 0;
                if (txtAuthenticatingAccessPassword.Text.Trim() != "")
                {
                    accessPassword = System.Convert.ToUInt32(txtAuthenticatingAccessPassword.Text.Trim(), 16);
                }

                // Each of the four lock fields is set only when its combo box reads exactly "Lock"
                // or "Unlock", compared case-sensitively. Any other text leaves that field as new
                // TagLocks left it.
                TagLocks locks = new TagLocks();

                if (String.Compare(cbxAccessPwdLock.Text, "Lock") == 0)
                {
                    locks.accessLock |= RFIDLockState.ACCESSIBILITY_LOCK;
                }
                else if (String.Compare(cbxAccessPwdLock.Text, "Unlock") == 0)
                {
                    locks.accessLock |= RFIDLockState.ACCESSIBILITY_UNLOCK;
                }

                if (String.Compare(cbxKillPwdLock.Text, "Lock") == 0)
                {
                    locks.killLock |= RFIDLockState.ACCESSIBILITY_LOCK;
                }
                else if (String.Compare(cbxKillPwdLock.Text, "Unlock") == 0)
                {
                    locks.killLock |= RFIDLockState.ACCESSIBILITY_UNLOCK;
                }

                if (String.Compare(cbxEpcLock.Text, "Lock") == 0)
                {
                    locks.epcLock |= RFIDLockState.ACCESSIBILITY_LOCK;
                }
                else if (String.Compare(cbxEpcLock.Text, "Unlock") == 0)
                {
                    locks.epcLock |= RFIDLockState.ACCESSIBILITY_UNLOCK;
                }

                if (String.Compare(cbxUserMemLock.Text, "Lock") == 0)
                {
                    locks.userMemoryLock |= RFIDLockState.ACCESSIBILITY_LOCK;
                }
                else if (String.Compare(cbxUserMemLock.Text, "Unlock") == 0)
                {
                    locks.userMemoryLock |= RFIDLockState.ACCESSIBILITY_UNLOCK;
                }

                readerCollection[activeReaderIndex].LockTag(accessPassword, tagFilter, locks);
            }
            catch (Exception ex)
            {
                DisplayTagAccessMessage("Lock Tag Setup problem: " + ex.ToString());
                return;
            }
        }

        /// <summary>
        /// Marshals the lock reply to the UI thread with Invoke, so it can be called from any
        /// thread; locks.accessError is shown only when the status is not OPERATION_SUCCESS.
        /// </summary>
        void DisplayTagLockReply(RFIDStatus status, TagLocks locks, string caller)
        {
           
             this.Invoke(new MethodInvoker(() =>
             {
                 if (status == RFIDStatus.OPERATION_SUCCESS)
                 {
                     DisplayTagAccessMessage("Lock tag data succeeded.");
                 }
                 else
                 {
                     DisplayTagAccessMessage("Lock tag data failed. Error Code: " + locks.accessError);
                 }
             }));
        }

        /// <summary>
        /// Asks for the kill password and repeats the prompt until it parses. It then sends one
        /// kill command filtered on the six TID words shown for the selected tag.
        /// </summary>
        private void btnKillTag_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
            {
                return;
            }
            DisplayTagAccessMessage("");
            DisplayTagAccessMessage("Killing tag");

            if (txtTID1.Text.Trim() == "")
            {
                DisplayTagAccessMessage("Please select a tag before trying to kill it.");
                return;
            }

            uint killPassword = 0;
            // The password is shown in plain text (PasswordChar '\0') so it can be checked before
            // the kill. The same dialog instance is reopened until the entry parses or the user
            // cancels.
            DialogRequestPassword dlg = new DialogRequestPassword();
            dlg.lblPrompt.Text = "Confirm the Kill Password (use [0-9A-F] only):";
            dlg.txtPassword.PasswordChar = '\0';
            while (true)
            {
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    txtWriteTagsMessages.AppendText("Kill Tag operation canceled." + System.Environment.NewLine);
                    return;
                }
                else if (!System.UInt32.TryParse(dlg.txtPassword.Text, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out killPassword))
                {
                    txtWriteTagsMessages.AppendText("The Kill Password is invalid." + System.Environment.NewLine);
                    if (dlg.txtPassword.Text.Trim() == "")
                    {
                        txtWriteTagsMessages.AppendText("The Kill Password cannot be blank." + System.Environment.NewLine);
                    }
                    else
                    {
                        txtWriteTagsMessages.AppendText("The Kill Password must be from 1 to 8 hex digits [0-9A-F]." + System.Environment.NewLine);
                    }
                    // Only the prompt changes on retry; the rejected text stays in the dialog's
                    // box for editing.
                    dlg.lblPrompt.Text = "Retry entering the Kill Password (use [0-9A-F] only):";
                }
                else
                {
                    break;
                }
            }
            DisplayTagAccessMessage("Killing tag ...");
            // The password is stored on the reader object as well as being passed to KillTag
            // below.
            readerCollection[activeReaderIndex].killPassword = killPassword;
            try
            {
                // The filter matches 96 bits from the start of the TID bank: six 16-bit words from
                // txtTID1 to txtTID6, each stored high byte first. For example, "E280" becomes
                // dataBits 0xE2, 0x80.
                TagFilter tagFilter = new TagFilter();
                tagFilter.memoryBankId = (byte)RFIDMemoryBank.TIDTDS;
                tagFilter.offsetFromStartOfMemoryBankInBits = 0;
                tagFilter.lengthOfFilterInBits = 96;
                for (int i = 0; i < tagFilter.lengthOfFilterInBits / 16; i++)
                {
                    TextBox tidBox = (TextBox)(this.Controls.Find("txtTID" + (i + 1), true)[0]);
                    ushort tidWord = 0;
                    try
                    {
                        tidWord = System.Convert.ToUInt16(tidBox.Text, 16);
                    }
                    catch (Exception ex)
                    {
                        // A TID box that is empty or not hex stops the kill before anything is
                        // sent; a message box reports it instead of the access message area.
                        MessageBox.Show("TID Conversion Error: " + System.Environment.NewLine + ex.Message);
                        return;
                    }
                    tagFilter.dataBits[i * 2 + 0] = (byte)((tidWord >> 8) & 0xff);
                    tagFilter.dataBits[i * 2 + 1] = (byte)((tidWord >> 0) & 0xff);
                }

                readerCollection[activeReaderIndex].KillTag(killPassword, tagFilter);

            }
            catch (Exception ex)
            {
                DisplayTagAccessMessage("Kill Tag Setup problem: " + ex.ToString());
                return;
            }

        }

        /// <summary>
        /// Reports a kill result on the UI thread through Invoke; accessError is shown only on
        /// failure.
        /// </summary>
        void DisplayKillTagReply(RFIDStatus status, byte accessError, string caller)
        {

            this.Invoke(new MethodInvoker(() =>
            {
                if (status == RFIDStatus.OPERATION_SUCCESS)
                {
                    DisplayTagAccessMessage("Kill Tag succeeded.");
                }
                else
                {
                    DisplayTagAccessMessage("Kill Tag failed. Error Code: " + accessError);
                }
            }));

        }

        /// <summary>
        /// Empties the password, CRC, PC, TID, EPC, FEC and user memory boxes. One pass over index
        /// 1 to 8 clears TID boxes 1 to 6, EPC boxes index and index+8 (together 1 to 16), three
        /// FEC boxes and user memory boxes 1 to 8.
        /// </summary>
        public void clearTagDataFields()
        {
            txtAccessPassword.Text = "";
            txtKillPassword.Text = "";
            txtEpcCRC.Text = "";
            txtEpcPC.Text = "";
            for (int index = 1; index <= 8; ++index)
            {
                if (index <= 6)
                {
                    ((TextBox)this.Controls.Find("txtTID" + index, true)[0]).Text = "";
                }
                ((TextBox)this.Controls.Find("txtEPC" + index, true)[0]).Text = "";
                ((TextBox)this.Controls.Find("txtEPC" + (index + 8), true)[0]).Text = "";

                // Controls.Find returns an empty array when no control has the name, so [0]
                // throws. Inside this try, a missing FEC box is only logged, the FEC boxes after
                // it for that index are skipped, and the loop goes on to the user memory box.
                try
                {
                    ((TextBox)this.Controls.Find("txtFEC_0" + index, true)[0]).Text = "";
                    ((TextBox)this.Controls.Find("txtFEC_1" + index, true)[0]).Text = "";
                    ((TextBox)this.Controls.Find("txtFEC_2" + index, true)[0]).Text = "";
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                ((TextBox)this.Controls.Find("txtUM" + index, true)[0]).Text = "";
            }
        }

        /// <summary>
        /// Decodes an EPIC sensor read in place, rewriting readInfo.EPIC, EPC, PC and the sensor
        /// status. Only reads whose sensorStatus is 128 are decoded; any other value returns at
        /// once. A PC that DetermineCodec maps to no codec returns after logging.
        /// </summary>
        private void EPICPower(TagReadInfo readInfo)
        {
            if (((SensorInfo)readInfo).sensorStatus != 128)
                return;

            // With chkDispPC checked, the first six characters of the EPC string, two bytes in
            // "XX-XX-" form, are dropped before the PC word is prepended below.
            if (chkDispPC.Checked)
            {
                readInfo.EPC = readInfo.EPC.Remove(0, 6);
            }

            int result = 0;
            // combine is the PC in hex followed by the EPC hex without dashes, and count is its
            // length in bytes. For example, PC 0x3400 and EPC "AB-CD" give "3400ABCD", which is 4
            // bytes.
            string combine = Convert.ToString((int)readInfo.PC, 16) + readInfo.EPC.Replace("-", "");
            uint count = (uint)(combine.Length / 2);
            byte[] bytes = StringToByteArrayFastest(combine);

            // The RS decoder writes its decoded bytes into fecDec94 and fecDec30, and one extra
            // value into fec[0], which becomes EPIC[3].
            byte[] fecDec94 = new byte[18];
            byte[] fecDec30 = new byte[10];

            int[] fec = new int[1];

            //determine what to decode based on the PC bits 
            EPIC_CODEC_TYPE codecType = DetermineCodec(readInfo.PC);
            switch (codecType)
            {
                case EPIC_CODEC_TYPE.EPIC_CODEC_NONE:
                    Console.WriteLine(string.Format("NONE, PC = {0:X4}", readInfo.PC));
                    return;

                // The BCH decoder writes a comma-separated result into output, and its fields
                // become readInfo.EPIC. EPICFormat is passed through to it, and below it also
                // decides which field holds the corrected data.
                case EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128:
                    Console.WriteLine(string.Format("BCH, PC = {0:X4}", readInfo.PC));    // call BCH decode method 
                    StringBuilder output = new StringBuilder(512);
                    result = codec0.CallUTIL_FECDecode(bytes, count, output, output.Capacity + 1, EPICFormat);
                    readInfo.EPIC = output.ToString().Split(',');
                    break;

                // For RS the four EPIC fields are built here: the result code, the original PC as
                // four hex digits, the decoded data, and fec[0].
                case EPIC_CODEC_TYPE.EPIC_CODEC_RS_128:
                    Console.WriteLine(string.Format("RS, PC = {0:X4}", readInfo.PC));    // call RS decode method 
                    result = codec1.CallUTIL_FECDecode(bytes, fecDec94, fec, fecDec30);

                    readInfo.EPIC = new string[4];
                    readInfo.EPIC[0] = result.ToString();
                    readInfo.EPIC[1] = (readInfo.PC >> 8).ToString("X2") + (readInfo.PC & 0xff).ToString("X2");
                    // Results 0, 2 and 5 take 12, 14 and 18 bytes of fecDec94, which is sized for
                    // the largest case. Any other result decodes nothing, so the read's own PC and
                    // EPC stand in for the decoded data.
                    switch (result)
                    {
                        case 0:
                            readInfo.EPIC[2] = BitConverter.ToString(fecDec94, 0, 12).Replace("-", "");
                            break;
                        case 2:
                            readInfo.EPIC[2] = BitConverter.ToString(fecDec94, 0, 14).Replace("-", "");
                            break;
                        case 5:
                            readInfo.EPIC[2] = BitConverter.ToString(fecDec94, 0, 18).Replace("-", "");
                            break;
                        default:
                            readInfo.EPIC[2] = readInfo.EPIC[1] + readInfo.EPC.Replace("-", "");
                            break;
                    }
                    readInfo.EPIC[3] = fec[0].ToString();
                    break;
            }

            // A clean decode (result 0) replaces the status with EPIC[3] only for EPICFormat 1 or
            // 2. Results 1 to 5 become 129 to 133, the codes GetBitErrorIndicator labels NO KEY
            // through CORRUPT. Any other result leaves the status at 128.
            if (result == 0)
            {
                if (EPICFormat == 1 || EPICFormat == 2)
                {
                    ((SensorInfo)readInfo).sensorStatus = Convert.ToByte(readInfo.EPIC[3]);
                }
            }
            else if (result >= 1 && result <= 5)
            {
                ((SensorInfo)readInfo).sensorStatus = (byte)(128 + result);
            }

            Console.WriteLine("EPIC[] = " + readInfo.EPIC[0] + ", " + readInfo.EPIC[1] + ", " + readInfo.EPIC[2] + ", " + readInfo.EPIC[3] + " ");

            string corrected;

            // When EPIC[0] is not "0", the corrected string begins with four PC hex digits. They
            // are kept only when the PC is displayed, and readInfo.PC is left unchanged.
            if (readInfo.EPIC[0] != "0")
            {
                if (codecType == EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128)
                    corrected = (EPICFormat == 2) ? readInfo.EPIC[3] : readInfo.EPIC[2];
                else
                    corrected = readInfo.EPIC[2];

                if (!chkDispPC.Checked)
                {
                    Console.WriteLine("Decoded PC (1): " + corrected.Substring(0, 4));
                    corrected = corrected.Remove(0, 4);
                }

                // The empty-bodied loop puts a dash after every two hex digits. For example,
                // "ABCDEF" gets a dash at index 2 and then at 5, giving "AB-CD-EF", and the loop
                // stops when i reaches the new length, 8.
                for (int i = 2; i < corrected.Length; corrected = corrected.Insert(i, "-"), i += 3) { }

                readInfo.EPC = corrected;
            }
            else
            {
                // When EPIC[0] is "0", the corrected data carries no PC. The decoded PC in EPIC[1]
                // is prepended only when the PC is displayed, and it always replaces readInfo.PC.
                corrected = (EPICFormat == 2) ? readInfo.EPIC[3] : readInfo.EPIC[2];
                if (chkDispPC.Checked)
                {
                    corrected = corrected.Insert(0, readInfo.EPIC[1]);
                }

                for (int i = 2; i < corrected.Length; corrected = corrected.Insert(i, "-"), i += 3) { }

                readInfo.EPC = corrected;

                Console.WriteLine("Decoded PC (2): " + readInfo.EPIC[1]);
                readInfo.PC = Convert.ToUInt16(readInfo.EPIC[1], 16);
            }

        }

        /// <summary>
        /// Chooses a decoder from the bits of the PC word. bitArray holds the bits most significant
        /// first, so bitArray[0] is bit 15 and bitArray[15] is bit 0.
        /// </summary>
        private static EPIC_CODEC_TYPE DetermineCodec(ushort PCword)
        {
            EPIC_CODEC_TYPE codecType = EPIC_CODEC_TYPE.EPIC_CODEC_NONE;
            int count = 0;
            byte[] bitArray = new byte[16];

            Array.Clear(bitArray, 0, 16);

            for (int i=0, j=15; i<16; i++, j--)
            {
                bitArray[j] = (byte)((PCword >> i) & 0x01);
            }
            //check for sensor and condition


            count = bitArray[7] + (1 - bitArray[8]);
            // Together with the line above, count is bit 8, plus the inverse of bit 7, plus the
            // seven bits 6 to 0, so it ranges from 0 to 9.
            for (int i = 9; i < 16; i++)
            {
                count += bitArray[i];
            }

            // A count below 3 returns NONE. For example, PC 0x3000 has bits 8 to 0 all clear, so
            // count is 0 + 1 + 0 = 1.
            int noEpicData;
            if (count < 3)
            {
                noEpicData = 0;
            }
            else
            {
                noEpicData = 1;
            }

            //if no EPIC sensor/condition return empty string
            if (noEpicData == 0)
            {
                return codecType;
            }

            int numOneWord1, numOneWord2;

            // These are two three-bit votes: numOneWord1 counts bits 15, 5 and 3, and numOneWord2
            // counts bits 14, 6 and 4. The test below returns NONE unless at least one vote
            // reaches 2. For example, bits 14 and 6 set with 15, 5 and 3 clear give votes of 0 and
            // 2, which goes on, while votes of 1 and 1 stop.
            numOneWord1 = bitArray[0] + bitArray[10] + bitArray[12];
            numOneWord2 = bitArray[1] + bitArray[9] + bitArray[11];

            //error detection in PC + NSI
            if ((numOneWord1 > 1 || numOneWord2 < 2) && (numOneWord1 < 2 || numOneWord2 > 1) && (numOneWord1 < 2 || numOneWord2 < 2))
            {
                return codecType ;
            }


            //choose the correct decoder (with or without data.ext)
            int dataExtConfigured = 1 - bitArray[13] + bitArray[14] + (1 - bitArray[15]);


            // dataExtConfigured is the inverse of bit 2, plus bit 1, plus the inverse of bit 0, so
            // it ranges from 0 to 3. A value of 0 or 1 selects BCH and 2 or 3 selects RS. For
            // example, bits 2, 1, 0 of 1, 0, 1 give 0 (BCH), while 0, 1, 0 give 3 (RS).
            switch (dataExtConfigured)
            {
                case 0:
                case 1:
                    {
                        codecType = EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128; //BCH without reserved memory 
                        break;
                    }
                case 2:
                case 3:
                    {
                        codecType = EPIC_CODEC_TYPE.EPIC_CODEC_RS_128;
                        break;
                    }
                default:
                    codecType = EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128; //BCH with reserved memory 
                    break;
                
            }


            return codecType;

        }

        /// <summary>
        /// Turns a tag's BitError into the text shown for it and a highlight color, and returns the
        /// EPC string's length.
        /// </summary>
        private static void GetEpicAnnotations(TagObject item, out string bitERR, out int EPCLength, out System.Drawing.Color HighlightColor)
        {
            bitERR = item.BitError.ToString();
            EPCLength = item.EPC.Length;
            int BitError = item.BitError;

            bool isOTAError = false;
            bool isEPICPCFixed = false;   // not currently supported

            // The call strips the 0x40 and 0x20 flags from BitError, so the tests below see only
            // bit 0x80 and the low bits.
            bitERR = DecodeEpicErrorInfo(ref BitError, ref isOTAError, ref isEPICPCFixed);

            // Later rules override earlier ones: black by default, then green for an error-free
            // value, red for CORRUPT, deep pink for the OTA flag and orange when the PC was fixed.
            // For example, BitError 0xC5 strips to 0x85 (133) and reads CORRUPT, but it ends deep
            // pink because the OTA test comes after the red one.
            HighlightColor = Color.Black;

            if ((BitError & 0x80) == 0) // No Errors; a valid temp and condition
            {
                if (isOTAError)
                {
                    HighlightColor = Color.DeepPink;
                }
                else
                {
                    HighlightColor = Color.Green;
                }
            }

            if (bitERR == "CORRUPT")
            {
                HighlightColor = Color.Red;
            }

            if (isOTAError)
            {
                HighlightColor = Color.DeepPink;
            }

            if (isEPICPCFixed)
            {
                HighlightColor = Color.Orange;
            }

            if (EPCLength < 0)
            {
                EPCLength = 0;
            }
        }

        /// <summary>
        /// Clears the OTA flag (0x40) and the PC-fixed flag (0x20) from iBitError and reports each
        /// through its ref bool. It returns the remaining value as a number when bit 0x80 is clear,
        /// or as a label from GetBitErrorIndicator when it is set. The bools are only ever set to
        /// true, so callers pass them in as false. For example, 0x45 (69) sets isOTAError and
        /// returns "5".
        /// </summary>
        private static string DecodeEpicErrorInfo(ref int iBitError, ref bool isOTAError, ref bool isEPICpcFixed)
        {
            string EpicReturnValue;

            // Before passing iBitError to GetBitErrorIndicator, we need to catch the additional decodes of token fmt #2
            if ((iBitError & 0x40) == 0x40)	  // Then this is an OTA Error indication
            {
                isOTAError = true;
                iBitError = iBitError & ~0x40;
            }

            // Some items in the original PC may be fixed by the Codec
            if ((iBitError & 0x20) == 0x20)
            {
                isEPICpcFixed = true;
                iBitError = iBitError & ~0x20;
            }

            if ((iBitError & 0x80) == 0)	// if no Errors; send temperature and condition
            {
                EpicReturnValue = iBitError.ToString();
            }
            else
            {
                EpicReturnValue = GetBitErrorIndicator(iBitError);
            }
            return EpicReturnValue;
        }

        /// <summary>
        /// Maps the error codes 129 to 133 to labels; 128 and every other value give an empty
        /// string.
        /// </summary>
        private static string GetBitErrorIndicator(int iBitError)
        {
            string sReturnValue;

            switch (iBitError)
            {
                case 128:   // string value empty for normal temperature (no error) 
                    sReturnValue = "";
                    break;
                case 129:
                    sReturnValue = "NO KEY";
                    break;
                case 130:
                    sReturnValue = "LEGACY";
                    break;
                case 131:
                    sReturnValue = "UNSUPPORTED_TAGSIZE";
                    break;
                case 132:
                    sReturnValue = "UNKNOWN_ERROR";
                    break;
                case 133:
                    sReturnValue = "CORRUPT";
                    break;
                default:
                    sReturnValue = "";
                    break;
            }

            return sReturnValue;
        }


        /// <summary>
        /// Converts a hex string to bytes, two digits per byte, high digit first; an odd length
        /// throws. For example, "3A0f" gives 0x3A, 0x0F.
        /// </summary>
        private static byte[] StringToByteArrayFastest(string hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Works from the character code: '0' to '9' (48 to 57) minus 48, 'A' to 'F' (65 to 70)
        /// minus 55, and 'a' to 'f' (97 to 102) minus 87, so 'B' and 'b' both give 11. Other
        /// characters are not rejected and give values outside 0 to 15.
        /// </summary>
        private static int GetHexVal(char hex)
        {
            int val = (int)hex;
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        public event EventHandler<ConcurrentReadState> ConcurrentReadStateChanged;

        /// <summary>
        /// Raises ConcurrentReadStateChanged on the UI thread. The handler is copied to a local
        /// first, so a subscriber removed after the null check cannot make the call fail. Invoke
        /// waits until every handler has run.
        /// </summary>
        protected virtual void OnConcurrentReadStateChanged(ConcurrentReadState e)
        {
            EventHandler<ConcurrentReadState> handler = ConcurrentReadStateChanged;

            if (handler != null)
            {
                this.Invoke(new MethodInvoker(() => { handler(this, e); }));
            }
        }

        /// <summary>
        /// Starts or stops the concurrent read, choosing by the button's text. The setup block runs
        /// only when both sender and e are non-null. A call with nulls therefore skips clearing
        /// notifications, the automatic tag-list clear and the switch to standard select mode.
        /// </summary>
        public void btnReadConcurrently_Click(object sender, EventArgs e)
        {
            if (sender!=null && e!= null)
            {
            if (btnReadConcurrently.Text == "Start Concurrent Read")
            {
                txtNotifications.Clear();
                if (chkAutoClearTagList.Checked)
                {
                    btnClearTagList_Click(null, null);
                }
            }
            if (!radStdMode.Checked)
            {
                txtNotifications.AppendText("*******************************************************" + System.Environment.NewLine);
                txtNotifications.AppendText("  Extra selects not supported in concurrent read" + System.Environment.NewLine);
                txtNotifications.AppendText("  mode. Setting extra selects to standard mode." + System.Environment.NewLine);
                txtNotifications.AppendText("*******************************************************" + System.Environment.NewLine);
                txtNotifications.AppendText(System.Environment.NewLine);
                radStdMode.Checked = true;
            }
            }
            if (btnReadConcurrently.Text == "Start Concurrent Read")
            {
                bool isExit = false;
                // The antenna warning is asked only while btnReadContinuous shows "Read";
                // answering No clears messageResult and starts nothing.
                if (badAntennaSelection && btnReadContinuous.Text == "Read")  // Issue error unless continue to Stop
                {
                    if (DialogResult.No == (MessageBox.Show("The current antenna sequence includes a port without an antenna connected. Do you wish to continue reading?",
                                                 "Antenna Selection Issue", MessageBoxButtons.YesNo)))
                    {               
                        messageResult.Clear();
                        isExit = true;
                    }
                }
                if (!isExit)
                {
                if (!DoConcurrentReadValidation()) return;
                Console.WriteLine("Concurrent read starting @{0}", System.DateTime.Now.ToString("mm:ss.ffffff"));
                OnConcurrentReadStateChanged(ConcurrentReadState.Started);

                // create Timer to limit duration of any reader inventory in concurrent read 
                continuousReadState = ContinuousReadState.RUNNING;
                // The flag reset and the new timer are set under clockLock, the same lock
                // StartConcurrentReadClocks takes before it replaces readerDwellTimer. This timer
                // fires once after 200 ms with CONCURRENT_READING as its state, since its period
                // is Timeout.Infinite.
                lock (clockLock)
                {
                    readClocksStarted = false;
                    readerDwellTimer = new System.Threading.Timer(StartupClockTimer_Tick, WhichInventoryActive.CONCURRENT_READING, 200, System.Threading.Timeout.Infinite);
                }


                // Start the first inventory cycle and queue readers to be started when they finish
                InitiateConcurrentRead();
                }
            }
            else            // Stop issued by user
            {

                // The Stopping event, the stop requests and the USER_ISSUED_STOP state are all
                // handled under contStopLock. A reader's NO_TAG_FOUND callback takes the same
                // lock, so it waits until the state is set and then counts itself down as part of
                // a user stop.
                lock (contStopLock)
                {
                    OnConcurrentReadStateChanged(ConcurrentReadState.Stopping);

                    // stop all readers
                    for (int readerIndex = 0; readerIndex < readerSequence.Length && readerSequence[readerIndex] != -1; ++readerIndex)
                    {
                        // readerSequence lists indexes into readerCollection and ends at its
                        // length or at the first -1.
                        readerCollection[readerSequence[readerIndex]].StopContinuousRead();
                    }

                    continuousReadState = ContinuousReadState.USER_ISSUED_STOP;
                }

            }
        }

        /// <summary>
        /// Starts the dwell and elapsed-time clocks only once per run, on the first tag reported,
        /// since readClocksStarted is checked and set under clockLock. With readerDwellTime 0 the
        /// dwell timer never fires; otherwise it fires once after that many milliseconds.
        /// readTimeTimer ticks every second, starting one second from now.
        /// </summary>
        void StartConcurrentReadClocks()
        {
            lock (clockLock)  // lock potential asynchronous changes to scheduled reader stop time
            {
                if (!readClocksStarted)
                {
                    readerDwellTimer = new System.Threading.Timer(ConcurrentReadDwellTimer_Tick, null, readerDwellTime == 0 ? System.Threading.Timeout.Infinite : readerDwellTime, System.Threading.Timeout.Infinite);
                    readTimeTimer.Change(1000, 1000);
                    readClocksStarted = true;
                }
            }
        }

        /// <summary>
        /// Checks the stop time, the dwell time and the reader selection, writing any problem to
        /// txtNotifications and returning false. Only when all three pass does it change the thread
        /// pool and open the save file and the database connection.
        /// </summary>
        bool DoConcurrentReadValidation()
        {
            try
            {
                if (txtStopAfter.Text == "")
                {
                    readStopTime = 0;
                }
                else
                {
                    readStopTime = (int)uint.Parse(txtStopAfter.Text);  // Unsigned for read time only; negative int values become > int.MaxValue
                }
            }
            catch
            {
                txtNotifications.AppendText("Read Stop Time is invalid." + System.Environment.NewLine);
                txtNotifications.AppendText(" The Read Stop Time must be 0 (or blank) or a positive number." + System.Environment.NewLine);
                return false;
            }

            try
            {
                if (txtReaderDwellTime.Text == "")
                {
                    readerDwellTime = 0;
                }
                else
                {
                    readerDwellTime = int.Parse(txtReaderDwellTime.Text);
                }

                // The dwell time must be 0 or at least 100 ms; 100 itself passes and negative
                // numbers fail here. Text that is not an int is reported by the catch below.
                if (readerDwellTime != 0 && readerDwellTime < 100)
                {
                    txtNotifications.AppendText(System.Environment.NewLine);
                    txtNotifications.AppendText("Reader Dwell Time must be greater than 100 ms." + System.Environment.NewLine);
                    txtNotifications.AppendText("    A Reader Dwell Time of 0 can be used to continuously " + System.Environment.NewLine
                                                + "    read just the first checked reader." + System.Environment.NewLine);
                    return false;
                }
            }
            catch
            {
                txtNotifications.AppendText(System.Environment.NewLine);
                txtNotifications.AppendText("Reader Dwell Time is invalid. " + System.Environment.NewLine);
                txtNotifications.AppendText("    Please enter a valid time in milliseconds." + System.Environment.NewLine);
                return false;
            }

            // GetReaderSequence fills readerSequence, and a false result is reported as no readers
            // selected.
            if (!GetReaderSequence())
            {

                txtNotifications.AppendText(System.Environment.NewLine);
                txtNotifications.AppendText("No readers have been selected. " + System.Environment.NewLine);
                txtNotifications.AppendText("    Go back to the Configure Readers tab and" + System.Environment.NewLine);
                txtNotifications.AppendText("    select one or more readers by checking the" + System.Environment.NewLine);
                txtNotifications.AppendText("    check boxes by the ones you want to use." + System.Environment.NewLine);
                return false;
            }

            int minWorkerThreads, minCompletionPortThreads;
            System.Threading.ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
            Console.WriteLine("Minimum: # Worker Threads {0}", minWorkerThreads);
            // Raises the pool minimum to 32 worker and 8 completion-port threads, so that many
            // threads are created on demand before the pool throttles new ones. Timer callbacks
            // such as the dwell tick run on pool threads. The old minimum is only logged.
            System.Threading.ThreadPool.SetMinThreads(32, 8);
            
            // The save file and the database connection are opened only after every other check
            // has passed, so a validation failure leaves neither open.
            if (!VerifyAndOpenTagInfoSaveFile() || !OpenDbConnectionForRead()) return false;

            return true;
        }
        
        /// <summary>
        /// Fires once per dwell period on a pool thread. Under contStopLock it acts only while
        /// RUNNING: it sets DWELL_TIME_STOP before asking each reader to stop, so the NO_TAG_FOUND
        /// replies that follow count down and restart the cycle. After a user stop it does nothing.
        /// </summary>
        private void ConcurrentReadDwellTimer_Tick(object obj) 
        {
            Console.WriteLine("We should stop now!");

            lock (contStopLock) 
            {
                if (continuousReadState == ContinuousReadState.RUNNING)
                {
                    continuousReadState = ContinuousReadState.DWELL_TIME_STOP;
                
                    // Stop
                    for (int readerIndex = 0; readerIndex < readerSequence.Length && readerSequence[readerIndex] != -1; ++readerIndex)
                    {
                        readerCollection[readerSequence[readerIndex]].StopContinuousRead();
                    }
                }
            }


        }

        /// <summary>
        /// Starts every reader in readerSequence and counts them in activeReaderCount, which
        /// NO_TAG_FOUND replies count down. Each reader's Tag is set to its index in
        /// readerCollection so the shared callback can tell the readers apart. Any exception is
        /// logged and the method returns false.
        /// </summary>
        public bool InitiateConcurrentRead()
        {
            try
            {
                lock (activeReaderLock)
                {
                    // The count is reset so each cycle counts only the readers it starts.
                    activeReaderCount = 0;
                }

                // Initiate a read with each reader, capturing sensor information in their returned data callback
                for (int readerIndex = 0; readerIndex < readerSequence.Length && readerSequence[readerIndex] != -1; ++readerIndex)
                {
                    lock (activeReaderLock)
                    {
                        activeReaderCount++;
                    }
                    readerCollection[readerSequence[readerIndex]].Tag = (ushort)readerSequence[readerIndex];

                    readerCollection[readerSequence[readerIndex]].ChangeSensorReadCallback(ConcurrentReadCallbackWithReaderParam);

                    readerCollection[readerSequence[readerIndex]].StartContinuousRead(chkFastTidActive.Checked,
                                                                                      chkIncludeReaderTimestamp.Checked,
                                                                                      (ushort)nudKeepaliveInterval.Value,
                                                                                      true);

                }
                // This may run on a reader callback thread that holds contStopLock, so UI updates
                // are posted, not waited for: a Stop on the UI thread waits for contStopLock.
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    txtNotifications.AppendText("Concurrent Read Started: " + DateTime.Now.ToString() + System.Environment.NewLine);
                    lblContReadIP.Text = "Multi-Reader";
                }));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Ends the run. The last reader's report and then a ReadIsCanceled marker are queued in
        /// that order; then, on the UI thread, both clocks are disabled and Stopped is raised.
        /// </summary>
        void ConcurrentReadStopped(SensorInfo sensorInfo)
        {
            sensorInfoQueue.Enqueue(sensorInfo);
            // As after a sequential read, ReadIsCanceled closes the tag log file and the database connection.
            sensorInfoQueue.Enqueue(new TagReadInfo { status = RFIDStatus.ReadIsCanceled });
            this.Invoke(new MethodInvoker(() =>
            {
                // Timeout.Infinite as the due time stops each timer; the period values then have
                // no effect.
                readTimeTimer.Change(Timeout.Infinite, 1000);
                readerDwellTimer.Change(Timeout.Infinite, 5000);

                OnConcurrentReadStateChanged(ConcurrentReadState.Stopped);

            }));

        }

        /// <summary>
        /// Shared callback for every reader in a concurrent read, called with that reader's report.
        /// The reader index copied into sensorInfo.Tag travels through the queue with the report.
        /// </summary>
        public void ConcurrentReadCallbackWithReaderParam(SensorInfo sensorInfo, RFIDReader tagReader, object obj)
        {
            sensorInfo.Tag = tagReader.Tag;   // pull reader index from tag, pass only tag to complex 

            switch (sensorInfo.status)
            {
                // Reports with status -1 are only queued; they do not start the clocks.
                case (RFIDStatus)(-1):
                    sensorInfoQueue.Enqueue(sensorInfo);
                    break;

                // Each detected tag is queued, and the first tag of the run starts the dwell and
                // read-time clocks.
                case RFIDStatus.OPERATION_SUCCESS:        // tag detected

                    sensorInfoQueue.Enqueue(sensorInfo);
                    StartConcurrentReadClocks();
                    break;

                // The reader's receive timeout is reset before contStopLock is taken. Under that
                // lock the state decides what happens. After a dwell stop, the last reader to
                // finish restarts all of them; after a user stop, the last one ends the run. For
                // example, with three readers the count goes from 3 to 2, 1 and 0, and only the
                // third report acts.
                case RFIDStatus.NO_TAG_FOUND:        // reader finished its inventory
                    tagReader.ResetReceiveTimeout();
                    lock (contStopLock)
                    {
                        bool allReadersStopped;
                        switch (continuousReadState)
                        {
                            case ContinuousReadState.DWELL_TIME_STOP:
                                lock (activeReaderLock)
                                {
                                    activeReaderCount--;
                                    allReadersStopped = activeReaderCount <= 0;
                                }
                                if (allReadersStopped)
                                {
                                    InitiateConcurrentRead();
                                    continuousReadState = ContinuousReadState.RUNNING;
                                    // InitiateConcurrentRead runs while contStopLock is held, and
                                    // RUNNING is set before the lock is released, so a dwell tick
                                    // or a user stop waiting on the lock sees the new cycle. The
                                    // dwell timer is rearmed as a one-shot.
                                    readerDwellTimer.Change(readerDwellTime, System.Threading.Timeout.Infinite);
                                }
                                break;
                            case ContinuousReadState.USER_ISSUED_STOP:
                                lock (activeReaderLock)
                                {
                                    activeReaderCount--;
                                    allReadersStopped = activeReaderCount <= 0;
                                }
                                if (allReadersStopped)
                                {
                                    ConcurrentReadStopped(sensorInfo);
                                    continuousReadState = ContinuousReadState.IDLE;
                                }
                                break;

                            // In any other state, a single reader finishing its inventory ends the
                            // whole run at once, without counting down the others.
                            default:
                                Console.WriteLine("Reader completed timed inventory.");
                                ConcurrentReadStopped(sensorInfo);
                                continuousReadState = ContinuousReadState.IDLE;
                                break;

                        }

                    }
                    break;

                // Reports with any other status are dropped and not queued.
                default:
                    break;
            }

        }

        /// <summary>
        /// Subscribes the engineering form's display handlers to one reader's reply events. Each +=
        /// adds a new subscription, so calling this twice for the same reader makes every reply get
        /// handled twice.
        /// </summary>
        void RegisterEngineerFormCallbacks(AsyncReader reader)
        {
            reader.SetEngineeringValueReply += new SetValueReplyHandler(DisplayEngineeringCommandStatus);
            reader.EngineeringValueReplyException += new SetValueExceptionHandler(DisplayEngineeringCommandException);
            reader.GetHoppingTableReply += new AsyncReader.DeliverDataCallback<HoppingTable>(DisplayHoppingTable);
            reader.Get5980RegisterValueReply += new AsyncReader.DeliverDataCallback<byte>(Display5980RegisterContents);
            reader.GetEthernetRegisterValueReply += new AsyncReader.DeliverDataCallback<byte>(DisplayEthernetRegisterValue);
            reader.GetPortReturnLossReply += new AsyncReader.DeliverDataCallback<double>(DisplayPortReturnLoss);
            reader.GetMtiRegisterContentsReply += new AsyncReader.DeliverDataCallback<byte[]>(DisplayMtiRegisterContents);
            reader.GetFirmwareStateInfoReply += new AsyncReader.DeliverDataCallback<byte[]>(DisplayFirmwareStateInfo);
            reader.GetReaderDateAndTimeReply += new AsyncReader.DeliverDataCallback<string>(DisplayReaderDateTime);
            reader.GetRegionSettingReply += new AsyncReader.DeliverDataCallback<byte>(DisplayRegionSetting);
            reader.GetRegionSettingStringReply += new AsyncReader.DeliverDataCallback<string>(DisplayRegionSettingString);
            reader.GetDrmStateReply += new AsyncReader.DeliverDataCallback<bool>(UpdateDrmToggleButton);
            reader.GetFreqHopTimeReply += new AsyncReader.DeliverDataCallback<uint>(UpdateFreqHopTime);
            reader.SetFreqHopTimeReply += new AsyncReader.DeliverDataCallback<RFIDStatus>(DisplayFreqHopTimeSettingStatus);
            reader.GetSjcSetupReply += new AsyncReader.DeliverDataCallback<SJC_Parameters>(DisplaySjcSettings);
            reader.GetSelectParametersReply += new AsyncReader.DeliverDataCallback<byte[]>(DisplaySelectParameters);
            reader.GetAfecModeReply += new AsyncReader.DeliverDataCallback<byte>(DisplayAfecMode);
            reader.HandleHttpResponse += new AsyncReader.DeliverDataCallback<string>(DisplayHttpResponse);
            reader.GetMemoryContentsReply += new AsyncReader.DeliverDataCallback<byte[]>(DisplayMemoryContents);
        }
    }
}

/*
 * Turns queued sensor reports from RFID readers into rows of the tag list view, running totals,
 * log-file lines and database records, and tracks when a read round has finished. A timer callback
 * drains sensorInfoQueue on the UI thread and hands each item to DisplayContTagData, which picks a
 * tag, GPS or IMU handler by the item's exact runtime type. Tag reads update two dictionaries:
 * antUniqueEPCs, keyed by reader, antenna and EPC, and uniqueEPCs, keyed by EPC alone. They also
 * update totalReadCount, totalUniqueCount, the top row of the list and one "Antenna Total" row for
 * each reader and antenna. The same tick raises the ClearingTagQueue, TagQueueCleared and
 * ReadComplete states, and the two state handlers at the end turn these into button text, button
 * enabling and notification lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using RFID.Reader;

namespace rfid_console
{
    public partial class SensArray : Form
    {
        /* This is how we trigger a GUI update for total tag count. */
        protected virtual void OnTagCountInfo(TagInfoData tagData)
        {
            // The event is copied to a local first, so the null check and the call use the same
            // delegate even if a subscriber detaches in between.
            var handler = TagCountInfo;

            if (handler != null)
                handler(this, tagData);
        }

        /// <summary>
        /// Registered as both the keepalive and the timeout callback, so it must match both
        /// delegate types. Its body runs on the UI thread, and statuses other than the two tested
        /// here produce no output.
        /// </summary>
        private void DisplayTagReadNotificationMessages(RFIDStatus status, RFIDReader reader)
        {
            this.Invoke(new MethodInvoker(delegate ()
            {
                // A read that finds no tags is only logged. The reader connection is left as it
                // is.
                if (status == RFIDStatus.TagReadNone)
                {
                    this.txtNotifications.AppendText(
                        DateTime.Now.ToString() + " No Tags Read" + Environment.NewLine);
                }
                // On a timeout the continuous read is stopped and the reader closed. This same
                // method is then registered again as the keepalive and timeout handler, so later
                // notifications from the reader still arrive here.
                if (status == RFIDStatus.TagReadTimeout)
                {
                    this.txtNotifications.AppendText(
                        DateTime.Now.ToString() + " Tag read timed out" + Environment.NewLine);
                    ContinuousReadStopped(false);
                    ActiveReader.Close();
                    // Re-registration happens after Close, so the handler stays attached to
                    // ActiveReader for a later reconnect.
                    ActiveReader.ChangeReadTagsKeepaliveCallback(
                        new RFID.Reader.TagReadKeepaliveHandler(
                            DisplayTagReadNotificationMessages
                        )
                    );
                    ActiveReader.ChangeReadTagsTimeoutCallback(
                        new RFID.Reader.TagReadTimeoutHandler(
                            DisplayTagReadNotificationMessages
                        )
                    );
                    // These three lines are a single message that tells the user how to reconnect
                    // by hand. Nothing in this method reopens the reader.
                    this.txtNotifications.AppendText("  Reader either disconnected or rebooted." + Environment.NewLine);
                    this.txtNotifications.AppendText("  Go to reader list and select reader" + Environment.NewLine);
                    this.txtNotifications.AppendText("  to attempt to reconnect." + Environment.NewLine);
                }
            } ));
        }

        /// <summary>
        /// Called for each item the timer tick dequeues, already on the UI thread. A cancel status
        /// is handled before the type dispatch, whatever the item's type.
        /// </summary>
        private void DisplayContTagData(SensorInfo sensorInfo)
        {
            /* First handle read cancellation. 
             * In this case, we close the tag read log file
             * and the database connection.
             */
            if (sensorInfo.status == RFIDStatus.ReadIsCanceled)
            {
                // The log file field is set to null after closing, so the null check skips it when
                // another cancel arrives.
                this.Invoke(new MethodInvoker(delegate ()
                {
                    if (this.tagReadLogFile != null)
                    {
                        this.tagReadLogFile.Close();
                        this.tagReadLogFile = null;
                    }
                    // The database is closed only when writes were enabled. Otherwise the
                    // connection is left untouched.
                    if (dbConnection.dbWritesEnabled)
                    {
                        dbConnection.CloseConnection();
                    }
                }));
            }
            /* If not canceled, process tag data as normal. */
            else
            {
                // Types are compared with Equals, so only these four exact types are handled. An
                // item of any other type, a subclass included, is dropped without output.
                System.Type type = sensorInfo.GetType();

                if (type.Equals(typeof(TagReadInfo)))
                {
                    DisplayTagData(sensorInfo as TagReadInfo);
                }
                else if(type.Equals(typeof(GPSInfo)))
                {
                    DisplayGPSData(sensorInfo as GPSInfo);
                }
                else if (type.Equals(typeof(IMUInfo)))
                {
                    DisplayIMUData(sensorInfo as IMUInfo);
                }
                else if (type.Equals(typeof(ErrorInfo)))
                {
                    // Error reports go only to the console and never to the list view.
                    Console.WriteLine((sensorInfo as ErrorInfo).errorText);
                }
            }
        }

        /* Expects VALID EPC value, filtering should be done BEFORE this call. */
        private void DisplayTagData(TagReadInfo readInfo)
        {
            // The PC word is shown as two hex bytes in front of the EPC. For example, PC 0x3000
            // turns EPC "E2-80" into "30-00-E2-80". Because readInfo.EPC itself is replaced, the
            // prefixed value is used in every list key, dictionary key, log line and database
            // record that follows.
            if(chkDispPC.Checked)
            {
                string pcHigh = (readInfo.PC >> 8).ToString("X2");
                string pcLow = (readInfo.PC & 0xFF).ToString("X2");
                string epcWithPc = pcHigh + "-" + pcLow + "-" + readInfo.EPC;
                readInfo.EPC = epcWithPc;
            }
            /* Perform decoding and update tagReadInfo for display. */
            if (_gValidCustomerKey && chkDecodeOnConsole.Checked)
            {
                EPICPower(readInfo);
            }
            // In file-only mode no row, count or dictionary is touched. WriteContTagData writes
            // only OK reads, and only when "record all" is selected.
            if (chkOnlyWriteToFile.Checked)
            {
                WriteContTagData(readInfo);
            }
            else
            {
                this.Invoke(new MethodInvoker(delegate ()
                {
                    // The reader number comes from the boxed Tag and defaults to 0 when Tag is
                    // null. All keys and the readerCollection lookup use this value.
                    ushort rdrNumber = 0;
                    if (readInfo.Tag != null)
                    {
                        rdrNumber = (ushort)readInfo.Tag;
                    }
                    // When the XPC1 column is shown, every column after EPC moves right by one.
                    // Every index below is therefore written as xpc1Offset plus a base.
                    int xpc1Offset = chkDispXpc1.Checked ? 1 : 0;
                    MODULE_TYPE moduleType = MODULE_TYPE.MERCURY6;  //Set to what we need most.
                    // If the lookup throws, for example for an unknown reader number, the MERCURY6
                    // default stays and is used to label the antenna.
                    try
                    {
                        moduleType = readerCollection[rdrNumber].modType;
                    }
                    catch { }
                    // Two hex digits each for reader and antenna. Reader 1 with antenna 2 gives
                    // "01-02-", which UpdateListOnReadDone rebuilds in the same form.
                    string keyPrefix = string.Format("{0:X2}-{1:X2}-", rdrNumber, readInfo.antennaNumber);
                    string itemKey = "";
                    ListViewItem lvi = null;
                    bool newUniqueEpc = false;     //New unique read-Epc on this antenna. 
                    string tStamp = readInfo.timeStamp.ToString(DB_TIMESTAMP_FORMAT);
                    // Only the text from index 11 of the formatted timestamp onward is shown, so
                    // the formatted stamp must be longer than 11 characters or Substring throws.
                    string displayTime = tStamp.Substring(11);     //Time stamp for display
                    
                    //Add Total Antenna count item
                    itemKey = keyPrefix + " Antenna Total";
                    // Find with false searches item Name keys only. The key is the prefix plus "
                    // Antenna Total", so each reader and antenna pair has exactly one total row.
                    ListViewItem[] antennaTotalRows = lstTagDisplay.Items.Find(itemKey, false);
                    if (antennaTotalRows.Length != 0)
                    {
                        lvi = antennaTotalRows[0];
                    }
                    else
                    {
                        // Column layout: reader text, antenna, EPC, optional XPC1, then RSSI,
                        // Count and Unique at xpc1Offset+3, +4 and +5. Total rows have no first or last
                        // read columns.
                        lvi = AddNewTagListItem(rdrNumber, itemKey);
                        lvi.SubItems.Add(GetAntennaStringFromNumber(moduleType, readInfo.antennaNumber));   //Antenna
                        lvi.SubItems.Add("Antenna Total");  //EPC 
                        if (xpc1Offset == 1)
                        {
                            lvi.SubItems.Add("");   //XPC1   
                        }
                        lvi.SubItems.Add("");   //RSSI
                        lvi.SubItems.Add("0");  //Count
                        lvi.SubItems.Add("0");  //Unique
                    }
                    // The total row is kept in its own variable because lvi is reused for the tag
                    // row and then for the top row.
                    ListViewItem antTotalItem = lvi;

                    //Check bad tag Id
                    if (readInfo.EPC.Length == 0 || readInfo.EPC.Substring(0, 3) == "Bad")
                    {
                        return; //exit
                    }

                    //Process tag.
                    itemKey = keyPrefix + readInfo.EPC;
                    ListViewItem[] tagRows = lstTagDisplay.Items.Find(itemKey, false);
                    // An existing row is updated in place only in detailed view. In summary view
                    // the row is ignored, and the read goes to the dictionary branches below.
                    if (tagRows.Length != 0 && chkDetailedView.Checked)    //Found the masked item.All other readers should be separate from this reader.
                    {
                        lvi = tagRows[0];
                        // The row's Tag holds the TagDataCache that was stored when the row was
                        // made, either in the new-row branch below or in UpdateListOnReadDone.
                        TagDataCache tagCache = (TagDataCache)lvi.Tag;
                        if (readInfo.status != RFIDStatus.OK)
                        {    //This resets RSSI to the most recent value that has a valid RSSI..
                            // A read without OK status takes the cached RSSI instead, so a missing
                            // value does not pull down the running average.
                            readInfo.RSSI = tagCache.rssi;
                        }
                        /* Keep cumulative average */
                        tagCache.Update(readInfo.RSSI);

                        // GetBytes returns the bytes in machine order. On little-endian hardware
                        // they are reversed so the most significant byte prints first; for a
                        // 16-bit value 0x1234 this gives "12-34".
                        byte[] b = BitConverter.GetBytes(readInfo.XPC1);
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(b);
                        }
                        if (xpc1Offset == 1)
                        {
                            lvi.SubItems[3].Text = BitConverter.ToString(b);
                        }
                        // RSSI and Count come from the row's cache, not from this single read, so
                        // the row shows the running average and the number of reads.
                        lvi.SubItems[xpc1Offset + 3].Text = tagCache.rssi.ToString("0.0");
                        lvi.SubItems[xpc1Offset + 4].Text = tagCache.count.ToString();
                        // Detailed rows: Unique at xpc1Offset+5 stays blank, first read at +6, last
                        // read at +7, and the error notice at +8.
                        lvi.SubItems[xpc1Offset + 7].Text = displayTime;

                        // Look up latest error annotations and mark it if it has changed. A tag
                        // with no OK read yet has no entry, and keeps its row as it is.
                        if (antUniqueEPCs.TryGetValue(itemKey, out TagObject tagObj))
                        {
                            // Only the notice and the colour are used here. The EPC text in column
                            // 2 is not shortened to subEpcLength, unlike in UpdateListOnReadDone.
                            GetEpicAnnotations(tagObj, out string errorNotice, out int subEpcLength, out Color textColor);
                            lvi.ForeColor = textColor;
                            lvi.SubItems[8 + xpc1Offset].Text = errorNotice;
                        }
                    }
                    else if (antUniqueEPCs.ContainsKey(itemKey))
                    {
                        // In summary view a repeat read only updates the dictionary entry. The row
                        // is rebuilt from it by UpdateListOnReadDone at the end of the round.
                        // Count grows here whatever the read's status.
                        antUniqueEPCs[itemKey].count++;
                        antUniqueEPCs[itemKey].lastRead = displayTime;
                        antUniqueEPCs[itemKey].RSSI = readInfo.RSSI;
                    }
                    else    //This EPC has not been seen on this antenna.
                    {
                        // Only detailed view creates the row now. In summary view the dictionary
                        // entry is added below on the first OK read, and it becomes visible when
                        // the round ends.
                        if (chkDetailedView.Checked)
                        {
                            lvi = AddNewTagListItem(rdrNumber, itemKey);
                            byte[] b = BitConverter.GetBytes(readInfo.XPC1);
                            if (BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(b);
                            }
                            lvi.Name = itemKey;
                            // Starting the RSSI cache from this first read lets later reads on
                            // this row update it as a running average.
                            lvi.Tag = new TagDataCache(readInfo.RSSI);  //Save last rssi in this Items' tag.
                            int err = readInfo.sensorStatus;
                            bool sensReadError = false;
                            bool hasY4Ax = false;
                            // The error code and flags are passed by reference. Only the returned
                            // notice text is used for the new row.
                            string errorNotice = DecodeEpicErrorInfo(ref err, ref sensReadError, ref hasY4Ax);

                            if (xpc1Offset == 1)
                            {
                                // Values are added after the reader column: antenna, EPC, XPC1,
                                // RSSI, count "1", a blank Unique, then first read, last read and
                                // the error notice. The next branch is the same without XPC1.
                                lvi.SubItems.AddRange(new string[] { GetAntennaStringFromNumber(moduleType, readInfo.antennaNumber),
                                readInfo.EPC, BitConverter.ToString(b), readInfo.RSSI.ToString(), "1","", displayTime, displayTime, errorNotice});
                            }
                            else
                            {
                                lvi.SubItems.AddRange(new string[] { GetAntennaStringFromNumber(moduleType, readInfo.antennaNumber),
                                readInfo.EPC, readInfo.RSSI.ToString(), "1","", displayTime, displayTime, errorNotice});
                            }
                        }
                        // The global dictionary is keyed by EPC alone. An EPC already seen on
                        // another antenna is therefore not new here, and it will not raise this
                        // antenna's unique total.
                        if (!uniqueEPCs.ContainsKey(readInfo.EPC))
                        {
                            newUniqueEpc = true;
                        }
                        // In first-reads mode a line is logged only the first time an EPC is seen
                        // on a reader and antenna, before the status is checked. The setting is
                        // saved again on each such read.
                        if (radFirstReads.Checked)
                        {
                            //Save this as our setting
                            Properties.Settings.Default.TagRecordSetting = 1;
                            Properties.Settings.Default.Save();

                            // The time is the tag's timestamp minus startTickCount, written as
                            // hh:mm:ss.fff. An offset of 1 h 2 min 3.5 s gives "01:02:03.500",
                            // then reader, antenna, EPC and RSSI with one decimal.
                            TimeSpan elapsed = new TimeSpan(readInfo.timeStamp.Ticks - this.startTickCount);
                            // The writer is copied to a local so Enter and Exit use the same
                            // object. WriteContTagData locks the same writer with a lock
                            // statement, so the two never write to it at once.
                            StreamWriter w = this.tagReadLogFile;
                            bool lockTaken = false;
                            try
                            {
                                Monitor.Enter(w, ref lockTaken);
                                this.tagReadLogFile.WriteLine(
                                    string.Format("{0:hh\\:mm\\:ss\\.fff}, {1}, {2}, {3}, {4:f1}",
                                    elapsed, rdrNumber, readInfo.antennaNumber, readInfo.EPC, readInfo.RSSI)
                                );
                            }
                            finally
                            {
                                // Exit is called only if Enter really took the lock, so an
                                // exception inside Enter does not lead to an unbalanced Exit.
                                if (lockTaken)
                                {
                                    Monitor.Exit(w);
                                }
                            }
                        }
                    }

                    //We do not increment unique count twice. 
                    if (readInfo.status == RFIDStatus.OK)
                    {
                        // In record-all mode every OK read is logged, including repeats, and the
                        // saved setting is 2.
                        if (radRecordAll.Checked)
                        {
                            //Save this as our setting
                            Properties.Settings.Default.TagRecordSetting = 2;
                            Properties.Settings.Default.Save();

                            StreamWriter w = this.tagReadLogFile;
                            bool lockTaken = false;
                            try
                            {
                                Monitor.Enter(w, ref lockTaken);
                                TimeSpan elapsed = new TimeSpan(readInfo.timeStamp.Ticks - this.startTickCount);
                                this.tagReadLogFile.WriteLine(
                                    string.Format("{0:hh\\:mm\\:ss\\.fff}, {1}, {2}, {3}, {4:f1}",
                                    elapsed, rdrNumber, readInfo.antennaNumber, readInfo.EPC, readInfo.RSSI)
                                );
                            }
                            finally
                            {
                                if(lockTaken)
                                {
                                    Monitor.Exit(w);
                                }
                            }
                        }
                        // The database gets the full formatted timestamp, while the list shows
                        // only the trimmed displayTime.
                        if (dbConnection.dbWritesEnabled)
                        {
                            // A database record is written only for OK reads, one for each read,
                            // with the full tStamp.
                            dbConnection.WriteDbRecord(rdrNumber, readInfo.antennaNumber, readInfo.EPC, tStamp);
                        }
                        // Items[0] is the top row that holds the grand totals. AddNewTagListItem
                        // never inserts at index 0, so this row keeps its slot while other rows
                        // are added.
                        lvi = lstTagDisplay.Items[0];  /* lvi = listViewItem, hold handle on Top item */
                        totalReadCount++;
                        // The grand read count goes up only for OK reads. Reads with any other
                        // status change row caches but not this total.
                        lvi.SubItems[xpc1Offset + 4].Text = totalReadCount.ToString();
                        // The first OK read on a reader and antenna creates the entry with count
                        // 1. Later reads of that key only raise its count in the summary-view
                        // branch above.
                        if (!antUniqueEPCs.ContainsKey(itemKey))
                        {
                            TagObject tobj = new TagObject();
                            tobj.readerNumber = rdrNumber;
                            tobj.antennaNumber = readInfo.antennaNumber;
                            tobj.EPC = readInfo.EPC;
                            byte[] b = BitConverter.GetBytes(readInfo.XPC1);
                            if (BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(b);
                            }
                            tobj.XPC1 = BitConverter.ToString(b);
                            tobj.RSSI = readInfo.RSSI;
                            tobj.firstRead = displayTime;
                            tobj.lastRead = displayTime;
                            tobj.BitError = readInfo.sensorStatus; //Will be the 16bit epic sensor status.
                            tobj.count = 1;
                            antUniqueEPCs.Add(itemKey, tobj); //Add it here, since it has not been seen on this antenna.
                        }
                        // Each distinct EPC, whatever the reader or antenna, raises
                        // totalUniqueCount exactly once, and the new value is written to the
                        // Unique column of the top row.
                        if (!uniqueEPCs.ContainsKey(readInfo.EPC))
                        {
                            TagObject tobj = new TagObject();
                            tobj.readerNumber = rdrNumber;
                            tobj.antennaNumber = readInfo.antennaNumber;
                            tobj.EPC = readInfo.EPC;
                            byte[] b = BitConverter.GetBytes(readInfo.XPC1);
                            if (BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(b);
                            }
                            tobj.XPC1 = BitConverter.ToString(b);
                            tobj.RSSI = readInfo.RSSI;
                            tobj.firstRead = displayTime;
                            tobj.lastRead = displayTime;
                            tobj.count = 1;
                            tobj.BitError = readInfo.sensorStatus; //Will be the 16bit epic sensor status.
                            uniqueEPCs.Add(readInfo.EPC, tobj);    //Add here if reader/antenna supplied as key in dictionary.
                            totalUniqueCount++;
                            lvi.SubItems[xpc1Offset + 5].Text = totalUniqueCount.ToString();
                        }
                        /* Trigger the update for the total tag counts in the UI here */
                        OnTagCountInfo(new TagInfoData(totalReadCount, totalUniqueCount));
                        //Update antenna totals. 
                        int ccount = Convert.ToInt32(antTotalItem.SubItems[xpc1Offset + 4].Text);
                        // The antenna's read count is stored only as the cell's text. It is
                        // parsed, raised and written back, so "7" becomes "8".
                        ccount++;
                        antTotalItem.SubItems[xpc1Offset + 4].Text = ccount.ToString();
                        // newUniqueEpc was set before this read was added to uniqueEPCs. The
                        // antenna's Unique column therefore goes up only for an EPC that no
                        // antenna had reported before.
                        if (newUniqueEpc == true)
                        {
                            ccount = Convert.ToInt32(antTotalItem.SubItems[xpc1Offset + 5].Text);
                            ccount++;
                            antTotalItem.SubItems[xpc1Offset + 5].Text = ccount.ToString();
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Turns one GPS report into a single list row that shows position, the number of OK
        /// reports and the time of the last one.
        /// </summary>
        private void DisplayGPSData(GPSInfo gpsInfo)
        {
            if (chkOnlyWriteToFile.Checked)
            {
                // In file-only mode GPS reports are dropped and nothing is logged.
                return;
            }
            if (gpsInfo == null)
            {
                Console.WriteLine("Call to DisplayGPSData received null gpsInfo object.");
                return;
            }
            this.Invoke(new MethodInvoker(delegate ()
            {
                if (gpsInfo.Tag != null)
                {
                    // This sets the form-wide activeReaderNumber.
                    activeReaderNumber = (ushort)gpsInfo.Tag;
                }
                int xpc1Offset = chkDispXpc1.Checked ? 1 : 0;
                MODULE_TYPE moduleType = MODULE_TYPE.MERCURY6;  //Set to what we need most.
                try
                {
                    moduleType = readerCollection[activeReaderNumber].modType;
                }
                catch { }
                // '+' follows the reader number, not '-', so a key such as "01+02-GPS" can never
                // equal a tag key built as "01-02-"+EPC.
                string keyPrefix = string.Format("{0:X2}+{1:X2}-", activeReaderNumber, gpsInfo.antennaNumber);
                string itemKey = "";
                ListViewItem lvi = null;
                int ccount = 0;
                string displayTime = gpsInfo.timeStamp.ToString(DB_TIMESTAMP_FORMAT).Substring(11);     //Time stamp for display

                itemKey = keyPrefix + "GPS";
                ListViewItem[] gpsItem = lstTagDisplay.Items.Find(itemKey, false);
                if (gpsItem.Length != 0)
                {
                    lvi = gpsItem[0];
                }
                else
                {
                    // Blanks fill the RSSI slot and, after it, the XPC1 slot, so Count lands at
                    // xpc1Offset+4 and last read at xpc1Offset+7, the same indices as on tag rows.
                    lvi = AddNewTagListItem(activeReaderNumber, itemKey);
                    lvi.SubItems.Add(GetAntennaStringFromNumber(moduleType, gpsInfo.antennaNumber));   //Antenna
                    lvi.SubItems.Add("GPS Info");  //EPC 
                    lvi.SubItems.Add("");   //EPC
                    if (xpc1Offset == 1)
                    {
                        lvi.SubItems.Add("");   //XPC1   
                    }
                    lvi.SubItems.Add("0");  //Count
                    lvi.SubItems.Add("");  //Unique
                    lvi.SubItems.Add("");  //first read
                    lvi.SubItems.Add("");  //last read
                }

                //Process missing GPS unparsed data
                if (gpsInfo.unparsedGpsData.Length == 0 )
                {
                    return; //exit
                }

                if (gpsInfo.status == RFIDStatus.OK)
                {
                    ccount = Convert.ToInt32(lvi.SubItems[xpc1Offset + 4].Text);
                    ccount++;
                    // The position text replaces the EPC column at fixed index 2, which comes
                    // before the optional XPC1 column and so never moves.
                    lvi.SubItems[2].Text = 
                        string.Format("Lat/Long: {0}/{1}, Elev: {2}", gpsInfo.latitude, gpsInfo.longitude, gpsInfo.elevation);
                    lvi.SubItems[xpc1Offset + 4].Text = ccount.ToString();
                    lvi.SubItems[xpc1Offset + 7].Text = displayTime;
                }
            }));
        }

        /// <summary>
        /// Shows one IMU report as four rows for one reader and antenna: accelerometer, gyroscope,
        /// magnetometer and temperature. Only the accelerometer row counts reports.
        /// </summary>
        private void DisplayIMUData(IMUInfo imuInfo)
        {
            if (chkOnlyWriteToFile.Checked)
            {
                return;
            }
            if (imuInfo == null)
            {
                Console.WriteLine("Call to DisplayIMUData received null imuInfo object.");
                return;
            }
            this.Invoke(new MethodInvoker(delegate ()
            {
                if (imuInfo.Tag != null)
                {
                    activeReaderNumber = (ushort)imuInfo.Tag;
                }
                int xpc1Offset = chkDispXpc1.Checked ? 1 : 0;
                MODULE_TYPE moduleType = MODULE_TYPE.MERCURY6;  //Set to what we need most.
                try
                {
                    moduleType = readerCollection[activeReaderNumber].modType;
                }
                catch { }
                string keyPrefix = string.Format("{0:X2}+{1:X2}-", activeReaderNumber, imuInfo.antennaNumber);
                string itemKey = "";
                ListViewItem lvi = null;
                int ccount = 0;
                string displayTime = imuInfo.timeStamp.ToString(DB_TIMESTAMP_FORMAT).Substring(11);     //Time stamp for display

                // Rows IMU-1 to IMU-4 are found or created one by one, each with the same blank
                // layout as the GPS row.
                for (int i = 1; i <= 4; i++)
                {
                    itemKey = keyPrefix + $"IMU-{i}";
                    ListViewItem[] imuItem = lstTagDisplay.Items.Find(itemKey, false);
                    if (imuItem.Length != 0)
                    {
                        lvi = imuItem[0];
                    }
                    else
                    {
                        lvi = AddNewTagListItem(activeReaderNumber, itemKey);
                        lvi.SubItems.Add(GetAntennaStringFromNumber(moduleType, imuInfo.antennaNumber));   //Antenna
                        lvi.SubItems.Add("IMU Info");  //EPC 
                        lvi.SubItems.Add("");   //EPC
                        if (xpc1Offset == 1)
                        {
                            lvi.SubItems.Add("");   //XPC1   
                        }
                        lvi.SubItems.Add("0");  //Count
                        lvi.SubItems.Add("");  //Unique
                        lvi.SubItems.Add("");  //first read
                        lvi.SubItems.Add("");  //last read
                    }

                    //Process missing IMU unparsed data
                    if (imuInfo.unparsedIMUData.Length == 0)
                    {
                        // return leaves the whole delegate, not only this pass of the loop. With
                        // empty data, only the IMU-1 row is created and rows 2 to 4 are skipped.
                        return; //exit
                    }

                    if (imuInfo.status == RFIDStatus.OK)
                    {
                        switch (i)
                        {
                            case 1:
                                // Only row 1 keeps a count and a last-read time. The other rows
                                // blank their Count cell on each OK report.
                                ccount = Convert.ToInt32(lvi.SubItems[xpc1Offset + 4].Text);
                                ccount++;
                                lvi.SubItems[2].Text =
                                    string.Format("Accelerometer (X/Y/Z) {0}/{1}/{2}",
                                    FormatNullableDecimal(imuInfo.accelerometerX, "0.00000"),
                                    FormatNullableDecimal(imuInfo.accelerometerY, "0.00000"),
                                    FormatNullableDecimal(imuInfo.accelerometerZ, "0.00000"));

                                lvi.SubItems[xpc1Offset + 4].Text = ccount.ToString();
                                lvi.SubItems[xpc1Offset + 7].Text = displayTime;
                                break;
                            case 2:
                                lvi.SubItems[2].Text =
                                    string.Format("Gyroscope (X/Y/Z) {0}/{1}/{2}",
                                    FormatNullableDecimal(imuInfo.gyroscopeX, "0.00000"),
                                    FormatNullableDecimal(imuInfo.gyroscopeY, "0.00000"),
                                    FormatNullableDecimal(imuInfo.gyroscopeZ, "0.00000")); 

                                lvi.SubItems[xpc1Offset + 4].Text = "";
                                break;
                            case 3:
                                lvi.SubItems[2].Text =
                                    string.Format("Magnetometer (X/Y/Z): {0}/{1}/{2}",
                                    FormatNullableDecimal(imuInfo.magnetometerX, "0.00000"),
                                    FormatNullableDecimal(imuInfo.magnetometerY, "0.00000"),
                                    FormatNullableDecimal(imuInfo.magnetometerZ, "0.00000")); 

                                lvi.SubItems[xpc1Offset + 4].Text = "";
                                break;
                            case 4:
                                // A null temperature is shown as "NA". The other sensor values are
                                // formatted by FormatNullableDecimal with five decimals.
                                lvi.SubItems[2].Text =
                                    string.Format("Temperature: {0}",
                                    imuInfo.thermometer.HasValue ? imuInfo.thermometer.Value.ToString() : "NA");
                                lvi.SubItems[xpc1Offset + 4].Text = "";
                                break;
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// The file-only path used by DisplayTagData. It writes only OK reads in record-all mode,
        /// and nothing in first-reads mode.
        /// </summary>
        private void WriteContTagData(RFID.Reader.TagReadInfo readInfo)
        {
            this.Invoke(new MethodInvoker(delegate ()
            {
                // Unlike the list path, elapsed time here is measured from the time of writing,
                // not from the tag's timestamp. The reader column prints readInfo.Tag as it is.
                DateTime dt = DateTime.Now;
                //Check bad tag Id
                if (readInfo.EPC.Length == 0 || readInfo.EPC.Substring(0, 3) == "Bad")
                {
                    return; //exit
                }

                if (readInfo.status == RFIDStatus.OK && radRecordAll.Checked)
                {
                    lock (tagReadLogFile)
                    {
                        TimeSpan elapsed = new TimeSpan(dt.Ticks - this.startTickCount);
                        tagReadLogFile.WriteLine(
                            string.Format("{0:hh\\:mm\\:ss\\.fff}, {1}, {2}, {3}, {4:f1}",
                            elapsed, readInfo.Tag, readInfo.antennaNumber, readInfo.EPC, readInfo.RSSI)
                        );
                    }
                }
            }));
        }

        /// <summary>
        /// Places a new row in order of its Name key. It scans from index 1 and inserts before the
        /// first row whose Name compares greater, so the top row at index 0 is never moved. With
        /// names "top", "01-01-A" and "01-03-B", the key "01-02-C" goes in at index 2. If no row
        /// compares greater, the row is added at the end. The row's first column is the reader
        /// number in decimal, and the caller adds the other columns.
        /// </summary>
        private ListViewItem AddNewTagListItem(ushort readerNum, string key)
        {
            ListViewItem lvi = null;
            for(int i = 1;i < this.lstTagDisplay.Items.Count; i++)
            {
                if(string.Compare(lstTagDisplay.Items[i].Name, key) > 0)    //New key is smaller.
                {
                    lvi = lstTagDisplay.Items.Insert(i, readerNum.ToString());
                    break;
                }
            }
            if (lvi == null)
            {
                lvi = lstTagDisplay.Items.Add(readerNum.ToString());
            }
            lvi.Name = key;
            return lvi;
        }

        /// <summary>
        /// Ends a commissioning inventory. The saved interval and dwell time go back into their
        /// text boxes on the UI thread, the flag is cleared, the active reader's sensor callback
        /// points to SensorDataReadCallback again, and its settings are reset to oldSettings.
        /// </summary>
        private void RestoreContinuousReadSetup()
        {
            this.Invoke(new MethodInvoker(delegate () {
                this.txtStopAfter.Text = savedReadInterval;
                this.txtReaderDwellTime.Text = this.savedReaderDwellTime;
            }));
            performingCommissioningInventory = false;
            readerCollection[activeReaderIndex].ChangeSensorReadCallback(
                new RFID.Reader.SensorDataReadHandler(
                    SensorDataReadCallback
                )
            );
            readerCollection[activeReaderIndex].ResetReaderSettings(oldSettings);
        }


        private void ResetReaderSettingsHandler(RFIDStatus status, string problemReport, string caller)
        {
            
        }

        /// <summary>
        /// Adds each distinct EPC seen during commissioning to lstTagInventory and keeps a running
        /// RSSI for it in tagRSSIList.
        /// </summary>
        private void DisplayCommissionInventory(TagReadInfo readInfo)
        {
            this.Invoke(new MethodInvoker(delegate ()
            {
                if (readInfo.EPC.Substring(0, 3) == "Bad")
                {
                    return;
                }
                // Under the Gen2 PC layout, bits 15 to 11 hold the EPC length in 16-bit words. PC
                // 0x3000 gives 6 words, which is 12 bytes.
                var epcWordCount = (readInfo.PC >> 11) & 0x1f;
                int byteLength = epcWordCount * 2;
                // The EPC text is taken as dash-separated byte pairs, which is 3 characters per
                // byte minus the last dash. 12 bytes give a 35-character id, and any text after it
                // is dropped.
                string id = readInfo.EPC.Substring(0, byteLength * 2 + byteLength - 1);
                // The list box and tagRSSIList must stay in step. Add is only reached when the id
                // is not in the list, and the else branch indexes the dictionary by that id.
                if (lstTagInventory.FindStringExact(id) == -1)
                {
                    readInfo.EPC = id;
                    var newItem = new CommissioningInventoryItem(id);
                    var tobj = new TagDataCache(readInfo.RSSI);

                    System.Console.WriteLine("PC: 0x{0:X4}", readInfo.PC);
                    this.lstTagInventory.Items.Add(newItem);
                    tagRSSIList.Add(id, tobj);
                }
                else
                {
                    if (readInfo.status != RFIDStatus.OK)
                    {    //This resets RSSI to the most recent value that has a valid RSSI..
                        // A read without OK status takes the last RSSI, so the running value is
                        // not changed by a missing reading.
                        readInfo.RSSI = tagRSSIList[id].rssi;
                    }
                    tagRSSIList[id].Update(readInfo.RSSI);
                }
            }));
        }

        /// <summary>
        /// Reads the running RSSI from the shared dictionary. An EPC that is not present throws
        /// KeyNotFoundException.
        /// </summary>
        public static double GetDictionaryRSSI(string EPC)
        {
            return tagRSSIList[EPC].rssi;
        }

        /// <summary>
        /// Moves an RSSI cache to a new EPC key without losing its history. This throws if oldEPC
        /// is missing or newEPC already exists.
        /// </summary>
        public static void ReplaceRSSIDictionayEPCKey(string oldEPC, string newEPC)
        {
            TagDataCache tobj = tagRSSIList[oldEPC];
            tagRSSIList.Remove(oldEPC);
            tagRSSIList.Add(newEPC, tobj);
        }


        /*************** T i m e r  E v e n t s ********************************/
        private void TagListUpdateTimer_Tick(Object obj)
        {
            // TryEnter means a tick that arrives while the previous one is still running returns
            // at once, and does not wait or process the queue twice.
            if (Monitor.TryEnter(tagListUpdateLock))
            {
                try
                {
                    if (!this.sensorInfoQueue.IsEmpty)
                    {
                        // The queue is drained on the UI thread between BeginUpdate and EndUpdate,
                        // so the list repaints once for each batch and not once for each row.
                        this.Invoke(new MethodInvoker(delegate ()
                        {
                            lstTagDisplay.BeginUpdate();
                            int cnt = 0;
                            SensorInfo sensorInfo;
                            while (sensorInfoQueue.TryDequeue(out sensorInfo))
                            {
                                if (sensorInfo == null)
                                {
                                    Console.WriteLine("Null sensorInfo");
                                }
                                else
                                {
                                    this.DisplayContTagData(sensorInfo);
                                    // Only non-null items count toward the limit of 120. Whatever
                                    // is still queued is handled on the next tick.
                                    if (++cnt > 120) //upd at most 120 entries per tick, 
                                    { //12sec for 10,000 entries in queue.
                                        break;
                                    }
                                }
                            }
                            lstTagDisplay.EndUpdate();
                        }));
                    }
                    // A read counts as active while the button text contains "Stop". This is true
                    // for "Stop", "Stopping ..." and "Stop Concurrent Read", but not for "Start
                    // Concurrent Read".
                    bool bContinuousReadActive = this.btnReadContinuous.Text.Contains("Stop");
                    bool bConcurrentReadActive = this.btnReadConcurrently.Text.Contains("Stop");
                    // A backlog is reported once the read has ended (IDLE), not on every tick of a read.
                    if (sensorInfoQueue.Count() != 0 &&
                            this.continuousReadState == ContinuousReadState.IDLE)
                    {
                        // emptyingBuffer makes sure "Emptying Buffer" is reported only once for
                        // each backlog. The else branch reports "Buffer Emptied" once the queue is
                        // empty or the state is no longer IDLE.
                        if (this.emptyingBuffer == false)
                        {
                            this.Invoke(new MethodInvoker(delegate ()
                            {
                                if (bContinuousReadActive)
                                {
                                    OnContinuousReadStateChanged
                                        (ContinuousReadReportingState.ClearingTagQueue);
                                }
                                else if (bConcurrentReadActive)
                                {
                                    OnConcurrentReadStateChanged(ConcurrentReadState.ClearingTagQueue);
                                }
                            }));
                            this.emptyingBuffer = true;
                        }
                    }
                    else if (this.emptyingBuffer)
                    {
                        this.Invoke(new MethodInvoker(delegate ()
                        {
                            if (bContinuousReadActive)
                            {
                                OnContinuousReadStateChanged
                                    (ContinuousReadReportingState.TagQueueCleared);
                            }
                            else if (bConcurrentReadActive)
                            {
                                OnConcurrentReadStateChanged(ConcurrentReadState.TagQueueCleared);
                            }
                        }));
                        this.emptyingBuffer = false;
                    }
                    // This fires on every tick that finds the queue empty while reading, and once
                    // the read has ended (IDLE). In non-detailed view, the summary rows are
                    // therefore rebuilt on each such tick, not only once per round.
                    if (sensorInfoQueue.Count() == 0 && (this.continuousReadState == ContinuousReadState.RUNNING ||
                                this.continuousReadState == ContinuousReadState.IDLE))
                    {
                        /** The signal to the notification display is that this
                         * ReadOnce() has completed.
                         *  */
                        if (bContinuousReadActive)
                        {
                            // In summary view every tag row is rebuilt from antUniqueEPCs before
                            // ReadComplete is raised, so counts gathered during the round show up
                            // here.
                            if(!chkDetailedView.Checked)
                            {
                                UpdateListOnReadDone();
                            }
                            // ReadComplete is raised again on each qualifying tick while the
                            // button still says "Stop". This is how the 100 ms check in the state
                            // handler is eventually met.
                            OnContinuousReadStateChanged
                                    (ContinuousReadReportingState.ReadComplete);
                        }
                        else if (bConcurrentReadActive)
                        {
                            if (!chkDetailedView.Checked)
                            {
                                UpdateListOnReadDone();
                            }
                            OnConcurrentReadStateChanged(ConcurrentReadState.ReadComplete);
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Any exception is only written to the console, so one bad item does not stop
                    // later ticks. The finally block still releases the lock.
                    Console.WriteLine("TagListUpdateTimer_Tick: " + ex.Message);
                    Console.WriteLine(ex.ToString());
                }
                finally
                {
                    Monitor.Exit(tagListUpdateLock);
                }
            }
        }


        /// <summary>
        /// Rebuilds every summary row from antUniqueEPCs on the UI thread. Each row is removed by
        /// its key and added again in sorted order, carrying the dictionary's count, first and last
        /// read times, RSSI, XPC1 and annotations.
        /// </summary>
        private void UpdateListOnReadDone()
        {
            this.Invoke(new MethodInvoker(delegate ()
            {
                //This code adds non-detailedview reads to the list at the end of a round.
                ushort rdrIndex = 0;
                foreach (KeyValuePair<string, TagObject> kvpTag in antUniqueEPCs)
                {
                    rdrIndex = kvpTag.Value.readerNumber;
                    MODULE_TYPE moduleType = MODULE_TYPE.MERCURY6;  //Set to what we need most.
                    try
                    {
                        moduleType = readerCollection[rdrIndex].modType;
                    }
                    catch { }
                    // The key has the same "XX-XX-"+EPC form as in DisplayTagData, so a row made
                    // there in detailed view is replaced here and not duplicated.
                    string tagId = $"{rdrIndex:X2}-{kvpTag.Value.antennaNumber:X2}-" + kvpTag.Value.EPC;
                    if (lstTagDisplay.Items.ContainsKey(tagId))
                    {
                        lstTagDisplay.Items.RemoveByKey(tagId);
                    }

                    bool showXpc1 = chkDispXpc1.Checked;
                    ListViewItem lvi = AddNewTagListItem(rdrIndex, tagId);
                    lvi.Name = tagId;
                    lvi.Tag = new TagDataCache(kvpTag.Value.RSSI);  //Save last rssi in this Items' tag.
                    GetEpicAnnotations(kvpTag.Value, out string errorNotice, out int subEpcLength, out Color textColor);
                    lvi.ForeColor = textColor;
                    if (showXpc1)
                    {
                        // The EPC is shortened to the length returned by GetEpicAnnotations, and
                        // Unique stays blank as on detailed rows.
                        lvi.SubItems.AddRange(new string[] { GetAntennaStringFromNumber(moduleType, kvpTag.Value.antennaNumber),
                                kvpTag.Value.EPC.Substring(0, subEpcLength), kvpTag.Value.XPC1, kvpTag.Value.RSSI.ToString(), kvpTag.Value.count.ToString(),"",
                                kvpTag.Value.firstRead, kvpTag.Value.lastRead, errorNotice});
                    }
                    else
                    {
                        lvi.SubItems.AddRange(new string[] { GetAntennaStringFromNumber(moduleType, kvpTag.Value.antennaNumber),
                                kvpTag.Value.EPC.Substring(0, subEpcLength), kvpTag.Value.RSSI.ToString(), kvpTag.Value.count.ToString(),"",
                                kvpTag.Value.firstRead, kvpTag.Value.lastRead, errorNotice});
                    }
                }
            }));
        }

        /// <summary>
        /// Turns continuous-read states into button and text-box changes. Stopping disables the
        /// button. Started sets "Stop", clears the read time and stamps readStartTime.
        /// </summary>
        private void ContinuousReadStateChangedHandler(Object sender, ContinuousReadReportingState e)
        {
            switch (e)
            {
                // The button stays disabled while stopping. Only the ReadComplete case below
                // enables it again.
                case ContinuousReadReportingState.Stopping:
                    btnReadContinuous.Enabled = false;
                    btnReadContinuous.Text = "Stopping ...";
                    txtNotifications.AppendText("  Tag Read Stopping ..." + Environment.NewLine);
                    break;
                // readStartTime marks the start against which ReadComplete measures.
                case ContinuousReadReportingState.Started:
                    btnReadContinuous.Text = "Stop";
                    showHideControlsRunContinuous();
                    readTime = 0;
                    txtTagReadTime.Text = "0";
                    // readStartTime is taken from the local clock when the state arrives, not from
                    // any tag timestamp.
                    readStartTime = DateTime.Now;
                    break;
                case ContinuousReadReportingState.Stopped:
                    txtNotifications.AppendText("Tag Read Stopped." +
                                                Environment.NewLine + Environment.NewLine);
                    break;
                case ContinuousReadReportingState.ClearingTagQueue:
                    this.txtNotifications.AppendText("Emptying Buffer ...");
                    break;
                case ContinuousReadReportingState.TagQueueCleared:
                    this.txtNotifications.AppendText(" Buffer Emptied" +
                        Environment.NewLine);
                    break;
                case ContinuousReadReportingState.ReadComplete:
                    readEndTime = DateTime.Now;
                    // A ReadComplete that arrives 50 ms after Started is ignored. The button is
                    // re-enabled by a later tick, once more than 100 ms have passed and the state
                    // is IDLE.
                    TimeSpan diffTime = readEndTime - readStartTime;
                    // The button is re-enabled once the read has ended (IDLE), at least 100 ms
                    // after it started.
                    if (diffTime.TotalMilliseconds > 100 && continuousReadState == ContinuousReadState.IDLE) // Seen > 400 with no miliSec
                    {
                        btnReadContinuous.Enabled = true;
                        btnReadContinuous.Text = "Read";
                        showHideControlsRunContinuous();
                        txtInventoryTime.Text = savedCommInventoryTime;
                    }
                    break;
            }
        }

        /// <summary>
        /// Same sequence as the continuous handler for the concurrent-read button, with its own
        /// button text and notification lines.
        /// </summary>
        private void ConcurrentReadStateChangedHandler(Object sender, ConcurrentReadState e)
        {
            switch (e)
            {
                case ConcurrentReadState.Stopping:
                    this.btnReadConcurrently.Enabled = false;
                    this.btnReadConcurrently.Text = "Stopping ...";
                    txtNotifications.AppendText("  Concurrent Read Stopping ..." + Environment.NewLine);
                    break;
                case ConcurrentReadState.Started:
                    // This text contains "Stop", so the timer tick treats a concurrent read as
                    // active while it is shown.
                    this.btnReadConcurrently.Text = "Stop Concurrent Read";
                    showHideControlsRunContinuous();
                    readTime = 0;
                    txtTagReadTime.Text = "0";
                    readStartTime = DateTime.Now;
                    break;
                case ConcurrentReadState.Stopped:
                    this.txtNotifications.AppendText("Concurrent Read Stopped." +
                                                Environment.NewLine + Environment.NewLine);
                    break;
                case ConcurrentReadState.ClearingTagQueue:
                    this.txtNotifications.AppendText("Emptying Buffer ...");
                    break;
                case ConcurrentReadState.TagQueueCleared:
                    this.txtNotifications.AppendText(" Buffer Emptied" +
                        Environment.NewLine);
                    break;
                case ConcurrentReadState.ReadComplete:
                    readEndTime = DateTime.Now;
                    TimeSpan diffTime = readEndTime - readStartTime;
                    // Same rule as the continuous handler, with a lower threshold.
                    if (diffTime.TotalMilliseconds > 20 && continuousReadState == ContinuousReadState.IDLE) // Seen > 400 with no miliSec
                    {
                        this.btnReadConcurrently.Enabled = true;
                        this.btnReadConcurrently.Text = "Start Concurrent Read";
                        showHideControlsRunContinuous();
                        txtInventoryTime.Text = savedCommInventoryTime;
                    }
                    break;
            }
        }
    }
}

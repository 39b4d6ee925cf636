/*
 * Runs the form's continuous tag reading and a few engineering commands: baud rate, memory dump
 * and raw HTTP requests. The Read/Stop click checks the settings, opens the tag log file and the
 * database, then picks one of three paths. Standard mode streams from one reader at a time and
 * moves to the next reader in readerSequence when its dwell time ends. The two extra-select modes
 * first send select settings to every sequenced reader and run timed select cycles on all of them,
 * before or after the standard read. Reader callbacks, System.Threading timers and the UI thread
 * share continuousReadState, readerSequence (ended by -1), readerSequenceIndex, the reused
 * readerDwellTimer and activeReaderCount, guarded by stopLock, selectStopLock, clockLock and
 * activeReaderLock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AsyncRFIDReader;
using rfid_console.Code.SensArray.Back_Door.BsDacVolts;
using rfid_console.Code.SensArray.Class__File___Etc_;
using RFID.Reader;
using Timer = System.Threading.Timer;

namespace rfid_console
{
    public partial class SensArray : Form
    {
        /// <summary>
        /// Shows a reader's baud-rate reply. On SUCCESS the combo box index, the computed rate and
        /// the status are all set inside the delegate given to DoInvokedUpdate, with the code
        /// passed as its argument. Any other status shows only the command status.
        /// </summary>
        [Helper]
        private void DisplayBaudRate(RFIDStatus status, byte baudRateCode, string caller)
        {
            if (status == RFIDStatus.SUCCESS)
            {
                DoInvokedUpdate<byte>((byte brc) => {
                    cbxNewBaudRate.SelectedIndex = brc;
                    // The code is a power-of-two multiplier of 115200: code 0 gives 115200, code 1
                    // gives 230400 and code 3 gives 921600.
                    uint baudRate = (uint)(115200*System.Math.Pow(2,brc));
                    DisplayEngineeringMessage("Baud Rate: " + baudRate.ToString());
                    DisplayEngineeringCommandStatus(status, caller);
                }, baudRateCode);
            } else
            DisplayEngineeringCommandStatus(status, caller);
        }

        /// <summary>
        /// Sends the selected combo box index as the baud code, so the list order must match the
        /// 115200 × 2^code mapping used in DisplayBaudRate.
        /// </summary>
        private void btnSetBaudRate_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
            {
                return;
            }

            readerCollection[activeReaderIndex].SetBaudRate((byte)cbxNewBaudRate.SelectedIndex);
        }

        /// <summary>
        /// Parses the start address as hex, with or without a 0x prefix, and asks the active reader
        /// for nudMemoryByteCount bytes from it. Any parse or conversion failure is reported as
        /// "Bad Address" with the exception text, and nothing is sent.
        /// </summary>
        private void btnGetMemoryContents_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
            {
                return;
            }

            try
            {
                string hexAddress = txtStartAddress.Text.Trim();

                // uint.Parse with AllowHexSpecifier does not accept a 0x prefix, so it is cut off
                // first: "0x1F" becomes "1F", which parses to 31.
                if (hexAddress.ToLower().StartsWith("0x"))
                {
                    hexAddress = hexAddress.Substring(2);
                }

                uint startAddress = uint.Parse(hexAddress, System.Globalization.NumberStyles.AllowHexSpecifier);
                // An explicit decimal-to-byte cast throws OverflowException above 255, and the
                // catch below reports it.
                byte byteCount = (byte)nudMemoryByteCount.Value;

                ActiveReader.GetMemoryContents(startAddress, byteCount);
            }
            catch (Exception ex)
            {
                DisplayEngineeringMessage("Bad Address");
                DisplayEngineeringMessage(ex.Message);
            }
        }

        /// <summary>
        /// BitConverter.ToString formats the bytes as hyphen-separated hex pairs, such as
        /// "0A-FF-03". A blank line is added after each dump so that successive reads stay apart in
        /// the text box.
        /// </summary>
        private void DisplayMemoryContents(RFIDStatus status, byte[] memoryContents, string caller)
        {
            string memoryString = BitConverter.ToString(memoryContents);

            DoInvokedUpdate<string>((memContents) =>
            {
                txtMemoryContents.AppendText(memContents + Environment.NewLine);
                txtMemoryContents.AppendText(Environment.NewLine);
            }, memoryString);
        }

        private void btnSendHttpMessage_Click(object sender, EventArgs e)
        {
            ActiveReader.DoHttpRequest(txtHttpRequest.Text);
        }

        /// <summary>
        /// Appends each response to the text box. Bare "\n" line ends become Environment.NewLine so
        /// that multi-line responses break into lines in the Windows text box.
        /// </summary>
        private void DisplayHttpResponse(RFIDStatus status, string httpResponse, string caller)
        {
            DoInvokedUpdate<string>((response) =>
            {
                txtHttpResponse.Text += response.Replace("\n", Environment.NewLine) + Environment.NewLine;
            }, httpResponse);
        }

        // Continuous Read specifics

        public event EventHandler<ContinuousReadReportingState> ContinuousReadStateChanged;

        /// <summary>
        /// Raises ContinuousReadStateChanged on the UI thread. The handler is copied to a local
        /// first, so the null check and the call use the same delegate even if a subscriber
        /// detaches in between. Control.Invoke blocks the caller until the handlers return.
        /// </summary>
        protected virtual void OnContinuousReadStateChanged(ContinuousReadReportingState e)
        {
            EventHandler<ContinuousReadReportingState> handler = ContinuousReadStateChanged;

            if (handler != null)
            {
                Invoke((MethodInvoker)(() => handler(this, e)));
            }
        }

        /// <summary>
        /// Toggle for the Read/Stop button, also called with null arguments by
        /// ContinuousReadStopped to start post-selects. On a start it parses and validates the
        /// settings, may clear the tag list, and then hands control to the handler for the chosen
        /// mode. Each mode handler itself tells a start from a stop.
        /// </summary>
        public void btnReadContinous_Click(object sender, EventArgs e)
        {
            bool userCanceled = false;

            // The antenna warning is offered only when the caption is "Read", so stopping a run
            // never raises the dialog.
            if (badAntennaSelection && btnReadContinuous.Text == "Read")
            {
                if (System.Windows.Forms.MessageBox.Show(
                        "The current antenna sequence includes a port without an antenna connected. Do you wish to continue reading?",
                        "Antenna Selection Issue", System.Windows.Forms.MessageBoxButtons.YesNo) ==
                    System.Windows.Forms.DialogResult.No)
                {
                    messageResult.Clear();
                    userCanceled = true;
                }
            }

            if (userCanceled) return;

            // The set-up runs only on a start; the read setup page is disabled while reading.
            if (tabctlEpicMultiSelect.Enabled)
            {
                clearMessages = true;
                SetupInventoryControlParameters();

                // A failed validation returns before any mode handler runs, so no state, timer or
                // reader is changed for this click.
                if (!DoInventorySetupValidation())
                {
                    return;
                }
            }

            // The tag list is auto-cleared only on a fresh start from IDLE, not when the handler
            // re-enters mid-run.
            if (chkAutoClearTagList.Checked && continuousReadState == ContinuousReadState.IDLE && tabctlEpicMultiSelect.Enabled)
            {
                btnClearTagList_Click(null, null);
            }

            // This check runs after DoInventorySetupValidation, which may have forced radStdMode
            // on, so that forced change already applies to this start.
            if (radStdMode.Checked)
            {
                HandleStandardModeControl();
            } else if (radReadB4Select.Checked)
            {
                HandleReadBeforeSelectModeControl();
            } else
            {
                HandleSelectBeforeReadControl();
            }
        }

        /// <summary>
        /// Starts or stops a plain sequential read. On start, readClocksStarted is reset and a
        /// one-shot 200 ms timer is armed. The run clocks then start at whichever comes first, that
        /// timer or the first SUCCESS tag in SensorDataReadCallback. The flag under clockLock makes
        /// sure they start only once.
        /// </summary>
        private void HandleStandardModeControl()
        {
            if (tabctlEpicMultiSelect.Enabled)
            {
                OnContinuousReadStateChanged(ContinuousReadReportingState.Started);
                continuousReadState = ContinuousReadState.RUNNING;
                
                lock (clockLock)
                {
                    readClocksStarted = false;
                }
                readerDwellTimer = new Timer(StartupClockTimer_Tick, WhichInventoryActive.SEQUENTIAL_READING, 200,
                    Timeout.Infinite);

                InitiateContinuousRead();

            } else
            {
                StopContinuousRead();
            }
        }

        /// <summary>
        /// Read-before-select mode has three cases. A start runs a standard read with the standard
        /// selects phase. A stop during reading goes through StopContinuousRead. The last branch
        /// runs only while the setup tab is disabled and the state is already USER_ISSUED_STOP, as
        /// when ContinuousReadStopped calls the click handler again at the end of the read; it then
        /// begins the post-select cycles.
        /// </summary>
        private void HandleReadBeforeSelectModeControl()
        {
            if (tabctlEpicMultiSelect.Enabled)
            {
                OnContinuousReadStateChanged(ContinuousReadReportingState.Started);
                continuousReadState = ContinuousReadState.RUNNING;

                lock (clockLock)
                {
                    readClocksStarted = false;
                    readerDwellTimer = new Timer(StartupClockTimer_Tick, WhichInventoryActive.SEQUENTIAL_READING, 200,
                        Timeout.Infinite);
                }

                // Sets the phase before reading starts, so that a later reply counted by
                // CheckSetSelectParamComplete goes to ExtraSelectsFinished and not to another
                // select round.
                selectPhase = STANDARD_INVENTORY_SELECTS_PHASE;
                InitiateContinuousRead();

            } else if (continuousReadState != ContinuousReadState.USER_ISSUED_STOP)

            {
                // Force an immediate stop of the selects, followed immediately by reading
                StopContinuousRead();

            }  else 
            {
                //Term Reader started
                readTime = 0;
                // Post-select cycles: the dwell and cycle counts come from the post-select
                // controls. The one-shot ExtraSelectDwellTimer fires after readerDwellTime ms. The
                // SELECT_ONLY_PHASE settings go to every reader, and the replies lead through
                // CheckSetSelectParamComplete into InitiateExtraSelects.
                txtTagReadTime.Text = "0";
                readerDwellTime = (int)this.nudPostSelectInterval.Value;
                selectCycleCount = (int)this.nudPostSelectCycleCount.Value;
                continuousReadState = ContinuousReadState.RUNNING;
                readerDwellTimer = new Timer(ExtraSelectDwellTimer_Tick, null, readerDwellTime, Timeout.Infinite);
                SendInventorySelectOption(SELECT_ONLY_PHASE);

            }
        }

        /// <summary>
        /// Select-before-read mode runs the select cycles first. Once they end,
        /// ExtraSelectsFinished starts the standard sequential read, unless the user has stopped
        /// the run. Unlike the other modes, this start sets the Stop caption and the control
        /// visibility here.
        /// </summary>
        private void HandleSelectBeforeReadControl()
        {
            if (tabctlEpicMultiSelect.Enabled)
            {
                readTime = 0;
                this.txtTagReadTime.Text = "0";
                readerDwellTime = (int)this.nudPostSelectInterval.Value;
                selectCycleCount = (int)this.nudPostSelectCycleCount.Value;
                continuousReadState = ContinuousReadState.RUNNING;
                readerDwellTimer = new Timer(ExtraSelectDwellTimer_Tick, null, readerDwellTime, Timeout.Infinite);
                btnReadContinuous.Text = @"Stop";
                showHideControlsRunContinuous();
                SendInventorySelectOption(SELECT_ONLY_PHASE);

            } else
            {
                StopContinuousRead();
            }
        }

        /// <summary>
        /// Turns the text-box settings into readerDwellTime and readStopTime, builds readerSequence
        /// and resets the rotation to its first entry. A parse failure leaves -1 in the field and
        /// returns false. The caller ignores the return and lets DoInventorySetupValidation report
        /// the -1.
        /// </summary>
        private bool SetupInventoryControlParameters()
        {
            int minWorkerThreads;
            int minPortThreads;

            ThreadPool.GetMinThreads(out minWorkerThreads, out minPortThreads);
            Console.WriteLine(@"Minimum: # Worker Threads {0}", minWorkerThreads);
            // Raises the thread pool minimums to 32 worker and 8 I/O threads after logging the
            // current worker minimum. Reader callbacks and the timers run on pool threads.
            ThreadPool.SetMinThreads(32, 8);

            // The user input is checked for validity

            try
            {
                // A blank dwell time means 0, which validation accepts as "read only the first
                // reader".
                if (txtReaderDwellTime.Text == "")
                {
                    readerDwellTime = 0;

                } else
                {
                    readerDwellTime = int.Parse(txtReaderDwellTime.Text);
                }

            }
            catch (Exception)
            {
                // -1 is the sentinel that DoInventorySetupValidation checks for an unparsable
                // dwell time.
                readerDwellTime = -1;
                return false;
            }

            try
            {
                if (txtStopAfter.Text == "")
                {
                    readStopTime = 0; 

                } else
                {
                    // Parsing as uint makes a negative entry such as "-5" throw, so it becomes -1
                    // and not a negative stop time.
                    readStopTime = (int)uint.Parse(txtStopAfter.Text);
                }

            }
            catch
            {
                readStopTime = -1;
                return false;
            }

            // The loops in this file read readerSequence as reader indices that end at the first
            // -1 entry or at the end of the array.
            GetReaderSequence();

            readerSequenceIndex = 0;
            savedCommInventoryTime = txtInventoryTime.Text;
            return true;
        }

        /// <summary>
        /// Checks the parsed settings in a fixed order and writes the first problem to
        /// txtNotifications. Outside commissioning it opens the tag log file and the database. In
        /// the extra-select modes it may force the form back to standard mode. A true return means
        /// reading may start.
        /// </summary>
        private bool DoInventorySetupValidation()
        {
            if (readStopTime == -1)
            {
                txtNotifications.AppendText("Read Stop Time is invalid." + Environment.NewLine);
                txtNotifications.AppendText(" The Read Stop Time must be 0 (or blank) or a positive number." +
                                            Environment.NewLine);
                return false;
            }

            if (readerDwellTime == -1)
            {
                txtNotifications.AppendText(Environment.NewLine);
                txtNotifications.AppendText(@"Reader Dwell Time is invalid. " + Environment.NewLine);
                txtNotifications.AppendText("    Please enter a valid time in milliseconds." + Environment.NewLine);
                return false;
            }

            // 0 is allowed and means no rotation. Values from 1 to 99 are rejected, so a dwell of
            // 50 fails while 0 and 100 pass.
            if (readerDwellTime != 0 && readerDwellTime < 100)
            {
                txtNotifications.AppendText(Environment.NewLine);
                txtNotifications.AppendText(@"Reader Dwell Time must be greater than 100 ms." + Environment.NewLine);
                txtNotifications.AppendText("    A Reader Dwell Time of 0 can be used to continuously " +
                                            Environment.NewLine + @"    read just the first checked reader." +
                                            Environment.NewLine);
                return false;
            }

            // An -1 in the first slot means the sequence holds no readers at all.
            if (readerSequence[0] == -1)
            {
                txtNotifications.AppendText(Environment.NewLine);
                txtNotifications.AppendText(@"No readers have been selected. " + Environment.NewLine);
                txtNotifications.AppendText("    Go back to the Configure Readers tab and" + Environment.NewLine);
                txtNotifications.AppendText("    select one or more readers by checking the" + Environment.NewLine);
                txtNotifications.AppendText(@"    check boxes by the ones you want to use." + Environment.NewLine);
                return false;
            }

            if (!performingCommissioningInventory)
            {
                // The || short-circuits, so the database is opened only after the log file has
                // opened. If the database open fails, OpenDbConnectionForRead closes that file
                // again.
                if (!VerifyAndOpenTagInfoSaveFile() || !OpenDbConnectionForRead())
                {
                    return false;
                }
            }

            // Extra selects need exactly one sequenced reader that is not an XPORT module.
            // Otherwise standard mode is checked and validation still passes. The XPORT warning
            // appears only while clearMessages is true.
            if (!radStdMode.Checked)
            {
                if (readerSequence.Where(x => x != -1).ToArray().Length >= 2)
                {
                    txtNotifications.Clear();
                    // clearMessages is set to false so that InitiateContinuousRead and
                    // SendInventorySelectOption don't wipe this warning when reading starts.
                    clearMessages = false;
                    txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
                    txtNotifications.AppendText("  Extra selects are only supported for testing using" + Environment.NewLine);
                    txtNotifications.AppendText(@"  a single reader. Setting extra selects to standard" + Environment.NewLine);
                    txtNotifications.AppendText(@"  mode." + Environment.NewLine);
                    txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
                    txtNotifications.AppendText(Environment.NewLine);
                    radStdMode.Checked = true;
                } else if (readerSequence.Where(rdrNum => rdrNum != -1).Select(x => readerCollection[x].modType).Where(mType => mType == MODULE_TYPE.XPORT).ToArray().Length >= 1 && clearMessages)
                {
                    txtNotifications.Clear();
                    clearMessages = false;
                    txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
                    txtNotifications.AppendText("  Extra selects are only supported for SensArray Pro," + Environment.NewLine);
                    txtNotifications.AppendText("  Enterprise and Extreme readers. Setting extra selects" + Environment.NewLine);
                    txtNotifications.AppendText(@"  to standard mode." + Environment.NewLine);
                    txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
                    txtNotifications.AppendText(Environment.NewLine);
                    radStdMode.Checked = true;
                }
            }
            return true;
        }

        /// <summary>
        /// When recording is on, creates a timestamped CSV file in the chosen folder and writes two
        /// header lines. Empty folder or file names, missing folders, permission errors and other
        /// exceptions each show a message box and return false. With recording off it returns true
        /// at once.
        /// </summary>
        private bool VerifyAndOpenTagInfoSaveFile()
        {
            if (!this.radRecordingOff.Checked)
            {
                try
                {
                    if (txtTagSaveFolder.Text == "")
                    {
                        System.Windows.Forms.MessageBox.Show("Please be sure to enter the folder name for saving tag data.", "Missing Folder Info");
                        return false;
                    }
                    if (txtTagDataFilename.Text == "")
                    {
                        System.Windows.Forms.MessageBox.Show("Please be sure to enter the filename for saving tag data.", "Missing File Info");
                        return false;
                    }                    
                    DateTime curTime = DateTime.Now;
                    // The file name is the entered name plus "_yyMMdd_HHmmss" and ".csv"; "tags"
                    // becomes tags_ followed by the two-digit year, month and day, an underscore,
                    // then hours, minutes and seconds.
                    String dataFilename = txtTagDataFilename.Text + curTime.ToString("_yyMMdd_HHmmss") + ".csv";
                    tagReadLogFile = new StreamWriter(Path.Combine(txtTagSaveFolder.Text, dataFilename));
                    tagReadLogFile.AutoFlush = true;
                    // startTickCount holds the start time in 100-ns DateTime ticks, the same
                    // instant as the header time stamp.
                    startTickCount = curTime.Ticks;
                    // The first line holds the file name and the start time as a sortable "s"
                    // timestamp plus three-digit milliseconds, such as ".007". The second line
                    // names the CSV columns.
                    tagReadLogFile.WriteLine(String.Format("{0}, Start Time Stamp:, {1}.{2:000}", dataFilename, 
                                                                                curTime.ToString("s"), 
                                                                                curTime.Millisecond));
                    tagReadLogFile.WriteLine("Elapsed Time (sec), Reader #, Antenna #, EPC, RSSI (dBm)");
                }

                catch (UnauthorizedAccessException)
                {
                    System.Windows.Forms.MessageBox.Show("You don't have permission to write tag data to the specified folder.", "Unauthorized Access");
                    return false;
                }
                catch (DirectoryNotFoundException)
                {
                    System.Windows.Forms.MessageBox.Show("Could not find the specified folder for writing tag data.", "Directory Not Found");
                    return false;
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.ToString(), "Tag File Error");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts streaming on the reader at readerSequenceIndex only; the others start later when
        /// the dwell rotation in SensorDataReadCallback reaches them. Every sequenced reader first
        /// gets its sequence index as Tag and SensorDataReadCallback as its read callback,
        /// replacing ExtraSelectsCallback after select cycles. Exceptions are written to
        /// notifications, and false is returned.
        /// </summary>
        public bool InitiateContinuousRead()
        {
            short nextReaderIndex = readerSequence[readerSequenceIndex];

            try
            {
                if (performingCommissioningInventory)
                {
                    activeReaderNumber = readerCollection[nextReaderIndex].ReaderNumber;
                    AsyncReader reader = readerCollection[nextReaderIndex];
                    StartCommissioningInventoryRead(reader);
                }
                else
                {
                    activeReaderNumber = readerCollection[nextReaderIndex].ReaderNumber;

                    // Temperatures at or below -100 are not shown.
                    if (readerCollection[nextReaderIndex].CurrentTemperature > -100)
                    {
                        DoModuleTemperatureDisplay(readerCollection[nextReaderIndex].CurrentTemperature);
                    }

                    for (int i = 0; i < readerSequence.Length && readerSequence[i] != -1; i++)
                    {
                        readerCollection[readerSequence[i]].Tag = (ushort)readerSequence[i];
                        readerCollection[readerSequence[i]].ChangeSensorReadCallback(SensorDataReadCallback);
                    }
                    // The last argument is true here and false when the rotation restarts a reader
                    // in SensorDataReadCallback.
                    readerCollection[nextReaderIndex].StartContinuousRead(chkFastTidActive.Checked, chkIncludeReaderTimestamp.Checked,
                        (ushort)this.nudKeepaliveInterval.Value, true);

                    if (!radSelectB4Read.Checked && clearMessages)
                    {
                        txtNotifications.Clear();
                    }
                    txtNotifications.AppendText("Tag Read Started" + Environment.NewLine);
                    lblContReadIP.Text = readerCollection[nextReaderIndex].ipAddress;
                }
            }
            catch (Exception ex)
            {
                txtNotifications.AppendText(ex.Message + Environment.NewLine);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops only the reader now streaming and marks the state USER_ISSUED_STOP. The run ends
        /// when that reader reports its end status and SensorDataReadCallback or
        /// ExtraSelectsCallback sees the state. stopLock keeps this from interleaving with a dwell
        /// tick or a rotation in progress.
        /// </summary>
        private void StopContinuousRead()
        {
            lock (stopLock)
            {
                Invoke((MethodInvoker)(() => OnContinuousReadStateChanged(ContinuousReadReportingState.Stopping)));

                readerCollection[readerSequence[readerSequenceIndex]].StopContinuousRead();
                continuousReadState = ContinuousReadState.USER_ISSUED_STOP;
            }
        }

        /// <summary>
        /// Opens the database connection of a read when database writes are enabled.
        /// </summary>
        [Helper]
        private bool OpenDbConnectionForRead()
        {
            try
            {
                // With database writes disabled nothing is opened and the method returns true.
                if (dbConnection.dbWritesEnabled)
                {
                    dbConnection.OpenConnection();
                }
            }
            catch (Exception ex)
            {
                // The read does not start, so the tag log file just opened for it is closed.
                if (tagReadLogFile != null)
                {
                    tagReadLogFile.Close();
                    tagReadLogFile = null;
                }
                System.Windows.Forms.MessageBox.Show(this,
                    "Cannot start read due to database connection error:" + Environment.NewLine + ex.Message,
                    "Database Error");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on the UI thread and ends a run: it queues the end markers, stops both timers and
        /// raises Stopped. In read-before-select mode it calls the click handler again while the
        /// state is still USER_ISSUED_STOP, which starts the post-select cycles. Otherwise the
        /// state returns to IDLE.
        /// </summary>
        private void ContinuousReadStopped(bool AutoSensMode = false)
        {
            Invoke(
                (MethodInvoker)(() =>
                {
                    // After the run, the queue receives an entry with NO_TAG_FOUND status. It is
                    // distinct from the SUCCESS entries queued while reading. A ReadIsCanceled entry
                    // follows it, which closes the tag log file and the database connection.
                    TagReadInfo dummyTag = new TagReadInfo();
                    dummyTag.status = RFIDStatus.NO_TAG_FOUND;
                    sensorInfoQueue.Enqueue(dummyTag);
                    sensorInfoQueue.Enqueue(new TagReadInfo { status = RFIDStatus.ReadIsCanceled });

                    // A due time of Timeout.Infinite stops each timer; the period given next to it
                    // is never used.
                    readTimeTimer.Change(Timeout.Infinite, 1000);
                    readerDwellTimer.Change(Timeout.Infinite, 5000);

                    OnContinuousReadStateChanged(ContinuousReadReportingState.Stopped);

                    if (radReadB4Select.Checked && !AutoSensMode)
                    {
                        btnReadContinous_Click(null, null);

                    } else
                    {
                        continuousReadState = ContinuousReadState.IDLE;
                    }
                }));
        }

        /// <summary>
        /// Ends one select cycle: if the cycle is still RUNNING it moves to DWELL_TIME_STOP and
        /// stops every sequenced reader together. Each reader's NO_TAG_FOUND report is then counted
        /// down in ExtraSelectsCallback. Under selectStopLock, a state other than RUNNING leaves
        /// the readers alone.
        /// </summary>
        private void ExtraSelectDwellTimer_Tick(object state)
        {
            lock (selectStopLock)
            {
                // Handle Select Sequence
                if (continuousReadState == ContinuousReadState.RUNNING)
                {
                    continuousReadState = ContinuousReadState.DWELL_TIME_STOP;

                    for (int i = 0; i < readerSequence.Length && readerSequence[i] != -1; i++)
                    {
                        readerCollection[readerSequence[i]].StopContinuousRead();
                    }
                }
            }
        }

        /// <summary>
        /// Sends select settings to every sequenced reader and counts the outstanding replies in
        /// activeReaderCount. Each reply reaches CheckSetSelectParamComplete, which acts when the
        /// count hits zero. SELECT_ONLY_PHASE uses the fixed mode 4 and nudPostSelectsPerCycle; the
        /// standard phase uses the combo box indices. Failures go to the console, and false is
        /// returned.
        /// </summary>
        public bool SendInventorySelectOption(int selPhase)
        {
            try
            {
                lock (activeReaderLock)
                {
                    activeReaderCount = 0;
                }
                selectPhase = selPhase;
                byte inventoryMode = 0;
                byte selectsPerCycle = 0;

                // The control values are read on the UI thread because this method is also called
                // from timer and reader-callback threads.
                Invoke((MethodInvoker)(() =>
                {
                    inventoryMode = (byte)(selPhase == SELECT_ONLY_PHASE ? 4 : cbxInventoryMode.SelectedIndex);

                    selectsPerCycle = (byte)(selPhase == SELECT_ONLY_PHASE ? nudPostSelectsPerCycle.Value : cbxNumberOfPreselects.SelectedIndex);
                }));

                for (int i = 0; i < readerSequence.Length && readerSequence[i] != -1; i++)
                {
                    lock (activeReaderLock)
                    {
                        activeReaderCount++;
                        // The engineering reply is moved from the display handler to the
                        // completion counter for this round. CheckSetSelectParamComplete swaps it
                        // back once all replies are in.
                        readerCollection[readerSequence[i]].SetEngineeringValueReply -= DisplayEngineeringCommandStatus;
                        readerCollection[readerSequence[i]].SetEngineeringValueReply += CheckSetSelectParamComplete;
                        readerCollection[readerSequence[i]].Tag = (ushort)readerSequence[i];
                        if (radReadB4Select.Checked)
                        {
                            Console.WriteLine("Post-Select Mode={0}, Selects={1}", inventoryMode, selectsPerCycle);
                        } else
                        {
                            Console.WriteLine("Pre-Select Mode={0}, Selects={1}", inventoryMode, selectsPerCycle);
                        }
                        readerCollection[readerSequence[i]].SetSelectParameters(inventoryMode, selectsPerCycle);
                    }
                }

                // The notification text depends on the phase and mode, and the IP label shows
                // "Multi-Reader" because several readers were addressed.
                Invoke((MethodInvoker)(() =>
                {
                    // Update GUI Controls
                    if (selPhase == STANDARD_INVENTORY_SELECTS_PHASE)
                    {
                        txtNotifications.AppendText("  Inventory Selects Setup Completed" + Environment.NewLine);
                    }
                    else if (this.radReadB4Select.Checked)
                    {
                        txtNotifications.AppendText("Post-Selects Starting" + Environment.NewLine);
                        txtNotifications.AppendText("  Post-Selects Setup Completed" + Environment.NewLine);
                    }
                    else
                    {
                        if (clearMessages)
                        {
                            txtNotifications.Clear();
                        }
                        txtNotifications.AppendText("Pre-Selects Starting" + Environment.NewLine);
                        txtNotifications.AppendText("  Pre-Selects Setup Completed" + Environment.NewLine);
                    }
                    lblContReadIP.Text = "Multi-Reader";
                }));

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counts down one select-settings reply per reader. When the last reply arrives it
        /// restores the display handler on every reader, then either starts the select cycles
        /// (after SELECT_ONLY_PHASE) or finishes them (after the standard selects are restored).
        /// </summary>
        public void CheckSetSelectParamComplete(
            RFIDStatus status, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            lock (activeReaderLock)
            {
                activeReaderCount--;

                if (activeReaderCount == 0)
                {
                    // Check if all readers have responded with with status for Inventory Selects
                    for (int i = 0; i < readerSequence.Length && readerSequence[i] != -1; i++)
                    {
                        readerCollection[readerSequence[i]].SetEngineeringValueReply -= CheckSetSelectParamComplete;
                        readerCollection[readerSequence[i]].SetEngineeringValueReply += DisplayEngineeringCommandStatus;
                    }

                    // The phase is switched to standard before the cycles start, so that the next
                    // round of replies, sent by ExtraSelectsCallback when cycles end, goes to
                    // ExtraSelectsFinished.
                    if (selectPhase == SELECT_ONLY_PHASE)
                    {
                        selectPhase = STANDARD_INVENTORY_SELECTS_PHASE;
                        InitiateExtraSelects();

                    } else
                    {
                        ExtraSelectsFinished();
                    }
                }
            }
        }
        /// <summary>
        /// Starts streaming on every sequenced reader together with ExtraSelectsCallback as the
        /// read callback. activeReaderCount is reset and counted up, one per reader, so that
        /// ExtraSelectsCallback can wait for every reader to stop.
        /// </summary>
        public bool InitiateExtraSelects()
        {
            try
            {
                lock (activeReaderLock)
                {
                    activeReaderCount = 0;
                }
                for (int i = 0; i < readerSequence.Length && readerSequence[i] != -1; i++)
                {
                    // Next, take readers out of continuous read -- abort any lingering reads
                    //  until Keepalives are received before going back to continuous read.
                    // Pass the following parameters to the start continuous read API.
                    // - Metadata flags = Antenna Port and EPC + Reader Timestamp (ms) if option checked
                    // - Keep alive period milliseconds = keep alive timeout value
                    // - Enable keep alive messages 
                    lock (activeReaderLock)
                    {
                        activeReaderCount++;
                        readerCollection[readerSequence[i]].Tag = (ushort)readerSequence[i];
                        readerCollection[readerSequence[i]].ChangeSensorReadCallback(ExtraSelectsCallback);
                        readerCollection[readerSequence[i]].StartContinuousRead(chkFastTidActive.Checked,
                                                                                chkIncludeReaderTimestamp.Checked,
                                                                                (ushort)this.nudKeepaliveInterval.Value,
                                                                                true);
                    }
                }

                Invoke((MethodInvoker)(() =>
                {
                    if (this.radReadB4Select.Checked)
                    {
                        // The cycle number is counted upward from the remaining count: with 3
                        // cycles set, selectCycleCount goes 3, 2, 1 and the messages read 1, 2 and
                        // 3.
                        txtNotifications.AppendText(String.Format("  Post-Select {0} Started", (int)this.nudPostSelectCycleCount.Value - selectCycleCount + 1) + Environment.NewLine);
                    }
                    else
                    {
                        txtNotifications.AppendText(String.Format("  Pre-Select {0} Started", (int)this.nudPostSelectCycleCount.Value - selectCycleCount + 1) + Environment.NewLine);
                    }
                    lblContReadIP.Text = "Multi-Reader";
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on the UI thread after the standard selects are restored. Post-select mode queues a
        /// NO_TAG_FOUND marker and returns to IDLE. Pre-select mode either ends the run if the user
        /// stopped it, or starts the standard sequential read with a fresh 200 ms clock-start
        /// timer.
        /// </summary>
        private void ExtraSelectsFinished()
        {
            Invoke((MethodInvoker)(() =>
            {
                readTimeTimer.Change(Timeout.Infinite, 1000);
                readerDwellTimer.Change(Timeout.Infinite, 5000);

                if (radReadB4Select.Checked)
                {
                    txtNotifications.AppendText("Post-Selects Finished." + Environment.NewLine);
                    txtNotifications.AppendText(Environment.NewLine);
                    TagReadInfo dummyTag = new TagReadInfo();
                    dummyTag.status = RFIDStatus.NO_TAG_FOUND;
                    sensorInfoQueue.Enqueue(dummyTag);
                    continuousReadState = ContinuousReadState.IDLE;

                } else if (radSelectB4Read.Checked) 
                {
                    //Term Reader Start
                    txtNotifications.AppendText("Pre-Selects Finished." + Environment.NewLine);
                    txtNotifications.AppendText(Environment.NewLine);
                    // A stop during pre-selects ends here, so no standard read starts.
                    if (continuousReadState == ContinuousReadState.USER_ISSUED_STOP)
                    {
                        ContinuousReadStopped();
                        return;
                    }
                    readTime = 0;
                    this.txtTagReadTime.Text = "0";
                    continuousReadState = ContinuousReadState.RUNNING;

                    lock (clockLock)
                    {
                        readClocksStarted = false;
                        readerDwellTimer = new Timer(StartupClockTimer_Tick, WhichInventoryActive.SEQUENTIAL_READING, 200,
                                                                Timeout.Infinite);
                    }

                    InitiateContinuousRead();
                }
            }));
        }

        /// <summary>
        /// Handles reports for the reader now streaming in a sequential read. SUCCESS tags are
        /// queued and start the run clocks on the first one. NO_TAG_FOUND resets the receive
        /// timeout. TIMED_OUT and COMMUNICATION_ERROR mean the stream has ended, and the state then
        /// decides whether to rotate to the next reader or finish the run. Other statuses are
        /// ignored.
        /// </summary>
        public void SensorDataReadCallback(SensorInfo sensorInfo, RFIDReader tagReader, object obj)
        {
            short currentReader = readerSequence[readerSequenceIndex];
            // The tag carries the reader's sequence index, set as its Tag when reading was
            // started.
            sensorInfo.Tag = tagReader.Tag;

            switch (sensorInfo.status)
            {
                case RFIDStatus.SUCCESS:
                    sensorInfoQueue.Enqueue(sensorInfo);
                    StartContinuousReadClocks();
                    break;

                case RFIDStatus.NO_TAG_FOUND:
                    // Case 1 - If the reader times out due to no tag, the IPBReader will
                    //   send this message to indicate it has recovered and is reading again.
                    //   At this point, the host should resume sending keepalives to the reader 
                    //   to keep the streaming read going.
                    readerCollection[currentReader].reader.ResetReceiveTimeout();
                    break;

                case RFIDStatus.TIMED_OUT:
                // Case 2 - Another HTTP 408 could have been caused by the IPBReader failing
                //   to send a keepalive or the keepalive being lost in transport both ways.
                //      This you can verify at the host.
                // One of the reasons for the extreme resiliency in IPBReader is to make sure it
                //   never locks up (e.g. in continuous read). So even if failures would lead to 
                //   long timeouts (tag found but keepalive lost - 30 seconds, tag found, ACK lost
                //   - 15 seconds), the reader will always recover. By the host continuously
                //   sending keepalives, a reader timeout in the middle of a streaming read will be
                //   prevented.
                case RFIDStatus.COMMUNICATION_ERROR:
                    // Case 3 - Another HTTP 510 could have been caused by the IPBReader failing
                    //   to send an ACK message or the ACK being lost in transport both ways.
                    //      This you can verify at the host - e.g., failure to receive an EPC
                    //      message within a timeout.


                    // In Cases 2 and 3, the application has to restart the streaming read
                    //   in order to get tag data again.

                    //**********************************************************************************************
                    // In single-reader or Dwell Time Case
                    lock (stopLock)
                    {
                        switch (continuousReadState)
                        {
                            case ContinuousReadState.DWELL_TIME_STOP:

                                // Rotation wraps at the first -1 or at the array end: with {2, 5,
                                // -1}, index 0 (reader 2) goes to 1 (reader 5), then 2 hits -1 and
                                // goes back to 0.
                                readerSequenceIndex++;

                                if (readerSequenceIndex >= readerSequence.Length || readerSequence[readerSequenceIndex] == -1)
                                {
                                    readerSequenceIndex = 0;
                                }

                                currentReader = readerSequence[readerSequenceIndex];
                                activeReaderNumber = readerCollection[currentReader].ReaderNumber;
                                // Posted, not waited for: a Stop on the UI thread waits for stopLock.
                                BeginInvoke((MethodInvoker)(() =>
                                {
                                    lblContReadIP.Text = readerCollection[currentReader].ipAddress;
                                    DoModuleTemperatureDisplay(readerCollection[currentReader].CurrentTemperature);
                                }));

                                readerCollection[currentReader].StartContinuousRead(chkFastTidActive.Checked, chkIncludeReaderTimestamp.Checked,
                                                                                        (ushort)this.nudKeepaliveInterval.Value, false);

                                continuousReadState = ContinuousReadState.RUNNING;
                                // The dwell timer here is the ReaderDwellTimer_Tick timer created
                                // in StartContinuousReadClocks; it is re-armed one-shot for the
                                // new reader.
                                readerDwellTimer.Change(readerDwellTime, Timeout.Infinite);
                                break;

                            case ContinuousReadState.USER_ISSUED_STOP:
                                ContinuousReadStopped();
                                break;

                            // An end status while RUNNING means the reader stopped on its own, so
                            // the run is finished.
                            default:
                                Console.WriteLine(@"Reader completed timed inventory.");
                                ContinuousReadStopped();
                                break;
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Read callback used during select cycles; only NO_TAG_FOUND reports, which follow a stop,
        /// matter here. In DWELL_TIME_STOP it waits until every reader has reported, then starts
        /// another cycle or restores the standard selects. Any other state, such as a user stop,
        /// restores the standard selects at once.
        /// </summary>
        public void ExtraSelectsCallback(SensorInfo sensorInfo, RFIDReader tagReader, object obj)
        {
            if (sensorInfo.status == RFIDStatus.NO_TAG_FOUND)
            {
                // Case 1 - If the reader times out due to no tag, the IPBReader will
                //   send this message to indicate it has recovered and is reading again.
                //   At this point, the host should resume sending keepalives to the reader 
                //   to keep the streaming read going.
                tagReader.ResetReceiveTimeout();

                lock (selectStopLock)
                {
                    // Check Continuous Read State
                    if (continuousReadState == ContinuousReadState.DWELL_TIME_STOP)
                    {
                        lock (activeReaderLock)
                        {
                            activeReaderCount--;

                            // The count was set by InitiateExtraSelects, so the early returns
                            // continue until the last of those readers reports.
                            if (activeReaderCount > 0)
                            {
                                return;
                            }
                        }

                        // With 3 cycles set, the checks see 3 and 2, start cycles two and three,
                        // and at 1 restore the standard selects. The timer re-armed here is the
                        // ExtraSelectDwellTimer_Tick timer from the mode handler.
                        if (selectCycleCount > 1)
                        {
                            selectCycleCount--;
                            InitiateExtraSelects();
                            continuousReadState = ContinuousReadState.RUNNING;
                            readerDwellTimer.Change(readerDwellTime, Timeout.Infinite);
                        }
                        else
                        {
                            SendInventorySelectOption(STANDARD_INVENTORY_SELECTS_PHASE);
                        }

                    } else
                    {
                        // A user stop ends the run once the standard selects are back.
                        Console.WriteLine(@"Reader completed timed inventory.");
                        SendInventorySelectOption(STANDARD_INVENTORY_SELECTS_PHASE);
                    }
                }
            }
        }


        /// <summary>
        /// The timer's state object chooses which clocks to start; values other than the two listed
        /// are ignored.
        /// </summary>
        private void StartupClockTimer_Tick(object state)
        {
            switch ((WhichInventoryActive)state)
            {
                case (WhichInventoryActive.SEQUENTIAL_READING):
                    StartContinuousReadClocks();
                    break;
                case (WhichInventoryActive.CONCURRENT_READING):
                    StartConcurrentReadClocks();
                    break;
            }
        }

        private void StartContinuousReadClocks()
        {
            lock (clockLock)
            {
                if (!readClocksStarted)
                {
                    // This replaces the one-shot startup timer held in readerDwellTimer. The first
                    // dwell period starts only once reading has actually begun; a dwell time of 0
                    // never rotates.
                    readerDwellTimer = new Timer(ReaderDwellTimer_Tick, null, readerDwellTime == 0 ? Timeout.Infinite : readerDwellTime, Timeout.Infinite);
                    // readTimeTimer is set to fire first after 1000 ms and then every 1000 ms.
                    readTimeTimer.Change(1000, 1000);
                    readClocksStarted = true;
                }
            }
        }

        /// <summary>
        /// Counts elapsed read seconds on a timer thread and shows them, and the commissioning
        /// countdown, on the UI thread; for example 60 - 15 shows 45. Once readStopTime is above 0
        /// and reached, for example at the 30th tick with a stop time of 30, it stops whichever
        /// read the button captions show as running.
        /// </summary>
        private void ReadTimeTimer_Tick(object state)
        {
            readTime++;

            Invoke((MethodInvoker)(() =>
            {
                txtTagReadTime.Text = readTime.ToString();
                txtTagReadTime.Refresh();
                OnReadTagTimerTick(readTime);

                txtInventoryTime.Text = ((int)commissioningInventoryTime - readTime).ToString();
                txtInventoryTime.Refresh();
            }));

            if (readStopTime > 0 && readTime >= readStopTime)
            {
                if (this.btnReadConcurrently.Text == "Stop Concurrent Read")
                {
                    btnReadConcurrently_Click(null, null);
                }

                if (this.btnReadContinuous.Text == "Stop")
                {
                    StopContinuousRead();
                }
            }
        }

        /// <summary>
        /// Ends one reader's dwell in a sequential read: RUNNING becomes DWELL_TIME_STOP and the
        /// current reader is stopped. Its end status then makes SensorDataReadCallback start the
        /// next reader. If a user stop has already set USER_ISSUED_STOP, nothing happens, so the
        /// stop wins.
        /// </summary>
        private void ReaderDwellTimer_Tick(object state)
        {
            lock (stopLock)
            {
                if (continuousReadState == ContinuousReadState.RUNNING)
                {
                    continuousReadState = ContinuousReadState.DWELL_TIME_STOP;
                    readerCollection[readerSequence[readerSequenceIndex]].StopContinuousRead();
                }
            }

        }

        /// <summary>
        /// Creates the splash form and runs its message loop, which blocks the calling thread until
        /// that form closes.
        /// </summary>
        private void splashWorker()
        {
            splash = new Splash();
            Application.Run(splash);
        }
    }
}

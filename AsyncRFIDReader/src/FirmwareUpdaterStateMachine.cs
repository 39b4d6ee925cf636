/*
 * Runs a reader firmware update as a state machine over the configured steps, each loading one
 * image (bootstrap, bootloader or application) through a shared CodeUpdater. Run calls Next every
 * 100 ms, and each Next advances at most one transition. Next has no case for STARTING_UPLOAD,
 * WAITING_FOR_OPMODE_SWITCH or FINAL_REBOOT, so ProcessHeartbeatMessage must be fed the reader's
 * heartbeats while Run loops, or those states never advance. The reader's
 * BootloaderActionException event can end the run from another thread. CurrentUpdaterState and
 * _iLoadStep are the shared state, and every outcome reaches listeners through OnProgressInfoSent.
 */
using System;
using RFID.Notifications;

namespace AsyncRFIDReader
{
    public class FirmwareUpdaterStateMachine
    {
        /// <summary>
        /// Steps run in array order. The constructor reads Steps.Length, so Steps must be set, and
        /// FinalVersions must be set before the final version check reads it.
        /// </summary>
        public class UpdaterConfigInfo
        {
            public string Title { get; set; }
            public string ReaderType { get; set; }
            public string ReleaseDate { get; set; }
            public UpdaterStep[] Steps;
            public UpdaterFinalVersions FinalVersions { get; set; }
        }

        /// <summary>
        /// code_type is compared, after lowercasing, to "bootloader", "application" and
        /// "bootstrap". Any other value ends the run with INTERNAL_ERROR, and file_location is the
        /// path passed to CodeUpdater.OpenFile.
        /// </summary>
        public class UpdaterStep
        {
            public string code_type { get; set; }
            public string file_location { get; set; }
            /// <summary>
            /// Empty defaults keep the constructor's ToLower call from failing when a step never
            /// had code_type set. An empty type later hits the unknown-type error.
            /// </summary>
            public UpdaterStep()
            {
                code_type = "";
                file_location = "";
            }
        }

        /// <summary>
        /// Expected versions checked after the final reboot. A null field skips that component's
        /// check.
        /// </summary>
        public class UpdaterFinalVersions
        {
            public string bootstrap { get; set; }
            public string bootloader { get; set; }
            public string application { get; set; }
        }

        private UpdaterConfigInfo jUpdaterConfigInfo;

        // handle to this reader object
        AsyncReader ActiveReader;

        /// <summary>
        /// Normal path: IDLE, STARTING_UPLOAD, READY_TO_CONNECT, CONNECTED, ERASED, PROGRAMMED,
        /// VERIFIED, WAITING_FOR_OPMODE_SWITCH, UPDATER_STEP_COMPLETE, then IDLE for the next step.
        /// After the last step it goes IDLE, FINAL_REBOOT, ALL_STEPS_COMPLETE. ALL_STEPS_COMPLETE,
        /// UPDATE_ERROR and INTERNAL_ERROR end Run's loop.
        /// </summary>
        public enum UpdaterState
        {
            IDLE,
            STARTING_UPLOAD,
            READY_TO_CONNECT,
            CONNECTED,
            ERASED,
            PROGRAMMED,
            VERIFIED,
            WAITING_FOR_OPMODE_SWITCH,
            UPDATER_STEP_COMPLETE,
            ALL_STEPS_COMPLETE,
            FINAL_REBOOT,
            UPDATE_ERROR,
            INTERNAL_ERROR
        }

        /// <summary>
        /// One instance serves every step. ActivateUpdaterStep sets Type before each OpenFile, so
        /// BOOTLOADER here is only a starting value.
        /// </summary>
        private CodeUpdater _CodeUpdater = new CodeUpdater(CodeUpdater.UpdaterType.BOOTLOADER);
        /// <summary>
        /// Set as "V{major}.{minor}" when an application or bootloader step connects, e.g. major 2
        /// and minor 5 give "V2.5". The last such step wins, and an empty value skips the
        /// bootloader check.
        /// </summary>
        private string _sBootloaderVersion = "";

        private UpdaterState CurrentUpdaterState;
        // Held by Next for a whole step and by UpdaterExceptionHandler while it marks the run failed.
        private readonly object stateLock = new object();
        /// <summary>
        /// Index into Steps. When it equals Steps.Length, the next IDLE transition reboots the
        /// reader instead of loading.
        /// </summary>
        private int _iLoadStep;
        private const int _iNumberOfRetries = 5;

        /// <summary>
        /// Starts the run at the first application step, then restarts from step 0 after it. Also
        /// suppresses the EnterBootloaderMode request for application steps while set.
        /// </summary>
        private bool _bForceLoadAppFirst;

        /// <summary>
        /// Removing the handler before adding it keeps this instance subscribed once to the
        /// reader's event.
        /// </summary>
        public FirmwareUpdaterStateMachine(AsyncReader oReaderToUpdate, string sIpAddress, UpdaterConfigInfo updaterConfigInfo, bool bForceLoadAppFirst)
        {
            ActiveReader = oReaderToUpdate;
            jUpdaterConfigInfo = updaterConfigInfo;
            _bForceLoadAppFirst = bForceLoadAppFirst;

            ActiveReader.BootloaderActionException -= new SetValueExceptionHandler(UpdaterExceptionHandler);
            ActiveReader.BootloaderActionException += new SetValueExceptionHandler(UpdaterExceptionHandler);

            // Lowercases in place on the caller's config object, so "Bootloader" becomes
            // "bootloader" and matches the literals used throughout.
            for (int i = 0; i < jUpdaterConfigInfo.Steps.Length; i++)
            {
                jUpdaterConfigInfo.Steps[i].code_type = jUpdaterConfigInfo.Steps[i].code_type.ToLower();
            }

            _CodeUpdater.sIPAddress = sIpAddress;
            _CodeUpdater.port = 3986; // bootloader port.
            // readerType must be at least two characters, because Substring(0, 2) reads its
            // prefix.
            _CodeUpdater.bReaderIsEnterprise = ActiveReader.readerType.Substring(0, 2) == "SE";
            // CodeUpdater's percentages reach listeners tagged with the current state.
            _CodeUpdater.OnProgressPercentage += new CodeUpdater.ProgressPercentageHandler(ReportProgress);
            CurrentUpdaterState = UpdaterState.IDLE;
        }

        /// <summary>
        /// progressInfo is a string message, an int percentage, or null (sent once by InitSM).
        /// Handlers may run on Run's thread, the heartbeat caller's thread or the reader's
        /// exception thread.
        /// </summary>
        public delegate void ProgressHandler(UpdaterState state, object progressInfo);
        public event ProgressHandler OnProgressInfoSent;

        /// <summary>
        /// Blocks the caller until a terminal state. No state is ever reset to IDLE, so a second
        /// call on the same instance returns at once and each instance runs one update.
        /// </summary>
        public void Run()
        {
            if (CurrentUpdaterState != UpdaterState.IDLE)
            {
                return;
            }

            InitSM();

            // UPDATE_ERROR also ends the loop.
            while ((CurrentUpdaterState != UpdaterState.ALL_STEPS_COMPLETE) &&
                   (CurrentUpdaterState != UpdaterState.INTERNAL_ERROR) &&
                   (CurrentUpdaterState != UpdaterState.UPDATE_ERROR))
            {
                // In the heartbeat-driven states Next changes nothing, so this loop simply polls
                // until ProcessHeartbeatMessage or the exception handler moves the state.
                Next();
                System.Threading.Thread.Sleep(100);
            }
            // A step that failed left its image open.
            _CodeUpdater.CloseFile();

            // Any end other than ALL_STEPS_COMPLETE, including INTERNAL_ERROR, gets the failure
            // message.
            if (CurrentUpdaterState == UpdaterState.ALL_STEPS_COMPLETE)
            {
                OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Reader Update Completed Successfully");
            }
            else
            {
                OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Reader Update Failed." + Environment.NewLine + "Make sure reader has power, then retry the update process");
            }
        }

        /// <summary>
        /// Only three states react to heartbeats; in every other state the message is ignored.
        /// </summary>
        public void ProcessHeartbeatMessage(RFID.Notifications.HeartbeatProperties properties)
        {
            string sOpMode = properties.FindItem("OpMode");

            switch (CurrentUpdaterState)
            {
                case UpdaterState.STARTING_UPLOAD:
                    // The reader's reported OpMode must match the current step: "UPD" for an
                    // application step, "BLU" for a bootloader or bootstrap step. Until it does,
                    // the step stays waiting.
                    if ((sOpMode == "UPD" && jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "application") ||
                        (sOpMode == "BLU" && ((jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootloader") ||
                                              (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootstrap"))))
                    {
                        CurrentUpdaterState = UpdaterState.READY_TO_CONNECT;
                    }

                    break;

                case UpdaterState.WAITING_FOR_OPMODE_SWITCH:
                    // Either of these OpModes ends the waiting after a step's restart.
                    if (sOpMode == "APP" || sOpMode == "AUT")
                    {
                        CurrentUpdaterState = UpdaterState.UPDATER_STEP_COMPLETE;
                    }

                    break;
                case UpdaterState.FINAL_REBOOT:
                    if (sOpMode == "APP" || sOpMode == "AUT")
                    {
                        // HBCount must be non-empty and greater than 1. A count of 1 keeps
                        // waiting, 2 or more goes on to the version check, and non-numeric text
                        // makes int.Parse throw.
                        string upTimeStr = properties.FindItem("HBCount");
                        if ((upTimeStr != "") && (int.Parse(upTimeStr) > 1))
                        {
                            // Version mismatch after a full update still counts as a failed run.
                            CurrentUpdaterState = VerifyVersionInfo(properties) 
                                                    ? UpdaterState.ALL_STEPS_COMPLETE 
                                                    : UpdaterState.UPDATE_ERROR;
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Advances at most one transition per call. Failures here set UPDATE_ERROR, and each one
        /// reports its own message first.
        /// </summary>
        public void Next()
        {
            // Traces the state on every call, including the polling calls that change nothing.
            Console.WriteLine("FWUpdaterSM.Next state: " + CurrentUpdaterState);

            // The whole step runs under the lock, so a concurrent exception handler waits and its
            // UPDATE_ERROR is not overwritten by this step's assignment.
            lock (stateLock)
            switch (CurrentUpdaterState)
            {
                case UpdaterState.IDLE:
                    // ActivateUpdaterStep may already have set the state itself; its return value
                    // is the same, so this assignment agrees with it.
                    CurrentUpdaterState = ActivateUpdaterStep();
                    break;

                // reader has set its opmode to BLDR...now we are STARTING_UPLOAD
                // reader will transistion to READY_TO_CONNECT upon receiving and processing heartbeats.
                // waiting in STARTING_UPLOAD until process heartbeat msg received
                case UpdaterState.READY_TO_CONNECT:
                    {
                        int retryCount = 0;
                        bool connectCompleted = false;
                        // retryCount++ <= 5 allows 6 attempts (counts 0 through 5), with a 250 ms
                        // pause after each failure, about 1.5 s in all.
                        while (!connectCompleted && (retryCount++ <= _iNumberOfRetries))
                        {
                            connectCompleted = _CodeUpdater.Connect();

                            if (connectCompleted)
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(250);
                        }

                        if (!connectCompleted)
                        {
                            OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Fatal Error (1). Unable to connect. Aborting firmware" +
                                                                Environment.NewLine + "update. Check network connections and verify that " +
                                                                Environment.NewLine + "UDP Port 3986 is not being blocked by firewalls," +
                                                                Environment.NewLine + "then restart the firmware update process.");

                            CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                        }
                        else if (!_CodeUpdater.GetBootloaderVersion())
                        {
                            // Asks the reader to leave the bootloader before the failure is
                            // reported.
                            _CodeUpdater.RestartApplication();

                            OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Fatal Error(2). Unable to get bootloader version number." +
                                                                Environment.NewLine + "Aborting firmware update. If reader doesn't restart" +
                                                                Environment.NewLine + "properly, manually reboot (or power cycle) and retry" +
                                                                Environment.NewLine + "the update process.");

                            CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                        }
                        else 
                        {
                            // Bootstrap steps do not record a version, so the bootloader check
                            // uses the version read while connecting for an application or
                            // bootloader step.
                            if (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "application" || jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootloader")
                            {
                                _sBootloaderVersion = string.Format("V{0}.{1}", _CodeUpdater.BLMajorNumber, _CodeUpdater.BLMinorNumber);
                            }
                            CurrentUpdaterState = UpdaterState.CONNECTED;
                        }
                    }
                    break;

                case UpdaterState.CONNECTED:
                    // Erase, program and verify each take a separate Next call, about 100 ms
                    // apart. Every failure restarts the application before setting UPDATE_ERROR.
                    if (_CodeUpdater.SendEraseCommand())
                    {
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Programming ...");
                        CurrentUpdaterState = UpdaterState.ERASED;
                    }
                    else
                    {
                        _CodeUpdater.RestartApplication();

                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Erase command failed");
                        CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                    }
                    break;

                case UpdaterState.ERASED:
                    if (_CodeUpdater.ProgramFlash())
                    {
                        // Sent as an int, so listeners treat it as a percentage.
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, 100);  // make sure we hit 100% incase progress info gets dropped along the way
                        CurrentUpdaterState = UpdaterState.PROGRAMMED;
                    }
                    else
                    {
                        _CodeUpdater.RestartApplication();

                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Failed writing program to flash.");
                        CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                    }
                    break;

                case UpdaterState.PROGRAMMED:
                    // Both outcomes restart the application; on success, VERIFIED then closes the
                    // file and restarts it a second time.
                    if (_CodeUpdater.VerifyProgram())
                    {
                        _CodeUpdater.RestartApplication();

                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Firmware verified. Restarting ...");
                        CurrentUpdaterState = UpdaterState.VERIFIED;
                    }
                    else
                    {
                        _CodeUpdater.RestartApplication();

                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Firmware verification failed");
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, _CodeUpdater.ErrorMessage);
                        CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                    }
                    break;

                case UpdaterState.VERIFIED:
                    _CodeUpdater.CloseFile();
                    _CodeUpdater.RestartApplication();

                    // Waits for a heartbeat reporting APP or AUT before the step counts as done.
                    CurrentUpdaterState = UpdaterState.WAITING_FOR_OPMODE_SWITCH;
                    break;

                case UpdaterState.UPDATER_STEP_COMPLETE:
                    // Reports the finished step's code_type as the progress info.
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, jUpdaterConfigInfo.Steps[_iLoadStep].code_type);
                    CurrentUpdaterState = UpdaterState.IDLE;
                    if (_bForceLoadAppFirst) // we corrupted the application firwmare...now load it first.
                    {
                        // Example: Steps [bootstrap, bootloader, application] with the flag set.
                        // InitSM starts at index 2, and after it the index returns to 0, so all
                        // three load in order and application loads twice.
                        _iLoadStep = 0;
                        _bForceLoadAppFirst = false;
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, " *************************************************" + Environment.NewLine +
                                                            "Corrupt Application firmware reloaded." + Environment.NewLine +
                                                            "    Starting full update from beginning." + Environment.NewLine +
                                                            " *************************************************" + Environment.NewLine);
                    }
                    else
                    {
                        // Once this reaches Steps.Length, the next IDLE call reboots for the final
                        // check.
                        _iLoadStep++;
                    }
                    break;
            }
        }

        /// <summary>
        /// Chooses the starting step. With the flag set it is the first application step; with no
        /// application step the index stays 0.
        /// </summary>
        private void InitSM()
        {
            _iLoadStep = 0;
            if (_bForceLoadAppFirst) // we corrupted the application firwmare...now load it first.
            {
                for (int i = 0; i < jUpdaterConfigInfo.Steps.Length; i++)
                {
                    if (jUpdaterConfigInfo.Steps[i].code_type == "application")
                    {
                        _iLoadStep = i;
                        break;
                    }
                }
            }

            // First notification of the run, carrying IDLE and a null payload.
            OnProgressInfoSent?.Invoke(CurrentUpdaterState, null);

            if (_bForceLoadAppFirst) // we corrupted the application firwmare...now load it first.
            {
                OnProgressInfoSent?.Invoke(CurrentUpdaterState, " *************************************************" + Environment.NewLine +
                                                    "Application firmware appears to be corrupt." + Environment.NewLine +
                                                    "    Restoring Application firmware first." + Environment.NewLine +
                                                    " *************************************************" + Environment.NewLine);
            }
        }

        /// <summary>
        /// Opens the current step's image with the matching Type, then asks the reader for the
        /// matching mode and returns STARTING_UPLOAD to wait for a heartbeat. A failed open or
        /// unknown type returns INTERNAL_ERROR, and no step left means reboot and FINAL_REBOOT.
        /// </summary>
        private UpdaterState ActivateUpdaterStep()
        {
            if (_iLoadStep < jUpdaterConfigInfo.Steps.Length)
            {
                // Example: index 1 of 3 steps gives "Step 2 of 3. Updating bootloader."
                string info = String.Format("Step {0} of {1}. ", _iLoadStep + 1, jUpdaterConfigInfo.Steps.Length) +
                    "Updating " + jUpdaterConfigInfo.Steps[_iLoadStep].code_type + ".";
                OnProgressInfoSent?.Invoke(CurrentUpdaterState, info);

                if (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootloader")
                {
                    _CodeUpdater.Type = CodeUpdater.UpdaterType.BOOTLOADER;
                    if (!_CodeUpdater.OpenFile(jUpdaterConfigInfo.Steps[_iLoadStep].file_location))
                    {
                        // The state is set before invoking so listeners receive INTERNAL_ERROR as
                        // the state argument.
                        CurrentUpdaterState = UpdaterState.INTERNAL_ERROR;
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Internal Error: Failed to open Bootloader file");
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, _CodeUpdater.ErrorMessage);
                        return UpdaterState.INTERNAL_ERROR;
                    }

                    ActiveReader.reader.EnterBootloaderProgrammingMode();
                }
                else if (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "application")
                {
                    _CodeUpdater.Type = CodeUpdater.UpdaterType.APPLICATION;
                    if (!_CodeUpdater.OpenFile(jUpdaterConfigInfo.Steps[_iLoadStep].file_location))
                    {
                        CurrentUpdaterState = UpdaterState.INTERNAL_ERROR;
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Internal Error: Failed to open Application file");
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, _CodeUpdater.ErrorMessage);
                        return UpdaterState.INTERNAL_ERROR;
                    }

                    // With the flag set no mode request is sent, yet the step still waits in
                    // STARTING_UPLOAD for a "UPD" heartbeat.
                    if (!_bForceLoadAppFirst)
                    {
                        ActiveReader.reader.EnterBootloaderMode();
                    }
                }
                else if (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootstrap")
                {
                    _CodeUpdater.Type = CodeUpdater.UpdaterType.BOOTSTRAP;
                    if (!_CodeUpdater.OpenFile(jUpdaterConfigInfo.Steps[_iLoadStep].file_location))
                    {
                        CurrentUpdaterState = UpdaterState.INTERNAL_ERROR;
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Internal Error: Failed to open Bootstrap file");
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, _CodeUpdater.ErrorMessage);
                        return UpdaterState.INTERNAL_ERROR;
                    }

                    ActiveReader.reader.EnterBootstrapProgrammingMode();
                }
                else
                {
                    // Reached for any other code_type, e.g. "" or "firmware".
                    CurrentUpdaterState = UpdaterState.INTERNAL_ERROR;
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Internal Error: Unknown code type '" + jUpdaterConfigInfo.Steps[_iLoadStep].code_type + "'");
                    return UpdaterState.INTERNAL_ERROR;
                }
            }
            else
            {
                // After the last step, FINAL_REBOOT waits for heartbeats from the rebooted reader.
                ActiveReader.reader.Reboot();

                CurrentUpdaterState = UpdaterState.FINAL_REBOOT;
                OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Rebooting ...");

                return CurrentUpdaterState;
            }

            // Reached only after one of the three known types opened its file and made its mode
            // request.
            return UpdaterState.STARTING_UPLOAD;
        }

        /// <summary>
        /// Handler for CodeUpdater.OnProgressPercentage, so it may run during ProgramFlash inside
        /// Next.
        /// </summary>
        public void ReportProgress(int iProgressPercentage)
        {
            OnProgressInfoSent?.Invoke(CurrentUpdaterState, iProgressPercentage);
        }

        /// <summary>
        /// Raised by the reader during bootloader actions, on the reader's worker thread rather
        /// than Run's. It waits for a step Next is running to end, so the step cannot overwrite the
        /// failure, then resets CodeUpdater to IDLE and marks the run failed.
        /// </summary>
        private void UpdaterExceptionHandler(Exception ex, string caller)
        {
            lock (stateLock)
            {
                _CodeUpdater.state = CodeUpdater.UpdaterStates.IDLE;

                CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
            }

            // Reported after the lock is released, so listeners do not run while holding
            // stateLock.
            OnProgressInfoSent?.Invoke(CurrentUpdaterState, ex.Message);
        }

        /// <summary>
        /// Checks every configured component and keeps going after a mismatch, so all mismatches
        /// are reported. It returns false if any check failed.
        /// </summary>
        bool VerifyVersionInfo(HeartbeatProperties properties)
        {
            bool retval = true;

            OnProgressInfoSent?.Invoke(CurrentUpdaterState, "");
            OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Checking firmware version numbers...");

            // BOOTSTRAP --> reader.BootstrapRevision
            string tempVer = properties.FindItem("BootstrapVersion");
            if (jUpdaterConfigInfo.FinalVersions.bootstrap != null)
            {
                // Bootstrap passes when the reported string sorts at or after the expected one
                // under String.CompareTo, which is text order and not numeric: "2.1" against "2.0"
                // passes.
                if (tempVer.CompareTo(jUpdaterConfigInfo.FinalVersions.bootstrap) >= 0)
                {
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Bootstrap Version >= '" + jUpdaterConfigInfo.FinalVersions.bootstrap + "' verified.");
                }
                else
                {
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Bootstrap Version '" + tempVer + "' invalid.");
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "    Expected value to be '" + jUpdaterConfigInfo.FinalVersions.bootstrap + "'.");
                    retval = false;
                }
            }

            // BOOTLOADER --> version read from the bootloader during update
            if ((jUpdaterConfigInfo.FinalVersions.bootloader != null) && (_sBootloaderVersion != ""))
            {
                // The bootloader check needs exact equality with the version read over the
                // bootloader connection, not a heartbeat field.
                if (_sBootloaderVersion == jUpdaterConfigInfo.FinalVersions.bootloader)
                {
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Bootloader Version '" + _sBootloaderVersion + "' verified.");
                }
                else
                {
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Bootloader Version '" + _sBootloaderVersion + "' invalid.");
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "    Expected value to be '" + jUpdaterConfigInfo.FinalVersions.bootloader + "'.");
                    retval = false;
                }
            }

            // APPLICATION --> reader.ReaderVersion
            tempVer = properties.FindItem("ReaderVersion");
            if (jUpdaterConfigInfo.FinalVersions.application != null)
            {
                // Application must match exactly the ReaderVersion reported in this heartbeat.
                if (tempVer == jUpdaterConfigInfo.FinalVersions.application)
                {
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Application Version '" + tempVer + "' verified.");
                }
                else
                {
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Application Version '" + tempVer + "' invalid.");
                    OnProgressInfoSent?.Invoke(CurrentUpdaterState, "    Expected value to be '" + jUpdaterConfigInfo.FinalVersions.application + "'.");
                    retval = false;
                }
            }

            OnProgressInfoSent?.Invoke(CurrentUpdaterState, "");
            return retval;
        }
    }
}

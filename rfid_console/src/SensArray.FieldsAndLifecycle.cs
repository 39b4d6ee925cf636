/*
 * Holds the main form's shared state and runs its lifecycle. The constructor shows a splash screen
 * on its own thread, builds one AsyncReader for every slot of readerCollection and subscribes the
 * form's display handlers to each reader's reply events. It also creates the timers in a stopped
 * state, loads an optional plugin and starts the heartbeat and notification listeners. The Load
 * handler copies saved settings into the controls, starts the tag list timer and closes the splash
 * screen. Power changes go out to the reader at activeReaderIndex, and the form then shows the
 * values that reader sends back.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Linq;
using Newtonsoft.Json;

using RFID;
using AsyncRFIDReader;

using Timer = System.Threading.Timer;

namespace rfid_console
{
    public partial class SensArray : Form
    {
        /// <summary>
        /// These three arrays have eight entries each and match up by position, so one index picks
        /// a bank number, a start address and a length together.
        /// </summary>
        private byte[] _baReadDataBanks = new byte[8] { 0, 0, 1, 1, 3, 4, 5, 6 };
        private ushort[] _uiaDataBankAddress = new ushort[8] { 2, 0, 0, 0, 0, 0, 0, 0 };
        private ushort[] _uiaDataBankLengths = new ushort[8] { 2, 2, 2, 8, 8, 1, 1, 1 };
        private uint _uiActiveDataBank = 1;
        private string _sTagTID = "";
        private decimal _nSavedReadPower = 30;
        // The antennas' read power boxes, by port.
        private NumericUpDown[] ReadPowerBoxes => new[] { nudReadPower1, nudReadPower2, nudReadPower3, nudReadPower4 };
        private Dictionary<string, string> tagTIDs = new Dictionary<string, string>();
        private Dictionary<string, ushort> tagPCs = new Dictionary<string, ushort>();
        private readonly object contStopLock = new object();
        private readonly object activeReaderLock = new object();
        private readonly object selectStopLock = new object();
        /// <summary>
        /// Two phase numbers, 1 and 2, kept as read-only fields so the phase checks compare against
        /// names rather than bare literals.
        /// </summary>
        private readonly int SELECT_ONLY_PHASE = 1;
        private readonly int STANDARD_INVENTORY_SELECTS_PHASE = 2;
        bool clearMessages = true;
        /// <summary>
        /// Read once from the saved settings when the form is built; a later change to that setting
        /// does not reach this field unless it is assigned again.
        /// </summary>
        private int EPICFormat = rfid_console.Properties.Settings.Default.EPICFormat;
        // App supports connections to multiple readers simultaneously
        public AsyncRFIDReader.AsyncReader[] readerCollection
            = new AsyncRFIDReader.AsyncReader[MAX_NUMBER_OF_MANAGED_READERS];
        /// <summary>
        /// The port is given here as a literal that equals heartbeatListenerPort; the listener does
        /// not read that field, so changing the field alone does not move the listener.
        /// </summary>
        private RFID.Notifications.HeartbeatListener oHeartbeatListener 
            = new RFID.Notifications.HeartbeatListener(3988);
        private Codec0 codec0 = new Codec0();
        private Codec1 codec1 = new Codec1();
        /// <summary>
        /// Every command that goes through ActiveReader or readerCollection[activeReaderIndex] uses
        /// this index; FormClosing sets it to -1.
        /// </summary>
        private int activeReaderIndex = 1;     // slot 0 generally unused in application
        private int autoConnectReaderIndex = -1;
        private string gIPAddress = "192.168.1.150";
        private string ipv6Address = "";
        private ushort sensorPort = 5000;
        private int heartbeatListenerPort = 3988;
        private int DEFAULT_FIRMWARE_UPDATER_PORT = 3986;
        private int notificationListenerPort = 3984;
        /// <summary>
        /// A fixed table of 200 entries; anything written into it must stay within that bound.
        /// </summary>
        public uint[] hoppingFreqTable = new uint[200];
        public short[] readerSequence = new short[MAX_NUMBER_OF_MANAGED_READERS];
        private string savedReadInterval = "";
        private string savedReaderDwellTime = "";
        private string savedCommInventoryTime = "";
        public AsyncRFIDReader.CodeUpdater appUpdater = new AsyncRFIDReader.CodeUpdater(AsyncRFIDReader.CodeUpdater.UpdaterType.APPLICATION);
        public AsyncRFIDReader.CodeUpdater blUpdater = new AsyncRFIDReader.CodeUpdater(AsyncRFIDReader.CodeUpdater.UpdaterType.BOOTLOADER);
        private DBConnection dbConnection = new DBConnection();
        private Dictionary<string, TagObject> uniqueEPCs = new Dictionary<string, TagObject>();
        private Dictionary<string, TagObject> antUniqueEPCs = new Dictionary<string, TagObject>();
        /// <summary>
        /// The order of this array is the order of the link-parameter combo box items filled in the
        /// constructor, so a combo index is also an index into modeList.
        /// </summary>
        public ModeMap[] modeList = new ModeMap[]{
                new ModeMap((byte)RFID.Reader.SEARCH_MODE.SENSITIVE, "Sensitive"),
                new ModeMap((byte)RFID.Reader.SEARCH_MODE.FAST, "Fast"),
                new ModeMap((byte)RFID.Reader.SEARCH_MODE.EXPRESSO, "Expresso")
        };
        private object stopLock = new object();
        private object clockLock = new object();
        /// <summary>
        /// One flag for each of four antenna ports, next to an 18-byte antenna sequence buffer.
        /// </summary>
        private bool[] connectedAntennasG = new bool[4];
        private byte[] antennaSequenceG = new byte[18];
        private string msIPAddressOfReaderDisconnecting = "";

        /// <summary>
        /// Steps run in order: show the splash, build the controls, tune the thread pool, create
        /// and wire the readers, create the timers, load the plugin, set the initial view, then
        /// start the listeners.
        /// </summary>
        public SensArray()
        {
            // The splash gets its own STA thread so it can show while InitializeComponent blocks
            // this thread; as a background thread it cannot keep the process alive on its own.
            splashThread = new Thread(this.splashWorker);
            splashThread.IsBackground = true;
            splashThread.SetApartmentState(ApartmentState.STA);
            splashThread.Start();

            // The value is discarded; the line only reads the setting.
            _ = Properties.Settings.Default.MfgPassword;
            // The timestamps "1" and "2" here and "3" and "4" in SensArray_Load mark the startup
            // stages on the console.
            Console.WriteLine("1: " + DateTime.Now.ToLongTimeString());

            InitializeComponent();

            // DoubleBuffered is a protected Control property, so it is set through reflection with
            // the NonPublic flag; this cuts flicker when the tag list is redrawn often.
            lstTagDisplay.GetType().GetProperty(
               "DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(
                lstTagDisplay, true, null);

            sensorInfoQueue = new ConcurrentQueue<RFID.Reader.SensorInfo>();
            Int32 workerThreads, complThreads;
            // The current minimum is logged, then raised to 32 worker and 8 completion-port
            // threads. Below the minimum the pool creates threads at once instead of adding them
            // slowly, so bursts of reader callbacks start without delay.
            ThreadPool.GetMinThreads(out workerThreads, out complThreads);
            Console.WriteLine("Minimum: # Worker Threads {0}", workerThreads);
            ThreadPool.SetMinThreads(32, 8);

            // Every slot gets a reader, slot 0 included, so readerCollection never holds null
            // until FormClosing.
            for (int i = 0; i < readerCollection.Length; i++)
            {
                AsyncRFIDReader.AsyncReader theReader
                    = new AsyncRFIDReader.AsyncReader(SensorDataReadCallback, null);
                readerCollection[i] = theReader;
                // The slot index is stored on the reader itself, so the reader carries its own
                // position in readerCollection.
                theReader.Tag = i;


                //**************************************
                // Attach event handlers to the reader.
                //**************************************
                theReader.SetUserValueReply += DisplayUserCommandStatus;
                theReader.UserValueReplyException += DisplayUserCommandException;
                theReader.ConnectivityCheckReply += CheckReaderConnectivityHandler;
                theReader.ConnCheckException += ConnectivityExceptionHandler;

                theReader.SetTagAccessReply += DisplayTagAccessCommandStatus;
                theReader.TagAccessException += DisplayTagAccessCommandException;

                theReader.GetBaudRateReply += DisplayBaudRate;

                theReader.GetExtendedErrorCodeReply += DisplayExtendedErrorCode;
                theReader.GetTemperatureReply += DisplayModuleTemperature;
                theReader.GetErrorListReply += DisplayErrorList;
                theReader.GetBootloaderInfoReply += DisplayBootloaderPortNumber;
                theReader.GetNcSwitchStatusReply += DisplayNcSwitchStatus;
                theReader.GetNoSwitchStatusReply += DisplayNoSwitchStatus;
                theReader.GetPseSwitchStatusReply += DisplayPseSwitchStatus;
                theReader.GetPseIvReadingsReply += DisplayPSEIVReadings;
                theReader.GetGPIOsReply += DisplayGPIOs;
                theReader.Get24VStatusReply += Display24VStatus;

                theReader.GetSearchModeReply += DisplaySearchMode;
                theReader.GetRfModeReply += DisplayRfMode;
                theReader.GetExpressoModeParametersReply += DisplayExpressoModeParameters;
                theReader.GetGen2ParamsReply += DisplayGen2Parameters;
                theReader.GetTempNotificationSettingsReply += DisplayTemperatureNotificationSettings;
                theReader.GetReadGapTimesReply += DisplayReadGapTimes;
                theReader.GetAntennaReadSequenceReply += DisplayAntennaReadSequence;
                theReader.GetConnectedAntennasReply += DisplayConnectedAntennas;


                theReader.GetPowerSettingsReply += DisplayPowerSettings;

                theReader.GetReaderNameReply += HandleReaderNameReply;
                theReader.GetReaderIdsReply += DisplayReaderIds;
                theReader.GetReaderTypeReply += HandleReaderTypeReply;
                theReader.GetModuleIdsReply += DisplayModuleIds;
                theReader.GetBuildVersionReply += DisplayBuildVersion;

                theReader.GetLocatorSignalStateReply += DisplayLocatorSignalState;
                theReader.GetHeartbeatSettingsReply += DisplayHeartbeatSettings;
                theReader.GetSntpSettingsReply += DisplaySntpSettings;
                theReader.GetIPv4SettingsReply += DisplayIPv4Settings;

                theReader.GetReaderConfigurationReply += DisplayReaderConfiguration;
                theReader.GetProfileTimeReply += DisplayProfileTime;
                theReader.GetPoECountsReply += DisplayPoECounts;

                theReader.GetActiveAntennaReply += DisplayActiveAntenna;

                theReader.ReadTagDataReply += DisplayTagData;
                theReader.WriteTagDataReply += WriteTagDataReply;
                theReader.LockTagDataReply += DisplayTagLockReply;
                theReader.KillTagReply += DisplayKillTagReply;

                // One handler takes both the keepalive and the timeout callbacks for tag reads.
                theReader.ChangeReadTagsKeepaliveCallback(DisplayTagReadNotificationMessages);
                theReader.ChangeReadTagsTimeoutCallback(DisplayTagReadNotificationMessages);

                theReader.GetReaderSettingsReply += GetReaderSettingsHandler;
                theReader.SetReaderSettingsReply += SetReaderSettingsHandler;
                theReader.ResetReaderSettingsReply += ResetReaderSettingsHandler;

                theReader.M200RegisterPokeReply += DisplayM200RegisterPokeResults;
                theReader.GetGPSDataReply += DisplayGPSInfo;
                theReader.GetGPSConfigReply += DisplayGPSConfiguration;
                theReader.GetIMUDataReply += DisplayIMUInfo;
                theReader.GetIMUConfigReply += DisplayIMUConfiguration;
				
				theReader.GetInventoryFilterReply += DisplayInventoryFilter;

				theReader.GetEpicStatusReply += DisplayEpicInfo;

                // More reply handlers are attached in these two methods, once for each reader.
                RegisterEngineerFormCallbacks(theReader);
                RegisterAutoSensCallbacks(theReader);

                theReader.FirmwareUpdateProgressReporter += DisplayFirmwareUpdateProgress;
                theReader.FirmwareUpdaterErrorReporter += DisplayFirmwareUpdaterError;
            }

            // These form-level events are attached once, outside the per-reader loop.
            ConcurrentReadStateChanged += ConcurrentReadStateChangedHandler;
            ContinuousReadStateChanged += ContinuousReadStateChangedHandler;

            this.Icon = Properties.Resources.elrenex_star;
            // All three timers start with a due time of Infinite, so none of them fires until
            // Change is called; their periods are 1, 10 and 120 seconds. Their callbacks run on
            // thread-pool threads, not on the UI thread.
            readTimeTimer = new System.Threading.Timer(ReadTimeTimer_Tick, null, Timeout.Infinite, 1000);
            readerDwellTimer = new System.Threading.Timer(ReaderDwellTimer_Tick, null, Timeout.Infinite, 10000);
            checkTimedOutReadersTimer = new System.Threading.Timer(CheckForTimedOutReadersTimer_Tick, null, Timeout.Infinite, 120000);

            chkClearNonCommunicatingReaders.Checked = Properties.Settings.Default.ClearNonCommReaders;
            chkShowAllAlienReaders.Checked = Properties.Settings.Default.ShowAllReaders;
            // When the saved option is on, the timed-out reader check first runs after 30 seconds
            // and then every 120 seconds.
            if (chkClearNonCommunicatingReaders.Checked)
                checkTimedOutReadersTimer.Change(30000, 120000);

            try
            {
                // The plugin DLL is loaded from the folder of this assembly, and this form is
                // passed to its constructor. If the file is missing, the type is wrong or the cast
                // fails, the exception is logged and srtIF stays null, and SensArray_Load checks
                // for that before using it.
                srtIF = (FormPlugin)Activator.CreateInstanceFrom(Path.GetDirectoryName(Assembly.GetAssembly(this.GetType()).Location) +
                "\\SimpleTagReadPlugin.dll", "SimpleTagReadPlugin.SimpleReadTagIF", false,
                                    BindingFlags.Default, null, new Object[] { this }, null, null).Unwrap();
            }
            catch (Exception e)
            {
                srtIF = null;
                Console.WriteLine(e.ToString());
            }
            mniStandardView.Checked = true;
            mniCertificationView.Checked = false;
            mniProductionView.Checked = false;
            currentView = new StandardView(this);
            // The standard view is chosen on start, and the three view menu items are set to match
            // it.
            currentView.Open(true);

            lblInitialMessage.Visible = true;
            tabctlConfigurationPages.Visible = false;
            // clear out the tag list
            btnClearTagList_Click(null, null);
            gbxInventorySetup.Visible = false;

            // The reader sequence is zeroed across all MAX_NUMBER_OF_MANAGED_READERS entries.
            System.Array.Clear(readerSequence, 0, MAX_NUMBER_OF_MANAGED_READERS);

            lblStatus.Text = appUpdater.StateString();
            lblBLStatus.Text = blUpdater.StateString();
            // The port loss antenna box starts on its first entry.
            cbxPortLossAntennaNumber.SelectedIndex = 0;


            // The combo box is filled from modeList in order, so a selected index maps straight
            // back to a ModeMap.
            cbxLinkParameters.Items.Clear();
            cbxLinkParameters.Items.AddRange(
                modeList
                    .Select(x => x.modeName)
                    .ToArray()
            );

            // The handler is set before Start, so the listener already has it when the first
            // heartbeat arrives.
            oHeartbeatListener.heartbeatEvent = HeartbeatMessageHandler;
            oHeartbeatListener.Start();
            // The notification worker runs in the background; FormClosing stops it only through
            // CancelAsync.
            notificationListener.RunWorkerAsync();

            Console.WriteLine("2: " + DateTime.Now.ToLongTimeString());

        }
        /**
         * Load: Used for running code when the application first starts
         **/
        private void SensArray_Load(object sender, EventArgs e)
        {
            // Runs once the form is built. It restores the user's saved choices into the controls,
            // starts the tag list refresh and closes the splash screen.
            Console.WriteLine("3: " + DateTime.Now.ToLongTimeString());


            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            lblVersion.Text = string.Format(lblVersion.Text, v.Major, v.Minor, v.Build, v.Revision);
            // The key check runs only when a key is saved. If the check throws, the error is
            // ignored and _gValidCustomerKey keeps its earlier value.
            if (Properties.Settings.Default.CustomerKey.Length != 0)
            {
                txtConsoleCustomerKeyFile.Text = Properties.Settings.Default.CustomerKey;
                try
                {
                    _gValidCustomerKey = CheckCustomerKey();
                    DisplayConsoleCustomerKeyInfo(_gValidCustomerKey);
                }
                catch (Exception)
                {
                }
            }
            if (Properties.Settings.Default.ReaderCustomerKey.Length != 0)
            {
                txtCustomerKey.Text = Properties.Settings.Default.ReaderCustomerKey;
            }

            chkKeepIPV4Setup.Visible = false;
            chkKeepIPV4Setup.Checked = Properties.Settings.Default.KeepIPv4Setup;
            chkAutoClearTagList.Checked = Properties.Settings.Default.AutoClearTagList;
            chkDetailedView.Checked = Properties.Settings.Default.DetailedViewActive;
            chkDispPC.Checked = Properties.Settings.Default.DisplayPcWord;
            chkDispXpc1.Checked = Properties.Settings.Default.DisplayXPC;
            // CheckedChanged fires only when the value actually changes, so the handler is called
            // directly to apply the restored state in every case.
            chkDispXpc1_CheckedChanged(null, null);
            chkDecodeOnConsole.Checked = Properties.Settings.Default.DecodeOnConsole;
            cbEPICEnabled.Checked = Properties.Settings.Default.EPICPowered;
            // Called directly for the same reason as the XPC handler above: the EPIC-dependent
            // controls must match the restored checkbox.
            cbEPICEnabled_CheckedChanged(null, null);


            pbxElreNexLogo.Visible = false;
            pbxEpicLogo.Visible = true;
            this.BackColor = Color.WhiteSmoke;
            this.Text = "ProSens";
            this.Icon = Properties.Resources.elrenex_star;
            chkShowAllAlienReaders.Visible = false;

            // Saved values map 0 to off, 1 to first reads and 2 to record all; any other number
            // falls back to off.
            int recSettingIdx = Properties.Settings.Default.TagRecordSetting;
            switch (recSettingIdx)
            {
                case 0:
                    radRecordingOff.Checked = true;
                    break;
                case 1:
                    radFirstReads.Checked = true;
                    break;
                case 2:
                    radRecordAll.Checked = true;
                    break;
                default:
                    radRecordingOff.Checked = true;
                    break;
            }

            // This tabpage is removed so it isn't during the first display of the setup GUI.
            // Screen smearing problems are avoided.
            tabConsoleSetup.TabPages.Remove(tbpGeneralSettings);
            // The application update tab is removed from the update options at startup as well.
            tabUpdateOptions.TabPages.Remove(tabUpdateApplication);

            if (srtIF != null) { srtIF.AddToInterface(); }

            // The eight sequence boxes are gathered into an array so later code can loop over
            // them. Only the first one is shown; setting SelectedIndex to 0 needs each box to
            // already have at least one item.
            cbxSeq = new ComboBox[] { cbxSeq1, cbxSeq2, cbxSeq3, cbxSeq4, cbxSeq5, cbxSeq6, cbxSeq7, cbxSeq8 };
            numOfAntInSeq.SelectedIndex = 0;
            cbxSeq[0].Visible = true;
            cbxSeq[0].SelectedIndex = 0;
            for (byte i = 1; i < 8; i++)
            {
                cbxSeq[i].Visible = false;
                cbxSeq[i].SelectedIndex = 0;
            }

            // A saved folder or base filename replaces the designer text only when it is not
            // empty.
            String defaultSaveFolder = Properties.Settings.Default.TagRecordingFolder.ToString();
            if (defaultSaveFolder != "")
            {
                txtTagSaveFolder.Text = defaultSaveFolder;
            }
            String defaultSaveFilename = Properties.Settings.Default.TagRecordingBaseFilename.ToString();
            if (defaultSaveFilename != "")
            {
                txtTagDataFilename.Text = defaultSaveFilename;
            }

            // The tag list timer starts here rather than in the constructor, with
            // TAGLIST_UPDATE_INTERVAL as both its first delay and its period. FormClosing stops it
            // and disposes of it.
            tagListUpdateTimer = new System.Threading.Timer(TagListUpdateTimer_Tick, null, TAGLIST_UPDATE_INTERVAL, TAGLIST_UPDATE_INTERVAL);

            // The standard view item is unchecked before the inventory view is opened, so the menu
            // does not show two views as active.
            if (Properties.Settings.Default.InventoryAppActive)
            {
                mniStandardView.Checked = false;
                // meaning that the inventory mode was closed when the app was last shut down
                mniViewStandardTabs_Click(null, null);
            }

            if (Properties.Settings.Default.UpdateConfigFilename != "")
            {
                txtUpdaterConfigFile.Text = Properties.Settings.Default.UpdateConfigFilename;
            }

            // The keepalive box gets its saved value; a value outside the box's range makes the
            // setter throw.
            nudKeepaliveInterval.Value = Properties.Settings.Default.InventoryKeepaliveInterval;
            Console.WriteLine("4: " + DateTime.Now.ToLongTimeString());

            lblSensorReaderName.Text = "";
            lblModel.Text = "";
            lblSerialNumber.Text = "";
            lblFirmwareVersion.Text = "";
            lblModuleBuild.Text = "";
            lblGPSLatitude.Text = "";
            lblGPSlongitude.Text = "";
            lblGPSElevation.Text = "";

            // Load already runs on the UI thread, so Invoke runs this delegate at once. The splash
            // field is then set to null so it is not closed a second time.
            this.Invoke((MethodInvoker)delegate ()
            {
                splash.Close();
                splash = null;
            });
            // The manual reader list entries are loaded after the splash has closed. The form is
            // then activated and brought to the front so it is not left behind other windows.
            LoadReaderListManualEntries();

            Activate();
            this.Focus();
            this.BringToFront();

        }


        /// <summary>
        /// Teardown runs in this order: the tag list timer, the heartbeat listener, the
        /// notification worker, the active index, then every reader.
        /// </summary>
        private void SensArray_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Ticks are stopped before Dispose. Dispose without a wait handle returns at once, so
            // a tick that is already running can still finish afterwards.
            tagListUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            tagListUpdateTimer.Dispose();
            oHeartbeatListener.Stop();
            // CancelAsync only sets a cancel request; the worker ends when it sees
            // CancellationPending.
            notificationListener.CancelAsync();

            this.activeReaderIndex = -1;     // to stop the TryToShowNewTagOnDisplay() function

            // Each reader is shut down and its slot set to null. After this, code that indexes
            // readerCollection gets null, and ActiveReader throws because the index is now -1.
            for (int r = 0; r < readerCollection.Length; r++)
            {
                readerCollection[r].Shutdown();
                readerCollection[r] = null;
            }
        }


        /// <summary>
        /// There is no bounds check, so with activeReaderIndex at -1 (after FormClosing) this
        /// throws IndexOutOfRangeException.
        /// </summary>
        private AsyncRFIDReader.AsyncReader ActiveReader
        {
            get { return readerCollection[activeReaderIndex]; }
        }

        /// <summary>
        /// The &amp;&amp; checks bind before ||, so the result is true for an XSG1 module whose
        /// build sorts strictly after its threshold, or for an FSG1 module whose build sorts
        /// strictly after its own threshold. A build equal to the threshold gives 0 and counts as
        /// no support. A null build sorts before any string and also gives false.
        /// </summary>
        private static Boolean HasDirectExpressoModeSupport(AsyncRFIDReader.AsyncReader reader)
        {
            return (reader.modType == RFID.Reader.MODULE_TYPE.XSG1 && String.Compare(reader.buildNumber, "B.19.10.25.01") > 0
                    || reader.modType == RFID.Reader.MODULE_TYPE.FSG1 && String.Compare(reader.buildNumber, "C.19.11.30.01") > 0);
        }
		
		/// <summary>
		/// Only XSG1 modules qualify. The check uses &gt;= 0, so a build string equal to the
		/// threshold already counts as supported, unlike the strict test above.
		/// </summary>
		private static Boolean hasEpicSupport(AsyncRFIDReader.AsyncReader reader)
        {
            return (reader.modType == RFID.Reader.MODULE_TYPE.XSG1 && 
                    String.Compare(reader.buildNumber, "B.20.10.20.01") >= 0);
        }

        #region Reader & power settings event handler
        /// <summary>
        /// The running read is detected from the button captions. If continuous reading shows Stop
        /// it is stopped first; otherwise concurrent reading is stopped. The chosen mode is
        /// restarted at the end through the same toggle handler.
        /// </summary>
        [Reworked]
        private void btnUpdatePowerSettings_Click(object sender, EventArgs e)
        {
            Boolean isReading = (btnReadConcurrently.Text == "Stop Concurrent Read"
                                    || btnReadContinuous.Text == "Stop");
            bool continuouslyReadingTags = false;
            bool concurrentlyReadingTags = false;
            if (isReading)
            {
                if (btnReadContinuous.Text == "Stop")
                {
                    btnReadContinous_Click(null, null);
                    continuouslyReadingTags = true;
                }
                else if (btnReadConcurrently.Text == "Stop Concurrent Read")
                {
                    concurrentlyReadingTags = true;
                    btnReadConcurrently_Click(null, null);
                }

                // This blocks the UI thread for half a second so the stop can settle before
                // ContinuousReadStopped resets the read state.
                Thread.Sleep(500);
                ContinuousReadStopped(false);
            }
            // If communication setup fails the method returns here, and a read it stopped above is
            // not restarted.
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();


            AsyncRFIDReader.PowerSettings powerSettings = new AsyncRFIDReader.PowerSettings();
            try
            {
                // leave everything else alone - should be within bounds
                powerSettings.numberOfAntennas = 4;

                // Ports 0 to 3 take their value from boxes 1 to 4, and each value is used as both
                // read and write power. For example, boxes set to 20, 25, 30 and 30 give readPower
                // and writePower of 20.0, 25.0, 30.0 and 30.0.
                decimal readPower = 0;         
                for (uint i = 0; i < powerSettings.numberOfAntennas; i++)
                {
                    switch(i)
                    {
                        case 0:
                            readPower = nudReadPower1.Value;
                            break;
                        case 1:
                            readPower = nudReadPower2.Value;
                            break;
                        case 2:
                            readPower = nudReadPower3.Value;
                            break;
                        case 3:
                            readPower = nudReadPower4.Value;
                            break;
                    }
                    powerSettings.readPower[i] = (double)readPower;
                    powerSettings.writePower[i] = (double)readPower;

                }
            }
            catch (Exception)
            {
                // Any exception while filling the arrays ends the update before anything is sent
                // to the reader.
                DisplayUserMessage("One of the read or write power levels is invalid.");
                return;
            }

            readerCollection[activeReaderIndex].SetAntennaPowerSettings(powerSettings);
            // The boxes drop to their minimum and are then filled again from the reader's reply in
            // DisplayPowerSettings, so what is shown comes from the reader and not from what was
            // typed.
            ClearPowerSettings();
            readerCollection[activeReaderIndex].GetPowerSettings();

            if (continuouslyReadingTags)
            {
                btnReadContinous_Click(null, null);
            }
            if (concurrentlyReadingTags)
            {
                btnReadConcurrently_Click(null, null);
            }
        }

        [Helper]
        private void ClearPowerSettings()
        {

            // Sets each of the four boxes to its own Minimum, which is always inside its allowed
            // range.
            nudReadPower1.Value = nudReadPower1.Minimum;
            nudReadPower2.Value = nudReadPower2.Minimum;
            nudReadPower3.Value = nudReadPower3.Minimum;
            nudReadPower4.Value = nudReadPower4.Minimum;
        }

        [Helper]
        private void DisplayPowerSettings(RFID.Reader.RFIDStatus status, AsyncRFIDReader.PowerSettings powerSettings, String caller)
        {
            // Reader replies arrive off the UI thread, so the controls are updated through Invoke.
            // The power tab is selected so the new values are in view.
            this.Invoke((MethodInvoker)delegate 
            {
                tabctlRfidSetup.SelectedTab = tpgRFIDPower;
                nudReadPower1.Value = (decimal)powerSettings.readPower[0];
                // A reply for more than one antenna fills boxes 2 to 4 from indices 1 to 3, so the
                // array needs at least four entries. A single-antenna reply sets those boxes to 5
                // instead; any value outside a box's range makes the setter throw.
                if (powerSettings.numberOfAntennas > 1)
                {
                    nudReadPower2.Value = (decimal)powerSettings.readPower[1];
                    nudReadPower3.Value = (decimal)powerSettings.readPower[2];
                    nudReadPower4.Value = (decimal)powerSettings.readPower[3];
                }
                else
                {
                    nudReadPower2.Value = 5;
                    nudReadPower3.Value = 5;
                    nudReadPower4.Value = 5;
                }
            });

        }
        #endregion
        #region UI_Only
        [UI_Only]
        public void btnClearTagList_Click(Object sender, EventArgs e)
        {
            // After clearing, the list gets a single summary row named "00-00-Total Read", with
            // the label in the third column and zero in the last two. The read and unique counters
            // and both EPC dictionaries are reset together, so the counts start again from zero.
            lstTagDisplay.Items.Clear();
            ListViewItem li = lstTagDisplay.Items.Add("");
            li.Name = "00-00-Total Read";
            li.SubItems.Add("");
            li.SubItems.Add("Total Read");
            li.SubItems.Add("");
            li.SubItems.Add("");
            li.SubItems.Add("0");
            li.SubItems.Add("0");
            totalReadCount = 0;
            totalUniqueCount = 0;
            uniqueEPCs.Clear();
            antUniqueEPCs.Clear();
        }
        [UI_Only]
        private void btnClearMessageList_Click(Object sender, EventArgs e)
        {
            txtNotifications.Clear();
        }

        [UI_Only]
        private void btnClearReaderList_Click(Object sender, EventArgs e)
        {
            lstSensors.Items.Clear();
        }

        /// <summary>
        /// Blanks the reader-specific fields, sets the power boxes to their minimum and returns the
        /// antenna sequence to one visible box. cbxSeq is assigned in SensArray_Load, so calling
        /// this earlier throws NullReferenceException.
        /// </summary>
        [UI_Only]
        private void ClearAllFormFields(Object sender, EventArgs e)
        {
            tsIPValue.Text = "";
            tsReaderModelNumber.Text = "";
            tsBuildNumber.Text = "";
            tsSensArraySerialNumber.Text = "";

            txtReaderId.Text = "";
            txtFirmwareId.Text = "";
            txtErrorCount.Text = "";

            lblModuleTemp.Text = "";
            lblModuleBuild.Text = "";
            lblGPSLatitude.Text = "";
            lblGPSlongitude.Text = "";
            lblGPSElevation.Text = "";

            nudReadPower1.Value = nudReadPower1.Minimum;
            nudReadPower2.Value = nudReadPower2.Minimum;
            nudReadPower3.Value = nudReadPower3.Minimum;
            nudReadPower4.Value = nudReadPower4.Minimum;
            txtEnvRSSI.Text = "";

            txtIPv4Address.Text = "";
            txtNetmask.Text = "";
            txtGateway.Text = "";
            txtDNSServer.Text = "";
            txtSensorPort.Text = "";
            txtBLPortNumber.Text = "";

            txtHBPortNumber.Text = "";
            txtHBIP.Text = "";
            txtHBInterval.Text = "";
            txtHeartbeatCount.Text = "";


            txtNumFreqs.Text = "";
            lstHoppingFrequencies.Items.Clear();
            messageResult.Clear();

            // new PoE fields
            ClearPOECheckMarks();

            ClearIVReadings();

            txtAntennaDwellTime.Text = "";
            txtGapTime.Text = "";

            // This matches the sequence setup in SensArray_Load: only the first of the eight boxes
            // stays visible, and every box returns to index 0.
            numOfAntInSeq.SelectedIndex = 0;
            cbxSeq[0].Visible = true;
            cbxSeq[0].SelectedIndex = 0;
            for (int i = 1; i < 8; i++)
            {
                cbxSeq[i].Visible = false;
                cbxSeq[i].SelectedIndex = 0;
            }

            ClearTempNotificationFields();

        }


        [Helper]
        public void ClearTempNotificationFields()
        {
            // Empties the four temperature notification text boxes: alert interval, notification
            // interval, warning threshold and alert threshold.
            txtAlertInterval.Text = "";
            txtNotificationInterval.Text = "";
            txtWarningThreshold.Text = "";
            txtAlertThreshold.Text = "";
        }

        [Helper]
        public void ClearPOECheckMarks()
        {
            // Every switch, GPO, 24V and startup box is set to Indeterminate, which shows neither
            // on nor off until new values are filled in.
            chkNC1.CheckState = CheckState.Indeterminate;
            chkNC2.CheckState = CheckState.Indeterminate;
            chkNC3.CheckState = CheckState.Indeterminate;
            chkNC4.CheckState = CheckState.Indeterminate;

            chkNO1.CheckState = CheckState.Indeterminate;
            chkNO2.CheckState = CheckState.Indeterminate;
            chkNO3.CheckState = CheckState.Indeterminate;
            chkNO4.CheckState = CheckState.Indeterminate;

            chkPSE1.CheckState = CheckState.Indeterminate;
            chkPSE2.CheckState = CheckState.Indeterminate;
            chkPSE3.CheckState = CheckState.Indeterminate;
            chkPSE4.CheckState = CheckState.Indeterminate;

            chkGPO1.CheckState = CheckState.Indeterminate;
            chkGPO2.CheckState = CheckState.Indeterminate;
            chkGPO3.CheckState = CheckState.Indeterminate;
            chkGPO4.CheckState = CheckState.Indeterminate;

            chk24VState.CheckState = CheckState.Indeterminate;

            chkActivateOnStartup.CheckState = CheckState.Indeterminate;
        }
        #endregion
    }
}

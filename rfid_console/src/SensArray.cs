using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Serialization;

using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using System.Windows.Forms;

using System.Data.OleDb;

using Microsoft.Win32;

using Newtonsoft.Json;

using AsyncRFIDReader;

using RFID.RFIDReader;
using RFID.Reader;
using RFID.LockBits;

using ElreNex.ExceptionLoggingError;

#pragma warning disable 168

namespace rfid_console
{
    public partial class SensArray : System.Windows.Forms.Form
    {
        /// <summary>
        /// Unsigned so all 32 bits are usable; a value at or above 0x80000000 would not fit in an
        /// int, so parse input with a uint parse.
        /// </summary>
        uint _uiAccessPassword;
        /// <summary>
        /// Unsigned, so a decrement past zero does not go negative: C# arithmetic is unchecked by
        /// default, and 0 - 1 wraps to 4,294,967,295. Test for zero before counting down.
        /// </summary>
        uint _uiBankRetryCount;          
        bool _bIsMagnusTag;              
        /// <summary>
        /// A byte holds only 0 to 255. Arithmetic on it is done in int, so the result must be cast
        /// back, and that cast truncates anything above 255.
        /// </summary>
        byte _ucSavedAntennaId;          
        int activeReaderCount;
        int selectPhase;
        int selectCycleCount;

		/// <summary>
		/// Reader number 0 carries this name. The limit on the next line counts readers separately,
		/// so a table indexed by reader number that keeps slot 0 needs one more entry than that
		/// limit.
		/// </summary>
		const int RESERVED_READER_NUMBER = 0;
        const int MAX_NUMBER_OF_MANAGED_READERS = 50;
        /// <summary>
        /// Eight matches the combo boxes cbxSeq1 to cbxSeq8 declared below. Raising it without
        /// adding boxes leaves sequence positions with no control to show them.
        /// </summary>
        const int MAX_ANTENNA_SEQUENCE_SIZE = 8;
        /// <summary>
        /// The doubled backslashes become single backslashes in the string. Each one makes the
        /// following ':' or '.' a literal character. Without them, ':' would be the culture's time
        /// separator and could vary by machine. HH is the 24-hour clock and fff gives milliseconds
        /// as three digits, so "HH\:mm\:ss\.fff" gives 14:05:09.042.
        /// </summary>
        const string DB_TIMESTAMP_FORMAT = "yyyy-MM-dd HH\\:mm\\:ss\\.fff";

        const int TAGLIST_UPDATE_INTERVAL = 25;

        // Firmware Version Information

        // The Component ID for the IMU board that is used to determine if the IMU is available on a SensArray.
        // This version does not require IMU board to operate with a SensArray, but newer versions may
        public const string IMU_INITIAL_BUILD_NUMBER = "C.21.02.01.01";

        // The minimum firmware version <COMPONENT + BUILD NUMBER> that has DRM Checkin/Checkout Modulation running on it
        // This console firmware (never revised) will allow for DRM operation, but older firmware may not
        public const string DRM_MOD_INITIAL_BUILD_NUMBER = "B.21.12.13.51";

        /// <summary>
        /// Public flag; classes outside this form can set it.
        /// </summary>
        public bool SingleTest;         // True only when doing RFID module transmit tests
        public bool _gValidCustomerKey;               // True if we have a valid customer key, either starter or purchased
        public uint antennaNumber;                    // antenna array selection used by MRU for RFID write services.
		private bool _gbReportError;            // flag that indicates if SREG_Error should display MessageBox in addition to text in Results window
		public uint hoppingFreqTableLength;         // Number of entries in hopping table
		public int readerSequenceIndex;				 
        public ushort activeReaderNumber;           // Number of reader that is currently selected in the SensArray Console
		public int readerDwellTime;             //  Dwell Time for the first antenna		
		uint commissioningInventoryTime;    // Number of milliseconds to perform inventory during commissioning
		bool performingCommissioningInventory;  // Used to control commissioning during the inventory cycle

		/// <summary>
		/// Two separate commissioning settings objects are kept side by side, one for old values
		/// and one for new.
		/// </summary>
		AsyncRFIDReader.CommissioningReaderSettings oldSettings;
		AsyncRFIDReader.CommissioningReaderSettings newSettings;

        /// <summary>
        /// StreamWriter buffers its output. Lines reach the file only after Flush, Close or
        /// Dispose, so anything still buffered is lost if the process ends without one of these.
        /// </summary>
        StreamWriter tagReadLogFile;

        long startTickCount;

        bool clearedToUpdate;

        public AsyncRFIDReader.FirmwareUpdaterStateMachine.UpdaterConfigInfo jConfigInfo;

        public AsyncRFIDReader.FirmwareUpdaterStateMachine firmwareUpdaterStateMachine;
        /// <summary>
        /// The System.Threading.Timer fields here and down to autoconnectTimer run their callbacks
        /// on thread-pool threads, not the UI thread. Those callbacks must reach controls through
        /// Invoke or BeginInvoke. Keeping the timers in fields stops them from being garbage
        /// collected and going silent. Change(Timeout.Infinite, Timeout.Infinite) pauses a timer
        /// without disposing it. A callback already running can still finish after Dispose returns.
        /// </summary>
        public System.Threading.Timer readTimeTimer;
        public System.Threading.Timer readerDwellTimer;
        private System.Threading.Timer checkTimedOutReadersTimer;
        private System.Threading.Timer tagListUpdateTimer;
        System.Threading.Timer autoconnectTimer;

        DateTime readStartTime; 
        DateTime readEndTime;

        public int readTime;
		
        int readStopTime;
        /// <summary>
        /// Holds no array until one is assigned, so indexing before then throws
        /// NullReferenceException. If it is filled from cbxSeq1 to cbxSeq8, index 0 is sequence
        /// position 1.
        /// </summary>
        public ComboBox[] cbxSeq;
        /// <summary>
        /// Both counts are int. Past 2,147,483,647 they wrap to negative numbers, because unchecked
        /// arithmetic is the C# default.
        /// </summary>
        int totalReadCount;
        int totalUniqueCount;
        bool emptyingBuffer;

		bool badAntennaSelection;

        /// <summary>
        /// ConcurrentQueue lets one thread enqueue while another dequeues without a lock. It has no
        /// size limit. TryDequeue returns false on an empty queue and does not block. The field is
        /// null until a queue is created.
        /// </summary>
        ConcurrentQueue<RFID.Reader.SensorInfo> sensorInfoQueue;

        /// <summary>
        /// These are two independent pairs of option values. SEARCH_MODE_DUAL and
        /// SEARCH_MODE_TOGGLE are both 0, and SINGLE and NO_TOGGLE are both 1. A value is only
        /// meaningful against its own pair, so never compare across pairs.
        /// </summary>
        const int SEARCH_MODE_DUAL = 0;
        const int SEARCH_MODE_SINGLE = 1;
        const int SEARCH_MODE_TOGGLE = 0;
        const int SEARCH_MODE_NO_TOGGLE = 1;

        /// <summary>
        /// The mode codes are not contiguous (1, 3, 4), so they cannot double as indexes into a
        /// list or combo box.
        /// </summary>
        const int RF_MODE_M4_250 = 1;
        const int RF_MODE_FM0_400 = 3;
        const int RF_MODE_EXPRESSO = 4;

        /// <summary>
        /// The first member has the value 0. An enum field that is never assigned therefore reads
        /// as IDLE.
        /// </summary>
        public enum ContinuousReadState
        {
            IDLE,   // Production mode - not reading
            RUNNING,     // Production mode - reading is active
            USER_ISSUED_STOP,
            DWELL_TIME_STOP,
        }

        /// <summary>
        /// Starts as IDLE because that is the default value of the enum.
        /// </summary>
        public ContinuousReadState continuousReadState;

        bool readClocksStarted;

        bool autoconfigActive;

        bool advancedTabOkForSession;

        FormPlugin srtIF;           // Report Temperature Plugin Interface Form
        Splash splash;
        /// <summary>
        /// A thread that is not marked IsBackground keeps the process alive after the main form
        /// closes, until the thread itself ends.
        /// </summary>
        private Thread splashThread;
        private object tagListUpdateLock = new object();
        private static System.Collections.Generic.Dictionary<string, TagDataCache> tagRSSIList = new System.Collections.Generic.Dictionary<string, TagDataCache>();

        private View currentView;
        public bool developerView;

        bool mbReportAutoSensStarted;

        /// <summary>
        /// Declared as double so that divisions using it are done in floating point. Integer
        /// division would drop the fraction.
        /// </summary>
        const double EXPRESSO_READ_RATE = 1000.0;

        private ColumnHeader xpcColumn;

        private IContainer components;
        private TabPage tpgConfigure;
        private PictureBox pbxElreNexLogo;
        private Button btnClearMessageList;
        private GroupBox grpAntennaSelection;
        private ColumnHeader readerName;
        private ColumnHeader ipAddressCol;
        private ColumnHeader macAddress;
        private ColumnHeader hbCount;
        private Label label16;
        /// <summary>
        /// DoWork runs on a thread-pool thread. ProgressChanged and RunWorkerCompleted are raised
        /// on the context that called RunWorkerAsync, so from the UI thread they may touch controls
        /// directly. CancelAsync only sets CancellationPending, and DoWork has to check that flag
        /// itself. Calling RunWorkerAsync while the worker is busy throws
        /// InvalidOperationException.
        /// </summary>
        private BackgroundWorker continuousTagReader;
        private Button btnSetHeartbeatInfo;
        private TabPage tabRFID;
        private Label label3;
        private Label label4;
        private GroupBox groupBox1;
        private Label label17;
        private Label label18;
        private Label label19;
        private GroupBox groupBox3;
        private GroupBox groupBox4;
        private Label label20;
        private Label label22;
        private Label label21;
        private Label label23;
        private Label label5;
        private Label label27;
        private Label label30;
        private Label label24;
        private Button btnUpdatePowerSettings;
        private Label label32;
        private Button btnUpdateAntennaSequence;
        private TabControl tabReadTagsSideBar;
        private TabPage tpgNotifications;
        private TextBox txtNotifications;
        /// <summary>
        /// The same threading and cancellation rules as continuousTagReader apply here.
        /// </summary>
        private BackgroundWorker notificationListener;
        private Label label37;
        private Label lblContReadIP;
        private Button btnUpdateTempAlerts;
        private Label label41;
        private Label label42;
        private Label label40;
        private Label label39;
        private Label label43;
        private Label label45;
        private Label label44;
        private GroupBox groupBox11;
        private Button btnSetBLPortNumber;
        private Button btnGetBLPortNumber;
        private Label label49;
        private Button btnBrowseAppFW;
        private Label label46;
        private TextBox txtAppFirmwareFilename;
        private TabPage tabUpdateBootloader;
        private Label label47;
        private ContextMenuStrip mnuFirmwarePopup;
        private ToolStripMenuItem mniVerifyFirmware;
        private ToolStripMenuItem mniRestartApplication;
        private Label label50;
        private Button btnBrowseBLFW;
        private Label lblBootloaderFilePrompt;
        private TextBox txtBLFirmwareFilename;
        private ContextMenuStrip mnuBootloaderPopup;
        private ToolStripMenuItem mniBLVerifyFirmware;
        private ToolStripMenuItem mniBLRestartApplication;
        private ContextMenuStrip mnuHoppingFrequencies;
        private ToolStripMenuItem mniSaveToFile;
        private ToolStripMenuItem mniAdvancedUserView;
        private Label label83;
        private TabPage tpgAdvanced;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripStatusLabel toolStripStatusLabel2;
        private ToolStripStatusLabel toolStripStatusLabel3;
        private GroupBox groupBox19;
        private Button btnSetIpv4Info;
        private Label label13;
        public Button btnClearTagList;
        public Button btnReadContinuous;
        public TextBox txtStopAfter;
        public TabPage tpgReadTags;
        public TabControl tabctlTopLevel;
        public TabPage tpgProduction;
        public TextBox txtGapTime;
        public TextBox txtAntennaDwellTime;
        public ComboBox numOfAntInSeq;
        public ComboBox cbxSeq8;
        public ComboBox cbxSeq7;
        public ComboBox cbxSeq6;
        public ComboBox cbxSeq5;
        public ComboBox cbxSeq4;
        public ComboBox cbxSeq3;
        public ComboBox cbxSeq2;
        public ComboBox cbxSeq1;
        private Button btnUpdateModuleFw;
        private Button btnBrowseModuleFw;
        private Label label92;
        private ContextMenuStrip mnuClipboardActions;
        private ToolStripMenuItem selectAllToolStripMenuItem;
        private ToolStripMenuItem copyCtrlCToolStripMenuItem;
        private Button btnClearReaderList;
        private ToolStripStatusLabel toolStripStatusLabel4;
        /// <summary>
        /// Public, so other classes can reach it. Like every control it may only be changed on the
        /// thread that created it. From worker or timer threads, go through Invoke or BeginInvoke.
        /// In the debugger, touching it directly from another thread raises
        /// InvalidOperationException.
        /// </summary>
        public ListView lstTagDisplay;
        public TextBox messageResult;
        public ToolStripStatusLabel tsIPValue;
        public ToolStripStatusLabel tsReaderModelNumber;
        public ToolStripStatusLabel tsBuildNumber;
        public ToolStripStatusLabel tsSensArraySerialNumber;
        public TextBox txtGateway;
        public TextBox txtNetmask;
        public TextBox txtDNSServer;
        public TextBox txtSensorPort;
        /// <summary>
        /// What Text returns depends on TextMaskFormat, which decides whether prompt characters and
        /// mask literals are included. Parse the address with that setting in mind. MaskCompleted
        /// tells whether every required position is filled.
        /// </summary>
        public MaskedTextBox txtIPv4Address;
        public TextBox txtEngineeringMessages;
        public RadioButton radStaticIP;
        public RadioButton radAutomaticIP;
        public TextBox txtHBInterval;
        public TextBox txtHBPortNumber;
        public TextBox txtHBIP;
        public TextBox txtHeartbeatCount;
        public TextBox txtAlertThreshold;
        public TextBox txtWarningThreshold;
        public TextBox txtAlertInterval;
        public TextBox txtNotificationInterval;
        public TextBox txtReaderId;
        public TextBox txtFirmwareId;
        public TextBox txtTempProtect;
        public TextBox txtEnvRSSI;
        public TabControl tabctlRfidSetup;
        public TabPage tpgRFIDPower;
        public TabPage tpgAntSeq;
        public TabPage tpgTempNotification;
        public ListView lstSensors;
        public TextBox txtErrorCount;
        public TextBox txtBLPortNumber;
        public Label lblBLVersionNumber;
        public Label lblBLStatus;
        public Label lblStatus;
        public TabControl tabUpdateOptions;
        public ProgressBar progbarProgramming;
        /// <summary>
        /// Unlike the System.Threading.Timer fields, this WinForms timer raises Tick on the UI
        /// thread. Its handler may update the progress bars directly. Ticks are delayed while the
        /// UI thread is busy.
        /// </summary>
        public System.Windows.Forms.Timer tmrProgressBar;
        public Label lblBldrBLVersionNumber;
        public ProgressBar progbarBLProgramming;
        public ProgressBar progbarModuleFwProgramming;
        public Label lblModFwProgressMessage;
        public TextBox txtModuleFirmwareFilename;
        public TextBox txtReaderDwellTime;
        private Label label101;
        public CheckBox chkActivateOnStartup;
        public CheckBox chk24VState;
        private Button btnUpdate24V;
        private GroupBox groupBox9;
        public CheckBox chkGPO4;
        public CheckBox chkGPO3;
        public CheckBox chkGPO2;
        public CheckBox chkGPO1;
        private Button btnUpdateGPOs;
        private GroupBox groupBox8;
        public CheckBox chkGPI4;
        public CheckBox chkGPI3;
        public CheckBox chkGPI2;
        public CheckBox chkGPI1;
        private GroupBox groupBox17;
        private Label label77;
        private Label label78;
        private Label label79;
        private Label label80;
        private Label label75;
        private Label label76;
        private Label label74;
        private Label label73;
        private Label label69;
        /// <summary>
        /// The voltage and current boxes, like the PSE, GPO, GPI, NO and NC check boxes, are
        /// numbered 1 to 4. The lblPowerPort and lblStatusAnt labels are numbered 0 to 3, so
        /// convert between the two schemes when indexing.
        /// </summary>
        public TextBox txtPSE_V4;
        private Label label70;
        public TextBox txtPSE_V3;
        private Label label71;
        public TextBox txtPSE_V2;
        private Label label72;
        public TextBox txtPSE_V1;
        private Label label67;
        public TextBox txtPSE_I4;
        private Label label68;
        public TextBox txtPSE_I3;
        private Label label66;
        public TextBox txtPSE_I2;
        private Label label65;
        public TextBox txtPSE_I1;
        private Button btnUpdateNOSetup;
        private GroupBox groupBox6;
        public CheckBox chkNO4;
        public CheckBox chkNO3;
        public CheckBox chkNO2;
        public CheckBox chkNO1;
        private GroupBox groupBox5;
        public CheckBox chkNC4;
        public CheckBox chkNC3;
        public CheckBox chkNC2;
        public CheckBox chkNC1;
        private Button btnGetPOESetup;
        private Button btnUpdateNCSetup;
        private Button btnUpdatePseSetup;
        private GroupBox groupBox7;
        public CheckBox chkPSE4;
        public CheckBox chkPSE3;
        public CheckBox chkPSE2;
        public CheckBox chkPSE1;
        /// <summary>
        /// This dialog and openFileDialog further down are separate fields. Settings made through
        /// one field are not seen through the other unless both refer to the same instance.
        /// </summary>
        public System.Windows.Forms.OpenFileDialog objFileDialog;
        private GroupBox groupBox22;
        private Label label105;
        private Label label104;
        private Label label97;
        private Label lblCommissioningAntenna;
        public TextBox txtUM1;
        public TextBox txtTID1;
        public TextBox txtEPC1;
        public TextBox txtWriteTagsMessages;
        public TextBox txtEpcCRC;
        public TextBox txtEpcPC;
        public TextBox txtKillPassword;
        private Label label110;
        public TextBox txtAuthenticatingAccessPassword;
        private Label label109;
        public TextBox txtAccessPassword;
        private Label label111;
        public TextBox txtEPC8;
        public TextBox txtEPC7;
        public TextBox txtEPC6;
        public TextBox txtEPC5;
        public TextBox txtEPC4;
        public TextBox txtEPC3;
        public TextBox txtEPC2;
        private Label lblEpcHeader;
        public TextBox txtTID6;
        public TextBox txtTID5;
        public TextBox txtTID4;
        public TextBox txtTID3;
        public TextBox txtTID2;
        private GroupBox groupBox23;
        public TextBox txtUM8;
        public TextBox txtUM7;
        public TextBox txtUM6;
        public TextBox txtUM5;
        public TextBox txtUM4;
        public TextBox txtUM3;
        public TextBox txtUM2;
        private Button btnUpdateTagLocks;
        public ComboBox cbxUserMemLock;
        public ComboBox cbxEpcLock;
        public ComboBox cbxAccessPwdLock;
        public ComboBox cbxKillPwdLock;
        private Button btnKillTag;
        private GroupBox groupBox25;
        public Button btnSetReaderName;
        private Label label108;
        public TextBox txtReaderName;
        private TabPage tpgRFMode;
        private Label label118;
        private Button btnSetLinkParameters;
        public ComboBox cbxLinkParameters;
        private TabPage tpgGen2Settings;
        private GroupBox groupBox16;
        public ComboBox cbxTRext;
        public ComboBox cbxM;
        public ComboBox cbxDR;
        private Label label61;
        private Label label62;
        private Label label63;
        public ComboBox cbxSel;
        public ComboBox cbxQTarget;
        public ComboBox cbxGen2Session;
        private Label label58;
        private Label label59;
        private Label label60;
        private GroupBox groupBox15;
        public ComboBox cbxTruncate;
        public ComboBox cbxAction;
        public ComboBox cbxTarget;
        private Label label55;
        private Label label56;
        private Label label57;
        private GroupBox groupBox14;
        public ComboBox cbxLinkFreq;
        private Label label64;
        public ComboBox cbxMaxQ;
        public ComboBox cbxMinQ;
        public ComboBox cbxStartQ;
        private Label label51;
        public ComboBox cbxAlgorithm;
        private Label label48;
        private Button btnSetGen2Params;
        private GroupBox groupBox13;
        private GroupBox groupBox27;
        private GroupBox groupBox28;
        private GroupBox groupBox29;
        private Button btnInventoryTags;
        private Label label127;
        private Label lblReadPowerCommissioning;
        public TextBox txtInvalidCommandCode;
        private Label label95;
        private Button btnSendBogusMessage;
        private TextBox txtForcedPortNumber;
        private TextBox txtForcedIPAddress;
        private Label label94;
        private Label label93;
        private Button btnGetPoECounts;
        private GroupBox groupBox21;
        private Button btnGetReturnLoss;
        private Label label85;
        private Label label88;
        public TextBox txtPortReturnLoss;
        public ComboBox cbxPortLossAntennaNumber;
        private Label label84;
        private Button btnTestWDT;
        private Label label82;
        public TextBox txtProfileTime;
        private Label label81;
        private Button btnGetProfileTime;
        private GroupBox groupBox26;
        private Label label131;
        private Label label130;
        private Label label129;
        private Label label128;
        private Button btnGetReaderConfig;
        public TextBox txtCfgNumGPOs;
        public TextBox txtCfgNumGPIs;
        public TextBox txtCfgNumEthernetPorts;
        public TextBox txtCfgNumAntennas;
        public TextBox txtHasDCInput;
        private Label label133;
        private GroupBox groupBox30;
        public ComboBox cbxFilterMaskBank;
        public TextBox txtFilterMaskLength;
        private Label label136;
        public TextBox txtFilterStartAddress;
        private Label label135;
        private Label label134;
        /// <summary>
        /// The eight filter mask boxes are declared from 8 down to 1. Gather them by number, not by
        /// declaration order.
        /// </summary>
        public TextBox txtFilterMask8;
        public TextBox txtFilterMask7;
        public TextBox txtFilterMask6;
        public TextBox txtFilterMask5;
        public TextBox txtFilterMask4;
        public TextBox txtFilterMask3;
        public TextBox txtFilterMask2;
        public TextBox txtFilterMask1;
        private Label label132;
        private Button btnApplyInventoryFilter;
        public TextBox txtTagReadTime;
        public TextBox txtInventoryTime;
        private Label lblCommissioningInventoryTime;
        public ListBox lstTagInventory;
        private TabPage tpgWriteTagData;
        private Button btnUpdateTagData;
        private Label label140;
        private Label label141;
        private Label label142;
        private Label label143;
        private Label label114;
        public CheckBox chkUpdateUserData;
        public CheckBox chkUpdateEPC;
        public CheckBox chkUpdateKillPwd;
        public CheckBox chkUpdateAccessPwd;
        /// <summary>
        /// Value is a decimal and must be converted before it is sent as an integer. Setting Value
        /// outside Minimum to Maximum throws ArgumentOutOfRangeException, while typed input is
        /// clamped to that range.
        /// </summary>
        public NumericUpDown nudReadPower4;
        public NumericUpDown nudReadPower3;
        public NumericUpDown nudReadPower2;
        public NumericUpDown nudReadPower1;
        public Label lblModTempReadPage;
        public CheckBox chkModuleEnabled;
        private Button btnSetModuleEnabledState;
        public ComboBox cbxWriteStationAntenna;
        public ComboBox cbxCommissioningPowerLevel;
        private Label label112;
        private Button btnGetActiveAntenna;
        private Button btnSetActiveAntenna;
        public Label lblGetActiveAntenna;
        public TextBox txtSetActiveAntenna;
        public Button btnNext;
        public Button btnBLNext;
        private Button btnGetExtendedErrorCode;
        private ContextMenuStrip mnuReaderPopup;
        private ToolStripMenuItem mniShowHeartbeatProperties;
        private ToolStripMenuItem mniCloseReaderConnection;
        private Button btnClearExtendedErrorCode;
        private ColumnHeader uptime;
        private Label label144;
        private Button btnClearEngineeringMessageList;
        private CheckBox chkUpdateFirmwareOnly;
        private CheckBox chkBootstrapCode;
        private Label label11;
        private Button btnToggleDRM;
        private Label label152;
        private TextBox txtTagPop;
        private GroupBox groupBox35;
        private Label lblDrmState;
        public Button btnReadConcurrently;
        private GroupBox groupBox42;
        private ComboBox cbxNumberOfPreselects;
        private Label label161;
        private Button btnSetSelectParameters;
        private ComboBox cbxInventoryMode;
        private Label label168;
        private Label label173;
        private Label label172;
        private Label label171;
        public Label lblGapTime;
        public TextBox txtPassword;
        private Label label33;
        public Button btnConnectWiFi;
        private Label label165;
        public TextBox txtSSID;
        public ComboBox cbxNewBaudRate;
        private Button btnSetBaudRate;
        private Button btnGetBaudRate;
        private Label label2;
        private PictureBox pictureBox2;
        private PictureBox pictureBox1;
        private Button btnTurnCWOff;
        private Button btnTurnCWOn;
        private GroupBox groupBox41;
        private RadioButton radFixedPattern;
        private RadioButton radInternalRandom;
        private GroupBox groupBox40;
        private RadioButton radPulsed;
        private RadioButton radContinuous;
        private Label label148;
        private TextBox txtXmitRandomDataDuration;
        private Button btnTransmitRandomData;
        private Button btnStopModulation;
        private Button btnSetTestFrequency;
        private Label label147;
        private TextBox txtFrequencyToSet;
        private GroupBox gbxRegionSetup;
        private Button btnSetRegionCode;
        private ComboBox cbxRegionCode;
        private Button btnGetRegionCode;
        private Button btnGetRandomDataPulseTime;
        private Button btnSetRandomDataPulseTime;
        private Label label146;
        private Label label145;
        private TextBox txtRandPulseOnTime;
        private TextBox txtRandPulseOffTime;
        /// <summary>
        /// Follows the same decimal Value and Minimum-to-Maximum rules as the read power controls.
        /// </summary>
        public NumericUpDown nudPortNum;
        public NumericUpDown nudPowerLevel;
        private Label label8;
        private Label label1;
        private Button btnSetPortTestConfiguration;
        public ListBox lstHoppingFrequencies;
        private Button btnUpdateFrequencyTable;
        public TextBox txtNumFreqs;
        private Label label7;
        private TabPage tpgDevelTesting;
        private TabPage tpgDeviceControl;
        private ComboBox cbxSubsystemID;
        private Label label150;
        public TextBox txtSubcommandID;
        private Label label151;
        public Label lblFirmwareStateInfo;
        private Button btnGetFirmwareInfo;
        private Label label153;
        private Label label12;
        public TextBox txtItemIndex;
        private Label label116;
        public Label lblMtiRegisterContents;
        private Button btnReadMtiRegister;
        public TextBox txtMtiCommandCode;
        private Label label14;
        private GroupBox groupBox31;
        private Label label149;
        private Label label52;
        public TextBox txtEthChipWriteMask;
        public TextBox txtEthChipWriteValue;
        private Button btnWriteEthChipRegister;
        public Label lblEthRegReadValue;
        private Button btnReadEthChipRegister;
        public TextBox txtEthChipRegister;
        private Label label163;
        private GroupBox groupBox24;
        private Button btnReprogram23880;
        public TextBox txt5980ValueToWrite;
        private Button btnResetI2CBus;
        private Button btnWrite5980Register;
        public Label lbl5980ValueRead;
        private Button btnRead5980Register;
        public TextBox txt5980Register;
        private Label label113;
        public TabPage tpgCertification;
        public ContextMenuStrip mnuShowHideControls;
        public ToolStripMenuItem mniProductionView;
        public ToolStripMenuItem mniStandardView;
        public ToolStripMenuItem mniCertificationView;
        public Button btnCheckTemperature;
        public TabPage tpgUpdates;
        public TabPage tpgGPIO;
        public TabPage tpgCommissionTags;
        public TabPage tpgNetwork;
        public TabPage tpgPoE;
        public Button btnSaveCurrentConfiguration;
        public Button btnResetToDefaultConfig;
        public Button btnRestoreSavedConfig;
        public TabControl tabctlProduction;
        public TabPage tpgAdvancedFeatures;
        public TabPage tpgPerfTesting;
        public TabControl tabctlAdvanced;
        public Button btnShowNotifications;
        public Button btnClearNotificationList;
        public TabPage tpgUpdateModFW;
        /// <summary>
        /// Antenna status labels count from 0, while the sequence boxes cbxSeq1 to cbxSeq8 count
        /// from 1.
        /// </summary>
        public Label lblStatusAnt3;
        public Label lblStatusAnt2;
        public Label lblStatusAnt1;
        public Label lblStatusAnt0;
        public GroupBox gbxRandomDataPulseTime;
        public GroupBox gbxTransmitRandom;
        public GroupBox gbxCWMode;
        public GroupBox gbxSetSingleFrequency;
        public GroupBox gbxAntTestConfig;
        public GroupBox gbxFreqHoppingTable;
        public Button btnSetToRegionOpMode;
        public GroupBox gbxConfigureWiFi;
        public TabControl tabctlConfigurationPages;
        private TabPage tpgSensor;
        private GroupBox grpbxBluetooth;
        public TextBox txtBluetoothPairingCode;
        private Label label137;
        public Button btnConnectBluetooth;
        private Label label138;
        public TextBox txtBluetoothMAC;
        private Label lblFirmwareVersion;
        private Label lblSerialNumber;
        private Label lblSensorReaderName;
        private Label label167;
        private Label label170;
        private Label label174;
        private Label label175;
        private Label lblModuleBuild;
        private Label label169;
        private Label lblInitialMessage;
        private Button btnReboot;
        public GroupBox gbxLocatorSignal;
        public Button btnToggleLocatorSignal;
        private Label label86;
        public TextBox txtLocatorSignalStatus;
        private TextBox txtWarning;
        public TabPage tpgAutoSens;
        public GroupBox gbxModuleCommands;
        public GroupBox gbxGetFirmwareStateInfo;
        private TabPage tpgSettings;
        public TabControl tabConsoleSetup;
        private TabPage tbpGeneralSettings;
        private GroupBox gbxInventorySetup;
        private TextBox txtInventoryAdminUserName;
        private Label label164;
        private Button btnChangeAutoconnAddress;
        private TextBox txtAutoconnectIPAddress;
        private Label label162;
        public TabPage tpgSaveToFile;
        private GroupBox groupBox32;
        private Button btnDefaultConsoleSettings;
        private Button btnSaveConsoleSettings;
        private Label label90;
        private Button btnBrowseForTagSaveFolder;
        private Label label89;
        private Label label91;
        private TextBox txtTagDataFilename;
        private TextBox txtTagSaveFolder;
        private RadioButton radRecordingOff;
        private RadioButton radFirstReads;
        private RadioButton radRecordAll;
        private CheckBox chkOnlyWriteToFile;
        private CheckBox chkShowAllAlienReaders;
        private CheckBox chkClearNonCommunicatingReaders;
        public TabPage tbpSaveToDb;
        private GroupBox groupBox12;
        private RadioButton radDbWritesDisabled;
        private RadioButton radDbWritesEnabled;
        private Button btnSaveDbSetup;
        private Label label125;
        private Button btnTestDbConnection;
        private TableLayoutPanel tableLayoutPanel1;
        private Label label124;
        private Label label123;
        private Label label122;
        private Label label121;
        private ComboBox cbxFieldTimestamp;
        private ComboBox cbxFieldReaderNumber;
        private ComboBox cbxFieldAntennaNumber;
        private ComboBox cbxFieldEPC;
        private Label label120;
        private ListBox lstTables;
        private TabControl tabDsnSelection;
        private TabPage tpgUserDSNs;
        private ListBox lstUserDataSources;
        private TabPage tpgSystemDSNs;
        private ListBox lstSystemDataSources;
        private Label label119;
        private TabPage tbpAbout;
        private Label label115;
        private RichTextBox rtbLicenseAgreementText;
        private Label lblVersion;
        public Label lblReadTagTemp;
        public Label lblTempProtect;
        public Label lblLblModuleTemp;
        public Label lblEnvRSSI;
        public Label lblModuleTemp;
        public NumericUpDown nudPostSelectInterval;
        public NumericUpDown nudPostSelectCycleCount;
        public NumericUpDown nudPostSelectsPerCycle;
        public RadioButton radStdMode;
        public RadioButton radReadB4Select;
        public RadioButton radSelectB4Read;
        public CheckBox chkAutoClearTagList;
        public Label lblMinQ;
        public Label lblMaxQ;
        public GroupBox gbx24VControl;
        public TabPage tpgFEC;
        public TabControl tabctlCommissioning;
        /// <summary>
        /// Numbered 0 to 3, one lower than the PSE controls that carry numbers 1 to 4.
        /// </summary>
        public Label lblPowerPort0;
        public Label lblPowerPort2;
        public Label lblPowerPort3;
        public Label lblPowerPort1;
        private Label label9;
        public TextBox txtFEC_01;
        public TextBox txtFEC_02;
        public TextBox txtFEC_03;
        public TextBox txtFEC_04;
        /// <summary>
        /// Within each row of FEC boxes the declaration order is 01 to 04, then 08, 05, 07, 06. The
        /// same holds for the 1x and 2x rows, so build any ordered list by name.
        /// </summary>
        public TextBox txtFEC_08;
        public TextBox txtFEC_05;
        public TextBox txtFEC_07;
        public TextBox txtFEC_06;
        private PictureBox pictureBox3;
        private Button btnEncodeEPC;
        private Label label10;
        public TextBox txtFEC_11;
        public TextBox txtFEC_12;
        public TextBox txtFEC_13;
        public TextBox txtFEC_14;
        public TextBox txtFEC_18;
        public TextBox txtFEC_15;
        public TextBox txtFEC_17;
        public TextBox txtFEC_16;
        private Label lblCorrectedEPC;
        public TextBox txtFEC_21;
        public TextBox txtFEC_22;
        public TextBox txtFEC_23;
        public TextBox txtFEC_24;
        public TextBox txtFEC_28;
        public TextBox txtFEC_25;
        public TextBox txtFEC_27;
        public TextBox txtFEC_26;
        private TextBox txtErrorsCorrected;
        private Label label176;
        private Label label29;
        private NumericUpDown nudSimulatedErrorCount;
        public CheckBox chkDetailedView;
        private CheckBox chkGPSData;
        private CheckBox chkRdrTime;
        private CheckBox chkGPSTime;
        private GroupBox gbData;
        private CheckBox chkHeading;
        private CheckBox chkSpeed;
        private CheckBox chkElevation;
        private CheckBox chkLocation;
        private Label label154;
        public Button btnSetGPSConfig;
        public CheckBox chkDispPC;
        private NumericUpDown nudGPSRefreshRate;
        public TabPage tpgGPS;
        private Label lblGPSElevation;
        private Label lblGPSlongitude;
        private Label lblGPSLatitude;
        private Label lblElevation;
        private Label lblLongitude;
        private Label lblLatitude;
        public Panel pnlOverviewGPSInfo;
        public PictureBox picSensArrayEnterprise;
        public PictureBox picSensArray;
        public Label lblModel;
        public PictureBox picSensArrayPlus;
        public PictureBox picSensX;
        private Label label178;
        public CheckBox chkUpdatePC;
        public TabPage tpgLockDataBanks;
        public TabPage tpgKillTag;
        private TabPage tpgWebTesting;
        private TextBox txtHttpRequest;
        private TextBox txtHttpResponse;
        private Button btnSendHttpMessage;
        private ColumnHeader BitErrors;
        public Label lblStatusAnt3Title;
        public Label lblStatusAnt2Title;
        public Label lblStatusAnt1Title;
        public Label lblStatusAnt0Title;
        private ToolTip toolTips;
        private GroupBox gbxMemoryProbe;
        private Button btnGetMemoryContents;
        private NumericUpDown nudMemoryByteCount;
        private Label label180;
        private Label label179;
        private TextBox txtStartAddress;
        private TextBox txtMemoryContents;
        private GroupBox groupBox36;
        private Label lblSJC_RegContents;
        private NumericUpDown nudMinorScanCount;
        private NumericUpDown nudSJC_CoarseScanSize;
        private NumericUpDown nudSJC_CoarseStepSize;
        private Label label159;
        private ComboBox cbxSJC_RSSI_Reporting;
        private Label label158;
        private Label label157;
        private Label label156;
        private Label label155;
        private ComboBox cbxSJC_Active;
        private Button btnSetSjcParameters;
        public Button btnProgramCustomRegion;
        private Button btnSetDateTime;
        private GroupBox groupBox20;
        private Label lblCurrentDateTime;
        public GroupBox gbxAutoResumeCtls;
        public GroupBox gbxGPSInfo;
        public TextBox txtHeading;
        private Label label166;
        public TextBox txtSpeed;
        private Label label34;
        private Button btnGetGPSInfo;
        public TextBox txtGPSTime;
        public TextBox txtAltitude;
        public TextBox txtLongitude;
        public TextBox txtLatitude;
        private Label label35;
        private Label label36;
        private Label label53;
        private Label label54;
        private GroupBox groupBox33;
        private ToolStripMenuItem mniAddReader;
        private ToolStripMenuItem mniEditReaderIPAddress;
        private ToolStripMenuItem mniRemoveReader;
        private ColumnHeader XPC1;
        public CheckBox chkDispXpc1;
        private ToolTip FirmwareToolTip;
        public TabPage tabUpdateApplication;
        private Button btnCustomerKey;
        private TextBox txtCustomerKey;
        private Label lblCustomerKeyLocation;
        /// <summary>
        /// Private, unlike objFileDialog above. Only code in this class can use it.
        /// </summary>
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private Button btnSetCustomerKey;
        public TabPage tpgEPIC;
        private GroupBox gbxEpicConfiguration;
        private TabPage tbMultiSelect;
        public TabControl tabctlEpicMultiSelect;
        public CheckBox chkDecodeOnConsole;
        public TabPage tbEPIC;
        private GroupBox gbEpicFormat;
        private RadioButton rbEPICFormat2;
        private RadioButton rbEPICFormat1;
        private RadioButton rbEPICFormat0;
        public TabPage tbpEPIC;
        private Button btnLoadConsoleCustomerKey;
        private TextBox txtConsoleCustomerKeyFile;
        private Button btnBrowseForConsoleCustomerKey;
        private TabPage tbDisplayOptions;
        private PictureBox pbxEpicLogo;
        private Button btnToggleEpicActiveState;
        private Label lblEpicActiveState;
        private Label lblCustomerKeyStatus;
        public GroupBox gbxAFECSettings;
        private ComboBox cbxAfecMode;
        private Button btnSetEpicMode;
        private Label label26;
        private Label lblLocalIpAddress;
        private Label label38;
        private GroupBox groupBox34;
        private Label lblConsoleCustKeyInfo;
        private GroupBox gbxReadDataStreamTest;
        private TextBox txtAccessDataStream;
        private Button btnReadAccessData;
        private Label label96;
        private TextBox txtDataLength;
        private Label label87;
        private TextBox txtAccessDataStart;
        private Label label15;
        private ComboBox cbxAccessDataBank;
        public ComboBox cbxCommissioningWritePowerLevel;
        private Label label6;
        private Label lblWritePowerLevel;
        private Button btnSetReaderType;
        private ComboBox cbxReaderType;
        private ContextMenuStrip mnuPasteEPC;
        private ToolStripMenuItem pasteToolStripMenuItem;
        private ContextMenuStrip mnuPasteUserData;
        private ToolStripMenuItem toolStripMenuItem1;
        private ToolStripMenuItem copyToolStripMenuItem1;
        private ToolStripMenuItem copyToolStripMenuItem;
        private Label label98;
        public TabPage tpgIMU;
        private TextBox txtUpdateAllProgress;
        public ProgressBar progbarFwAll;
        public Label lblUpdateAllStatus;
        public Button btnUpdateAll;
        private Button btnBrowseUpdateConfigFile;
        private Label lblTest;
        private TextBox txtUpdaterConfigFile;
        public TabPage tpgUpdatesNew;
        public GroupBox gbxImuInfo;
        public TextBox txtThermometer;
        public Label label139;
        public TextBox txtMagnetometerZ;
        public TextBox txtMagnetometerY;
        private Label label99;
        public TextBox txtMagnetometerX;
        private Label label103;
        public Label label106;
        public TextBox txtGyroscopeZ;
        public TextBox txtGyroscopeY;
        private Label label25;
        public TextBox txtGyroscopeX;
        private Label label28;
        public Label label31;
        public TextBox txtAccelerometerZ;
        public TextBox txtAccelerometerY;
        private Label label102;
        private Button btnGetIMUInfo;
        public TextBox txtAccelerometerX;
        private Label label100;
        public Label lblAccelerometer;
        public NumericUpDown nudImuRefreshRate;
        private Label lblRefreshInterval;
        public Button btnSetIMUConfig;
        public CheckBox chkImuDataStream;
        private GroupBox groupBox43;
        private CheckBox chkThermometer;
        private CheckBox chkIMUReaderTime;
        private CheckBox chkMagnetometer;
        private CheckBox chkGyroscope;
        private CheckBox chkAccelerometer;
        public GroupBox gbxImuConfig;
        private Label lblIMUFailure;
        private TabPage tbReadOptions;
        private CheckBox chkIncludeReaderTimestamp;
        private CheckBox chkFastTidActive;
        public GroupBox gbxSntpSetup;
        private CheckBox chkSntpEnabled;
        public TextBox txtSntpServer;
        private Label label107;
        public Button btnSetSntpInfo;
        public PictureBox picSensArrayOnePro;
        public Label lblKeepaliveInterval;
        public NumericUpDown nudKeepaliveInterval;
        private GroupBox groupBox39;
        private ComboBox cbxFreqHopTime;
        private Label label160;
        private Button btnSetHopTime;
        public CheckBox chkAutoSensStartupState;
        public Button btnSetAutoSensStartupState;
        public TextBox txtConnectionURL;
        public Button btnSetConnectionInfo;
        public TextBox txtAutoSensProgram;
        public Button btnSetAutoSensProgram;
        public Button btnStopAutomode;
        public Button btnStartAutoSens;
        public ComboBox cbxAutoSensPauseInterval;
        public Label lblAutoSensPause;
        public GroupBox gbxAutoSensStartupState;
        public GroupBox gbxAutoSensProgram;
        public GroupBox gbxAutoSensConnection;
        /// <summary>
        /// EPC boxes 9 to 16 are declared in the order 9, 10, 11, 12, 16, 13, 15, 14. Collect them
        /// by number when assembling EPC data.
        /// </summary>
        public TextBox txtEPC9;
        public TextBox txtEPC10;
        public TextBox txtEPC11;
        public TextBox txtEPC12;
        public TextBox txtEPC16;
        public TextBox txtEPC13;
        public TextBox txtEPC15;
        public TextBox txtEPC14;
        /// <summary>
        /// Both of these values are decimals, bounded by the control's Minimum and Maximum. Convert
        /// them before using them as a word count or offset.
        /// </summary>
        private NumericUpDown nudUserDataWordsToRead;
        private Label label117;
        private NumericUpDown nudUserDataOffset;
        public CheckBox chkKeepIPV4Setup;
    }
}

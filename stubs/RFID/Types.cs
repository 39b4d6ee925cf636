// Stands in for the reader vendor's SDK: the RFID.Reader enums, data classes and delegates the callers use.
using System;

namespace RFID.Reader
{
	public enum RFIDStatus : int
	{
		OK = 0, SUCCESS = 0, Success = 0, OPERATION_SUCCESS = 0, OPERATION_SUCCESSFUL = 0,
		NO_TAG_FOUND = 1, TIMED_OUT, COMMUNICATION_ERROR, FAILED_MAC_ERROR, ReadIsCanceled, TagReadNone, TagReadTimeout,
		NOT_SUPPORTED, ACCESS_ERROR, INVALID_PARAMETER
	}

	[Flags]
	public enum RFIDLockState { RFID_LOCK_NONE = 0, ACCESSIBILITY_LOCK = 1, ACCESSIBILITY_UNLOCK = 2 }

	public enum MODULE_TYPE
	{
		MODULE_UHF, MODULE_ENGINEERING, MODULE_ENGINEERING_NO_REGION, MODULE_ASTRA, MODULE_MAGNUSS_S3, MODULE_M300, MODULE_M302,
		MERCURY6, MTYPE_AEON, MTYPE_M5e_M6E, MTYPE_M7E, FSG1, XSG1, XPORT,
		Type_SensArraySeB31Seq, Type_SensArraySeB61Mux, Type_SensArraySeN65StateC
	}

	public enum SEARCH_MODE { FAST, SENSITIVE, EXPRESSO = 4 }   // the console takes mode 4 as Expresso

	public enum RFIDMemoryBank { RESERVED, EPC, TIDTDS, USER, RSSI, SENSOR, SENSOR_CODE }

	public enum RFMicronSensorReadIDFFormat { SENSOR_TAGS_READ_TEMPERATURE_SENSOR_AS_IDF }

	public enum RFIDWriteMethod { }

	public class RFIDException : Exception
	{
		public RFIDStatus Status;
		public RFIDException(RFIDStatus status, string message) : base(message) { Status = status; }
	}

	public class SensorInfo
	{
		public RFIDStatus status;
		public object Tag;
		public int antennaNumber;
		public DateTime timeStamp;
		public byte sensorStatus;
	}

	public class TagReadInfo : SensorInfo
	{
		public ushort PC;
		public string EPC = "";
		public double RSSI;
		public ushort XPC1;
		public string[] EPIC;
	}

	public class GPSInfo : SensorInfo
	{
		public string unparsedGpsData;
		public double latitude, longitude, elevation;
	}

	public class IMUInfo : SensorInfo
	{
		public string unparsedIMUData;
		public decimal? accelerometerX, accelerometerY, accelerometerZ, gyroscopeX, gyroscopeY, gyroscopeZ;
		public decimal? magnetometerX, magnetometerY, magnetometerZ, thermometer;
	}

	public class ErrorInfo : SensorInfo
	{
		public string errorText;
	}

	public class TagFilter
	{
		public byte memoryBankId;
		public ushort lengthOfFilterInBits;
		public ushort offsetFromStartOfMemoryBankInBits;
		public byte[] dataBits = new byte[16];
	}

	public class AccessInfo
	{
		public RFIDStatus Status;
		public string EPC;
		public string TagField;
		public ushort EPCLength;
		public ushort ErrorCode;
	}

	public class SJC_Parameters
	{
		public bool SJC_Enabled;
		public int CoarseScanStep;
		public int CoarseScanSize;
		public int FineScanCount;
		public bool RSSI_ReportingEnabled;

		public override string ToString()
		{
			return String.Format("SJC enabled: {0}, coarse scan step: {1}, coarse scan size: {2}, fine scan count: {3}, RSSI reporting: {4}",
				SJC_Enabled, CoarseScanStep, CoarseScanSize, FineScanCount, RSSI_ReportingEnabled);
		}
	}

	public class ReaderConfig
	{
		public byte numberOfAntennas, numberOfEthernetPorts, numberOfGPIs, numberOfGPOs;
		public bool hasDCInput;
	}

	public class ExpressoModeParameters
	{
		public double phase1Time;
	}

	public class GPSData
	{
		public double latitude, longitude, altitude, speed, heading;
		public DateTime gpsTime;
	}

	public class GPSConfig
	{
		public bool location_enabled, elevation_enabled, heading_enabled, speed_enabled, gps_time_enabled, reader_time_enabled;
		public ushort refresh_rate;
		public bool include_in_data_stream;
	}

	public class IMUData
	{
		public bool readFailure;
		public decimal? accelerometerX, accelerometerY, accelerometerZ, gyroscopeX, gyroscopeY, gyroscopeZ;
		public decimal? magnetometerX, magnetometerY, magnetometerZ, temperature;
	}

	public class IMUConfig
	{
		public bool accelerometerEnabled, gyroscopeEnabled, magnetometerEnabled, thermometerEnabled, reader_time_enabled;
		public ushort refreshRate;
		public bool includeInDataStream;
	}

	public delegate void AccessDataStreamHandler(AccessInfo accessInfo, RFIDReader reader, object obj);
	public delegate void SensorDataReadHandler(SensorInfo sensorInfo, RFIDReader reader, object obj);
	public delegate void TagReadKeepaliveHandler(RFIDStatus status, RFIDReader reader);
	public delegate void TagReadTimeoutHandler(RFIDStatus status, RFIDReader reader);
}

/*
 * Runs every reader command off the caller's thread. Each public method builds a closure and
 * passes it to Enqueue, and a single background worker, started on the first accepted job, runs
 * the closures one at a time in queue order. A job reaches the reader either through a string key
 * with Get and Set, converting values with the shared serializer, or through Execute with a
 * command named after the method. It then reports through the matching event or callback, with the
 * method's name as caller. Failures become a status plus a fallback value, or an exception event,
 * so no exception leaves the worker. The pending counter backs IsBusy, and Shutdown stops further
 * jobs from being accepted.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RFID.Reader;

namespace AsyncRFIDReader
{
	/// <summary>
	/// One reader of the console. Every command method queues its job and returns at once; one
	/// worker thread runs the jobs in order and raises each reply, with the method's name as caller,
	/// through the event the console subscribes for it. A get or set takes its reply event's
	/// handlers when it is queued (the console swaps a handler around a single call).
	/// </summary>
	public class AsyncReader
	{
		/// <summary>
		/// Every data reply carries the command's status, the value (the fetched one, or a fallback
		/// when status is not OK) and the name of the public method that queued it, so one handler
		/// can serve several commands.
		/// </summary>
		public delegate void DeliverDataCallback<T>(RFIDStatus status, T data, string caller);

		/// <summary>
		/// Queued jobs use this one connection on the worker thread; SetIPv4CommLink, Close,
		/// Shutdown and the Tag property call it straight from the caller's thread, outside the
		/// queue.
		/// </summary>
		public RFIDReader reader = new RFIDReader();
		/// <summary>
		/// Within this class, MACAddress names the worker thread (read once, when the first job is
		/// queued), ipAddress is set by SetIPv4CommLink and ipv6Address by SetIPv6Address.
		/// </summary>
		public string MACAddress = "", ipAddress = "", readerType = "", buildNumber = "", TLSHostName = "", ipv6Address = "";
		public MODULE_TYPE modType;
		public ushort ReaderNumber;
		/// <summary>
		/// Starts at -100.0, the same value GetModuleTemperature reports when its read fails.
		/// </summary>
		public double CurrentTemperature = -100.0;
		public int LastReceivedSequenceNumber = -1;
		public bool oldFirmware;
		public uint killPassword;
		/// <summary>
		/// Passes straight through to the underlying reader's Tag, so this is the value carried by
		/// the error record StartContinuousRead builds when starting fails.
		/// </summary>
		public object Tag { get { return reader.Tag; } set { reader.Tag = value; } }

		/// <summary>
		/// Most commands read their reply event when they are called, not when their job runs,
		/// because the event's current delegate is passed by value into Get, Read or Run; a handler
		/// added after a call is queued does not see that call's reply.
		/// </summary>
		public event DeliverDataCallback<bool> ConnectivityCheckReply, GetAutoSensStartupStateReply, GetDrmStateReply, GetLocatorSignalStateReply;
		public event DeliverDataCallback<bool[]> Get24VStatusReply, GetConnectedAntennasReply;
		public event DeliverDataCallback<byte> Get5980RegisterValueReply, GetAfecModeReply, GetBaudRateReply, GetEthernetRegisterValueReply,
			GetGPIOsReply, GetRegionSettingReply, GetRfModeReply, GetSearchModeReply, KillTagReply;
		public event DeliverDataCallback<ushort> GetExtendedErrorCodeReply;
		public event DeliverDataCallback<uint> GetActiveAntennaReply, GetFreqHopTimeReply, GetProfileTimeReply;
		public event DeliverDataCallback<double> GetPortReturnLossReply, GetTemperatureReply;
		public event DeliverDataCallback<byte[]> GetAntennaReadSequenceReply, GetFirmwareStateInfoReply, GetGen2ParamsReply, GetMemoryContentsReply,
			GetMtiRegisterContentsReply, GetNcSwitchStatusReply, GetNoSwitchStatusReply, GetPoECountsReply, GetPseSwitchStatusReply,
			GetSelectParametersReply, M200RegisterPokeReply;
		public event DeliverDataCallback<ushort[]> GetReadGapTimesReply;
		public event DeliverDataCallback<uint[]> GetPseIvReadingsReply;
		public event DeliverDataCallback<string> GetAutoSensProgramReply, GetBuildVersionReply, GetConnectionInfoReply, GetReaderDateAndTimeReply,
			GetReaderNameReply, GetReaderTypeReply, GetRegionSettingStringReply, HandleHttpResponse, ResetReaderSettingsReply, SetReaderSettingsReply;
		public event DeliverDataCallback<string[]> GetModuleIdsReply, GetReaderIdsReply;
		public event DeliverDataCallback<RFIDStatus> GetClearBufferReply, SetFreqHopTimeReply;
		public event DeliverDataCallback<BootloaderInfo> GetBootloaderInfoReply;
		public event DeliverDataCallback<EpicInfo> GetEpicStatusReply;
		public event DeliverDataCallback<ErrorList> GetErrorListReply;
		public event DeliverDataCallback<ExpressoModeParameters> GetExpressoModeParametersReply;
		public event DeliverDataCallback<GPSConfig> GetGPSConfigReply;
		public event DeliverDataCallback<GPSData> GetGPSDataReply;
		public event DeliverDataCallback<HeartbeatSettings> GetHeartbeatSettingsReply;
		public event DeliverDataCallback<HoppingTable> GetHoppingTableReply;
		public event DeliverDataCallback<IMUConfig> GetIMUConfigReply;
		public event DeliverDataCallback<IMUData> GetIMUDataReply;
		public event DeliverDataCallback<TagFilter> GetInventoryFilterReply;
		public event DeliverDataCallback<IPv4Settings> GetIPv4SettingsReply;
		public event DeliverDataCallback<PowerSettings> GetPowerSettingsReply;
		public event DeliverDataCallback<ReaderConfig> GetReaderConfigurationReply;
		public event DeliverDataCallback<CommissioningReaderSettings> GetReaderSettingsReply;
		public event DeliverDataCallback<SJC_Parameters> GetSjcSetupReply;
		public event DeliverDataCallback<SntpSettings> GetSntpSettingsReply;
		public event DeliverDataCallback<TemperatureNotificationSettings> GetTempNotificationSettingsReply;
		public event DeliverDataCallback<TagLocks> LockTagDataReply;
		public event DeliverDataCallback<TagData> ReadTagDataReply, WriteTagDataReply;
		/// <summary>
		/// A set command raises one of these with its status, or the matching exception event
		/// below; one job never raises both.
		/// </summary>
		public event SetValueReplyHandler SetUserValueReply, SetEngineeringValueReply, SetTagAccessReply;
		/// <summary>
		/// Each receives the exception and the caller's method name; a command that reports here
		/// gives no status reply for that job.
		/// </summary>
		public event SetValueExceptionHandler UserValueReplyException, EngineeringValueReplyException, TagAccessException,
			ConnCheckException, BootloaderActionException;
		/// <summary>
		/// Read when UpdateFirmware's job runs, and raised only when the updater's state changes or
		/// a step fails.
		/// </summary>
		public event Action<CodeUpdater> FirmwareUpdateProgressReporter;
		public event Action<string> FirmwareUpdaterErrorReporter;

		/// <summary>
		/// Replaced by ChangeSensorReadCallback; StartContinuousRead takes the value current when
		/// it is called, so changing it later does not redirect a read already queued.
		/// </summary>
		SensorDataReadHandler sensorCallback;
		AccessDataStreamHandler accessCallback;
		/// <summary>
		/// Unlike the sensor callback, these two are read each time a keepalive or timeout arrives,
		/// so changing them affects a read already running.
		/// </summary>
		TagReadKeepaliveHandler keepaliveCallback;
		TagReadTimeoutHandler timeoutCallback;
		/// <summary>
		/// Unbounded queue of closures. Adding, worker creation and CompleteAdding all lock on it,
		/// so only one worker is ever started and no Add can race Shutdown.
		/// </summary>
		readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
		Thread worker;
		/// <summary>
		/// Counts jobs added and not yet finished. It is raised under the lock before Add and
		/// lowered by the worker after each job, so IsBusy is true from the moment a command is
		/// queued until its job returns.
		/// </summary>
		int pending;
		/// <summary>
		/// One serializer for every conversion in both directions; its converters keep IP addresses
		/// as text and byte arrays as arrays of numbers.
		/// </summary>
		static readonly JsonSerializer json = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new IPAddressText(), new BytesAsNumbers() } });

		/// <summary>
		/// Only stores the two callbacks; no thread starts and nothing is sent until the first
		/// command is queued.
		/// </summary>
		public AsyncReader(SensorDataReadHandler sensorDataCallback, AccessDataStreamHandler accessDataCallback)
		{
			sensorCallback = sensorDataCallback;
			accessCallback = accessDataCallback;
		}

		#region queue and reply helpers
		/// <summary>
		/// After Shutdown a job is dropped without a word, so its reply never fires. The worker is
		/// a background thread, so it does not keep the process alive.
		/// </summary>
		void Enqueue(Action job)
		{
			lock (jobs)
			{
				// Checked under the same lock Shutdown takes: adding to a completed
				// BlockingCollection throws InvalidOperationException, and this check keeps that
				// from reaching the caller.
				if (jobs.IsAddingCompleted)
					return;
				if (worker == null)
					(worker = new Thread(Work) { IsBackground = true, Name = "AsyncReader " + MACAddress }).Start();
				// Incremented before Add, so the worker can never decrement a job that has not
				// been counted yet.
				Interlocked.Increment(ref pending);
				jobs.Add(job);
			}
		}

		void Work()
		{
			// GetConsumingEnumerable blocks while the queue is empty and ends once adding is
			// completed and the queue is drained, so jobs queued before Shutdown still run before
			// the thread exits.
			foreach (Action job in jobs.GetConsumingEnumerable())
			{
				// A job that throws past its own catch is logged by Raise and the loop goes on, so
				// the decrement always follows.
				Raise(job);
				Interlocked.Decrement(ref pending);
			}
		}

		/// <summary>
		/// A handler's exception must not end the worker.
		/// </summary>
		static void Raise(Action raise)
		{
			// The exception is only written to the console; the caller of the command is not told.
			try { raise(); }
			catch (Exception ex) { Console.WriteLine("AsyncReader handler: " + ex.Message); }
		}

		/// <summary>
		/// Keeps the status an RFIDException carries; any other exception type is reported as
		/// COMMUNICATION_ERROR.
		/// </summary>
		static RFIDStatus StatusOf(Exception ex) => (ex as RFIDException)?.Status ?? RFIDStatus.COMMUNICATION_ERROR;

		/// <summary>
		/// Null becomes an explicit JSON null instead of failing in FromObject, so
		/// ClearInventoryFilter can send a null filter.
		/// </summary>
		static JToken ToJson(object value) => value == null ? JValue.CreateNull() : JToken.FromObject(value, json);

		/// <summary>
		/// A missing token or a JSON null gives the fallback without any conversion. Any other
		/// token is converted with the shared serializer, and a type mismatch throws, which Get
		/// turns into a failure status.
		/// </summary>
		static T Value<T>(JToken token, T fallback) => token == null || token.Type == JTokenType.Null ? fallback : token.ToObject<T>(json);

		/// <summary>
		/// Queues fetch; reply gets its value, or on failure the failure's status and the fallback,
		/// which handlers may dereference.
		/// </summary>
		void Get<T>(DeliverDataCallback<T> reply, Func<T> fetch, Func<T> fallback, [CallerMemberName] string caller = null) => Enqueue(() =>
		{
			// Starts as OK and changes only when fetch throws, so a fetch that returns normally
			// always reports OK.
			RFIDStatus status = RFIDStatus.OK;
			T value;
			// The fallback is produced only on failure, on the worker, after fetch has thrown. A
			// fallback lambda can therefore read state that fetch filled in before throwing, as
			// ApplySettings and KillTag do.
			try { value = fetch(); }
			catch (Exception ex) { status = StatusOf(ex); value = fallback(); }
			// The handler runs inside its own Raise, so a throwing handler is logged and cannot
			// make this job report a second time.
			Raise(() => reply?.Invoke(status, value, caller));
		});

		/// <summary>
		/// Wraps a constant fallback in a lambda; every failure of this call reports that same
		/// instance.
		/// </summary>
		void Get<T>(DeliverDataCallback<T> reply, Func<T> fetch, T fallback, [CallerMemberName] string caller = null)
			=> Get(reply, fetch, () => fallback, caller);

		/// <summary>
		/// Gets a plain value that the reader keeps under key.
		/// </summary>
		void Read<T>(DeliverDataCallback<T> reply, string key, T fallback, [CallerMemberName] string caller = null)
			=> Get(reply, () => Value(reader.Get(key), fallback), fallback, caller);

		/// <summary>
		/// The value is converted with ToJson so the converters apply. Any exception propagates to
		/// the User, Eng or Access wrapper, which raises the matching exception event.
		/// </summary>
		void Put(string key, object value) => reader.Set(key, ToJson(value));

		/// <summary>
		/// Exactly one of reply or fail is raised per job. If act throws, only fail receives the
		/// exception; otherwise reply gets the status act returned.
		/// </summary>
		void Run(Func<RFIDStatus> act, SetValueReplyHandler reply, SetValueExceptionHandler fail, string caller)
			=> Enqueue(() =>
			{
				RFIDStatus status;
				try { status = act(); }
				catch (Exception ex) { Raise(() => fail?.Invoke(ex, caller)); return; }
				Raise(() => reply?.Invoke(status, caller));
			});

		/// <summary>
		/// Adapts a void action for Run: finishing without an exception counts as OK.
		/// </summary>
		static Func<RFIDStatus> Ok(Action act) => () => { act(); return RFIDStatus.OK; };

		/// <summary>
		/// User, Eng and Access differ only in which pair of reply and exception events they pass
		/// to Run.
		/// </summary>
		void User(Action act, [CallerMemberName] string caller = null) => Run(Ok(act), SetUserValueReply, UserValueReplyException, caller);

		void Eng(Action act, [CallerMemberName] string caller = null) => Run(Ok(act), SetEngineeringValueReply, EngineeringValueReplyException, caller);

		void Access(Action act, [CallerMemberName] string caller = null) => Run(Ok(act), SetTagAccessReply, TagAccessException, caller);

		/// <summary>
		/// For the replies whose payload is the command's status.
		/// </summary>
		void Report(DeliverDataCallback<RFIDStatus> reply, Action act, [CallerMemberName] string caller = null) => Enqueue(() =>
		{
			// Unlike Run, a failure raises no exception event: the command's status is the only
			// outcome.
			RFIDStatus status = RFIDStatus.OK;
			try { act(); }
			catch (Exception ex) { status = StatusOf(ex); }
			// The status goes in both the status and data arguments, so a failed call delivers,
			// for example, COMMUNICATION_ERROR twice.
			Raise(() => reply?.Invoke(status, status, caller));
		});

		/// <summary>
		/// A tag command answers {status, accessError, data}; a status other than OK fails the
		/// reply, with the Gen2 error code left in accessError.
		/// </summary>
		static ushort[] TagResult(JToken result, out byte accessError)
		{
			// Set before the status check, so a caller whose out target outlives the throw (a
			// field of the reply object, or a captured local) keeps the Gen2 error code for the
			// failure reply. A missing field makes the cast throw instead.
			accessError = (byte)result["accessError"];
			RFIDStatus status = result["status"].ToObject<RFIDStatus>();
			if (status != RFIDStatus.OK)
				throw new RFIDException(status, "Tag access error " + accessError);
			// Data is read only when the status is OK; a missing or non-array field throws and is
			// reported as a failure.
			return result["data"].ToObject<ushort[]>();
		}
		#endregion

		#region connection and queue
		/// <summary>
		/// Volatile.Read makes the worker's latest decrement visible to the calling thread.
		/// </summary>
		public bool IsBusy() => Volatile.Read(ref pending) > 0;

		/// <summary>
		/// Only records the target: it is called on every heartbeat.
		/// </summary>
		public void SetIPv4CommLink(string ipaddress, ushort commandPort)
		{
			// Stores the address and calls Connect directly on the caller's thread, ahead of any
			// jobs still waiting in the queue.
			ipAddress = ipaddress;
			reader.Connect(ipaddress, commandPort);
		}

		public void SetIPv6Address(string ipv6Address) => this.ipv6Address = ipv6Address;

		/// <summary>
		/// Unlike Shutdown, it leaves the queue open, so commands queued afterwards still run
		/// against the same reader object.
		/// </summary>
		public void Close() => reader.Disconnect();

		public void Shutdown()
		{
			// Completing under the lock means any Enqueue after this sees IsAddingCompleted and
			// drops its job. Jobs already queued are still run by the worker.
			lock (jobs)
				jobs.CompleteAdding();
			reader.Disconnect();
		}

		/// <summary>
		/// Queues a pause that delays every later command by that many milliseconds, then reports
		/// OK through SetUserValueReply.
		/// </summary>
		public void Sleep(int milliseconds) => User(() => Thread.Sleep(milliseconds));

		public void CheckSensorConnection() => Enqueue(() =>
		{
			bool connected;
			// Unlike most commands, this one reads its events when the job runs, not when it is
			// queued.
			DeliverDataCallback<bool> reply = ConnectivityCheckReply;
			SetValueExceptionHandler fail = ConnCheckException;
			// The bool cast throws on a non-boolean reply; that, like any failure here, goes to
			// ConnCheckException instead of a status reply.
			try { connected = (bool)reader.Execute(nameof(CheckSensorConnection)); }
			catch (Exception ex) { Raise(() => fail?.Invoke(ex, nameof(CheckSensorConnection))); return; }
			Raise(() => reply?.Invoke(RFIDStatus.OK, connected, nameof(CheckSensorConnection)));
		});

		/// <summary>
		/// The reply's data is the command's status, through Report.
		/// </summary>
		public void ClearInputBuffer() => Report(GetClearBufferReply, () => reader.Execute(nameof(ClearInputBuffer)));
		#endregion

		#region identity, network and reader settings (user tabs)
		/// <summary>
		/// The fallback holds three empty strings, so a handler may index entries 0 to 2 even after
		/// a failure.
		/// </summary>
		public void GetReaderIds() => Get(GetReaderIdsReply, () => reader.Execute(nameof(GetReaderIds)).ToObject<string[]>(), new[] { "", "", "" });
		public void GetModuleIds() => Get(GetModuleIdsReply, () => reader.Execute(nameof(GetModuleIds)).ToObject<string[]>(), new[] { "", "", "" });
		public void GetBuildVersion() => Read(GetBuildVersionReply, "ReaderVersion", "");
		public void GetReaderName() => Read(GetReaderNameReply, "ReaderName", "");
		public void SetReaderName(string readerName) => User(() => Put("ReaderName", readerName));
		public void GetReaderType() => Get(GetReaderTypeReply, () => (string)reader.Execute(nameof(GetReaderType)), "");
		public void SetReaderType(string readerType) => User(() => Put("ReaderType", readerType));
		/// <summary>
		/// Every address in the fallback is IPAddress.Any rather than null, so a handler can format
		/// a failed read without null checks.
		/// </summary>
		public void GetIPv4Settings() => Read(GetIPv4SettingsReply, "IPv4Settings",
			new IPv4Settings { IPv4Address = IPAddress.Any, ipv4Netmask = IPAddress.Any, ipv4Gateway = IPAddress.Any, ipv4DnsServer = IPAddress.Any });
		public void SetIPv4Settings(IPv4Settings ipv4Info) => User(() => Put("IPv4Settings", ipv4Info));
		public void GetHeartbeatSettings() => Read(GetHeartbeatSettingsReply, "HeartbeatSettings", new HeartbeatSettings { ipAddress = IPAddress.Any });
		public void SetHeartbeatSettings(HeartbeatSettings hbInfo) => User(() => Put("HeartbeatSettings", hbInfo));
		public void GetSntpSettings() => Read(GetSntpSettingsReply, "SntpSettings", new SntpSettings());
		public void SetSntpSettings(SntpSettings sntpInfo) => User(() => Put("SntpSettings", sntpInfo));
		public void GetLocatorSignalState() => Read(GetLocatorSignalStateReply, "LocatorSignalState", false);
		public void SetLocatorSignalState(bool locatorState) => User(() => Put("LocatorSignalState", locatorState));
		/// <summary>
		/// The status the command returns reaches SetUserValueReply unchanged, so a non-OK status
		/// arrives as a normal reply; only an exception goes to UserValueReplyException.
		/// </summary>
		public void SetWiFiConfiguration(InterfaceSettings wifi)
			=> Run(() => reader.Execute(nameof(SetWiFiConfiguration), wifi.name, wifi.password).ToObject<RFIDStatus>(), SetUserValueReply, UserValueReplyException, nameof(SetWiFiConfiguration));
		public void GetBootloaderPortNumber() => Get(GetBootloaderInfoReply, () =>
		{
			JToken info = reader.Execute(nameof(GetBootloaderPortNumber));
			// A missing field makes its cast throw, and the reply then carries the fixed fallback
			// below with version 0.0.
			return new BootloaderInfo((ushort)info["portNumber"], (int)info["major"], (int)info["minor"]);
		}, new BootloaderInfo(3986, 0, 0));
		public void SetBootloaderPortNumber(ushort portNumber) => User(() => Put("BootloaderPortNumber", portNumber));
		public void GetErrorList() => Get(GetErrorListReply, () =>
		{
			// The cast throws if the reply is not an array, which gives the empty list below.
			JArray entries = (JArray)reader.Execute(nameof(GetErrorList));
			// Each entry object is split into four parallel arrays in the same order. For example,
			// two entries give a count of 2 and two values each of when, code, data1 and data2.
			return new ErrorList((uint)entries.Count, entries.Select(x => (uint)x["when"]).ToArray(), entries.Select(x => (ushort)x["code"]).ToArray(),
				entries.Select(x => (short)x["data1"]).ToArray(), entries.Select(x => (short)x["data2"]).ToArray());
		}, new ErrorList(0, new uint[0], new ushort[0], new short[0], new short[0]));
		public void ClearErrorList() => User(() => reader.Execute(nameof(ClearErrorList)));
		public void GetPowerSettings() => Read(GetPowerSettingsReply, "PowerSettings", new PowerSettings());
		/// <summary>
		/// Written with a command rather than Put, while GetPowerSettings reads the PowerSettings
		/// key.
		/// </summary>
		public void SetAntennaPowerSettings(PowerSettings theWritePowerSettings) => User(() => reader.Execute(nameof(SetAntennaPowerSettings), ToJson(theWritePowerSettings)));
		/// <summary>
		/// Four false entries on failure, one per antenna.
		/// </summary>
		public void GetAntennaConnections() => Get(GetConnectedAntennasReply, () => reader.Execute(nameof(GetAntennaConnections)).ToObject<bool[]>(), new bool[4]);
		public void GetModuleTemperature() => Get(GetTemperatureReply, () => (double)reader.Execute(nameof(GetModuleTemperature)), -100.0);
		public void GetReadGapTimes() => Read(GetReadGapTimesReply, "ReadGapTimes", new ushort[2]);
		/// <summary>
		/// Stored as the pair [readTime, readGap]; GetReaderSettings reads it back as times[0] and
		/// times[1].
		/// </summary>
		public void SetReadGapTimes(ushort readTime, ushort readGap) => User(() => Put("ReadGapTimes", new[] { readTime, readGap }));
		public void GetAntennaReadSequence() => Read(GetAntennaReadSequenceReply, "AntennaReadSequence", new byte[0]);
		public void SetAntennaReadSequence(byte[] antennaSequence) => User(() => Put("AntennaReadSequence", antennaSequence));
		public void GetTemperatureNotificationSettings() => Read(GetTempNotificationSettingsReply, "TemperatureNotificationSettings", new TemperatureNotificationSettings());
		public void SetTemperatureNotificationSettings(TemperatureNotificationSettings tns) => User(() => Put("TemperatureNotificationSettings", tns));
		public void GetGen2Parameters() => Read(GetGen2ParamsReply, "Gen2Parameters", new byte[8]);
		public void SetGen2Parameters(byte[] gen2_setting) => User(() => Put("Gen2Parameters", gen2_setting));
		public void GetRFMode() => Read(GetRfModeReply, "RFMode", (byte)0);
		public void SetRfMode(byte mode) => User(() => Put("RFMode", mode));
		public void GetSearchMode() => Read(GetSearchModeReply, "SearchMode", (byte)0);
		public void SetSearchMode(byte searchMode) => User(() => Put("SearchMode", searchMode));
		public void GetExpressoModeParameters() => Read(GetExpressoModeParametersReply, "ExpressoModeParameters", new ExpressoModeParameters());
		/// <summary>
		/// Both overloads send phase1Time as a double. This one converts phase1Reads, so 50 goes as
		/// 50.0.
		/// </summary>
		public void SetExpressoModeParameters(ushort phase1Reads, byte phase2Qvalue)
			=> User(() => Put("ExpressoModeParameters", new { phase1Time = (double)phase1Reads, phase2Qvalue }));
		/// <summary>
		/// Sends tagPopulation as phase1Time, plus the other values under their parameter names,
		/// since anonymous-type members take the variable names.
		/// </summary>
		public void SetExpressoModeParameters(int tagPopulation, double antennaDwellTime, int ant, int aop, int seq, double pwr)
			=> User(() => Put("ExpressoModeParameters", new { phase1Time = (double)tagPopulation, antennaDwellTime, ant, aop, seq, pwr }));
		public void GetEpicStatus() => Read(GetEpicStatusReply, "EpicInfo", new EpicInfo());
		/// <summary>
		/// Sends the mode and enabled flag as two separate arguments, while GetEpicStatus reads the
		/// whole EpicInfo key.
		/// </summary>
		public void SetEpicMode(EpicInfo epicInfo) => User(() => reader.Execute(nameof(SetEpicMode), epicInfo.epicMode, epicInfo.epicEnabled));
		public void SetCustomerKey(string customerKeyData) => User(() => reader.Execute(nameof(SetCustomerKey), customerKeyData));
		/// <summary>
		/// The fallback is null, so a handler must check for it after a failure or when the key
		/// holds JSON null, as ClearInventoryFilter leaves it.
		/// </summary>
		public void GetInventoryFilter() => Read(GetInventoryFilterReply, "InventoryFilter", (TagFilter)null);
		public void GetGPSInfo() => Read(GetGPSDataReply, "GPSData", new GPSData());
		public void GetGPSConfiguration() => Read(GetGPSConfigReply, "GPSConfig", new GPSConfig());
		public void SetGPSConfiguration(GPSConfig gpsConfig) => User(() => Put("GPSConfig", gpsConfig));
		public void GetIMUInfo() => Read(GetIMUDataReply, "IMUData", new IMUData());
		public void GetIMUConfiguration() => Read(GetIMUConfigReply, "IMUConfig", new IMUConfig());
		public void SetIMUConfiguration(IMUConfig imuConfig) => User(() => Put("IMUConfig", imuConfig));
		public void GetGPIOSetup() => Read(GetGPIOsReply, "GPIOs", (byte)0);
		public void SetGPOState(byte newGpoState) => User(() => reader.Execute(nameof(SetGPOState), newGpoState));
		public void Get24VStatus() => Read(Get24VStatusReply, "24VStatus", new bool[2]);
		public void Set24VConfiguration(bool[] statuses) => User(() => Put("24VStatus", statuses));
		/// <summary>
		/// Queues four separate jobs, so the console gets four replies in this order, each with
		/// caller GetPOESetup, and one failing read does not stop the others.
		/// </summary>
		public void GetPOESetup()
		{
			Read(GetNcSwitchStatusReply, "NcSwitches", new byte[4]);
			Read(GetNoSwitchStatusReply, "NoSwitches", new byte[4]);
			Read(GetPseSwitchStatusReply, "PseSwitches", new byte[4]);
			// Sent by command name, not by a key; eight zeros on failure.
			Get(GetPseIvReadingsReply, () => reader.Execute("GetPseIvReadings").ToObject<uint[]>(), new uint[8]);
		}
		public void SetNcSwitches(byte[] newNCStates) => User(() => Put("NcSwitches", newNCStates));
		public void SetNoSwitches(byte[] newNOStates) => User(() => Put("NoSwitches", newNOStates));
		public void SetPseSwitches(byte[] newPSEStates) => User(() => Put("PseSwitches", newPSEStates));
		public void GetReaderConfiguration() => Read(GetReaderConfigurationReply, "ReaderConfig", new ReaderConfig());
		public void GetPortReturnLoss(uint selectedAntenna) => Get(GetPortReturnLossReply, () => (double)reader.Execute(nameof(GetPortReturnLoss), selectedAntenna), 0.0);
		public void GetProfileTime() => Read(GetProfileTimeReply, "ProfileTime", 0u);
		public void SaveCurrentConfiguration() => User(() => reader.Execute(nameof(SaveCurrentConfiguration)));
		public void RestoreSavedConfiguration() => User(() => reader.Execute(nameof(RestoreSavedConfiguration)));
		/// <summary>
		/// The flag goes to the reader as an int, exactly as the console passes it.
		/// </summary>
		public void ResetToDefaultConfiguration(int keepIPV4Setup) => User(() => reader.Execute(nameof(ResetToDefaultConfiguration), keepIPV4Setup));
		/// <summary>
		/// Goes through the reader's own Reboot call but reports like any user setting.
		/// </summary>
		public void Reboot() => User(() => reader.Reboot());
		#endregion

		#region commissioning settings
		public void GetReaderSettings()
		{
			// One object serves as both result and fallback, so on failure the reply carries
			// whatever was copied before the throw, plus problemReport.
			CommissioningReaderSettings settings = new CommissioningReaderSettings();
			Get(GetReaderSettingsReply, () =>
			{
				try
				{
					// Three separate key reads in one job; any that fails ends the whole read.
					PowerSettings power = Value(reader.Get("PowerSettings"), new PowerSettings());
					ushort[] times = Value(reader.Get("ReadGapTimes"), new ushort[2]);
					byte[] sequence = Value(reader.Get("AntennaReadSequence"), new byte[0]);
					// Copies exactly four entries, so readPower and writePower each need at least
					// four elements or Array.Copy throws, which lands in the catch.
					Array.Copy(power.readPower, settings.readPowers, 4);
					Array.Copy(power.writePower, settings.writePowers, 4);
					// The gap-time reply must hold two entries; a shorter array throws here.
					settings.readTime = times[0];
					settings.gapTime = times[1];
					// The count passed is the array's length, so an empty sequence gives a count
					// of 0.
					settings.SetAntennaSequence((byte)sequence.Length, sequence);
				}
				catch (Exception ex)
				{
					settings.problemReport = "Get Reader Settings failed: " + ex.Message;
					// Rethrown after the report is set, so Get still marks the status as failed
					// and delivers the partly filled settings.
					throw;
				}
				return settings;
			}, settings);
		}

		/// <summary>
		/// Through CallerMemberName in ApplySettings, the caller becomes SetReaderSettings or
		/// ResetReaderSettings; it both tags the reply and prefixes the problem text.
		/// </summary>
		public void SetReaderSettings(CommissioningReaderSettings newSettings) => ApplySettings(SetReaderSettingsReply, newSettings);

		public void ResetReaderSettings(CommissioningReaderSettings oldSettings) => ApplySettings(ResetReaderSettingsReply, oldSettings);

		void ApplySettings(DeliverDataCallback<string> reply, CommissioningReaderSettings s, [CallerMemberName] string caller = null)
		{
			// Success reports an empty string. On failure the fallback lambda runs after the catch
			// has set this, so the reply reads, for example, "SetReaderSettings failed: " followed
			// by the exception message.
			string problem = "";
			Get(reply, () =>
			{
				try
				{
					// numberOfAntennas is always 4 here. The three writes run in order and stop at
					// the first failure, so power may already be changed when the gap times fail.
					reader.Execute(nameof(SetAntennaPowerSettings), ToJson(new PowerSettings { numberOfAntennas = 4, readPower = s.readPowers, writePower = s.writePowers }));
					Put("ReadGapTimes", new[] { s.readTime, s.gapTime });
					Put("AntennaReadSequence", s.antennaSequence);
				}
				catch (Exception ex)
				{
					problem = caller + " failed: " + ex.Message;
					throw;
				}
				return "";
			}, () => problem, caller);
		}
		#endregion

		#region tag access
		/// <summary>
		/// A ReadAccessDataStream picks this up when its job starts, not when it is queued.
		/// </summary>
		public void SetReadAccessDataStreamCallback(AccessDataStreamHandler handler) => accessCallback = handler;

		/// <summary>
		/// One inventory with a read on one antenna: one record per tag, then one ending record whose
		/// status is not a success.
		/// </summary>
		public void ReadAccessDataStream(byte savedAntennaId, uint accessPassword, byte dataBank, ushort dataStart, ushort dataLength) => Enqueue(() =>
		{
			// Read once at job start, so every record of one stream, the ending one included, goes
			// to the same handler.
			AccessDataStreamHandler handler = accessCallback;
			// If the stream finishes without an exception, the ending record keeps NO_TAG_FOUND
			// and its default ErrorCode.
			AccessInfo end = new AccessInfo { Status = RFIDStatus.NO_TAG_FOUND };
			try
			{
				// Each element of the command's reply is one tag's record.
				foreach (JToken t in reader.Execute(nameof(ReadAccessDataStream), savedAntennaId, accessPassword, dataBank, dataStart, dataLength))
				{
					AccessInfo info = new AccessInfo { Status = RFIDStatus.OPERATION_SUCCESS, EPC = (string)t["EPC"], TagField = (string)t["TagField"], EPCLength = (ushort)t["EPCLength"] };
					// A handler that throws is logged and the loop continues with the next tag.
					Raise(() => handler?.Invoke(info, reader, null));
				}
			}
			catch (Exception ex)
			{
				end.Status = StatusOf(ex);
				// ErrorCode is the numeric value of the failure status.
				end.ErrorCode = (ushort)end.Status;
			}
			Raise(() => handler?.Invoke(end, reader, null));
		});

		/// <summary>
		/// Filter changes report through the tag-access events.
		/// </summary>
		public void SetInventoryFilter(TagFilter tagFilter) => Access(() => Put("InventoryFilter", tagFilter));
		public void ClearInventoryFilter() => Access(() => Put("InventoryFilter", null));

		public void ReadTagData(uint accessPassword, TagFilter tagFilter, TagData myTagData)
		{
			// Works on a copy made at call time, so later changes to myTagData do not reach the
			// job. The copy is also the fallback, keeping bank, start and length when the read
			// fails.
			TagData result = new TagData(myTagData);
			Get(ReadTagDataReply, () =>
			{
				// The returned words overwrite result.data from index 0. If the reply holds more
				// words than result.data, CopyTo throws and the copy is reported as the failure
				// value.
				TagResult(reader.Execute(nameof(ReadTagData), accessPassword, ToJson(tagFilter), result.bank, result.startWord, result.dataWordLength), out result.accessError).CopyTo(result.data, 0);
				return result;
			}, result);
		}

		/// <summary>
		/// A Magnus sensor read; the reply echoes the request's bank (4, 5 or 6) with the raw value in
		/// data[0].
		/// </summary>
		public void ReadRfMicronSensorData(byte sensorBank, byte format, uint accessPassword, byte filterBank, ushort filterOffsetBits, ushort filterLengthBits, byte[] filterData, TagData tagData)
		{
			TagData result = new TagData(tagData);
			// Built on the caller's thread from the separate filter arguments.
			TagFilter filter = new TagFilter { memoryBankId = filterBank, offsetFromStartOfMemoryBankInBits = filterOffsetBits, lengthOfFilterInBits = filterLengthBits, dataBits = filterData };
			Get(ReadTagDataReply, () =>
			{
				// Sends the sensor bank and format instead of a start word and length; the words
				// come back into the same copy.
				TagResult(reader.Execute(nameof(ReadRfMicronSensorData), sensorBank, format, accessPassword, ToJson(filter)), out result.accessError).CopyTo(result.data, 0);
				return result;
			}, result);
		}

		/// <summary>
		/// The reply echoes bank, start, length and the written words.
		/// </summary>
		public void WriteTagData(uint authPwd, TagFilter tagFilter, TagData tagDataToWrite, int retries, RFIDWriteMethod writeMethod, int antennaMask, bool verify, bool lockAfter)
		{
			TagData result = new TagData(tagDataToWrite);
			// Only the first dataWordLength words are sent; for example, a 32-word buffer with
			// dataWordLength 2 sends two words.
			ushort[] words = result.data.Take(result.dataWordLength).ToArray();
			Get(WriteTagDataReply, () =>
			{
				// The reply's data is left as it was sent; only accessError is updated.
				TagResult(reader.Execute(nameof(WriteTagData), authPwd, ToJson(tagFilter), result.bank, result.startWord, ToJson(words)), out result.accessError);
				return result;
			}, result);
		}

		public void LockTag(uint accessPassword, TagFilter tagFilter, TagLocks locks)
		{
			TagLocks result = new TagLocks(locks);
			// Maps each lock state to true when it has ACCESSIBILITY_LOCK, to false when it has
			// only ACCESSIBILITY_UNLOCK, and to null otherwise. Lock is tested first, so a state
			// with both flags becomes true.
			Func<RFIDLockState, bool?> change = s => s.HasFlag(RFIDLockState.ACCESSIBILITY_LOCK) ? true : s.HasFlag(RFIDLockState.ACCESSIBILITY_UNLOCK) ? false : (bool?)null;
			// Built on the caller's thread, so each of the four areas goes as true, false or JSON
			// null.
			JObject request = new JObject { ["access"] = change(locks.accessLock), ["kill"] = change(locks.killLock), ["epc"] = change(locks.epcLock), ["user"] = change(locks.userMemoryLock) };
			Get(LockTagDataReply, () =>
			{
				TagResult(reader.Execute(nameof(LockTag), accessPassword, ToJson(tagFilter), request), out result.accessError);
				return result;
			}, result);
		}

		public void KillTag(uint killPassword, TagFilter tagFilter)
		{
			// Captured by both lambdas: TagResult sets it before throwing on a failed status, so
			// the fallback lambda delivers the Gen2 code with the failure status.
			byte accessError = 0;
			Get(KillTagReply, () =>
			{
				TagResult(reader.Execute(nameof(KillTag), killPassword, ToJson(tagFilter)), out accessError);
				return accessError;
			}, () => accessError);
		}
		#endregion

		#region streaming reads
		public void ChangeSensorReadCallback(SensorDataReadHandler handler) => sensorCallback = handler;
		public void ChangeReadTagsKeepaliveCallback(TagReadKeepaliveHandler handler) => keepaliveCallback = handler;
		public void ChangeReadTagsTimeoutCallback(TagReadTimeoutHandler handler) => timeoutCallback = handler;

		/// <summary>
		/// Streams the reads to the sensor callback set when the read is asked for, so the end of
		/// one read never reaches the callback of the next. Keepalives are always asked for: the
		/// SDK's receive timeout rests on them.
		/// </summary>
		public void StartContinuousRead(bool fastTid, bool includeReaderTimestamp, ushort keepaliveInterval, bool enableKeepalives = true)
		{
			// Taken here on the caller's thread; the keepalive and timeout callbacks are read only
			// when their events fire.
			SensorDataReadHandler onRead = sensorCallback;
			Enqueue(() =>
			{
				try
				{
					// Each callback is wrapped in Raise, so a throwing handler is logged and does
					// not escape into the reader's own code.
					reader.StartContinuousRead(fastTid, includeReaderTimestamp, keepaliveInterval,
						(info, r, o) => Raise(() => onRead?.Invoke(info, r, o)),
						(s, r) => Raise(() => keepaliveCallback?.Invoke(s, r)),
						(s, r) => Raise(() => timeoutCallback?.Invoke(s, r)));
				}
				catch (Exception ex)
				{
					// A failure to start reaches the sensor callback as an ErrorInfo carrying the
					// status, the message and the current Tag.
					Raise(() => onRead?.Invoke(new ErrorInfo { status = StatusOf(ex), errorText = ex.Message, Tag = Tag }, reader, null));
				}
			});
		}

		/// <summary>
		/// Waits behind the jobs ahead of it. Its own exceptions are only logged by Raise and reach
		/// no event.
		/// </summary>
		public void StopContinuousRead() => Enqueue(() => Raise(reader.StopContinuousRead));
		#endregion

		#region AutoSens
		public void GetReaderDateTime() => Get(GetReaderDateAndTimeReply, () =>
		{
			// The reply token is either text or a date token.
			JToken time = reader.Execute(nameof(GetReaderDateTime));
			// the SDK's JSON reading turns such text into a date
			return time.Type == JTokenType.Date ? ((DateTime)time).ToString("yyyy-MM-ddTHH:mm:ss") : (string)time;
		}, "");
		public void SetReaderDateTime(string newDate) => User(() => reader.Execute(nameof(SetReaderDateTime), newDate));
		/// <summary>
		/// The slot number is appended to the key, so slot 2 reads "ConnectionInfo2".
		/// </summary>
		public void GetConnectionInfo(int slot) => Read(GetConnectionInfoReply, "ConnectionInfo" + slot, "");
		public void SetConnectionInfo(int slot, string conString) => User(() => Put("ConnectionInfo" + slot, conString));
		public void GetAutoSensProgram() => Read(GetAutoSensProgramReply, "AutoSensProgram", "");
		public void SetAutoSensProgram(string autoSensProgram) => User(() => Put("AutoSensProgram", autoSensProgram));
		public void GetAutoSensStartupState() => Read(GetAutoSensStartupStateReply, "AutoSensStartupState", false);
		public void SetAutoSensStartupState(bool startAtPowerUp) => User(() => Put("AutoSensStartupState", startAtPowerUp));
		/// <summary>
		/// Reported through the user set events, unlike the stop overload below it, which sends its
		/// own command.
		/// </summary>
		public void StartAutoSensProgram() => User(() => reader.Execute(nameof(StartAutoSensProgram)));

		/// <summary>
		/// Stops AutoSens; the code is the pause interval's list index.
		/// </summary>
		public void StopContinuousRead(byte pauseIntervalCode) => User(() => reader.Execute("StopAutoSensProgram", pauseIntervalCode));
		#endregion

		#region engineering
		public void GetActiveAntenna() => Read(GetActiveAntennaReply, "ActiveAntenna", 0u);
		public void SetActiveAntenna(uint antenna) => Eng(() => Put("ActiveAntenna", antenna));
		public void GetModuleExtendedErrorCode() => Read(GetExtendedErrorCodeReply, "ExtendedErrorCode", (ushort)0);
		/// <summary>
		/// Clearing is a Put of 0 under the same key that GetModuleExtendedErrorCode reads.
		/// </summary>
		public void ClearModuleExtendedErrorCode() => Eng(() => Put("ExtendedErrorCode", 0));
		public void GetRegionSetting() => Read(GetRegionSettingReply, "RegionSetting", (byte)0);
		public void SetRegionSetting(byte regionCode) => Eng(() => Put("RegionSetting", regionCode));
		public void GetRegionSettingString() => Get(GetRegionSettingStringReply, () => (string)reader.Execute(nameof(GetRegionSettingString)), "");
		public void ProgramCustomRegion(string regionName) => Eng(() => reader.Execute(nameof(ProgramCustomRegion), regionName));
		/// <summary>
		/// Sends the ProgramCustomRegion command with a fixed name, but reports under the caller
		/// name ProgramChinaCustomMode.
		/// </summary>
		public void ProgramChinaCustomMode() => Eng(() => reader.Execute(nameof(ProgramCustomRegion), "China"));
		public void GetHoppingTable() => Read(GetHoppingTableReply, "HoppingTable", new HoppingTable());
		public void SetTestFrequency(HoppingTable fileParams) => Eng(() => Put("HoppingTable", fileParams));
		/// <summary>
		/// The register id is appended in decimal, so register 12 uses the key "5980Register12";
		/// Write5980Register below builds the same key.
		/// </summary>
		public void Get5980RegisterContents(byte registerId) => Read(Get5980RegisterValueReply, "5980Register" + registerId, (byte)0);
		public void Write5980Register(byte registerId, byte registerValue) => Eng(() => Put("5980Register" + registerId, registerValue));
		public void Reprogram23880SRAM() => Eng(() => reader.Execute(nameof(Reprogram23880SRAM)));
		public void ReadEthernetChipRegister(byte registerId) => Read(GetEthernetRegisterValueReply, "EthernetRegister" + registerId, (byte)0);
		public void WriteEthernetRegister(byte registerId, byte registerMask, byte registerValue)
			=> Eng(() => reader.Execute(nameof(WriteEthernetRegister), registerId, registerMask, registerValue));

		/// <summary>
		/// One raw module command; the reply frame holds the echoed command code at [5] and its
		/// status at [6].
		/// </summary>
		public void GetMtiRegisterContents(byte commandId, byte[] items)
			=> Get(GetMtiRegisterContentsReply, () => reader.Execute("MtiCommand", commandId, ToJson(items)).ToObject<byte[]>(), new byte[] { 0, 0, 0, 0, 0, commandId, 0xFF });
		/// <summary>
		/// An empty array on failure, so a handler should check the length before indexing.
		/// </summary>
		public void GetFirmwareStateInfo(byte subsysId, byte subcommandId)
			=> Get(GetFirmwareStateInfoReply, () => reader.Execute(nameof(GetFirmwareStateInfo), subsysId, subcommandId).ToObject<byte[]>(), new byte[0]);
		public void ToggleContinuousWaveSetting(byte portNum, double powerLevelD) => Eng(() => reader.Execute(nameof(ToggleContinuousWaveSetting), portNum, powerLevelD));

		/// <summary>
		/// The setting comes as the frame of the module's CW query, through the register reply.
		/// </summary>
		public void GetContinuousWaveSetting()
			=> Get(GetMtiRegisterContentsReply, () => reader.Execute(nameof(GetContinuousWaveSetting)).ToObject<byte[]>(), new byte[] { 0, 0, 0, 0, 0, 0x8A, 0xFF });
		/// <summary>
		/// DrmState reads false on failure, so a false value here can also mean the read failed.
		/// </summary>
		public void GetDrmState() => Read(GetDrmStateReply, "DrmState", false);
		public void SetDrmState(bool turnOn) => Eng(() => Put("DrmState", turnOn));
		public void GetFrequencyHopTime() => Read(GetFreqHopTimeReply, "FrequencyHopTime", 0u);
		/// <summary>
		/// Uses Report, so the reply's data is the command's status, not a value.
		/// </summary>
		public void SetFrequencyHopTime(uint hoppingTime) => Report(SetFreqHopTimeReply, () => reader.Execute(nameof(SetFrequencyHopTime), hoppingTime));
		public void GetSjcSetup() => Read(GetSjcSetupReply, "SjcParameters", new SJC_Parameters());
		public void SetSjcParameters(SJC_Parameters sjcParms) => Eng(() => Put("SjcParameters", sjcParms));
		public void GetSelectParameters() => Read(GetSelectParametersReply, "SelectParameters", new byte[2]);
		/// <summary>
		/// Stored as the pair [invMode, numSels], matching the two-byte fallback of
		/// GetSelectParameters.
		/// </summary>
		public void SetSelectParameters(byte invMode, byte numSels) => Eng(() => Put("SelectParameters", new[] { invMode, numSels }));
		public void SetAfecMode(byte afecMode) => Eng(() => reader.Execute(nameof(SetAfecMode), afecMode));
		public void GetBaudRate() => Read(GetBaudRateReply, "BaudRate", (byte)0);
		public void SetBaudRate(byte newBaudRate) => Eng(() => Put("BaudRate", newBaudRate));
		public void GetMemoryContents(uint startAddress, byte byteCount)
			=> Get(GetMemoryContentsReply, () => reader.Execute(nameof(GetMemoryContents), startAddress, byteCount).ToObject<byte[]>(), new byte[0]);
		/// <summary>
		/// The response text arrives through HandleHttpResponse; it is an empty string on failure.
		/// </summary>
		public void DoHttpRequest(string httpRequest) => Get(HandleHttpResponse, () => (string)reader.Execute(nameof(DoHttpRequest), httpRequest), "");
		public void GetPoECounts() => Read(GetPoECountsReply, "PoECounts", new byte[5]);
		public void TestWatchDogTimer() => Eng(() => reader.Execute(nameof(TestWatchDogTimer)));
		public void ResetI2CBus() => Eng(() => reader.Execute(nameof(ResetI2CBus)));
		public void SetModuleEnabledState(bool moduleEnabled) => Eng(() => Put("ModuleEnabled", moduleEnabled));

		/// <summary>
		/// Sends a command the reader does not know: the right answer is NOT_SUPPORTED.
		/// </summary>
		public void CheckBogusMessageCorrectResponse(string message) => Run(() =>
		{
			// Only an RFIDException with NOT_SUPPORTED counts as OK.
			try { reader.Execute(message); }
			catch (RFIDException ex) when (ex.Status == RFIDStatus.NOT_SUPPORTED) { return RFIDStatus.OK; }
			// A command that returns normally reports NOT_SUPPORTED as the status, while any other
			// exception goes to EngineeringValueReplyException.
			return RFIDStatus.NOT_SUPPORTED;
		}, SetEngineeringValueReply, EngineeringValueReplyException, nameof(CheckBogusMessageCorrectResponse));
		#endregion

		#region firmware
		/// <summary>
		/// The three mode switches report success through SetUserValueReply and failures through
		/// BootloaderActionException.
		/// </summary>
		public void EnterBootloaderProgrammingMode() => Run(Ok(reader.EnterBootloaderProgrammingMode), SetUserValueReply, BootloaderActionException, nameof(EnterBootloaderProgrammingMode));
		public void EnterBootstrapProgrammingMode() => Run(Ok(reader.EnterBootstrapProgrammingMode), SetUserValueReply, BootloaderActionException, nameof(EnterBootstrapProgrammingMode));
		/// <summary>
		/// Reports under its own name while calling the reader's EnterBootloaderMode.
		/// </summary>
		public void EnterApplicationProgrammingMode() => Run(Ok(reader.EnterBootloaderMode), SetUserValueReply, BootloaderActionException, nameof(EnterApplicationProgrammingMode));

		/// <summary>
		/// Steps the updater (set to READY_TO_CONNECT by the console) until it waits for the restart
		/// or a step fails; a failure leaves it at ERROR.
		/// </summary>
		public void UpdateFirmware(CodeUpdater updater) => Enqueue(() =>
		{
			// Both reporters are read when the job runs, not when UpdateFirmware is called.
			Action<CodeUpdater> progress = FirmwareUpdateProgressReporter;
			Action<string> error = FirmwareUpdaterErrorReporter;
			// Each pass runs one step of the updater. Reaching WAIT_FOR_RESTART, either by a step
			// or by a step that returns false in that state, ends the loop.
			while (updater.state != CodeUpdater.UpdaterStates.WAIT_FOR_RESTART)
			{
				CodeUpdater.UpdaterStates before = updater.state;
				bool ok;
				try { ok = updater.Next(); }
				catch (Exception ex) { ok = false; updater.ErrorMessage = ex.Message; }
				// A false result while already at WAIT_FOR_RESTART is treated as finished, not as
				// an error.
				if (!ok && updater.state != CodeUpdater.UpdaterStates.WAIT_FOR_RESTART)
				{
					// Set before the reports, so the progress handler already sees ERROR.
					updater.state = CodeUpdater.UpdaterStates.ERROR;
					Raise(() => progress?.Invoke(updater));
					Raise(() => error?.Invoke(updater.ErrorMessage));
					return;
				}
				// Progress fires only when the state changes, so steps that leave the state
				// unchanged raise nothing.
				if (updater.state != before)
					Raise(() => progress?.Invoke(updater));
			}
		});

		public void VerifyApplicationFirmware(CodeUpdater appUpdater) => Verify(appUpdater);

		public void VerifyBootloaderFirmware(CodeUpdater blUpdater) => Verify(blUpdater);

		/// <summary>
		/// The caller becomes VerifyApplicationFirmware or VerifyBootloaderFirmware and reaches
		/// BootloaderActionException on an exception.
		/// </summary>
		void Verify(CodeUpdater updater, [CallerMemberName] string caller = null) => Enqueue(() =>
		{
			Action<string> message = FirmwareUpdaterErrorReporter;
			SetValueExceptionHandler fail = BootloaderActionException;
			// The && chain stops at the first false, so the image is opened only after Connect
			// succeeds; CloseFile still runs in every case through the finally.
			bool ok;
			// the update closed the image: it is read again for the CRC
			try { ok = updater.Connect() && updater.OpenFile(updater.hexFilename) && updater.VerifyProgram(); }
			catch (Exception ex) { Raise(() => fail?.Invoke(ex, caller)); return; }
			finally { updater.CloseFile(); }
			// Both outcomes go through the error reporter, which carries plain messages as well.
			Raise(() => message?.Invoke(ok ? "Firmware verified." : "Firmware verification failed. " + updater.ErrorMessage));
		});

		/// <summary>
		/// Sends START_APPLICATION; the updater then waits for the reader's application heartbeat.
		/// </summary>
		public void RestartApplication(CodeUpdater updater) => Enqueue(() =>
		{
			Action<string> error = FirmwareUpdaterErrorReporter;
			SetValueExceptionHandler fail = BootloaderActionException;
			bool ok;
			// RestartApplication is called only when Connect succeeds; either false result takes
			// the error branch with the updater's message.
			try { ok = updater.Connect() && updater.RestartApplication(); }
			catch (Exception ex) { Raise(() => fail?.Invoke(ex, nameof(RestartApplication))); return; }
			// No progress is reported: nothing was updated.
			if (ok)
				updater.state = CodeUpdater.UpdaterStates.WAIT_FOR_RESTART;
			else
				Raise(() => error?.Invoke("Restart Application failed. " + updater.ErrorMessage));
		});

		/// <summary>
		/// The machine waits for heartbeats, so it runs on its own thread, not the worker.
		/// </summary>
		public void UpdateAllFirmware(FirmwareUpdaterStateMachine firmwareUpdaterStateMachine)
			=> new Thread(firmwareUpdaterStateMachine.Run) { IsBackground = true, Name = "Update all firmware" }.Start();
		#endregion

		/// <summary>
		/// Writes an address as its text and null as JSON null. Reading uses IPAddress.Parse, which
		/// throws on malformed text and so fails the enclosing get.
		/// </summary>
		class IPAddressText : JsonConverter<IPAddress>
		{
			public override void WriteJson(JsonWriter writer, IPAddress value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
			public override IPAddress ReadJson(JsonReader reader, Type objectType, IPAddress existingValue, bool hasExistingValue, JsonSerializer serializer)
				=> reader.Value == null ? null : IPAddress.Parse((string)reader.Value);
		}

		/// <summary>
		/// Byte arrays go as arrays of numbers, not base64, so the reader sees the bytes.
		/// </summary>
		class BytesAsNumbers : JsonConverter<byte[]>
		{
			/// <summary>
			/// Writes each byte as a number, so { 1, 2 } becomes [1,2].
			/// </summary>
			public override void WriteJson(JsonWriter writer, byte[] value, JsonSerializer serializer)
			{
				writer.WriteStartArray();
				foreach (byte b in value)
					writer.WriteValue(b);
				writer.WriteEndArray();
			}
			public override byte[] ReadJson(JsonReader reader, Type objectType, byte[] existingValue, bool hasExistingValue, JsonSerializer serializer)
			{
				JToken token = JToken.Load(reader);
				// An array is converted element by element; any other token, such as base64 text,
				// falls back to Json.NET's own byte[] conversion.
				return token.Type == JTokenType.Array ? token.Select(b => (byte)b).ToArray() : token.ToObject<byte[]>();
			}
		}
	}
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using AsyncRFIDReader;
using RFID.Reader;
using ReaderSim;
using Xunit;

/// <summary>
/// AsyncReader against a ReaderSim on 127.0.0.31 (one command port per test; heartbeats and
/// notifications go to ports nobody listens on).
/// </summary>
public class AsyncReaderTests
{
	const string Ip = "127.0.0.31";
	const string TagA = "30-08-33-B2-DD-D9-01-40-00-00-00-01", TagB = "30-08-33-B2-DD-D9-01-40-00-00-00-02";

	static void WithReader(int port, Action<AsyncReader> test)
	{
		string tags = Path.GetTempFileName();
		File.WriteAllLines(tags, new[]
		{
			"# EPC TID USER ACCESS KILL",
			TagA.Replace("-", "") + " E2801160200070A1B2C3D401 00010002000300040005000600070008 00000000 00000000",
			TagB.Replace("-", "") + " E28240A1200070A1B2C3D402 11112222333344445555666677778888 11223344 87654321",
		});
		Sim sim = new Sim(new Dictionary<string, string>
		{
			["ip"] = Ip, ["port"] = port.ToString(), ["blport"] = (port + 100).ToString(), ["hbport"] = "39031", ["notifyport"] = "39032", ["tags"] = tags
		});
		sim.Start();
		AsyncReader reader = new AsyncReader(null, null);
		try
		{
			reader.SetIPv4CommLink(Ip, (ushort)port);
			test(reader);
		}
		finally
		{
			reader.Shutdown();
			sim.Stop();
			File.Delete(tags);
		}
	}

	static T Next<T>(BlockingCollection<T> replies)
	{
		Assert.True(replies.TryTake(out T reply, 5000), "no reply within 5 s");
		return reply;
	}

	static TagFilter TidFilter(string tid)
	{
		return new TagFilter { memoryBankId = 2, lengthOfFilterInBits = 96, dataBits = Enumerable.Range(0, 12).Select(i => Convert.ToByte(tid.Substring(2 * i, 2), 16)).ToArray() };
	}

	[Fact]
	public void UserTabSettingsReadBackAsSet()
	{
		WithReader(5031, reader =>
		{
			var sets = new BlockingCollection<string>();
			var got = new BlockingCollection<object>();
			reader.SetUserValueReply += (status, caller) => sets.Add((status == RFIDStatus.OK ? "" : "failed ") + caller);
			reader.GetPowerSettingsReply += (s, v, c) => got.Add(v);
			reader.GetAntennaReadSequenceReply += (s, v, c) => got.Add(v);
			reader.GetIPv4SettingsReply += (s, v, c) => got.Add(v);
			reader.GetHeartbeatSettingsReply += (s, v, c) => got.Add(v);
			reader.GetSntpSettingsReply += (s, v, c) => got.Add(v);
			reader.GetReaderNameReply += (s, v, c) => got.Add(v);

			var power = new PowerSettings { numberOfAntennas = 2 };
			power.readPower[0] = 27.5; power.readPower[1] = 20; power.writePower[0] = 29; power.writePower[1] = 21;
			reader.SetAntennaPowerSettings(power);
			reader.SetAntennaReadSequence(new byte[] { 0, 2 });
			reader.SetIPv4Settings(new IPv4Settings { usingDHCP = true, IPv4Address = IPAddress.Parse("127.0.0.31"), ipv4Netmask = IPAddress.Parse("255.0.0.0"), ipv4Gateway = IPAddress.Parse("127.0.0.1"), ipv4DnsServer = IPAddress.Parse("127.0.0.1"), sensorPort = 5031 });
			reader.SetHeartbeatSettings(new HeartbeatSettings { ipAddress = IPAddress.Parse("127.0.0.1"), portNumber = 39031, interval = 5 });
			reader.SetSntpSettings(new SntpSettings { sntpEnabled = true, sntpServer = "127.0.0.1" });
			reader.SetReaderName("Dock 4");
			reader.GetPowerSettings();
			reader.GetAntennaReadSequence();
			reader.GetIPv4Settings();
			reader.GetHeartbeatSettings();
			reader.GetSntpSettings();
			reader.GetReaderName();

			Assert.Equal(new[] { "SetAntennaPowerSettings", "SetAntennaReadSequence", "SetIPv4Settings", "SetHeartbeatSettings", "SetSntpSettings", "SetReaderName" },
				Enumerable.Range(0, 6).Select(i => Next(sets)));
			var readBack = (PowerSettings)Next(got);
			Assert.Equal(new[] { 27.5, 20, 30, 30 }, readBack.readPower);
			Assert.Equal(new[] { 29.0, 21, 30, 30 }, readBack.writePower);
			Assert.Equal(new byte[] { 0, 2 }, (byte[])Next(got));
			var ipv4 = (IPv4Settings)Next(got);
			Assert.True(ipv4.usingDHCP);
			Assert.Equal(IPAddress.Parse("255.0.0.0"), ipv4.ipv4Netmask);
			Assert.Equal((ushort)5031, ipv4.sensorPort);
			var hb = (HeartbeatSettings)Next(got);
			Assert.Equal(IPAddress.Parse("127.0.0.1"), hb.ipAddress);
			Assert.Equal(5u, hb.interval);
			Assert.Equal("127.0.0.1", ((SntpSettings)Next(got)).sntpServer);
			Assert.Equal("Dock 4", Next(got));
		});
	}

	[Fact]
	public void TagsAreReadWrittenLockedAndKilled()
	{
		WithReader(5032, reader =>
		{
			var reads = new BlockingCollection<Tuple<RFIDStatus, TagData>>();
			var writes = new BlockingCollection<Tuple<RFIDStatus, TagData>>();
			var others = new BlockingCollection<Tuple<RFIDStatus, byte>>();
			var inventory = new BlockingCollection<AccessInfo>();
			reader.ReadTagDataReply += (s, d, c) => reads.Add(Tuple.Create(s, d));
			reader.WriteTagDataReply += (s, d, c) => writes.Add(Tuple.Create(s, d));
			reader.LockTagDataReply += (s, l, c) => others.Add(Tuple.Create(s, l.accessError));
			reader.KillTagReply += (s, e, c) => others.Add(Tuple.Create(s, e));
			TagFilter a = TidFilter("E2801160200070A1B2C3D401"), b = TidFilter("E28240A1200070A1B2C3D402");

			reader.SetReadAccessDataStreamCallback((info, r, o) => inventory.Add(info));
			reader.ReadAccessDataStream(0, 0, 2, 0, 6);
			AccessInfo first = Next(inventory);
			Assert.Equal(RFIDStatus.OPERATION_SUCCESS, first.Status);
			Assert.Equal(TagA, first.EPC);
			Assert.Equal("E2-80-11-60-20-00-70-A1-B2-C3-D4-01", first.TagField);
			Assert.Equal(TagB, Next(inventory).EPC);
			Assert.NotEqual(RFIDStatus.OPERATION_SUCCESS, Next(inventory).Status);

			var user = new TagData { bank = 3, startWord = 1, dataWordLength = 2 };
			reader.ReadTagData(0, a, user);
			var written = new TagData(user);
			written.data[0] = 0xBEEF; written.data[1] = 0xCAFE;
			reader.WriteTagData(0, a, written, 4, default(RFIDWriteMethod), 7, true, true);
			reader.ReadTagData(0, a, user);
			var read = Next(reads);
			Assert.Equal(RFIDStatus.OK, read.Item1);
			Assert.Equal(new ushort[] { 2, 3 }, read.Item2.data.Take(2));
			Assert.Equal(RFIDStatus.OK, Next(writes).Item1);
			read = Next(reads);
			Assert.Equal(new ushort[] { 0xBEEF, 0xCAFE }, read.Item2.data.Take(2));
			Assert.Equal((byte)3, read.Item2.bank);

			// tag B has access password 11223344: once its user memory is locked, a write needs it
			reader.LockTag(0x11223344, b, new TagLocks { userMemoryLock = RFIDLockState.ACCESSIBILITY_LOCK });
			reader.WriteTagData(0, b, written, 4, default(RFIDWriteMethod), 7, true, true);
			reader.WriteTagData(0x11223344, b, written, 4, default(RFIDWriteMethod), 7, true, true);
			Assert.Equal(RFIDStatus.OK, Next(others).Item1);
			var refused = Next(writes);
			Assert.Equal(RFIDStatus.ACCESS_ERROR, refused.Item1);
			Assert.Equal((byte)4, refused.Item2.accessError);
			Assert.Equal(RFIDStatus.OK, Next(writes).Item1);

			reader.KillTag(0x12345678, b);
			reader.KillTag(0x87654321, b);
			reader.ReadTagData(0, b, user);
			Assert.Equal(RFIDStatus.ACCESS_ERROR, Next(others).Item1);
			Assert.Equal(RFIDStatus.OK, Next(others).Item1);
			Assert.Equal(RFIDStatus.NO_TAG_FOUND, Next(reads).Item1);
		});
	}

	[Fact]
	public void ContinuousReadDeliversTheTagsUntilStopped()
	{
		WithReader(5033, reader =>
		{
			var seen = new BlockingCollection<SensorInfo>();
			reader.Tag = (ushort)7;
			reader.ChangeSensorReadCallback((info, r, o) => seen.Add(info));
			reader.StartContinuousRead(false, false, 1000, true);
			var epcs = new HashSet<string>();
			while (epcs.Count < 2)
			{
				var info = (TagReadInfo)Next(seen);
				Assert.Equal(RFIDStatus.SUCCESS, info.status);
				Assert.Equal((ushort)7, info.Tag);
				epcs.Add(info.EPC);
			}
			Assert.Equal(new[] { TagA, TagB }, epcs.OrderBy(e => e));
			reader.StopContinuousRead();
			SensorInfo end;
			while ((end = Next(seen)).status == RFIDStatus.SUCCESS) { }
			Assert.Equal(new[] { RFIDStatus.NO_TAG_FOUND, RFIDStatus.TIMED_OUT, RFIDStatus.ReadIsCanceled }, new[] { end.status, Next(seen).status, Next(seen).status });
		});
	}

	[Fact]
	public void EngineeringCommandsAnswerOnTheEngineeringEvents()
	{
		WithReader(5034, reader =>
		{
			var status = new BlockingCollection<string>();
			var replies = new BlockingCollection<object>();
			reader.SetEngineeringValueReply += (s, c) => status.Add((s == RFIDStatus.OK ? "" : "failed ") + c);
			reader.GetRegionSettingReply += (s, v, c) => replies.Add(v);
			reader.GetRegionSettingStringReply += (s, v, c) => replies.Add(v);

			reader.ProgramCustomRegion("Malaysia");
			reader.SetRegionSetting(RFIDReader.GetRegionCode("Custom"));
			reader.GetRegionSetting();
			reader.GetRegionSettingString();
			// the register reply goes to the handlers subscribed when the command was queued
			AsyncReader.DeliverDataCallback<byte[]> frames = (s, v, c) => replies.Add(v);
			reader.GetMtiRegisterContentsReply += frames;
			reader.GetMtiRegisterContents(0x84, new byte[] { 0xE8, 0x03, 0x10, 0x27 });
			reader.GetMtiRegisterContents(0x85, new byte[0]);
			reader.GetMtiRegisterContentsReply -= frames;

			Assert.Equal("ProgramCustomRegion", Next(status));
			Assert.Equal("SetRegionSetting", Next(status));
			Assert.Equal(RFIDReader.GetRegionCode("Custom"), Next(replies));
			Assert.Equal("Custom (Malaysia channel plan)", Next(replies));
			byte[] set = (byte[])Next(replies), get = (byte[])Next(replies);
			Assert.Equal(new byte[] { 0x84, 0 }, set.Skip(5).Take(2));
			Assert.Equal(new byte[] { 0x85, 0, 0xE8, 0x03, 0x10, 0x27 }, get.Skip(5));
		});
	}

	[Fact]
	public void CommandsRunInOrderOneAtATimeAndSurviveAThrowingHandler()
	{
		WithReader(5035, reader =>
		{
			var order = new BlockingCollection<string>();
			reader.SetUserValueReply += (s, c) => order.Add(c);
			reader.GetReaderNameReply += (s, v, c) => { order.Add(c); throw new InvalidOperationException("handler fault"); };
			reader.GetBuildVersionReply += (s, v, c) => order.Add(c + " " + v);

			Assert.False(reader.IsBusy());
			reader.Sleep(300);
			reader.GetReaderName();
			reader.GetBuildVersion();
			Assert.True(reader.IsBusy());
			Assert.Equal(new[] { "Sleep", "GetReaderName", "GetBuildVersion B.23.01.11.51" }, Enumerable.Range(0, 3).Select(i => Next(order)));
			for (int i = 0; i < 50 && reader.IsBusy(); i++)
				Thread.Sleep(10);
			Assert.False(reader.IsBusy());
		});
	}

	[Fact]
	public void FirmwareUpdateStepsTheUpdaterUntilTheRestart()
	{
		WithReader(5038, reader =>
		{
			// a 1 KB bootloader image at 0x1D000000 (0x9D000000 in the reader's address space)
			string hex = Path.GetTempFileName();
			Func<int, int, byte[], string> record = (type, address, data) =>
			{
				byte[] line = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
				return ":" + BitConverter.ToString(line.Concat(new[] { (byte)-line.Sum(x => x) }).ToArray()).Replace("-", "");
			};
			File.WriteAllLines(hex, new[] { record(4, 0, new byte[] { 0x1D, 0x00 }) }
				.Concat(Enumerable.Range(0, 64).Select(i => record(0, 16 * i, Enumerable.Range(16 * i, 16).Select(b => (byte)b).ToArray())))
				.Concat(new[] { ":00000001FF" }));
			var states = new BlockingCollection<CodeUpdater.UpdaterStates>();
			reader.FirmwareUpdateProgressReporter += updater => states.Add(updater.state);
			var blUpdater = new CodeUpdater(CodeUpdater.UpdaterType.BOOTLOADER) { sIPAddress = Ip, port = 5138 };
			Assert.True(blUpdater.OpenFile(hex), blUpdater.ErrorMessage);
			blUpdater.state = CodeUpdater.UpdaterStates.READY_TO_CONNECT;

			reader.EnterBootloaderProgrammingMode();
			reader.UpdateFirmware(blUpdater);
			Assert.Equal(new[] { CodeUpdater.UpdaterStates.CONNECTED, CodeUpdater.UpdaterStates.ERASED, CodeUpdater.UpdaterStates.PROGRAMMED,
				CodeUpdater.UpdaterStates.VERIFIED, CodeUpdater.UpdaterStates.WAIT_FOR_RESTART }, Enumerable.Range(0, 5).Select(i => Next(states)).ToArray());
			blUpdater.CloseFile();
			File.Delete(hex);
		});
	}

	[Fact]
	public void FailuresReachTheirExceptionEventOrAFailedReply()
	{
		WithReader(5036, reader =>
		{
			var failures = new BlockingCollection<Tuple<Exception, string>>();
			var hopStatus = new BlockingCollection<RFIDStatus>();
			var ids = new BlockingCollection<Tuple<RFIDStatus, string[]>>();
			reader.UserValueReplyException += (ex, c) => failures.Add(Tuple.Create(ex, c));
			reader.SetFreqHopTimeReply += (s, s2, c) => hopStatus.Add(s2);
			reader.GetReaderIdsReply += (s, v, c) => ids.Add(Tuple.Create(s, v));

			reader.SetCustomerKey("any key text");
			reader.SetFrequencyHopTime(123);
			var failure = Next(failures);
			Assert.Equal("SetCustomerKey", failure.Item2);
			Assert.Equal(RFIDStatus.INVALID_PARAMETER, ((RFIDException)failure.Item1).Status);
			Assert.Equal(RFIDStatus.INVALID_PARAMETER, Next(hopStatus));

			// nobody listens on the next port: a get still answers, failed, with a payload to show
			reader.SetIPv4CommLink(Ip, 5037);
			reader.GetReaderIds();
			reader.SetReaderName("unreachable");
			var reply = Next(ids);
			Assert.Equal(RFIDStatus.COMMUNICATION_ERROR, reply.Item1);
			Assert.Equal(3, reply.Item2.Length);
			Assert.Equal("SetReaderName", Next(failures).Item2);
		});
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using AsyncRFIDReader;
using RFID.Notifications;
using RFID.Reader;
using Xunit;

// Firmware images share CodeUpdater's static flash buffer, and the console tests bind fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FirmwareUpdateTests : IDisposable
{
	const string Ip = "127.0.0.21";
	const int HeartbeatPort = 23988;
	readonly ReaderSim.Sim sim;
	readonly string dir = Path.Combine(Path.GetTempPath(), "fwtests-" + Guid.NewGuid().ToString("N"));

	public FirmwareUpdateTests()
	{
		Directory.CreateDirectory(dir);
		sim = new ReaderSim.Sim(new Dictionary<string, string> {
			{ "ip", Ip }, { "model", "SE24370" }, { "hbport", HeartbeatPort.ToString() }, { "notifyport", "23984" } });
		sim.Start();
	}

	public void Dispose()
	{
		sim.Stop();
		Directory.Delete(dir, true);
	}

	/// <summary>
	/// Writes an Intel-HEX image with one 16-byte record at start and one ending at end (physical
	/// addresses), so the image spans exactly start..end.
	/// </summary>
	string HexImage(string name, uint start, uint end) => HexImage(dir, name, start, end);

	internal static string HexImage(string dir, string name, uint start, uint end)
	{
		var text = new StringBuilder();
		foreach (uint address in new[] { start, end - 16 })
		{
			text.AppendLine(Record(0, 4, new[] { (byte)(address >> 24), (byte)(address >> 16) }));
			var data = new byte[16];
			for (int i = 0; i < 16; i++)
				data[i] = (byte)(address + i);
			text.AppendLine(Record((ushort)address, 0, data));
		}
		text.AppendLine(Record(0, 1, new byte[0]));
		string path = Path.Combine(dir, name);
		File.WriteAllText(path, text.ToString());
		return path;
	}

	static string Record(ushort offset, byte type, byte[] data)
	{
		var bytes = new List<byte> { (byte)data.Length, (byte)(offset >> 8), (byte)offset, type };
		bytes.AddRange(data);
		byte sum = 0;
		foreach (byte b in bytes)
			sum += b;
		bytes.Add((byte)-sum);
		return ":" + BitConverter.ToString(bytes.ToArray()).Replace("-", "");
	}

	static void WaitFor(Func<bool> condition, int seconds = 10)
	{
		DateTime until = DateTime.Now.AddSeconds(seconds);
		while (!condition() && DateTime.Now < until)
			Thread.Sleep(50);
		Assert.True(condition());
	}

	[Fact]
	public void CodeUpdaterProgramsAndVerifiesAnApplicationImage()
	{
		var reader = new RFIDReader();
		reader.Connect(Ip, 5000);
		reader.EnterBootloaderMode();
		var updater = new CodeUpdater(CodeUpdater.UpdaterType.APPLICATION) { sIPAddress = Ip, port = 3986 };
		Assert.True(updater.OpenFile(HexImage("app.hex", 0x1D050000, 0x1D0F8000)), updater.ErrorMessage);
		updater.state = CodeUpdater.UpdaterStates.READY_TO_CONNECT;
		while (updater.state != CodeUpdater.UpdaterStates.WAIT_FOR_RESTART)
			Assert.True(updater.Next(), updater.ErrorMessage);
		Assert.Equal(2, updater.BLMajorNumber);
		Assert.Equal(5, updater.BLMinorNumber);
		WaitFor(() => sim.OpMode == "APP");
		reader.Disconnect();
	}

	[Fact]
	public void CodeUpdaterRefusesBadImages()
	{
		var app = new CodeUpdater(CodeUpdater.UpdaterType.APPLICATION);
		Assert.False(app.OpenFile(HexImage("low.hex", 0x1D000000, 0x1D0A8000)));
		Assert.Equal("Address range of hex file is not valid for the Application firmware.", app.ErrorMessage);
		Assert.False(app.OpenFile(HexImage("short.hex", 0x1D050000, 0x1D0F0000)));
		Assert.False(new CodeUpdater(CodeUpdater.UpdaterType.BOOTLOADER).OpenFile(HexImage("big.hex", 0x1D000000, 0x1D050000)));
		var bootstrap = new CodeUpdater(CodeUpdater.UpdaterType.BOOTSTRAP);
		Assert.False(bootstrap.OpenFile(HexImage("boot.hex", 0x1D000000, 0x1D001000)));
		Assert.Equal("Address range of hex file is not valid for the BOOTSTRAP firmware.", bootstrap.ErrorMessage);
		Assert.False(bootstrap.OpenFile(Path.Combine(dir, "missing.hex")));
		Assert.NotEqual("", bootstrap.ErrorMessage);
		// a blank line, and a pair that is not hex
		foreach (string text in new[] { ":020000041D05D8\n\n:00000001FF\n", ":020000041D05D8\n:00000001ZZ\n" })
		{
			File.WriteAllText(Path.Combine(dir, "bad.hex"), text);
			Assert.False(app.OpenFile(Path.Combine(dir, "bad.hex")));
			Assert.StartsWith("Hex file is not valid: ", app.ErrorMessage);
		}
	}

	/// <summary>
	/// An update-all over a bootloader and an application step, the reader's heartbeats fed to the
	/// machine as the console does, ends in failure when the reader reports another version.
	/// </summary>
	[Fact]
	public void UpdateAllFailsWhenTheReaderReportsAnotherVersion()
	{
		var reports = UpdateAll(new FirmwareUpdaterStateMachine.UpdaterFinalVersions { bootloader = "V2.5", application = "B.24.00.00.00" }, null,
			new FirmwareUpdaterStateMachine.UpdaterStep { code_type = "Bootloader", file_location = HexImage("bl.hex", 0x1D000000, 0x1D000100) },
			new FirmwareUpdaterStateMachine.UpdaterStep { code_type = "application", file_location = HexImage("app.hex", 0x1D050000, 0x1D1F8000) });
		Assert.Contains("FINAL_REBOOT:   Application Version 'B.23.01.11.51' invalid.", reports);
	}

	/// <summary>
	/// A bootloader action that fails on the reader's worker while the flash is being programmed
	/// ends the run in failure once the step is over, though the versions would then match.
	/// </summary>
	[Fact]
	public void UpdateAllFailsWhenABootloaderActionFailsDuringTheFlash()
	{
		bool failed = false;
		var reports = UpdateAll(new FirmwareUpdaterStateMachine.UpdaterFinalVersions { bootloader = "V2.5", application = "B.23.01.11.51" },
			(asyncReader, state, info) =>
			{
				if (state == FirmwareUpdaterStateMachine.UpdaterState.ERASED && info is int && !failed)
				{
					failed = true;
					asyncReader.RestartApplication(null); // throws on the worker: no updater
					Thread.Sleep(500);
				}
			},
			new FirmwareUpdaterStateMachine.UpdaterStep { code_type = "application", file_location = HexImage("app.hex", 0x1D050000, 0x1D1F8000) });
		Assert.True(failed);
		Assert.DoesNotContain("PROGRAMMED: Firmware verified. Restarting ...", reports);
	}

	/// <summary>
	/// Runs an update-all, the reader's heartbeats fed to the machine as the console does, and
	/// checks that it ends in failure; returns the reports as "STATE: info".
	/// </summary>
	List<string> UpdateAll(FirmwareUpdaterStateMachine.UpdaterFinalVersions versions,
		Action<AsyncReader, FirmwareUpdaterStateMachine.UpdaterState, object> watch, params FirmwareUpdaterStateMachine.UpdaterStep[] steps)
	{
		var config = new FirmwareUpdaterStateMachine.UpdaterConfigInfo { ReaderType = "SE24370", Steps = steps, FinalVersions = versions };
		var asyncReader = new AsyncReader(null, null) { readerType = "SE24370" };
		asyncReader.SetIPv4CommLink(Ip, 5000);
		var machine = new FirmwareUpdaterStateMachine(asyncReader, Ip, config, false);
		var reports = new List<string>();
		var last = FirmwareUpdaterStateMachine.UpdaterState.IDLE;
		machine.OnProgressInfoSent += (state, info) =>
		{
			lock (reports) { reports.Add(state + ": " + info); last = state; }
			watch?.Invoke(asyncReader, state, info);
		};
		var listener = new HeartbeatListener(HeartbeatPort);
		listener.heartbeatEvent = (sender, e) => machine.ProcessHeartbeatMessage(e.HeartbeatProperties);
		listener.Start();
		try
		{
			var run = new Thread(machine.Run);
			run.Start();
			Assert.True(run.Join(60000), "update did not end");
		}
		finally
		{
			listener.Stop();
			asyncReader.Shutdown();
		}
		Assert.Equal(FirmwareUpdaterStateMachine.UpdaterState.UPDATE_ERROR, last);
		Assert.StartsWith("UPDATE_ERROR: Reader Update Failed.", reports[reports.Count - 1]);
		return reports;
	}
}

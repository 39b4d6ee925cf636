/*
 * Tests the certification view's engineering commands against simulated readers, each test using
 * its own loopback address. Each test selects a reader, sets the controls a handler reads, calls
 * the handler by name and waits until every reader is idle. It then checks the messages text box,
 * the controls the replies fill, and sometimes the simulator's own state. Dispose returns the form
 * to its standard tabs and stops every simulator started, even after a failed assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using rfid_console;
using Xunit;

namespace Tests
{
	[Collection("Console form")]
	public class EngineeringTests : IDisposable
	{
		readonly FormDriver ui;
		/// <summary>
		/// Every simulator started goes here so Dispose can stop it whatever the test's outcome.
		/// </summary>
		readonly List<ReaderSim.Sim> sims = new List<ReaderSim.Sim>();
		TextBox messages;

		public EngineeringTests(ConsoleFormFixture console)
		{
			ui = new FormDriver(console);
			// Fetched once: a reference to the control itself, so later reads always see its
			// current text.
			messages = ui.Field<TextBox>("txtEngineeringMessages");
		}

		public void Dispose()
		{
			ui.Call("mniViewStandardTabs_Click");
			foreach (ReaderSim.Sim sim in sims)
				sim.Stop();
		}

		/// <summary>A reader selected in the Certification view (its password check passed).</summary>
		ReaderSim.Sim Reader(string ip)
		{
			// The simulator is added to sims before the view opens, so it is stopped even if
			// selecting the reader fails.
			ReaderSim.Sim sim = ui.StartSim(ip);
			sims.Add(sim);
			ui.OpenView(f => new CertificationView(f));
			ui.SelectReader(ip);
			// Clears what the setup reads wrote, so Shows matches only lines from this test's own
			// commands.
			ui.OnForm(() => messages.Clear());
			return sim;
		}

		/// <summary>Sets controls, clicks, waits for the queued commands.</summary>
		void Click(string handler, Action set = null)
		{
			// Waiting first ensures an earlier queued command is done before set changes the
			// controls it may read.
			FormDriver.Until(() => !ui.Busy(), 10, "reader idle");
			if (set != null)
				ui.OnForm(set);
			ui.Call(handler);
			// The pause lets the handler's queued commands show as busy; without it the idle check
			// could pass before they start.
			Thread.Sleep(100);
			FormDriver.Until(() => !ui.Busy(), 10, "reader idle");
			// A further pause after idle before the test reads controls the replies fill.
			Thread.Sleep(100);
		}

		T C<T>(string name) => ui.Field<T>(name);

		/// <summary>
		/// Waits up to 10 s for each line in turn; it checks that the text contains each line, not
		/// their order.
		/// </summary>
		void Shows(params string[] lines)
		{
			foreach (string line in lines)
				ui.WaitText(messages, line);
		}

		[Fact]
		public void RegionCodeAndCustomRegions()
		{
			Reader("127.0.0.94");
			// ETSI is set, then the selection is cleared, so only the get command's reply can put
			// "ETSI" back.
			Click("btnSetRegionCode_Click", () => C<ComboBox>("cbxRegionCode").SelectedItem = "ETSI");
			Click("btnGetRegionCode_Click", () => C<ComboBox>("cbxRegionCode").SelectedIndex = -1);
			Assert.Equal("ETSI", ui.OnForm(() => (string)C<ComboBox>("cbxRegionCode").SelectedItem));
			Click("btnSetRegionCode_Click", () => C<ComboBox>("cbxRegionCode").SelectedItem = "Malaysia");
			// The expected messages show the custom region taking the Malaysia channel plan that
			// was set just before.
			Click("btnProgramCustomRegion_Click");
			Shows("Setting Region Code for 127.0.0.94 to (1) ETSI", "Region: ETSI", "Setting Region Code for 127.0.0.94 to (11) Malaysia", "Program Custom Region succeeded",
				"Region: Custom (Malaysia channel plan)", "Program China Custom Mode succeeded");
		}

		[Fact]
		public void FrequenciesAndLinkTests()
		{
			Reader("127.0.0.95");
			string table = Path.GetTempFileName();
			// Three frequencies, one per line; the list and txtNumFreqs must then show three.
			File.WriteAllText(table, "902750\n915250\n927250\n");
			try
			{
				// Start is used because the handler opens a modal file dialog; AnswerFile types
				// the path and presses Open.
				ui.Start("btnUpdateFrequencyTable_Click");
				ui.AnswerFile(table, "Open");
				FormDriver.Until(() => ui.OnForm(() => C<ListBox>("lstHoppingFrequencies").Items.Count == 3), 10, "hopping table");
				Assert.Equal("3", ui.OnForm(() => C<TextBox>("txtNumFreqs").Text));
				ui.Start("mniSaveToFile_Click");
				// Saving writes the list back one frequency per line to the second file.
				ui.AnswerFile(table + ".saved.txt", "Save");
				FormDriver.Until(() => File.Exists(table + ".saved.txt"), 10, "saved table");
				Assert.Equal(new[] { "902750", "915250", "927250" }, File.ReadAllLines(table + ".saved.txt"));
			}
			finally
			{
				// Both files are deleted even if an assertion fails; File.Delete does not throw
				// for a missing file.
				File.Delete(table);
				File.Delete(table + ".saved.txt");
			}
			// "91x" is rejected with a message before anything reaches the reader.
			Click("btnSetTestFrequency_Click", () => C<TextBox>("txtFrequencyToSet").Text = "91x");
			Shows("The frequency that you specified is not a valid number: '91x'");
			Click("btnSetTestFrequency_Click", () => C<TextBox>("txtFrequencyToSet").Text = "915000");
			Click("btnSetToRegionOpMode_Click");
			Click("btnSetHopTime_Click", () => C<ComboBox>("cbxFreqHopTime").SelectedIndex = 2);
			Click("btnToggleDRM_Click");
			Click("btnSetSjcParameters_Click");
			Click("btnSetSelectParameters_Click", () => { C<ComboBox>("cbxInventoryMode").SelectedIndex = 1; C<ComboBox>("cbxNumberOfPreselects").SelectedIndex = 2; });
			// An off time of 70000 is rejected ("Pulse off time is not a valid number."); 500 is
			// then accepted.
			Click("btnSetRandomDataPulseTime_Click", () => { C<TextBox>("txtRandPulseOnTime").Text = "1000"; C<TextBox>("txtRandPulseOffTime").Text = "70000"; });
			Shows("Pulse off time is not a valid number.");
			Click("btnSetRandomDataPulseTime_Click", () => C<TextBox>("txtRandPulseOffTime").Text = "500");
			Click("btnTransmitRandomData_Click", () => C<TextBox>("txtXmitRandomDataDuration").Text = "100");
			Click("btnStopModulation_Click");
			Click("btnTurnCWOn_Click");
			Click("btnTurnCWOff_Click");
			Click("btnSetPortTestConfiguration_Click");
			Assert.Equal("DRM Is On", ui.OnForm(() => C<Label>("lblDrmState").Text));
			// The two select-parameter indexes set earlier must still be selected after all the
			// later commands.
			Assert.Equal(new[] { 1, 2 }, ui.OnForm(() => new[] { C<ComboBox>("cbxInventoryMode").SelectedIndex, C<ComboBox>("cbxNumberOfPreselects").SelectedIndex }));
			Shows("Setting Frequency Hop Time succeeded", "Frequency Hop Time: 200", "Set Sjc Parameters succeeded", "Command 0x84 succeeded", "Command 0x8B succeeded", "Modulation stopped.", "CW Setting is On", "CW Setting is Off", "Command 0x80 succeeded");
		}

		[Fact]
		public void RegistersAndModuleCommands()
		{
			ReaderSim.Sim sim = Reader("127.0.0.96");
			// The simulator will report 26 as its extended error code, which is 0x1A and shows as
			// "Extended Error Code: 0x001A".
			sim.Store["ExtendedErrorCode"] = 26;
			// Writes 5C to register 1A; the read that follows must show 5C in lbl5980ValueRead.
			Click("btnWrite5980Register_Click", () => { C<TextBox>("txt5980Register").Text = "1A"; C<TextBox>("txt5980ValueToWrite").Text = "5C"; });
			Click("btnRead5980Register_Click");
			// "1G" is not hex, so the read is refused with the register-id message.
			Click("btnRead5980Register_Click", () => C<TextBox>("txt5980Register").Text = "1G");
			Click("btnReprogram23880_Click");
			// The expected read value "5" is A5 masked with 0F.
			Click("btnWriteEthChipRegister_Click", () => { C<TextBox>("txtEthChipRegister").Text = "10"; C<TextBox>("txtEthChipWriteMask").Text = "0F"; C<TextBox>("txtEthChipWriteValue").Text = "A5"; });
			Click("btnReadEthChipRegister_Click");
			Click("btnReadMtiRegister_Click", () => { C<TextBox>("txtMtiCommandCode").Text = "02"; C<TextBox>("txtItemIndex").Text = "01-0A"; });
			Click("btnGetFirmwareInfo_Click", () => { C<ComboBox>("cbxSubsystemID").SelectedIndex = 1; C<TextBox>("txtSubcommandID").Text = "03"; });
			Click("btnGetExtendedErrorCode_Click");
			Click("btnClearExtendedErrorCode_Click");
			Shows("Write5980 Register succeeded", "Improperly formatted register id. Please enter a hex value", "Reprogram23880 S R A M succeeded",
				"Write Ethernet Register succeeded", "Extended Error Code: 0x001A", "Clear Module Extended Error Code succeeded");
			// Only slices are compared: five characters from position 15 of the MTI contents, and
			// the first five of the firmware info ("01-03", subsystem index 1 and subcommand 03).
			Assert.Equal(new[] { "5C", "5", "02-00", "01-03" }, ui.OnForm(() => new[] { C<Label>("lbl5980ValueRead").Text, C<Label>("lblEthRegReadValue").Text,
				C<Label>("lblMtiRegisterContents").Text.Substring(15, 5), C<Label>("lblFirmwareStateInfo").Text.Substring(0, 5) }));
			Click("btnSetActiveAntenna_Click", () => C<TextBox>("txtSetActiveAntenna").Text = "2");
			Click("btnGetActiveAntenna_Click");
			Assert.Equal("2", ui.OnForm(() => C<Label>("lblGetActiveAntenna").Text));
			Click("btnSetModuleEnabledState_Click");
			Click("btnResetI2CBus_Click");
			Click("btnTestWDT_Click");
			Click("btnSendBogusMessage_Click", () => C<TextBox>("txtInvalidCommandCode").Text = "NoSuchCommand");
			Shows("Set Module Enabled State succeeded", "Reset I2 C Bus succeeded", "Test Watch Dog Timer succeeded", "Check Bogus Message Correct Response succeeded");
		}

		[Fact]
		public void BaudRateMemoryAndHttp()
		{
			Reader("127.0.0.97");
			// Index 2 is set, then 0 is selected before the get, so the reply must bring the
			// selection back to 2 ("Baud Rate: 460800").
			Click("btnSetBaudRate_Click", () => C<ComboBox>("cbxNewBaudRate").SelectedIndex = 2);
			Click("btnGetBaudRate_Click", () => C<ComboBox>("cbxNewBaudRate").SelectedIndex = 0);
			// Reads four bytes; the simulator answers 00-01-02-03.
			Click("btnGetMemoryContents_Click", () => { C<TextBox>("txtStartAddress").Text = "0x9D050000"; C<NumericUpDown>("nudMemoryByteCount").Value = 4; });
			// "zz" is not an address; the expected lines include "Bad Address".
			Click("btnGetMemoryContents_Click", () => C<TextBox>("txtStartAddress").Text = "zz");
			// The request ends with a blank line (two CRLF pairs); the response box must hold the
			// status line and the page body.
			Click("btnSendHttpMessage_Click", () => C<TextBox>("txtHttpRequest").Text = "GET / HTTP/1.0\r\n\r\n");
			Shows("Set Baud Rate succeeded", "Baud Rate: 460800", "Bad Address", "Input string was not in a correct format.");
			Assert.Equal(2, ui.OnForm(() => C<ComboBox>("cbxNewBaudRate").SelectedIndex));
			Assert.Equal("00-01-02-03", ui.OnForm(() => C<TextBox>("txtMemoryContents").Text.Trim()));
			ui.WaitText(C<TextBox>("txtHttpResponse"), "HTTP/1.1 200 OK");
			ui.WaitText(C<TextBox>("txtHttpResponse"), "<html><body>Bench97 (SE24370) B.23.01.11.51: /</body></html>");
		}

		[Fact]
		public void AutoSensSettingsStartAndStop()
		{
			ReaderSim.Sim sim = Reader("127.0.0.98");
			Click("btnSetDateTime_Click");
			Click("btnSetConnectionInfo_Click", () => C<TextBox>("txtConnectionURL").Text = "tcp://127.0.0.98:6000");
			Click("btnSetAutoSensProgram_Click", () => C<TextBox>("txtAutoSensProgram").Text = "i,l,65;r,b,0,66");
			Click("btnSetAutoSensStartupState_Click", () => C<CheckBox>("chkAutoSensStartupState").Checked = true);
			// The date checks use today's local date in yyyy-MM-dd form.
			Shows("Reader Date/Time = " + DateTime.Now.ToString("yyyy-MM-dd"), "Connection string: tcp://127.0.0.98:6000", "AutoSens Program => i,l,65;r,b,0,66");
			Assert.StartsWith("Current Setting: " + DateTime.Now.ToString("yyyy-MM-dd "), ui.OnForm(() => C<Label>("lblCurrentDateTime").Text));
			Assert.True(ui.OnForm(() => C<CheckBox>("chkAutoSensStartupState").Checked));
			Click("btnStartAutoSens_Click");
			Shows("AutoSens Mode started");
			// Starting AutoSens moves the simulator into "AUT"; stopping returns it to "APP" and
			// disconnects.
			Assert.Equal("AUT", sim.OpMode);
			Click("btnStopAutomode_Click", () => C<ComboBox>("cbxAutoSensPauseInterval").SelectedIndex = 1);
			Shows("Stopping AutoSens...", "Disconnecting from 127.0.0.98 ...", "'Bench98' Disconnected");
			Assert.Equal("APP", sim.OpMode);
		}
	}
}

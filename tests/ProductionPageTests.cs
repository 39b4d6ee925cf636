using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using rfid_console;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The configuration jobs behind the Production and EPIC passwords, each on the selected reader (a
	/// ReaderSim on 127.0.0.11x): the pages are opened as their handlers leave them once the check has
	/// passed, the value set is sent, and reading the reader's setup again shows it.
	/// </summary>
	[Collection("Console form")]
	public class ProductionPageTests : ConsolePageTests
	{
		/// <summary>
		/// Runs every form access on the form's thread through OnForm; also opens views, selects
		/// readers and answers file dialogs.
		/// </summary>
		private readonly FormDriver ui;

		public ProductionPageTests(ConsoleFormFixture console) : base(console)
		{
			ui = new FormDriver(console);
		}

		/// <summary>Starts a reader on ip, opens the Production view and selects the reader.</summary>
		private ReaderSim.Sim Start(string ip, Action<ReaderSim.Sim> setup = null, string version = "B.23.01.11.51")
		{
			ReaderSim.Sim sim = new ReaderSim.Sim(new Dictionary<string, string> { { "ip", ip }, { "mac", "00:1A:2B:00:01:" + int.Parse(ip.Split('.')[3]).ToString("X2") }, { "version", version } });
			// setup runs before Start so Temperature or Store values are already in place when the
			// view opens and the reader is selected.
			setup?.Invoke(sim);
			sim.Start();
			// The simulator is listening before the reader is selected, since selecting it talks
			// to the reader.
			ui.OpenView(f => new ProductionView(f));
			ui.SelectReader(ip);
			return sim;
		}

		private void Stop(ReaderSim.Sim sim)
		{
			// Returns the shared form to the Standard view while the simulator is still running,
			// then frees its address.
			ui.OpenView(f => new StandardView(f));
			sim.Stop();
		}

		/// <summary>
		/// Setting Checked in code raises CheckedChanged just as a click would, so any handler
		/// wired to the box runs too.
		/// </summary>
		private void Check(string box, bool on) => ui.OnForm(() => { Find<CheckBox>(box).Checked = on; });

		/// <summary>
		/// Reads all the named boxes in one call on the form's thread and returns their states in
		/// the order given.
		/// </summary>
		private bool[] Checked(params string[] boxes) => ui.OnForm(() => boxes.Select(b => Find<CheckBox>(b).Checked).ToArray());

		[Fact]
		public void ModuleTemperatureReturnLossAndProfileTime()
		{
			ReaderSim.Sim sim = Start("127.0.0.110", s => { s.Temperature = 70.0; s.Store["ProfileTime"] = 1234; });
			try
			{
				Press("btnCheckTemperature");
				Assert.Equal("70.00", Text("lblModuleTemp"));
				// 70 gives a yellow background, while 80 further down gives red, so the colour
				// follows the reading.
				Assert.Equal(Color.Yellow, ui.OnForm(() => Find<Label>("lblModuleTemp").BackColor));
				// a reading outside 20 to 90 degrees is not shown
				sim.Temperature = 95.0;
				// The 95.0 reading leaves the earlier 70.00 in place rather than blanking the
				// label.
				Press("btnCheckTemperature");
				Assert.Equal("70.00", Text("lblModuleTemp"));
				sim.Temperature = 80.0;
				Press("btnCheckTemperature");
				// Both the page label and lblModTempReadPage take the same accepted reading.
				Assert.Equal(new[] { "80.00", "80.00" }, new[] { "lblModuleTemp", "lblModTempReadPage" }.Select(Text));
				Assert.Equal(Color.Red, ui.OnForm(() => Find<Label>("lblModTempReadPage").BackColor));

				// port 1 is in the reader's sequence, port 0 has no antenna
				ui.OnForm(() => { Find<ComboBox>("cbxPortLossAntennaNumber").SelectedIndex = 1; });
				// The message calls index 1 "Ant 2", so the combo index counts from zero and the
				// message counts from one; the simulator answers -18.5 here and -0.8 for index 0.
				Press("btnGetReturnLoss");
				Assert.Equal("-18.5", Text("txtPortReturnLoss"));
				Assert.Contains("Reading port return loss for Ant 2.", ui.OnForm(() => Form.txtEngineeringMessages.Text));
				ui.OnForm(() => { Find<ComboBox>("cbxPortLossAntennaNumber").SelectedIndex = 0; });
				Press("btnGetReturnLoss");
				Assert.Equal("-0.8", Text("txtPortReturnLoss"));

				Press("btnGetProfileTime");
				// The Store holds 1234 and the box shows 123.4, so the value is displayed divided
				// by ten.
				Assert.Equal("123.4", Text("txtProfileTime"));
			}
			finally
			{
				Stop(sim);
			}
		}

		[Fact]
		public void BootloaderPortGetAndSet()
		{
			ReaderSim.Sim sim = Start("127.0.0.111");
			try
			{
				// Selecting the reader has already filled the bootloader port and version; no Get
				// has been pressed yet.
				Assert.Equal(new[] { "3986", "V2.5" }, new[] { "txtBLPortNumber", "lblBLVersionNumber" }.Select(Text));
				Type("txtBLPortNumber", "4001");
				Press("btnSetBLPortNumber");
				Assert.Contains("Set Bootloader Port Number succeeded", Messages);
				// The port reaches the reader's Store as an integer, not as text.
				Assert.Equal(4001, (int)sim.Store["BootloaderPortNumber"]);
				// The box is emptied first, so "4001" after Get can only have come from the
				// reader.
				Type("txtBLPortNumber", "");
				Press("btnGetBLPortNumber");
				Assert.Contains("Getting Bootloader Port Info using 127.0.0.111", Messages);
				Assert.Equal("4001", Text("txtBLPortNumber"));

				Type("txtBLPortNumber", "70000");
				// 70000 is above 65535, so the click yields only this warning and the Store keeps
				// 4001.
				Assert.Equal(new[] { "Please input an integer between 0 to 65535 only." }, Press("btnSetBLPortNumber"));
				Assert.Equal(4001, (int)sim.Store["BootloaderPortNumber"]);
			}
			finally
			{
				// Puts the box back to the simulator's starting value before the view changes.
				Type("txtBLPortNumber", "3986");
				Stop(sim);
			}
		}

		/// <summary>Selects the EPIC page as its tab handler leaves it after a good password (nothing is remembered).</summary>
		private void ShowEpicPage()
		{
			ui.OnForm(() =>
			{
				// The form's private page-change handler is rebuilt by reflection for the same
				// form instance and method; such a delegate compares equal to the one the form
				// wired in, which is what lets -= detach it. While it is detached, selecting
				// tpgEPIC skips the password check. It is attached again afterwards so the form
				// behaves as before.
				EventHandler check = (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Form,
					typeof(SensArray).GetMethod("tabctlConfigurationPages_SelectedIndexChanged", BindingFlags.NonPublic | BindingFlags.Instance));
				Form.tabctlConfigurationPages.SelectedIndexChanged -= check;
				// The Configure tab is selected first so that the EPIC page inside it can be
				// shown.
				Form.tabctlTopLevel.SelectedTab = Find<TabPage>("tpgConfigure");
				Form.tabctlConfigurationPages.SelectedTab = Form.tpgEPIC;
				Form.tabctlConfigurationPages.SelectedIndexChanged += check;
			});
		}

		[Fact]
		public void EpicStateAfecModeAndReaderCustomerKey()
		{
			// Each run gets its own temp folder under a fresh GUID. It holds a short key file and
			// one of 513 bytes, one byte over the 512 the handlers accept.
			string dir = Path.Combine(Path.GetTempPath(), "i8p-keys-" + Guid.NewGuid().ToString("N")), key = Path.Combine(dir, "key.dat"), big = Path.Combine(dir, "big.dat");
			Directory.CreateDirectory(dir);
			File.WriteAllText(key, "Customer SU000112, Codec SC0112");
			File.WriteAllText(big, new string('k', 513));
			ReaderSim.Sim sim = Start("127.0.0.112");
			try
			{
				ShowEpicPage();
				Assert.Equal("Enable EPIC in Reader", Text("btnToggleEpicActiveState"));
				// The AFEC mode chosen before enabling is what the reread shows afterwards: "2"
				// for index 2.
				ui.OnForm(() => { Find<ComboBox>("cbxAfecMode").SelectedIndex = 2; });
				Press("btnToggleEpicActiveState");
				Assert.Contains("Set Epic Mode succeeded", Messages);
				Assert.Equal(new[] { "EPIC Enabled in Reader", "Disable EPIC in Reader", "Customer Key Not Loaded", "2" },
					new[] { "lblEpicActiveState", "btnToggleEpicActiveState", "lblCustomerKeyStatus", "cbxAfecMode" }.Select(Text));
				Assert.True((bool)sim.Store["EpicInfo"]["epicEnabled"]);

				ui.OnForm(() => { Find<ComboBox>("cbxAfecMode").SelectedIndex = 3; });
				Press("btnSetEpicMode");
				Assert.Contains("Set Afec Mode succeeded", ui.OnForm(() => Form.txtEngineeringMessages.Text));
				// The combo is reset to 0 so that the later "3" can only come from reading the
				// reader.
				ui.OnForm(() => { Find<ComboBox>("cbxAfecMode").SelectedIndex = 0; });

				// a key file larger than 512 bytes is not taken; the reader refuses any other key (no key can pass)
				ui.Start("btnBrowseForReaderCustomerKeyFile_Click");
				ui.AnswerFile(big, "Open");
				ui.WaitText(Form.messageResult, "Invalid customer key file: too large.");
				Assert.Equal("", Text("txtCustomerKey"));
				ui.Start("btnBrowseForReaderCustomerKeyFile_Click");
				ui.AnswerFile(key, "Open");
				FormDriver.Until(() => Text("txtCustomerKey") == key, 10, "the key file chosen");
				// Cleared so that the next check sees only this click's output.
				ui.OnForm(() => Form.messageResult.Clear());
				Press("btnSetCustomerKey");
				Assert.Contains("Set Customer Key exception: Customer key not accepted.", Messages);
				// the status read again: the AFEC mode as set, the key not loaded
				Assert.Equal(new[] { "Customer Key Not Loaded", "3", "EPIC Enabled in Reader" }, new[] { "lblCustomerKeyStatus", "cbxAfecMode", "lblEpicActiveState" }.Select(Text));

				ui.OnForm(() => Form.messageResult.Clear());
				// Three bad names go through the same button: blank, a path that does not exist,
				// and the oversized file. Each adds one line, and blank lines are dropped before
				// comparing.
				foreach (string file in new[] { "", Path.Combine(dir, "missing.dat"), big })
				{
					Type("txtCustomerKey", file);
					Press("btnSetCustomerKey");
				}
				Assert.Equal(new[] { "A non-blank customer key file name must be provided.", "The customer key file specified does not exist.", "Invalid customer key file: too large." },
					ui.OnForm(() => Form.messageResult.Lines.Where(line => line != "").ToArray()));

				// A second press of the same toggle disables EPIC, and the caption and the Store
				// flag both flip back.
				Press("btnToggleEpicActiveState");
				Assert.Equal(new[] { "EPIC Disabled in Reader", "Enable EPIC in Reader" }, new[] { "lblEpicActiveState", "btnToggleEpicActiveState" }.Select(Text));
				Assert.False((bool)sim.Store["EpicInfo"]["epicEnabled"]);
			}
			finally
			{
				ui.OnForm(() =>
				{
					Find<TextBox>("txtCustomerKey").Text = "";
					// ReaderCustomerKey is blanked and saved, since saved application settings
					// outlast this form.
					var settings = (System.Configuration.ApplicationSettingsBase)typeof(SensArray).Assembly.GetType("rfid_console.Properties.Settings").GetProperty("Default").GetValue(null);
					settings["ReaderCustomerKey"] = "";
					settings.Save();
					// Moves off tpgEPIC to the first configuration page.
					Form.tabctlConfigurationPages.SelectedIndex = 0;
				});
				Stop(sim);
				// Deleted recursively after the simulator stops, taking both key files with it.
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void PoeSwitchesReadingsAndCounts()
		{
			// Five counts: the first is shown as 48VDC and the rest as PoE Ch 0 to 3, as checked
			// at the end.
			ReaderSim.Sim sim = Start("127.0.0.113", s => s.Store["PoECounts"] = new JArray(3, 0, 1, 0, 2));
			try
			{
				string[] nc = { "chkNC1", "chkNC2", "chkNC3", "chkNC4" }, no = { "chkNO1", "chkNO2", "chkNO3", "chkNO4" }, pse = { "chkPSE1", "chkPSE2", "chkPSE3", "chkPSE4" };
				Press("btnGetPOESetup");
				// At first every NC box is on and every NO and PSE box is off, as the simulator
				// starts.
				Assert.Equal(new[] { true, true, true, true, false, false, false, false, false, false, false, false }, Checked(nc.Concat(no).Concat(pse).ToArray()));

				Check("chkPSE1", true);
				Check("chkPSE4", true);
				Press("btnUpdatePseSetup");
				// One byte per port: 3 where PSE is checked and 0 where it is not.
				Assert.Equal(new byte[] { 3, 0, 0, 3 }, sim.Store["PseSwitches"].ToObject<byte[]>());
				// the powered ports' current and voltage, port 4 too
				Assert.Equal(new[] { "0.120", "0.000", "0.000", "0.150", "48.0", "0.0", "0.0", "48.0" },
					new[] { "txtPSE_I1", "txtPSE_I2", "txtPSE_I3", "txtPSE_I4", "txtPSE_V1", "txtPSE_V2", "txtPSE_V3", "txtPSE_V4" }.Select(Text));

				Check("chkNC2", false);
				Press("btnUpdateNCSetup");
				// The NC byte is inverted: NC1, NC3 and NC4 are still checked and send 0, while
				// the unchecked NC2 sends 1. NO is not inverted, so checking NO3 sends 1 below.
				Assert.Equal(new byte[] { 0, 1, 0, 0 }, sim.Store["NcSwitches"].ToObject<byte[]>());
				Check("chkNO3", true);
				Press("btnUpdateNOSetup");
				Assert.Equal(new byte[] { 0, 0, 1, 0 }, sim.Store["NoSwitches"].ToObject<byte[]>());

				// All twelve boxes are cleared so the Get must restore each state from the reader:
				// NC2 off, NO3 on, PSE1 and PSE4 on.
				foreach (string box in nc.Concat(no).Concat(pse))
					Check(box, false);
				Press("btnGetPOESetup");
				Assert.Equal(new[] { true, false, true, true, false, false, true, false, true, false, false, true }, Checked(nc.Concat(no).Concat(pse).ToArray()));

				Press("btnGetPoECounts");
				Assert.Contains("48VDC: 3" + Environment.NewLine + "PoE Ch 0: 0" + Environment.NewLine + "PoE Ch 1: 1" + Environment.NewLine + "PoE Ch 2: 0" + Environment.NewLine + "PoE Ch 3: 2",
					ui.OnForm(() => Form.txtEngineeringMessages.Text));
			}
			finally
			{
				// Clears all twelve boxes on the shared form, whether or not the test got as far
				// as setting them.
				foreach (string box in new[] { "chkNC1", "chkNC2", "chkNC3", "chkNC4", "chkNO1", "chkNO2", "chkNO3", "chkNO4", "chkPSE1", "chkPSE2", "chkPSE3", "chkPSE4" })
					Check(box, false);
				Stop(sim);
			}
		}

		[Fact]
		public void TwentyFourVoltOutputAndTemperatureAlerts()
		{
			// the 24 V control shows for a UHF module (no module letter A, B or C)
			ReaderSim.Sim sim = Start("127.0.0.114", version: "U.23.01.11.51");
			try
			{
				Check("chk24VState", true);
				Check("chkActivateOnStartup", true);
				Press("btnUpdate24V");
				Assert.Contains("Set24 V Configuration succeeded", Messages);
				// 24VStatus holds the output state first, then the startup flag: true,true here,
				// and true,false after unchecking chkActivateOnStartup.
				Assert.Equal(new[] { true, true }, sim.Store["24VStatus"].ToObject<bool[]>());
				Check("chkActivateOnStartup", false);
				Press("btnUpdate24V");
				Assert.Equal(new[] { true, false }, sim.Store["24VStatus"].ToObject<bool[]>());

				string[] alerts = { "txtNotificationInterval", "txtAlertInterval", "txtWarningThreshold", "txtAlertThreshold" };
				Type("txtNotificationInterval", "10");
				Type("txtAlertInterval", "30");
				Type("txtWarningThreshold", "65.5");
				Type("txtAlertThreshold", "85.25");
				Press("btnUpdateTempAlerts");
				// Intervals are stored as whole numbers and thresholds with their decimals; read
				// back, 65.5 is displayed as "65.50".
				Assert.Equal(new[] { 10.0, 30, 65.5, 85.25 }, new[] { "notificationInterval", "alertInterval", "warningThreshold", "alertThreshold" }.Select(k => (double)sim.Store["TemperatureNotificationSettings"][k]));
				Assert.Equal(new[] { "10", "30", "65.50", "85.25" }, alerts.Select(Text));

				// a bad number sends nothing
				Type("txtAlertInterval", "70000");
				Assert.Equal(new[] { "One of the Temperature Notification settings was not a valid number." }, Press("btnUpdateTempAlerts"));
				// alertInterval keeps the 30 from the earlier send.
				Assert.Equal(30, (int)sim.Store["TemperatureNotificationSettings"]["alertInterval"]);

				// The controls are blanked and the reader selected again, so the values shown
				// after can only come from reading the reader.
				Check("chk24VState", false);
				foreach (string box in alerts)
					Type(box, "");
				ui.SelectReader("127.0.0.114");
				Assert.Equal(new[] { true, false }, Checked("chk24VState", "chkActivateOnStartup"));
				Assert.Equal(new[] { "10", "30", "65.50", "85.25" }, alerts.Select(Text));
			}
			finally
			{
				Check("chk24VState", false);
				// The private currentView is given the B module's field visibility back, with the
				// version Start uses by default, because this test's U firmware changed which
				// controls show.
				ui.OnForm(() => ((rfid_console.View)typeof(SensArray).GetField("currentView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form))
					.SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE.Type_SensArraySeB61Mux, "B.23.01.11.51"));
				Stop(sim);
			}
		}
	}
}

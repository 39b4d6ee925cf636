/*
 * Exercises the console form's reader configuration pages end to end against simulated readers,
 * each test on its own loopback address. Each test starts a ReaderSim.Sim, waits for its row in
 * the reader list and selects it, then sets controls, presses buttons through Press and checks
 * both the simulator's Store and the values shown after the setup is read again. Every touch of a
 * control goes through On, so it runs via the shared fixture's OnForm. Press and Select end with
 * Idle, so assertions only run once the active reader has no queued commands. Tests share one form
 * through the collection, so each one stops its simulator in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using rfid_console;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Drives the configuration pages of the shared console form on the selected reader: selects it as a
	/// click on its row does, presses buttons as a user would and answers their message boxes.
	/// </summary>
	public abstract class ConsolePageTests
	{
		/// <summary>
		/// Shared fixture for the whole "Console form" collection, so every test drives the same
		/// SensArray instance.
		/// </summary>
		protected readonly ConsoleFormFixture console;

		protected ConsolePageTests(ConsoleFormFixture console)
		{
			this.console = console;
		}

		protected SensArray Form => console.Form;

		protected ListViewItem Row(string ip) => ReaderListAndViewTests.Row(Form, ip);

		/// <summary>Reads the reader's setup again, as a click on its row does.</summary>
		protected void Select(string ip)
		{
			On(() => ReaderListAndViewTests.ClickRow(Form, ip));
			Idle();
		}

		/// <summary>
		/// Runs work through the fixture's OnForm and hands back its result; every read or write of
		/// a control in these tests goes through here.
		/// </summary>
		protected T On<T>(Func<T> work) => console.OnForm(work);

		/// <summary>
		/// Action form of On; it returns a dummy 0 only because OnForm takes a Func.
		/// </summary>
		protected void On(Action work) => console.OnForm(() => { work(); return 0; });

		/// <summary>Waits until the active reader has run every queued command (its replies are shown synchronously).</summary>
		protected void Idle()
		{
			// activeReaderIndex is private, so it is read by reflection on every poll; this picks
			// up a change of active reader between presses.
			FieldInfo index = typeof(SensArray).GetField("activeReaderIndex", BindingFlags.NonPublic | BindingFlags.Instance);
			// Polls IsBusy on the active entry of readerCollection until it reports false, with 8
			// as the limit passed to FormDriver.Until; the failure text names what was awaited.
			FormDriver.Until(() => On(() => !Form.readerCollection[(int)index.GetValue(Form)].IsBusy()), 8, "the reader is idle");
			// One last empty call through OnForm once the reader is idle, before the caller goes
			// on to read controls.
			On(() => 0);
		}

		/// <summary>
		/// Single throws unless exactly one control in the whole tree has this name, so a misspelt
		/// or duplicated name fails the test at once.
		/// </summary>
		protected T Find<T>(string name) where T : Control => On(() => (T)Form.Controls.Find(name, true).Single());

		/// <summary>Shows the pages that hold the button, clicks it, answers OK to any question it asks and waits for the replies.</summary>
		protected List<string> Press(string button, string answer = "OK")
		{
			// Collects the text of every dialog answered during the click; tests check it for the
			// confirmation questions the button asks.
			List<string> asked = new List<string>();
			On(() =>
			{
				// A Windows Forms timer created on the form thread keeps ticking while a modal
				// dialog runs its own message loop inside PerformClick, which is the only way the
				// dialog can be answered before the click returns.
				System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer { Interval = 100 };
				answering.Tick += (s, e) =>
				{
					// Every open modal form other than the console counts as a dialog; ToList
					// copies the set first, because clicking a button closes the dialog and
					// changes Application.OpenForms during the loop.
					foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Modal).ToList())
					{
						// Reads the private msgbox_text field when the dialog type has one and
						// falls back to the window caption, so plain forms are recorded too.
						asked.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) ?? dialog.Text);
						// Button captions are compared with their '&' mnemonic removed, so "&No"
						// matches "No"; when no button matches, the dialog stays open and is
						// offered again on the next tick.
						dialog.Controls.OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == answer)?.PerformClick();
					}
				};
				answering.Start();
				Button b = (Button)Form.Controls.Find(button, true).Single();
				// Walks up from the button and selects every enclosing tab page in its tab
				// control, because a control on a hidden page reports Visible as false.
				for (Control c = b; c.Parent != null; c = c.Parent)
				{
					if (c is TabPage page && c.Parent is TabControl tabs)
						tabs.SelectedTab = page;
				}
				// Fails with the button name when the button is hidden or disabled, instead of
				// clicking a control the user could not reach.
				Assert.True(b.Visible && b.Enabled, button + " can be clicked");
				b.PerformClick();
				// Disposed only after PerformClick returns, so any dialog opened by the click has
				// already been answered.
				answering.Dispose();
			});
			// Idle runs after the form-thread work, so the returned questions and the shown
			// replies belong to this press.
			Idle();
			return asked;
		}

		/// <summary>
		/// Text of the messageResult box on the form, where most tests look for success and
		/// validation messages.
		/// </summary>
		protected string Messages => On(() => Form.messageResult.Text);

		protected void Type(string box, string text) => On(() => Form.Controls.Find(box, true).Single().Text = text);

		protected void Choose(string combo, int index) => On(() => ((ComboBox)Form.Controls.Find(combo, true).Single()).SelectedIndex = index);

		protected string Text(string name) => On(() => Form.Controls.Find(name, true).Single().Text);
	}

	/// <summary>
	/// The reader configuration pages of the console, each driven on the selected reader (a ReaderSim
	/// on 127.0.0.8x): the value set is sent, and reading the reader's setup again shows it.
	/// </summary>
	[Collection("Console form")]
	public class ConfigurationTests : ConsolePageTests
	{
		public ConfigurationTests(ConsoleFormFixture console) : base(console)
		{
		}

		/// <summary>Starts a reader on ip, waits for its row and selects it as a left click on the row does.</summary>
		private ReaderSim.Sim Start(string ip, Action<ReaderSim.Sim> setup = null)
		{
			ReaderSim.Sim sim = new ReaderSim.Sim(new Dictionary<string, string> { { "ip", ip }, { "mac", "00:1A:2B:00:00:" + ip.Split('.')[3] } });
			// setup changes the simulator's Store before Start, so the first setup the form reads
			// already holds these values.
			setup?.Invoke(sim);
			sim.Start();
			FormDriver.Until(() => On(() => Row(ip) != null), 8, "the reader is listed");
			Select(ip);
			return sim;
		}

		[Fact]
		public void RfPowerPerAntennaAndModuleTemperature()
		{
			ReaderSim.Sim sim = Start("127.0.0.80");
			try
			{
				// Four different values, one per antenna, so a value sent to the wrong port would
				// show in the comparison.
				decimal[] power = { 27.5m, 20m, 12.5m, 31m };
				On(() =>
				{
					for (int i = 0; i < 4; i++)
						Find<NumericUpDown>("nudReadPower" + (i + 1)).Value = power[i];
				});
				Press("btnUpdatePowerSettings");
				Assert.Contains("Set Antenna Power Settings succeeded", Messages);
				// The single press stores the same four values as both read and write power.
				Assert.Equal(new[] { 27.5, 20, 12.5, 31 }, sim.Store["PowerSettings"]["readPower"].ToObject<double[]>());
				Assert.Equal(new[] { 27.5, 20, 12.5, 31 }, sim.Store["PowerSettings"]["writePower"].ToObject<double[]>());
				// nudReadPower2 is changed on screen only; the reselect must put 20 back from the
				// reader for the next assertion to pass.
				On(() => Find<NumericUpDown>("nudReadPower2").Value = 5);
				Select("127.0.0.80");
				Assert.Equal(power, On(() => Enumerable.Range(1, 4).Select(i => Find<NumericUpDown>("nudReadPower" + i).Value).ToArray()));
				// the module temperature read with the setup
				Assert.InRange(double.Parse(Text("lblModTempReadPage")), 35.0, 37.0);
				// The module temperature label is expected to be green for the simulator's
				// reading.
				Assert.Equal(Color.Green, On(() => Find<Label>("lblModuleTemp").BackColor));
			}
			finally
			{
				sim.Stop();
			}
		}

		private Color Lamp(int port) => On(() => Find<Label>("lblStatusAnt" + port).BackColor);

		[Fact]
		public void AntennaSequenceDwellTimeAndLamps()
		{
			// ports 0 and 1 (Ant 1, Ant 2) are cabled
			ReaderSim.Sim sim = Start("127.0.0.81", s => s.Store["AntennaConnections"] = new JArray(true, true, false, false));
			try
			{
				// Index 2 of numOfAntInSeq is shown as "3" after the reselect, so three cbxSeq
				// boxes take part in the sequence.
				Choose("numOfAntInSeq", 2);
				Choose("cbxSeq1", 1);
				Choose("cbxSeq2", 2);
				Choose("cbxSeq3", 0);
				Type("txtAntennaDwellTime", "250");
				Press("btnUpdateAntennaSequence");
				// The cbxSeq indices are stored as they are; index 1 is shown back as "Ant 2",
				// index 2 as "Ant 3" and index 0 as "Ant 1".
				Assert.Equal(new[] { 1, 2, 0 }, sim.Store["AntennaReadSequence"].ToObject<int[]>());
				Assert.Equal(new[] { 250, 500 }, sim.Store["ReadGapTimes"].ToObject<int[]>());
				// Ports 0 and 1 are cabled and in the sequence (green), port 2 is in the sequence
				// with no antenna (red) and port 3 is not in the sequence (silver).
				Assert.Equal(new[] { Color.Green, Color.Green, Color.Red, Color.Silver }, Enumerable.Range(0, 4).Select(Lamp));
				// the sequenced port without an antenna is reported when reading starts; No keeps it from reading
				Assert.Contains("The current antenna sequence includes a port without an antenna connected. Do you wish to continue reading?", Press("btnReadContinuous", "No"));
				// The button caption stays "Read", so answering No did not start reading.
				Assert.Equal("Read", Text("btnReadContinuous"));

				Select("127.0.0.81");
				// Every control is first changed by hand above, and the reselect must give back
				// the reader's values.
				Assert.Equal(new[] { "3", "Ant 2", "Ant 3", "Ant 1", "250" }, new[] { "numOfAntInSeq", "cbxSeq1", "cbxSeq2", "cbxSeq3", "txtAntennaDwellTime" }.Select(Text));
				Assert.Equal(new[] { Color.Green, Color.Green, Color.Red, Color.Silver }, Enumerable.Range(0, 4).Select(Lamp));

				// a shorter sequence: the removed ports go back to white (connected) and silver
				Choose("numOfAntInSeq", 0);
				// 49 is one below the smallest read time the form accepts.
				Type("txtAntennaDwellTime", "49");
				Press("btnUpdateAntennaSequence");
				Assert.Contains("The read time must be a number >= 50 ms.", Messages);
				// The refused press leaves the earlier three-port sequence in the store.
				Assert.Equal(new[] { 1, 2, 0 }, sim.Store["AntennaReadSequence"].ToObject<int[]>());
				Type("txtAntennaDwellTime", "100");
				Press("btnUpdateAntennaSequence");
				Assert.Equal(new[] { 1 }, sim.Store["AntennaReadSequence"].ToObject<int[]>());
				// With the one-port sequence [1], port 0 is cabled but unused (white), port 1 is
				// in use (green), and ports 2 and 3 are silver.
				Assert.Equal(new[] { Color.White, Color.Green, Color.Silver, Color.Silver }, Enumerable.Range(0, 4).Select(Lamp));
				// nothing left to report when reading starts
				Assert.False(On(() => (bool)typeof(SensArray).GetField("badAntennaSelection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)));
			}
			finally
			{
				sim.Stop();
			}
		}

		[Fact]
		public void InventoryFilterSetShownAndCleared()
		{
			ReaderSim.Sim sim = Start("127.0.0.82");
			try
			{
				Choose("cbxFilterMaskBank", 1);
				Type("txtFilterStartAddress", "32");
				Type("txtFilterMaskLength", "20");
				// Mask length 20 bits takes three bytes, so "3008" and "3" make 0x30 0x08 0x30;
				// the second box is shown back as "30".
				Type("txtFilterMask1", "3008");
				Type("txtFilterMask2", "3");
				Press("btnApplyInventoryFilter");
				JToken filter = sim.Store["InventoryFilter"];
				Assert.Equal(new[] { 1, 32, 20 }, new[] { "memoryBankId", "offsetFromStartOfMemoryBankInBits", "lengthOfFilterInBits" }.Select(k => (int)filter[k]));
				Assert.Equal(new byte[] { 0x30, 0x08, 0x30 }, filter["dataBits"].ToObject<byte[]>());
				// shown as the reader holds it
				Assert.Equal(new[] { "EPC", "32", "20", "3008", "30" }, new[] { "cbxFilterMaskBank", "txtFilterStartAddress", "txtFilterMaskLength", "txtFilterMask1", "txtFilterMask2" }.Select(Text));

				// bad hex sends nothing
				Type("txtFilterMask1", "30G8");
				// "30G8" is not hex, so the form reports an exception in the engineering messages
				// and the stored dataBits stay as before.
				Press("btnApplyInventoryFilter");
				Assert.StartsWith("Set Inventory Filter exception: ", On(() => Form.txtEngineeringMessages.Text));
				Assert.Equal(new byte[] { 0x30, 0x08, 0x30 }, sim.Store["InventoryFilter"]["dataBits"].ToObject<byte[]>());

				Choose("cbxFilterMaskBank", 0);
				Press("btnApplyInventoryFilter");
				// Choosing index 0 of cbxFilterMaskBank clears the filter, so the reader holds a
				// JSON null.
				Assert.Equal(JTokenType.Null, sim.Store["InventoryFilter"].Type);
			}
			finally
			{
				sim.Stop();
			}
		}

		[Fact]
		public void NetworkAddressHeartbeatAndLocator()
		{
			ReaderSim.Sim sim = Start("127.0.0.83");
			try
			{
				On(() => Find<RadioButton>("radStaticIP").Checked = true);
				Type("txtIPv4Address", "127.0.0.83");
				Type("txtNetmask", "255.255.0.0");
				Type("txtGateway", "127.0.0.254");
				Type("txtDNSServer", "127.0.0.53");
				Type("txtSensorPort", "5000");
				Press("btnSetIpv4Info");
				Assert.Contains("Set I Pv4 Settings succeeded", Messages);
				Assert.Equal("127.0.0.53", (string)sim.Store["IPv4Settings"]["ipv4DnsServer"]);

				Type("txtHBIP", "127.0.0.1");
				Type("txtHBPortNumber", "3988");
				Type("txtHBInterval", "2");
				Type("txtHeartbeatCount", "7");
				Press("btnSetHeartbeatInfo");
				Assert.Equal(new[] { 3988, 2, 7 }, new[] { "portNumber", "interval", "hbCount" }.Select(k => (int)sim.Store["HeartbeatSettings"][k]));

				Assert.Equal("Turn Locator On", Text("btnToggleLocatorSignal"));
				Press("btnToggleLocatorSignal");
				Assert.Equal(new[] { "On", "Turn Locator Off" }, new[] { "txtLocatorSignalStatus", "btnToggleLocatorSignal" }.Select(Text));
				Assert.True((bool)sim.Store["LocatorSignalState"]);

				// The simulator's Store is written directly rather than through the form, so the
				// reselect below shows that SNTP settings are read from the reader.
				sim.Store["SntpSettings"] = JObject.FromObject(new { sntpEnabled = true, sntpServer = "127.0.0.123" });   // as set on the reader before
				// Every field is blanked so that the values checked after Select can only have
				// come back from the reader.
				foreach (string box in new[] { "txtIPv4Address", "txtNetmask", "txtGateway", "txtDNSServer", "txtHBIP", "txtHBPortNumber", "txtHBInterval", "txtHeartbeatCount", "txtLocatorSignalStatus", "txtSntpServer" })
					Type(box, "");
				// The address mode is flipped on screen as well; the reselect must turn the static
				// radio button on again.
				On(() => Find<RadioButton>("radAutomaticIP").Checked = true);
				Select("127.0.0.83");
				Assert.Equal(new object[] { true, "127.0.0.123" }, On(() => new object[] { Find<CheckBox>("chkSntpEnabled").Checked, Find<TextBox>("txtSntpServer").Text }));
				Assert.Equal(new[] { "127.0.0.83", "255.255.0.0", "127.0.0.254", "127.0.0.53", "5000", "127.0.0.1", "3988", "2", "7", "On" },
					new[] { "txtIPv4Address", "txtNetmask", "txtGateway", "txtDNSServer", "txtSensorPort", "txtHBIP", "txtHBPortNumber", "txtHBInterval", "txtHeartbeatCount", "txtLocatorSignalStatus" }.Select(Text));
				Assert.True(On(() => Find<RadioButton>("radStaticIP").Checked));
				// Pressing again after the reload toggles the locator back, which shows the button
				// follows the state it was given.
				Press("btnToggleLocatorSignal");
				Assert.Equal("Off", Text("txtLocatorSignalStatus"));
				Assert.False((bool)sim.Store["LocatorSignalState"]);
			}
			finally
			{
				sim.Stop();
			}
		}

		[Fact]
		public void BadNetworkValuesAreRefused()
		{
			ReaderSim.Sim sim = Start("127.0.0.84");
			try
			{
				// DeepClone keeps a snapshot that later writes to the Store cannot change.
				JToken before = sim.Store["IPv4Settings"].DeepClone();
				foreach (var bad in new[] { ("txtIPv4Address", "127.0.0.300", "The IP Address is not valid."), ("txtNetmask", "255.255.0.256", "The Netmask is not valid."),
					("txtGateway", "gateway", "The Gateway IP Address is not valid."), ("txtDNSServer", "", "The DNS Server IP Address is not valid."),
					("txtSensorPort", "1023", "The communication port number must be between 1024 and 65535.") })
				{
					// Reselecting before each case brings back the reader's values in every field,
					// so only one field holds a bad value per press.
					Select("127.0.0.84");
					Type(bad.Item1, bad.Item2);
					Press("btnSetIpv4Info");
					Assert.Contains(bad.Item3, Messages);
					Assert.Contains("Setting IPv4 info failed.", Messages);
				}
				// None of the five refused presses changed the reader's IPv4 settings.
				Assert.True(JToken.DeepEquals(before, sim.Store["IPv4Settings"]));
				Type("txtHBIP", "127.0.0.1");
				Type("txtHBPortNumber", "80");
				Press("btnSetHeartbeatInfo");
				// Port 80 is below the allowed range of 1024 to 65535.
				Assert.Contains("The heartbeat port number must be between 1024 and 65535.", Messages);
				Assert.Equal(3988, (int)sim.Store["HeartbeatSettings"]["portNumber"]);
			}
			finally
			{
				sim.Stop();
			}
		}

		[Fact]
		public void ReaderIdentityErrorsRebootAndClock()
		{
			ReaderSim.Sim sim = Start("127.0.0.85", s => s.Store["ErrorList"] = new JArray(new JObject { ["when"] = 12, ["code"] = 0x0203, ["data1"] = 0x11, ["data2"] = 0x22 }));
			try
			{
				// The error code 0x0203 is shown in decimal as 515, and "when" 12 as eight digits.
				Assert.Contains("When: 00000012, Code: 515", Messages);
				// Surrounding spaces are trimmed before sending, so the reader stores "Dock 85".
				Type("txtReaderName", "  Dock 85  ");
				Press("btnSetReaderName");
				Assert.Contains("Set Reader Name succeeded", Messages);
				Assert.Equal("Dock 85", (string)sim.Store["ReaderName"]);
				// 32 characters is one more than the name may have.
				Type("txtReaderName", new string('x', 32));
				Press("btnSetReaderName");
				Assert.Contains("The reader name cannot be longer than 31 characters.", Messages);
				Choose("cbxReaderType", 3);
				Press("btnSetReaderType");
				Assert.Equal("SO21330", (string)sim.Store["ReaderType"]);
				// The list row only changes when a heartbeat carries the new name and model, so
				// both are polled together before reselecting.
				FormDriver.Until(() => On(() => Row("127.0.0.85").Text) == "Dock 85" && On(() => ((SensArrayProperties)Row("127.0.0.85").Tag).GetModelName()) == "SO21330", 8, "the heartbeat tells the new name and type");
				Select("127.0.0.85");
				Assert.Equal(new[] { "Dock 85", "SO21330" }, new[] { "txtReaderName", "lblModel" }.Select(Text));

				Press("btnGetReaderConfig");
				Assert.Equal(new[] { "4", "1", "4", "4", "Yes" }, new[] { "txtCfgNumAntennas", "txtCfgNumEthernetPorts", "txtCfgNumGPIs", "txtCfgNumGPOs", "txtHasDCInput" }.Select(Text));

				Press("btnShowNotifications");
				// Data 1 and Data 2 are shown as four hex digits: 0x11 becomes "0011" and 0x22
				// becomes "0022".
				Assert.Equal("When: 00000012, Code: 515, Data 1: 0011, Data 2: 0022", Messages.Trim());
				Press("btnClearNotificationList");
				Assert.Contains("Clear Error List succeeded", Messages);
				Press("btnShowNotifications");
				Assert.Contains("No errors logged.", Messages);

				// the clock read back, to the second: set at the press, so between a second before it and now
				DateTime pressed = DateTime.Now;
				Press("btnSetDateTime");
				string clock = Text("lblCurrentDateTime");
				Assert.StartsWith("Current Setting: ", clock);
				// "Current Setting: " is 17 characters long, so Substring(17) leaves the date and
				// time that ParseExact reads.
				Assert.InRange(DateTime.ParseExact(clock.Substring(17), "yyyy-MM-dd HH:mm:ss", null), pressed.AddSeconds(-1), DateTime.Now);
				Assert.InRange((double)sim.Store["ClockOffset"], -2.0, 2.0);

				// Waiting for more than two heartbeats makes the count after the reboot, at most
				// 1, a sign that the reader started again.
				FormDriver.Until(() => sim.HbCount > 2, 8, "a few heartbeats");
				Assert.Contains("Are you sure you want to reboot the device?", Press("btnReboot"));
				Assert.Contains("Rebooting 127.0.0.85", Messages);
				Assert.Contains("Reboot succeeded", Messages);
				Assert.True(sim.HbCount <= 1, "the reader restarted");
			}
			finally
			{
				sim.Stop();
			}
		}

		[Fact]
		public void Gen2ParametersAndLinkMode()
		{
			ReaderSim.Sim sim = Start("127.0.0.86");
			try
			{
				string[] combos = { "cbxAlgorithm", "cbxStartQ", "cbxMinQ", "cbxMaxQ", "cbxLinkFreq", "cbxTarget", "cbxAction", "cbxTruncate", "cbxGen2Session", "cbxQTarget", "cbxSel", "cbxDR", "cbxM", "cbxTRext" };
				// Non-zero indices in every combo box, so that resetting them all to 0 below shows
				// what the reselect restores.
				int[] chosen = { 1, 3, 2, 9, 5, 4, 3, 1, 2, 1, 3, 1, 2, 1 };
				for (int i = 0; i < combos.Length; i++)
					Choose(combos[i], chosen[i]);
				Press("btnSetGen2Params");
				Assert.Equal(new byte[] { 0x8F, 0x42, 0x9D, 0xED, 0, 0, 0, 0 }, sim.Store["Gen2Parameters"].ToObject<byte[]>());
				// SearchMode 1 follows cbxQTarget index 1; index 2 (A/B) gives 0 further down.
				Assert.Equal(1, (int)sim.Store["SearchMode"]);
				Choose("cbxLinkParameters", 1);
				Press("btnSetLinkParameters");
				// Index 1 of cbxLinkParameters is stored as the FAST search mode and is shown as
				// "Fast".
				Assert.Equal((int)RFID.Reader.SEARCH_MODE.FAST, (int)sim.Store["RFMode"]);

				// cbxLinkParameters is reset too, so its "Fast" after the reselect comes from the
				// reader.
				foreach (string combo in combos.Concat(new[] { "cbxLinkParameters" }))
					Choose(combo, 0);
				Select("127.0.0.86");
				Assert.Equal(chosen, On(() => combos.Select(c => Find<ComboBox>(c).SelectedIndex).ToArray()));
				Assert.Equal("Fast", Text("cbxLinkParameters"));

				// Q target A/B is the dual search mode
				Choose("cbxQTarget", 2);
				Press("btnSetGen2Params");
				Assert.Equal(0, (int)sim.Store["SearchMode"]);
				Select("127.0.0.86");
				Assert.Equal("A/B", Text("cbxQTarget"));

				// Expresso, with its parameters, on an M300 module: no heartbeat version gives one, and a version letter
				// other than A, B or C keeps the type the reader has, so the type is set as for such a reader
				sim.Version = "M.23.01.11.51";
				// The row's ReaderVersion only changes with a heartbeat, so the test waits for it
				// before touching the reader object.
				FormDriver.Until(() => On(() => ((SensArrayProperties)Row("127.0.0.86").Tag).FindItem("ReaderVersion")) == sim.Version, 8, "the new version's heartbeat");
				AsyncRFIDReader.AsyncReader reader = On(() => Form.readerCollection[(int)typeof(SensArray).GetField("activeReaderIndex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)]);
				// modType is set directly on the active AsyncReader, the entry of readerCollection
				// picked by the private activeReaderIndex.
				reader.modType = RFID.Reader.MODULE_TYPE.MODULE_M300;
				Choose("cbxLinkParameters", 2);
				// Choosing index 2 of cbxLinkParameters enables the tag population box.
				Assert.True(Find<TextBox>("txtTagPop").Enabled);
				Type("txtTagPop", "0");
				// A tag population of 0 is refused through a dialog, whose text Press returns.
				Assert.Contains("Invalid value for the estimated tag population." + Environment.NewLine + "Value must be positive number", Press("btnSetLinkParameters"));
				Type("txtTagPop", "1000");
				Type("txtAntennaDwellTime", "250");
				Press("btnSetLinkParameters");
				Assert.Equal(4, (int)sim.Store["RFMode"]);
				JObject expresso = (JObject)sim.Store["ExpressoModeParameters"];
				// phase1Time takes the tag population 1000 and antennaDwellTime takes the 250
				// typed into txtAntennaDwellTime.
				Assert.Equal(new[] { 1000.0, 250, 3, 1 }, new[] { "phase1Time", "antennaDwellTime", "ant", "aop" }.Select(key => (double)expresso[key]));
			}
			finally
			{
				sim.Stop();
			}
		}

		[Fact]
		public void GpsImuAndWiFiOfTheEngineeringModule()
		{
			ReaderSim.Sim sim = Start("127.0.0.89");
			// GPS and IMU data are put in the Store after Start; the form reads them only when the
			// Get buttons are pressed.
			sim.Store["GPSData"] = JObject.FromObject(new RFID.Reader.GPSData { latitude = 44.97412, longitude = -93.26011, altitude = 252.5, speed = 3.25, heading = 181.04, gpsTime = new DateTime(2026, 12, 14, 15, 4, 5, 670) });
			sim.Store["IMUData"] = JObject.FromObject(new RFID.Reader.IMUData { accelerometerX = 0.5m, accelerometerY = -1m, gyroscopeZ = 2.25m, temperature = 31.26m });
			// currentView is private and read by reflection, so the module-dependent pages can be
			// switched without a reader of that module type.
			rfid_console.View view = On(() => (rfid_console.View)typeof(SensArray).GetField("currentView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
			try
			{
				// the pages of the module type that has GPS and IMU
				On(() => view.SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING_NO_REGION, "C.21.02.01.01"));
				Press("btnGetGPSInfo");
				// Speed 3.25 is shown as "3.3" and heading 181.04 as "181.0", one decimal each,
				// while the position keeps its five decimals.
				Assert.Equal(new[] { "44.97412", "-93.26011", "252.5", "3.3", "181.0", "12/14/2026 3:04:05.67 PM", "44.97412" },
					new[] { "txtLatitude", "txtLongitude", "txtAltitude", "txtSpeed", "txtHeading", "txtGPSTime", "lblGPSLatitude" }.Select(Text));
				On(() => { Find<CheckBox>("chkLocation").Checked = true; Find<CheckBox>("chkSpeed").Checked = true; Find<NumericUpDown>("nudGPSRefreshRate").Value = 30; });
				Press("btnSetGPSConfig");
				// chkHeading is not ticked, so heading_enabled is stored as false next to the two
				// ticked options and the rate of 30.
				Assert.Equal(new object[] { true, false, true, 30 }, new object[] { (bool)sim.Store["GPSConfig"]["location_enabled"], (bool)sim.Store["GPSConfig"]["heading_enabled"], (bool)sim.Store["GPSConfig"]["speed_enabled"], (int)sim.Store["GPSConfig"]["refresh_rate"] });
				Assert.True(Find<Button>("btnSetGPSConfig").Enabled);   // back once the configuration was read again

				Press("btnGetIMUInfo");
				// IMU values get five decimals and the thermometer one (31.26 shows as "31.3");
				// accelerometer Z is not set in the data and shows "NA".
				Assert.Equal(new[] { "0.50000", "-1.00000", "NA", "2.25000", "31.3" }, new[] { "txtAccelerometerX", "txtAccelerometerY", "txtAccelerometerZ", "txtGyroscopeZ", "txtThermometer" }.Select(Text));
				// A reply flagged with readFailure blanks the fields to "--" and adds the failure
				// message.
				sim.Store["IMUData"] = JObject.FromObject(new RFID.Reader.IMUData { readFailure = true });
				Press("btnGetIMUInfo");
				Assert.Equal(new[] { "--", "--" }, new[] { "txtAccelerometerX", "txtThermometer" }.Select(Text));
				Assert.Contains("IMU sensor failure. Chip is probably not populated.", Messages);
				On(() => { Find<CheckBox>("chkGyroscope").Checked = true; Find<NumericUpDown>("nudImuRefreshRate").Value = 50; });
				Press("btnSetIMUConfig");
				// Only gyroscope is ticked here, so magnetometerEnabled is stored as false.
				Assert.Equal(new object[] { true, false, 50 }, new object[] { (bool)sim.Store["IMUConfig"]["gyroscopeEnabled"], (bool)sim.Store["IMUConfig"]["magnetometerEnabled"], (int)sim.Store["IMUConfig"]["refreshRate"] });

				// Wi-Fi (this module type's network page): join, the length and pairing checks, a refused passphrase, clear
				Type("txtSSID", "Dock-AP");
				Type("txtPassword", "dock-pass-1");
				Press("btnConnectWiFi");
				Assert.Contains("Set Wi Fi Configuration succeeded", Messages);
				Assert.Equal("Dock-AP", (string)sim.Store["WiFiNetwork"]);
				// 64 characters is one more than an access point name may have.
				Type("txtSSID", new string('s', 64));
				Press("btnConnectWiFi");
				Assert.Contains("The access point name cannot be longer than 63 characters.", Messages);
				Type("txtSSID", "");
				Press("btnConnectWiFi");
				Assert.Contains("The access point cannot be empty when a password is entered.", Messages);
				Type("txtSSID", "Dock-AP");
				// "short" passes the form's checks; the reader refuses it and the form shows the
				// retry message.
				Type("txtPassword", "short");
				Press("btnConnectWiFi");
				Assert.Contains("Make sure your SSID and Password are correct, then retry.", Messages);
				Type("txtSSID", "");
				Type("txtPassword", "");
				Press("btnConnectWiFi");
				// An empty SSID with an empty password clears the stored network.
				Assert.Equal("", (string)sim.Store["WiFiNetwork"]);
			}
			finally
			{
				// Puts the pages back for the other module type, because the form is shared with
				// the other tests of the collection.
				On(() => view.SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE.Type_SensArraySeB61Mux, "B.23.01.11.51"));
				sim.Stop();
			}
		}

		[Fact]
		public void GpoOutputsReadBackWithInputs()
		{
			// inputs 1 and 3 are high on the reader
			ReaderSim.Sim sim = Start("127.0.0.87", s => s.Store["GPIOs"] = 0x50);
			try
			{
				string[] boxes = { "chkGPO1", "chkGPO2", "chkGPO3", "chkGPO4", "chkGPI1", "chkGPI2", "chkGPI3", "chkGPI4" };
				// The initial check boxes follow the GPIO value 0x50 given to the simulator, with
				// only inputs 1 and 3 ticked.
				Assert.Equal(new[] { false, false, false, false, true, false, true, false }, On(() => boxes.Select(b => Find<CheckBox>(b).Checked).ToArray()));
				// chkGPI2 is ticked by hand as well; the read back shows it unticked again, so
				// inputs are never taken from the form.
				On(() => { Find<CheckBox>("chkGPO2").Checked = true; Find<CheckBox>("chkGPO4").Checked = true; Find<CheckBox>("chkGPI2").Checked = true; });
				Press("btnUpdateGPOs");
				// The stored value rises from 0x50 by 0x0A with the two outputs ticked, and the
				// input bits stay as the reader had them.
				Assert.Equal(0x5A, (int)sim.Store["GPIOs"]);
				// read back: the outputs as set, the inputs as the reader has them
				Assert.Equal(new[] { false, true, false, true, true, false, true, false }, On(() => boxes.Select(b => Find<CheckBox>(b).Checked).ToArray()));
				// Unticking on screen only; the reselect must show the output the reader still
				// holds.
				On(() => Find<CheckBox>("chkGPO2").Checked = false);
				Select("127.0.0.87");
				Assert.True(On(() => Find<CheckBox>("chkGPO2").Checked));
			}
			finally
			{
				sim.Stop();
			}
		}

		[Fact]
		public void ConfigurationSaveRestoreAndReset()
		{
			ReaderSim.Sim sim = Start("127.0.0.88");
			try
			{
				// chkKeepIPV4Setup is unticked before any of the save, restore or reset commands
				// below.
				On(() => Find<CheckBox>("chkKeepIPV4Setup").Checked = false);
				Type("txtReaderName", "Saved88");
				Press("btnSetReaderName");
				// Press returns the confirmation question, which is answered OK.
				Assert.Contains("Are you sure you want to save the current configuration?", Press("btnSaveCurrentConfiguration"));
				Assert.Contains("Save Current Configuration succeeded", Messages);
				Type("txtReaderName", "Changed88");
				Press("btnSetReaderName");
				Assert.Contains("Are you sure you want to restore the saved configuration?", Press("btnRestoreSavedConfig"));
				Assert.Contains("Restore Saved Configuration succeeded", Messages);
				// The restored name reaches the list row through a heartbeat, so the test waits
				// for it before reselecting.
				FormDriver.Until(() => On(() => Row("127.0.0.88").Text) == "Saved88", 8, "the heartbeat tells the name");
				Select("127.0.0.88");
				Assert.Equal("Saved88", Text("txtReaderName"));

				Assert.Contains("Are you sure you want to reset the configuration back to the default settings?", Press("btnResetToDefaultConfig"));
				Assert.Contains("Reset To Default Configuration succeeded", Messages);
				// After the reset the row shows the default name "SensArray-000088", which the
				// reselect then puts in the name box.
				FormDriver.Until(() => On(() => Row("127.0.0.88").Text) == "SensArray-000088", 8, "the heartbeat tells the name");
				Select("127.0.0.88");
				Assert.Equal("SensArray-000088", Text("txtReaderName"));
			}
			finally
			{
				sim.Stop();
			}
		}
	}
}

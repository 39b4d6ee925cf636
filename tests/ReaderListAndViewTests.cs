/*
 * Tests the reader list of a shared console form, whose rows come from simulator heartbeats or
 * from manual entries saved in settings. Rows are found by the address in their second column.
 * Private handlers are invoked by reflection with event arguments shaped like real mouse input,
 * every form access runs through console.OnForm, and waits poll until the expected text appears
 * and Idle reports no busy reader. Each test ends by stopping its simulators and calling Forget,
 * which removes its rows and saves the manual list, so the next test and the saved settings start
 * without them. The static helpers are internal and need no instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using rfid_console;
using Xunit;

namespace Tests
{
	/// <summary>Console jobs of the reader list: discovery, selection, the list menu, notifications (ReaderSim on 127.0.0.50-59).</summary>
	[Collection("Console form")]
	public class ReaderListAndViewTests
	{
		/// <summary>
		/// The collection's fixture; Form reads the form through it on each use.
		/// </summary>
		private readonly ConsoleFormFixture console;
		private SensArray Form => console.Form;

		public ReaderListAndViewTests(ConsoleFormFixture console)
		{
			this.console = console;
		}

		/// <summary>
		/// No "hbport" is given, unlike StartQuietSim, so the console discovers this reader from
		/// its heartbeats; the model defaults to SE24370.
		/// </summary>
		internal static ReaderSim.Sim StartSim(string ip, string name, string model = "SE24370")
		{
			ReaderSim.Sim sim = new ReaderSim.Sim(new Dictionary<string, string> { { "ip", ip }, { "name", name }, { "model", model } });
			sim.Start();
			return sim;
		}

		/// <summary>
		/// FormDriver.Until polls done with a limit of 8 and reports what if it runs out.
		/// </summary>
		internal static void WaitFor(Func<bool> done, string what) => FormDriver.Until(done, 8, what);

		internal static ListViewItem Row(SensArray form, string ip)
		{
			// Matches the second column, the address; rows with fewer than two cells are skipped,
			// and null means no row has that address.
			return form.lstSensors.Items.Cast<ListViewItem>().FirstOrDefault(item => item.SubItems.Count > 1 && item.SubItems[1].Text == ip);
		}

		internal static object Call(SensArray form, string method, params object[] args)
		{
			// Finds public or private instance methods by name alone, so each name used here must
			// have a single overload or GetMethod throws.
			return typeof(SensArray).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(form, args);
		}

		/// <summary>Clicks a row as the list's MouseClick handler expects: the row selected, the pointer inside its bounds.</summary>
		internal static void ClickRow(SensArray form, string ip, MouseButtons button = MouseButtons.Left)
		{
			// Clears the selection so only this row is selected; the point, five pixels from the
			// left edge at half the row's height, lies inside its bounds.
			ListViewItem item = Row(form, ip);
			form.lstSensors.SelectedItems.Clear();
			item.Selected = true;
			Rectangle bounds = form.lstSensors.GetItemRect(item.Index);
			Call(form, "listSensors_MouseClick", form.lstSensors, new MouseEventArgs(button, 1, bounds.X + 5, bounds.Y + bounds.Height / 2, 0));
		}

		/// <summary>A control of the form by its field name (many are private; pages a view removed are not in Controls).</summary>
		internal static T Ctl<T>(SensArray form, string name)
		{
			return (T)typeof(SensArray).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(form);
		}

		/// <summary>Whether the control itself is set visible (Visible also says false while its page is not shown).</summary>
		internal static bool Shown(Control control)
		{
			return (bool)typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
		}

		/// <summary>
		/// OnForm takes a function, so the action is wrapped with a null result.
		/// </summary>
		private void Do(Action work) => console.OnForm<object>(() => { work(); return null; });

		/// <summary>
		/// True when no reader in the collection reports busy; null entries are skipped.
		/// </summary>
		private bool Idle() => console.OnForm(() => !Form.readerCollection.Any(r => r != null && r.IsBusy()));

		internal static ReaderSim.Sim StartQuietSim(string ip, string name)
		{
			// heartbeats go to a port nobody listens on: the console learns of this reader only by hand
			ReaderSim.Sim sim = new ReaderSim.Sim(new Dictionary<string, string> { { "ip", ip }, { "name", name }, { "hbport", "3999" } });
			sim.Start();
			return sim;
		}

		/// <summary>
		/// A null item gives null, so a missing row can be asserted on directly.
		/// </summary>
		private static string[] Cells(ListViewItem item) => item?.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray();

		/// <summary>Starts a menu item or button whose handler shows a DialogRequestInput, answers it, and waits for the handler.</summary>
		private void AnswerInput(ToolStripItem item, string answer)
		{
			// BeginInvoke queues the click and returns, because the handler stays inside the modal
			// dialog. Setting DialogResult on the open dialog closes it, and EndInvoke then waits
			// for the rest of the handler.
			IAsyncResult done = Form.BeginInvoke(new MethodInvoker(item.PerformClick));
			WaitFor(() => console.OnForm(() => Application.OpenForms.OfType<DialogRequestInput>().Any()), "the input dialog");
			Do(() =>
			{
				DialogRequestInput dlg = Application.OpenForms.OfType<DialogRequestInput>().First();
				dlg.txtValue.Text = answer;
				dlg.DialogResult = DialogResult.OK;
			});
			Form.EndInvoke(done);
		}

		private void Forget(params string[] ips)
		{
			Do(() =>
			{
				foreach (string ip in ips)
				{
					// Loops because the same address can be on more than one row.
					while (Row(Form, ip) != null)
						Form.lstSensors.Items.Remove(Row(Form, ip));
				}
				// Saving the trimmed list keeps removed manual entries from coming back with the
				// settings.
				Call(Form, "SaveReaderListManualEntries");
				Form.lstSensors.SelectedItems.Clear();
			});
		}

		[Fact]
		public void HeartbeatsListTwoReaders()
		{
			ReaderSim.Sim one = StartSim("127.0.0.50", "Dock50"), two = StartSim("127.0.0.51", "Gate51");
			try
			{
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.50") != null && Row(Form, "127.0.0.51") != null), "two rows");
				// The fourth column only counts past 3 once a third heartbeat has arrived.
				WaitFor(() => console.OnForm(() => int.Parse(Row(Form, "127.0.0.50").SubItems[4].Text) >= 3), "a third heartbeat");
				string[] row = console.OnForm(() => Cells(Row(Form, "127.0.0.50")));
				// The MAC's last byte, 32, is 50 in hex, the address's last octet.
				Assert.Equal(new[] { "Dock50", "127.0.0.50", "00:1A:2B:00:00:32" }, row.Take(3));
				// The fifth column must read as under ten seconds, "00:00:0" plus one digit.
				Assert.Matches(@"^00:00:0\d$", row[3]);
				Assert.Equal("Gate51", console.OnForm(() => Row(Form, "127.0.0.51").Text));
				Assert.Equal(SystemColors.WindowText, console.OnForm(() => Row(Form, "127.0.0.51").SubItems[0].ForeColor));   // nobody connected
			}
			finally
			{
				one.Stop();
				two.Stop();
				Forget("127.0.0.50", "127.0.0.51");
			}
		}

		[Fact]
		public void SelectingReaderReadsItsSetup()
		{
			ReaderSim.Sim sim = StartSim("127.0.0.51", "Gate51", "SO21330");
			// Set after Start but before the row is clicked, so the setup read finds per-antenna
			// read powers 27.5, 28, 29 and 30.
			sim.Store["PowerSettings"] = Newtonsoft.Json.Linq.JObject.FromObject(new { numberOfAntennas = 4, readPower = new[] { 27.5, 28, 29, 30 }, writePower = new[] { 27.5, 28, 29, 30 }, moduleReadPower = 30.0, moduleWritePower = 30.0 });
			try
			{
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.51") != null), "the row");
				Do(() => ClickRow(Form, "127.0.0.51"));
				// The heartbeat port and temperature fill late in the read; Idle also waits for
				// the read to finish before the asserts.
				WaitFor(() => console.OnForm(() => Form.txtHBPortNumber.Text != "" && Form.lblModuleTemp.Text != "") && Idle(), "the setup read");
				Do(() =>
				{
					Assert.True(Shown(Form.tabctlConfigurationPages) && !Shown(Ctl<Label>(Form, "lblInitialMessage")));
					Assert.Equal("Gate51", Form.txtReaderName.Text);
					Assert.Equal("SO21330", Form.lblModel.Text);
					Assert.Equal("B.23.01.11.51", Ctl<Label>(Form, "lblFirmwareVersion").Text);
					// nudReadPower1 and nudReadPower3 take the first and third readPower values.
					Assert.Equal(27.5m, Form.nudReadPower1.Value);
					Assert.Equal(29m, Form.nudReadPower3.Value);
					Assert.Equal("127.0.0.51", Form.txtIPv4Address.Text);
					Assert.Equal("5000", Form.txtSensorPort.Text);
					Assert.Equal("3988", Form.txtHBPortNumber.Text);
					// Formatted with two decimals, as the label shows it.
					Assert.Equal(sim.Temperature.ToString("0.00"), Form.lblModuleTemp.Text);
					Assert.Equal("FCC", Ctl<ComboBox>(Form, "cbxRegionCode").Text);
					Assert.Contains("Reading Sensor Setup for 127.0.0.51", Form.messageResult.Text);
				});
				// the next heartbeat says Connected=Y and this console holds the connection: green
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.51").SubItems[0].ForeColor == Color.Green), "the green row");
			}
			finally
			{
				sim.Stop();
				Forget("127.0.0.51");
			}
		}

		[Fact]
		public void BusyReaderRefusesSecondCommand()
		{
			ReaderSim.Sim sim = StartSim("127.0.0.58", "Busy58");
			try
			{
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.58") != null), "the row");
				// Both calls run in one form-thread block, so the setup read is still queued when
				// the date-time handler runs.
				Do(() =>
				{
					ClickRow(Form, "127.0.0.58");           // queues the whole setup read
					Call(Form, "btnSetDateTime_Click", null, EventArgs.Empty);      // the handler its button is wired to
				});
				Assert.Contains("Previous command still running. Please wait.", console.OnForm(() => Form.messageResult.Text));
				// Lets the setup read finish before the simulator stops.
				WaitFor(Idle, "the setup read");
			}
			finally
			{
				sim.Stop();
				Forget("127.0.0.58");
			}
		}

		/// <summary>Right click on a row (or on blank space with null), as the list's mouse handlers open the popup menu.</summary>
		private void RightClick(string ip)
		{
			Do(() =>
			{
				if (ip != null)
					ClickRow(Form, ip, MouseButtons.Right);
				else
					Call(Form, "lstSensors_MouseDown", Form.lstSensors, new MouseEventArgs(MouseButtons.Right, 1, 5, Form.lstSensors.Height - 8, 0));
				// Closed at once so no menu stays open; the tests then click its items directly.
				Ctl<ContextMenuStrip>(Form, "mnuReaderPopup").Close();
			});
		}

		/// <summary>The console's settings (rfid_console.Properties.Settings.Default, internal to the console).</summary>
		internal static object Setting(string name, object value = null)
		{
			object settings = typeof(SensArray).Assembly.GetType("rfid_console.Properties.Settings").GetProperty("Default").GetValue(null);
			// The settings indexer, looked up as the "Item" property with a string key.
			PropertyInfo item = settings.GetType().GetProperty("Item", new[] { typeof(string) });
			// A null value only reads, so this helper cannot set a setting to null.
			if (value != null)
				item.SetValue(settings, value, new object[] { name });
			return item.GetValue(settings, new object[] { name });
		}

		private string Saved => (string)Setting("SavedReaders");

		[Fact]
		public void ReaderListMenuAddsEditsRemovesAndPersistsManualReaders()
		{
			ReaderSim.Sim manual = StartQuietSim("127.0.0.52", "Manual52");
			ToolStripMenuItem add = Ctl<ToolStripMenuItem>(Form, "mniAddReader"), edit = Ctl<ToolStripMenuItem>(Form, "mniEditReaderIPAddress");
			try
			{
				RightClick(null);
				// 300 is out of range for an octet, so the entry is refused.
				AnswerInput(add, "300.1.2.3");
				Assert.Contains("The IP Address is not valid.", console.OnForm(() => Form.messageResult.Text));
				AnswerInput(add, "127.0.0.59");
				// A manual row shows the address between asterisks until the reader's name is
				// known. Its MAC is "00:00" followed by the four octets in hex: 127→7F, 0→00,
				// 0→00, 59→3B.
				Assert.Equal(new[] { "** 127.0.0.59 **", "127.0.0.59", "00:00:7F:00:00:3B" }, console.OnForm(() => Cells(Row(Form, "127.0.0.59"))).Take(3));
				Assert.Contains("127.0.0.59", Saved);

				RightClick("127.0.0.59");
				AnswerInput(edit, "127.0.0.52");
				Assert.Equal("** 127.0.0.52 **", console.OnForm(() => Row(Form, "127.0.0.52")?.Text));
				Assert.DoesNotContain("127.0.0.59", Saved);             // the edited address is what a restart brings back

				// a restart of the console: an empty list, then what SensArray_Load replays from the settings
				Do(() => Ctl<Button>(Form, "btnClearReaderList").PerformClick());
				Assert.Null(console.OnForm(() => Row(Form, "127.0.0.52")));
				Do(() => Call(Form, "LoadReaderListManualEntries"));
				Assert.Equal("** 127.0.0.52 **", console.OnForm(() => Row(Form, "127.0.0.52")?.Text));

				// selecting it talks to the reader without a heartbeat; its name replaces the address
				Do(() => ClickRow(Form, "127.0.0.52"));
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.52").Text == "** Manual52 **") && Idle(), "the reader's name");
				Assert.Equal("5000", console.OnForm(() => Form.txtSensorPort.Text));
				Assert.Contains("Manual52", Saved);

				RightClick("127.0.0.52");
				Do(() => Ctl<ToolStripMenuItem>(Form, "mniShowHeartbeatProperties").PerformClick());
				Assert.Contains("OpMode: MAN", console.OnForm(() => Form.messageResult.Text));
				Do(() => Ctl<ToolStripMenuItem>(Form, "mniCloseReaderConnection").PerformClick());
				Assert.Contains("Disconnecting from Manual52 ...", console.OnForm(() => Form.messageResult.Text));
				// Passes only once no collection entry for this address is still connected; the
				// reader is cast to RFIDReader to ask.
				WaitFor(() => console.OnForm(() => !Form.readerCollection.Any(r => r.ipAddress == "127.0.0.52" && ((RFID.Reader.RFIDReader)r.reader).isConnected())), "the closed connection");

				RightClick("127.0.0.52");
				Do(() => Ctl<ToolStripMenuItem>(Form, "mniRemoveReader").PerformClick());
				Assert.Null(console.OnForm(() => Row(Form, "127.0.0.52")));
				// Removing the row also drops the address from the saved list.
				Assert.DoesNotContain("127.0.0.52", Saved);
			}
			finally
			{
				manual.Stop();
				Forget("127.0.0.52", "127.0.0.59");
			}
		}

		[Fact]
		public void CheckingReaderReadsItAndClosingDisconnects()
		{
			ReaderSim.Sim sim = StartSim("127.0.0.53", "Check53");
			try
			{
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.53") != null), "the row");
				Do(() =>
				{
					Form.lstSensors.SelectedItems.Clear();
					// Ticking the row's checkbox, not clicking it, starts the read; the wait below
					// also checks the row became selected.
					Row(Form, "127.0.0.53").Checked = true;
				});
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.53").Selected && Form.txtReaderName.Text == "Check53" && Form.txtHBPortNumber.Text == "3988") && Idle(), "the setup read");
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.53").SubItems[0].ForeColor == Color.Green), "the green row");

				RightClick("127.0.0.53");
				Do(() => Ctl<ToolStripMenuItem>(Form, "mniCloseReaderConnection").PerformClick());
				WaitFor(() => console.OnForm(() => Form.messageResult.Text.Contains("'Check53' Disconnected")), "the disconnect report");
				// After the disconnect the row's first cell is back to WindowText.
				Assert.Equal(SystemColors.WindowText, console.OnForm(() => Row(Form, "127.0.0.53").SubItems[0].ForeColor));
			}
			finally
			{
				sim.Stop();
				Do(() => Row(Form, "127.0.0.53").Checked = false);
				Forget("127.0.0.53");
			}
		}

		[Fact]
		public void ClearNonCommunicatingReadersDropsSilentReaderOnly()
		{
			ReaderSim.Sim live = StartSim("127.0.0.54", "Live54"), silent = StartSim("127.0.0.55", "Silent55");
			CheckBox option = Ctl<CheckBox>(Form, "chkClearNonCommunicatingReaders");
			try
			{
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.54") != null && Row(Form, "127.0.0.55") != null), "two rows");
				// Stopped only after both rows exist, so it is the only reader that falls silent.
				silent.Stop();
				Do(() => option.Checked = true);
				// Checking the option stores ClearNonCommReaders at once.
				Assert.Equal(true, Setting("ClearNonCommReaders"));
				// the timer the option armed (first tick after 30 s, then every 120 s), made to tick every 1.5 s
				Ctl<System.Threading.Timer>(Form, "checkTimedOutReadersTimer").Change(0, 1500);
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.55") == null), "the silent reader dropped");
				// Two or more further ticks at 1.5 s must leave the live reader's row in place.
				Thread.Sleep(3500);
				Assert.NotNull(console.OnForm(() => Row(Form, "127.0.0.54")));
			}
			finally
			{
				// Unchecked in finally so the saved setting is false again for later tests.
				Do(() => option.Checked = false);
				live.Stop();
				silent.Stop();
				Forget("127.0.0.54", "127.0.0.55");
			}
		}

		[Fact]
		public void ForcedAddressTalksToReaderWithoutHeartbeat()
		{
			ReaderSim.Sim sim = StartQuietSim("127.0.0.56", "Forced56");
			try
			{
				Do(() =>
				{
					Ctl<TextBox>(Form, "txtForcedIPAddress").Text = "127.0.0.56";
					Ctl<TextBox>(Form, "txtForcedPortNumber").Text = "5000";
					// The forced address and port let the date-time handler reach this reader
					// although the list has no row for it.
					Call(Form, "btnSetDateTime_Click", null, EventArgs.Empty);
				});
				// The label must start with today's date in yyyy-MM-dd form, and ClockOffset in
				// the Store shows the set reached the simulator.
				WaitFor(() => console.OnForm(() => Ctl<Label>(Form, "lblCurrentDateTime").Text.StartsWith("Current Setting: " + DateTime.Now.ToString("yyyy-MM-dd"))) && Idle(), "the reader's clock");
				Assert.True(sim.Store.ContainsKey("ClockOffset"));
				Assert.Equal("127.0.0.56", console.OnForm(() => Form.tsIPValue.Text));
				// The forced reader is the first entry of readerCollection.
				Assert.Equal("127.0.0.56", Form.readerCollection[0].ipAddress);
			}
			finally
			{
				Do(() =>
				{
					Ctl<TextBox>(Form, "txtForcedIPAddress").Text = "";
					Ctl<TextBox>(Form, "txtForcedPortNumber").Text = "";
				});
				sim.Stop();
			}
		}

		[Fact]
		public void NotificationsShowBootInputsAndAntennas()
		{
			ReaderSim.Sim sim = StartSim("127.0.0.57", "Notify57");
			TextBox notices = Ctl<TextBox>(Form, "txtNotifications");
			try
			{
				// The first notice arrives before any row is selected and names the reader's
				// address.
				WaitFor(() => console.OnForm(() => notices.Text.Contains("IP Address: 127.0.0.57")), "the first notice");
				WaitFor(() => console.OnForm(() => Row(Form, "127.0.0.57") != null), "the row");
				Do(() => ClickRow(Form, "127.0.0.57"));
				WaitFor(() => console.OnForm(() => Form.txtHBPortNumber.Text == "3988") && Idle(), "the setup read");

				// 0x05 is binary 0101, bits 0 and 2, so GPI1 and GPI3 are on and GPI2 and GPI4
				// off.
				sim.SetInputs(0x05);
				WaitFor(() => console.OnForm(() => notices.Text.Contains("GPI Changed: 5")), "the GPI notice");
				Assert.Equal(new[] { true, false, true, false }, console.OnForm(() => new[] { Form.chkGPI1.Checked, Form.chkGPI2.Checked, Form.chkGPI3.Checked, Form.chkGPI4.Checked }));

				Do(() =>
				{
					Form.txtAntennaDwellTime.Text = "100";
					Form.numOfAntInSeq.SelectedIndex = 1;
					Form.cbxSeq1.SelectedIndex = 0;
					Ctl<ComboBox>(Form, "cbxSeq2").SelectedIndex = 2;
					// The antenna sequence, with dwell 100 and two antennas, is sent through the
					// button's click handler on the form thread.
					Call(Form, "btnUpdateAntennaSequence_Click", null, EventArgs.Empty);
				});
				WaitFor(() => console.OnForm(() => notices.Text.Contains("Antenna Connection Changed:")), "the antenna notice");
				Assert.Equal(new[] { Color.Red, Color.Green, Color.Red }, console.OnForm(() => new[] { Form.lblStatusAnt1.BackColor, Form.lblStatusAnt2.BackColor, Form.lblStatusAnt3.BackColor }));

				// the reader restarts with its notice counter from the start: its notices are still shown
				WaitFor(Idle, "the antenna sequence");
				// The simulator is restarted at the same address with the notice box cleared, so
				// the boot notice must come from the new run.
				sim.Stop();
				Do(() => notices.Clear());
				sim = StartSim("127.0.0.57", "Notify57");
				WaitFor(() => console.OnForm(() => notices.Text.Contains("System Booted")), "the restarted reader's boot notice");
			}
			finally
			{
				// Waits again in finally so stopping the simulator does not cut off a command
				// still running.
				WaitFor(Idle, "the antenna sequence");
				sim.Stop();
				Forget("127.0.0.57");
			}
		}
	}
}

/*
 * Drives the Read Tags page of the shared console form end to end against simulated readers.
 * WithReaders starts ReaderSim instances that serve a temporary three-tag file, checks their rows
 * in the reader list and runs a test body. Afterwards it restores every control it touched and the
 * Settings object. All form access goes through console.OnForm, so it runs on the form's thread.
 * Click, WaitFor and WaitIdle let a test press a button without blocking, poll until the form
 * reaches a state, and confirm the read machinery is back to IDLE before the next step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using rfid_console;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Reading tags from the Read Tags page of the shared console form, against ReaderSims on
	/// 127.0.0.60 and 127.0.0.61 with a tag file of three tags.
	/// </summary>
	[Collection("Console form")]
	public class TagReadTests
	{
		/// <summary>
		/// The two loopback addresses the sims listen on; IpA is the reader used by the
		/// single-reader tests.
		/// </summary>
		const string IpA = "127.0.0.60", IpB = "127.0.0.61";
		/// <summary>
		/// EPCs in the hyphenated form the tag list shows; WithReaders writes them without hyphens
		/// to the sim's tag file, and TagRows picks tag rows out by their "30-00-60" prefix.
		/// </summary>
		static readonly string[] Epcs = { "30-00-60-60-00-00-00-00-00-00-00-01", "30-00-60-60-00-00-00-00-00-00-00-02", "30-00-60-60-00-00-00-00-00-00-00-03" };
		private readonly ConsoleFormFixture console;

		public TagReadTests(ConsoleFormFixture console)
		{
			this.console = console;
		}

		/// <summary>
		/// Looks up a control or field of the form by name through ReaderListAndViewTests.Ctl;
		/// callers use it inside On or console.OnForm so the lookup runs on the form's thread.
		/// </summary>
		T C<T>(string name) => ReaderListAndViewTests.Ctl<T>(console.Form, name);

		/// <summary>
		/// Runs work on the form's thread and waits for it, wrapping the Action as a Func returning
		/// null so the generic OnForm can carry it.
		/// </summary>
		void On(Action work) => console.OnForm<object>(() => { work(); return null; });

		string Text(string name) => console.OnForm(() => C<Control>(name).Text);

		/// <summary>
		/// Polls done on the form's thread until it holds or the seconds run out; on time-out the
		/// failure message carries the notifications text, so a failed wait shows what the console
		/// reported.
		/// </summary>
		void WaitFor(string what, Func<bool> done, int seconds = 8) => FormDriver.Until(() => console.OnForm(done), seconds, () => what + "; notifications: " + Text("txtNotifications"));

		/// <summary>Rows of the tag list as cell texts.</summary>
		List<string[]> Rows() => console.OnForm(() => C<ListView>("lstTagDisplay").Items.Cast<ListViewItem>()
			.Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()).ToList());

		/// <summary>Starts a sim with three tags (EPC last byte tagBase+1..3), checks its row in the reader list, runs test, then unchecks it and stops the sim.</summary>
		void WithReaders(Action<List<ReaderSim.Sim>> test, params string[] ips)
		{
			// The Settings class is found by name in the console's assembly, and its static
			// Default property gives the one instance the whole form uses.
			Type settingsType = typeof(SensArray).Assembly.GetType("rfid_console.Properties.Settings");
			object settings = settingsType.GetProperty("Default").GetValue(null);
			// Only writable properties declared on the Settings type itself are snapshotted, so
			// inherited members are left alone; the finally block writes these back and calls
			// Save.
			PropertyInfo[] kept = settingsType.GetProperties().Where(p => p.DeclaringType == settingsType && p.CanWrite).ToArray();
			object[] savedSettings = kept.Select(p => p.GetValue(settings)).ToArray();
			// Every control a test here may change; their state is saved now and written back at
			// the end, so the next test in the collection starts from the same form.
			string[] names = { "txtStopAfter", "txtReaderDwellTime", "txtTagSaveFolder", "txtTagDataFilename", "chkDetailedView", "chkDispPC", "chkDispXpc1", "chkAutoClearTagList", "chkOnlyWriteToFile", "radRecordAll", "radFirstReads", "radRecordingOff", "radReadB4Select", "radSelectB4Read", "radStdMode", "cbxInventoryMode", "cbxNumberOfPreselects", "nudPostSelectInterval", "nudPostSelectCycleCount", "nudPostSelectsPerCycle", "nudKeepaliveInterval" };
			// Each control's state is stored by kind: Checked for check and radio boxes,
			// SelectedIndex for combo boxes, Value for numeric boxes, Text otherwise; the restore
			// loop casts using the same order of type checks, so the two must stay in step.
			object[] savedControls = console.OnForm(() => names.Select(n => C<Control>(n) is CheckBox box ? box.Checked : C<Control>(n) is RadioButton radio ? radio.Checked
				: C<Control>(n) is ComboBox combo ? combo.SelectedIndex : C<Control>(n) is NumericUpDown nud ? nud.Value : (object)C<Control>(n).Text).ToArray());
			List<ReaderSim.Sim> sims = new List<ReaderSim.Sim>();
			string tags = Path.GetTempFileName();
			// Each tag-file line is an EPC without hyphens, a space, then a second hex field that
			// is the same for all three tags.
			File.WriteAllLines(tags, Epcs.Select(epc => epc.Replace("-", "") + " E28011052000AABBCCDD0001").ToArray());
			try
			{
				foreach (string ip in ips)
				{
					// A sim is configured by a key/value dictionary holding its IP and the tag
					// file path; all sims share the one file.
					ReaderSim.Sim sim = new ReaderSim.Sim(new Dictionary<string, string> { { "ip", ip }, { "tags", tags } });
					sim.Start();
					sims.Add(sim);
				}
				// Unchecks and deselects every reader row first, so only the readers of this test
				// take part in reads.
				On(() => C<ListView>("lstSensors").Items.Cast<ListViewItem>().ToList().ForEach(item => item.Checked = item.Selected = false));
				foreach (string ip in ips)
				{
					// A reader appears in the list only once the console has found it, so its row
					// is waited for before it is checked.
					WaitFor("reader " + ip + " listed", () => ReaderRow(ip) != null);
					On(() => ReaderRow(ip).Checked = true);
					// Checking a row makes the console read that reader's settings; reads must not
					// start until IsBusy turns false.
					WaitFor("settings of " + ip + " read", () => !Reader(ip).IsBusy());
				}
				On(() => C<TabControl>("tabctlTopLevel").SelectedTab = C<TabPage>("tpgReadTags"));
				test(sims);
			}
			finally
			{
				// Cleanup runs in order: leave the Read Tags page and uncheck the readers while
				// the sims still answer, then stop the sims and delete the tag file, then restore
				// controls, and restore settings last.
				On(() =>
				{
					C<TabControl>("tabctlTopLevel").SelectedIndex = 0;
					foreach (string ip in ips)
					{
						// The row may have left the list, so it is looked up again and skipped
						// when null.
						if (ReaderRow(ip) != null)
							ReaderRow(ip).Checked = false;
					}
				});
				sims.ForEach(sim => sim.Stop());
				File.Delete(tags);
				On(() =>
				{
					for (int i = 0; i < names.Length; i++)
					{
						// A radio button is set only when its saved value was true; checking one
						// button of a group clears the others, so false values need no write.
						if (C<Control>(names[i]) is CheckBox box) box.Checked = (bool)savedControls[i];
						else if (C<Control>(names[i]) is RadioButton radio) { if ((bool)savedControls[i]) radio.Checked = true; }
						else if (C<Control>(names[i]) is ComboBox combo) combo.SelectedIndex = (int)savedControls[i];
						else if (C<Control>(names[i]) is NumericUpDown nud) nud.Value = (decimal)savedControls[i];
						else C<Control>(names[i]).Text = (string)savedControls[i];
					}
				});
				// Settings are restored after the controls because control handlers write settings
				// (for example chkDetailedView sets DetailedViewActive). Save then persists the
				// restored values.
				for (int i = 0; i < kept.Length; i++)
					kept[i].SetValue(settings, savedSettings[i]);
				settingsType.GetMethod("Save").Invoke(settings, null);
			}
		}

		/// <summary>
		/// Slot 0 of readerCollection is skipped and the reader is found among the rest by IP;
		/// First throws when no reader matches.
		/// </summary>
		AsyncRFIDReader.AsyncReader Reader(string ip) => C<AsyncRFIDReader.AsyncReader[]>("readerCollection").Skip(1).First(r => r.ipAddress == ip);

		/// <summary>
		/// A reader's row is matched on its second column, the IP; rows with fewer cells are passed
		/// over.
		/// </summary>
		ListViewItem ReaderRow(string ip) => C<ListView>("lstSensors").Items.Cast<ListViewItem>().FirstOrDefault(item => item.SubItems.Count > 1 && item.SubItems[1].Text == ip);

		/// <summary>Clicks without waiting, so that a message box the click opens cannot hold the test; a box still open after the wait is closed.</summary>
		void Click(string button)
		{
			// BeginInvoke queues the click on the form's thread and returns at once; a click that
			// opens a modal box does not complete within the 5 s wait.
			IAsyncResult click = console.Form.BeginInvoke((MethodInvoker)(() => C<Button>(button).PerformClick()));
			if (!click.AsyncWaitHandle.WaitOne(5000))
			{
				// Before failing, the titles and control texts of every other open form are
				// collected for the message, and those forms are then closed so the form's thread
				// is free for the following tests.
				string boxes = console.OnForm(() => string.Join(", ", Application.OpenForms.Cast<Form>().Where(f => f != console.Form).Select(f => f.Text + ": " + string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text)))));
				On(() => Application.OpenForms.Cast<Form>().Where(f => f != console.Form).ToList().ForEach(f => f.Close()));
				Assert.Fail(button + " opened: " + boxes);
			}
		}

		void WaitIdle()
		{
			// A read counts as over only when the button reads Read, is enabled, and
			// continuousReadState is IDLE; all three must hold together.
			WaitFor("the Read button back", () => C<Button>("btnReadContinuous").Text == "Read" && C<Button>("btnReadContinuous").Enabled
				&& console.Form.continuousReadState == SensArray.ContinuousReadState.IDLE);
		}

		/// <summary>Tag rows (not totals) of reader slot rdr.</summary>
		List<string[]> TagRows(string rdr) => Rows().Where(r => r[0] == rdr && r[2].StartsWith("30-00-60")).ToList();

		/// <summary>
		/// A reader's slot is its index in readerCollection, kept as text because the first column
		/// of the tag list shows it that way.
		/// </summary>
		string Slot(string ip) => console.OnForm(() => Array.IndexOf(C<AsyncRFIDReader.AsyncReader[]>("readerCollection"), Reader(ip)).ToString());

		/// <summary>
		/// Puts the console in standard mode with detailed rows, sets the stop-after and dwell
		/// boxes (tests pass "" where they want no limit), and clears the tag list so counts start
		/// from zero.
		/// </summary>
		void SetUp(string stopAfter, string dwell)
		{
			On(() =>
			{
				C<RadioButton>("radStdMode").Checked = true;
				C<CheckBox>("chkDetailedView").Checked = true;
				C<TextBox>("txtStopAfter").Text = stopAfter;
				C<TextBox>("txtReaderDwellTime").Text = dwell;
				C<Button>("btnClearTagList").PerformClick();
			});
		}

		/// <summary>
		/// Reads one reader with a two-antenna sequence set in the sim, then checks the detailed
		/// rows, totals, unique counts and temperature label. It then checks that a 2 s stop-after
		/// ends a second read without a stop press.
		/// </summary>
		[Fact]
		public void ContinuousReadListsTagsAndStops()
		{
			WithReaders(sims =>
			{
				string rdr = Slot(IpA);
				sims[0].Store["AntennaReadSequence"] = new Newtonsoft.Json.Linq.JArray(1, 2);   // the reader's sequence, changed after the console read it
				SetUp("", "");
				// The label text at setup, so the wait below can tell a new temperature notice
				// apart from the value already shown.
				string setupTemperature = Text("lblModuleTemp");
				Click("btnReadContinuous");
				// Six rows are the 3 tags times 2 antennas; each count must exceed 2, so the
				// totals checked later rest on repeated reads.
				WaitFor("three tags on two antennas", () => TagRows(rdr).Count == 6 && TagRows(rdr).All(r => int.Parse(r[4]) > 2));
				Assert.Equal("Stop", Text("btnReadContinuous"));
				Assert.Equal(IpA, Text("lblContReadIP"));
				// the reader's temperature notices (every 5 s) show on the module temperature label of the reader being read
				WaitFor("a temperature notice shown", () => Text("lblModuleTemp") != setupTemperature && Text("lblModuleTemp") == sims[0].Temperature.ToString("0.00"), 15);
				Click("btnReadContinuous");
				WaitIdle();

				// Detailed row cells as used below: slot, antenna, EPC, RSSI, count, unique, first
				// read time, last read time.
				List<string[]> rows = Rows();
				string[] row = TagRows(rdr).First(r => r[1] == "Ant 2" && r[2] == Epcs[1]);
				Assert.InRange(double.Parse(row[3]), -70, -40);
				Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}$", row[6]);
				// Both times are fixed-width hh:mm:ss.fff, so ordinal string order matches time
				// order.
				Assert.True(string.CompareOrdinal(row[7], row[6]) > 0, "last read after first read");
				// The first row is the overall total; each antenna also has its own Antenna Total
				// row.
				string[] total = rows[0], ant1 = rows.First(r => r[0] == rdr && r[1] == "Ant 1" && r[2] == "Antenna Total"), ant2 = rows.First(r => r[0] == rdr && r[1] == "Ant 2" && r[2] == "Antenna Total");
				Assert.Equal("Total Read", total[2]);
				// The overall count must equal both the sum of the tag rows' counts and the sum of
				// the two antenna totals.
				Assert.Equal(TagRows(rdr).Sum(r => int.Parse(r[4])), int.Parse(total[4]));
				Assert.Equal(int.Parse(total[4]), int.Parse(ant1[4]) + int.Parse(ant2[4]));
				Assert.Equal(new[] { "3", "3", "0" }, new[] { total[5], ant1[5], ant2[5] });   // a tag counts as unique on the first antenna that reads it
				Assert.Contains("Tag Read Started", Text("txtNotifications"));
				Assert.Contains("Tag Read Stopped.", Text("txtNotifications"));

				// a stop-after time ends the read by itself
				SetUp("2", "");
				// Timed from just before the click; the 2000 to 5000 ms range leaves room for the
				// stop sequence and WaitFor's polling.
				Stopwatch clock = Stopwatch.StartNew();
				Click("btnReadContinuous");
				WaitFor("the read stopped after 2 s", () => C<Button>("btnReadContinuous").Text == "Read" && C<Button>("btnReadContinuous").Enabled);
				Assert.InRange(clock.ElapsedMilliseconds, 2000, 5000);
				Assert.Equal("2", Text("txtTagReadTime"));
				// SetUp cleared the list, and the stopped read must have rebuilt all six rows.
				Assert.Equal(6, TagRows(rdr).Count);
			}, IpA);
		}

		/// <summary>Presses button after holding the form's thread for a second, in which a dwell stop (every 300 ms) starts the next reader and waits for the thread; the press must not hang.</summary>
		void StopDuringRotation(string button)
		{
			// Holds the form's thread so the test thread can interrupt it if the press blocks.
			Thread ui = null;
			IAsyncResult stop = console.Form.BeginInvoke((MethodInvoker)(() =>
			{
				ui = Thread.CurrentThread;
				// Holding the thread for a second lets at least one 300 ms dwell stop begin and
				// wait on the form's thread before the button is pressed.
				Thread.Sleep(1000);
				// An interrupt from the test thread arrives here as ThreadInterruptedException and
				// is swallowed, so the queued call ends.
				try { C<Button>(button).PerformClick(); } catch (ThreadInterruptedException) { }
			}));
			bool stopped = stop.AsyncWaitHandle.WaitOne(8000);
			if (!stopped)
				ui.Interrupt();     // frees the form's thread from the lock it waits for
			Assert.True(stopped, button + " pressed while the readers rotate hangs");
		}

		void WaitConcurrentIdle()
		{
			// A concurrent read is over when its button reads Start Concurrent Read, both read
			// buttons are enabled and the state is IDLE.
			WaitFor("the concurrent read stopped", () => C<Button>("btnReadConcurrently").Text == "Start Concurrent Read" && C<Button>("btnReadConcurrently").Enabled
				&& C<Button>("btnReadContinuous").Enabled && console.Form.continuousReadState == SensArray.ContinuousReadState.IDLE);
		}

		/// <summary>
		/// Two readers with a 300 ms dwell: continuous read must alternate between them and
		/// concurrent read must list both. Stopping either one mid-rotation must not hang, and a
		/// file-only concurrent recording must name both slots.
		/// </summary>
		[Fact]
		public void DwellRotatesAndConcurrentReadListsBothReaders()
		{
			WithReaders(sims =>
			{
				string rdrA = Slot(IpA), rdrB = Slot(IpB);
				SetUp("", "300");
				Click("btnReadContinuous");
				HashSet<string> shown = new HashSet<string>();
				// "|" does not short-circuit and binds tighter than "&&", so shown.Add runs on
				// every poll and records the IP on the label. The wait ends once both IPs were
				// seen and each reader has three tag rows.
				WaitFor("both readers read in turn", () => shown.Add(C<Label>("lblContReadIP").Text) | true && shown.Contains(IpA) && shown.Contains(IpB)
					&& TagRows(rdrA).Count == 3 && TagRows(rdrB).Count == 3);
				StopDuringRotation("btnReadContinuous");
				WaitIdle();

				SetUp("", "300");
				Click("btnReadConcurrently");
				WaitFor("both readers' tags listed", () => TagRows(rdrA).Count == 3 && TagRows(rdrB).Count == 3);
				Assert.Equal("Stop Concurrent Read", Text("btnReadConcurrently"));
				Assert.Equal("Multi-Reader", Text("lblContReadIP"));
				Assert.False(console.OnForm(() => C<Button>("btnReadContinuous").Enabled));
				StopDuringRotation("btnReadConcurrently");
				WaitConcurrentIdle();
				Assert.Contains("Concurrent Read Started", Text("txtNotifications"));
				Assert.Contains("Concurrent Read Stopped.", Text("txtNotifications"));
				// Total count right after stopping; the same value half a second later shows that
				// nothing is still feeding the list.
				int total = int.Parse(Rows()[0][4]);
				Thread.Sleep(500);
				Assert.Equal(total, int.Parse(Rows()[0][4]));   // no reader still streams

				// file only: each line names the reader that read it
				string folder = Path.Combine(Path.GetTempPath(), "tagread61-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(folder);
				SetUp("", "");
				On(() =>
				{
					// The chained assignment checks both chkOnlyWriteToFile and radRecordAll.
					C<CheckBox>("chkOnlyWriteToFile").Checked = C<RadioButton>("radRecordAll").Checked = true;
					C<TextBox>("txtTagSaveFolder").Text = folder;
					C<TextBox>("txtTagDataFilename").Text = "Both";
				});
				Click("btnReadConcurrently");
				Thread.Sleep(1500);
				Click("btnReadConcurrently");
				WaitConcurrentIdle();
				// tagReadLogFile is the form's writer; once it is null the file is closed and can
				// be read whole.
				WaitFor("the file closed", () => C<StreamWriter>("tagReadLogFile") == null);
				string[] lines = File.ReadAllLines(Directory.GetFiles(folder).Single());
				Directory.Delete(folder, true);
				// The first two lines are headers; the second comma field of each data line is the
				// slot, and the distinct slots must be exactly the two readers'.
				Assert.Equal(new[] { rdrA, rdrB }.OrderBy(rdr => rdr), lines.Skip(2).Select(line => line.Split(',')[1].Trim()).Distinct().OrderBy(rdr => rdr));
			}, IpA, IpB);
		}

		/// <summary>
		/// Select phases, seen through the sim's SelectParameters. Select-before-read sends "4,3"
		/// during the pre-selects and then "1,2" before reading. A stop during the pre-selects
		/// still restores "1,2". Read-before-select sends nothing while reading and "1,2" after the
		/// stop.
		/// </summary>
		[Fact]
		public void SelectModesRunTheirPhases()
		{
			WithReaders(sims =>
			{
				string rdr = Slot(IpA);
				// Reads the sim's stored SelectParameters under the sim's lock as comma-joined
				// ints, or "" when absent; removing the key therefore shows whether the next run
				// sends selects.
				Func<string> selects = () => { lock (sims[0]) return sims[0].Store.TryGetValue("SelectParameters", out var v) ? string.Join(",", v.ToObject<int[]>()) : ""; };
				SetUp("", "");
				On(() =>
				{
					C<RadioButton>("radSelectB4Read").Checked = true;
					// The long 3000 interval keeps the run in its pre-selects long enough for the
					// stop below to arrive during them.
					C<NumericUpDown>("nudPostSelectInterval").Value = 3000;
					C<NumericUpDown>("nudPostSelectCycleCount").Value = 2;
					C<NumericUpDown>("nudPostSelectsPerCycle").Value = 3;
					C<ComboBox>("cbxInventoryMode").SelectedIndex = 1;
					C<ComboBox>("cbxNumberOfPreselects").SelectedIndex = 2;
				});
				// a stop during the pre-selects ends the run with the standard selects back
				Click("btnReadContinuous");
				WaitFor("the first pre-select", () => C<TextBox>("txtNotifications").Text.Contains("Pre-Select 1 Started"));
				Click("btnReadContinuous");
				WaitIdle();
				Assert.Equal("1,2", selects());
				// Only notices from the stop onward are checked: the run must end with no tag read
				// started.
				string stopped = Text("txtNotifications").Substring(Text("txtNotifications").IndexOf("Tag Read Stopping"));
				Assert.Contains("Tag Read Stopped.", stopped);
				Assert.DoesNotContain("Tag Read Started", stopped);
				// The read-time box staying unchanged over 1.5 s shows that no read began after
				// the stop.
				string readTime = Text("txtTagReadTime");
				Thread.Sleep(1500);
				Assert.Equal(readTime, Text("txtTagReadTime"));     // no read goes on

				// Cleared so the wait below sees only what this run sends.
				lock (sims[0]) sims[0].Store.Remove("SelectParameters");
				On(() => C<NumericUpDown>("nudPostSelectInterval").Value = 300);
				Click("btnReadContinuous");
				WaitFor("the pre-selects set", () => selects() != "");
				Assert.Equal("4,3", selects());
				WaitFor("the read after the pre-selects", () => TagRows(rdr).Count == 3);
				// The pre-select values are replaced by the standard selects once tag rows appear.
				Assert.Equal("1,2", selects());
				Assert.Equal("Stop", Text("btnReadContinuous"));
				// (.|\n)* spans lines, so the pattern demands these notices in exactly this order.
				Assert.Matches("Pre-Selects Starting(.|\n)*Pre-Select 1 Started(.|\n)*Pre-Select 2 Started(.|\n)*Pre-Selects Finished.(.|\n)*Tag Read Started", Text("txtNotifications"));
				Click("btnReadContinuous");
				WaitIdle();
				Assert.Contains("Tag Read Stopped.", Text("txtNotifications"));
				// No pre-select phase may start after the read began.
				Assert.DoesNotContain("Pre-Selects Starting", Text("txtNotifications").Substring(Text("txtNotifications").IndexOf("Tag Read Started")));

				lock (sims[0]) sims[0].Store.Remove("SelectParameters");
				On(() => C<RadioButton>("radReadB4Select").Checked = true);
				Click("btnReadContinuous");
				WaitFor("the read before the post-selects", () => TagRows(rdr).Count == 3);
				// In read-before-select mode nothing is sent while reading; the standard selects
				// come only after the stop.
				Assert.Equal("", selects());
				Click("btnReadContinuous");
				WaitIdle();
				Assert.Equal("1,2", selects());
				Assert.Matches("Tag Read Stopped.(.|\n)*Post-Selects Starting(.|\n)*Post-Select 1 Started(.|\n)*Post-Select 2 Started(.|\n)*Post-Selects Finished.", Text("txtNotifications"));
			}, IpA);
		}

		/// <summary>
		/// Reads a named property of the Settings Default instance by reflection; an unknown name
		/// gives a null PropertyInfo and the call throws.
		/// </summary>
		object Setting(string name)
		{
			Type settingsType = typeof(SensArray).Assembly.GetType("rfid_console.Properties.Settings");
			return settingsType.GetProperty(name).GetValue(settingsType.GetProperty("Default").GetValue(null));
		}

		/// <summary>
		/// Parses a count cell, giving 0 for blank or non-numeric text.
		/// </summary>
		static int N(string count) => int.TryParse(count, out int n) ? n : 0;

		/// <summary>
		/// Invokes the protected Control.OnKeyDown of the tag list by reflection, so its key
		/// handling runs without focus or a real keyboard.
		/// </summary>
		void Key(Keys keys) => On(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(C<ListView>("lstTagDisplay"), new object[] { new KeyEventArgs(keys) }));

		/// <summary>
		/// Tag list options write their settings. The summary view shows PC-prefixed EPCs and an
		/// XPC1 column. Repeated reads on one list keep counting, and Ctrl+A then Ctrl+C copy a
		/// header plus every row. Dropping XPC1 removes its column, and auto-clear starts each read
		/// with a fresh list.
		/// </summary>
		[Fact]
		public void TagListOptionsShowPersistAndCopy()
		{
			WithReaders(sims =>
			{
				string rdr = Slot(IpA);
				// The EPCs as listed when the PC word is shown in front of them.
				string[] pcEpcs = Epcs.Select(epc => "30-00-" + epc).ToArray();
				SetUp("", "");
				On(() =>
				{
					C<CheckBox>("chkDetailedView").Checked = false;
					C<CheckBox>("chkDispPC").Checked = true;
					C<CheckBox>("chkDispXpc1").Checked = true;
					C<CheckBox>("chkAutoClearTagList").Checked = false;
				});
				// Each of the four check boxes writes its setting as soon as it changes.
				Assert.Equal(new object[] { false, true, true, false }, new[] { "DetailedViewActive", "DisplayPcWord", "DisplayXPC", "AutoClearTagList" }.Select(Setting));
				Assert.Equal("XPC1", console.OnForm(() => C<ListView>("lstTagDisplay").Columns[3].Text));

				// summary view: rows built from the counts, the EPC led by the PC, the XPC1 column filled
				Click("btnReadContinuous");
				// In summary view column 5 holds the count; every tag must have more than one
				// read.
				WaitFor("summary rows", () => Rows().Count(r => r[0] == rdr && pcEpcs.Contains(r[2]) && N(r[5]) > 1) == 3);
				Click("btnReadContinuous");
				WaitIdle();
				string[] row = Rows().First(r => r[2] == pcEpcs[0]);
				Assert.Equal("00-00", row[3]);
				// The total row's count equals the sum over the tag rows.
				Assert.Equal(N(Rows()[0][5]), Rows().Where(r => r[0] == rdr && pcEpcs.Contains(r[2])).Sum(r => N(r[5])));

				// a second read on the same list still counts (the end-of-read row shown with its PC does not freeze it), detailed view
				On(() => C<CheckBox>("chkDetailedView").Checked = true);
				int before = N(Rows()[0][5]);
				TextWriter console0 = Console.Out;
				StringWriter output = new StringWriter();
				// Console output is captured for the reads below; TextWriter.Synchronized allows
				// writes from any thread into it.
				Console.SetOut(TextWriter.Synchronized(output));
				Click("btnReadContinuous");
				// Each read must add more than six to the total before it is stopped.
				WaitFor("counts go on", () => N(Rows()[0][5]) > before + 6);
				Click("btnReadContinuous");
				WaitIdle();
				Click("btnReadContinuous");
				WaitFor("counts go on after a second stop", () => N(Rows()[0][5]) > before + 12);
				Click("btnReadContinuous");
				WaitIdle();
				// A short pause so that output still being written is captured before Console.Out
				// is put back.
				Thread.Sleep(200);
				Console.SetOut(console0);
				Assert.DoesNotContain("TagListUpdateTimer_Tick", output.ToString());   // the list update threw and left the list in BeginUpdate

				// copy: header then every row, tab separated
				Key(Keys.Control | Keys.A);
				// Ctrl+A must select every row, including the total rows.
				Assert.Equal(Rows().Count, console.OnForm(() => C<ListView>("lstTagDisplay").SelectedItems.Count));
				Key(Keys.Control | Keys.C);
				string[] copied = console.OnForm(() => Clipboard.GetText()).Split('\n');
				Assert.Equal("Rdr #\tAnt. #\tEPC\tRSSI\tCount\tUnique", copied[0]);
				Assert.Equal(Rows().Select(r => string.Join("\t", r)), copied.Skip(1));

				// XPC1 column removed with its cells; auto-clear starts a fresh list
				On(() => C<CheckBox>("chkDispXpc1").Checked = false);
				Assert.False((bool)Setting("DisplayXPC"));
				// With XPC1 gone, column 3 is RSSI again and the EPC cell keeps its PC prefix.
				Assert.Equal("RSSI", console.OnForm(() => C<ListView>("lstTagDisplay").Columns[3].Text));
				Assert.Equal(pcEpcs[0], Rows().First(r => r[2] == pcEpcs[0])[2]);
				Assert.Matches(@"^-\d+\.\d$", Rows().First(r => r[2] == pcEpcs[0])[3]);
				On(() => C<CheckBox>("chkAutoClearTagList").Checked = true);
				Assert.True((bool)Setting("AutoClearTagList"));
				Click("btnReadContinuous");
				WaitFor("a fresh list", () => N(Rows()[0][4]) > 0);
				// With auto-clear the new read counts from zero, so its total stays below the
				// earlier one.
				Assert.True(N(Rows()[0][4]) < before);
				Click("btnReadContinuous");
				WaitIdle();
				Click("btnClearTagList");
				// An emptied list keeps only the total row, with zero counts.
				Assert.Equal(new[] { new[] { "", "", "Total Read", "", "", "0", "0" } }, Rows());
			}, IpA);
		}

		/// <summary>
		/// Each recording mode gets its own file name. Off writes nothing, Record All writes one
		/// line per read, First Reads writes one line per tag, and file-only fills the file but not
		/// the list. Save and Default then write and reset the recording settings.
		/// </summary>
		[Fact]
		public void ReadsRecordToCsv()
		{
			string folder = Path.Combine(Path.GetTempPath(), "tagread60-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				WithReaders(sims =>
				{
					string rdr = Slot(IpA);
					// Sets mode, folder and base name, reads until the total passes nine (or at
					// once in file-only mode, where the list stays empty), reads 600 ms more and
					// stops. It returns the lines of the one file named name plus "_", or null if
					// there is none.
					Func<string, string, string[]> read = (mode, name) =>
					{
						On(() =>
						{
							C<RadioButton>(mode).Checked = true;
							C<TextBox>("txtTagSaveFolder").Text = folder;
							C<TextBox>("txtTagDataFilename").Text = name;
						});
						Click("btnReadContinuous");
						WaitFor("reads", () => N(Rows()[0][4]) > 9 || C<CheckBox>("chkOnlyWriteToFile").Checked);
						Thread.Sleep(600);
						Click("btnReadContinuous");
						WaitIdle();
						string[] files = Directory.GetFiles(folder, name + "_*");
						return files.Length == 0 ? null : File.ReadAllLines(Assert.Single(files));
					};
					SetUp("", "");
					On(() => C<CheckBox>("chkAutoClearTagList").Checked = true);

					Assert.Null(read("radRecordingOff", "Off"));
					Assert.Empty(Directory.GetFiles(folder));

					string[] lines = read("radRecordAll", "All");
					// The first line names the file, with two six-digit groups after the base
					// name, and gives the start time stamp.
					Assert.Matches(@"^All_\d{6}_\d{6}\.csv, Start Time Stamp:, \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}$", lines[0]);
					Assert.Equal("Elapsed Time (sec), Reader #, Antenna #, EPC, RSSI (dBm)", lines[1]);
					// Every counted read has one line after the two header lines.
					Assert.Equal(N(Rows()[0][4]), lines.Length - 2);
					// Each line holds the elapsed time under 10 s, the slot, antenna 1, one of the
					// three EPCs and an RSSI with one decimal.
					Assert.All(lines.Skip(2), line => Assert.Matches(@"^00:00:0\d\.\d{3}, " + rdr + @", 1, 30-00-60-60-00-00-00-00-00-00-00-0[123], -\d\d\.\d$", line));
					Assert.Equal(2, Setting("TagRecordSetting"));

					lines = read("radFirstReads", "First");
					// Cutting from character 12 drops the 12-character elapsed time
					// "00:00:0s.fff", and LastIndexOf drops the RSSI. Sorted, the lines must be
					// exactly the three EPCs, each once.
					Assert.Equal(Epcs.Select(epc => ", " + rdr + ", 1, " + epc), lines.Skip(2).Select(line => line.Substring(12, line.LastIndexOf(',') - 12)).OrderBy(x => x));
					Assert.Equal(1, Setting("TagRecordSetting"));

					// file only: every read to the file, none to the list
					On(() => C<CheckBox>("chkOnlyWriteToFile").Checked = true);
					lines = read("radRecordAll", "FileOnly");
					Assert.Equal(0, N(Rows()[0][4]));
					Assert.True(lines.Length > 5, "file-only lines: " + lines.Length);
					// Three files: All, First and FileOnly, since recording off wrote none.
					Assert.Equal(3, Directory.GetFiles(folder).Length);

					// console settings: save, then defaults
					On(() =>
					{
						C<CheckBox>("chkOnlyWriteToFile").Checked = false;
						C<RadioButton>("radFirstReads").Checked = true;
						C<TextBox>("txtTagDataFilename").Text = "Dock60";
					});
					On(() =>
					{
						// Walks up from the save button, selecting each enclosing tab page, so the
						// button sits on a shown page when clicked.
						for (Control c = C<Control>("btnSaveConsoleSettings"); c != null; c = c.Parent)
							if (c is TabPage page && page.Parent is TabControl tabs) tabs.SelectedTab = page;
					});
					Click("btnSaveConsoleSettings");
					Assert.Equal(new object[] { 1, folder, "Dock60" }, new[] { "TagRecordSetting", "TagRecordingFolder", "TagRecordingBaseFilename" }.Select(Setting));
					Assert.Contains("Console settings saved.", Text("messageResult"));
					Click("btnDefaultConsoleSettings");
					Assert.Equal(new object[] { 0, "", "TagData" }, new[] { "TagRecordSetting", "TagRecordingFolder", "TagRecordingBaseFilename" }.Select(Setting));
					// Defaults reset the controls as well as the settings.
					Assert.Equal(new object[] { true, "", "TagData" }, console.OnForm(() => new object[] { C<RadioButton>("radRecordingOff").Checked, C<TextBox>("txtTagSaveFolder").Text, C<TextBox>("txtTagDataFilename").Text }));
				}, IpA);
			}
			finally
			{
				// The folder is removed even when the test fails.
				Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// With a 500 ms keepalive and all sim tags killed, the console repeats "No Tags Read"
		/// notices and lists no rows. Holding the sim's lock then silences its stream until the
		/// console times out, reports a disconnect and stops reading.
		/// </summary>
		[Fact]
		public void KeepaliveAndTimeoutNotices()
		{
			WithReaders(sims =>
			{
				string rdr = Slot(IpA);
				SetUp("", "");
				On(() => C<NumericUpDown>("nudKeepaliveInterval").Value = 500);
				Assert.Equal(500, Setting("InventoryKeepaliveInterval"));
				// Killed tags go unreported by the sim; the flag is set under the sim's lock.
				lock (sims[0]) sims[0].Tags.ForEach(tag => tag.Killed = true);
				Click("btnReadContinuous");
				// Lines are split on '\n' only, so each may keep a trailing '\r'; both endings are
				// accepted.
				WaitFor("keepalive notices", () => Text("txtNotifications").Split('\n').Count(line => line.EndsWith(" No Tags Read\r") || line.EndsWith(" No Tags Read")) >= 2);
				Click("btnReadContinuous");
				WaitIdle();
				Assert.Empty(TagRows(rdr));

				lock (sims[0]) sims[0].Tags.ForEach(tag => tag.Killed = false);
				Click("btnReadContinuous");
				WaitFor("tags listed", () => TagRows(rdr).Count == 3);
				lock (sims[0])   // the reader stops answering: its stream sends nothing more
				{
					WaitFor("the time-out notice", () => Text("txtNotifications").Contains(" Tag read timed out"));
				}
				WaitIdle();
				Assert.Contains("Reader either disconnected or rebooted.", Text("txtNotifications"));
				Assert.Contains("Tag Read Stopped.", Text("txtNotifications"));
				// An unchanged count after half a second shows that reading really stopped.
				int total = N(Rows()[0][4]);
				Thread.Sleep(500);
				Assert.Equal(total, N(Rows()[0][4]));
			}, IpA);
		}
	}
}

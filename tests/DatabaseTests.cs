/*
 * Tests the console form's database page against a live PostgreSQL database through ODBC. It
 * covers the source, table and field lists, the connection test, saving the setup, row writes
 * during continuous and concurrent reads, and what happens when a saved source or table vanishes.
 * Each step runs on the shared form's thread through the fixture; message boxes that appear are
 * closed and their texts returned. Results are checked by querying the database directly through
 * the same DSN. The constructor saves four settings and Dispose restores them after pointing the
 * form back at the working source, so tests can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using rfid_console;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The database page of the shared console form against PostgreSQL through the user data source
	/// RfidTags (table tagreads) and the system data source RfidTagsSystem that .ci/run sets up.
	/// </summary>
	[Collection("Console form")]
	public class DatabaseTests : IDisposable
	{
		/// <summary>
		/// Ip is the simulated reader's address; the reader's row in lstSensors is found by
		/// matching it in the second column.
		/// </summary>
		const string Dsn = "RfidTags", Ip = "127.0.0.100";
		/// <summary>
		/// Registry key under HKEY_CURRENT_USER whose values name the user data sources;
		/// WithGoneSource adds and removes one value here.
		/// </summary>
		const string DsnList = @"Software\ODBC\ODBC.INI\ODBC Data Sources";
		/// <summary>
		/// EPCs in the hyphenated form the form writes; WithReader strips the hyphens for the
		/// simulator's tag file, and every cleanup and count query selects rows by their shared
		/// "30-00-10-" prefix.
		/// </summary>
		static readonly string[] Epcs = { "30-00-10-00-00-00-00-00-00-00-00-01", "30-00-10-00-00-00-00-00-00-00-00-02" };
		/// <summary>
		/// Order matters: the save test compares the first three values with Take(3) and checks
		/// DbWritingEnabled on its own.
		/// </summary>
		static readonly string[] DbSettings = { "OdbcDsn", "DbTableName", "DbFields", "DbWritingEnabled" };
		private readonly ConsoleFormFixture console;
		private readonly ApplicationSettingsBase settings;
		/// <summary>
		/// Holds the values in DbSettings order, captured before any test changes them.
		/// </summary>
		private readonly object[] savedSettings;

		public DatabaseTests(ConsoleFormFixture console)
		{
			this.console = console;
			// Reads the static Default property of the console assembly's Settings class by
			// reflection; the cast gives the string indexer used to read, restore and save values.
			settings = (ApplicationSettingsBase)typeof(SensArray).Assembly.GetType("rfid_console.Properties.Settings").GetProperty("Default").GetValue(null);
			savedSettings = DbSettings.Select(name => settings[name]).ToArray();
		}

		public void Dispose()
		{
			// Re-selecting RfidTags and tagreads leaves the form on a source and table that exist,
			// even when a test ended on RfidGone or a dropped table.
			OpenDbPage();
			Choose(Dsn);
			On(() =>
			{
				C<RadioButton>("radDbWritesDisabled").Checked = true;
				// OpenDbPage adds the page, so it is removed again and the top-level tabs go back
				// to the first page.
				console.Form.tabConsoleSetup.TabPages.Remove(console.Form.tbpSaveToDb);
				C<TabControl>("tabctlTopLevel").SelectedIndex = 0;
			});
			// Restored after the radio button is set, because checking a writes radio changes
			// DbWritingEnabled (the save test asserts this); restoring first would be overwritten.
			for (int i = 0; i < DbSettings.Length; i++)
				settings[DbSettings[i]] = savedSettings[i];
			settings.Save();
		}

		/// <summary>
		/// Looks up a field of the form by name, public or not; an unknown name gives a null
		/// FieldInfo and a NullReferenceException, and a wrong T gives an InvalidCastException.
		/// </summary>
		T C<T>(string name) => (T)typeof(SensArray).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(console.Form);

		/// <summary>
		/// Wraps an Action as a Func&lt;object&gt;, because the fixture's OnForm always returns a
		/// value.
		/// </summary>
		void On(Action work) => console.OnForm<object>(() => { work(); return null; });

		/// <summary>
		/// Polls done on the form's thread every 100 ms and fails with the text what once ms
		/// (default 8000) have passed; the condition is tested before the clock, so a condition
		/// true on the last poll still passes.
		/// </summary>
		void WaitFor(string what, Func<bool> done, int ms = 8000)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (!console.OnForm(done))
			{
				Assert.True(clock.ElapsedMilliseconds < ms, what);
				Thread.Sleep(100);
			}
		}

		/// <summary>Runs work on the form's thread and waits for it to end; the message boxes it shows are closed and their texts given.</summary>
		string Run(Action work)
		{
			// BeginInvoke rather than Invoke: work may block the form's thread in a modal box, and
			// the test thread must stay free to close it.
			IAsyncResult done = console.Form.BeginInvoke(work);
			List<string> texts = new List<string>();
			WaitFor("the work to end", () =>
			{
				// ToArray copies the matches first, because closing a box removes it from
				// Application.OpenForms while the loop runs; the text comes from the box's private
				// msgbox_text field.
				foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToArray())
				{
					texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
					box.Close();
				}
				return done.IsCompleted;
			});
			// Null means no box appeared, which tests assert with Assert.Null; several boxes are
			// joined with newlines in the order they were found.
			return texts.Count == 0 ? null : string.Join(Environment.NewLine, texts);
		}

		/// <summary>Selects the database page (which the views hide) as the user would: its tab selection fills it.</summary>
		string OpenDbPage()
		{
			On(() =>
			{
				// The page is removed and re-added so it exists and sits last, and index 0 is
				// selected, so the later selection is a real change and the page's selection
				// handler runs and fills the lists.
				C<TabControl>("tabctlTopLevel").SelectedTab = C<TabPage>("tpgSettings");
				console.Form.tabConsoleSetup.TabPages.Remove(console.Form.tbpSaveToDb);
				console.Form.tabConsoleSetup.TabPages.Add(console.Form.tbpSaveToDb);
				console.Form.tabConsoleSetup.SelectedIndex = 0;
			});
			// Run is used because filling the page may show a message box; the vanished-source
			// test expects that text from here.
			return Run(() => console.Form.tabConsoleSetup.SelectedTab = console.Form.tbpSaveToDb);
		}

		/// <summary>Chooses the user data source, table and the four fields (reader, antenna, EPC, timestamp).</summary>
		void Choose(string dsn, string table = "tagreads")
		{
			On(() =>
			{
				// Selecting the source fills lstTables, and selecting a table fills the field
				// boxes, as the listing test shows; with table null only the source is chosen and
				// the field boxes stay untouched.
				C<ListBox>("lstUserDataSources").SelectedItem = dsn;
				C<ListBox>("lstTables").SelectedItem = table;
				string[] fields = { "reader", "antenna", "epc", "readtime" };
				string[] boxes = { "cbxFieldReaderNumber", "cbxFieldAntennaNumber", "cbxFieldEPC", "cbxFieldTimestamp" };
				// The two arrays pair by index, so boxes[2] (EPC) gets fields[2] ("epc").
				for (int i = 0; i < 4 && table != null; i++)
					C<ComboBox>(boxes[i]).SelectedItem = fields[i];
			});
		}

		/// <summary>A user data source that the registry lists but unixODBC does not know (as if removed); test runs while it is listed.</summary>
		void WithGoneSource(Action test)
		{
			// CreateSubKey opens the key or creates it; the value name is the DSN and its data the
			// driver name, so the form lists RfidGone while connecting through it fails.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DsnList))
				key.SetValue("RfidGone", "PostgreSQL Unicode");
			try
			{
				test();
			}
			finally
			{
				// Runs even when the test fails; passing false to DeleteValue means a missing
				// value does not throw.
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DsnList))
					key.DeleteValue("RfidGone", false);
			}
		}

		/// <summary>A ReaderSim with the two tags, checked into the reader sequence; test runs on the Read Tags page.</summary>
		void WithReader(Action<ReaderSim.Sim> test)
		{
			// The temp tag file has one line per tag: the EPC hex digits without hyphens, then a
			// fixed second field.
			string tags = Path.GetTempFileName();
			File.WriteAllLines(tags, Epcs.Select(epc => epc.Replace("-", "") + " E28011052000AABBCCDD0100").ToArray());
			ReaderSim.Sim sim = new ReaderSim.Sim(new Dictionary<string, string> { { "ip", Ip }, { "mac", "00:1A:2B:00:01:00" }, { "tags", tags } });
			sim.Start();
			// Finds the reader's row by its IP in the second column and gives null until the
			// reader is listed; it touches the ListView, so it is only called on the form's
			// thread.
			Func<ListViewItem> row = () => C<ListView>("lstSensors").Items.Cast<ListViewItem>().FirstOrDefault(item => item.SubItems.Count > 1 && item.SubItems[1].Text == Ip);
			try
			{
				WaitFor("reader " + Ip + " listed", () => row() != null);
				On(() =>
				{
					// Checking the row puts the reader into the read sequence; clearing the tag
					// list makes the displayed count start from zero, which the save test compares
					// with the table.
					row().Checked = true;
					C<TabControl>("tabctlTopLevel").SelectedTab = C<TabPage>("tpgReadTags");
					C<RadioButton>("radStdMode").Checked = true;
					C<RadioButton>("radRecordingOff").Checked = true;
					C<TextBox>("txtStopAfter").Text = "";
					C<TextBox>("txtReaderDwellTime").Text = "60000";     // no reader rotation within a test
					C<Button>("btnClearTagList").PerformClick();
				});
				test(sim);
			}
			finally
			{
				// Unchecked before the simulator stops so later tests do not read from this
				// reader.
				On(() => row().Checked = false);
				sim.Stop();
				File.Delete(tags);
			}
		}

		/// <summary>Connections to the database other than the asking one.</summary>
		static long Connections() => Convert.ToInt64(Sql("SELECT COUNT(*) FROM pg_stat_activity WHERE datname = 'rfid' AND pid <> pg_backend_pid()"));

		/// <summary>
		/// Returns list box or combo box items as strings, read on the form's thread; any other
		/// control type throws InvalidCastException.
		/// </summary>
		string[] Items(string name) => console.OnForm(() =>
		{
			Control control = C<Control>(name);
			return (control is ListBox list ? (System.Collections.IList)list.Items : ((ComboBox)control).Items).Cast<object>().Select(item => item.ToString()).ToArray();
		});

		/// <summary>
		/// Opens a fresh connection per call and returns the first column of the first row; for
		/// DELETE and CREATE the result is unused. The connection is closed before returning, so
		/// Connections does not count it afterwards.
		/// </summary>
		static object Sql(string sql)
		{
			using (OdbcConnection db = new OdbcConnection("DSN=" + Dsn))
			{
				db.Open();
				return new OdbcCommand(sql, db).ExecuteScalar();
			}
		}

		[Fact]
		public void DatabasePageListsSourcesTablesAndFields()
		{
			// Null means the page filled without any message box.
			Assert.Null(OpenDbPage());
			Assert.Contains(Dsn, Items("lstUserDataSources"));
			Assert.Contains("RfidTagsSystem", Items("lstSystemDataSources"));
			On(() => C<ListBox>("lstUserDataSources").SelectedItem = Dsn);
			Assert.Contains("tagreads", Items("lstTables"));
			On(() => C<ListBox>("lstTables").SelectedItem = "tagreads");
			// Each field box lists the placeholder first, then the table's four columns in table
			// order.
			foreach (string box in new[] { "cbxFieldReaderNumber", "cbxFieldAntennaNumber", "cbxFieldEPC", "cbxFieldTimestamp" })
				Assert.Equal(new[] { "<Select Field>", "reader", "antenna", "epc", "readtime" }, Items(box));
		}

		[Fact]
		public void TestConnectionWritesCountsAndDeletesATestRow()
		{
			Assert.Null(OpenDbPage());
			Choose(Dsn);
			// Run collects the success box that the Test button shows.
			Assert.Equal("The connection to your database succeeded." + Environment.NewLine, Run(() => C<Button>("btnTestDbConnection").PerformClick()));
			// A zero count of antenna 99 rows means the test row the connection test wrote was
			// deleted again.
			Assert.Equal(0L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM tagreads WHERE antenna = 99")));
			WithGoneSource(() =>
			{
				Assert.Null(OpenDbPage());
				// Run is needed because choosing RfidGone shows a message box; its text is not
				// checked.
				Run(() => Choose("RfidGone", null));     // its tables can't be read: a message box
				Assert.StartsWith("The connection to your database failed:", Run(() => C<Button>("btnTestDbConnection").PerformClick()));
			});
			// Puts the form back on the working source before Dispose runs.
			Choose(Dsn);
		}

		[Fact]
		public void SavedSetupWritesOneRowAReadUntilTheReadEnds()
		{
			// Removes rows left by an earlier failed run, so the counts below start from zero.
			Sql("DELETE FROM tagreads WHERE epc LIKE '30-00-10-%'");
			Assert.Null(OpenDbPage());
			Choose(Dsn);
			// Saving stores the source, the table as "rfid;tagreads" (database name, then table)
			// and the four fields joined with semicolons.
			On(() => C<Button>("btnSaveDbSetup").PerformClick());
			Assert.EndsWith("Database setup saved." + Environment.NewLine, console.OnForm(() => console.Form.messageResult.Text));
			Assert.Equal(new object[] { Dsn, "rfid;tagreads", "reader;antenna;epc;readtime" }, DbSettings.Take(3).Select(name => settings[name]));
			On(() => C<RadioButton>("radDbWritesEnabled").Checked = true);
			Assert.True((bool)settings["DbWritingEnabled"]);

			WithReader(sim =>
			{
				// The null-coalescing operator turns "no box" into an empty string, because
				// DoesNotContain would throw on null.
				Assert.DoesNotContain("Cannot start read", Run(() => C<Button>("btnReadContinuous").PerformClick()) ?? "");
				// Waiting for at least six rows shows that writes go on during the read, not just
				// once.
				WaitFor("rows written", () => Convert.ToInt64(Sql("SELECT COUNT(*) FROM tagreads WHERE epc LIKE '30-00-10-%'")) >= 6);
				// The read holds one connection for its whole length; waiting for exactly one also
				// lets the test's own earlier connections end.
				WaitFor("the read's connection alone", () => Connections() == 1);     // a closed connection's server process may linger a moment
				sim.Stop();                                     // the reader ends the read
				WaitFor("the connection to close", () => Connections() == 0);
				// Reads the count column of the first row, which moves one column right when
				// chkDispXpc1 is checked; it must equal the rows written, one row per read.
				string total = console.OnForm(() => C<ListView>("lstTagDisplay").Items[0].SubItems[C<CheckBox>("chkDispXpc1").Checked ? 5 : 4].Text);
				Assert.Equal(total, Sql("SELECT COUNT(*) FROM tagreads WHERE epc LIKE '30-00-10-%'").ToString());
				// Each of the two EPCs was written with reader and antenna set and a timestamp
				// within the last minute of local time.
				Assert.Equal(Epcs.Length, Convert.ToInt32(Sql("SELECT COUNT(DISTINCT epc) FROM tagreads WHERE epc LIKE '30-00-10-%' AND reader IS NOT NULL AND antenna IS NOT NULL AND readtime > localtimestamp - interval '1 minute'")));
			});
			Sql("DELETE FROM tagreads WHERE epc LIKE '30-00-10-%'");

			// a concurrent read writes its reads as well
			WithReader(sim =>
			{
				// The first click starts the concurrent read without a message box; the second
				// click stops it.
				Assert.Null(Run(() => C<Button>("btnReadConcurrently").PerformClick()));
				WaitFor("rows written", () => Convert.ToInt64(Sql("SELECT COUNT(*) FROM tagreads WHERE epc LIKE '30-00-10-%'")) >= 6);
				Run(() => C<Button>("btnReadConcurrently").PerformClick());
				WaitFor("the connection to close", () => Connections() == 0);
			});
			// Removes this test's rows so later runs start from zero.
			Sql("DELETE FROM tagreads WHERE epc LIKE '30-00-10-%'");
		}

		[Fact]
		public void VanishedSourceOrTableTurnsWritesOffAndABadSourceStopsTheRead()
		{
			WithGoneSource(() =>
			{
				Assert.Null(OpenDbPage());
				// Run closes the box that selecting an unreadable source shows; the table list
				// then stays empty.
				Run(() => C<ListBox>("lstUserDataSources").SelectedItem = "RfidGone");
				Assert.Empty(Items("lstTables"));
				On(() => C<RadioButton>("radDbWritesEnabled").Checked = true);
				WithReader(sim =>
				{
					// The read refuses to start, and the button keeps its "Read" text.
					Assert.Contains("Cannot start read due to database connection error:", Run(() => C<Button>("btnReadContinuous").PerformClick()));
					Assert.Equal("Read", console.OnForm(() => C<Button>("btnReadContinuous").Text));
				});
			});
			// After the source is gone, filling the page reports the saved source as invalid,
			// switches writes off and stores false in the settings.
			Assert.Equal("The saved ODBC Data Set Name (RfidGone) is no longer valid." + Environment.NewLine +
				"Please set up and save a new database configuration.", OpenDbPage());
			Assert.True(console.OnForm(() => C<RadioButton>("radDbWritesDisabled").Checked));
			Assert.False((bool)settings["DbWritingEnabled"]);

			// A table is created so it can be chosen, then dropped after writes are enabled,
			// leaving a saved table that no longer exists.
			Sql("CREATE TABLE IF NOT EXISTS tagreads_gone (reader integer, antenna integer, epc varchar(128), readtime timestamp)");
			Choose(Dsn, "tagreads_gone");
			On(() => C<RadioButton>("radDbWritesEnabled").Checked = true);
			Sql("DROP TABLE tagreads_gone");
			Assert.Equal("The saved Data Table Name (tagreads_gone) is no longer valid." + Environment.NewLine +
				"Please set up and save a new database configuration.", OpenDbPage());
			Assert.True(console.OnForm(() => C<RadioButton>("radDbWritesDisabled").Checked));
			Assert.False((bool)settings["DbWritingEnabled"]);
			// Leaves the form on tagreads before Dispose.
			Choose(Dsn);
		}
	}
}

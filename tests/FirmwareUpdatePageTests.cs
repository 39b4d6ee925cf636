/*
 * FormDriver drives the shared console form for these tests and EngineeringTests. It runs handlers
 * by name on the form's thread, answers modal message boxes and file dialogs by finding them among
 * the open forms, polls for conditions and starts reader simulators. FirmwareUpdatePageTests uses
 * it for application, bootloader, bootstrap and configuration-file updates, checking the progress
 * text, version labels and the simulator's operating mode. Handlers that show a modal box are
 * started with Start (BeginInvoke) and answered from the test thread; the rest use Call, which
 * blocks until the handler returns. Each test keeps its images and configurations in its own temp
 * directory, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using rfid_console;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Drives the shared console form as a user would: calls the handlers the designer wires,
	/// answers its message boxes, waits for the controls the replies fill.
	/// </summary>
	public class FormDriver
	{
		/// <summary>
		/// Public so tests can reach controls and the updater directly.
		/// </summary>
		public readonly SensArray Form;
		readonly ConsoleFormFixture console;

		public FormDriver(ConsoleFormFixture console)
		{
			this.console = console;
			Form = console.Form;
		}

		public T OnForm<T>(Func<T> work) => console.OnForm(work);

		/// <summary>
		/// Wraps an Action as a Func&lt;object&gt; for the fixture's value-returning OnForm.
		/// </summary>
		public void OnForm(Action work) => console.OnForm<object>(() => { work(); return null; });

		/// <summary>Runs a wired handler (a click) on the form's thread and waits for it.</summary>
		public void Call(string handler) => OnForm(() => { ReaderListAndViewTests.Call(Form, handler, Form, EventArgs.Empty); });

		/// <summary>Starts a handler that will show a modal box; answer it with Answer.</summary>
		public void Start(string handler) => Form.BeginInvoke((MethodInvoker)(() => ReaderListAndViewTests.Call(Form, handler, Form, EventArgs.Empty)));

		/// <summary>
		/// Controls are looked up by field name through ReaderListAndViewTests.Ctl.
		/// </summary>
		public T Field<T>(string name) => ReaderListAndViewTests.Ctl<T>(Form, name);

		/// <summary>Waits for the next message box, presses button on it and gives its text.</summary>
		public string Answer(string button, int seconds = 10)
		{
			// Set inside the form-thread lambda and read afterwards on the test thread.
			string text = null;
			Form box = null;
			// Takes the first open message box, reads its private msgbox_text and clicks the
			// button whose text matches exactly; First throws, failing the test, when no button
			// matches.
			Until(() => OnForm(() =>
			{
				box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
				if (box == null)
					return false;
				text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
				box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
				return true;
			}), seconds, "no message box");
			// Waits until that very box has left OpenForms, so a later Answer cannot find it
			// again.
			Until(() => OnForm(() => !Application.OpenForms.Cast<Form>().Contains(box)), 5, "message box closed");
			Thread.Sleep(200);                                  // the handler goes on after the box
			return text;
		}

		/// <summary>Waits for the next file dialog, types path as its file name and presses button.</summary>
		public void AnswerFile(string path, string button)
		{
			// The file name field is taken to be the dialog's first editable combo box; the path
			// is typed there and the button named by its text ("Open" or "Save") is pressed.
			Until(() => OnForm(() =>
			{
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm");
				if (dialog == null)
					return false;
				dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
				dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
				return true;
			}), 10, "no file dialog");
		}

		public static void Until(Func<bool> condition, int seconds, string what) => Until(condition, seconds, () => what);

		/// <summary>
		/// The condition runs on the calling thread, so callers wrap form access in OnForm. The
		/// message is rebuilt on every poll, so WaitText's failure shows the box's text at that
		/// moment.
		/// </summary>
		public static void Until(Func<bool> condition, int seconds, Func<string> what)
		{
			DateTime until = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.Now < until, "timed out waiting: " + what());
				Thread.Sleep(100);
			}
		}

		/// <summary>Waits until the text box holds text.</summary>
		public void WaitText(TextBoxBase box, string text, int seconds = 10)
			=> Until(() => OnForm(() => box.Text.Contains(text)), seconds, () => "'" + text + "' in " + box.Name + ": " + OnForm(() => box.Text));

		/// <summary>
		/// True while any reader in the form's collection reports busy; read on the form's thread.
		/// </summary>
		public bool Busy() => OnForm(() => Form.readerCollection.Any(r => r.IsBusy()));

		/// <summary>Left-clicks the reader's row as the list's click handler expects and waits for its setup reads.</summary>
		public void SelectReader(string ip)
		{
			// The reader is matched by its IP in the second column of its row.
			Until(() => OnForm(() => Form.lstSensors.Items.Cast<ListViewItem>().Any(i => i.SubItems[1].Text == ip)), 10, "reader " + ip + " listed");
			OnForm(() => ReaderListAndViewTests.ClickRow(Form, ip));
			// The pause lets the setup reads start before Busy is checked.
			Thread.Sleep(300);
			Until(() => !Busy(), 10, "setup reads");
		}

		/// <summary>Opens a view as its menu handler does once the password check has passed.</summary>
		public void OpenView(Func<SensArray, object> view)
		{
			OnForm(() =>
			{
				// The declared type of currentView supplies Close and Open: the current view is
				// closed, replaced with the view the factory builds, and opened with true.
				FieldInfo current = typeof(SensArray).GetField("currentView", BindingFlags.Instance | BindingFlags.NonPublic);
				current.FieldType.GetMethod("Close").Invoke(current.GetValue(Form), null);
				current.SetValue(Form, view(Form));
				current.FieldType.GetMethod("Open").Invoke(current.GetValue(Form), new object[] { true });
			});
		}

		public ReaderSim.Sim StartSim(string ip, params string[] options)
		{
			var settings = new Dictionary<string, string> { { "ip", ip }, { "mac", "00:1A:2B:00:00:" + ip.Split('.')[3] }, { "name", "Bench" + ip.Split('.')[3] } };
			for (int i = 0; i < options.Length; i += 2)
				settings[options[i]] = options[i + 1];
			var sim = new ReaderSim.Sim(settings);
			sim.Start();
			return sim;
		}
	}

	[Collection("Console form")]
	public class FirmwareUpdatePageTests : IDisposable
	{
		readonly FormDriver ui;
		readonly SensArray form;
		/// <summary>
		/// A GUID name gives each test instance its own directory.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "fwpage-" + Guid.NewGuid().ToString("N"));
		readonly List<ReaderSim.Sim> sims = new List<ReaderSim.Sim>();

		public FirmwareUpdatePageTests(ConsoleFormFixture console)
		{
			ui = new FormDriver(console);
			form = console.Form;
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			ui.Call("mniViewStandardTabs_Click");
			foreach (ReaderSim.Sim sim in sims)
				sim.Stop();
			// Deletes recursively, taking every image and configuration file the test wrote.
			Directory.Delete(dir, true);
		}

		ReaderSim.Sim Sim(string ip, params string[] options)
		{
			ReaderSim.Sim sim = ui.StartSim(ip, options);
			sims.Add(sim);
			return sim;
		}

		/// <summary>An Intel-HEX image spanning start..end (physical addresses), as FirmwareUpdateTests builds.</summary>
		string HexImage(string name, uint start, uint end) => global::FirmwareUpdateTests.HexImage(dir, name, start, end);

		[Fact]
		public void ApplicationUpdateFromHexFileThenVerifyAndRestart()
		{
			ReaderSim.Sim sim = Sim("127.0.0.90");
			ui.OpenView(f => new ProductionView(f));
			ui.SelectReader("127.0.0.90");

			// a restart with no update before it in this console: the reader's APP heartbeat ends the wait
			ui.OnForm(() => { form.messageResult.Clear(); form.txtBLPortNumber.Text = "3986"; });
			sim.OpMode = "UPD";
			ui.Call("mniRestartApplication_Click");
			ui.WaitText(form.messageResult, "Click on reader to reconnect", 10);
			Assert.Equal("APP", sim.OpMode);
			Assert.DoesNotContain("succeeded", ui.OnForm(() => form.messageResult.Text));   // nothing was updated
			// The updater must be back at IDLE with the wait cursor off.
			Assert.True(ui.OnForm(() => form.appUpdater.state == AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE && !Application.UseWaitCursor));

			// a file for the bootloader's range is refused before the reader is touched
			ui.OnForm(() => { ui.Field<TextBox>("txtAppFirmwareFilename").Text = HexImage("bl.hex", 0x1D000000, 0x1D000100); });
			ui.Start("btnNext_Click");
			Assert.Contains("Address range of hex file is not valid for the Application firmware.", ui.Answer("OK"));
			Assert.Equal("APP", sim.OpMode);

			// An image in the application's range is accepted; after confirming, the update must
			// succeed and the reader return to "APP".
			ui.OnForm(() => { form.messageResult.Clear(); ui.Field<TextBox>("txtAppFirmwareFilename").Text = HexImage("app.hex", 0x1D050000, 0x1D1F8000); });
			ui.Start("btnNext_Click");
			Assert.Equal("Are you sure you want to update the reader's firmware?", ui.Answer("OK"));
			ui.WaitText(form.messageResult, "Updating application firmware succeeded.", 20);
			Assert.Equal("V2.5", ui.OnForm(() => form.lblBLVersionNumber.Text));
			// The progress bar's Maximum must be 5 for this image.
			Assert.Equal(5, ui.OnForm(() => form.progbarProgramming.Maximum));
			ui.WaitText(form.messageResult, "Click on reader to reconnect", 10);
			Assert.Equal("APP", sim.OpMode);
			Assert.True(ui.OnForm(() => form.btnNext.Enabled && !Application.UseWaitCursor));

			// verify from the pop-up menu, with the reader back in its loader
			sim.OpMode = "UPD";
			ui.Call("mniVerifyFirmware_Click");
			ui.WaitText(form.messageResult, "Firmware verified.");
		}

		[Fact]
		public void BootloaderAndBootstrapUpdateThroughLoaderMode()
		{
			ReaderSim.Sim sim = Sim("127.0.0.91");
			ui.OpenView(f => new ProductionView(f));
			ui.SelectReader("127.0.0.91");
			TextBox file = ui.Field<TextBox>("txtBLFirmwareFilename");
			CheckBox bootstrap = ui.Field<CheckBox>("chkBootstrapCode");

			// Sets the loader port to 3986 and loads a bootloader-range image before the update.
			ui.OnForm(() => { form.txtBLPortNumber.Text = "3986"; file.Text = HexImage("bl.hex", 0x1D000000, 0x1D000100); });
			ui.Start("btnBLNext_Click");
			Assert.Equal("Are you sure you want to update the reader's Bootloader?", ui.Answer("OK"));
			ui.WaitText(form.messageResult, "Updating bootloader firmware succeeded.", 20);
			Assert.Equal("2.5", ui.OnForm(() => form.lblBldrBLVersionNumber.Text));
			ui.WaitText(form.messageResult, "Click on reader to reconnect");

			// Checking chkBootstrapCode makes the same file box and button run a bootstrap update
			// instead.
			ui.OnForm(() => { form.messageResult.Clear(); bootstrap.Checked = true; file.Text = HexImage("boot.hex", 0x1FC00000, 0x1FC00100); });
			try
			{
				ui.Start("btnBLNext_Click");
				Assert.Equal("Are you sure you want to update the reader's BOOTSTRAP?", ui.Answer("OK"));
				ui.WaitText(form.messageResult, "Updating bootstrap firmware succeeded.", 20);
				ui.WaitText(form.messageResult, "Click on reader to reconnect");
				Assert.Equal("APP", sim.OpMode);
			}
			finally
			{
				// Unchecked even on failure, so later tests get a bootloader update from this
				// button.
				ui.OnForm(() => bootstrap.Checked = false);
			}
		}

		/// <summary>
		/// Writes a JSON configuration into the test directory. steps are pairs of code type and
		/// file name, so ("bootloader", "SAEnt_BL.hex", "application", "SAEnt_PICFW.hex") gives two
		/// steps; a trailing odd element is dropped by the division by two.
		/// </summary>
		string Config(string name, string readerType, params string[] steps)
		{
			var config = new
			{
				Title = "ElreNex Updater Configuration",
				ReaderType = readerType,
				ReleaseDate = "2023-01-11",
				Steps = Enumerable.Range(0, steps.Length / 2).Select(i => new { code_type = steps[2 * i], file_location = steps[2 * i + 1] }).ToArray(),
				FinalVersions = new { bootstrap = "1.2", bootloader = "V2.5", application = "B.23.01.11.51" }
			};
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(config));
			return path;
		}

		void UpdateAll(string config)
		{
			// Clears the progress box so waits see only this run; Start is used because the
			// handler shows modal boxes.
			ui.OnForm(() => { ui.Field<TextBox>("txtUpdateAllProgress").Clear(); ui.Field<TextBox>("txtUpdaterConfigFile").Text = config; });
			ui.Start("btnUpdateAll_Click");
		}

		[Fact]
		public void UpdateAllFromConfigurationFile()
		{
			ReaderSim.Sim sim = Sim("127.0.0.92");
			ui.SelectReader("127.0.0.92");
			// The images are written before any configuration names them.
			HexImage("SAEnt_BL.hex", 0x1D000000, 0x1D000100);
			HexImage("SAEnt_PICFW.hex", 0x1D050000, 0x1D1F8000);
			TextBox progress = ui.Field<TextBox>("txtUpdateAllProgress");

			// A path in the test directory that was never written.
			UpdateAll(Path.Combine(dir, "none.cfg"));
			Assert.StartsWith("Configuration file specified doesn't exist.", ui.Answer("OK"));
			UpdateAll(Config("pro.cfg", "SensArray Pro", "bootloader", "SAEnt_BL.hex"));
			Assert.StartsWith("Configuration file and reader type don't match.", ui.Answer("OK"));
			ui.WaitText(progress, "Checking configuration file ... Failed!");
			// A step naming an image that was never written is refused with the same mismatch
			// message as a wrong reader type.
			UpdateAll(Config("missing.cfg", "SensArray Enterprise", "bootloader", "SAEnt_BL2.hex"));
			Assert.StartsWith("Configuration file and reader type don't match.", ui.Answer("OK"));

			UpdateAll(Config("all.cfg", "SensArray Enterprise", "bootloader", "SAEnt_BL.hex", "application", "SAEnt_PICFW.hex"));
			Assert.Equal("Are you sure you want to update the reader's firmware?", ui.Answer("OK"));
			ui.WaitText(progress, "Reader firmware update succeeded", 30);
			string text = ui.OnForm(() => progress.Text);
			// Each expected line is checked with a trailing newline, so it must stand whole at the
			// end of a line of progress text.
			foreach (string line in new[] { "Starting update", "Step 1 of 2. Updating bootloader.", "Programming ...", "Firmware verified. Restarting ...",
				"BOOTLOADER update step complete", "Step 2 of 2. Updating application.", "APPLICATION update step complete", "Rebooting ...",
				"  Bootloader Version 'V2.5' verified.", "  Application Version 'B.23.01.11.51' verified." })
				Assert.Contains(line + Environment.NewLine, text);
			// The button is enabled again once the update has ended.
			Assert.True(ui.OnForm(() => form.btnUpdateAll.Enabled));

			// a step whose image does not fit its type fails the update
			UpdateAll(Config("bad.cfg", "SensArray Enterprise", "application", "SAEnt_BL.hex"));
			Assert.Equal("Are you sure you want to update the reader's firmware?", ui.Answer("OK"));
			ui.WaitText(progress, "ERROR: Reader Update Failed.");
			Assert.Contains("ERROR: Internal Error: Failed to open Application file", ui.OnForm(() => progress.Text));
			Assert.DoesNotContain("succeeded", ui.OnForm(() => progress.Text));

			// the machine is done with: a single-image update starts again
			ui.OpenView(f => new ProductionView(f));
			ui.OnForm(() => { form.messageResult.Clear(); ui.Field<TextBox>("txtAppFirmwareFilename").Text = Path.Combine(dir, "SAEnt_PICFW.hex"); });
			ui.Start("btnNext_Click");
			ui.Answer("OK");
			ui.WaitText(form.messageResult, "Updating application firmware succeeded.", 20);
			ui.WaitText(form.messageResult, "Click on reader to reconnect");
		}

		[Fact]
		public void UpdatesEndInFailureWhenTheLoaderDoesNotAnswer()
		{
			// The simulator's loader listens on 3996, and the form is only pointed there for the
			// restart at the end, so the loader gives no answer.
			Sim("127.0.0.93", "blport", "3996");
			ui.SelectReader("127.0.0.93");
			HexImage("SAEnt_PICFW.hex", 0x1D050000, 0x1D1F8000);
			TextBox progress = ui.Field<TextBox>("txtUpdateAllProgress");
			UpdateAll(Config("app.cfg", "SensArray Enterprise", "application", "SAEnt_PICFW.hex"));
			Assert.Equal("Are you sure you want to update the reader's firmware?", ui.Answer("OK"));
			// The failure box can take up to 30 s to appear.
			Assert.StartsWith("Reader Update Failed.", ui.Answer("OK", 30));
			string text = ui.OnForm(() => progress.Text);
			Assert.Contains("Fatal Error(2). Unable to get bootloader version number.", text);
			Assert.DoesNotContain("succeeded", text);

			// the application update alone ends at the updater's error state: its message, no success
			ui.OnForm(() => { form.messageResult.Clear(); ui.Field<TextBox>("txtAppFirmwareFilename").Text = Path.Combine(dir, "SAEnt_PICFW.hex"); });
			ui.Start("btnNext_Click");
			Assert.Equal("Are you sure you want to update the reader's firmware?", ui.Answer("OK"));
			ui.WaitText(form.messageResult, "Unable to read bootloader version number.", 30);
			Assert.DoesNotContain("succeeded", ui.OnForm(() => form.messageResult.Text));

			// a restart through the loader's own port brings the reader and the updater back
			ui.OnForm(() => form.txtBLPortNumber.Text = "3996");
			ui.Call("mniRestartApplication_Click");
			ui.WaitText(form.messageResult, "Click on reader to reconnect", 10);
			Assert.True(ui.OnForm(() => form.appUpdater.state == AsyncRFIDReader.CodeUpdater.UpdaterStates.IDLE && !Application.UseWaitCursor));
		}
	}
}

/*
 * Checks views and access on the shared console form. It covers menu views behind passwords, pages
 * each view adds and removes, EPIC and advanced-feature prompts, refusal of a console customer
 * key, layout by module type and model, settings written by controls, and opening the licence
 * link. Answer handles modal dialogs: it starts work on the form's thread with BeginInvoke, waits
 * for a dialog of the expected type, answers it on the form's thread and then waits for the work.
 * Tests that change the view or settings put them back in finally blocks, since other test classes
 * share the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using rfid_console;
using Xunit;
using static Tests.ReaderListAndViewTests;
using View = rfid_console.View;

namespace Tests
{
	/// <summary>Views, access checks, the console customer key, module layout and console settings.</summary>
	[Collection("Console form")]
	public class ViewTests
	{
		private readonly ConsoleFormFixture console;
		private SensArray Form => console.Form;

		public ViewTests(ConsoleFormFixture console)
		{
			this.console = console;
		}

		private void Do(Action work) => console.OnForm<object>(() => { work(); return null; });

		/// <summary>
		/// Reads the form's currentView field on the form's thread.
		/// </summary>
		private View CurrentView => console.OnForm(() => Ctl<View>(Form, "currentView"));

		/// <summary>Opens a view as the menu handlers do once the check has passed.</summary>
		private void Switch(View view) => new FormDriver(console).OpenView(form => view);

		/// <summary>Starts work that shows a modal dialog of type T, answers it, and waits for the work to end.</summary>
		private void Answer<T>(Action start, Action<T> answer) where T : Form
		{
			// BeginInvoke rather than Invoke, because start blocks inside ShowDialog until the
			// dialog is answered.
			IAsyncResult done = Form.BeginInvoke(start);
			// Polling with OnForm works while the dialog is open because its modal message loop
			// still runs calls invoked on the form.
			WaitFor(() => console.OnForm(() => Application.OpenForms.OfType<T>().Any()), typeof(T).Name);
			Do(() => answer(Application.OpenForms.OfType<T>().First()));
			Form.EndInvoke(done);
		}

		/// <summary>
		/// Pages are hidden by removing them from their tab control, so membership shows whether a
		/// view includes a page.
		/// </summary>
		private bool Has(TabControl tabs, TabPage page) => console.OnForm(() => tabs.TabPages.Contains(page));

		/// <summary>
		/// Standard view starts without the restricted pages. A wrong Certification password keeps
		/// the same view object, a cancelled Production password installs a new StandardView, and
		/// neither stores a password.
		/// </summary>
		[Fact]
		public void MenuViewsAskForPasswordAndRefuseAsTheCodeSays()
		{
			View standard = CurrentView;
			Assert.IsType<StandardView>(standard);
			Assert.True(console.OnForm(() => Form.mniStandardView.Checked));
			Assert.False(Has(Form.tabctlTopLevel, Form.tpgCertification) || Has(Form.tabctlTopLevel, Form.tpgProduction));
			Assert.False(Has(Form.tabConsoleSetup, Form.tbpSaveToDb) || Has(Form.tabConsoleSetup, Form.tbpEPIC));
			Assert.False(Has(Form.tabctlConfigurationPages, Form.tpgPoE) || Has(Form.tabctlConfigurationPages, Form.tpgUpdates));
			Assert.False(Has(Form.tabctlCommissioning, Form.tpgFEC) || Has(Form.tabctlCommissioning, Form.tpgLockDataBanks) || Has(Form.tabctlCommissioning, Form.tpgKillTag));
			Assert.False(Has(Form.tabctlRfidSetup, Form.tpgTempNotification));

			// a wrong password: Certification keeps the current view
			Answer<DialogRequestPassword>(Form.mniCertificationView.PerformClick, dlg => { dlg.txtPassword.Text = "letmein"; dlg.DialogResult = DialogResult.OK; });
			Assert.False(console.OnForm(() => Form.mniCertificationView.Checked));
			Assert.Same(standard, CurrentView);
			Assert.False(Has(Form.tabctlTopLevel, Form.tpgCertification));

			// a cancelled password: Production falls back to a Standard view
			Answer<DialogRequestPassword>(Form.mniProductionView.PerformClick, dlg => dlg.DialogResult = DialogResult.Cancel);
			Assert.False(console.OnForm(() => Form.mniProductionView.Checked));
			Assert.IsType<StandardView>(CurrentView);
			Assert.NotSame(standard, CurrentView);
			Assert.False(Has(Form.tabctlTopLevel, Form.tpgProduction));
			// Joining both passwords and comparing with "" checks that both are still empty.
			Assert.Equal("", (string)Setting("MfgPassword") + (string)Setting("EngPassword"));
		}

		[Fact]
		public void CertificationAndProductionViewsOpenAndCloseTheirPages()
		{
			try
			{
				Switch(new CertificationView(Form));
				Assert.True(console.OnForm(() => Form.tabctlTopLevel.SelectedTab == Form.tpgCertification && Form.mniCertificationView.Checked));
				Switch(new StandardView(Form));
				Assert.False(Has(Form.tabctlTopLevel, Form.tpgCertification));

				Switch(new ProductionView(Form));
				Assert.True(Has(Form.tabctlTopLevel, Form.tpgCertification) && Has(Form.tabctlTopLevel, Form.tpgProduction));
				Assert.True(Has(Form.tabctlRfidSetup, Form.tpgTempNotification) && Has(Form.tabctlConfigurationPages, Form.tpgPoE));
				Assert.True(Has(Form.tabctlCommissioning, Form.tpgFEC) && Has(Form.tabctlCommissioning, Form.tpgLockDataBanks) && Has(Form.tabctlCommissioning, Form.tpgKillTag));
				Assert.True(Has(Form.tabUpdateOptions, Form.tabUpdateApplication));
				// In Production view the Updates page sits directly after tpgUpdatesNew.
				Assert.Equal(console.OnForm(() => Form.tabctlConfigurationPages.TabPages.IndexOf(Form.tpgUpdatesNew) + 1), console.OnForm(() => Form.tabctlConfigurationPages.TabPages.IndexOf(Form.tpgUpdates)));
				Assert.True(console.OnForm(() => Form.mniProductionView.Checked && !Form.mniCertificationView.Checked));
				Assert.True(console.OnForm(() => Shown(Form.btnProgramCustomRegion) && Shown(Form.btnCheckTemperature) && Shown(Form.lblModuleTemp)));

				Switch(new StandardView(Form));                   // closing Production drops Certification too
				Assert.False(Has(Form.tabctlTopLevel, Form.tpgCertification) || Has(Form.tabctlTopLevel, Form.tpgProduction));
				Assert.False(Has(Form.tabctlRfidSetup, Form.tpgTempNotification) || Has(Form.tabctlConfigurationPages, Form.tpgPoE) || Has(Form.tabctlConfigurationPages, Form.tpgUpdates));
				Assert.False(Has(Form.tabctlCommissioning, Form.tpgFEC) || Has(Form.tabctlCommissioning, Form.tpgKillTag));
				Assert.False(console.OnForm(() => Shown(Form.btnProgramCustomRegion) || Shown(Form.btnCheckTemperature) || Form.mniProductionView.Checked || Form.mniCertificationView.Checked));
				Assert.True(console.OnForm(() => Form.mniStandardView.Checked));
			}
			finally
			{
				// Returns the shared form to a Standard view if a step failed while another view
				// was open.
				if (!(CurrentView is StandardView))
					Switch(new StandardView(Form));
			}
		}

		[Fact]
		public void EpicPageAsksForPasswordAndSendsBackOnWrongOne()
		{
			Do(() =>
			{
				// Adds the EPIC page when absent, so selecting it can raise the password prompt.
				if (!Form.tabctlConfigurationPages.TabPages.Contains(Form.tpgEPIC))
					Form.tabctlConfigurationPages.TabPages.Add(Form.tpgEPIC);
				// the pages show once a reader is selected (SetupCommunications), on the Configure tab
				Ctl<Label>(Form, "lblInitialMessage").Visible = false;
				Form.tabctlConfigurationPages.Visible = true;
				Form.tabctlTopLevel.SelectedTab = Ctl<TabPage>(Form, "tpgConfigure");
				// A page other than the first is selected beforehand, so the return to index 0
				// after a wrong password is visible.
				Form.tabctlConfigurationPages.SelectedIndex = 1;
			});
			string title = null;
			Answer<DialogRequestPassword>(() => Form.tabctlConfigurationPages.SelectedTab = Form.tpgEPIC,
				dlg => { title = dlg.Text; dlg.txtPassword.Text = "epic"; dlg.DialogResult = DialogResult.OK; });
			Assert.Equal("Access EPIC", title);
			Assert.Equal(0, console.OnForm(() => Form.tabctlConfigurationPages.SelectedIndex));
			Assert.Equal("", Setting("EPICPassword"));
		}

		[Fact]
		public void AdvancedPagesWarnUntilToldNotTo()
		{
			try
			{
				// Clears advancedTabOkForSession by reflection, so entering an advanced page shows
				// the warning again.
				Do(() => typeof(SensArray).GetField("advancedTabOkForSession", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, false));
				Answer<AdvancedFeaturesWarning>(() => Call(Form, "tabAdvanced_Enter", null, EventArgs.Empty), dlg => dlg.DialogResult = DialogResult.Cancel);
				Assert.Same(Ctl<TabPage>(Form, "tpgConfigure"), console.OnForm(() => Form.tabctlTopLevel.SelectedTab));
				Assert.Equal(false, Setting("SuppressAdvancedFeaturesWarning"));

				Answer<AdvancedFeaturesWarning>(() => Call(Form, "tpgGen2Settings_Enter", null, EventArgs.Empty), dlg => { dlg.chkSuppressWarning.Checked = true; dlg.DialogResult = DialogResult.OK; });
				Assert.Equal(true, Setting("SuppressAdvancedFeaturesWarning"));
				// With the warning suppressed no dialog opens, so a blocking Do call is used here.
				Do(() => Call(Form, "tabAdvanced_Enter", null, EventArgs.Empty));     // no dialog: it would block here
			}
			finally
			{
				// Sets the suppress setting back to false for the other tests.
				Setting("SuppressAdvancedFeaturesWarning", false);
			}
		}

		[Fact]
		public void ConsoleCustomerKeyIsRefused()
		{
			// A key file whose JSON text names customer and codec ids but is not a valid key.
			string dir = Path.Combine(Path.GetTempPath(), "i5-11-keys"), key = Path.Combine(dir, "key.dat");
			Directory.CreateDirectory(dir);
			File.WriteAllText(key, "{ \"note\": \"Customer SU000042, Codec SC0007\" }");
			TextBox consoleKey = Ctl<TextBox>(Form, "txtConsoleCustomerKeyFile");
			Label info = Ctl<Label>(Form, "lblConsoleCustKeyInfo");
			try
			{
				Do(() =>
				{
					consoleKey.Text = key;
					Call(Form, "btnLoadConsoleCustomerKey_Click", null, EventArgs.Empty);
				});
				Assert.Contains("Customer key file was not valid.", console.OnForm(() => Form.messageResult.Text));
				Assert.StartsWith("Customer key file was not valid.", console.OnForm(() => Ctl<TextBox>(Form, "txtNotifications").Text));
				Assert.Equal("Console Customer Key Not Loaded", console.OnForm(() => info.Text));
				// behind the codec's check: the ids come from the file text
				Do(() => Call(Form, "DisplayConsoleCustomerKeyInfo", true));
				Assert.Equal("Customer Id: SU000042, Codec Id: SC0007", console.OnForm(() => info.Text));
			}
			finally
			{
				Do(() => consoleKey.Text = "");
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void LayoutFollowsModuleTypeAndModel()
		{
			try
			{
				// These three versions all give the same layout: antennas labelled from 1,
				// select-before-read shown, no SNTP or Wi-Fi group, and no GPS page.
				foreach (string version in new[] { "A.20.01.01.51", "B.23.01.11.51", "C.21.02.01.51" })
				{
					SensArrayProperties props = new SensArrayProperties(new RFID.Notifications.HeartbeatProperties { { "ReaderVersion", version } });
					Do(() => CurrentView.SetModuleDependentFieldVisibility(props.GetModuleType(), version));
					Assert.Equal(new[] { "Antenna 1", "Antenna 4" }, console.OnForm(() => new[] { Form.lblStatusAnt0Title.Text, Form.lblPowerPort3.Text }));
					Assert.Equal(new[] { "Ant 1", "Ant 2", "Ant 3", "Ant 4" }, console.OnForm(() => Form.cbxSeq1.Items.Cast<object>().Select(item => item.ToString()).ToArray()));
					Assert.True(console.OnForm(() => Shown(Form.radSelectB4Read) && !Shown(Form.gbxSntpSetup) && !Shown(Form.gbxConfigureWiFi)));
					Assert.False(Has(Form.tabctlConfigurationPages, Form.tpgGPS));
				}

				// a version of no known module letter gives the first module type, MODULE_UHF: internal antenna, SNTP
				SensArrayProperties uhf = new SensArrayProperties(new RFID.Notifications.HeartbeatProperties { { "ReaderVersion", "U.23.01.11.51" } });
				Assert.Equal(RFID.Reader.MODULE_TYPE.MODULE_UHF, uhf.GetModuleType());
				Do(() => CurrentView.SetModuleDependentFieldVisibility(uhf.GetModuleType(), "U.23.01.11.51"));
				Assert.Equal(new[] { "Internal", "Antenna 3" }, console.OnForm(() => new[] { Form.lblStatusAnt0Title.Text, Form.lblPowerPort3.Text }));
				Assert.True(console.OnForm(() => Shown(Form.gbxSntpSetup) && Shown(Form.chkKeepIPV4Setup) && !Shown(Form.gbxConfigureWiFi)));

				// the GPS/IMU module: its pages, Wi-Fi in the SNTP group's place, no select-before-read
				Do(() => CurrentView.SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING_NO_REGION, "C.21.02.01.01"));
				Assert.True(Has(Form.tabctlConfigurationPages, Form.tpgGPS) && Has(Form.tabctlConfigurationPages, Form.tpgIMU));
				Assert.True(console.OnForm(() => Shown(Form.gbxConfigureWiFi) && !Shown(Form.gbxSntpSetup) && !Shown(Form.radSelectB4Read)));

				// the engineering module has no AutoSens page; the next module brings it back
				Do(() => CurrentView.SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE.MODULE_ENGINEERING, "B.23.01.11.51"));
				Assert.False(Has(Form.tabctlTopLevel, Form.tpgAutoSens));
				Do(() => CurrentView.SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE.Type_SensArraySeB61Mux, "B.23.01.11.51"));
				Assert.True(Has(Form.tabctlTopLevel, Form.tpgAutoSens));

				// Maps each model string to the only picture that must be shown; null means none
				// of them is shown.
				Dictionary<string, PictureBox> pictures = new Dictionary<string, PictureBox>
				{
					{ "S33111", Form.picSensArrayPlus }, { "S32000", Form.picSensArray }, { "SO21000", null }, { "SO21330", Form.picSensArrayOnePro },
					{ "SP13350", Form.picSensArrayPlus }, { "SE24370", Form.picSensArrayEnterprise }, { "SX11480", Form.picSensX }
				};
				foreach (KeyValuePair<string, PictureBox> model in pictures)
				{
					Do(() => CurrentView.SetReaderPictureByModel(model.Key));
					Assert.Equal(model.Key, console.OnForm(() => Form.lblModel.Text));
					// For each distinct picture, whether it is the expected one must match whether
					// it is shown, so exactly the expected picture is visible.
					Assert.Equal(pictures.Values.Distinct().Where(pic => pic != null).Select(pic => pic == model.Value),
						console.OnForm(() => pictures.Values.Distinct().Where(pic => pic != null).Select(Shown).ToArray()));
				}
			}
			finally
			{
				// Returns the form to the Type_SensArraySeB61Mux layout, which also brings the
				// AutoSens page back.
				Do(() => CurrentView.SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE.Type_SensArraySeB61Mux, "B.23.01.11.51"));
			}
		}

		[Fact]
		public void ConsoleSettingsAreSaved()
		{
			// The original values, written back in the finally block.
			object keepalive = Setting("InventoryKeepaliveInterval"), keepIPv4 = Setting("KeepIPv4Setup"), decode = Setting("DecodeOnConsole"), epic = Setting("EPICPowered");
			CheckBox epicEnabled = console.OnForm(() => Ctl<CheckBox>(Form, "cbEPICEnabled"));
			try
			{
				Do(() =>
				{
					Form.nudKeepaliveInterval.Value = 2500;
					Form.chkKeepIPV4Setup.Checked = !(bool)keepIPv4;
					Form.chkDecodeOnConsole.Checked = !(bool)decode;
				});
				Assert.Equal(2500, Setting("InventoryKeepaliveInterval"));
				Assert.Equal(!(bool)keepIPv4, Setting("KeepIPv4Setup"));
				Assert.Equal(!(bool)decode, Setting("DecodeOnConsole"));
				// EPIC disabled hides the EPIC decode page; enabled shows it once, first
				Do(() => epicEnabled.Checked = false);
				Assert.Equal(new object[] { false, false }, console.OnForm(() => new object[] { Setting("EPICPowered"), Form.tabctlEpicMultiSelect.TabPages.Contains(Form.tbEPIC) }));
				Do(() => epicEnabled.Checked = true);
				// Re-enabling EPIC puts tbEPIC first and adds it only once.
				Assert.Equal(new object[] { true, Form.tbEPIC, 1 }, console.OnForm(() => new object[] { Setting("EPICPowered"), Form.tabctlEpicMultiSelect.TabPages[0], Form.tabctlEpicMultiSelect.TabPages.Cast<TabPage>().Count(page => page == Form.tbEPIC) }));
			}
			finally
			{
				Do(() =>
				{
					Form.nudKeepaliveInterval.Value = (int)keepalive;
					Form.chkKeepIPV4Setup.Checked = (bool)keepIPv4;
					Form.chkDecodeOnConsole.Checked = (bool)decode;
					epicEnabled.Checked = (bool)epic;
				});
			}
		}

		[Fact]
		public void AboutLicenceLinkIsOpened()
		{
			// The link is an executable shell script that creates a marker file, so the file's
			// appearance shows the handler started the link.
			string dir = Path.Combine(Path.GetTempPath(), "about-link"), opened = Path.Combine(dir, "opened"), link = Path.Combine(dir, "link.sh");
			Directory.CreateDirectory(dir);
			// Any marker from a previous run is removed, so only this click can create it.
			File.Delete(opened);
			File.WriteAllText(link, "#!/bin/sh\ntouch '" + opened + "'\n");
			// chmod marks the script as executable so it can be started.
			System.Diagnostics.Process.Start("chmod", "+x " + link).WaitForExit();
			Do(() => Call(Form, "rtbLicenseAgreementText_LinkClicked", Form, new LinkClickedEventArgs(link)));
			WaitFor(() => File.Exists(opened), "the link opened by the shell");
		}
	}
}

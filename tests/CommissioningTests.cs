/*
 * Drives the console's Commission Tags page against simulated readers. Each test builds a Station,
 * which records the shared form's settings and starts a ReaderSim on its own 127.0.0.x address,
 * with the test's tags written as lines of a temporary file. The Station then waits for the reader
 * to be listed and selects it. Tests set controls and click buttons through the form's thread and
 * wait for the reader's command queue to drain. They then check the boxes, the message log and the
 * power the sim holds. Disposing the Station puts the form back and stops the sim, so the tests of
 * the "Console form" collection can share one form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AsyncRFIDReader;
using Newtonsoft.Json.Linq;
using rfid_console;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Tag commissioning from the Commission Tags page, against a ReaderSim holding the tags of each test.
	/// </summary>
	[Collection("Console form")]
	public class CommissioningTests
	{
		// EPC TID USER ACCESS KILL; the third tag's TID (E282 40..) marks a Magnus sensor tag
		private const string Plain = "3000111122223333444455556666 E28011052000AABBCCDD0001 0000000000000000000000000000000000000000000000000000000000000000 00000000 00000000";
		/// <summary>
		/// Secured holds access password 12345678, kill password 87654321 and user words 1111 to
		/// 8888. All three EPCs are seven words, so SimTag.Parse gives each the PC 7 &lt;&lt; 11 =
		/// 0x3800.
		/// </summary>
		private const string Secured = "300011112222333344445555AAAA E280689400005011AABB0002 1111222233334444555566667777888800000000000000000000000000000000 12345678 87654321";
		private const string Magnus = "3000ABCDABCDABCDABCDABCD0003 E28240100000AABBCCDD0003 0000000000000000000000000000000000000000000000000000000000000000 00000000 00000000";

		private readonly ConsoleFormFixture console;

		public CommissioningTests(ConsoleFormFixture console)
		{
			this.console = console;
		}

		[Fact]
		public void InventoryListsEachTagOnceAndKeepsItsTid()
		{
			using (Station station = new Station(console, 70, Plain, Secured, Magnus))
			{
				// After two inventories the list must still hold each of the three EPCs once, in
				// tag file order, shown as the sim's dash-separated bytes.
				station.Inventory();
				station.Inventory();
				Assert.Equal(new[] { "30-00-11-11-22-22-33-33-44-44-55-55-66-66", "30-00-11-11-22-22-33-33-44-44-55-55-AA-AA", "30-00-AB-CD-AB-CD-AB-CD-AB-CD-AB-CD-00-03" },
					console.OnForm(() => station.Get<ListBox>("lstTagInventory").Items.Cast<string>().ToArray()));
				// Entry 1 is Secured, so its six TID words fill txtTID1 to txtTID6.
				station.Select(1);
				Assert.Equal(new[] { "E280", "6894", "0000", "5011", "AABB", "0002" }, station.Texts("txtTID", 6));
			}
		}

		[Fact]
		public void SelectedTagIsReadIntoTheBoxesAndPowerRestoredOnItsAntenna()
		{
			using (Station station = new Station(console, 71, Plain, Secured, Magnus))
			{
				station.Set(() =>
				{
					// Index 1 is Ant 2, the antenna the Station set to 20 dBm. The authenticating
					// password matches Secured's access password.
					station.Get<ComboBox>("cbxWriteStationAntenna").SelectedIndex = 1;
					station.Get<TextBox>("txtAuthenticatingAccessPassword").Text = "12345678";
				});
				station.Inventory();
				station.Select(1);
				Assert.Equal(new[] { "12345678", "87654321", "3800" }, console.OnForm(() => new[] { "txtAccessPassword", "txtKillPassword", "txtEpcPC" }.Select(n => station.Get<TextBox>(n).Text).ToArray()));
				Assert.Equal("E437", station.Text("txtEpcCRC"));   // CRC-16 over PC and EPC
				// Seven EPC words fill seven boxes and leave the eighth empty, in line with the PC
				// 0x3800 shown above.
				Assert.Equal(new[] { "3000", "1111", "2222", "3333", "4444", "5555", "AAAA", "" }, station.Texts("txtEPC", 8));
				// Only the first eight of Secured's sixteen user words have boxes.
				Assert.Equal(new[] { "1111", "2222", "3333", "4444", "5555", "6666", "7777", "8888" }, station.Texts("txtUM", 8));
				// Secured's TID is not a Magnus one, so no sensor bytes go to the log.
				Assert.DoesNotContain("Temperature Bytes", station.Text("txtWriteTagsMessages"));
				// the commissioning power went to the write station antenna (Ant 2) and its own level came back
				Assert.Equal(new[] { 30.0, 20, 30, 30, 30, 20, 30, 30 }, station.Power());

				// Selecting the Magnus tag adds its sensor readings to the message log.
				station.Select(2);
				Assert.Equal(new[] { "E282", "4010", "0000", "AABB", "CCDD", "0003" }, station.Texts("txtTID", 6));
				string messages = station.Text("txtWriteTagsMessages");
				Assert.Contains("On-Chip RSSI Bytes: 16", messages);
				Assert.Contains("Temperature Bytes: 1702", messages);
				Assert.Contains("Sensor Code Bytes: 14", messages);
			}
		}

		[Fact]
		public void ReadAccessDataShowsTheBankAndLeavesTheAntennaPower()
		{
			using (Station station = new Station(console, 76, Secured))
			{
				station.Set(() => station.Get<ComboBox>("cbxWriteStationAntenna").SelectedIndex = 0);
				station.Inventory();                            // saves and puts back Ant 1's level, 30
				// Ant 2 is chosen only after the inventory. Bank index 2 read from word 0 for 6
				// words gives the six TID words asserted below.
				station.Set(() =>
				{
					station.Get<ComboBox>("cbxWriteStationAntenna").SelectedIndex = 1;
					station.Get<ComboBox>("cbxAccessDataBank").SelectedIndex = 2;
					station.Get<TextBox>("txtAccessDataStart").Text = "0";
					station.Get<TextBox>("txtDataLength").Text = "6";
					console.Form.tabctlTopLevel.SelectedIndex = 0;
					ReaderListAndViewTests.Call(console.Form, "btnReadAccessData_Click", null, EventArgs.Empty);
				});
				// The read runs on the reader's queue, so Settle waits for it before the stream
				// box is checked.
				station.Settle();
				Assert.Contains("EPC: 30-00-11-11-22-22-33-33-44-44-55-55-AA-AA", station.Text("txtAccessDataStream"));
				Assert.Contains("Data: E280-6894-0000-5011-AABB-0002", station.Text("txtAccessDataStream"));
				// Ant 2 keeps the 20 dBm that its power box shows
				Assert.Equal(new[] { 30.0, 20, 30, 30, 30, 20, 30, 30 }, station.Power());
			}
		}

		[Fact]
		public void UpdatedFieldsAreWrittenAndReadBack()
		{
			using (Station station = new Station(console, 72, Plain, Secured))
			{
				// Ant 3 (array index 2) gets a write power of 29 dBm, unlike its read power, so
				// the power check below shows whether any antenna other than the write station one
				// was touched.
				station.ReaderPower(2, 30, 29);
				station.Set(() =>
				{
					station.Get<ComboBox>("cbxWriteStationAntenna").SelectedIndex = 1;
					station.Get<TextBox>("txtAuthenticatingAccessPassword").Text = "12345678";
				});
				station.Inventory();
				station.Select(1);
				station.Set(() =>
				{
					foreach (string check in new[] { "chkUpdateKillPwd", "chkUpdateAccessPwd", "chkUpdatePC", "chkUpdateEPC", "chkUpdateUserData" })
						station.Get<CheckBox>(check).Checked = true;
					station.Get<TextBox>("txtKillPassword").Text = "0BADCAFE";
					station.Get<TextBox>("txtAccessPassword").Text = "CAFEF00D";
					// PC 3000 is 6 << 11, so the EPC shrinks from seven words to six: AAAA drops
					// off and BEEF in the sixth box replaces 5555.
					station.Get<TextBox>("txtEpcPC").Text = "3000";
					station.Get<TextBox>("txtEPC6").Text = "BEEF";
					station.Get<TextBox>("txtUM2").Text = "ABCD";
				});
				station.Click("tpgWriteTagData", "btnUpdateTagData");
				station.Settle();
				string messages = station.Text("txtWriteTagsMessages");
				foreach (string field in new[] { "Kill Password", "Access Password", "PC Data", "EPC Data", "User Data" })
					Assert.Contains("Write " + field + " succeeded.", messages);
				// The selected inventory entry now carries the new six-word EPC.
				Assert.Equal("30-00-11-11-22-22-33-33-44-44-BE-EF", console.OnForm(() => station.Get<ListBox>("lstTagInventory").SelectedItem));
				Assert.Equal(new[] { "0BADCAFE", "3000" }, console.OnForm(() => new[] { "txtKillPassword", "txtEpcPC" }.Select(n => station.Get<TextBox>(n).Text).ToArray()));
				Assert.Equal("BA1B", station.Text("txtEpcCRC"));
				Assert.Equal(new[] { "3000", "1111", "2222", "3333", "4444", "BEEF", "" }, station.Texts("txtEPC", 7));
				Assert.Equal("ABCD", station.Text("txtUM2"));
				// only the write station antenna (Ant 2) gets its level back; Ant 3 keeps its own write level
				Assert.Equal(new[] { 30.0, 20, 30, 30, 30, 20, 29, 30 }, station.Power());

				// A fresh inventory lists the tag under its new EPC, so the writes reached the sim
				// and not only the boxes.
				station.Inventory();
				Assert.Contains("30-00-11-11-22-22-33-33-44-44-BE-EF", console.OnForm(() => station.Get<ListBox>("lstTagInventory").Items.Cast<string>().ToArray()));
			}
		}

		[Fact]
		public void LockedUserMemoryRefusesAWriteWithoutTheAccessPassword()
		{
			// The usings dispose in reverse order, so the Standard view comes back before the
			// Station restores the form.
			using (Station station = new Station(console, 73, Secured))
			using (station.ProductionView())
			{
				station.Inventory();
				station.Set(() => station.Get<TextBox>("txtAuthenticatingAccessPassword").Text = "12345678");
				station.Select(0);
				station.Set(() => station.Get<ComboBox>("cbxUserMemLock").SelectedItem = "Lock");
				station.Click("tpgLockDataBanks", "btnUpdateTagLocks");
				station.Settle();
				Assert.Contains("Lock tag data succeeded.", station.Text("txtWriteTagsMessages"));

				station.Set(() =>
				{
					station.Get<TextBox>("txtAuthenticatingAccessPassword").Text = "";
					station.Get<CheckBox>("chkUpdateUserData").Checked = true;
					station.Get<TextBox>("txtUM1").Text = "0101";
				});
				station.Click("tpgWriteTagData", "btnUpdateTagData");
				station.Settle();
				Assert.Contains("Write User Data failed. Error Code: 4", station.Text("txtWriteTagsMessages"));

				// The same write is repeated with the password given; txtUM1 still holds 0101 and
				// chkUpdateUserData is still checked.
				station.Set(() => station.Get<TextBox>("txtAuthenticatingAccessPassword").Text = "12345678");
				station.Click("tpgWriteTagData", "btnUpdateTagData");
				station.Settle();
				Assert.Contains("Write User Data succeeded.", station.Text("txtWriteTagsMessages"));

				// locking needs the access password too
				station.Set(() => station.Get<TextBox>("txtAuthenticatingAccessPassword").Text = "00000001");
				station.Click("tpgLockDataBanks", "btnUpdateTagLocks");
				station.Settle();
				Assert.Contains("Lock tag data failed. Error Code: 2", station.Text("txtWriteTagsMessages"));
			}
		}

		[Fact]
		public void KilledTagNoLongerAnswersAndAWrongKillPasswordIsRefused()
		{
			using (Station station = new Station(console, 74, Plain, Secured))
			using (station.ProductionView())
			{
				station.Inventory();
				// Entry 1 is Secured, whose kill password is 87654321, so "1234" is refused.
				station.Select(1);
				station.Kill("1234");
				Assert.Contains("Kill Tag failed. Error Code: 2", station.Text("txtWriteTagsMessages"));
				station.Kill("87654321");
				Assert.Contains("Kill Tag succeeded.", station.Text("txtWriteTagsMessages"));
				// The sim's stream leaves killed tags out, so only Plain answers this inventory.
				station.Inventory();
				Assert.Equal(new[] { "30-00-11-11-22-22-33-33-44-44-55-55-66-66" }, console.OnForm(() => station.Get<ListBox>("lstTagInventory").Items.Cast<string>().ToArray()));
			}
		}

		[Fact]
		public void EncodedEpcReadsBackCorrectedAndAnUncorrectableOneShowsRed()
		{
			string[] data = { "3014", "2536", "4758", "697A", "8B00", "0000" };
			string[] codeword;
			// A Station with no address starts no sim, so only the form's FEC page is used.
			using (Station encoder = new Station(console, null))
			using (encoder.ProductionView())
			{
				encoder.Set(() =>
				{
					for (int i = 0; i < 6; i++)
						encoder.Get<TextBox>("txtFEC_0" + (i + 1)).Text = data[i];
				});
				encoder.Click("tpgFEC", "btnEncodeEPC");
				// Texts builds the names from the prefix, so this reads txtFEC_11 to txtFEC_16.
				codeword = encoder.Texts("txtFEC_1", 6);
				// a blank data box is reported and leaves the codeword as it was
				encoder.Set(() => encoder.Get<TextBox>("txtFEC_03").Text = "");
				encoder.Click("tpgFEC", "btnEncodeEPC");
				Assert.Contains("Invalid character(s) or blank field in EPC Data", encoder.Text("txtWriteTagsMessages"));
				Assert.Equal(codeword, encoder.Texts("txtFEC_1", 6));
			}
			Assert.Equal(data.Take(4), codeword.Take(4));                    // the 68 data bits lead, the parity follows
			Assert.NotEqual("0000", codeword[5]);

			// a second tag: the codeword with six bits wrong
			ushort[] wrong = codeword.Select(w => Convert.ToUInt16(w, 16)).ToArray();
			// Each mask flips two bits, e.g. 0x8001 flips bits 15 and 0 of the first word, so
			// three words carry the six wrong bits.
			wrong[0] ^= 0x8001;
			wrong[2] ^= 0x0810;
			wrong[5] ^= 0x4002;
			// The words are joined as four hex digits each without separators, the form
			// SimTag.Words reads. Each tag gets its own TID.
			using (Station station = new Station(console, 75, string.Concat(codeword) + " E28011052000AABBCCDD0101", string.Concat(wrong.Select(w => w.ToString("X4"))) + " E28011052000AABBCCDD0102"))
			using (station.ProductionView())
			{
				station.Inventory();
				foreach (int errors in new[] { 0, 1 })
				{
					station.Set(() => station.Get<NumericUpDown>("nudSimulatedErrorCount").Value = errors);
					// Selecting -1 first makes selecting 0 a change again; selecting the same
					// index again would not change the selection. The entry is therefore read
					// afresh with the new simulated error count, and for the clean codeword the
					// count corrected equals the count set.
					station.Select(-1);
					station.Select(0);
					Assert.Equal(errors.ToString(), station.Text("txtErrorsCorrected"));
					Assert.Equal(System.Drawing.Color.Green, console.OnForm(() => station.Get<Label>("lblCorrectedEPC").ForeColor));
				}
				station.Set(() => station.Get<NumericUpDown>("nudSimulatedErrorCount").Value = 0);
				// With six bits wrong the codeword cannot be corrected: the count is negative and
				// the label turns red.
				station.Select(1);
				Assert.True(int.Parse(station.Text("txtErrorsCorrected")) < 0);
				Assert.Equal(System.Drawing.Color.Red, console.OnForm(() => station.Get<Label>("lblCorrectedEPC").ForeColor));
			}
		}

		[Fact]
		public void EpcAndUserWordsPasteAndCopyThroughTheClipboard()
		{
			using (Station station = new Station(console, null))
			{
				// The boxes' texts are kept so the finally block can put them back, since the form
				// is shared with the other tests.
				string[] before = station.Texts("txtEPC", 8), user = station.Texts("txtUM", 8);
				try
				{
					// a right click (WM_CONTEXTMENU) opens the console's menu, not Mono's own text box menu
					foreach (string box in new[] { "txtEPC1", "txtUM1" })
					{
						TextBox text = station.Get<TextBox>(box);
						// WndProc is protected, so it is invoked by reflection. 0x7B is
						// WM_CONTEXTMENU, and an lParam of -1 marks a menu asked for from the
						// keyboard rather than at a mouse point.
						console.Form.BeginInvoke((MethodInvoker)(() => typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
							.Invoke(text, new object[] { Message.Create(text.Handle, 0x7B, text.Handle, new IntPtr(-1)) })));
						FormDriver.Until(() => console.OnForm(() => text.ContextMenuStrip.Visible), 5, "the menu of " + box);
						station.Set(() => text.ContextMenuStrip.Close());
					}
					station.Set(() => Clipboard.SetText("3000-1111-2222-3333-4444-5555-6666-7777-8888"));
					// Nine dash-separated words go into eight boxes: the leading 3000 is left out,
					// and 1111 to 8888 fill txtEPC1 to txtEPC8.
					station.Set(() => station.Get<TextBox>("txtEPC1").ContextMenuStrip.Items["pasteToolStripMenuItem"].PerformClick());
					Assert.Equal(new[] { "1111", "2222", "3333", "4444", "5555", "6666", "7777", "8888" }, station.Texts("txtEPC", 8));
					// The user paste takes 32 hex digits without dashes, eight words for the eight
					// boxes.
					station.Set(() => Clipboard.SetText("00010002000300040005000600070008"));
					station.Set(() => station.Get<TextBox>("txtUM1").ContextMenuStrip.Items["toolStripMenuItem1"].PerformClick());
					Assert.Equal(new[] { "0001", "0002", "0003", "0004", "0005", "0006", "0007", "0008" }, station.Texts("txtUM", 8));

					// Copy joins the eight boxes' words with no dashes, as the assertion shows.
					station.Set(() => station.Get<TextBox>("txtEPC1").ContextMenuStrip.Items["copyToolStripMenuItem"].PerformClick());
					Assert.Equal("11112222333344445555666677778888", console.OnForm(() => Clipboard.GetText()));
					station.Set(() => station.Get<TextBox>("txtUM1").ContextMenuStrip.Items["copyToolStripMenuItem1"].PerformClick());
					Assert.Equal("00010002000300040005000600070008", console.OnForm(() => Clipboard.GetText()));

					// a paste of the wrong length warns and leaves the boxes as they were
					station.Set(() => Clipboard.SetText("0001000200030004"));
					Assert.Equal("Incorrect Length", station.Dismiss(() => station.Get<TextBox>("txtUM1").ContextMenuStrip.Items["toolStripMenuItem1"].PerformClick()));
					Assert.Equal(new[] { "0001", "0002", "0003", "0004", "0005", "0006", "0007", "0008" }, station.Texts("txtUM", 8));
					Assert.Equal("Incorrect Length", station.Dismiss(() => station.Get<TextBox>("txtEPC1").ContextMenuStrip.Items["pasteToolStripMenuItem"].PerformClick()));
					Assert.Equal(new[] { "1111", "2222", "3333", "4444", "5555", "6666", "7777", "8888" }, station.Texts("txtEPC", 8));
				}
				finally
				{
					station.Set(() =>
					{
						for (int i = 0; i < 8; i++)
						{
							station.Get<TextBox>("txtEPC" + (i + 1)).Text = before[i];
							station.Get<TextBox>("txtUM" + (i + 1)).Text = user[i];
						}
					});
				}
			}
		}

		/// <summary>
		/// A reader at 127.0.0.x with the given tags, selected in the reader list, with the Commission Tags page shown;
		/// disposing puts the page, the write station settings and the power boxes back and stops the reader.
		/// </summary>
		private class Station : IDisposable
		{
			private readonly ConsoleFormFixture console;
			private readonly ReaderSim.Sim sim;
			private readonly string tagFile, mac;
			private readonly TabPage page;
			/// <summary>
			/// These fields hold the form's values from before the test, which Dispose puts back.
			/// </summary>
			private readonly int antenna, error;
			private readonly decimal[] power;
			private readonly string password;

			/// <summary>
			/// x is the last byte of the sim's address, 127.0.0.x. With null only the page and
			/// power boxes are set, and no sim, tag file or MAC is made.
			/// </summary>
			public Station(ConsoleFormFixture console, int? x, params string[] tags)
			{
				this.console = console;
				SensArray form = console.Form;
				page = console.OnForm(() => form.tabctlTopLevel.SelectedTab);
				antenna = console.OnForm(() => Get<ComboBox>("cbxWriteStationAntenna").SelectedIndex);
				password = console.OnForm(() => Get<TextBox>("txtAuthenticatingAccessPassword").Text);
				error = console.OnForm(() => (int)Get<NumericUpDown>("nudSimulatedErrorCount").Value);
				power = console.OnForm(() => Enumerable.Range(1, 4).Select(i => Get<NumericUpDown>("nudReadPower" + i).Value).ToArray());
				Set(() =>
				{
					form.tabctlTopLevel.SelectedTab = form.tpgCommissionTags;
					// the power the reader holds, as the RFID setup page shows it (Ant 2 at 20 dBm, set below)
					for (int i = 1; i <= 4; i++)
						Get<NumericUpDown>("nudReadPower" + i).Value = i == 2 ? 20 : 30;
				});
				if (x == null)
					return;
				// Each tag string becomes one line of a temporary file, which the sim reads at
				// construction through SimTag.Parse.
				tagFile = Path.GetTempFileName();
				File.WriteAllLines(tagFile, tags);
				// The MAC takes x as decimal digits, e.g. 70 gives 00:1A:2B:00:00:70. Settle finds
				// the reader by this MAC.
				mac = "00:1A:2B:00:00:" + x;
				sim = new ReaderSim.Sim(new Dictionary<string, string> { { "ip", "127.0.0." + x }, { "mac", mac }, { "tags", tagFile } });
				// This is done before Start, so Ant 2 (array index 1) already holds 20 dBm read
				// and write when the console first reaches the sim, matching the power boxes set
				// above.
				ReaderPower(1, 20, 20);
				sim.Start();
				ListViewItem row = null;
				FormDriver.Until(() => (row = console.OnForm(() => form.lstSensors.Items.Cast<ListViewItem>().FirstOrDefault(item => item.SubItems.Count > 1 && item.SubItems[1].Text == "127.0.0." + x))) != null, 10, "the reader to be listed");
				Set(() =>
				{
					// Deselects every other row, so this reader is the only one selected.
					foreach (ListViewItem item in form.lstSensors.Items)
						item.Selected = item == row;
				});
			}

			/// <summary>A control by its field name (pages that the view removed are not under the form).</summary>
			public T Get<T>(string name) where T : Component => ReaderListAndViewTests.Ctl<T>(console.Form, name);

			public void Set(Action work) => console.OnForm<object>(() => { work(); return null; });

			public string Text(string name) => console.OnForm(() => Get<TextBox>(name).Text);

			/// <summary>
			/// Reads prefix1 to prefixN, e.g. Texts("txtEPC", 8) gives txtEPC1 to txtEPC8.
			/// </summary>
			public string[] Texts(string prefix, int count) => console.OnForm(() => Enumerable.Range(1, count).Select(i => Get<TextBox>(prefix + i).Text).ToArray());

			/// <summary>Sets the power that the reader holds on one antenna.</summary>
			public void ReaderPower(int antenna, double read, double write)
			{
				((JObject)sim.Store["PowerSettings"])["readPower"][antenna] = read;
				((JObject)sim.Store["PowerSettings"])["writePower"][antenna] = write;
			}

			/// <summary>Read then write power of the reader's four antennas.</summary>
			public double[] Power()
			{
				JToken settings = sim.Store["PowerSettings"];
				// The eight values are the read power of Ant 1 to 4 followed by their write power,
				// so indexes 1 and 5 are Ant 2.
				return settings["readPower"].ToObject<double[]>().Concat(settings["writePower"].ToObject<double[]>()).ToArray();
			}

			public void Click(string tab, string button)
			{
				// The tab is shown before the click because Button.PerformClick does nothing for a
				// button that cannot be selected, such as one on a hidden page.
				Set(() =>
				{
					Get<TabControl>("tabctlCommissioning").SelectedTab = Get<TabPage>(tab);
					Get<Button>(button).PerformClick();
				});
			}

			public void Inventory()
			{
				Set(() => Get<Button>("btnInventoryTags").PerformClick());
				// The button is disabled while the inventory runs. Once it is enabled again,
				// Settle waits for any commands still queued.
				FormDriver.Until(() => console.OnForm(() => Get<Button>("btnInventoryTags").Enabled), 10, "the inventory to end");
				Settle();
			}

			/// <summary>Selects an inventory entry (-1 for none) and waits for its read chain to end.</summary>
			public void Select(int index)
			{
				Set(() => Get<ListBox>("lstTagInventory").SelectedIndex = index);
				Settle();
			}

			/// <summary>Waits until the reader has no command queued or running.</summary>
			public void Settle()
			{
				// First throws if no reader has this MAC, so this needs a Station made with an
				// address.
				FormDriver.Until(() => !console.Form.readerCollection.First(r => r.MACAddress == mac).IsBusy(), 10, "the reader's commands to end");
			}

			/// <summary>Kills the shown tag, typing the password into the console's prompt.</summary>
			public void Kill(string killPassword)
			{
				// The kill tab is shown first so the button can be clicked. Setting DialogResult
				// on the modal prompt closes it as OK.
				Modal<DialogRequestPassword>(() => Get<Button>("btnKillTag").PerformClick(), dialog =>
				{
					dialog.txtPassword.Text = killPassword;
					dialog.DialogResult = DialogResult.OK;
				}, () => Get<TabControl>("tabctlCommissioning").SelectedTab = Get<TabPage>("tpgKillTag"));
				Settle();
			}

			/// <summary>Runs work, which shows a message box, and closes the box; gives its caption.</summary>
			public string Dismiss(Action work)
			{
				string text = null;
				// Any visible form other than the console counts, which here is the message box
				// that work opened; its Text is the caption.
				Modal<Form>(work, box =>
				{
					text = box.Text;
					box.Close();
				});
				return text;
			}

			private void Modal<T>(Action work, Action<T> answer, Action before = null) where T : Form
			{
				if (before != null)
					Set(before);
				// work is posted with BeginInvoke rather than run through Set, since the modal
				// dialog it opens does not return until answered. This leaves this thread free to
				// find and answer the dialog.
				console.Form.BeginInvoke(work);
				T dialog = null;
				// Polls up to 10 s for a visible open form of type T other than the console.
				FormDriver.Until(() => (dialog = console.OnForm(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f != console.Form && f.Visible))) != null, 10, "the dialog to open");
				Set(() => answer(dialog));
				// Waits for the dialog to close, so the next step does not act while it is still
				// up.
				FormDriver.Until(() => console.OnForm(() => !dialog.Visible), 10, "the dialog to close");
			}

			/// <summary>The Production view, opened as its menu handler does once the password is accepted.</summary>
			public IDisposable ProductionView() => new ViewSwitch(this);

			private class ViewSwitch : IDisposable
			{
				private readonly Station station;

				/// <summary>
				/// Opens the Production view through FormDriver.OpenView with a ready view; Dispose
				/// opens a Standard view in the same way.
				/// </summary>
				public ViewSwitch(Station station)
				{
					this.station = station;
					Open(new ProductionView(station.console.Form));
				}

				private void Open(rfid_console.View view) => new FormDriver(station.console).OpenView(form => view);

				public void Dispose() => Open(new StandardView(station.console.Form));
			}

			public void Dispose()
			{
				Set(() =>
				{
					console.Form.tabctlTopLevel.SelectedTab = page;
					// Clearing the inventory, unchecking the update boxes and resetting the lock
					// box leave the shared form as the next test expects it.
					Get<ListBox>("lstTagInventory").Items.Clear();
					Get<ComboBox>("cbxWriteStationAntenna").SelectedIndex = antenna;
					Get<TextBox>("txtAuthenticatingAccessPassword").Text = password;
					Get<NumericUpDown>("nudSimulatedErrorCount").Value = error;
					Get<TabControl>("tabctlCommissioning").SelectedIndex = 0;
					for (int i = 1; i <= 4; i++)
						Get<NumericUpDown>("nudReadPower" + i).Value = power[i - 1];
					foreach (string check in new[] { "chkUpdateKillPwd", "chkUpdateAccessPwd", "chkUpdatePC", "chkUpdateEPC", "chkUpdateUserData" })
						Get<CheckBox>(check).Checked = false;
					Get<ComboBox>("cbxUserMemLock").SelectedIndex = 0;
				});
				// sim and tagFile are null for a Station made without an address.
				sim?.Stop();
				if (tagFile != null)
					File.Delete(tagFile);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using rfid_console;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The console's main form, made once on its own STA thread with a message loop; it binds UDP
	/// 3988 (heartbeats) and 3984 (notifications), so every test that needs a form shares this one.
	/// </summary>
	public class ConsoleFormFixture : IDisposable
	{
		public SensArray Form;
		private readonly Thread thread;

		public ConsoleFormFixture()
		{
			// Start from the default settings, whatever an earlier run saved.
			var settings = (System.Configuration.ApplicationSettingsBase)typeof(SensArray).Assembly.GetType("rfid_console.Properties.Settings")
				.GetProperty("Default").GetValue(null);
			foreach (System.Configuration.SettingsProperty property in settings.Properties)
				settings[property.Name] = property.PropertyType == typeof(string) ? property.DefaultValue : Convert.ChangeType(property.DefaultValue, property.PropertyType);
			settings.Save();
			ManualResetEvent shown = new ManualResetEvent(false);
			thread = new Thread(() =>
			{
				Form = new SensArray();
				Form.Shown += (sender, e) => shown.Set();
				Application.Run(Form);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			Assert.True(shown.WaitOne(30000), "the console window did not open");
		}

		/// <summary>Runs work on the form's thread.</summary>
		public T OnForm<T>(Func<T> work)
		{
			return (T)Form.Invoke(work);
		}

		public void Dispose()
		{
			OnForm<object>(() => { Form.Close(); return null; });
			thread.Join(10000);
		}
	}

	[CollectionDefinition("Console form")]
	public class ConsoleFormCollection : ICollectionFixture<ConsoleFormFixture>
	{
	}

	public class ConsoleTests
	{
		[Fact]
		public void StringEncryptorRoundTrip()
		{
			string cipher = StringEncryptor.EncryptString("reader 127.0.0.41, key 00-11");
			Assert.NotEqual("reader 127.0.0.41, key 00-11", cipher);
			Assert.Equal("reader 127.0.0.41, key 00-11", StringEncryptor.DecryptString(cipher));
			Assert.Equal("other", StringEncryptor.DecryptString(StringEncryptor.EncryptString("other", "phrase"), "phrase"));
		}

		[Fact]
		public void BchCorrectsFourErrorsAndRefusesMore()
		{
			FEC_BCH bch = new FEC_BCH(96, 4, 68);
			byte[] data = { 0x30, 0x14, 0x25, 0x36, 0x47, 0x58, 0x69, 0x7A, 0x8B, 0x00, 0x00, 0x00 };
			bch.encode(data, out byte[] codeword);
			Assert.Equal(12, codeword.Length);
			Assert.Equal(data.Take(8), codeword.Take(8));           // systematic: the 68 data bits lead
			Assert.Equal(0x80, codeword[8] & 0xF0);

			foreach (int[] errors in new[] { new int[0], new[] { 0 }, new[] { 3, 70 }, new[] { 0, 33, 67, 95 }, new[] { 5, 6, 7, 8 } })
			{
				bch.decode(Flip(codeword, errors), out byte[] corrected, out int count, out byte[] message);
				Assert.Equal(errors.Length, count);
				Assert.Equal(codeword, corrected.Take(12));
				Assert.Equal(data.Take(8), message.Take(8));
			}
			foreach (int[] errors in new[] { new[] { 0, 1, 2, 3, 4 }, new[] { 10, 20, 30, 40, 50 }, new[] { 1, 12, 23, 34, 45, 56 } })
			{
				bch.decode(Flip(codeword, errors), out byte[] corrected, out int count, out byte[] message);
				Assert.True(count < 0, "corrected " + count + " of " + errors.Length + " errors");
			}
		}

		private static byte[] Flip(byte[] codeword, int[] bits)
		{
			byte[] word = new byte[16];                                 // as the console passes it: read words, longer than 12 bytes
			Array.Copy(codeword, word, 12);
			foreach (int bit in bits)
				word[bit / 8] ^= (byte)(0x80 >> (bit % 8));
			return word;
		}
	}

	[Collection("Console form")]
	public class ConsoleTestsWithForm
	{
		private readonly ConsoleFormFixture console;

		public ConsoleTestsWithForm(ConsoleFormFixture console)
		{
			this.console = console;
		}

		[Fact]
		public void HeartbeatListsReader()
		{
			ReaderSim.Sim sim = new ReaderSim.Sim(new Dictionary<string, string> { { "ip", "127.0.0.41" }, { "mac", "00:1A:2B:00:00:41" }, { "name", "Dock41" } });
			sim.Start();
			try
			{
				string[] row = null;
				Stopwatch clock = Stopwatch.StartNew();
				while (row == null && clock.ElapsedMilliseconds < 8000)
				{
					Thread.Sleep(200);
					row = console.OnForm(() => console.Form.lstSensors.Items.Cast<ListViewItem>()
						.Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray())
						.FirstOrDefault(cells => cells.Length > 2 && cells[1] == "127.0.0.41"));
				}
				Assert.Equal(new[] { "Dock41", "127.0.0.41", "00:1A:2B:00:00:41" }, row?.Take(3));
			}
			finally
			{
				sim.Stop();
			}
		}
	}
}

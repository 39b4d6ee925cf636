using System;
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
	}
}

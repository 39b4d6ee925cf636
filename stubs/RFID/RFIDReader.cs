// Stands in for the reader vendor's SDK: the client of one reader (JSON lines over TCP, streaming reads, region tables).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RFID.Reader
{
	public class RFIDReader
	{
		private const int ConnectTimeoutMs = 3000;
		private const int ReplyTimeoutMs = 15000;

		// Region names by code; the South-East Asian ones are offered only for module types that can run a custom region.
		private static readonly string[] regionNames =
		{
			"FCC", "ETSI", "China", "Japan", "Korea", "Australia", "New Zealand", "Brazil", "India", "Custom",
			"Indonesia", "Malaysia", "Philippines", "Singapore", "Thailand", "Vietnam"
		};
		private const int basicRegionCount = 10;

		public object Tag { get; set; }

		private string ipAddress;
		private int commandPort;
		private TcpClient client;
		private StreamReader replies;
		private readonly object commandLock = new object();

		private TcpClient stream;
		private DateTime lastStreamData;

		public void Connect(string ipAddress, int commandPort)
		{
			lock (commandLock)
			{
				if (ipAddress != this.ipAddress || commandPort != this.commandPort)
				{
					DropCommandSocket();
				}
				this.ipAddress = ipAddress;
				this.commandPort = commandPort;
			}
		}

		public void Disconnect()
		{
			lock (commandLock)
			{
				DropCommandSocket();
			}
			CloseStream();
		}

		public bool isConnected()
		{
			TcpClient c = client;
			return c != null && c.Connected;
		}

		public JToken Execute(string command, params object[] args)
		{
			lock (commandLock)
			{
				JObject reply;
				try
				{
					// a connection the reader closed (it restarted) is opened again
					if (client != null && client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
					{
						DropCommandSocket();
					}
					if (client == null)
					{
						client = Open();
						replies = new StreamReader(client.GetStream(), new UTF8Encoding(false));
					}
					JObject request = new JObject { ["cmd"] = command, ["args"] = new JArray(args.Select(a => a == null ? JValue.CreateNull() : JToken.FromObject(a))) };
					byte[] line = Encoding.UTF8.GetBytes(request.ToString(Formatting.None) + "\n");
					client.GetStream().Write(line, 0, line.Length);
					string text = replies.ReadLine();
					if (text == null)
					{
						throw new IOException("connection closed by the reader");
					}
					reply = JObject.Parse(text);
				}
				catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is JsonException)
				{
					DropCommandSocket();
					throw new RFIDException(RFIDStatus.COMMUNICATION_ERROR, ex.Message);
				}
				string status = (string)reply["status"];
				if (status != "OK")
				{
					RFIDStatus parsed;
					throw new RFIDException(Enum.TryParse(status, out parsed) ? parsed : RFIDStatus.ACCESS_ERROR, (string)reply["error"]);
				}
				return reply["value"];
			}
		}

		public JToken Get(string key)
		{
			return Execute("Get", key);
		}

		public void Set(string key, object value)
		{
			Execute("Set", key, value);
		}

		public void EnterBootloaderMode() { Execute("EnterBootloaderMode"); }
		public void EnterBootloaderProgrammingMode() { Execute("EnterBootloaderProgrammingMode"); }
		public void EnterBootstrapProgrammingMode() { Execute("EnterBootstrapProgrammingMode"); }
		public void Reboot() { Execute("Reboot"); }

		public void SetAntennaPowerSetting(byte antennaId, double readPower, double writePower)
		{
			Execute("SetAntennaPowerSetting", antennaId, readPower, writePower);
		}

		public string GetLocalIpAddress()
		{
			TcpClient c = client;
			try
			{
				return c == null ? "" : ((IPEndPoint)c.Client.LocalEndPoint).Address.ToString();
			}
			catch (ObjectDisposedException)
			{
				return "";
			}
		}

		public void StartContinuousRead(bool fastTid, bool includeReaderTimestamp, ushort keepaliveMs,
			SensorDataReadHandler onRead, TagReadKeepaliveHandler onKeepalive, TagReadTimeoutHandler onTimeout)
		{
			CloseStream();
			TcpClient s;
			try
			{
				s = Open();
				byte[] line = Encoding.UTF8.GetBytes(new JObject { ["cmd"] = "StartContinuousRead", ["args"] = new JArray(fastTid, includeReaderTimestamp, keepaliveMs) }.ToString(Formatting.None) + "\n");
				s.GetStream().Write(line, 0, line.Length);
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException)
			{
				throw new RFIDException(RFIDStatus.COMMUNICATION_ERROR, ex.Message);
			}
			stream = s;
			lastStreamData = DateTime.Now;
			int timeoutMs = Math.Max(3 * keepaliveMs, 3000);
			new Thread(() => ReadStream(s, timeoutMs, onRead, onKeepalive, onTimeout)) { IsBackground = true, Name = "ContinuousRead" }.Start();
		}

		public void StopContinuousRead()
		{
			TcpClient s = stream;
			try
			{
				if (s != null)
				{
					byte[] line = Encoding.UTF8.GetBytes("{\"cmd\":\"StopContinuousRead\"}\n");
					s.GetStream().Write(line, 0, line.Length);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
			{
				// the stream is already gone; its thread reports the end
			}
		}

		public void ResetReceiveTimeout()
		{
			lastStreamData = DateTime.Now;
		}

		public static string[] GetRegionNameList(MODULE_TYPE modType)
		{
			return regionNames.Take(modType == default(MODULE_TYPE) ? basicRegionCount : regionNames.Length).ToArray();
		}

		public static byte GetRegionCode(string regionName)
		{
			int code = Array.IndexOf(regionNames, regionName);
			if (code < 0)
			{
				throw new ArgumentException("Unknown region: " + regionName);
			}
			return (byte)code;
		}

		public static string GetRegionName(byte regionCode)
		{
			if (regionCode >= regionNames.Length)
			{
				throw new ArgumentException("Unknown region code: " + regionCode);
			}
			return regionNames[regionCode];
		}

		private TcpClient Open()
		{
			if (ipAddress == null)
			{
				throw new IOException("no reader address set");
			}
			TcpClient c = new TcpClient(AddressFamily.InterNetwork);
			bool connected;
			try
			{
				connected = c.ConnectAsync(ipAddress, commandPort).Wait(ConnectTimeoutMs);
			}
			catch (AggregateException ex)
			{
				c.Close();
				throw new IOException(ex.InnerException.Message, ex.InnerException);
			}
			if (!connected)
			{
				c.Close();
				throw new IOException("connection to " + ipAddress + ":" + commandPort + " timed out");
			}
			c.ReceiveTimeout = ReplyTimeoutMs;
			return c;
		}

		private void DropCommandSocket()
		{
			if (client != null)
			{
				client.Close();
				client = null;
				replies = null;
			}
		}

		private void CloseStream()
		{
			TcpClient s = stream;
			stream = null;
			if (s != null)
			{
				s.Close();
			}
		}

		private void ReadStream(TcpClient s, int timeoutMs, SensorDataReadHandler onRead,
			TagReadKeepaliveHandler onKeepalive, TagReadTimeoutHandler onTimeout)
		{
			List<byte> pending = new List<byte>();
			byte[] buffer = new byte[4096];
			try
			{
				while (true)
				{
					int newline = pending.IndexOf((byte)'\n');
					if (newline < 0)
					{
						if (!s.Client.Poll(100000, SelectMode.SelectRead))
						{
							if ((DateTime.Now - lastStreamData).TotalMilliseconds > timeoutMs)
							{
								onTimeout?.Invoke(RFIDStatus.TagReadTimeout, this);
								Report(onRead, RFIDStatus.TIMED_OUT);
								return;
							}
							continue;
						}
						int n = s.Client.Receive(buffer);
						if (n == 0)
						{
							throw new IOException("stream closed by the reader");
						}
						pending.AddRange(buffer.Take(n));
						continue;
					}
					JObject item = JObject.Parse(Encoding.UTF8.GetString(pending.GetRange(0, newline).ToArray()));
					pending.RemoveRange(0, newline + 1);
					lastStreamData = DateTime.Now;
					switch ((string)item["type"])
					{
						case "tag":
							TagReadInfo info = item.ToObject<TagReadInfo>();
							info.status = RFIDStatus.SUCCESS;
							info.Tag = Tag;
							onRead?.Invoke(info, this, null);
							break;
						case "keepalive":
							onKeepalive?.Invoke(RFIDStatus.TagReadNone, this);
							break;
						case "end":
							Report(onRead, RFIDStatus.NO_TAG_FOUND);
							Report(onRead, RFIDStatus.TIMED_OUT);
							Report(onRead, RFIDStatus.ReadIsCanceled);
							return;
					}
				}
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is JsonException)
			{
				if (stream == s)
				{
					Report(onRead, RFIDStatus.COMMUNICATION_ERROR); // lost, not closed by Disconnect or a new read
				}
			}
			finally
			{
				if (stream == s)
				{
					stream = null;
				}
				s.Close();
			}
		}

		private void Report(SensorDataReadHandler onRead, RFIDStatus status)
		{
			onRead?.Invoke(new TagReadInfo { status = status, Tag = Tag }, this, null);
		}
	}
}

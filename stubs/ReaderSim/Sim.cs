// Stands in for the reader device's application firmware: settings store, command port, streaming reads, heartbeats and notifications.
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

namespace ReaderSim
{
	public class SimError : Exception
	{
		public string Status;
		public SimError(string status, string message) : base(message) { Status = status; }
	}

	public class SimTag
	{
		public ushort[] Reserved = new ushort[4];
		public ushort[] Epc, Tid, User;
		public bool Killed;
		public bool AccessLocked, EpcLocked, UserLocked, KillLocked;

		public string EpcHex => Hex(Epc.Skip(2).Take(Epc[1] >> 11));
		public uint KillPassword { get => (uint)(Reserved[0] << 16 | Reserved[1]); set { Reserved[0] = (ushort)(value >> 16); Reserved[1] = (ushort)value; } }
		public uint AccessPassword { get => (uint)(Reserved[2] << 16 | Reserved[3]); set { Reserved[2] = (ushort)(value >> 16); Reserved[3] = (ushort)value; } }

		public static string Hex(IEnumerable<ushort> words) => string.Join("-", words.Select(w => $"{w >> 8:X2}-{w & 0xFF:X2}"));

		public static ushort[] Words(string hex)
		{
			hex = hex.Replace("-", "");
			return Enumerable.Range(0, hex.Length / 4).Select(i => Convert.ToUInt16(hex.Substring(i * 4, 4), 16)).ToArray();
		}

		/// <summary>Line of the tag file: EPC TID USER ACCESS KILL (hex; the later fields may be left off).</summary>
		public static SimTag Parse(string line)
		{
			string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			ushort[] epc = Words(f[0]);
			SimTag tag = new SimTag { Tid = Words(f.Length > 1 ? f[1] : ""), User = Words(f.Length > 2 ? f[2] : "") };
			tag.Epc = new ushort[] { 0, (ushort)(epc.Length << 11) }.Concat(epc).ToArray();
			tag.Epc[0] = Crc16(tag.Epc.Skip(1));
			tag.AccessPassword = f.Length > 3 ? Convert.ToUInt32(f[3], 16) : 0;
			tag.KillPassword = f.Length > 4 ? Convert.ToUInt32(f[4], 16) : 0;
			return tag;
		}

		/// <summary>The StoredCRC of EPC memory: CRC-16 (0x1021, preset 0xFFFF, inverted) over PC and EPC words.</summary>
		public static ushort Crc16(IEnumerable<ushort> words)
		{
			int crc = 0xFFFF;
			foreach (ushort w in words)
			{
				for (int bit = 15; bit >= 0; bit--)
				{
					crc = (((crc >> 15) ^ (w >> bit)) & 1) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
				}
			}
			return (ushort)~crc;
		}
	}

	public partial class Sim
	{
		public readonly Dictionary<string, JToken> Store = new Dictionary<string, JToken>();
		public readonly List<SimTag> Tags = new List<SimTag>();
		public string OpMode = "APP";
		public string Model, Mac, Ip;
		public DateTime Started = DateTime.Now;
		public int HbCount;
		public double Temperature = 35.0;

		public string Version { get => (string)Store["ReaderVersion"]; set => Store["ReaderVersion"] = value; }
		public string Name { get => (string)Store["ReaderName"]; set => Store["ReaderName"] = value; }

		private readonly string hbHost;
		private readonly int hbPort, notifyPort, port, blPort;
		private readonly Random random = new Random();
		private TcpListener listener;
		private UdpClient udpOut;
		private readonly List<TcpClient> clients = new List<TcpClient>();
		private int commandClients;
		private uint notificationCount;
		private volatile bool running;

		public Sim(IDictionary<string, string> options)
		{
			string Opt(string key, string value) => options.TryGetValue(key, out string given) ? given : value;
			Ip = Opt("ip", "127.0.0.2");
			Mac = Opt("mac", "00:1A:2B:00:00:" + IPAddress.Parse(Ip).GetAddressBytes()[3].ToString("X2"));
			Model = Opt("model", "SE24370");
			hbHost = Opt("hbhost", "127.0.0.1");
			hbPort = int.Parse(Opt("hbport", "3988"));
			notifyPort = int.Parse(Opt("notifyport", "3984"));
			port = int.Parse(Opt("port", "5000"));
			blPort = int.Parse(Opt("blport", "3986"));

			// Plain defaults of the settings; a Set replaces them and a Get returns what was set.
			Store["ReaderVersion"] = Opt("version", "B.23.01.11.51");
			Store["BootstrapVersion"] = Opt("bootstrap-version", "1.2");
			Store["BootloaderVersion"] = Opt("blversion", "2.5");
			Store["ReaderName"] = Opt("name", "SensArray-" + Mac.Replace(":", "").Substring(6));
			Store["AntennaReadSequence"] = new JArray(1);
			Store["PowerSettings"] = JObject.FromObject(new { numberOfAntennas = 4, readPower = new[] { 30.0, 30, 30, 30 }, writePower = new[] { 30.0, 30, 30, 30 }, moduleReadPower = 30.0, moduleWritePower = 30.0 });
			Store["IPv4Settings"] = JObject.FromObject(new { usingDHCP = false, IPv4Address = Ip, ipv4Netmask = "255.0.0.0", ipv4Gateway = "127.0.0.1", ipv4DnsServer = "127.0.0.1", sensorPort = port });
			Store["HeartbeatSettings"] = JObject.FromObject(new { ipAddress = hbHost, portNumber = hbPort, interval = 1, hbCount = -1 });
			Store["SntpSettings"] = JObject.FromObject(new { sntpEnabled = false, sntpServer = "" });
			Store["ReaderConfig"] = JObject.FromObject(new { numberOfAntennas = 4, numberOfEthernetPorts = 1, numberOfGPIs = 4, numberOfGPOs = 4, hasDCInput = true });
			Store["ReadGapTimes"] = new JArray(100, 500);
			Store["RegionSetting"] = 0;
			Store["FrequencyHopTime"] = 200;
			Store["TemperatureNotificationSettings"] = JObject.FromObject(new { notificationInterval = 5, alertInterval = 60, warningThreshold = 70.0, alertThreshold = 80.0 });

			if (options.TryGetValue("tags", out string file))
			{
				foreach (string line in File.ReadAllLines(file).Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0))
				{
					Tags.Add(SimTag.Parse(line));
				}
			}
		}

		public byte[] AntennaSequence()
		{
			return Store.TryGetValue("AntennaReadSequence", out JToken seq) && seq.Type != JTokenType.Null ? seq.ToObject<byte[]>() : new byte[] { 1 };
		}

		private partial JToken Command(string cmd, JArray args);

		public void Start()
		{
			running = true;
			udpOut = new UdpClient(new IPEndPoint(IPAddress.Parse(Ip), 0));
			listener = new TcpListener(IPAddress.Parse(Ip), port);
			listener.Start();
			StartBootloader();
			Background(AcceptClients);
			Background(SendHeartbeats);
		}

		public void Stop()
		{
			running = false;
			listener.Stop();
			StopBootloader();
			lock (clients)
			{
				clients.ForEach(c => c.Close());
			}
			udpOut.Close();
		}

		private static void Background(ThreadStart work)
		{
			new Thread(work) { IsBackground = true }.Start();
		}

		private void AcceptClients()
		{
			try
			{
				while (running)
				{
					TcpClient client = listener.AcceptTcpClient();
					lock (clients)
					{
						clients.Add(client);
					}
					Background(() => Serve(client));
				}
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
			{
				// stopped
			}
		}

		private void Serve(TcpClient client)
		{
			bool commands = false;
			try
			{
				StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
				StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					JObject request = JObject.Parse(line);
					string cmd = (string)request["cmd"];
					JArray args = request["args"] as JArray ?? new JArray();
					if (cmd == "StartContinuousRead")
					{
						Stream(reader, writer, args);
						break;
					}
					if (!commands)
					{
						commands = true;
						Interlocked.Increment(ref commandClients);
					}
					writer.WriteLine(Reply(cmd, args).ToString(Formatting.None));
				}
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is JsonException)
			{
				// client gone or not speaking JSON lines
			}
			finally
			{
				if (commands)
				{
					Interlocked.Decrement(ref commandClients);
				}
				lock (clients)
				{
					clients.Remove(client);
				}
				client.Close();
			}
		}

		private JObject Reply(string cmd, JArray args)
		{
			try
			{
				JToken value;
				lock (this)
				{
					value = Dispatch(cmd, args);
				}
				return new JObject { ["status"] = "OK", ["value"] = value };
			}
			catch (SimError ex)
			{
				return new JObject { ["status"] = ex.Status, ["error"] = ex.Message, ["value"] = null };
			}
			catch (Exception ex)
			{
				return new JObject { ["status"] = "INVALID_PARAMETER", ["error"] = cmd + ": " + ex.Message, ["value"] = null };
			}
		}

		private JToken Dispatch(string cmd, JArray args)
		{
			switch (cmd)
			{
				case "Set":
					Store[(string)args[0]] = args[1];
					if ((string)args[0] == "AntennaReadSequence" && !Store.ContainsKey("AntennaConnections"))
					{
						// uncabled, the ports of the sequence count as the connected ones (see GetAntennaConnections): ports 1-6 are notified
						Notify(0x11, Enumerable.Range(1, 6).Select(i => (byte)(AntennaSequence().Contains((byte)i) ? 1 : 0)).ToArray());
					}
					return null;
				case "Get":
					return Store.TryGetValue((string)args[0], out JToken value) ? value : null;
				case "EnterBootloaderMode":
					OpMode = "UPD";
					loaderTarget = LoaderTarget.Application;
					return null;
				case "EnterBootloaderProgrammingMode":
					OpMode = "BLU";
					loaderTarget = LoaderTarget.Bootloader;
					return null;
				case "EnterBootstrapProgrammingMode":
					OpMode = "BLU";
					loaderTarget = LoaderTarget.Bootstrap;
					return null;
				case "Reboot":
					OpMode = "APP";
					HbCount = 0;
					Started = DateTime.Now;
					Notify(0x01);
					return null;
				default:
					return Command(cmd, args);
			}
		}

		/// <summary>Streaming read: every ~200 ms one line per live tag and antenna of the sequence, a keepalive when none answers.</summary>
		private void Stream(StreamReader reader, StreamWriter writer, JArray args)
		{
			bool fastTid = (bool)args[0], timestamps = (bool)args[1];
			int keepaliveMs = args.Count > 2 ? (int)args[2] : 1000;
			bool stop = false;
			Background(() =>
			{
				try
				{
					string line;
					while ((line = reader.ReadLine()) != null && (string)JObject.Parse(line)["cmd"] != "StopContinuousRead") { }
				}
				catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is JsonException)
				{
				}
				stop = true;
			});
			DateTime lastSent = DateTime.Now;
			while (running && !stop)
			{
				List<JObject> lines = new List<JObject>();
				lock (this)
				{
					foreach (byte antenna in AntennaSequence())
					{
						// Every tag that is not killed answers on every antenna of the sequence in
						// every round; nothing here models range, read power or missed replies as
						// a real reader's RF field would.
						foreach (SimTag tag in Tags.Where(t => !t.Killed))
						{
							// The RSSI is made up rather than measured: it is -45 dBm, less 3 per
							// place in the tag list and 2 per antenna number, less up to 4 dB of
							// noise, rounded to 0.1. For example, tag 1 on antenna 2 gives -52
							// less the noise, between -56 and -52.
							JObject item = new JObject
							{
								["type"] = "tag", ["EPC"] = tag.EpcHex, ["PC"] = tag.Epc[1], ["XPC1"] = 0,
								["RSSI"] = Math.Round(-45 - 3 * Tags.IndexOf(tag) - 2 * antenna - random.NextDouble() * 4, 1),
								["antennaNumber"] = antenna, ["timeStamp"] = DateTime.Now
							};
							if (fastTid)
							{
								item["TID"] = SimTag.Hex(tag.Tid);
							}
							lines.Add(item);
						}
					}
				}
				lines.ForEach(item => writer.WriteLine(item.ToString(Formatting.None)));
				if (lines.Count > 0 || (DateTime.Now - lastSent).TotalMilliseconds >= keepaliveMs)
				{
					if (lines.Count == 0)
					{
						writer.WriteLine("{\"type\":\"keepalive\"}");
					}
					lastSent = DateTime.Now;
				}
				Thread.Sleep(200);
			}
			writer.WriteLine("{\"type\":\"end\"}");
		}

		private void SendHeartbeats()
		{
			for (int second = 0; running; second++)
			{
				try
				{
					JObject hb;
					lock (this)
					{
						string model = ((string)Setting("ReaderType", Model)).Split(' ')[0]; // as SetReaderType left it
						hb = new JObject
						{
							["ReaderName"] = Name,
							["ReaderType"] = (model.StartsWith("SE") ? "SensArray Enterprise" : model.StartsWith("SO") ? "SensArray-One Pro" : "SensArray Pro") + ", Model " + model,
							["IPAddress"] = Ip, ["Netmask"] = "255.0.0.0", ["CommandPort"] = port.ToString(), ["MACAddress"] = Mac,
							["ReaderVersion"] = Version, ["BootstrapVersion"] = (string)Store["BootstrapVersion"], ["OpMode"] = OpMode,
							["Connected"] = commandClients > 0 ? "Y" : "N", ["HBCount"] = (++HbCount).ToString(), ["Uptime"] = Uptime().ToString()
						};
					}
					byte[] datagram = Encoding.UTF8.GetBytes(hb.ToString(Formatting.None));
					udpOut.Send(datagram, datagram.Length, hbHost, hbPort);
					if (second == 0)
					{
						Notify(0x01); // System Booted
					}
					else if (second % 5 == 0 && OpMode != "UPD" && OpMode != "BLU")
					{
						// The reported temperature is drawn at random between 35 and 37 °C every
						// fifth second, not measured.
						Temperature = Math.Round(35 + random.NextDouble() * 2, 2);
						ushort hundredths = (ushort)(Temperature * 100);
						Notify(0x20, (byte)(hundredths >> 8), (byte)hundredths);
					}
				}
				catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
				{
					// nobody listening, or stopped
				}
				Thread.Sleep(1000);
			}
		}

		private uint Uptime()
		{
			return (uint)(DateTime.Now - Started).TotalSeconds;
		}

		/// <summary>The reader's inputs change (GPI1-4 in bits 0-3): kept as the high half of the GPIOs and notified.</summary>
		public void SetInputs(byte levels)
		{
			lock (this)
			{
				Store["GPIOs"] = (byte)Setting("GPIOs", 0) & 0x0F | (levels & 0x0F) << 4;
			}
			Notify(0x10, (byte)(levels & 0x0F));
		}

		/// <summary>Notification datagram: reader IPv4 in bytes 4-7, uptime (9-12) and counter (14-17) big-endian, type in 18, payload from 19.</summary>
		private void Notify(byte type, params byte[] payload)
		{
			byte[] packet = new byte[19 + payload.Length];
			packet[2] = (byte)packet.Length;
			IPAddress.Parse(Ip).GetAddressBytes().CopyTo(packet, 4);
			uint uptime = Uptime(), counter = ++notificationCount;
			for (int i = 0; i < 4; i++)
			{
				packet[9 + i] = (byte)(uptime >> (24 - 8 * i));
				packet[14 + i] = (byte)(counter >> (24 - 8 * i));
			}
			packet[18] = type;
			payload.CopyTo(packet, 19);
			udpOut.Send(packet, packet.Length, hbHost, notifyPort);
		}
	}
}

// Stands in for the reader device's named commands: tag access on the simulated tags, the module's raw commands and the reader's own settings.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ReaderSim
{
	public partial class Sim
	{
		private static readonly string[] regionNames =
		{
			"FCC", "ETSI", "China", "Japan", "Korea", "Australia", "New Zealand", "Brazil", "India", "Custom",
			"Indonesia", "Malaysia", "Philippines", "Singapore", "Thailand", "Vietnam"
		};
		private static readonly string[] firmwareKeys = { "ReaderVersion", "BootstrapVersion", "BootloaderVersion" };
		private Dictionary<string, JToken> savedConfiguration;

		// Gen2 tag error codes
		private const byte InsufficientPrivileges = 0x02, MemoryOverrun = 0x03, MemoryLocked = 0x04, NotSupported = 0x01;

		private partial JToken Command(string cmd, JArray args)
		{
			SimTag tag;
			switch (cmd)
			{
				case "CheckSensorConnection":
					return true;
				case "ClearInputBuffer":
				case "Reprogram23880SRAM":
				case "ResetI2CBus":
					return null;
				case "GetReaderIds":
					return new JArray("SensArray", Model, Mac.Replace(":", ""));
				case "GetModuleIds":
					return new JArray("UHF", Version, "M" + Mac.Replace(":", "").Substring(6));
				case "GetReaderType":
					return Setting("ReaderType", Model + " SensArray");
				case "GetModuleTemperature":
					return Temperature;
				case "GetBootloaderPortNumber":
					string[] blVersion = ((string)Store["BootloaderVersion"]).TrimStart('V').Split('.');
					return new JObject { ["portNumber"] = Setting("BootloaderPortNumber", blPort), ["major"] = int.Parse(blVersion[0]), ["minor"] = int.Parse(blVersion[1]) };
				case "GetErrorList":
					return Setting("ErrorList", new JArray());
				case "ClearErrorList":
					Store["ErrorList"] = new JArray();
					return null;
				case "TestWatchDogTimer":
					// the watchdog resets the reader and logs why
					((JArray)(Store["ErrorList"] = Setting("ErrorList", new JArray()))).Add(new JObject { ["when"] = Uptime(), ["code"] = 0x0101, ["data1"] = 0, ["data2"] = 0 });
					HbCount = 0;
					Started = DateTime.Now;
					Notify(0x01);
					return null;
				case "SetWiFiConfiguration":
					// an SSID with a WPA2 passphrase of 8 to 63 characters; an empty SSID leaves the network
					string ssid = (string)args[0], passphrase = (string)args[1] ?? "";
					if (ssid != "" && (passphrase.Length < 8 || passphrase.Length > 63))
					{
						return "FAILED_MAC_ERROR";
					}
					Store["WiFiNetwork"] = ssid;
					return "OK";
				case "SetAntennaPowerSettings":
					JObject given = (JObject)args[0];
					for (int i = 0; i < (int)given["numberOfAntennas"]; i++)
					{
						SetPower(i, (double)given["readPower"][i], (double)given["writePower"][i]);
					}
					return null;
				case "SetAntennaPowerSetting":
					SetPower((int)args[0], (double)args[1], (double)args[2]);
					return null;
				case "GetAntennaConnections":
					// the ports cabled, if told; else those of the sequence
					return Setting("AntennaConnections", new JArray(Enumerable.Range(0, 4).Select(i => AntennaSequence().Contains((byte)i))));
				case "GetPortReturnLoss":
					uint antenna = (uint)args[0];
					return AntennaSequence().Contains((byte)antenna) ? -18.0 - 0.5 * antenna : -0.8;
				case "SetGPOState":
					Store["GPIOs"] = (byte)Setting("GPIOs", 0) & 0xF0 | (byte)args[0] & 0x0F;
					return null;
				case "GetPseIvReadings":
					// PSE switches come in reverse port order; a powered port draws current at 48 V (mA and µV)
					byte[] pse = Setting("PseSwitches", new JArray(0, 0, 0, 0)).ToObject<byte[]>();
					return new JArray(Enumerable.Range(0, 4).Select(i => pse[3 - i] != 0 ? 120u + 10u * (uint)i : 0u)
						.Concat(Enumerable.Range(0, 4).Select(i => pse[3 - i] != 0 ? 48000000u : 0u)));
				case "SetAfecMode":
				case "SetEpicMode":
					// the AFEC mode is the mode the EPIC status tells
					JObject epic = (JObject)Setting("EpicInfo", new JObject { ["customerKeyLoaded"] = false, ["customerId"] = "", ["codecId"] = "" });
					epic["epicMode"] = args[0];
					epic["epicEnabled"] = cmd == "SetEpicMode" ? args[1] : epic["epicEnabled"] ?? false;
					Store["EpicInfo"] = epic;
					return null;
				case "SetCustomerKey":
					throw new SimError("INVALID_PARAMETER", "Customer key not accepted.");
				case "SaveCurrentConfiguration":
					savedConfiguration = Store.ToDictionary(kv => kv.Key, kv => kv.Value?.DeepClone());
					return null;
				case "RestoreSavedConfiguration":
					if (savedConfiguration == null)
					{
						throw new SimError("INVALID_PARAMETER", "No configuration has been saved.");
					}
					Replace(savedConfiguration, firmwareKeys);
					return null;
				case "ResetToDefaultConfiguration":
					// the defaults are those of a reader started afresh; the firmware, and the IPv4 setup if asked, are kept
					Sim fresh = new Sim(new Dictionary<string, string> { ["ip"] = Ip, ["mac"] = Mac, ["model"] = Model, ["hbhost"] = hbHost, ["hbport"] = hbPort.ToString(), ["port"] = port.ToString() });
					Replace(fresh.Store, (int)args[0] != 0 ? firmwareKeys.Concat(new[] { "IPv4Settings" }).ToArray() : firmwareKeys);
					return null;
				case "GetReaderDateTime":
					return DateTime.Now.AddSeconds((double)Setting("ClockOffset", 0.0)).ToString("yyyy-MM-ddTHH:mm:ss");
				case "SetReaderDateTime":
					// the JSON reading turns "yyyy-MM-ddTHH:mm:ss" into a date
					DateTime time = args[0].Type == JTokenType.Date ? (DateTime)args[0] : DateTime.ParseExact((string)args[0], "yyyy-MM-ddTHH:mm:ss", null);
					Store["ClockOffset"] = (time - DateTime.Now).TotalSeconds;
					return null;
				case "StartAutoSensProgram":
					OpMode = "AUT";
					return null;
				case "StopAutoSensProgram":
					OpMode = "APP";
					Store["AutoSensPauseInterval"] = args[0];
					return null;
				case "GetRegionSettingString":
					int region = (int)Setting("RegionSetting", 0);
					string plan = (string)Setting("CustomRegion", "");
					return region < regionNames.Length ? regionNames[region] + (regionNames[region] == "Custom" && plan != "" ? " (" + plan + " channel plan)" : "") : "Unknown region " + region;
				case "ProgramCustomRegion":
					Store["CustomRegion"] = args[0];
					return null;
				case "WriteEthernetRegister":
					string register = "EthernetRegister" + (byte)args[0];
					byte mask = (byte)args[1];
					Store[register] = (byte)Setting(register, 0) & ~mask | (byte)args[2] & mask;
					return null;
				case "SetFrequencyHopTime":
					if (!new uint[] { 50, 100, 200, 400 }.Contains((uint)args[0]))
					{
						throw new SimError("INVALID_PARAMETER", "Hop time must be 50, 100, 200 or 400 ms.");
					}
					Store["FrequencyHopTime"] = args[0];
					return null;
				case "MtiCommand":
					return MtiCommand((byte)args[0], args[1].ToObject<byte[]>());
				case "ToggleContinuousWaveSetting":
					Store["ContinuousWave"] = !(bool)Setting("ContinuousWave", false);
					Store["ContinuousWavePort"] = new JArray(args[0], args[1]);
					return null;
				case "GetContinuousWaveSetting":
					return MtiFrame(0x8A, (byte)((bool)Setting("ContinuousWave", false) ? 1 : 0), new byte[0]);
				case "GetFirmwareStateInfo":
					uint up = Uptime();
					return new JArray((byte)args[0], (byte)args[1], OpMode == "APP" ? 1 : 2, (byte)(up >> 24), (byte)(up >> 16), (byte)(up >> 8), (byte)up);
				case "GetMemoryContents":
					// the stand-in's memory: each byte is the low byte of its address folded with the next
					uint start = (uint)args[0];
					return new JArray(Enumerable.Range(0, (byte)args[1]).Select(i => (byte)(start + i ^ (start + i) >> 8)));
				case "DoHttpRequest":
					string[] requestLine = ((string)args[0]).Split('\n')[0].Trim().Split(' ');
					if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/"))
					{
						return "HTTP/1.1 400 Bad Request\nContent-Length: 0\n\n";
					}
					string page = "<html><body>" + Name + " (" + Model + ") " + Version + ": " + requestLine[1] + "</body></html>";
					return "HTTP/1.1 200 OK\nContent-Type: text/html\nContent-Length: " + page.Length + "\n\n" + page;

				case "ReadAccessDataStream":
					// one inventory (under the inventory filter) reading bank (2) words start (3) to start + length (4) of each tag; the field read comes as dash-separated words
					JArray records = new JArray();
					foreach (SimTag t in Tags.Where(t => !t.Killed && Matches(t, Setting("InventoryFilter", null))))
					{
						if (Read(t, (int)args[2], (int)args[3], (int)args[4], (uint)args[1], out ushort[] field) == 0)
						{
							records.Add(new JObject { ["EPC"] = t.EpcHex, ["TagField"] = string.Join("-", field.Select(w => w.ToString("X4"))), ["EPCLength"] = t.Epc[1] });
						}
					}
					return records;
				case "ReadTagData":
					// password, filter, bank, start word, word count
					if ((tag = Find(args[1])) == null)
					{
						return TagReply("NO_TAG_FOUND", 0);
					}
					byte readError = Read(tag, (int)args[2], (int)args[3], (int)args[4], (uint)args[0], out ushort[] words);
					return TagReply(readError == 0 ? "OK" : "ACCESS_ERROR", readError, words);
				case "ReadRfMicronSensorData":
					// sensor code (1 on-chip RSSI, 2 temperature, 3 sensor code, the SDK's bank order), format, password, filter
					if ((tag = Find(args[3])) == null)
					{
						return TagReply("NO_TAG_FOUND", 0);
					}
					if (tag.Tid.Length < 2 || tag.Tid[0] != 0xE282 || tag.Tid[1] >> 8 != 0x40)
					{
						return TagReply("ACCESS_ERROR", NotSupported);
					}
					int index = Tags.IndexOf(tag);
					switch ((byte)args[0])
					{
						case 1:
							return TagReply("OK", 0, new[] { (ushort)(18 - index % 8) });
						case 2:
							return TagReply("OK", 0, new[] { (ushort)(1700 + index % 8) });
						case 3:
							return TagReply("OK", 0, new[] { (ushort)(12 + index % 8) });
					}
					return TagReply("ACCESS_ERROR", NotSupported);
				case "WriteTagData":
					// password, filter, bank, start word, words
					if ((tag = Find(args[1])) == null)
					{
						return TagReply("NO_TAG_FOUND", 0);
					}
					int bank = (int)args[2], at = (int)args[3];
					ushort[] data = args[4].ToObject<ushort[]>(), memory = Bank(tag, bank);
					if (at + data.Length > memory.Length)
					{
						return TagReply("ACCESS_ERROR", MemoryOverrun);
					}
					if (bank == 2 || Locked(tag, bank, at, data.Length) && !Secured(tag, (uint)args[0]))
					{
						return TagReply("ACCESS_ERROR", MemoryLocked);
					}
					data.CopyTo(memory, at);
					if (bank == 1 && at > 0)
					{
						memory[0] = SimTag.Crc16(memory.Skip(1).Take(1 + (memory[1] >> 11))); // PC and the EPC words that it counts
					}
					return TagReply("OK", 0);
				case "LockTag":
					// password, filter, {access, kill, epc, user}: true locks, false unlocks, null leaves as is
					if ((tag = Find(args[1])) == null)
					{
						return TagReply("NO_TAG_FOUND", 0);
					}
					if (!Secured(tag, (uint)args[0]))
					{
						return TagReply("ACCESS_ERROR", InsufficientPrivileges);
					}
					JToken locks = args[2];
					tag.AccessLocked = (bool?)locks["access"] ?? tag.AccessLocked;
					tag.KillLocked = (bool?)locks["kill"] ?? tag.KillLocked;
					tag.EpcLocked = (bool?)locks["epc"] ?? tag.EpcLocked;
					tag.UserLocked = (bool?)locks["user"] ?? tag.UserLocked;
					return TagReply("OK", 0);
				case "KillTag":
					// a tag obeys a kill only with its own, non-zero, kill password
					if ((tag = Find(args[1])) == null)
					{
						return TagReply("NO_TAG_FOUND", 0);
					}
					if (tag.KillPassword == 0 || tag.KillPassword != (uint)args[0])
					{
						return TagReply("ACCESS_ERROR", InsufficientPrivileges);
					}
					tag.Killed = true;
					return TagReply("OK", 0);
				default:
					throw new SimError("NOT_SUPPORTED", "Unknown command: " + cmd);
			}
		}

		private JToken Setting(string key, JToken value)
		{
			return Store.TryGetValue(key, out JToken stored) && stored.Type != JTokenType.Null ? stored : value;
		}

		private void SetPower(int antenna, double readPower, double writePower)
		{
			JObject power = (JObject)Store["PowerSettings"];
			power["readPower"][antenna] = readPower;
			power["writePower"][antenna] = writePower;
		}

		private void Replace(Dictionary<string, JToken> settings, string[] keep)
		{
			Dictionary<string, JToken> kept = keep.Where(Store.ContainsKey).ToDictionary(k => k, k => Store[k]);
			Store.Clear();
			foreach (KeyValuePair<string, JToken> kv in settings.Concat(kept))
			{
				Store[kv.Key] = kv.Value?.DeepClone();
			}
		}

		/// <summary>A module reply frame: type, flags, length (little-endian), 0, echoed command code, status (0 = OK), data.</summary>
		private static JArray MtiFrame(byte code, byte status, byte[] data)
		{
			int length = 7 + data.Length;
			return new JArray(new byte[] { 0x01, 0x00, (byte)length, (byte)(length >> 8), 0x00, code, status }.Concat(data));
		}

		/// <summary>The raw module commands the console sends; any other code reads registers, which all read 0 on the stand-in module.</summary>
		private JArray MtiCommand(byte code, byte[] items)
		{
			switch (code)
			{
				case 0x50: // stop modulation
				case 0x89: // CW off
				case 0x88: // CW on
					Store["ContinuousWave"] = code == 0x88;
					return MtiFrame(code, 0, new byte[0]);
				case 0x80: // port test configuration
				case 0x82: // test frequency
				case 0x84: // random data pulse times
				case 0x8B: // random data test
					Store["Mti" + code.ToString("X2")] = new JArray(items.Select(b => (int)b));
					return MtiFrame(code, 0, new byte[0]);
				case 0x85: // random data pulse times, as set by 0x84
					return MtiFrame(code, 0, Setting("Mti84", new JArray(0, 0, 0, 0)).ToObject<byte[]>());
				default:
					return MtiFrame(code, 0, new byte[4 * items.Length]);
			}
		}

		private static JObject TagReply(string status, byte accessError, ushort[] data = null)
		{
			return new JObject { ["status"] = status, ["accessError"] = accessError, ["data"] = new JArray(data ?? new ushort[0]) };
		}

		/// <summary>The first live tag whose bank bits match the filter (memoryBankId, bit offset, bit length, dataBits MSB first).</summary>
		private SimTag Find(JToken filter)
		{
			return Tags.FirstOrDefault(t => !t.Killed && Matches(t, filter));
		}

		private static bool Matches(SimTag tag, JToken filter)
		{
			if (filter == null || filter.Type == JTokenType.Null)
			{
				return true;
			}
			ushort[] memory = Bank(tag, (int)filter["memoryBankId"]);
			byte[] bits = filter["dataBits"].ToObject<byte[]>();
			int offset = (int)filter["offsetFromStartOfMemoryBankInBits"];
			for (int i = 0; i < (int)filter["lengthOfFilterInBits"]; i++)
			{
				int bit = offset + i;
				if (bit / 16 >= memory.Length || (memory[bit / 16] >> 15 - bit % 16 & 1) != (bits[i / 8] >> 7 - i % 8 & 1))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>Bank 0 kill and access passwords, 1 CRC, PC and EPC, 2 TID, 3 user memory.</summary>
		private static ushort[] Bank(SimTag tag, int bank)
		{
			switch (bank)
			{
				case 0: return tag.Reserved;
				case 1: return tag.Epc;
				case 2: return tag.Tid;
				case 3: return tag.User;
				default: throw new SimError("INVALID_PARAMETER", "No memory bank " + bank);
			}
		}

		/// <summary>A tag is in the secured state with its access password, or at once when that password is zero.</summary>
		private static bool Secured(SimTag tag, uint accessPassword)
		{
			return tag.AccessPassword == 0 || tag.AccessPassword == accessPassword;
		}

		private static bool Locked(SimTag tag, int bank, int start, int count)
		{
			return bank == 0 ? start < 2 && tag.KillLocked || start + count > 2 && tag.AccessLocked : bank == 1 ? tag.EpcLocked : tag.UserLocked;
		}

		/// <summary>Reads words; a locked password reads only in the secured state. Gives the Gen2 error code, 0 when read.</summary>
		private static byte Read(SimTag tag, int bank, int start, int count, uint accessPassword, out ushort[] words)
		{
			ushort[] memory = Bank(tag, bank);
			words = new ushort[0];
			if (start + count > memory.Length)
			{
				return MemoryOverrun;
			}
			if (bank == 0 && Locked(tag, bank, start, count) && !Secured(tag, accessPassword))
			{
				return MemoryLocked;
			}
			words = memory.Skip(start).Take(count).ToArray();
			return 0;
		}
	}
}

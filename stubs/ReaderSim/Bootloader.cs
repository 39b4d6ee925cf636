// Stands in for the reader device's UDP bootloader: SOH/EOT/DLE framing, CRC-16, erase, program (Intel-HEX records), CRC read-back, restart.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ReaderSim
{
	public partial class Sim
	{
		private enum LoaderTarget { Application, Bootloader, Bootstrap }

		private const byte SOH = 0x01, EOT = 0x04, DLE = 0x10;

		private LoaderTarget loaderTarget = LoaderTarget.Application;
		private UdpClient loader;
		// Program memory in 4 KB pages; a byte never programmed since its page was erased reads 0xFF.
		private readonly Dictionary<uint, byte[]> flash = new Dictionary<uint, byte[]>();
		private uint extendedAddress;

		private void StartBootloader()
		{
			loader = new UdpClient(new IPEndPoint(IPAddress.Parse(Ip), blPort));
			Background(RunBootloader);
		}

		private void StopBootloader()
		{
			loader.Close();
		}

		private void RunBootloader()
		{
			IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
			while (running)
			{
				try
				{
					byte[] request = Unframe(loader.Receive(ref from));
					int length = request.Length - 2;
					if (length < 1 || Crc(request, 0, length) != (request[length] | request[length + 1] << 8) || (OpMode != "UPD" && OpMode != "BLU"))
					{
						continue; // a damaged packet, or the application is running: no answer
					}
					byte[] reply;
					lock (this)
					{
						reply = Bootload(request, length);
					}
					if (reply != null)
					{
						byte[] framed = Frame(reply);
						loader.Send(framed, framed.Length, from);
					}
				}
				catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is IndexOutOfRangeException)
				{
					// stopped, or a packet cut short
				}
			}
		}

		/// <summary>Carries out one command (payload without its CRC) and gives the reply payload, or null for none.</summary>
		private byte[] Bootload(byte[] request, int length)
		{
			switch (request[0])
			{
				case 1: // READ_BL_VERSION
					byte[] version = ((string)Store["BootloaderVersion"]).TrimStart('V').Split('.').Select(byte.Parse).ToArray();
					return new byte[] { 1, version[0], version[1] };
				case 2: // ERASE_FLASH: the region of the image the mode command named
					uint start = loaderTarget == LoaderTarget.Application ? 0x9D050000 : loaderTarget == LoaderTarget.Bootloader ? 0x9D000000 : 0x9FC00000;
					uint end = loaderTarget == LoaderTarget.Application ? 0x9D1F8000 : loaderTarget == LoaderTarget.Bootloader ? 0x9D050000 : 0x9FC14000;
					foreach (uint page in flash.Keys.Where(p => p >= start >> 12 && p < end >> 12).ToList())
					{
						flash.Remove(page);
					}
					return new byte[] { 2 };
				case 3: // PROGRAM_FLASH: Intel-HEX records (length, address, type, data, checksum) back to back
					for (int i = 1; i + 4 < length; i += 5 + request[i])
					{
						int count = request[i], type = request[i + 3];
						uint offset = (uint)(request[i + 1] << 8 | request[i + 2]);
						if (type == 0)
						{
							for (int k = 0; k < count; k++)
							{
								uint address = (extendedAddress + offset + (uint)k) | 0x80000000;
								Page(address)[address & 0xFFF] &= request[i + 4 + k];
							}
						}
						else if (type == 2)
						{
							extendedAddress = (uint)(request[i + 4] << 16 | request[i + 5] << 8);
						}
						else if (type == 4)
						{
							extendedAddress = (uint)(request[i + 4] << 24 | request[i + 5] << 16);
						}
						else
						{
							extendedAddress = 0;
						}
					}
					return new byte[] { 3 };
				case 4: // READ_CRC: start and length little-endian
					uint from = BitConverter.ToUInt32(request, 1), count32 = BitConverter.ToUInt32(request, 5);
					byte[] memory = new byte[count32];
					for (uint k = 0; k < count32; k++)
					{
						memory[k] = flash.TryGetValue((from + k) >> 12, out byte[] p) ? p[(from + k) & 0xFFF] : (byte)0xFF;
					}
					ushort crc = Crc(memory, 0, memory.Length);
					return new byte[] { 4, (byte)crc, (byte)(crc >> 8) };
				case 5: // START_APPLICATION
					OpMode = "APP";
					return null;
				default:
					return null;
			}
		}

		private byte[] Page(uint address)
		{
			if (!flash.TryGetValue(address >> 12, out byte[] page))
			{
				flash[address >> 12] = page = Enumerable.Repeat((byte)0xFF, 4096).ToArray();
			}
			return page;
		}

		/// <summary>CRC-16 with polynomial 0x1021 and initial value 0, four bits at a time, as the console's updater computes it.</summary>
		private static ushort Crc(byte[] data, int start, int length)
		{
			ushort[] table = { 0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50a5, 0x60c6, 0x70e7, 0x8108, 0x9129, 0xa14a, 0xb16b, 0xc18c, 0xd1ad, 0xe1ce, 0xf1ef };
			ushort crc = 0;
			for (int i = start; i < start + length; i++)
			{
				crc = (ushort)(table[((crc >> 12) ^ (data[i] >> 4)) & 0xF] ^ (crc << 4));
				crc = (ushort)(table[((crc >> 12) ^ data[i]) & 0xF] ^ (crc << 4));
			}
			return crc;
		}

		/// <summary>SOH, the payload and its CRC (low byte first) with DLE before any SOH, EOT or DLE, then EOT.</summary>
		private static byte[] Frame(byte[] payload)
		{
			ushort crc = Crc(payload, 0, payload.Length);
			List<byte> framed = new List<byte> { SOH };
			foreach (byte b in payload.Concat(new[] { (byte)crc, (byte)(crc >> 8) }))
			{
				if (b == SOH || b == EOT || b == DLE)
				{
					framed.Add(DLE);
				}
				framed.Add(b);
			}
			framed.Add(EOT);
			return framed.ToArray();
		}

		private static byte[] Unframe(byte[] packet)
		{
			List<byte> payload = new List<byte>();
			for (int i = packet[0] == SOH ? 1 : 0; i < packet.Length && packet[i] != EOT; i++)
			{
				if (packet[i] == DLE)
				{
					i++;
				}
				payload.Add(packet[i]);
			}
			return payload.ToArray();
		}
	}
}

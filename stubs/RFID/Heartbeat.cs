// Stands in for the reader vendor's SDK: heartbeat listener and properties (one JSON object a UDP datagram).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RFID.Notifications
{
	public class HeartbeatProperties : Dictionary<string, string>
	{
		public string FindItem(string key)
		{
			string value;
			return TryGetValue(key, out value) ? value : "";
		}
	}

	public class HeartbeatEventArgs : EventArgs
	{
		public HeartbeatProperties HeartbeatProperties;
		public DateTime EventTime;
	}

	public class HeartbeatListener
	{
		public EventHandler<HeartbeatEventArgs> heartbeatEvent;
		private readonly int port;
		private UdpClient udp;

		public HeartbeatListener(int port)
		{
			this.port = port;
		}

		public void Start()
		{
			udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
			UdpClient socket = udp;
			new Thread(() => Listen(socket)) { IsBackground = true, Name = "HeartbeatListener" }.Start();
		}

		public void Stop()
		{
			if (udp != null)
			{
				udp.Close();
				udp = null;
			}
		}

		private void Listen(UdpClient socket)
		{
			IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
			while (true)
			{
				byte[] datagram;
				try
				{
					datagram = socket.Receive(ref from);
				}
				catch (Exception)
				{
					return; // closed by Stop
				}
				try
				{
					HeartbeatProperties props = new HeartbeatProperties();
					foreach (KeyValuePair<string, JToken> item in JObject.Parse(Encoding.UTF8.GetString(datagram)))
					{
						props[item.Key] = item.Value.Type == JTokenType.String ? (string)item.Value : item.Value.ToString(Newtonsoft.Json.Formatting.None);
					}
					EventHandler<HeartbeatEventArgs> handler = heartbeatEvent;
					if (handler != null)
					{
						handler(this, new HeartbeatEventArgs { HeartbeatProperties = props, EventTime = DateTime.Now });
					}
				}
				catch (Exception)
				{
					// a datagram that is not a JSON object, or a handler that throws, costs that heartbeat only
				}
			}
		}
	}
}

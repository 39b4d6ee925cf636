// Stands in for the reader device: one process a simulated reader on its own loopback address (options --ip, --mac, --model, --version, --tags, ...).
using System;
using System.Collections.Generic;
using System.Threading;

namespace ReaderSim
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			Dictionary<string, string> options = new Dictionary<string, string>();
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				options[args[i].TrimStart('-')] = args[i + 1];
			}
			Sim sim = new Sim(options);
			sim.Start();
			Console.WriteLine("ReaderSim {0} {1} listening", sim.Ip, sim.Mac);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}

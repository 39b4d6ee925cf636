/*
 * Queues three commands on an AsyncReader linked to a ReaderSim with its own address and ports.
 * The test checks that their reply events arrive in queue order even though one handler throws,
 * and that IsBusy stays true while commands are pending and turns false after the last one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsyncRFIDReader;
using ReaderSim;
using Xunit;

/// <summary>
/// AsyncReader's command queue against a ReaderSim on 127.0.0.31 (heartbeats and notifications go
/// to ports nobody listens on).
/// </summary>
public class AsyncReaderTests
{
	const string Ip = "127.0.0.31";

	static T Next<T>(BlockingCollection<T> replies)
	{
		// Each reply gets up to 5 s, so a lost reply fails the test instead of hanging it.
		Assert.True(replies.TryTake(out T reply, 5000), "no reply within 5 s");
		return reply;
	}

	[Fact]
	public void CommandsRunInOrderOneAtATimeAndSurviveAThrowingHandler()
	{
		Sim sim = new Sim(new Dictionary<string, string> { ["ip"] = Ip, ["port"] = "5035", ["blport"] = "5135", ["hbport"] = "39031", ["notifyport"] = "39032" });
		sim.Start();
		AsyncReader reader = new AsyncReader(null, null);
		try
		{
			reader.SetIPv4CommLink(Ip, 5035);
			var order = new BlockingCollection<string>();
			// Sleep's completion comes through SetUserValueReply with the command name "Sleep", as
			// the expected order below shows.
			reader.SetUserValueReply += (s, c) => order.Add(c);
			reader.GetReaderNameReply += (s, v, c) => { order.Add(c); throw new InvalidOperationException("handler fault"); };
			reader.GetBuildVersionReply += (s, v, c) => order.Add(c + " " + v);

			Assert.False(reader.IsBusy());
			reader.Sleep(300);
			reader.GetReaderName();
			reader.GetBuildVersion();
			Assert.True(reader.IsBusy());
			Assert.Equal(new[] { "Sleep", "GetReaderName", "GetBuildVersion B.23.01.11.51" }, Enumerable.Range(0, 3).Select(i => Next(order)));
			// Allows up to 50 × 10 ms = 0.5 s for the queue to empty after the last reply event.
			for (int i = 0; i < 50 && reader.IsBusy(); i++)
				Thread.Sleep(10);
			Assert.False(reader.IsBusy());
		}
		finally
		{
			reader.Shutdown();
			sim.Stop();
		}
	}
}

/*
 * Hands log lines to displayMessage in order, on a thread of its own, so a caller never waits on
 * the console. Lines are taken only while it runs, between Start and Stop.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Concurrent;
	using System.Threading;

	public class SOLNOTECLogger
	{
		public Action<string> displayMessage;

		private BlockingCollection<string> lines;

		public SOLNOTECLogger()
		{
		}

		public void Start()
		{
			lock (this)
			{
				if (lines != null) return;
				var queue = lines = new BlockingCollection<string>();
				new Thread(() => Run(queue)) { IsBackground = true, Name = "SOLNOTECLogger" }.Start();
			}
		}

		public void Stop()
		{
			lock (this)
			{
				lines?.CompleteAdding();
				lines = null;
			}
		}

		public void Log(string message)
		{
			lock (this)
			{
				lines?.Add(message);
			}
		}

		private void Run(BlockingCollection<string> queue)
		{
			foreach (var line in queue.GetConsumingEnumerable())
			{
				try
				{
					displayMessage?.Invoke(line);
				}
				catch (Exception)
				{
					// A failing display loses its line only.
				}
			}
		}
	}
}

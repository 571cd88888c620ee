/*
 * A timer that runs from its construction: it calls its handler once, or every interval when it
 * repeats, until it is disposed. The interval is in seconds, or in milliseconds when the fourth
 * argument is set. The handler takes no argument, or the timer itself. A handler's exception is
 * reported through onException.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Threading;

	public class SOLNOTECTimer : IDisposable
	{
		public delegate void onElapsed();

		public Action<string, Exception> onException;

		private readonly Action handler;
		private readonly Timer timer;
		private volatile bool disposed;

		public SOLNOTECTimer(onElapsed handler, double interval, bool repeat, bool milliseconds)
			: this(handler == null ? null : new Action(handler), null, interval, repeat, milliseconds)
		{
		}

		public SOLNOTECTimer(Action<SOLNOTECTimer> handler, double interval, bool repeat, bool milliseconds)
			: this(null, handler, interval, repeat, milliseconds)
		{
		}

		private SOLNOTECTimer(Action plain, Action<SOLNOTECTimer> withTimer, double interval, bool repeat, bool milliseconds)
		{
			handler = plain ?? (() => withTimer?.Invoke(this));
			var period = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds ? interval : interval * 1000d));
			timer = new Timer(Tick, null, period, repeat ? period : Timeout.InfiniteTimeSpan);
		}

		private void Tick(object state)
		{
			if (disposed) return;
			try
			{
				handler?.Invoke();
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECTimer", ex);
			}
		}

		public void Dispose()
		{
			disposed = true;
			timer.Dispose();
		}
	}
}

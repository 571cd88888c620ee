/*
 * Calls onTimedout every few seconds on its own thread until it is disposed. Failed doubles the
 * wait before the next call, up to backoffMaximum seconds. Each polling belongs to a scope, by
 * default the ambient one at its construction, and release(scope) disposes all of that scope.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Generic;
	using System.Threading;

	public class SOLNOTECPolling : IDisposable
	{
		private static readonly List<SOLNOTECPolling> live = new List<SOLNOTECPolling>();

		public static object ambient { get; set; }

		public static void release(object scope)
		{
			List<SOLNOTECPolling> found;
			lock (live)
			{
				found = live.FindAll(p => p.scope != null && p.scope == scope);
			}
			foreach (var p in found)
			{
				p.Dispose();
			}
		}

		public bool lowPriority;
		public Action<string, Exception> onException;
		public Action onTimedout;
		public int backoffMaximum;
		public object scope = ambient;

		private readonly object locker = new object();
		private Thread thread;
		private TimeSpan wait;
		private bool disposed;

		public SOLNOTECPolling()
		{
			lock (live)
			{
				live.Add(this);
			}
		}

		public void Start(int seconds)
		{
			lock (locker)
			{
				if (disposed || thread != null) return;
				wait = TimeSpan.FromSeconds(Math.Max(1, seconds));
				thread = new Thread(Run) { IsBackground = true, Name = "SOLNOTECPolling", Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
				thread.Start();
			}
		}

		public void Failed()
		{
			lock (locker)
			{
				var next = wait.TotalSeconds * 2;
				if (backoffMaximum > 0) next = Math.Min(next, backoffMaximum);
				wait = TimeSpan.FromSeconds(next);
				Monitor.PulseAll(locker);
			}
		}

		private void Run()
		{
			while (true)
			{
				lock (locker)
				{
					// Failed wakes the wait so that the longer interval counts from now.
					while (!disposed && Monitor.Wait(locker, wait)) { }
					if (disposed) return;
				}
				try
				{
					onTimedout?.Invoke();
				}
				catch (Exception ex)
				{
					onException?.Invoke("SOLNOTECPolling", ex);
				}
			}
		}

		public void Dispose()
		{
			lock (locker)
			{
				disposed = true;
				Monitor.PulseAll(locker);
			}
			lock (live)
			{
				live.Remove(this);
			}
		}
	}
}

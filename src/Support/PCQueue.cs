/*
 * A producer-consumer queue with one worker thread: items are handed to onDequeued in the order
 * they were queued. TryEnqueue refuses an item when the queue is full or stopped.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Concurrent;
	using System.Threading;

	public class PCQueue<T>
	{
		public Action<T> onDequeued;
		public Action<string, Exception> onException;

		private readonly string name;
		private readonly BlockingCollection<T> items;
		private readonly Thread worker;

		public PCQueue(string name, ThreadPriority priority, int capacity)
		{
			this.name = name;
			items = new BlockingCollection<T>(capacity);
			worker = new Thread(Run) { IsBackground = true, Name = name, Priority = priority };
			worker.Start();
		}

		public bool TryEnqueue(T item)
		{
			try
			{
				return items.TryAdd(item);
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}

		// Takes no more items; with wait, returns once the worker has handled those queued.
		public void Stop(bool wait)
		{
			items.CompleteAdding();
			if (wait && Thread.CurrentThread != worker)
			{
				worker.Join();
			}
		}

		private void Run()
		{
			foreach (T item in items.GetConsumingEnumerable())
			{
				try
				{
					onDequeued?.Invoke(item);
				}
				catch (Exception ex)
				{
					onException?.Invoke(name, ex);
				}
			}
		}
	}
}

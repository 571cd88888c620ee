/*
 * Runs background linking in two ways. linkInBackground queues one link action per key onto a
 * single worker PCQueue, and linkAgain schedules retries through a SOLNOTECPolling that calls
 * RunLink on each timeout. Both are cancelled by incrementing linkGeneration. A running action
 * learns it has been superseded when linkThreadGeneration no longer matches, and from then on its
 * own nested linkInBackground or linkAgain calls are ignored. linkDone stops the retries only.
 * StopLinking(true) from Dispose also sets closing and stops the queue for good.
 */
using System;
using System.Threading;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		private readonly object		linkLock = new object();
		private SOLNOTECPolling		linkPolling;
		private bool				firstConfiguration = true;
		/// <summary>
		/// Incremented on every cancel; RunLink compares it with the generation that linkAgain
		/// captured, so a timeout from an older schedule does nothing.
		/// </summary>
		private int					linkGeneration;
		/// <summary>
		/// Set per configuration apply; FilterResendErrors drops hushed errors only while it is
		/// true.
		/// </summary>
		private bool				resendLive;
		/// <summary>
		/// Thread currently running a link action, so calls made from inside that action can be
		/// recognised.
		/// </summary>
		private Thread				linkThread;
		/// <summary>
		/// Generation the running action started under; it differs from linkGeneration once that
		/// action has been superseded.
		/// </summary>
		private int					linkThreadGeneration;
		private volatile bool		closing;
		private PCQueue<Tuple<string, Action>>	linkQueue;
		/// <summary>
		/// Volatile because linkedKey reads it without taking linkLock.
		/// </summary>
		private volatile string		currentLinkKey;
		//  our locking strategy here is pretty simple...
		//    the null-ness of linkPolling is palpable (we hold linkLock for every read)
		//    linkGeneration we hold linkLock for every write (and most reads)
		//    every read and write to linkThread and linkThreadGeneration are also all controlled by linkLock
		//    likewise, closing is only ever written to with linkLock held

		private void RunLink(Action link, int generation)
		{
			// Runs the action only if no cancel has happened since linkAgain captured generation; for
			// example, linkAgain captures 3, a new key bumps linkGeneration to 4, and the pending
			// timeout then returns without running.
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(RunLink)}({generation})");
			lock (this.linkLock)
			{
				if (this.closing || generation != this.linkGeneration) return;
				this.linkThread = Thread.CurrentThread;
				this.linkThreadGeneration = generation;
			}
			try
			{
				link?.Invoke();
			}
			finally
			{
				lock (this.linkLock)
				{
					// Cleared only if this thread still owns the marker, as in RunQueuedLink.
					if (this.linkThread == Thread.CurrentThread)
					{
						this.linkThread = null;
					}
				}
			}
		}
		/// <summary>
		/// Stops the retry polling once linking has succeeded, but leaves the queue and closing
		/// untouched.
		/// </summary>
		protected void linkDone()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(linkDone)}");
			this.StopLinking(false);
		}
		private void StopLinking(bool shuttingDown)
		{
			// The polling and queue are taken out under the lock but disposed after it is
			// released, because their callbacks (RunLink, RunQueuedLink) take linkLock themselves.
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(StopLinking)}({shuttingDown})");
			SOLNOTECPolling polling = null;
			PCQueue<Tuple<string, Action>> queue = null;
			lock (this.linkLock)
			{
				//	if we're shutting down...
				if (shuttingDown) this.closing = true;
				//	kill both of those
				++this.linkGeneration;
				// When called from inside a running action, that action is marked stale, so its
				// later linkAgain or linkInBackground calls are ignored.
				if (this.linkThread == Thread.CurrentThread)
				{
					this.linkThreadGeneration = this.linkGeneration;
				}
				polling       = this.linkPolling;
				this.linkPolling      = null;
				if (shuttingDown)
				{
					queue = this.linkQueue;
					this.linkQueue = null;
				}
			}

			polling?.Dispose();
			queue?.Stop(false);
		}

		protected string linkedKey => this.currentLinkKey;
		protected void linkInBackground(
			string		key
		,	Action		link)
		{
			// The same key never cancels the running work; a different key bumps the generation,
			// drops the retry polling and makes the entries already queued for the old key skip in
			// RunQueuedLink.
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(linkInBackground)} linking {key}");
			SOLNOTECPolling oldPolling = null;
			lock (this.linkLock)
			{
				if (this.closing) return;
				//	check if we're being recursively invoked...
				if (this.linkThread == Thread.CurrentThread &&
					  this.linkThreadGeneration != this.linkGeneration)
				{
					//	yeah, we have to ignore this...
					this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(linkInBackground)} linking {key} recursively, ignoring");
					return;
				}

				//  first of all, let's kill the old linking background task
				if (key != this.currentLinkKey)
				{
					++this.linkGeneration;
					if (this.linkThread == Thread.CurrentThread)
					{
						//	we're killing the old polling operation from our own polling operation,
						//	we need that polling operation to be aware that it's been killed
						this.linkThreadGeneration = this.linkGeneration;
					}
					oldPolling = this.linkPolling;
					this.linkPolling = null;
				}
				//	take whatever the new key is
				this.currentLinkKey = key;
				if (this.linkQueue == null)
				{
					// The ambient is pointed at this platform only while the queue is built, and
					// is restored in finally even if construction throws.
					var previous = SOLNOTECPolling.ambient;
					try
					{
						SOLNOTECPolling.ambient = this;
						this.linkQueue = new PCQueue<Tuple<string, Action>>(
							this.GetLogName() + " linking",
							ThreadPriority.Normal,
							100);
						this.linkQueue.onDequeued	 = this.OnDequeued;
						this.linkQueue.onException = this.onException;
					}
					finally
					{
						SOLNOTECPolling.ambient = previous;
					}
				}
				// A refused enqueue is only logged; the key stays current, so a later linkAgain or
				// linkInBackground can still take it.
				if (!this.linkQueue.TryEnqueue(Tuple.Create(key, link)))
				{
					this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(linkInBackground)} linking {key} couldn't be enqueued");
				}
			}
			// The dropped polling is disposed outside the lock for the same reason as in
			// StopLinking.
			oldPolling?.Dispose();
		}

		private void RunQueuedLink(string key, Action link)
		{
			// Entries for a key that is no longer current, or that arrive after closing, are
			// skipped; the generation is captured only after that check, so a newer key queued
			// while this entry waited wins.
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(RunQueuedLink)} dequeued {key}");
			lock (this.linkLock)
			{
				if (this.closing || key != this.currentLinkKey)
				{
					this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(RunQueuedLink)} dequeued {key} but != {this.currentLinkKey}");
					return;
				}
				//  as a newer link might have come in while we were waiting for this link to start
				//  we can't establish the method until after this if statement
				this.linkThread = Thread.CurrentThread;
				this.linkThreadGeneration = this.linkGeneration;
			}
			try
			{
				//  and now we can do it...
				link?.Invoke();
			}
			finally
			{
				lock (this.linkLock)
				{
					// Cleared only if this thread still owns the marker, so it does not wipe a
					// marker set by another link.
					if (this.linkThread == Thread.CurrentThread)
					{
						this.linkThread = null;
					}
				}
			}
		}
		protected void linkAgain(Action link)
		{
			// The retry polling is created on first use; each call rebinds onTimedout to this
			// action and the current generation, so only the latest action runs, and then reports
			// a failure to the polling.
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(linkAgain)} linking again");
			lock (this.linkLock)
			{
				if (this.closing) return;
				//  a link that has already been superseded is not allowed to link again
				if (this.linkThread == Thread.CurrentThread && this.linkThreadGeneration != this.linkGeneration)
				{
					this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(linkAgain)} linking again recursively, ignoring");
					return;
				}
				int generation = this.linkGeneration;
				bool first = this.linkPolling == null;
				if (first)
				{
					this.linkPolling = new SOLNOTECPolling();
					this.linkPolling.scope = this;
					this.linkPolling.onException = this.onException;
					this.linkPolling.backoffMaximum = 900;
				}
				this.linkPolling.onTimedout = () => this.RunLink(link, generation);

				if (first)
				{
					// Start runs only when the polling is new; later calls only rebind the action
					// and call Failed.
					this.linkPolling.Start(60);
				}
				this.linkPolling.Failed();
			}
		}
		/// <summary>
		/// Called from the constructor; applies the license ID and hooks OnLicensed so license
		/// changes reach onPlatformLicense.
		/// </summary>
		protected void establishLicense()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(establishLicense)} required.[ isLicensed:{this.GetLicense().isLicensed } ]");
			this.GetLicense().setID(this.GetLicenseId());
			this.GetLicense().onLicensed = this.OnLicensed;
		}
	}
}

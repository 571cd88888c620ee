/*
 * Stores the state a media-player driver reports: transport state, content kind, now-playing
 * fields, position, duration and capability flags. It adds positionNow, which extrapolates the
 * playback position between reports from position and the time it was recorded in positionAt. The
 * transport methods only log when a console handler is set; a driver overrides them to send
 * commands. ToString flattens the state into one line for logging.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// =====================================================================
	// MediaPlayer
	//
	// A playback engine: transport state, now-playing data, position and
	// duration, and the transport capabilities.
	// =====================================================================
	public class SOLNOTECMediaPlayerDevice : SOLNOTECBaseDevice
	{
		private SOLNOTECMediaPlayerState _state;

		private SOLNOTECMediaKind _kind;

		private String _title = String.Empty;
		private String _show = String.Empty;
		private String _album = String.Empty;
		private Int64 _season;
		private Int64 _episode;
		private Int64 _year;
		private String _user = String.Empty;

		/// <summary>
		/// Duration and position are in milliseconds, matching the ms suffix in ToString and the
		/// millisecond arithmetic in positionNow; a duration of 0 means no cap is applied.
		/// </summary>
		private Int64 _duration;
		private Int64 _position;
		/// <summary>
		/// MinValue means no timestamp yet, which makes positionNow return the stored position
		/// unchanged.
		/// </summary>
		private DateTime _positionAt = DateTime.MinValue;

		private Boolean _canControl;
		private Boolean _hasPlay;
		private Boolean _hasPause;
		private Boolean _hasStop;
		private Boolean _hasNext;
		private Boolean _hasPrevious;

		private DateTime _lastSeen = DateTime.MinValue;

		public SOLNOTECMediaPlayerDevice()
		{
		}

		// --- transport ---

		public SOLNOTECMediaPlayerState state { get { return _state; } set { _state = value; } }

		public SOLNOTECMediaKind kind { get { return _kind; } set { _kind = value; } }

		// --- now-playing data ---

		public String title { get { return _title; } set { _title = value; } }

		public String show { get { return _show; } set { _show = value; } }

		public String album { get { return _album; } set { _album = value; } }

		public Int64 season { get { return _season; } set { _season = value; } }

		public Int64 episode { get { return _episode; } set { _episode = value; } }

		public Int64 year { get { return _year; } set { _year = value; } }

		public String user { get { return _user; } set { _user = value; } }

		public Int64 duration { get { return _duration; } set { _duration = value; } }

		public Int64 position { get { return _position; } set { _position = value; } }
		/// <summary>
		/// Set this from DateTime.Now whenever position is written, because positionNow subtracts
		/// it from DateTime.Now; a UTC or device clock would skew the estimate by the offset.
		/// </summary>
		public DateTime positionAt { get { return _positionAt; } set { _positionAt = value; } }

		// --- capability ---

		public Boolean canControl { get { return _canControl; } set { _canControl = value; } }

		public Boolean hasPlay { get { return _hasPlay; } set { _hasPlay = value; } }

		public Boolean hasPause { get { return _hasPause; } set { _hasPause = value; } }

		public Boolean hasStop { get { return _hasStop; } set { _hasStop = value; } }

		public Boolean hasNext { get { return _hasNext; } set { _hasNext = value; } }

		public Boolean hasPrevious { get { return _hasPrevious; } set { _hasPrevious = value; } }

		public DateTime lastSeen { get { return _lastSeen; } set { _lastSeen = value; } }

		// Buffering counts as playing.
		public Boolean isPlaying { get { return (state == SOLNOTECMediaPlayerState.playing) || (state == SOLNOTECMediaPlayerState.buffering); } }

		// =====================================================================
		// POSITION — predicted: position last reported plus the time since,
		// capped at duration; unchanged unless playing.
		// =====================================================================
		public Int64 positionNow()
		{
			if (onConsole != null) onConsole(("media " + Name) + " positionNow");

			// Paused, stopped and buffering states, or a missing timestamp, return the last
			// reported position as is.
			if ((state != SOLNOTECMediaPlayerState.playing) || (positionAt == DateTime.MinValue))
				return position;

			// Example: position 30000 ms recorded 5 seconds ago gives 35000; with duration 32000
			// the next line returns 32000, and with duration 0 it returns 35000.
			Int64 estimate = position + (Int64)(DateTime.Now - positionAt).TotalMilliseconds;
			return ((duration > 0) && (estimate > duration)) ? duration : estimate;
		}

		// =====================================================================
		// ACTIONS — base stubs, overridden by drivers
		// =====================================================================
		public virtual void setPlay()
		{
			// Logs only; a driver overrides it to send the play command.
			if (onConsole != null) onConsole(("media " + Name) + " setPlay");
		}

		public virtual void setPause()
		{
			if (onConsole != null) onConsole(("media " + Name) + " setPause");
		}

		public virtual void setStop()
		{
			if (onConsole != null) onConsole(("media " + Name) + " setStop");
		}

		public virtual void setNext()
		{
			if (onConsole != null) onConsole(("media " + Name) + " setNext");
		}

		public virtual void setPrevious()
		{
			if (onConsole != null) onConsole(("media " + Name) + " setPrevious");
		}

		public override String ToString()
		{
			return String.Format("{0} ({1}) {2}/{3} {4} › {5} ({6}) ", ID, Name, state, kind, title, show, user) + String.Format("{0}/{1}ms {2}/{3}", position, duration, canControl, isAvailable);
		}
	}
}

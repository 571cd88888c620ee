/*
 * Carries one weather alert's identifier, event name, headline, severity and active window, with a
 * one-line ToString summary.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Contains weather device alerts
    /// </summary>
    public class SOLNOTECWeatherAlert
    {
        /// <summary>
        /// Create a new weather alert
        /// </summary>
        public SOLNOTECWeatherAlert() { }

        #region Fields

        private string _id = string.Empty;
        private string _event = string.Empty;
        private string _headline = string.Empty;
        private string _severity = string.Empty;
        /// <summary>
        /// DateTime.MinValue stands for a start or end that has not been set.
        /// </summary>
        private DateTime _start = DateTime.MinValue;
        private DateTime _end = DateTime.MinValue;

        #endregion

        public string id { get => _id; set => _id = value; }
        public string eventName { get => _event; set => _event = value; }
        public string headline { get => _headline; set => _headline = value; }
        public string severity { get => _severity; set => _severity = value; }
        public DateTime start { get => _start; set => _start = value; }
        public DateTime end { get => _end; set => _end = value; }


        public override string ToString()
        {
            // id and headline are left out; start and end use default DateTime formatting for the
            // current culture, so unset times print as the MinValue date.
            return String.Format("Weather Alert: {0}, {1}, starting at: {2} and ending at {3}", this.eventName, this.severity, this.start, this.end);
        }
    }
}

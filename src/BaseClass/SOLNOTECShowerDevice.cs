/*
 * Models a shower whose driver reports mode, current water temperature, a preset list and an
 * optional run timer, while callers request on, off and temperature changes through virtual
 * methods the driver overrides.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A shower device to control the flow of water and adjust temperature
    /// </summary>
    public class SOLNOTECShowerDevice : SOLNOTECBaseDevice
    {
        #region Fields

        private bool _useFahrenheit = true;

        private SOLNOTECShowerMode _mode;
        private double _currentTemp;
        /// <summary>
        /// The default target range of 60 to 120 with value 100 pairs with useFahrenheit defaulting
        /// to true; changing useFahrenheit does not convert or replace this range.
        /// </summary>
        private SOLNOTECRange _targetTemp = new SOLNOTECRange { min = 60, max = 120, step = 1, value = 100 };
        private List<string> _presets = new List<string>();
        /// <summary>
        /// Starts at -1 with activeName empty, before a driver reports a preset.
        /// </summary>
        private int _activePreset = -1;
        private string _activeName = string.Empty;

        /// <summary>
        /// timeRemaining is meaningful only when hasTimer is set; the class never counts it down
        /// itself.
        /// </summary>
        private bool _hasTimer;
        private int _timeRemaining;


        #endregion

        /// <summary>
        /// Create shower device
        /// </summary>
        public SOLNOTECShowerDevice()
        {

        }

        public SOLNOTECShowerMode mode { get => _mode; set => _mode = value; }
        /// <summary>
        /// Any mode other than off or unknown counts as running.
        /// </summary>
        public bool isRunning { get => mode != SOLNOTECShowerMode.off && mode != SOLNOTECShowerMode.unknown; }
        public bool useFahrenheit { get => _useFahrenheit; set => _useFahrenheit = value; }
        public double currentTemp { get => _currentTemp; set => _currentTemp = value; }
        public SOLNOTECRange targetTemp { get => _targetTemp; set => _targetTemp = value; }
        public List<string> presets { get => _presets; set => _presets = value; }
        public int activePreset { get => _activePreset; set => _activePreset = value; }
        public string activeName { get => _activeName; set => _activeName = value; }

        public bool hasTimer { get => _hasTimer; set => _hasTimer = value; }
        public int timeRemaining { get => _timeRemaining; set => _timeRemaining = value; }


        /// <summary>
        /// Set On
        /// </summary>
        public virtual void setOn(int preset) { }

        /// <summary>
        /// Set Off
        /// </summary>
        public virtual void setOff() { }

        /// <summary>
        /// Set Target Temp
        /// </summary>
        /// <param name="temp"></param>
        public virtual void setTargetTemp(double temp) { }

    }
}

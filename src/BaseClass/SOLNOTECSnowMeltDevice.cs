/*
 * Models a snow-melt system whose driver reports a mode plus optional slab and outdoor
 * temperatures and a melt group, while start, stop and group changes are sent through virtual
 * methods the driver overrides.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A snow melt device to manage snow melting
    /// </summary>
    public class SOLNOTECSnowMeltDevice : SOLNOTECBaseDevice
    {
        #region Fields

        private SOLNOTECSnowMeltMode _mode;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        private bool _hasStartStop = true;

        private bool _useFahrenheit = true;
        private bool _hasSlabTemp;
        private double _slabTemp;
        private bool _hasOutdoorTemp;
        private double _outdoorTemp;


        private bool _hasMeltGroup;
        /// <summary>
        /// Melt groups run 1 to 12, starting at 1; setMeltGroup receives a plain int and this range
        /// is not applied to it here.
        /// </summary>
        private SOLNOTECRange _meltGroup = new SOLNOTECRange { min = 1, max = 12, step = 1, value = 1 };

        #endregion
        /// <summary>
        /// Create snow melt device
        /// </summary>
        public SOLNOTECSnowMeltDevice()
        {

        }

        public SOLNOTECSnowMeltMode mode { get => _mode; set => _mode = value; }
        public bool isMelting { get => mode == SOLNOTECSnowMeltMode.melting; }
        /// <summary>
        /// Idle and melting both count as enabled, so isEnabled is true whenever isMelting is;
        /// every other mode counts as disabled.
        /// </summary>
        public bool isEnabled { get => mode == SOLNOTECSnowMeltMode.idle || mode == SOLNOTECSnowMeltMode.melting; }


        public bool hasStartStop { get => _hasStartStop; set => _hasStartStop = value; }


        public bool useFahrenheit { get => _useFahrenheit; set => _useFahrenheit = value; }

        public bool hasSlabTemp { get => _hasSlabTemp; set => _hasSlabTemp = value; }
        public double slabTemp { get => _slabTemp; set => _slabTemp = value; }
        public bool hasOutdoorTemp { get => _hasOutdoorTemp; set => _hasOutdoorTemp = value; }
        public double outdoorTemp { get => _outdoorTemp; set => _outdoorTemp = value; }

        public bool hasMeltGroup { get => _hasMeltGroup; set => _hasMeltGroup = value; }
        public SOLNOTECRange meltGroup { get => _meltGroup; set => _meltGroup = value; }


        public override string ToString()
        {
            // Temperatures print with two decimals, or n/a when the matching has-flag is false;
            // for example slabTemp 3.456 with hasSlabTemp set prints 3.46 in a culture that uses a
            // dot as decimal separator.
            return String.Format("ID: {0}, Name: {1}, mode: {2}, slabTemp: {3}, outdoorTemp: {4}", this.ID, this.Name, this.mode, this.hasSlabTemp ? String.Format("{0:F2}", this.slabTemp) : "n/a", this.hasOutdoorTemp ? String.Format("{0:F2}", this.outdoorTemp) : "n/a");
        }

        /// <summary>
        /// Set Start
        /// </summary>
        public virtual void setStart() { }

        /// <summary>
        /// Set Stop
        /// </summary>
        public virtual void setStop() { }

        /// <summary>
        /// Set the melt group
        /// </summary>
        /// <param name="group"></param>
        public virtual void setMeltGroup(int group) { }
    }
}

/*
 * Models a shade or blind with optional position and slat tilt. The driver records capabilities
 * and current values in these properties and overrides the virtual open, close, stop, position and
 * tilt methods, which do nothing here.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A tristate component have position and slat controls
    /// </summary>
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        #region Fields

        private double _position;
        /// <summary>
        /// positionScale starts as a new SOLNOTECScale for each device, and the class never checks
        /// position against it.
        /// </summary>
        private SOLNOTECScale _positionScale = new SOLNOTECScale();

        /// <summary>
        /// Capability flags all start false and are independent of each other: storing a tilt value
        /// does not change hasTilt, and hasOpenTilt and hasCloseTilt can be set without hasTilt.
        /// </summary>
        private bool _hasPosition;

        private bool _hasTilt;
        private double _tilt;

        private bool _hasOpenTilt;
        private bool _hasCloseTilt;
        #endregion

        /// <summary>
        /// Create new blind device
        /// </summary>
        public SOLNOTECTriStateDevice()
        {

        }

        public double position { get => _position; set => _position = value; }
        public SOLNOTECScale positionScale { get => _positionScale; set => _positionScale = value; }

        public bool hasPosition { get => _hasPosition; set => _hasPosition = value; }

        public bool hasTilt { get => _hasTilt; set => _hasTilt = value; }
        public double tilt { get => _tilt; set => _tilt = value; }

        public bool hasOpenTilt { get => _hasOpenTilt; set => _hasOpenTilt = value; }
        public bool hasCloseTilt { get => _hasCloseTilt; set => _hasCloseTilt = value; }


        /// <summary>
        /// Set Blind Open
        /// </summary>
        public virtual void setOpen() { }

        /// <summary>
        /// Set Blind Close
        /// </summary>
        public virtual void setClose() { }

        /// <summary>
        /// Set Blind Stop
        /// </summary>
        public virtual void setStop() { }

        /// <summary>
        /// Set Blind Position
        /// </summary>
        /// <param name="value"></param>
        public virtual void setPosition(double value) { }

        /// <summary>
        /// Set Blind Slat Open
        /// </summary>
        public virtual void setTiltOpen() { }

        /// <summary>
        /// Set Blind Slat Close
        /// </summary>
        public virtual void setTiltClose() { }

        /// <summary>
        /// Set Blind Slat Position
        /// </summary>
        /// <param name="value"></param>
        public virtual void setTiltPosition(double value) { }
    }
}

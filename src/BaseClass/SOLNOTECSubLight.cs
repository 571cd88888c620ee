/*
 * Describes one indicator load: whether it exists, whether it should be displayed, whether it is
 * on and, when hasLevel is set, its level read against scale.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The sublight indicates which loads are turned on, and potentially at what level
    /// </summary>
    public class SOLNOTECSubLight
    {
        #region Fields


        private bool _isPresent;
        /// <summary>
        /// A new sublight starts visible but absent, so a driver must set isPresent before it
        /// counts as an existing load.
        /// </summary>
        private bool _isShown = true;
        private bool _hasLevel;

        private bool _isOn;
        private double _level;
        private SOLNOTECScale _scale = new SOLNOTECScale();

        #endregion
        /// <summary>
        /// Create new sublight device 
        /// </summary>
        public SOLNOTECSubLight() { }


        public bool isPresent { get => _isPresent; set => _isPresent = value; }
        public bool isShown { get => _isShown; set => _isShown = value; }
        public bool hasLevel { get => _hasLevel; set => _hasLevel = value; }
        public bool isOn { get => _isOn; set => _isOn = value; }
        public double level { get => _level; set => _level = value; }
        public SOLNOTECScale scale { get => _scale; set => _scale = value; }

    }
}

/*
 * Models a switching or dimming output. The driver overrides the parameterless setOn, setOff, setI
 * and ramp methods, while the public overloads that take a fade log the request, store intensity
 * and transition time on the object, then call those overrides so the driver reads the values from
 * properties. TTdevice converts between TransitionTime and device units of TTunitMs each.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A switch device has one more output channels
    /// </summary>
    public class SOLNOTECSwitchDevice : SOLNOTECBaseDevice
    {
        #region Fields

        private SOLNOTECSwitchCat _category;

        private bool _isDimmable;
        private bool _hasIntRamp;

        private double _intensity;
        private SOLNOTECScale _IScale = new SOLNOTECScale();

        private long _transitionTime;
        /// <summary>
        /// Defaults to 1, which makes TTdevice equal to TransitionTime until a driver sets a larger
        /// unit.
        /// </summary>
        private long _TTunitMs = 1;


        #endregion
        /// <summary>
        /// Create switch device
        /// </summary>
        public SOLNOTECSwitchDevice()
        {
        }

        public SOLNOTECSwitchCat Category { get => _category; set => _category = value; }

        public bool isDimmable { get => _isDimmable; set => _isDimmable = value; }
        public bool hasIntRamp { get => _hasIntRamp; set => _hasIntRamp = value; }

        public double Intensity { get => _intensity; set => _intensity = value; }
        public SOLNOTECScale IScale { get => _IScale; set => _IScale = value; }

        public long TransitionTime { get => _transitionTime; set => _transitionTime = value; }
        public long TTunitMs { get => _TTunitMs; set => _TTunitMs = value; }
        /// <summary>
        /// Reading divides with integer truncation and writing multiplies: with TTunitMs 100, a
        /// TransitionTime of 1550 reads as 15, and writing 15 stores 1500. A TTunitMs of zero or
        /// less passes values through unchanged.
        /// </summary>
        public long TTdevice { get => TTunitMs > 0 ? TransitionTime / TTunitMs : TransitionTime; set => TransitionTime = TTunitMs <= 0 ? value : value * TTunitMs; }

        /// <summary>
        /// Set Switch On with TransitionTime
        /// </summary>
        /// <param name="fade"></param>
        public void setOn(long fade)
        {
            onConsole?.Invoke($"{Name} setOn {fade}");
            // TransitionTime must be stored before setOn() runs, because the override takes the
            // fade from the property rather than from a parameter; the value stays set after the
            // call.
            this.TransitionTime = fade;
            setOn();
        }

        /// <summary>
        /// Set Switch Off with TransitionTime
        /// </summary>
        /// <param name="fade"></param>
        public void setOff(long fade)
        {
            onConsole?.Invoke($"{Name} setOff {fade}");
            this.TransitionTime = fade;
            setOff();
        }

        /// <summary>
        /// Set intensity (and implicitly on) with TransitionTime
        /// </summary>
        /// <param name="i"></param>
        /// <param name="fade"></param>
        public void setI(double i, long fade)
        {
            onConsole?.Invoke($"{Name} setI {i} {fade}");
            // Both values are written before setI() so the override sees the new intensity and
            // fade together.
            this.Intensity = i;
            this.TransitionTime = fade;
            setI();
        }

        /// <summary>
        /// Set Switch On
        /// </summary>
        public virtual void setOn() { }

        /// <summary>
        /// Set Switch Off
        /// </summary>
        public virtual void setOff() { }

        /// <summary>
        /// Set intensity (and implicitly on), no TransitionTime
        /// </summary>
        public virtual void setI() { }

        /// <summary>
        /// Set intensity Up
        /// </summary>
        public virtual void setIntUp() { }

        /// <summary>
        /// Set intensity Down
        /// </summary>
        public virtual void setIntDown() { }

        /// <summary>
        /// Stop intensity movement
        /// </summary>
        public virtual void setIntStop() { }
    }
}

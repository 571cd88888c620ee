/*
 * Holds the latest readings from a multi-purpose sensor: temperature, humidity, light, pressure,
 * photosensors, plus nested air-quality, power and water meter objects. Each reading comes in a
 * trio: a has-flag the driver sets to declare the capability, a value, and a read-only reported
 * flag that the value's setter turns on, so consumers can tell a real reading from the default
 * zero. Drivers fill these properties as data arrives and override setResetEnergy to act on a
 * reset request.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A sensor device to monitor environment and power consumption
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECRelayDevice
    {
        #region Fields


        /// <summary>
        /// Reading values stay at their type default of zero until their property setter runs,
        /// which is why each has a matching reported flag.
        /// </summary>
        private double _temperature;
        private long _humidity;
        private double _absoluteHumidity;
        private long _lightLevel;
        private double _relativeLight;
        private long _lightColorTemperature;
        private double _pressure;
        private long _internalPhotosensor;
        private long _externalPhotosensor;

        /// <summary>
        /// Capability flags are set only by the driver. Reported flags change only through the
        /// private report helpers, and no member of this class ever passes false to them, so once a
        /// value has been written its flag stays true for the life of the object.
        /// </summary>
        private bool _hasTemperature;
        private bool _temperatureReported;
        private bool _isCelsius;
        private bool _hasHumidity;
        private bool _humidityReported;
        private bool _hasAbsoluteHumidity;
        private bool _absoluteHumidityReported;
        private bool _hasLightLevel;
        private bool _lightLevelReported;
        /// <summary>
        /// Default bounds for lightLevel are 0 to 100000 in steps of 1; a driver may replace the
        /// whole range through lightLevelRange.
        /// </summary>
        private SOLNOTECRange _lightLevelRange = new SOLNOTECRange { min = 0, max = 100000, step = 1 };
        private bool _hasRelativeLight;
        private bool _relativeLightReported;
        private bool _hasLightColorTemperature;
        private bool _lightColorTemperatureReported;
        /// <summary>
        /// Default bounds for lightColorTemperature are 1000 to 10000 in steps of 1, replaceable
        /// through colorTemperatureRange.
        /// </summary>
        private SOLNOTECRange _colorTemperatureRange = new SOLNOTECRange { min = 1000, max = 10000, step = 1 };
        private bool _hasPressure;
        private bool _pressureReported;
        /// <summary>
        /// Stays empty until a driver names the units that pressure is expressed in.
        /// </summary>
        private string _pressureUnits = string.Empty;

        private bool _hasInternalPhotosensor;
        private bool _internalPhotosensorReported;

        private bool _hasExternalPhotosensor;
        private bool _externalPhotosensorReported;

        /// <summary>
        /// Unlike the readings, activeTimeout has no reported flag; its setter only stores the
        /// value.
        /// </summary>
        private bool _hasActiveTimeout;
        private long _activeTimeout;

        /// <summary>
        /// The nested meters are created eagerly so callers can read their fields without a null
        /// check, though the public setters can replace them with any object, including null.
        /// </summary>
        private SOLNOTECAirQuality _airQuality = new SOLNOTECAirQuality();
        private SOLNOTECPowerMeter _powerMeter = new SOLNOTECPowerMeter();
        private SOLNOTECWaterMeter _WaterMeter = new SOLNOTECWaterMeter();

        /// <summary>
        /// DateTime.MinValue marks a sensor that has never been seen; nothing in this class updates
        /// it, so the driver must assign it.
        /// </summary>
        private DateTime _lastSeen = DateTime.MinValue;

        #endregion

        /// <summary>
        /// Device constructor
        /// </summary>
        public SOLNOTECSensorDevice()
        {

        }

        public bool hasTemperature { get => _hasTemperature; set => _hasTemperature = value; }
        /// <summary>
        /// Writing any value, even an unchanged one or zero, marks the temperature as reported;
        /// isCelsius only labels the unit and nothing here converts between scales.
        /// </summary>
        public double temperature
        {
            get => _temperature; set
            {
                _temperature = value;
                reportTemperature(true);
            }
        }
        public bool temperatureReported { get => _temperatureReported; }
        private void reportTemperature(bool reported) { _temperatureReported = reported; }
        public bool isCelsius { get => _isCelsius; set => _isCelsius = value; }


        public bool hasHumidity { get => _hasHumidity; set => _hasHumidity = value; }
        public long humidity
        {
            get => _humidity;
            set
            {
                _humidity = value;
                reportHumidity(true);
            }
        }
        public bool humidityReported { get => _humidityReported; }
        private void reportHumidity(bool reported) { _humidityReported = reported; }

        public bool hasAbsoluteHumidity { get => _hasAbsoluteHumidity; set => _hasAbsoluteHumidity = value; }
        public double absoluteHumidity
        {
            get => _absoluteHumidity;
            set
            {
                _absoluteHumidity = value;
                reportAbsoluteHumidity(true);
            }
        }
        public bool absoluteHumidityReported { get => _absoluteHumidityReported; }
        private void reportAbsoluteHumidity(bool reported) { _absoluteHumidityReported = reported; }

        public bool hasLightLevel { get => _hasLightLevel; set => _hasLightLevel = value; }
        public long lightLevel
        {
            get => _lightLevel;
            set
            {
                _lightLevel = value;
                reportLightLevel(true);
            }
        }
        public bool lightLevelReported { get => _lightLevelReported; }
        private void reportLightLevel(bool reported) { _lightLevelReported = reported; }
        /// <summary>
        /// Replacing the range does not clamp or re-check the current lightLevel against it.
        /// </summary>
        public SOLNOTECRange lightLevelRange { get => _lightLevelRange; set => _lightLevelRange = value; }

        public bool hasRelativeLight { get => _hasRelativeLight; set => _hasRelativeLight = value; }
        public double relativeLight
        {
            get => _relativeLight;
            set
            {
                _relativeLight = value;
                reportRelativeLight(true);
            }
        }
        public bool relativeLightReported { get => _relativeLightReported; }
        private void reportRelativeLight(bool reported) { _relativeLightReported = reported; }

        public bool hasLightColorTemperature { get => _hasLightColorTemperature; set => _hasLightColorTemperature = value; }
        public long lightColorTemperature
        {
            get => _lightColorTemperature;
            set
            {
                _lightColorTemperature = value;
                reportLightColorTemperature(true);
            }
        }
        public bool lightColorTemperatureReported { get => _lightColorTemperatureReported; }
        private void reportLightColorTemperature(bool reported) { _lightColorTemperatureReported = reported; }
        public SOLNOTECRange colorTemperatureRange { get => _colorTemperatureRange; set => _colorTemperatureRange = value; }

        public bool hasPressure { get => _hasPressure; set => _hasPressure = value; }
        public double pressure
        {
            get => _pressure;
            set
            {
                _pressure = value;
                reportPressure(true);
            }
        }
        public bool pressureReported { get => _pressureReported; }
        private void reportPressure(bool reported) { _pressureReported = reported; }
        public string pressureUnits { get => _pressureUnits; set => _pressureUnits = value; }

        public bool hasInternalPhotosensor { get => _hasInternalPhotosensor; set => _hasInternalPhotosensor = value; }
        public long internalPhotosensor
        {
            get => _internalPhotosensor;
            set
            {
                _internalPhotosensor = value;
                reportInternalPhotosensor(true);
            }
        }
        public bool internalPhotosensorReported { get => _internalPhotosensorReported; }
        private void reportInternalPhotosensor(bool reported) { _internalPhotosensorReported = reported; }

        public bool hasExternalPhotosensor { get => _hasExternalPhotosensor; set => _hasExternalPhotosensor = value; }
        public long externalPhotosensor
        {
            get => _externalPhotosensor;
            set
            {
                _externalPhotosensor = value;
                reportExternalPhotosensor(true);
            }
        }
        public bool externalPhotosensorReported { get => _externalPhotosensorReported; }
        private void reportExternalPhotosensor(bool reported) { _externalPhotosensorReported = reported; }


        public bool hasActiveTimeout { get => _hasActiveTimeout; set => _hasActiveTimeout = value; }
        /// <summary>
        /// activeTimeout is stored exactly as given; the class applies no range or unit conversion
        /// to it.
        /// </summary>
        public long activeTimeout { get => _activeTimeout; set => _activeTimeout = value; }

        /// <summary>
        /// Assigning airQuality, powerMeter or waterMeter swaps the whole object, so any reference
        /// a caller kept to the old one no longer reflects this sensor.
        /// </summary>
        public SOLNOTECAirQuality airQuality { get => _airQuality; set => _airQuality = value; }
        public SOLNOTECPowerMeter powerMeter { get => _powerMeter; set => _powerMeter = value; }
        public SOLNOTECWaterMeter waterMeter { get => _WaterMeter; set => _WaterMeter = value; }

        public DateTime lastSeen { get => _lastSeen; set => _lastSeen = value; }

        /// <summary>
        /// Reset power consumption metrics
        /// </summary>
        public virtual void setResetEnergy() { }
    }
}

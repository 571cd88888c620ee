/*
 * Presents a sensor that the host shows natively. A sensor of a kind (contact, occupancy, water)
 * shows its on/off state and that state's text (the settings' close text when on, open text when
 * off, as the readings page does); with units, the state also as a level. A sensor device also
 * shows the readings it has reported: temperature in the settings' scale, humidity. Nothing
 * changes while unlicensed.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceSensor : CPLLCSDKDeviceBackend, ICPLLCDeviceModel
    {
        public const string pLevel = "SensorLevel";

        private readonly SOLNOTECRelayDevice sensor;

        public CPLLCSDKDeviceSensor(ICPLLCOwner owner, SOLNOTECRelayDevice device, SOLNOTECSensorKind kind, SensorUnits units = SensorUnits.none) : base(owner, device)
        {
            sensor = device;
            Kind = kind;
            Units = units;
        }

        public SOLNOTECSensorKind Kind { get; }
        public SensorUnits Units { get; }

        protected override void showState()
        {
            if (Kind != SOLNOTECSensorKind.none)
            {
                set(CPLLCSDKDeviceSensorCore.pState, sensor.isOn);
                set(CPLLCSDKDeviceSensorCore.pStatus, sensor.isAvailable ? (sensor.isOn ? Settings.textClose : Settings.textOpen) : "Unavailable");
                if (Units == SensorUnits.percent1)
                {
                    set(pLevel, sensor.isOn ? 100L : 0L);
                }
            }
            if (sensor is SOLNOTECSensorDevice readings)
            {
                if (readings.hasTemperature && readings.temperatureReported)
                {
                    bool celsius = Settings.isCelsius(readings.isCelsius);
                    double t = readings.temperature;
                    if (celsius != readings.isCelsius) t = celsius ? (t - 32) * 5 / 9 : t * 9 / 5 + 32;
                    set(CPLLCSDKDeviceSensorCore.pTemperature, Math.Round(t, 1));
                }
                if (readings.hasHumidity && readings.humidityReported)
                {
                    set(CPLLCSDKDeviceSensorCore.pHumidity, readings.humidity);
                }
            }
        }
    }
}

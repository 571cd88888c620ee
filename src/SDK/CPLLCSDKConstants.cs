/*
 * Ids and names shared by the device entities: the property ids an entity publishes, the
 * configuration ids of the sensor thresholds, and the titles and hints of those items.
 */
namespace SOLNOTEC.SDK
{
    public static class CPLLCSDK
    {
        public const string APP_VERSION = "v1.0";
    }

    public static class CPLLCSDKDeviceCore
    {
        // the temperature scale item (the one CPLLCIO.addTempScale adds) and its choices
        public const string stUnitsTemperature = CPLLCIO.cTempScale;
        public const string pUnitTemperatureFahrenheit = "Fahrenheit";
        public const string pUnitTemperatureCelsius = "Celcius";

        // the page of the entity and its status message
        public const string stUIBody = "UIUserInterface";
        public const string stDeviceStatusMessages = "DeviceStatusMessages";
    }

    public static class CPLLCSDKDeviceSensorCore
    {
        // properties
        public const string pLicensed = "EntityIsLicensed";
        public const string pTemperature = "SensorTemperature";
        public const string pHumidity = "SensorHumidity";
        public const string pFlowRate = "SensorFlowRate";
        public const string pUsageToday = "SensorUsageToday";
        public const string pState = "SensorState";
        public const string pIconName = "IconName";
        public const string pName = "Name";
        public const string pStatus = "Status";
        public const string pStatusFriendly = "StatusFriendly";

        // friendly names of the readings
        public const string nTemperature = "Temperature";
        public const string nHumidity = "Humidity";
        public const string nFlowRate = "Flow Rate";
        public const string nUsageToday = "Usage Today";

        // threshold items of the air quality readings
        public const string stCo2Index = "stSensorCo2Index";
        public const string stRadonIndex = "stSensorRadonIndex";
        public const string stPm2p5Index = "stSensorPm2p5Index";

        // threshold item titles (rs) and hints (ns)
        public const string rsTemperatureAbove = "Temperature Above";
        public const string nsTemperatureAbove = "Event when the temperature rises above this value";
        public const string rsTemperatureBelow = "Temperature Below";
        public const string nsTemperatureBelow = "Event when the temperature falls below this value";
        public const string rsHumidityAbove = "Humidity Above";
        public const string nsHumidityAbove = "Event when the humidity rises above this percentage";
        public const string rsHumidityBelow = "Humidity Below";
        public const string nsHumidityBelow = "Event when the humidity falls below this percentage";
        public const string rsCo2IndexAbove = "CO2 Above";
        public const string nsCo2IndexAbove = "Event when CO2 rises above this value (ppm)";
        public const string rsRadonIndexAbove = "Radon Above";
        public const string nsRadonIndexAbove = "Event when radon rises above this value (Bq/m3)";
        public const string rsPm2p5IndexAbove = "PM2.5 Above";
        public const string nsPm2p5IndexAbove = "Event when PM2.5 rises above this value (ug/m3)";
        public const string rsFlowRateAbove = "Flow Rate Above";
        public const string nsFlowRateAbove = "Event when the flow rate rises above this value";
        public const string rsUsageTodayAbove = "Usage Today Above";
        public const string nsUsageTodayAbove = "Event when today's usage rises above this value";
    }
}

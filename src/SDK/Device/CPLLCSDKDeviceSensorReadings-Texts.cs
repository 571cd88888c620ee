/*
 * The status text of the sensor readings entity when the sensor reports no reading.
 */
namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceSensorReadings
    {
        string NoReadingsText() => "No readings";
    }
}

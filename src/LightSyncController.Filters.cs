/*
 * The keys LightSyncController withdraws when it unlinks: the properties and actions its light
 * added to the platform.
 */
internal sealed partial class LightSyncController
{
    private sealed partial class FilterPredicateHolder
    {
        public bool MatchesPropertyKey(string key)
        {
            return SOLNOTEC.SDK.Device.CPLLCSDKDeviceLight.isLightKey(key);
        }

        public bool MatchesActionKey(string key)
        {
            return SOLNOTEC.SDK.Device.CPLLCSDKDeviceLight.isLightKey(key);
        }
    }
}

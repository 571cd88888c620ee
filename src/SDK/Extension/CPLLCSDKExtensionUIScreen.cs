/*
 * Where a device entity shows (house, room), and how a click and a tile behave: the installer's
 * items for them, read back into the settings.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUIBase
    {
        private readonly SOLNOTECBaseDevice device;
        private readonly CPLLCSDKDeviceSettings settings;

        public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order) : base(owner, "Screen", order)
        {
            this.device = device;
            this.settings = settings;
        }

        /// <summary>The items the settings prompt for, then hidden items with the defaults for the rest.</summary>
        public override void establishAttributes()
        {
            var io = owner.io;
            if (settings.promptScreen) io.addScreen(settings.defHome, settings.defRoom);
            if (settings.promptClick) io.addClick(settings.defClick);
            if (settings.promptTileOnly) io.addTileOnly(settings.defTileOnly);
            if (settings.promptFeedback) io.addFeedback(settings.defFeedback);
            io.addMissingUI(settings.defHome, settings.defRoom, settings.defClick, settings.defFeedback, settings.defTileOnly);
        }

        public override void retrieveAttributes()
        {
            var io = owner.io;
            settings.hasHome = io.getBool(CPLLCIO.cHome);
            settings.hasRoom = io.getBool(CPLLCIO.cRoom);
            settings.hasClick = io.getBool(CPLLCIO.cClick);
            settings.hasTileOnly = io.getBool(CPLLCIO.cTileOnly);
            onConsole?.Invoke("Screen " + device?.Name + ": home " + settings.hasHome + " room " + settings.hasRoom + " click " + settings.hasClick + " tile " + settings.hasTileOnly);
        }
    }
}

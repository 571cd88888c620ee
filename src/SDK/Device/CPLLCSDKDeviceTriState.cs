/*
 * Presents a tri-state device (a shade, blind or drape) as a page: its state (open, closed or
 * unknown, in the settings' texts), its position and tilt in percent where it has them; open and
 * close as actions, stop where the device has it and the installer keeps it, position and tilt
 * where the device has them. Opened and closed events are told when the settings ask for events.
 * As the relay page does, nothing changes while unlicensed and the page is built once, on the
 * first refresh.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceTriState : CPLLCSDKDeviceBackend, ICPLLCDevicePage
    {
        public const string pState = "ShadeState";
        public const string pPosition = "ShadePosition";
        public const string pTilt = "ShadeTilt";
        public const string aOpen = "shade.open";
        public const string aClose = "shade.close";
        public const string aStop = "shade.stop";
        public const string aPosition = "shade.position";
        public const string aTilt = "shade.tilt";
        public const string parPosition = "position";
        public const string parTilt = "tilt";
        public const string ceOpened = "ceShadeOpened";
        public const string ceClosed = "ceShadeClosed";

        protected readonly SOLNOTECTriStateDevice shade;
        private SOLNOTECChangeEvent stateEvent;
        private bool showStop;

        public CPLLCSDKDeviceTriState(ICPLLCOwner owner, SOLNOTECTriStateDevice device) : base(owner, device)
        {
            shade = device;
            hasPosition = device.hasPosition;
            showStop = device.hasStop;
        }

        /// <summary>Whether the position is shown and offered; the device's own flag unless the wrapper decides.</summary>
        public bool hasPosition { get; set; }

        /// <summary>A page has the page properties; a natively shown device has none.</summary>
        protected virtual bool isPage { get { return true; } }

        protected override void addItems()
        {
            if (Settings.promptStop)
            {
                owner.io.addBoolean(CPLLCIO.cStop, "Stop", "Offer the stop control", shade.hasStop, false);
            }
        }

        public void RetrieveAttributes()
        {
            log("RetrieveAttributes");
            showStop = shade.hasStop && (!Settings.promptStop || owner.io.getBool(CPLLCIO.cStop));
        }

        public override void establishProperties()
        {
            if (isPage)
            {
                owner.Base.establishPropertiesUI();
                owner.Base.establishPropertiesMain();
            }
            base.establishProperties();
        }

        public override void establishActions()
        {
            log("Actions");
            command(aOpen, shade.setOpen);
            command(aClose, shade.setClose);
            SOLNOTECAction.Remove(owner, aStop);
            if (showStop)
            {
                command(aStop, shade.setStop);
            }
            if (hasPosition)
            {
                command(aPosition, parPosition, (long v) => shade.setPosition(percent(v)));
            }
            if (shade.hasTilt)
            {
                command(aTilt, parTilt, (long v) => shade.setTiltPosition(percent(v)));
            }
        }

        public void establishEvents()
        {
            log("Events");
            if (Settings.hasEvents && stateEvent == null)
            {
                stateEvent = new SOLNOTECChangeEvent(owner, ceOpened, "Opened", ceClosed, "Closed");
                stateEvent.onConsole = onConsole;
                stateEvent.onException = onException;
            }
        }

        /// <summary>The state in the settings' texts (Open or Closed where they give none), or unknown while the device is unavailable or has not told it.</summary>
        protected string stateText()
        {
            if (!shade.isAvailable || shade.state == SOLNOTECMoveState.cUnknown)
            {
                return "Unknown";
            }
            string text = shade.state == SOLNOTECMoveState.cOpen ? Settings.textOpen : Settings.textClose;
            return string.IsNullOrEmpty(text) ? shade.state == SOLNOTECMoveState.cOpen ? "Open" : "Closed" : text;
        }

        protected override void showState()
        {
            set(pState, stateText());
            if (hasPosition)
            {
                set(pPosition, (long)Math.Round(shade.position * 100));
            }
            if (shade.hasTilt)
            {
                set(pTilt, (long)Math.Round(shade.tilt * 100));
            }
        }

        /// <summary>Shows the state, tells an opened or closed event, and refreshes the page.</summary>
        public void update()
        {
            Update();
            if (owner.isLicensed && owner.isEnabled && shade.isAvailable && shade.state != SOLNOTECMoveState.cUnknown)
            {
                stateEvent?.Update(shade.state == SOLNOTECMoveState.cOpen);
            }
            updateUI();
        }

        public void updateUIInitialize()
        {
            log("UpdateUIInitialize");
            if (!isPage) { return; }
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                set("CoverType", Settings.coverType);
                set(CPLLCSDKDeviceCore.stUIBody, CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom, Settings.hasClick, Settings.hasTileOnly, Settings.hasPin)
                    + CPLLCSDKUIX.uiPageBegin("DeviceError") + CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter());
            }
            owner.isInitialized = true;
        }

        public void updateUI()
        {
            if (owner.Base._hasError || owner.initializing || !owner.isLicensed || !isPage) { return; }
            if (!owner.isInitialized) { updateUIInitialize(); }
            string text = CPLLCSDKExtensionUIBase.friendlyName(Settings.coverType, stateText());
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                set("UIDisplay", text);
                set("CapDisplay", text);
                set("CapSplitDisplay", text);
            }
        }
    }
}

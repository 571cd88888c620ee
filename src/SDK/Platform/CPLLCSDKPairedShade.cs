/*
 * Wraps a paired shade as a configurable entity. The constructor picks the backend: a native
 * CPLLCSDKDeviceShade when native is requested and the device is a cover, otherwise a tri-state
 * device set up with open, close, stop and auto-timer UI. Both backends call
 * ApplyConfigurationItems for each configuration step. Once eDict is empty, the favourite recall
 * and save actions are rebuilt from the cover's capabilities, the backend is initialised, the
 * definition change is raised and polling starts. The licence, update and UI callbacks branch on
 * whether the native shade exists, and disposal releases whichever backend was created.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedShade : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Set by the constructor before either backend is built, because both backends are built
        /// from it.
        /// </summary>
        private SOLNOTEC.BaseClass.SOLNOTECTriStateDevice shadeDevice;

        private CPLLCSDKDeviceTriState triState;

        /// <summary>
        /// Non-null only on the native path. Every branch in this class tests it.
        /// </summary>
        private CPLLCSDKDeviceShade nativeShade;

        /// <summary>
        /// The wrapper fields and the module name are set first, then the device decides the path.
        /// Passing native is not enough on its own: a device that is not a SOLNOTECCoverDevice
        /// falls through to the tri-state setup. position is used only on the native path.
        /// </summary>
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTEC.BaseClass.SOLNOTECTriStateDevice device, bool testing = false, bool native = false, bool position = false) : base(owner, device.ID)
        {
            Device = device;
            // Must come before the tri-state is built, because the tri-state is created from
            // shadeDevice.
            setDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeDevices;

            _module = "Paired.Shade.Portal";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Shade;
            SOLNOTECCoverDevice cover = device as SOLNOTECCoverDevice;
            if (native && cover != null)
            {
                configure(cover, position);
                // Returns early, so none of the tri-state settings below apply and triState is
                // never created on the native path.
                return;
            }
            Settings.ui = "Shade";
            Settings.hasAuto = true;
            Settings.coverType = "Shade";
            Settings.uiTitle = "Status";
            Settings.isDevice = true;
            Settings.iconClose = "Shade";
            Settings.textClose = "CLOSE";
            Settings.uiClose = "Shade_Close";
            Settings.uiCloseFeedback = "Shade_Close_Fb";
            Settings.uiClosing = "Shade_Close";
            Settings.hasClose = true;
            Settings.iconStop = "Shade_Stop";
            Settings.textStop = "STOP";
            Settings.uiStop = "Shade_Stop_Fb";
            Settings.uiOpening = "Shade_Open";
            Settings.iconOpen = "Shade";
            Settings.textOpen = "OPEN";
            Settings.uiOpen = "Shade_Open";
            Settings.uiOpenFeedback = "Shade_Open_Fb";
            Settings.hasOpen = true;
            Settings.uiAutoMinutes = "Shade_Time";
            Settings.uiAutoSeconds = "Shade_Time_Fb";
            Settings.promptScreen = true;
            Settings.promptFields = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            // The stop control is offered only when the device has one.
            Settings.promptStop = device.hasStop;
            Settings.promptTransition = true;
            Settings.promptIcons = true;
            Settings.defAuto = "Shade";
            // Receives this wrapper as Base. establishAttributes registers ApplyConfigurationItems
            // as the configuration callback, and then establishProperties runs.
            triState = new CPLLCSDKDeviceTriState(Base, shadeDevice);
            triState.establishAttributes(ApplyConfigurationItems);
            triState.establishProperties();
        }

        private SOLNOTEC.BaseClass.SOLNOTECTriStateDevice getDevice()
        {
            return shadeDevice;
        }

        private void setDevice(SOLNOTEC.BaseClass.SOLNOTECTriStateDevice value)
        {
            shadeDevice = value;
        }

        private CPLLCSDKDeviceTriState getTriState()
        {
            return triState;
        }

        private void setTriState(CPLLCSDKDeviceTriState value)
        {
            triState = value;
        }

        private CPLLCSDKDeviceShade getNativeShade()
        {
            return nativeShade;
        }

        private void setNativeShade(CPLLCSDKDeviceShade value)
        {
            nativeShade = value;
        }

        public override string ToString()
        {
            return "Shade => " + getDevice().Name;
        }

        /// <summary>
        /// Native path. Turns off the action, event, UI, click, tile, pin and default-placement
        /// flags, and offers transition only if the cover supports it. It then builds the native
        /// shade, sets its position support and registers the configuration callback.
        /// </summary>
        private void configure(SOLNOTECCoverDevice cover, bool position)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedShade => {0} : {1} : configure [position:{2} / transition:{3}]", new object[]
            {
                "Paired.Shade.Portal",
                cover.Name,
                position,
                cover.hasTransition
            }));
            Settings.isSerial = false;
            Settings.isDevice = true;
            Settings.coverType = "Shade";
            Settings.hasActions = false;
            Settings.hasEvents = false;
            Settings.hasUi = false;
            Settings.hasClick = false;
            Settings.hasTileOnly = false;
            Settings.hasPin = false;
            Settings.defHome = false;
            Settings.defRoom = false;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defTileOnly = false;
            Settings.promptTransition = cover.hasTransition;
            removePropertiesUI();
            nativeShade = new CPLLCSDKDeviceShade(this, cover);
            getNativeShade().hasPosition = position;
            getNativeShade().establishAttributes(ApplyConfigurationItems);
        }

        public override void updateDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedShade => " + getDevice().Name + " : updateDevice");
            // Throws InvalidCastException for a device that is not a SOLNOTECTriStateDevice.
            setDevice((SOLNOTECTriStateDevice)device);
        }

        /// <summary>
        /// Routes the active backend's output to this wrapper and links it. Exceptions are caught
        /// and reported under "Link".
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedShade => {0} : {1} : Link [{2} / {3}]", new object[]
            {
                "Paired.Shade.Portal",
                getDevice().Name,
                isTesting,
                getNativeShade() != null
            }));
            _name = getDevice().Name;
            try
            {
                if (getNativeShade() != null)
                {
                    getNativeShade().onConsole = toConsole;
                    getNativeShade().onException = onException;
                    getNativeShade().Link();
                }
                else
                {
                    getTriState().onConsole = toConsole;
                    getTriState().onException = onException;
                    getTriState().Link();
                }
            }
            catch (System.Exception ex)
            {
                onException("Link", ex);
            }
        }

        public override void onLicenseExpired()
        {
            onConsole?.Invoke("CPLLCSDKPairedShade => " + getDevice().Name + " : onLicenseExpired");
            if (getNativeShade() != null)
            {
                getNativeShade().licenseStateChanged(false);
                return;
            }
            base.onLicenseExpired();
        }

        public override void onIsLicensed()
        {
            onConsole?.Invoke("CPLLCSDKPairedShade => " + getDevice().Name + " : onIsLicensed");
            if (getNativeShade() != null)
            {
                getNativeShade().licenseStateChanged(true);
                return;
            }
            base.onIsLicensed();
        }

        /// <summary>
        /// Rebuilds the favourite actions. Both are removed first, so repeated configuration passes
        /// do not keep old handlers, and a device that is not a cover ends with neither. Each
        /// action is then added only when the cover has the matching capability flag.
        /// </summary>
        private void manageUiSpecial()
        {
            SOLNOTECCoverDevice coverDevice = getDevice() as SOLNOTECCoverDevice;
            onConsole?.Invoke(string.Format("CPLLCSDKPairedShade => {0} : {1} : manageUiSpecial [hasFav:{2} / hasSave:{3}]", new object[]
            {
                "Paired.Shade.Portal",
                getDevice().Name,
                coverDevice?.hasFavorite,
                coverDevice?.hasSaveFavorite
            }));
            SOLNOTECAction.Remove(this, "shade.favorite.set");
            SOLNOTECAction.Remove(this, "shade.favorite.save");
            if (coverDevice == null)
            {
                return;
            }
            if (coverDevice.hasFavorite)
            {
                // Recall reads FAVORITE_POSITION and FAVORITE_ANGLE from the action values. A
                // missing key or null value throws, and that is caught and reported under
                // FAVORITE_RECALL. Nothing happens unless the favourite delegate is set and
                // returns a SOLNOTECShade.
                SOLNOTECAction.WithParameter(this, "shade.favorite.set", "FAVORITE_RECALL").onExecuted = delegate(string id, IDictionary<string, DriverEntityValue> values)
                {
                    try
                    {
                        var favorite = coverDevice.favorite;
                        if (favorite != null)
                        {
                            SOLNOTECShade shade = favorite() as SOLNOTECShade;
                            if (shade != null)
                            {
                                // The last argument lets setPosition ask whether this wrapper is
                                // being disposed.
                                shade.setPosition((int)values["FAVORITE_POSITION"].NullableIntegerValue.Value, (int)values["FAVORITE_ANGLE"].NullableIntegerValue.Value, delegate
                                {
                                    return base.isDisposing;
                                });
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        onException("FAVORITE_RECALL", ex);
                    }
                };
            }
            if (coverDevice.hasSaveFavorite)
            {
                SOLNOTECAction.WithParameter(this, "shade.favorite.save", "FAVORITE_SAVE/DELETE").onExecuted = delegate (string id, IDictionary<string, DriverEntityValue> values)
                {
                    try
                    {
                        // Only an explicit true saves. False or a null value deletes the
                        // favourite.
                        if (values["FAVORITE_SAVE/DELETE"].NullableBooleanValue == true)
                        {
                            coverDevice.saveFavorite();
                        }
                        else
                        {
                            coverDevice.deleteFavorite();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        onException("FAVORITE_SAVE/DELETE", ex);
                    }
                };
            }
        }

        /// <summary>
        /// The "command" step returns null with nothing applied. After the base pass, an empty
        /// eDict first rebuilds the favourite actions for either backend, then initialises the
        /// native shade or the tri-state. The native branch neither calls onEnd nor updates the
        /// shade here. Polling starts only when the device has it.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedShade => {0} : {1} : ApplyConfigurationItems : [{2} - {3}]", new object[]
            {
                "Paired.Shade.Portal",
                getDevice().Name,
                action,
                stepId
            }));
            if (stepId == "command")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                manageUiSpecial();
            }
            if (eDict.Count == 0 && getNativeShade() != null)
            {
                getNativeShade().handleInitialization();
                base.RaiseDefinitionChangedEvent();
                if (getDevice().hasPolling)
                {
                    getDevice().pollingUpdate();
                }
                return handleApplyConfigurationItemsReturn();
            }
            if (eDict.Count == 0)
            {
                getTriState().RetrieveAttributes();
                getTriState().establishActions();
                getTriState().establishEvents();
                getTriState().handleInitialization();
                base.RaiseDefinitionChangedEvent();
                onEnd();
                if (getDevice().hasPolling)
                {
                    getDevice().pollingUpdate();
                }
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// The native shade refreshes only while licensed, and its state is logged first. The
        /// tri-state updates every time, without logging.
        /// </summary>
        public override void Update()
        {
            if (getNativeShade() != null)
            {
                onConsole?.Invoke(string.Format("CPLLCSDKPairedShade => {0} : {1} : Update() [IL:{2} / IS:{3} : IA: {4}]", new object[]
                {
                    "Paired.Shade.Portal",
                    getDevice().Name,
                    isLicensed,
                    getDevice().state,
                    getDevice().isAvailable
                }));
                if (isLicensed)
                {
                    getNativeShade().Update();
                }
                return;
            }
            getTriState().update();
        }

        /// <summary>
        /// On the native path, this and onUpdate call Update on the shade directly, whatever the
        /// licence state.
        /// </summary>
        public override void onInitialize()
        {
            onConsole?.Invoke("CPLLCSDKPairedShade => " + getDevice().Name + " : onInitialize");
            if (getNativeShade() != null)
            {
                getNativeShade().Update();
                return;
            }
            getTriState().updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke("CPLLCSDKPairedShade => " + getDevice().Name + " : onUpdate [Interlock]");
            if (getNativeShade() != null)
            {
                getNativeShade().Update();
                return;
            }
            getTriState().updateUI();
        }

        /// <summary>
        /// Registered as disposeWrapper. The calls are null-conditional because the constructor
        /// builds only one of the two backends.
        /// </summary>
        private void disposeDevices()
        {
            getTriState()?.Dispose();
            getNativeShade()?.Dispose();
        }
    }
}

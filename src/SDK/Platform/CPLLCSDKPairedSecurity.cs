/*
 * Wraps a paired security device as a configurable entity served either by a native device model
 * or by a page-based device, and the choice depends only on whether the model field is set.
 * configure builds the model from a factory and registers ApplyConfigurationItems as the model's
 * configuration callback, so configuration steps come back into this class. When a step leaves
 * eDict empty, the active backend is initialised, the definition change is raised and polling
 * starts. Link, the licence callbacks, Update and the two UI callbacks all branch the same way:
 * native model first, page otherwise.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public partial class CPLLCSDKPairedSecurity : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// The paired device. updateDevice replaces it outright, so log names and polling calls
        /// always use whichever instance was set last.
        /// </summary>
        private SOLNOTEC.BaseClass.SOLNOTECBaseDevice securityDevice;

        /// <summary>
        /// Page-based backend, used only while deviceModel is null.
        /// </summary>
        private ICPLLCDevicePage devicePage;

        /// <summary>
        /// Native backend. Every branch in this class tests whether it is set, so once it is set it
        /// takes priority over devicePage.
        /// </summary>
        private ICPLLCDeviceModel deviceModel;

        /// <summary>
        /// Delegates to the fuller constructor and takes the native-or-page choice from the owner's
        /// useNativeSecurity flag.
        /// </summary>
        public CPLLCSDKPairedSecurity(CPLLCSDKPlatform owner, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, System.Func<ICPLLCOwner, ICPLLCDeviceModel> native, System.Func<ICPLLCOwner, ICPLLCDevicePage> page, bool testing = false) : this(owner, device, native, page, testing, owner.useNativeSecurity)
        {

        }

        private SOLNOTEC.BaseClass.SOLNOTECBaseDevice getDevice()
        {
            return securityDevice;
        }

        private void setDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice value)
        {
            securityDevice = value;
        }

        private ICPLLCDevicePage getPage()
        {
            return devicePage;
        }

        private void setPage(ICPLLCDevicePage value)
        {
            devicePage = value;
        }

        private ICPLLCDeviceModel getModel()
        {
            return deviceModel;
        }

        private void setModel(ICPLLCDeviceModel value)
        {
            deviceModel = value;
        }

        public SOLNOTEC.BaseClass.SOLNOTECBaseDevice Security
        {
            get
            {
                return getDevice();
            }
        }

        /// <summary>
        /// True only after configure has stored a model. If the native factory returns null, this
        /// stays false and all calls go to the page.
        /// </summary>
        public bool isNative
        {
            get
            {
                return getModel() != null;
            }
        }

        public override string ToString()
        {
            return "Security => " + getDevice().Name;
        }

        /// <summary>
        /// Sets the entity up for the native path. Every action, event, UI, click, tile, pin and
        /// default-placement flag is turned off, and polling is offered only when the device
        /// supports it. The factory receives this wrapper as its owner. establishAttributes hands
        /// ApplyConfigurationItems to the model as the callback for later configuration steps.
        /// </summary>
        private void configure(System.Func<ICPLLCOwner, ICPLLCDeviceModel> native)
        {
            onConsole?.Invoke("CPLLCSDKPairedSecurity => Loading : " + getDevice().Name + "...");
            UxCategory = SOLNOTEC.SDK.Definitions.DeviceUxCategory.SecuritySystem;
            Settings.isSerial = false;
            Settings.isDevice = true;
            Settings.coverType = "Security System";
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
            Settings.promptPolling = getDevice().hasPolling;
            removePropertiesUI();
            setModel(native.Invoke(this));
            // A factory that makes no model leaves the page to the constructor.
            getModel()?.establishAttributes(new Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));
        }

        public override void updateDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedSecurity => " + getDevice().Name + " : updateDevice");
            setDevice(device);
        }

        /// <summary>
        /// Points the active backend's console and exception output at this wrapper, then links it.
        /// Any exception is caught and reported through onException under "Link" rather than
        /// thrown.
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSecurity => {0} : {1} : Link [{2} / {3}]", new object[]
            {
                "Span.Platform.Extension",
                getDevice().Name,
                isTesting,
                isNative
            }));
            // _name is copied here, so a device swapped in later by updateDevice does not change
            // it.
            _name = getDevice().Name;
            try
            {
                if (getModel() != null)
                {
                    getModel().setOutput(toConsole, onException);
                    getModel().Link();
                }
                else
                {
                    getPage().setOutput(toConsole, onException);
                    getPage().Link();
                }
            }
            catch (System.Exception ex)
            {
                onException("Link", ex);
            }
        }

        /// <summary>
        /// On the native path the licence loss goes only to the model and base handling is skipped.
        /// The page path relies entirely on the base class.
        /// </summary>
        public override void onLicenseExpired()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSecurity => {0} : {1} : onLicenseExpired [{2}]", "Span.Platform.Extension", getDevice().Name, isNative));
            if (getModel() != null)
            {
                getModel().licenseStateChanged(false);
                return;
            }
            base.onLicenseExpired();
        }

        public override void onIsLicensed()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSecurity => {0} : {1} : onIsLicensed [{2}]", "Span.Platform.Extension", getDevice().Name, isNative));
            // Regaining the licence on the native path also pushes fresh state and properties at
            // once, because Update skips the model while unlicensed.
            if (getModel() != null)
            {
                getModel().licenseStateChanged(true);
                updateNative();
                return;
            }
            base.onIsLicensed();
        }

        /// <summary>
        /// Called for each configuration step. The "command" step returns null before any base
        /// processing. Otherwise the base applies the values, and only when eDict is then empty
        /// does the backend get initialised. The native model gets handleInitialization plus an
        /// immediate update. The page gets attribute retrieval, actions, events, initialization and
        /// onEnd. A non-empty eDict skips all of this and just returns
        /// handleApplyConfigurationItemsReturn.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSecurity => {0} : {1} : ApplyConfigurationItems : [{2} - {3}]", new object[]
            {
                "Span.Platform.Extension",
                getDevice().Name,
                action,
                stepId
            }));
            if (stepId == "command")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0 && getModel() != null)
            {
                getModel().handleInitialization();
                // In both branches the definition change is raised only after the backend has
                // initialised.
                base.RaiseDefinitionChangedEvent();
                updateNative();
                // Polling starts only when the device reports hasPolling.
                if (getDevice().hasPolling)
                {
                    getDevice().pollingUpdate();
                }
                return handleApplyConfigurationItemsReturn();
            }
            if (eDict.Count == 0)
            {
                getPage().RetrieveAttributes();
                getPage().establishActions();
                getPage().establishEvents();
                getPage().handleInitialization();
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
        /// While unlicensed the native model is not refreshed at all. The page is updated whatever
        /// the licence state.
        /// </summary>
        public override void Update()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSecurity => {0} : {1} : Update() [ES:{2} / IL:{3} / IA: {4}]", new object[]
            {
                "Span.Platform.Extension",
                getDevice().Name,
                isNative,
                isLicensed,
                getDevice().isAvailable
            }));
            if (getModel() != null)
            {
                if (isLicensed)
                {
                    updateNative();
                }
            }
            else
            {
                getPage().update();
            }
        }

        /// <summary>
        /// Unlike Update, this and onUpdate refresh the native model without checking isLicensed.
        /// </summary>
        public override void onInitialize()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSecurity => {0} : {1} : onInitialize [{2}]", "Span.Platform.Extension", getDevice().Name, isNative));
            if (getModel() != null)
            {
                updateNative();
                return;
            }
            getPage().updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSecurity => {0} : {1} : onUpdate [{2}]", "Span.Platform.Extension", getDevice().Name, isNative));
            if (getModel() != null)
            {
                updateNative();
                return;
            }
            getPage().updateUI();
        }

        /// <summary>
        /// The model refresh is followed by resendProperties, so the entity's published properties
        /// follow the model's new state.
        /// </summary>
        private void updateNative()
        {
            onConsole?.Invoke("CPLLCSDKPairedSecurity => " + getDevice().Name + " : Update() [Native / DDM]");
            getModel().Update();
            resendProperties();
        }
    }
}

/*
 * Builds a data-driven configuration definition one step at a time, keeps a typed attribute for
 * each configuration item, and moves values between those attributes and the SDK configuration
 * controller. The add*, establish* and addSave* methods append items to the most recent step that
 * addStep created and register a matching attribute in the shared dictionary, so addStep must run
 * before any item is added. Update copies incoming controller values into the attributes.
 * storeSaved and setLive push values back out through NotifyValuesChanged, either straight away or
 * pooled in holdValues between holdSaved and releaseSaved. errorsOn maps an error kind to item
 * ids, and the static invalid* helpers use that map to fill a validation error dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using Crestron.SimplSharp;
using Crestron.DeviceDrivers.SDK;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;


namespace SOLNOTEC.SDK
{

    public partial class CPLLCIO
    {
        // Set the action to print console message that will have driver name and class as well - if wanted
        public Action<string>? onConsole;

        // Set the action to print Exceptions with additional transaction/message data - if wanted
        public Action<string, Exception>? onException;

        /// <summary>
        /// This is the SOLNOTEC PortableIO library
        /// It deals with Configuration of the driver, Updating data, Saving of Values, Login, Live values, etc.
        /// </summary>

        // 4 controlling Key parameters of the driver
        public const string cErrAddress = "ipaddress";
        /// <summary>
        /// Item ids that double as error kinds. The login and token ids are also joined as
        /// "username-or-token" to name one combined error kind, which establishIP, addLogin and
        /// invalidUsernamePassword all build the same way.
        /// </summary>
        public const string cErrLogin = "username";
        public const string cErrToken = "token";
        public const string cErrURL = "url";
        /// <summary>
        /// Ids that arrived in any Update call and matched an attribute. The set only grows, is
        /// locked on itself, and is read by wasReceived.
        /// </summary>
        HashSet<string> receiveFieldsSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Values pooled while isHolding is set, keyed by item id, so a later value for a key
        /// replaces the earlier one. Its lock also guards isHolding and
        /// holdConfigurationController.
        /// </summary>
        readonly Dictionary<string, DriverEntityValue?> holdValues = new Dictionary<string, DriverEntityValue?>();

        // ids of the items that show live values
        readonly List<string> liveIds = new List<string>();
        // ids of the live items that were sent at least once
        readonly HashSet<string> liveSent = new HashSet<string>(StringComparer.Ordinal);
        // the configuration items that are flagged on an error kind
        readonly Dictionary<string, List<string>> errorKinds = new Dictionary<string, List<string>>();

        // Portable Object rebuild args
        #region CPLLCIO private properties

        // holds the args for the object creation
        DataDrivenConfigurationControllerArgs? baseArgs_;
        /// <summary>
        /// Backs ownArgs. These are the args built by a constructor around this object's own
        /// definition.
        /// </summary>
        DataDrivenConfigurationControllerArgs? ownArgs_;

        // 'definition' class for the JSON configuration page
        ConfigurationStepsDefinition? definition;

        // list of portable objects that will be refreshed on restore
        Dictionary<string, ICPLLCAttribute>? myAttributes;

        // the ConfigurationController is set after construction
        // the object CANNOT be rebuilt therefore there is a pool for 'delta' values to be updated at once instead of being lost
        DataDrivenConfigurationController? myConfigurationController;

        // is the data restored between initalizing
        bool isRestored_;

        // fallback polling seconds of the device
        int devicePollingSeconds;

        /// <summary>
        /// Gate that sendLive takes with Monitor.TryEnter, so only one thread sends live values at
        /// any moment.
        /// </summary>
        object liveObject = new object();
        /// <summary>
        /// Controller that releaseSaved sends pooled values to. It is set whenever storeSaved or
        /// sendLive pools a value; when it is null, releaseSaved uses ConfigurationController
        /// instead.
        /// </summary>
        DataDrivenConfigurationController? holdConfigurationController;

        /// <summary>
        /// Timer created by resendLive. Each call disposes the previous timer before making a new
        /// one.
        /// </summary>
        SOLNOTECTimer? liveTimer;
        /// <summary>
        /// Request flag for sendLive. Every call raises it, and the running sender clears it when
        /// it takes a snapshot. It is guarded by the liveIds lock.
        /// </summary>
        bool rediscover;

        #endregion

        /// <summary>
        /// this is the full constructor with the attributes  -- use this constructor to PRECREATE the attributes up front
        /// </summary>
        /// <param name="attributes"></param>
        /// <param name="model"></param>
        /// <param name="id"></param>
        /// <param name="logger"></param>
        public CPLLCIO(Dictionary<string, ICPLLCAttribute> attributes, string model, string id, IComponentLogger logger)
        {
            // the intialization sutff

            // try EXCEPTION - any internal errors caused by the factory - which is not new() 
            try
            {
                // No base args are kept, so this instance carries no transport items or lookup
                // tables. isRestored starts true, so storeSaved sends values at once instead of
                // only updating attributes.
                baseArgs = null;
                myAttributes = attributes;
                isRestored = true;

                // The definition starts with no steps. addStep must be called before any item is
                // added, because addItem puts each item id into the last step.
                definition = new ConfigurationStepsDefinition
                {
                    Items = new List<ConfigurationItemDefinition>(),
                    Steps = new List<ConfigurationStepDefinition>(),
                    FirstStep = null,
                };

                // The args hold the same definition object, so steps and items added later show up
                // in Args without rebuilding it.
                ownArgs = new DataDrivenConfigurationControllerArgs(model, id, definition, null, null, null, logger);
                
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// this original contructor with the config - rebuilds the attributes for the partable object
        /// </summary>
        /// <param name="attributes"></param>
        /// <param name="cfg"></param>
        public CPLLCIO(Dictionary<string,ICPLLCAttribute> attributes, DataDrivenConfigurationControllerArgs? cfg)
        {
            // isRestored is left false here. Until the first Update call sets it, storeSaved only
            // changes the local attribute and sends nothing.
            baseArgs = cfg;
            myAttributes = attributes;
            // build a totally new args (ownArgs) - because you cannot set a Controller into it -- yea  could be a JSON class and parse -- but this is simpler

            definition = new ConfigurationStepsDefinition
            {
                Items = new List<ConfigurationItemDefinition>(),
                Steps = new List<ConfigurationStepDefinition>(),
                FirstStep = null,
            };

            // Copies the model, controller id, transport items, both lookups and the logger from
            // the given args, but puts in this object's own empty definition so items can be added
            // afterwards.
            ownArgs = new DataDrivenConfigurationControllerArgs(
                baseArgs.DeviceModel,
                baseArgs.ControllerId,
                definition,
                baseArgs.TransportConfigurationItems, 
                baseArgs.ConditionLookup, 
                baseArgs.TransformationLookup, 
                baseArgs.Logger);
        }

        /// <summary>
        /// Choices for the serial Server Address field: an empty entry first, then cSTX and cETX.
        /// </summary>
        readonly static string[] cStxEtxChoices = new string[] { "", cSTX, cETX };
        /// <summary>
        /// Fifteen baud rate choices, each taken from the string table and offered on the read-only
        /// Baud item.
        /// </summary>
        readonly static string[] cBaudChoices = new string[]{
            StringTable.oc(1434043271), StringTable.oc(1434043277), StringTable.oc(1434043283), StringTable.oc(1434043288), StringTable.oc(1434043309),
            StringTable.oc(1434043314), StringTable.oc(1434043335), StringTable.oc(1434043340), StringTable.oc(1434043345), StringTable.oc(1434043366),
            StringTable.oc(1434043370), StringTable.oc(1434043390), StringTable.oc(1434043138), StringTable.oc(1434043158), StringTable.oc(1434043162)
        };
        readonly static string[] cDataBitsChoices = new string[] { StringTable.oc(1434043181), StringTable.oc(1434043189) };
        readonly static string[] cStopBitsChoices = new string[] { StringTable.oc(1434043197), StringTable.oc(1434043205) };
        readonly static string[] cParityChoices = new string[] { StringTable.oc(1434043213), StringTable.oc(1434043218), StringTable.oc(1434043239), StringTable.oc(1434043245) };
        /// <summary>
        /// The empty first entry matches the empty default that establishSerial gives the Flow
        /// Control item.
        /// </summary>
        readonly static string[] cFlowControlChoices = new string[] { "", "Off", "Xon/Xoff", "Hardware" };
        readonly static string[] cTerminationChoices = new string[] { StringTable.oc(1434043213), StringTable.oc(1434043024), StringTable.oc(1434043046), StringTable.oc(1434043051) };
        /// <summary>
        /// Holds no entries, so the Device item offers no fixed list of choices.
        /// </summary>
        readonly static string[] cTransmitChoices = new string[0];

        static string Developer = "Example Developer";
        static string cIconLink = "https://developer.example/img/favicon.svg";
        /// <summary>
        /// The list last passed to fillIn. Because the field is static, it is shared by every
        /// instance.
        /// </summary>
        static List<ConfigurationItemDefinition>? lastfillIn = null;


        /// <summary>
        /// The private properties are plain pass-throughs to their backing fields, so using the
        /// property or the field gives the same result.
        /// </summary>
        private DataDrivenConfigurationControllerArgs? baseArgs
        {
            get { return baseArgs_; }
            set { baseArgs_ = value; }
        }
        /// <summary>
        /// The args built by a constructor around this object's definition. The public Args
        /// property exposes them.
        /// </summary>
        private DataDrivenConfigurationControllerArgs? ownArgs
        {
            get { return ownArgs_; }
            set { ownArgs_ = value; }
        }
        private ConfigurationStepsDefinition? def
        {
            get { return definition; }
            set { definition = value; }
        }
        private Dictionary<string, ICPLLCAttribute>? attrs
        {
            get { return myAttributes; }
            set { myAttributes = value; }
        }

        /// <summary>
        /// the current Args have the 'basis' of the generated instance - they do NOT generated the controller so there can be a recoredered build.
        /// </summary>
        public DataDrivenConfigurationControllerArgs? Args => ownArgs;

        /// <summary>
        /// the controller is usually generated by the SDK - but with POJO can be set on the object afterwards.
        /// </summary>
        public DataDrivenConfigurationController? ConfigurationController
        {
            get { return myConfigurationController; }
            set
            {
                myConfigurationController = value;
                // Setting the controller at once tries to send every live display value. Values
                // given to setLive before any controller existed therefore reach the new
                // controller here.
                rebuildLive();
            }
        }

        /// <summary>
        /// Update - the entire PortableObject - usually called it Update(values) of the driver.
        /// this will drive the attributes out for the JSON Yakka program to handle updating the Base class objects
        /// </summary>
        /// <param name="values"></param>
        public void Update(IDictionary<string, DriverEntityValue?> values)
        {
            // count - only to see how many attributes are send for update
            onConsole?.Invoke($"*** SOLNOTECPortableObject.Update {values?.Count}");


            // Any exception, including the one from enumerating a null values dictionary, goes to
            // onException, and the rest of the update is skipped.
            try
            {
                // Reset what was processed so it can detect new values (at least new changed values!)
                foreach (var item in attrs)
                {
                    // Changed is cleared on every attribute, including those this update does not
                    // mention, before any new value is applied.
                    item.Value.Changed = false;
                }

                // Fill the Attributes with the values
                foreach (var item in values)
                {
                    // set the attribute to match it's value
                    if (attrs.ContainsKey(item.Key))
                    {
                        // A key is recorded as received before the hold check and before
                        // conversion. It still counts for wasReceived when its value is held back
                        // or fails to convert.
                        lock (receiveFieldsSet)
                        {
                            receiveFieldsSet.Add(item.Key);
                        }
                        // values that are held back are not overwritten by the update
                        bool holding;
                        lock (holdValues)
                        {
                            // A key is skipped only when holding is on and a value for that key is
                            // already pooled. The pooled value then stays in force until
                            // releaseSaved sends it.
                            holding = isHolding && holdValues.ContainsKey(item.Key);
                        }
                        if (holding)
                        {
                            onConsole?.Invoke($"*** SOLNOTECPortableObject.Update HOLD {item.Key}");
                            continue;
                        }
                        // The attribute's declared type picks the generic conversion. A type
                        // outside these six cases leaves the attribute as it was.
                        switch (attrs[item.Key].Type)
                        {
                            case PropertyTypes.String:
                                updateValue<string>(item.Key, item.Value);
                                break;
                            case PropertyTypes.Double:
                                updateValue<double>(item.Key, item.Value);
                                break;
                            case PropertyTypes.Int16:
                                updateValue<short>(item.Key, item.Value);
                                break;
                            case PropertyTypes.Int32:
                                updateValue<int>(item.Key, item.Value);
                                break;
                            case PropertyTypes.Int64:
                                updateValue<long>(item.Key, item.Value);
                                break;
                            case PropertyTypes.Boolean:
                                updateValue<bool>(item.Key, item.Value);
                                break;
                        }
                    }
                }                

                // Marks the object as restored, so later storeSaved calls notify the controller
                // instead of only changing attributes.
                isRestored = true;
                // data attributtes have been filled in on calls

                foreach (var name in attrs.Keys.OrderBy(x=>x))
                {
                    // Logs every attribute in id order after the update, not just the ones that
                    // changed.
                    onConsole?.Invoke($"*** SOLNOTECPortableObject.Update v={attrs[name]}");
                }
            }
            catch (Exception ex)
            {
                if (onException != null) onException("SOLNOTECPortableObjects Update() ", ex);
            }
        } // Update

        /// <summary>
        /// Reports whether any Update has delivered this key. A null key is looked up as the empty
        /// string.
        /// </summary>
        public bool wasReceived(string key)
        {
            // require fields are retreived by name
            lock (receiveFieldsSet)
            {
                return receiveFieldsSet.Contains(key ?? String.Empty);
            }
        }

        /// <summary>
        /// Converts one incoming value into the typed attribute. It tries the native type first,
        /// then a string, then a double, and stops at the first one that reads.
        /// </summary>
        void updateValue<T>(string key, DriverEntityValue? value)
        {
            // The cast needs the attribute's runtime generic type to equal T. A mismatch throws
            // here, before the local try block, and Update's handler catches it and ends that
            // update.
            var attribute = (SOLNOTECAttribute<T>)attrs[key];

            // try RETURN - successfully when a string type and there is NO data
            if (!value.HasValue)    // no data in update
            {
                // A missing value clears string attributes to empty. Attributes of any other type
                // keep their previous value.
                if (typeof(T) == typeof(string)) // the only update that can have null
                {
                    attribute.Value = (T)(object)String.Empty;
                }
                return;
            }

            // try EXCEPTION - this may bomb due to invalid data in data portions in the update
            DriverEntityValue myData;
            string? tmpData = default;
            T tmpT = default;
            double tmpD = default;
            try
            {
                // go from Portable OBJECT to T attribute - basically the update is a POJO to POJO
                // The updarte passes data as TTypes AND AS STRINGS.. to cover CPS language changes
                // we grab the appropriate <> but cheeekly pass the c-string data into the template
                myData = value.Value;
                // When the value reads directly as T, it is stored as is, with no conversion.
                if (myData.TryGetValue<T>(out tmpT))
                {
                    attribute.Value = tmpT;
                }
                else if (myData.TryGetValue(out tmpData) && tmpData != null)  // we need to handle the nullable aspect but the NotifyValuesChanged threw me off
                {
                    // The invariant culture keeps the decimal point fixed, so "3.5" becomes 3.5
                    // for a Double attribute whatever the controller's locale. Text that cannot
                    // convert throws and is logged below.
                    attribute.Value = (T)Convert.ChangeType(tmpData, typeof(T), CultureInfo.InvariantCulture);
                }
                else if (myData.TryGetValue(out tmpD))
                {
                    // A number read as double is converted to T. For example, 7.0 becomes 7 for an
                    // Int64 attribute, and Convert rounds 2.5 to 2 because it rounds to the
                    // nearest even integer.
                    attribute.Value = (T)Convert.ChangeType(tmpD, typeof(T), CultureInfo.InvariantCulture);  // easier to use the Convert type
                }
            }
            catch (Exception) // data in update is not valid to conver4t into the attribute
            {
                // After bad data the attribute keeps its previous value; the failure is only
                // logged.
                onConsole?.Invoke($"*** ListPortableObject.updateValue BAD data {key}={value.Value} for type {typeof(T).Name}");
            }
        } // updateValue

        /// <summary>
        /// Writes every attribute in id order through onConsole. When onConsole is unset, nothing
        /// happens.
        /// </summary>
        public void Dump()
        {
            foreach (var name in attrs.Keys.OrderBy(x => x))
            {
                onConsole?.Invoke($"*** SOLNOTECPortableObject.Dump v={attrs[name]}");
            }
        }

        #region CPLLCIO Portable support

        /// <summary>
        /// Appends a step and links it after the previous one, so the steps form a single chain in
        /// the order they were added. The first step becomes FirstStep.
        /// </summary>
        public ConfigurationStepDefinition addStep(string step)
        {
            // look at def vs args

            if (def.Steps.Count == 0)
            {
                // This assignment and the one below both apply only to the first step. Later steps
                // never change FirstStep.
                def.FirstStep = step;
            }

            var newStep = new ConfigurationStepDefinition
            {
                Items = new List<string>(),
                StepId = step,
                NextStep = null,
            };
            def.Steps.Add(newStep);
            int cnt = def.Steps.Count;
            if (cnt == 1)
            {
                def.FirstStep = step;
            } else {
                // For example, when a third step is added, cnt is 3 and Steps[1].NextStep is set,
                // which links step two to step three.
                def.Steps[cnt - 2].NextStep = step;
            }
            return newStep;
        }

        /// <summary>
        /// Opens its own step, so calling it after other steps starts a new page. The address field
        /// becomes the single target of the address error kind.
        /// </summary>
        public void establishIP(string ipAddress, int ipPort)
        {
            // One go for the whole thing
            this.addStep("ip-configuration");
            this.addString(cErrAddress, "IP Address", "IP Address", ipAddress, "LAN IP Address");
            this.errorsOn(cErrAddress, cErrAddress);

            ConfigurationItemDefinition portNumber = this.addNumber("ip-port", "IP Port", "IP Port", ipPort, "Controller's IP Socket");
            // Limits the port to 1..65535, the range of TCP port numbers.
            portNumber.MaxValue = 65535;
            portNumber.MinValue = 1;
        }
        public void establishIP(string ipAddress, int ipPort, string username, string password, bool loginRequired = true)
        {

            // One go for the whole thing
            this.establishIP(ipAddress, ipPort);
            // When login is not required, the usage text is empty and both fields are optional,
            // but both fields are still added.
            var userUsage = (loginRequired) ? "User Name" : "";
            var passwordUsage = (loginRequired) ? "Password" : "";

            ConfigurationItemDefinition userName = this.addString(cErrLogin, "User Name", "User Name", username, userUsage);
            ConfigurationItemDefinition passWord = this.addString(cErrToken, "Pass Word", "Pass Word", password, passwordUsage);
            if (userName != null) userName.Required = loginRequired;
            if (passWord != null) passWord.Required = loginRequired;
            // The password shows masked, as a secret.
            if (passWord != null) passWord.Masked = true;
            // Registers the username and token fields as targets of the combined login error kind,
            // so a login error is shown on both.
            this.errorsOn($"{cErrLogin}-or-{cErrToken}", cErrLogin, cErrToken);
        }
        /// <summary>
        /// Only the Device item is persistent and required. The other serial items are read-only,
        /// not persistent, and offer fixed choices.
        /// </summary>
        public void establishSerial(long baud = 9600, long databits = 8, long stopbits = 1, string parity = "None")
        {
            // One go for the whole thing
            this.addStep("com-configuration");
            addSerial(CPLLCIO.cDevice, "Device", string.Empty, $"COM Port (exclusive of server)", true, false, cTransmitChoices);
            addSerial(CPLLCIO.cServer, "Server Address", "", $"Controller's com port server", false, true, cStxEtxChoices);
            // These numeric fields use the long overload of addSerial, which keeps a long
            // attribute and writes the default with the shared number format.
            addSerial(CPLLCIO.cBaud, "Baud", baud, $"A transmission rate in bits per second (bps)", false, true, cBaudChoices);
            addSerial(CPLLCIO.cDataBits, "Data Bits", databits, $"No. of bits to encode a character", false, true, cDataBitsChoices);
            addSerial(CPLLCIO.cStopBits, "Stop Bits", stopbits, $"Last bit send for last character", false, true, cStopBitsChoices);
            addSerial(CPLLCIO.cParity, "Parity", parity, $"Common error detection bit", false, true, cParityChoices);
            addSerial(CPLLCIO.cFlowControl, "Flow Control", "", $"No major use: does stream flow", false, true, cFlowControlChoices);
            addSerial(CPLLCIO.cTermination, "Termination", "", $"Str: Transmit on every EOS", false, true, cTerminationChoices);
        }

        public void establishLM(string url = "https://portal.example")
        {
            // One go for the whole thing - assumes a URL is to be used
            this.addStep("lm-configuration");
            this.addLM(url);
        }
        bool isLMCalled;
        public void addLM(string URL = "https://portal.example")
        {
            // do ONLY once
            onConsole?.Invoke($"SOLNOTECPortableObject.addLM {URL} {isLMCalled}");
            // The isLMCalled flag makes every call after the first add nothing. The portal link
            // and access code items therefore appear once per instance, even when establishLM and
            // addLM are both used.
            if (isLMCalled) return;
            isLMCalled = true;

            // set up for the device portal - but only once!
            this.addURL(keys.SOLNOTEC_SOLNOTEC_DEVICE, "SOLNOTEC Device", keys.SOLNOTEC_SOLNOTEC_DEVICE, URL, "Open SOLNOTEC Device Portal");
            // Uses the required/secret overload: not required, not secret, with an empty value.
            // The id also serves as the title.
            this.addString(secrets.ACCESS_CODE, secrets.ACCESS_CODE, "Security Code for Controller", "", false);
        }

        /// <summary>
        /// Adds the Icons URL if used within the driver JSON
        /// </summary>
        public void addCrestronIcons()
        {
            // Adds a non-live link item to the current step. Its value is fixed in the definition
            // and has no attribute behind it.
            this.addURL("SOLNOTEC Icons", "SOLNOTEC Icons", "crestron_solnotec Icons", "https://developer.example/img/icons.svg", "Renew SOLNOTEC Icons");
        }

        /// <summary>
        /// These exact current configured names are defined in the Portable Object. 
        /// By addressing them from CPS you configure the device in a specific way.
        /// </summary>
        /// <param name="home"></param>
        /// <param name="room"></param>
        /// <param name="dummy"></param>

        public void addScreen(bool home = false, bool room = true, bool dummy = false)
        {
            // screen data,
            addBoolean(CPLLCIO.cHome, $"House:", $"Show Device in House", home, true);
            // The House and Room items are both required booleans, and their defaults come from
            // the parameters.
            addBoolean(CPLLCIO.cRoom, $"Room:", $"Show Device in Room", room, true);
        }

        /// <summary>
        /// this defines the click value to filter the onClick action when clicked
        /// </summary>
        /// <param name="click"></param>

        public void addClick(bool click = true)
        {
            // screen data,
            this.addBoolean(CPLLCIO.cClick, $"Click", $"Click on Device", click, true);
        }
        /// <summary>
        /// Navigation to show a UI or to go to the room ui
        /// </summary>
        /// <param name="onlyTile"></param>

        public void addTileOnly(bool onlyTile = false)
        {
            // screen data,
            this.addBoolean(CPLLCIO.cTileOnly, $"Tile Only", $"Click to show only Tile or Room and Tile", onlyTile, true);
        }

        /// <summary>
        /// During the click - shows some feedback on the device that is sticky
        /// </summary>
        /// <param name="feedback"></param>

        public void addFeedback(bool feedback = false)
        {
            // screen data,
            this.addBoolean(CPLLCIO.cFeedBack, $"Feedback", $"Show Feedback value from Device", feedback, true);
        }

        public void addAuto(string text, bool auto = false)
        {
            // The title keeps text as given, while the description lower-cases it. For example,
            // "Close" gives "Auto-Close" and "Auto close Movement". A hidden saved auto-close
            // value of 5 is added as well.
            this.addBoolean(CPLLCIO.cAuto, $"Auto-{text}", $"Auto {text.ToLower()} Movement", auto, true);
            this.addSaveAutoClose();
        }

        public void addTransition(int open = 5, int close = 5)
        {
            // screen data,
            addNumber(CPLLCIO.cOpenTransition, $"Open Transition", $"Time in seconds (0..60)", open);
            // No MinValue or MaxValue is set on these items; the 0..60 range appears only in the
            // description.
            addNumber(CPLLCIO.cCloseTransition, $"Close Transition", $"Time in seconds (0..60)", close);
        }

        public void addShadeTransition(int seconds = 5)
        {
            // screen data,
            onConsole?.Invoke($"CPLLIO.addShadeTransition {seconds}");
            addNumber(CPLLCIO.cTransition, $"Transition", $"Time in seconds for Energy (0..45)", seconds);
        }
        public void addDrapeType(string value)
        {
            onConsole?.Invoke($"CPLLIO.addDrapeType {value}");
            // Adds an optional choice list with left, right and center entries. The given value
            // becomes both its default and its current value.
            addList(CPLLCIO.cType, $"Drape Type", $"Type of Drapery or Set from Control4 Room UI", value, new string[] { cLeft, cRight, cCenter }, false);
        }
        public void addStop(bool stop = false, bool required = true)
        {
            // screen data,
            this.addBoolean(CPLLCIO.cStop, $"Stop", $"Show stop during Transitions", stop, required);
        }

        // Controls for the PortableObject Add* UI
        public void addControlsTitle(string title)
        {
            // A leading '^' is removed from the title before use, and an empty result adds no
            // item.
            string tTitle = checkTranslation(title);
            if (!string.IsNullOrEmpty(tTitle)) this.addString(cControlsTitle, "Controls title", "Text above specific buttons", tTitle);
        }

        public void addControlsOpen(string icon, string text, string ui, string uiFeedback)
        {
            string tIcon = checkTranslation(icon);
            string tUI = checkTranslation(ui);
            string tuiFB = checkTranslation(uiFeedback);
            // Each of the icon, command and feedback items is added only when its text is
            // non-empty, so a button can have any subset of the three.
            if (!string.IsNullOrEmpty(tIcon)) this.addString(cControlsOpen, text + " icon", "Icon for button " + text, tIcon);
            if (!string.IsNullOrEmpty(tUI)) this.addString(cControlsOpenUI, text + " Command", "Command sent on button " + text + " when pressed", tUI);
            if (!string.IsNullOrEmpty(tuiFB)) this.addString(cControlsOpenFeedback, text + " Feedback", "Command feedback for button " + text, tuiFB);
        }
        public void addControlsClose(string icon, string text, string ui, string uiFeedback)
        {
            string tIcon = checkTranslation(icon);
            string tUI = checkTranslation(ui);
            string tuiFB = checkTranslation(uiFeedback);

            if (!string.IsNullOrEmpty(tIcon)) this.addString(cControlsClose, text + " icon", "Icon for button " + text, tIcon);
            if (!string.IsNullOrEmpty(tUI)) this.addString(cControlsCloseUI, text + " Command", "Command sent on button " + text + " when pressed", tUI);
            if (!string.IsNullOrEmpty(tuiFB)) this.addString(cControlsCloseFeedback, text + " Feedback", "Command feedback for button " + text, tuiFB);
        }
        public void addControlsStop(string icon, string text, string ui, string uiFeedback)
        {
            string tIcon = checkTranslation(icon);
            string tUI = checkTranslation(ui);
            string tuiFB = checkTranslation(uiFeedback);

            if (!string.IsNullOrEmpty(tIcon)) this.addString(cControlsStop, text + " icon", "Icon for button " + text, tIcon);
            if (!string.IsNullOrEmpty(tUI)) this.addString(cControlsStopUI, text + " Command", "Command sent on button " + text + " when pressed", tUI);
            if (!string.IsNullOrEmpty(tuiFB)) this.addString(cControlsStopFeedback, text + " Feedback", "Command feedback for button " + text, tuiFB);
        }
        public static string checkTranslation(string data)
        {
            // Null or empty gives empty, and a leading caret is dropped: "^Open" becomes "Open"
            // and "^" alone becomes empty. Any other text comes back unchanged.
            return (string.IsNullOrEmpty(data)) ? string.Empty : (data[0] == '^') ? data.Substring(1) : data;
        }

        /// <summary>
        /// CPS Polling default config
        /// </summary>
        /// <param name="seconds"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="enabled"></param>

        public void addPolling(int seconds = 0, int min = 0, int max = 0, bool enabled = false)
        {
            // configurable options for Polling intervals on sensors
            this.addBoolean(CPLLCIO.cPolling, $"Enable Polling", $"Enable internal sensor interval Polling", enabled, false);
            // The enable flag and the seconds item are both optional. addNumber treats a min or
            // max of 0 as no limit, so the defaults set no range at all.
            this.addNumber(CPLLCIO.cPollingSeconds, $"Polling Seconds", $"Polling interval in seconds: 0=Off", seconds, min, max, false);
        }

        /// <summary>
        /// These labels and export the sesonds for polling - they can be any values and actually the category itself is NOT a problem but use them in a consistent fassion.
        /// </summary>
        /// <param name="seconds"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="enabled"></param>
        /// <param name="enabledHelp"></param>
        /// <param name="secondsHelp"></param>
        /// <param name="secondsId"></param>
        public void addPolling(int seconds, int min, int max, bool enabled, string? enabledHelp = null, string? secondsHelp = null, string? secondsId = null)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addPolling {seconds} {min} {max} {enabled} {secondsId}");
            // configurable options for Polling intervals on sensors
            this.addBoolean(CPLLCIO.cPolling, $"Enable Polling", enabledHelp ?? $"Enable internal sensor interval Polling", enabled, false);
            // A custom secondsId replaces the default seconds id. getPollingSeconds must be given
            // the same id to read the value back.
            this.addNumber(secondsId ?? CPLLCIO.cPollingSeconds, $"Polling Seconds", secondsHelp ?? $"Polling interval in seconds: 0=Off", seconds, min, max, false);
        }
        public void addPollingSeconds(int seconds, int min, int max, string? secondsHelp = null, string? secondsId = null)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addPollingSeconds {seconds} {min} {max} {secondsId}");
            // Kept as a fallback: getPollingSeconds returns this value while polling is enabled
            // and no seconds item is declared under the id it reads.
            devicePollingSeconds = seconds;
            this.addNumber(secondsId ?? CPLLCIO.cPollingSeconds, $"Polling Seconds", secondsHelp ?? $"Polling interval in seconds: 0=Off", seconds, min, max, false);
        }
        public int getPollingSeconds(string? secondsId = null)
        {
            // Polling counts as enabled when no enable item exists. When the item exists, its
            // value decides.
            var enabled = (!attrs.ContainsKey(cPolling)) || this.getBool(CPLLCIO.cPolling);
            var seconds = (enabled) ? (int)this.getLong(secondsId ?? CPLLCIO.cPollingSeconds) : 0;
            // For example, with polling disabled, or the seconds item set to 0, the result is 0
            // (off) whatever devicePollingSeconds holds.
            if (enabled && seconds <= 0 && devicePollingSeconds > 0 && !attrs.ContainsKey(secondsId ?? CPLLCIO.cPollingSeconds)) seconds = devicePollingSeconds; // stored setting 
            onConsole?.Invoke($"*** getPollingSeconds {enabled}={seconds}");
            // Negative configured seconds with no fallback come back as 0.
            return Math.Max(0, seconds);
        }
        public void addPolling(SOLNOTECBaseDevice device, bool enabled = false)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addPolling {device.pollingSeconds} {device.pollingMin} {device.pollingMax}");
            // For example, pollingMin 0, pollingMax 0 and pollingSeconds 10 give min 1 and max 1,
            // and sec becomes 1 because 10 lies outside 1..1.
            int min = Math.Max(1, device.pollingMin);
            int max = Math.Max(min, device.pollingMax);
            // Seconds outside the range fall back to the minimum, not to the nearest bound. For
            // example, 500 with limits 5..300 becomes 5.
            int sec = (device.pollingSeconds < min || device.pollingSeconds > max) ? min : device.pollingSeconds;
            addPolling(sec, min, max, enabled);
        }

        // temperature
        public void addTempScale(bool platform, string? help = null)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addTempScale {platform}");
            help = help ?? ((platform) ? "Temperature Scale inherited from Platform Temp Scale.  Can be changed by Room UI." : "Temperature Scale selection was changed to specific from Platorm Temp Scale");
            // The default is always the first choice, "Platform", whatever the platform flag says;
            // the flag only picks the help text.
            this.addList(CPLLCIO.cTempScale, $"Temperature Scale", help, "Platform", new string[] { "Platform", CPLLCSDKDeviceCore.pUnitTemperatureFahrenheit, CPLLCSDKDeviceCore.pUnitTemperatureCelsius }, false);
        }

        public void addAsLight(bool value = false)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addAsLight {value}");
            this.addBoolean(CPLLCIO.cLight, $"As Light", $"Make a Light Dimmer appear in the Remote Control Lighting UI", value, false);
        }

        public void addAsLights()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addAsLights");
            // Adds a hidden saved string item that starts empty.
            this.addSaved(CPLLCIO.cLights, string.Empty);
        }

        public void addNativeShades()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addNativeShades");
            this.addBoolean(CPLLCIO.cNativeShades, $"Native Shades", $"Use Drapes as Native Shades in Control4 Shades UI", false, false);
        }

        /// <summary>
        /// This will the device to be shown in Control4's native UIs
        /// </summary>
        public void addNativeFans()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addNativeFans");
            this.addBoolean(CPLLCIO.cNativeFans, $"Native Fans", $"Use Drapes as Native Fans in Control4 Fans UI", false, false);

        }

        public void addNativeSensors()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addNativeSensors");
            addBoolean(CPLLCIO.cNativeSensors, $"Native Sensors", $"Use Drapes, Shade, Cover, Fan as Native Sensors in Control4 Sensors UI", false, false);

        }
        public void addNativePools()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addNativePools");
            this.addBoolean(CPLLCIO.cNativePools, $"Native Pools", $"Use Shade, Lighting, Fan Ifeatures in Like a Native Control4 Pool UI", false, false);

        }
        public void addNativePower()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addNativePower");
            this.addBoolean(CPLLCIO.cNativePower, $"Native Power", $"Use as Native Power in Control4 Power UI", false, false);
        }

        public void addNativeSecurity()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addNativeSecuroty");
            this.addBoolean(CPLLCIO.cNativeSecurity, $"Native Security", $"Use as Native Security UI {cControlsTitle} See CPS Control option", false, false);
        }

        public void addListName()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addListName");
            // add a default list quantity
            addString(CPLLCIO.cListName, $"List Name", $"Default for list quantity:{cControlsTitle}", "", false);
        }
        public void addPinCode(bool isRequired = false)
        {
            // add a default list quantity
            addString(CPLLCIO.cPin_Code, $"Pin Code", $"Pin code or Secret for a Plaza server", "", isRequired);
            // This call matches the addNumber overload that takes required and masked, giving
            // value 10, required true and masked false.
            this.addNumber(CPLLCIO.cSecurityMask, $"Pin Digit Mask", $"3/4/5(xxx/xxxx/xxxxx)-1", 10, true, false);
        }
        #endregion

        #region CPLLCIO saved values

        public bool isRestored
        {
            get { return isRestored_; }
            private set { isRestored_ = value; }
        }

        // while holding, stored values are pooled instead of being sent to the controller
        public bool isHolding { get; private set; }

        /// <summary>
        /// From here until releaseSaved, storeSaved and sendLive pool their values, and Update
        /// skips keys that are already pooled.
        /// </summary>
        public void holdSaved()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.holdSaved");
            lock (holdValues)
            {
                isHolding = true;
            }
        }

        public void releaseSaved()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.releaseSaved");
            try
            {
                // The pool is copied and cleared under the lock and sent outside it. isHolding is
                // already false by then, so values stored during the send go straight to a
                // controller.
                List<KeyValuePair<string, DriverEntityValue?>> pending;
                DataDrivenConfigurationController? controller;
                lock (holdValues)
                {
                    isHolding = false;
                    pending = holdValues.ToList();
                    // Prefers the controller recorded when the values were pooled, and falls back
                    // to the current one.
                    controller = holdConfigurationController ?? ConfigurationController;
                    holdValues.Clear();
                }
                // When the pool is empty, nothing is sent.
                if (pending.Count > 0)
                {
                    controller?.NotifyValuesChanged(pending);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"*** SOLNOTECPortableObject.releaseSaved", ex);
            }
        }

        public void addSaved<T>(string key, T start)
        {
            // addData registers a fresh attribute without giving it a value, so the start value is
            // assigned here afterwards.
            this.addData<T>(key, start);
            ((SOLNOTECAttribute<T>)attrs[key]).Value = start;
        }

        /// <summary>
        /// Returns the stored value, or the given default when the key was never added.
        /// </summary>
        public T getSaved<T>(string key, T value)
        {
            return getValue<T>(key, value);
        }

        public void storeSaved<T>(string key, T value, DataDrivenConfigurationController? controller = null)
        {
            try
            {
                SOLNOTECAttribute<T>? attribute = attrs.TryGetValue(key, out var found) ? found as SOLNOTECAttribute<T> : null;
                // An unchanged value is not sent again. object.Equals compares by value, so equal
                // strings or equal boxed numbers count as unchanged.
                if (attribute != null && object.Equals(attribute.Value, value)) return;
                // A key with no attribute, or with an attribute of another generic type, is not
                // stored locally, but it is still sent or pooled below.
                if (attribute != null) attribute.Value = value;

                onConsole?.Invoke($"*** SOLNOTECPortableObject.storeSaved {key} restored={isRestored}");
                // Before the object is restored, only the local attribute changes; nothing is sent
                // or pooled.
                if (!isRestored) return;

                lock (holdValues)
                {
                    if (isHolding)
                    {
                        // A later store for the same key replaces the pooled value, so only the
                        // latest value per key is sent on release.
                        holdValues[key] = SOLNOTECEntityConvert.toValue(value, null);
                        holdConfigurationController = controller ?? ConfigurationController;
                        return;
                    }
                }

                // A caller-supplied controller takes priority over ConfigurationController. When
                // both are null, the value is kept only in the attribute.
                var target = controller ?? ConfigurationController;
                target?.NotifyValuesChanged(new List<KeyValuePair<string, DriverEntityValue?>>
                {
                    new KeyValuePair<string, DriverEntityValue?>(key, SOLNOTECEntityConvert.toValue(value, null))
                });
            }
            catch (Exception ex)
            {
                onException?.Invoke($"*** SOLNOTECPortableObject.storeSaved " + key, ex);
            }
        }

        public void addSaveEnabled()
        {
            // The hidden saved values use ids from the string table. Each addSave* method pairs
            // with the updateSave* method below that uses the same id and type.
            this.addSaved<bool>(StringTable.oc(1434037983), true);
        }
        public void addSavePinCode()
        {
            this.addSaved<string>(StringTable.oc(1434037996), StringTable.oc(1434038009));
        }
        public void addSaveState()
        {
            this.addSaved<bool>(StringTable.oc(1434037774), false);
        }
        public void addSaveAutoClose()
        {
            this.addSaved<long>(StringTable.oc(1434037789), 5L);
        }

        public void updateSaveEnabled(bool state)
        {
            // The update methods go through storeSaved with the default controller, so they follow
            // the holding and restored rules.
            this.storeSaved<bool>(StringTable.oc(1434037983), state, null);
        }
        public void updateSavePinCode(string code)
        {
            this.storeSaved<string>(StringTable.oc(1434037996), code, null);
        }
        public void updateSaveState(bool state)
        {
            this.storeSaved<bool>(StringTable.oc(1434037774), state, null);
        }
        public void updateSaveAutoClose(long units)
        {
            this.storeSaved<long>(StringTable.oc(1434037789), units, null);
        }

        #endregion

        #region CPLLCIO configuration items

        // screen data that was not set up by the driver
        public void addMissingUI(bool home = false, bool room = true, bool click = false, bool feedback = false, bool tile = false)
        {
            // Adds hidden items only for screen ids that addScreen, addClick, addFeedback or
            // addTileOnly have not already defined, so visible items added earlier keep their
            // settings.
            addMissing<bool>(CPLLCIO.cHome, home);
            addMissing<bool>(CPLLCIO.cRoom, room);
            addMissing<bool>(CPLLCIO.cClick, click);
            addMissing<bool>(CPLLCIO.cFeedBack, feedback);
            addMissing<bool>(CPLLCIO.cTileOnly, tile);
        }

        void addMissing<T>(string key, T value)
        {
            // An attribute that already exists under this key is left alone, whatever its type.
            if (!attrs.ContainsKey(key))
            {
                this.addData<T>(key, value);
                // addData registers the attribute without a value, so the default is assigned here.
                ((SOLNOTECAttribute<T>)attrs[key]).Value = value;
            }
        }

        public void addLogin(string username = "", string password = "", string udesc = "Username", string pdesc = "Password", bool required = true)
        {
            // Uses the literal ids "User Name" and "Pass Word" for these two items.
            addString("User Name", "User Name", udesc, username, required, false);
            addString("Pass Word", "Pass Word", pdesc, password, required, false);
            // errorsOn adds to the targets already registered for a kind. Together with
            // establishIP's login fields, a login error would therefore land on all four ids.
            errorsOn($"{cErrLogin}-or-{cErrToken}", "User Name", "Pass Word");
        }

        public void establishLMRequired()
        {
            // The same string-table id names both the step and the message box inside it.
            addStep(StringTable.oc(1434037800));
            addMessageBox(StringTable.oc(1434037800), StringTable.oc(1434037821), StringTable.oc(1434037841));
        }

        public void establishDevelopedBy()
        {
            addStep(StringTable.oc(1434036224));
            addDevelopedBy();
        }

        public void addDevelopedBy()
        {
            // The static Developer text is the description and cIconLink is the value of a
            // non-live link item.
            addURL(StringTable.oc(1434036254), StringTable.oc(1434036264), Developer, cIconLink, "Open SOLNOTEC Device Portal");
        }

        public ConfigurationItemDefinition addBoolean(string id, string title, string description, bool value, bool required = true, bool masked = false)
        {
            attrs[id] = new SOLNOTECAttribute<bool>(id) { Value = value, Changed = false };
            // The boolean is written to the definition as text picked from two string-table
            // entries, and its value type name comes from the string table too.
            string text = (value ? StringTable.oc(1434056161) : StringTable.oc(1434036293)) ?? string.Empty;
            return addItem(id, title, description, text, StringTable.oc(1434036297), "", required, masked);
        }

        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, int min, int max, bool required = true, bool masked = false)
        {
            // A limit of 0 sets no bound. For example, min 0 and max 60 set only MaxValue 60 and
            // leave MinValue untouched.
            attrs[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            // The inner overload registers the attribute again with the same value and adds the
            // item to the current step.
            ConfigurationItemDefinition number = addNumber(id, title, description, value, required, masked);
            if (max != 0) number.MaxValue = max;
            if (min != 0) number.MinValue = min;
            return number;
        }

        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, bool required = true, bool masked = false)
        {
            attrs[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            // The number is written as text with the shared number format and given the numeric
            // value type.
            return addItem(id, title, description, string.Format(StringTable.oc(1434051839), value), StringTable.oc(1434036315), "", required, masked);
        }

        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, string usage)
        {
            attrs[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            // Always required and unmasked, with the given usage context.
            return addItem(id, title, description, string.Format(StringTable.oc(1434051839), value), StringTable.oc(1434036315), usage, true, false);
        }

        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value)
        {
            attrs[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            return addItem(id, title, description, string.Format(StringTable.oc(1434051839), value), StringTable.oc(1434036315), "", true, false);
        }

        public ConfigurationItemDefinition addString(string id, string title, string description, string value, string usage)
        {
            // A null value becomes empty in the attribute, while the definition gets the value as
            // it was passed.
            attrs[id] = new SOLNOTECAttribute<string>(id) { Value = value ?? string.Empty, Changed = false };
            return addItem(id, title, description, value, StringTable.oc(1434036334), usage, true, false);
        }

        public ConfigurationItemDefinition addString(string id, string title, string description, string value, bool required = true, bool secret = false)
        {
            // A null value becomes empty in the attribute. The secret flag goes only to the
            // attribute's isMasked.
            attrs[id] = new SOLNOTECAttribute<string>(id) { isMasked = secret, Value = value ?? string.Empty, Changed = false };
            return addItem(id, title, description, value, StringTable.oc(1434036334), "", required, false);
        }

        public ConfigurationItemDefinition addParameters(string id, string title, string[] names, string example, string value = "", bool required = false)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addParameters {id} {names?.Length}");
            attrs[id] = new SOLNOTECAttribute<string>(id) { Value = value ?? string.Empty, Changed = false };
            // The description lists the numbered parameter names from describeParameters.
            // getParameters reads the stored value back by splitting it on '|'.
            return addItem(id, title, describeParameters(names, example), value, StringTable.oc(1434036334), "", required, false);
        }

        public ConfigurationItemDefinition addList(string id, string title, string description, string value, string[] choices, bool required = true)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addList {id} {value} {choices?.Length}");
            attrs[id] = new SOLNOTECAttribute<string>(id) { Value = value, Changed = false };
            ConfigurationItemDefinition list = addItem(id, title, description, value, StringTable.oc(1434036334), "", required, false);
            // Setting AvailableValues turns the text item into a choice list.
            list.AvailableValues = choices;
            return list;
        }

        public static string describeParameters(string[] names, string example)
        {
            // With null names, count is 0 and both lists below are empty, so only the example part
            // and the fixed end text remain.
            int count = names?.Length ?? 0;
            string numbers = string.Join(StringTable.oc(1434037163), Enumerable.Range(1, count).Select(i => i.ToString()));
            // Positions and names are each joined with their own string-table separator, and the
            // optional example is wrapped in two more fixed parts.
            string labels = string.Join(StringTable.oc(1434037171), Enumerable.Range(1, count).Select(i => names[i - 1]));
            string sample = string.IsNullOrEmpty(example) ? string.Empty : StringTable.oc(1434037178) + example + StringTable.oc(1434037196);
            return numbers + StringTable.oc(1434053843) + labels + sample + StringTable.oc(1434037204);
        }

        public string[] getParameters(string id, int count)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.getParameters {id} {count}");
            // Splits on '|' into at most count parts, so extra bars stay in the last part. For
            // example, "a| b|c" with count 2 gives "a" and "b|c" after trimming.
            string[] parts = getString(id)?.Split(new char[] { '|' }, Math.Max(1, count)) ?? new string[0];
            // The result always has exactly count entries, and missing ones are empty. For
            // example, "a|b" with count 4 gives a, b and two empty strings.
            string[] result = new string[Math.Max(0, count)];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = i < parts.Length ? parts[i].Trim() : string.Empty;
            }
            return result;
        }

        public ConfigurationItemDefinition addData<T>(string id, T value)
        {
            attrs[id] = new SOLNOTECAttribute<T>(id);
            string valueType = StringTable.oc(1434036334);
            string typeName = typeof(T).Name;
            // Maps the runtime name of T to a value type through names from the string table. Any
            // other type keeps the default type set above.
            if (typeName == StringTable.oc(1434037008) || typeName == StringTable.oc(1434037028) || typeName == StringTable.oc(1434037032))
            {
                valueType = StringTable.oc(1434036315);
            }
            else if (typeName == StringTable.oc(1434036297))
            {
                valueType = StringTable.oc(1434036297);
            }
            else if (typeName == StringTable.oc(1434037052))
            {
                valueType = StringTable.oc(1434036315);
            }
            // addHidden registers the attribute again and adds the hidden item to the current
            // step.
            return addHidden<T>(id, value, valueType);
        }

        public ConfigurationItemDefinition addURL(string id, string title, string description, string value, string display)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addURL " + id);
            // Link items are never required and use a fixed usage context. The display text is
            // what shows in place of the value.
            ConfigurationItemDefinition url = addItem(id, title, description, value, StringTable.oc(1434036334), StringTable.oc(1434037073), false, false);
            url.CurrentValueDisplayOverride = display;
            return url;
        }

        public ConfigurationItemDefinition addURL(string id, string title, string description, string value, string display, bool live)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addURL {id} live={live}");
            if (!live)
            {
                return addURL(id, title, description, value, display);
            }
            // A live link's value is a reference to its companion liveKey(id) item, built from two
            // fixed string-table parts. The real text is kept as a hidden saved string, and
            // sendLive later sends both ids.
            ConfigurationItemDefinition url = addURL(id, title, description, StringTable.oc(1434036869) + liveKey(id) + StringTable.oc(1434036877), display);
            this.addSaved<string>(liveKey(id), value ?? string.Empty);
            // Registering the id lets setLive, resendLive and sendLive handle this item.
            liveIds.Add(id);
            return url;
        }

        public ConfigurationItemDefinition addDisplay(string id, string title, string description, string value)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.addDisplay " + id);
            // Uses the same live scheme as the live addURL overload, but as a plain optional text
            // item.
            ConfigurationItemDefinition display = addItem(id, title, description, StringTable.oc(1434036869) + liveKey(id) + StringTable.oc(1434036877), StringTable.oc(1434036334), "", false, false);
            this.addSaved<string>(liveKey(id), value ?? string.Empty);
            liveIds.Add(id);
            return display;
        }

        public static string liveKey(string id)
        {
            // Appends a fixed string-table suffix to the id. The result names the hidden item that
            // holds the live text.
            return id + StringTable.oc(1434042644);
        }

        public void resendLive()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.resendLive {liveIds.Count}");
            // When no live items exist, there is nothing to resend and no timer is started.
            if (liveIds.Count == 0) return;
            lock (liveIds)
            {
                // Any pending timer is disposed before a new one is created, so only the latest
                // schedule remains.
                liveTimer?.Dispose();
                // The timer calls rebuildLive, which sends only once a controller is set.
                liveTimer = new SOLNOTECTimer(rebuildLive, 1d, false, false);
            }
        }

        void rebuildLive()
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.rebuildLive {liveIds.Count}");
            try
            {
                // Skips quietly until a controller exists. Setting ConfigurationController calls
                // this method again.
                if (myConfigurationController == null || liveIds.Count == 0) return;
                sendLive();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"*** SOLNOTECPortableObject.rebuildLive", ex);
            }
        }

        // sends the live values - a second caller only flags another round for the running sender
        void sendLive()
        {
            lock (liveIds)
            {
                // The flag is raised before trying the gate. A caller that finds the gate busy
                // leaves its request to the thread that already holds it.
                rediscover = true;
            }
            bool again;
            do
            {
                // TryEnter does not wait. If another thread is sending, this call returns, and
                // that thread's loop picks up the raised flag.
                if (!Monitor.TryEnter(liveObject)) return;
                try
                {
                    while (true)
                    {
                        var pending = new List<KeyValuePair<string, DriverEntityValue?>>();
                        lock (liveIds)
                        {
                            // The inner loop runs until no new request has come in since the last
                            // snapshot.
                            if (!rediscover) break;
                            rediscover = false;
                            foreach (var id in liveIds)
                            {
                                // Each live item is sent under both its hidden liveKey and its own
                                // id, carrying the same text.
                                var live = new DriverEntityValue(getValue<string>(liveKey(id), string.Empty) ?? string.Empty);
                                pending.Add(new KeyValuePair<string, DriverEntityValue?>(liveKey(id), live));
                                pending.Add(new KeyValuePair<string, DriverEntityValue?>(id, live));
                            }
                        }

                        bool held = false;
                        lock (holdValues)
                        {
                            // While holding, the batch is pooled and the current controller is
                            // recorded for releaseSaved.
                            if (isHolding)
                            {
                                foreach (var item in pending)
                                {
                                    holdValues[item.Key] = item.Value;
                                }
                                holdConfigurationController = myConfigurationController;
                                held = true;
                            }
                        }
                        if (!held)
                        {
                            // Sent outside the liveIds lock, so setLive can record new values and
                            // raise the flag during the send.
                            myConfigurationController?.NotifyValuesChanged(pending);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(liveObject);
                }
                // Checked after the gate is released. A request raised between the final break and
                // Monitor.Exit would have found the gate busy, so the outer loop tries again to
                // send it.
                lock (liveIds)
                {
                    again = rediscover;
                }
            } while (again);
        }

        public void setLive(string id, string value)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.setLive {id}={value}");
            try
            {
                lock (liveIds)
                {
                    SOLNOTECAttribute<string>? attribute = attrs.TryGetValue(liveKey(id), out var found) ? found as SOLNOTECAttribute<string> : null;
                    // Returns without sending when the id is unknown, or when the text matches the
                    // current value and the id has been sent before. The first setLive for an id
                    // always sends, even when the text is unchanged.
                    if (attribute == null || attribute.Value == (value ?? string.Empty) && liveSent.Contains(id)) return;
                    attribute.Value = value ?? string.Empty;
                    liveSent.Add(id);
                }
                // Sending happens outside the lock, because sendLive takes that lock itself.
                sendLive();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"*** SOLNOTECPortableObject.setLive " + id, ex);
            }
        }

        public ConfigurationItemDefinition addMessageBox(string id, string title, string description)
        {
            // A message item sets only id, title, description and an empty usage context. No
            // value, type or required flag is set here.
            var message = new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = description,
                UsageContext = "",
            };
            return addItem(message);
        }

        ConfigurationItemDefinition addItem(string id, string title, string description, string value, string valueType, string usage, bool required, bool masked)
        {
            // Every item built here is persistent and uses the value as both its default and its
            // current value.
            var item = new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = description,
                Persistent = true,
                Required = required,
                DefaultValue = value,
                CurrentValue = value,
                UsageContext = usage,
                ValueType = valueType,
                Masked = masked,
            };
            return addItem(item);
        }

        ConfigurationItemDefinition addHidden<T>(string id, T value, string valueType)
        {
            attrs[id] = new SOLNOTECAttribute<T>(id);
            // Hidden items carry their value as invariant-culture text, so 2.5 becomes "2.5" and
            // true becomes "True". They have an empty title and description and are never
            // required.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            var item = new ConfigurationItemDefinition
            {
                Id = id,
                Title = string.Empty,
                Description = string.Empty,
                Persistent = true,
                Required = false,
                DefaultValue = text,
                CurrentValue = text,
                UsageContext = StringTable.oc(1434036757),
                ValueType = valueType,
            };
            return addItem(item);
        }

        ConfigurationItemDefinition addSerial(string id, string title, long value, string usage, bool persistent, bool readOnly, string[] choices)
        {
            // The persistent flag also sets Required, so a serial item is required exactly when it
            // is persistent.
            attrs[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            var item = new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = title,
                Persistent = persistent,
                Required = persistent,
                DefaultValue = string.Format(StringTable.oc(1434051839), value),
                CurrentValue = string.Format(StringTable.oc(1434051839), value),
                ReadOnly = readOnly,
                UsageContext = usage,
                ValueType = StringTable.oc(1434036315),
                AvailableValues = choices,
            };
            return addItem(item);
        }

        ConfigurationItemDefinition addSerial(string id, string title, string value, string usage, bool persistent, bool readOnly, string[] choices)
        {
            // The string overload keeps the value text unchanged and uses the text value type.
            attrs[id] = new SOLNOTECAttribute<string>(id) { Value = value ?? string.Empty, Changed = false };
            var item = new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = title,
                Persistent = persistent,
                Required = persistent,
                DefaultValue = value,
                CurrentValue = value,
                ReadOnly = readOnly,
                UsageContext = usage,
                ValueType = StringTable.oc(1434036334),
                AvailableValues = choices,
            };
            return addItem(item);
        }

        // every item goes into the definition and into the last step
        ConfigurationItemDefinition addItem(ConfigurationItemDefinition item)
        {
            // Needs at least one step from addStep. The item goes into the flat Items list, and
            // its id is listed in the last step.
            def.Items.Add(item);
            def.Steps[def.Steps.Count - 1].Items.Add(item.Id);
            return item;
        }

        #endregion

        #region CPLLCIO errors

        public void errorsOn(string kind, params string[] options)
        {
            onConsole?.Invoke($"*** SOLNOTECPortableObject.errorsOn " + kind + " " + string.Join(",", options ?? new string[0]));
            // Targets build up per kind without duplicates. Calling again with the same kind adds
            // to the existing list instead of replacing it, and a null options array only creates
            // the kind.
            if (!errorKinds.TryGetValue(kind, out var targets))
            {
                errorKinds[kind] = targets = new List<string>();
            }
            foreach (var option in options ?? new string[0])
            {
                if (!targets.Contains(option)) targets.Add(option);
            }
        }

        public static void invalidIPAddress(Dictionary<string, string> errors, CPLLCIO? io = null)
        {
            // With no io, or an io that never registered this kind, the error is keyed by the kind
            // itself.
            addErrors(errors, io, cErrAddress, StringTable.oc(1434036794));
        }

        public static void invalidUsernamePassword(Dictionary<string, string> errors, CPLLCIO? io = null)
        {
            // The kind here is "username-or-token", the same kind that establishIP and addLogin
            // register targets for.
            addErrors(errors, io, $"{cErrLogin}-or-{cErrToken}", StringTable.oc(1434036817));
        }

        public static void invalidToken(Dictionary<string, string> errors, CPLLCIO? io = null)
        {
            // The token and URL kinds come from the string table, so they map to targets only if
            // errorsOn was called with the same string.
            addErrors(errors, io, StringTable.oc(1434036862), StringTable.oc(1434039682));
        }

        public static void invalidURL(Dictionary<string, string> errors, CPLLCIO? io = null)
        {
            addErrors(errors, io, StringTable.oc(1434039710), StringTable.oc(1434039716));
        }

        static void addErrors(Dictionary<string, string> errors, CPLLCIO? io, string kind, string message)
        {
            List<string>? targets = null;
            // A kind registered with an empty target list also falls back to using the kind as the
            // key.
            if (io == null || !io.errorKinds.TryGetValue(kind, out targets) || targets.Count == 0)
            {
                targets = new List<string> { kind };
            }
            foreach (var key in targets)
            {
                // The first message for a key wins, and later errors for the same key are ignored.
                if (!errors.ContainsKey(key)) errors.Add(key, message);
            }
        }

        #endregion

        #region CPLLCIO static helpers

        public static void fillIn(List<ConfigurationItemDefinition> items)
        {
            try
            {
                // Overrides the default and current values with FillIns parameters of the running
                // assembly. Items with no parameter, or an empty one, keep their values.
                lastfillIn = items;
                var fillIns = new FillIns(Assembly.GetExecutingAssembly(), string.Empty);
                foreach (var item in items)
                {
                    string value = fillIns.getParameter(item.Id, string.Empty);
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Find looks the item up again by id, so it updates the first item that
                        // carries this id.
                        ConfigurationItemDefinition found = items.Find(x => x.Id == item.Id);
                        found.DefaultValue = value;
                        found.CurrentValue = value;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. Items processed before the error keep their new
                // values.
                ErrorLog.Error("*** CPLLCIO.fillIn " + ex.Message);
                if (isTesting())
                {
                    CrestronConsole.PrintLine("*** CPLLCIO.fillIn " + ex.StackTrace);
                }
            }
        }

        public static void ForceValue(List<ConfigurationItemDefinition> items, string key, string value)
        {
            // Sets both the current and the default value. An unknown key changes nothing.
            ConfigurationItemDefinition found = items.Find(x => x.Id == key);
            if (found == null) return;
            found.CurrentValue = value;
            found.DefaultValue = value;
        }

        public static void SaveValue(DataDrivenConfigurationController controller, string key, string value = "")
        {
            try
            {
                // Sends one string value straight to the given controller, bypassing the holding
                // and restored rules. Errors are only printed to the console.
                var values = new List<KeyValuePair<string, DriverEntityValue?>>
                {
                    new KeyValuePair<string, DriverEntityValue?>(key, new DriverEntityValue(value))
                };
                controller.NotifyValuesChanged(values);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("*** CPLLCIO.SaveValue " + key + " " + ex.Message);
            }
        }

        public static DriverEntityAvailableValue CreateAvailableValue(string key, string value)
        {
            // The value serves as both parts of the localized string.
            var text = new DriverEntityLocalizedString(value, value);
            return new DriverEntityAvailableValue(key, text, false);
        }

        public static bool isTesting()
        {
            try
            {
                // Returns true when a file exists whose name is the assembly's simple name placed
                // between two fixed string-table parts. Any error returns false.
                string[] parts = Assembly.GetExecutingAssembly().FullName.Split(new char[] { ',' });
                return new FileInfo(StringTable.oc(1434039779) + parts[0] + StringTable.oc(1434056895)).Exists;
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("*** CPLLCIO.isTesting " + ex.Message);
                CrestronConsole.PrintLine("*** CPLLCIO.isTesting " + ex.StackTrace);
            }
            return false;
        }

        #endregion

        #region CPLLCIO values

        public T getValue<T>(string key, T defaultTo)
        {
            if (attrs.ContainsKey(key))
            {
                // With the key present, the attribute must be a SOLNOTECAttribute<T> or the cast
                // throws. With the key absent, defaultTo is returned.
                return (T)Convert.ChangeType(((SOLNOTECAttribute<T>)attrs[key]).Value, typeof(T));
            }
            return (T)Convert.ChangeType(defaultTo, typeof(T));
        }

        public string getString(string key)
        {
            if (!attrs.ContainsKey(key)) return string.Empty;
            // Throws InvalidCastException when the id holds an attribute that is not a string
            // attribute.
            return ((SOLNOTECAttribute<string>)attrs[key]).Value;
        }

        public long getLong(string key)
        {
            if (!attrs.ContainsKey(key)) return 0L;
            // Numbers added through addNumber or addSerial are kept as long attributes, so this
            // method reads them. An unknown id gives 0.
            return ((SOLNOTECAttribute<long>)attrs[key]).Value;
        }

        public bool getBool(string key)
        {
            // An unknown id reads as false.
            return attrs.ContainsKey(key) && ((SOLNOTECAttribute<bool>)attrs[key]).Value;
        }

        public double getDouble(string key)
        {
            if (!attrs.ContainsKey(key)) return 0d;
            // An unknown id gives 0, and an id holding an attribute of another type throws.
            return ((SOLNOTECAttribute<double>)attrs[key]).Value;
        }

        #endregion

    }
}

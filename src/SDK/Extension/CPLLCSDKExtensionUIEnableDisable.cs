/*
 * The switch that enables or disables a device entity. Its state is kept as a saved
 * configuration value, shown as a property, set by an action, told as an on/off event, and handed
 * to the entity through onValueChanged.
 */
using System;
using SOLNOTEC.SDK;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUIBase
    {
        public Action<bool> onValueChanged;

        /// <summary>
        /// Starts at true, the same default the saved value uses, so an entity with nothing saved
        /// is enabled.
        /// </summary>
        private bool state = true;
        private SOLNOTECChangeEvent changeEvent;

        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string name, int order) : base(owner, name, order)
        {
        }

        public bool State { get { return state; } }

        /// <summary>
        /// A name of "Zone" gives the saved item "Zone.enabled", the property "ZoneState", the
        /// action "ZoneSet" and the events "ZoneEnabled" and "ZoneDisabled".
        /// </summary>
        public string SavedKey { get { return name + ".enabled"; } }
        public string PropertyKey { get { return name + "State"; } }
        public string ActionKey { get { return name + "Set"; } }
        public string EnabledEvent { get { return name + "Enabled"; } }
        public string DisabledEvent { get { return name + "Disabled"; } }

        public override void establishAttributes()
        {
            owner.io.addSaved<bool>(SavedKey, true);
        }

        public override void retrieveAttributes()
        {
            state = owner.io.getSaved<bool>(SavedKey, true);
        }

        public override void establishProperties()
        {
            establish(PropertyKey, state);
        }

        /// <summary>The action sets the state it is given, or turns the switch over.</summary>
        public override void establishActions()
        {
            SOLNOTECAction.WithParameter(owner, ActionKey, "enabled").onExecuted = (args, data) =>
            {
                // A missing "enabled" parameter, or one that does not hold a bool, turns the
                // switch over instead.
                setState(argument(data, "enabled", out bool value) ? value : !state);
            };
        }

        public override void establishEvents()
        {
            // Both events are withdrawn on every pass and made again only when the settings have
            // events; otherwise changeEvent stays null and setState tells no event.
            SOLNOTECEvent.Remove(owner, EnabledEvent);
            SOLNOTECEvent.Remove(owner, DisabledEvent);
            changeEvent = null;
            if (!owner.Settings.hasEvents) return;
            changeEvent = new SOLNOTECChangeEvent(owner, EnabledEvent, "Enabled", DisabledEvent, "Disabled") { onConsole = onConsole, onException = onException };
        }

        public override void initializeUI()
        {
            publish(PropertyKey, state);
        }

        public override string createUI(int indent)
        {
            return CPLLCSDKUIX.pad(indent) + string.Format("<input type=\"checkbox\" data-property=\"{0}\" data-action=\"{1}\"/>\n", PropertyKey, ActionKey);
        }

        public void setState(bool value)
        {
            try
            {
                // Setting the state it already has does nothing: no save, property, event or
                // callback.
                if (value == state) return;
                // The field changes first; if a later step throws, the new state stays, the
                // remaining steps are skipped, and the exception goes to report.
                state = value;
                onConsole?.Invoke("EnableDisable " + name + " " + value);
                owner.io?.storeSaved(SavedKey, value);
                publish(PropertyKey, value);
                changeEvent?.Update(value);
                onValueChanged?.Invoke(value);
            }
            catch (Exception ex)
            {
                report("setState", ex);
            }
        }
    }
}

/*
 * The on/off toggle of a relay entity: on is the close state, off the open state. Its value
 * follows the device through setValue and Value; a press through the action (refused while the
 * PIN lock is in force) turns it over, and hands the new value to the entity through
 * onValueChanged. Every change shows the state's display and feedback through onStateChanged.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIToggle : CPLLCSDKExtensionUIBase
    {
        public Action onButtonPressed;
        public Action<string, string> onStateChanged;
        public Action<bool> onValueChanged;

        public const string PropertyKey = "ToggleState";
        public const string LabelKey = "ToggleLabel";
        public const string ActionKey = "Toggle";
        public const string OnEvent = "ToggleOn";
        public const string OffEvent = "ToggleOff";

        private readonly SOLNOTECRelayDevice device;
        private readonly CPLLCSDKDeviceSettings settings;
        private readonly CPLLCSDKUIXButton close;
        private readonly CPLLCSDKUIXButton open;
        // a press only asks the device; the value waits for the device's feedback
        private readonly bool feedbackOnly;
        private bool value;
        private SOLNOTECChangeEvent changeEvent;

        public CPLLCSDKExtensionUIToggle(ICPLLCOwner owner, SOLNOTECRelayDevice device, CPLLCSDKDeviceSettings settings, int order, CPLLCSDKUIXButton close, CPLLCSDKUIXButton open, bool feedbackOnly)
            : base(owner, "Toggle", order)
        {
            this.device = device;
            this.settings = settings;
            this.close = close ?? new CPLLCSDKUIXButton();
            this.open = open ?? new CPLLCSDKUIXButton();
            this.feedbackOnly = feedbackOnly;
        }

        public bool Value
        {
            get { return value; }
            set { setValue(value); }
        }

        /// <summary>The device's state; the device is not commanded, and updateUI shows it.</summary>
        public void setValue(bool state)
        {
            value = state;
        }

        /// <summary>The feedback text of the state: the configured feedback, else the button's text.</summary>
        public string getFB()
        {
            var feedback = CPLLCSDKUIX.cleanIt(value ? settings.uiCloseFeedback : settings.uiOpenFeedback).Trim();
            return feedback.Length > 0 ? feedback : getLabel();
        }

        public string getLabel()
        {
            return (value ? close.text : open.text) ?? string.Empty;
        }

        public override void establishAttributes()
        {
            if (!(settings.hasUi && settings.promptFields)) return;
            owner.io.addControlsClose(close.icon, close.text, close.uiText, settings.uiCloseFeedback);
            owner.io.addControlsOpen(open.icon, open.text, open.uiText, settings.uiOpenFeedback);
        }

        /// <summary>The installer's icons, commands and feedback texts, where given.</summary>
        public override void retrieveAttributes()
        {
            if (!(settings.hasUi && settings.promptFields)) return;
            var io = owner.io;
            close.icon = settings.iconClose = pick(io.getString(CPLLCIO.cControlsClose), close.icon);
            close.uiText = settings.uiClose = pick(io.getString(CPLLCIO.cControlsCloseUI), close.uiText);
            settings.uiCloseFeedback = pick(io.getString(CPLLCIO.cControlsCloseFeedback), settings.uiCloseFeedback);
            open.icon = settings.iconOpen = pick(io.getString(CPLLCIO.cControlsOpen), open.icon);
            open.uiText = settings.uiOpen = pick(io.getString(CPLLCIO.cControlsOpenUI), open.uiText);
            settings.uiOpenFeedback = pick(io.getString(CPLLCIO.cControlsOpenFeedback), settings.uiOpenFeedback);
        }

        private static string pick(string configured, string current)
        {
            return string.IsNullOrWhiteSpace(configured) ? current : configured.Trim();
        }

        public override void establishProperties()
        {
            establish(PropertyKey, value);
            establish(LabelKey, getLabel());
        }

        /// <summary>The press action, when the entity offers actions: it sets the state given, or turns it over.</summary>
        public override void establishActions()
        {
            SOLNOTECAction.Remove(owner, ActionKey);
            if (!settings.hasActions) return;
            SOLNOTECAction.WithParameter(owner, ActionKey, "state").onExecuted = (args, data) =>
            {
                press(argument(data, "state", out bool state) ? state : !value);
            };
        }

        public override void establishEvents()
        {
            SOLNOTECEvent.Remove(owner, OnEvent);
            SOLNOTECEvent.Remove(owner, OffEvent);
            changeEvent = new SOLNOTECChangeEvent(owner, OnEvent, friendlyName(settings.coverType, close.text), OffEvent, friendlyName(settings.coverType, open.text))
            {
                onConsole = onConsole,
                onException = onException
            };
        }

        /// <summary>A press of the user; refused while the PIN lock is in force.</summary>
        public bool press(bool state)
        {
            try
            {
                if (settings.hasPin) return false;
                onButtonPressed?.Invoke();
                if (!feedbackOnly) value = state;
                onValueChanged?.Invoke(state);
                updateUI();
                return true;
            }
            catch (Exception ex)
            {
                report("press", ex);
                return false;
            }
        }

        public override void initializeUI()
        {
            updateUI();
        }

        public void resetUi()
        {
            updateUI();
        }

        public void updateUI()
        {
            publish(PropertyKey, value);
            publish(LabelKey, getLabel());
            changeEvent?.Update(value);
            onStateChanged?.Invoke(value ? close.uiText : open.uiText, getFB());
        }

        public override string createUI(int indent)
        {
            return CPLLCSDKUIX.pad(indent) + string.Format("<button class=\"toggle\" data-property=\"{0}\" data-label=\"{1}\" data-action=\"{2}\" data-device=\"{3}\"></button>\n",
                PropertyKey, LabelKey, settings.hasActions ? ActionKey : string.Empty, CPLLCSDKUIX.attr(device?.Name));
        }
    }
}

/*
 * One button on a device entity's page. Its text, icon and whether it can be pressed are
 * properties; the press action runs onButtonPressed while the button is active. Unless the button
 * says otherwise, the installer can change its text.
 */
using System;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButton : CPLLCSDKExtensionUIBase
    {
        public Action onButtonPressed;

        private readonly CPLLCSDKUIXButton button;

        /// <summary>
        /// The name falls back to "Button" plus the letters and digits of the button's text, so a
        /// null name with text "Open Door" gives "ButtonOpenDoor", and with no button or text just
        /// "Button". A null button is replaced by a new one, so later members never check for null.
        /// </summary>
        public CPLLCSDKExtensionUIButton(ICPLLCOwner owner, string name, int order, CPLLCSDKUIXButton button)
            : base(owner, name ?? "Button" + keyOf(button?.text), order)
        {
            this.button = button ?? new CPLLCSDKUIXButton();
        }

        public CPLLCSDKUIXButton Value { get { return button; } }

        /// <summary>
        /// Every key is built from the name: a name of "Gate" gives the action "Gate" and the
        /// properties "GateText", "GateIcon" and "GateEnabled".
        /// </summary>
        public string ActionKey { get { return name; } }
        public string TextKey { get { return name + "Text"; } }
        public string IconKey { get { return name + "Icon"; } }
        public string EnabledKey { get { return name + "Enabled"; } }

        public override void establishAttributes()
        {
            // With noAttributes the text item is neither added nor read back, so the installer
            // cannot change the text.
            if (button.noAttributes) return;
            owner.io.addString(TextKey, button.text, "Text of the button", button.text, false, false);
        }

        public override void retrieveAttributes()
        {
            if (button.noAttributes) return;
            var text = owner.io.getString(TextKey);
            // A blank or whitespace value keeps the current text; any other value is trimmed
            // before it is taken.
            if (!string.IsNullOrWhiteSpace(text)) button.text = text.Trim();
        }

        public override void establishProperties()
        {
            establish(TextKey, button.text);
            establish(IconKey, button.icon);
            establish(EnabledKey, button.active);
        }

        public override void establishActions()
        {
            // The action is removed before it is made again, so a button without an action keeps
            // none from an earlier pass.
            SOLNOTECAction.Remove(owner, ActionKey);
            if (!button.hasAction) return;
            SOLNOTECAction.UI(owner, ActionKey).onExecuted = (args, data) => press();
        }

        /// <summary>A press; refused while the button is not active.</summary>
        public bool press()
        {
            // The result tells only whether the press was taken: an exception from onButtonPressed
            // is reported and the press still returns true.
            if (!button.active) return false;
            try
            {
                onButtonPressed?.Invoke();
            }
            catch (Exception ex)
            {
                report("press", ex);
            }
            return true;
        }

        public override void initializeUI()
        {
            updateUI(button.text, button.icon, true, button.active);
        }

        public void updateUI(string text, string icon, bool visible, bool enabled)
        {
            button.text = text ?? string.Empty;
            button.icon = icon ?? string.Empty;
            // A hidden button counts as inactive, so updateUI(text, icon, false, true) makes press
            // refuse.
            button.active = visible && enabled;
            // publish sets only properties that already exist, so before establishProperties these
            // calls change the button's fields alone.
            publish(TextKey, button.text);
            publish(IconKey, button.icon);
            publish(EnabledKey, button.active);
        }

        public override string createUI(int indent)
        {
            return CPLLCSDKUIX.pad(indent) + string.Format("<button data-action=\"{0}\" data-text=\"{1}\" data-icon=\"{2}\" data-enabled=\"{3}\"></button>\n",
                ActionKey, TextKey, IconKey, EnabledKey);
        }
    }
}

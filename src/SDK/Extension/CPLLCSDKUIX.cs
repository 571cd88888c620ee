/*
 * The pieces of an entity's page: its header (where the device shows and how a click, a tile and
 * a PIN behave), pages, groups of controls and buttons, and the buttons a device offers for its
 * close and open states. Each piece is an HTML fragment; the entities put them together.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>One button of a page: its text, the state it sets and its icon.</summary>
    public class CPLLCSDKUIXButton
    {
        public string text = string.Empty;
        public string uiText = string.Empty;
        public string icon = string.Empty;
        public bool active;
        public bool hasAction;
        public bool noAttributes;
    }

    public static class CPLLCSDKUIX
    {
        public static CPLLCSDKUIXButton closeButton(CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton { text = settings.textClose, uiText = settings.uiClose, icon = settings.iconClose, active = settings.hasClose, hasAction = settings.hasActions };
        }

        public static CPLLCSDKUIXButton openButton(CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton { text = settings.textOpen, uiText = settings.uiOpen, icon = settings.iconOpen, active = settings.hasOpen, hasAction = settings.hasActions };
        }

        public static string uiHeader(bool home, bool room, bool click = false, bool tileOnly = false, bool pin = false)
        {
            return string.Format("<div class=\"cpllc\" data-home=\"{0}\" data-room=\"{1}\" data-click=\"{2}\" data-tile-only=\"{3}\" data-pin=\"{4}\">\n",
                flag(home), flag(room), flag(click), flag(tileOnly), flag(pin));
        }

        public static string uiFooter(string extra = "")
        {
            return (extra ?? string.Empty) + "</div>\n";
        }

        public static string uiPageBegin(string name, bool scroll = false)
        {
            return string.Format("  <section class=\"page\" data-name=\"{0}\" data-scroll=\"{1}\">\n", attr(name), flag(scroll));
        }

        public static string uiPageEnd()
        {
            return "  </section>\n";
        }

        public static string uiButtonGroupBegin(string name, int indent)
        {
            return pad(indent) + string.Format("<div class=\"buttons\" data-name=\"{0}\">\n", attr(name));
        }

        public static string uiButtonGroupBegin(int indent)
        {
            return pad(indent) + "<div class=\"buttons\">\n";
        }

        public static string uiButtonGroupEnd(int indent)
        {
            return pad(indent) + "</div>\n";
        }

        public static string uiControlGroupBegin(string name, int indent)
        {
            return pad(indent) + string.Format("<fieldset class=\"controls\" data-name=\"{0}\">\n", attr(name));
        }

        public static string uiControlGroupEnd(int indent)
        {
            return pad(indent) + "</fieldset>\n";
        }

        /// <summary>A page's text as plain text: tags dropped and entities decoded.</summary>
        public static string cleanIt(string text)
        {
            return WebUtility.HtmlDecode(Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty));
        }

        internal static string pad(int indent)
        {
            return new string(' ', Math.Max(0, indent));
        }

        internal static string attr(string text)
        {
            return WebUtility.HtmlEncode(text ?? string.Empty);
        }

        static string flag(bool value)
        {
            return value ? "true" : "false";
        }
    }
}

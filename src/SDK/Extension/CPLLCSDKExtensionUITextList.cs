/*
 * Lines of text on a device entity's page: one property a line, named after the list and the
 * line's number from 0. setLines fills them in order and clears the rest.
 */
using System.Collections.Generic;
using System.Text;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Shows a fixed number of text lines on an entity page, each as its own property.
    /// establishProperties creates every slot empty, setLines copies the given text and publishes
    /// one value per slot, and createUI emits one paragraph per slot bound to the same keys. The
    /// stored copy lets initializeUI publish the last text again.
    /// </summary>
    public class CPLLCSDKExtensionUITextList : CPLLCSDKExtensionUIBase
    {
        private readonly int lines;
        private readonly bool showTitle;
        private readonly bool framed;
        private List<string> current = new List<string>();

        public CPLLCSDKExtensionUITextList(ICPLLCOwner owner, string name, int order, int lines, bool showTitle = false, bool framed = false) : base(owner, name, order)
        {
            this.lines = lines;
            this.showTitle = showTitle;
            this.framed = framed;
        }

        public string LineKey(int index)
        {
            // The index is appended with no separator, so a list named "HVAC" has the keys
            // "HVAC0", "HVAC1" and so on.
            return name + index;
        }

        public IReadOnlyList<string> Lines { get { return current; } }

        public override void establishProperties()
        {
            for (int i = 0; i < lines; i++) establish(LineKey(i), string.Empty);
        }

        public void setLines(List<string> text)
        {
            // Takes a copy, so later changes to the caller's list do not alter Lines; null becomes
            // an empty list.
            current = new List<string>(text ?? new List<string>());
            // The loop runs over the slots, not over the text. With 3 lines and ["a"], it
            // publishes "a", "" and "". Entries past the slot count stay in Lines but are not
            // shown, and null entries publish as empty.
            for (int i = 0; i < lines; i++)
            {
                publish(LineKey(i), i < current.Count ? current[i] ?? string.Empty : string.Empty);
            }
        }

        public override void initializeUI()
        {
            setLines(current);
        }

        public override string createUI(int indent)
        {
            var html = new StringBuilder();
            html.Append(CPLLCSDKUIX.pad(indent)).AppendFormat("<div class=\"text{0}\">\n", framed ? " framed" : string.Empty);
            // The title is the list's name, HTML-encoded.
            if (showTitle) html.Append(CPLLCSDKUIX.pad(indent + 3)).AppendFormat("<h3>{0}</h3>\n", CPLLCSDKUIX.attr(name));
            for (int i = 0; i < lines; i++)
            {
                html.Append(CPLLCSDKUIX.pad(indent + 3)).AppendFormat("<p data-property=\"{0}\"></p>\n", LineKey(i));
            }
            html.Append(CPLLCSDKUIX.pad(indent)).Append("</div>\n");
            return html.ToString();
        }
    }
}

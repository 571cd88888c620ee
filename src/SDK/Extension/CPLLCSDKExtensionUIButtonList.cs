/*
 * A list of buttons on a device entity's page. The rows come from the installer (one item a
 * row, its parameters joined by '|': label first, then icon) or from the device through
 * setItems. A press through the action, or press(), hands the row's index to onButtonPressed
 * (and to onButtonRepeat when the list repeats); the device tells which row is current through
 * showCurrent or pressedAtDevice, and the current row's label and icon go out through
 * onStateChanged. The current row is kept as a saved value, and restore() presses it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList : CPLLCSDKExtensionUIBase
    {
        public Action<int> onButtonPressed;
        public Action<int, int> onButtonRepeat;
        public Action<string, string> onStateChanged;

        public string[] Parameters = { "Label", "Icon" };
        public string Example = string.Empty;
        public bool fromDevice;
        public bool hasKeys;
        public int Repeat;
        public string RepeatName = string.Empty;

        protected readonly string coverType;
        protected readonly string item;
        protected readonly int number;
        protected readonly object gate = new object();
        protected List<string[]> values = new List<string[]>();
        protected List<string> keys = new List<string>();
        protected int current = -1;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int order, string item, int number) : base(owner, item, order)
        {
            this.coverType = coverType;
            this.item = item;
            this.number = Math.Max(0, number);
        }

        public List<string[]> Values { get { lock (gate) return values; } }
        public int Count { get { lock (gate) return values.Count; } }
        public int Selected { get { lock (gate) return current; } }

        public string ItemKey(int index) { return item + (index + 1); }
        public string SavedKey { get { return item + ".current"; } }
        public string ActionKey { get { return item + "Press"; } }
        public string PropertyKey { get { return item + "Current"; } }
        public string EventKey(int index) { return item + "Button" + (index + 1); }

        /// <summary>An item a row, unless the rows come from the device; the current row is saved.</summary>
        public override void establishAttributes()
        {
            var io = owner.io;
            if (!fromDevice)
            {
                for (int i = 0; i < number; i++)
                {
                    io.addParameters(ItemKey(i), friendlyName(coverType, "Button " + (i + 1)), Parameters, Example, string.Empty, false);
                }
            }
            io.addSaved<long>(SavedKey, -1L);
        }

        /// <summary>The installer's rows, each with a label; empty items are left out.</summary>
        public override void retrieveAttributes()
        {
            if (fromDevice) return;
            var rows = new List<string[]>();
            int count = Math.Max(2, Parameters?.Length ?? 0);
            for (int i = 0; i < number; i++)
            {
                var row = owner.io.getParameters(ItemKey(i), count);
                if (row.Length > 0 && row[0].Length > 0) rows.Add(row);
            }
            setItems(rows, null);
        }

        public void setItems(IEnumerable<string[]> items, IEnumerable<string> itemKeys)
        {
            lock (gate)
            {
                values = (items ?? Enumerable.Empty<string[]>()).Select(r => r ?? new string[0]).ToList();
                keys = (itemKeys ?? Enumerable.Empty<string>()).ToList();
                if (current >= values.Count) current = -1;
            }
        }

        public override void establishProperties()
        {
            establish(PropertyKey, (long)Selected);
        }

        /// <summary>The press action takes the row's index.</summary>
        public override void establishActions()
        {
            SOLNOTECAction.WithParameter(owner, ActionKey, "index").onExecuted = (args, data) =>
            {
                if (argument(data, "index", out long index)) press((int)index);
            };
        }

        public override void establishEvents()
        {
            for (int i = 0; i < Math.Max(number, Count); i++) SOLNOTECEvent.Remove(owner, EventKey(i));
            var rows = Values;
            for (int i = 0; i < rows.Count; i++)
            {
                owner.Events[EventKey(i)] = new SOLNOTECEvent(owner, EventKey(i), label(rows[i]), true);
            }
        }

        public override void initializeUI()
        {
            publish(PropertyKey, (long)Selected);
        }

        /// <summary>A press of a row: the device is asked, the row's event told, and the row saved.</summary>
        public virtual void press(int index)
        {
            if (index < 0 || index >= Count) return;
            try
            {
                onButtonPressed?.Invoke(index);
                if (Repeat > 0) onButtonRepeat?.Invoke(index, Repeat);
                if (owner.Events.TryGetValue(EventKey(index), out var evt)) evt.Trigger();
                owner.io?.storeSaved<long>(SavedKey, index);
            }
            catch (Exception ex)
            {
                report("press", ex);
            }
        }

        /// <summary>The device pressed a row itself: it becomes the current row.</summary>
        public void pressedAtDevice(int index)
        {
            showCurrent(index);
        }

        /// <summary>The device's current row.</summary>
        public void showCurrent(int index)
        {
            string[] row;
            lock (gate)
            {
                if (index < 0 || index >= values.Count || index == current) return;
                current = index;
                row = values[index];
            }
            publish(PropertyKey, (long)index);
            owner.io?.storeSaved<long>(SavedKey, index);
            onStateChanged?.Invoke(label(row), icon(row));
        }

        /// <summary>Presses the saved row again, so the device is back in the state it was left in.</summary>
        public void restore()
        {
            long saved = owner.io?.getSaved<long>(SavedKey, -1L) ?? -1L;
            if (saved < 0 || saved >= Count) return;
            showCurrent((int)saved);
            press((int)saved);
        }

        /// <summary>Presses the row after the current one, back to the first after the last.</summary>
        public void next()
        {
            int count = Count;
            if (count == 0) return;
            press((Selected + 1) % count);
        }

        public string getLabel()
        {
            lock (gate) return current >= 0 && current < values.Count ? label(values[current]) : string.Empty;
        }

        public string getIcon()
        {
            lock (gate) return current >= 0 && current < values.Count ? icon(values[current]) : string.Empty;
        }

        protected static string label(string[] row)
        {
            return row.Length > 0 ? row[0] ?? string.Empty : string.Empty;
        }

        protected static string icon(string[] row)
        {
            return row.Length > 1 ? row[1] ?? string.Empty : string.Empty;
        }

        protected string keyAt(int index)
        {
            lock (gate) return hasKeys && index >= 0 && index < keys.Count ? keys[index] : (index >= 0 && index < values.Count ? label(values[index]) : string.Empty);
        }

        public override string createUI(int indent)
        {
            var html = new StringBuilder();
            var rows = Values;
            for (int i = 0; i < rows.Count; i++)
            {
                html.Append(CPLLCSDKUIX.pad(indent)).AppendFormat("<button data-action=\"{0}\" data-index=\"{1}\" data-current=\"{2}\" data-icon=\"{3}\">{4}</button>\n",
                    ActionKey, i, PropertyKey, CPLLCSDKUIX.attr(icon(rows[i])), CPLLCSDKUIX.attr(label(rows[i])));
            }
            return html.ToString();
        }
    }

    /// <summary>
    /// A list of which one row is selected at a time: a press selects its row, Current is the
    /// selected row's key (its label when the rows have no keys), and setMode selects the row of
    /// a key the device reports.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int order, string item, int number) : base(owner, coverType, order, item, number)
        {
        }

        public string Current { get { return keyAt(Selected); } }

        public override void press(int index)
        {
            if (index < 0 || index >= Count) return;
            showCurrent(index);
            base.press(index);
        }

        public void setMode(string mode)
        {
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                if (string.Equals(keyAt(i), mode, StringComparison.OrdinalIgnoreCase))
                {
                    showCurrent(i);
                    return;
                }
            }
        }
    }
}

/*
 * Holds settings parsed from a JSON document. Load extracts a title and builds two key sets: the
 * known group/entry keys and the ones flagged true. The public values table is filled by other
 * code and read through GetValue and GetNumber. HasKey answers from either source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

/// <summary>
/// Settings read from a JSON document: a title, the known group/entry keys and the
/// entries flagged true, plus a free-form value table.
/// </summary>
internal sealed class JsonSettingsCache
{
    private string name;
    private bool loaded;
    private string title = string.Empty;
    private string description = string.Empty;
    /// <summary>
    /// Load neither reads nor clears this table.
    /// </summary>
    public readonly Dictionary<string, string> values = new Dictionary<string, string>();
    private readonly HashSet<string> flaggedKeys = new HashSet<string>();
    private readonly HashSet<string> knownKeys = new HashSet<string>();

    public JsonSettingsCache(string name)
    {
        this.SetName(name);
    }

    public string GetName()
    {
        return this.name;
    }

    private void SetName(string value)
    {
        this.name = value;
    }

    public string GetTitle()
    {
        return this.title;
    }

    private void SetTitle(string value)
    {
        this.title = value;
    }

    public string GetDescription()
    {
        return this.description;
    }

    public void SetDescription(string value)
    {
        this.description = value;
    }

    public bool IsLoaded()
    {
        return this.loaded;
    }

    private void SetLoaded(bool value)
    {
        this.loaded = value;
    }

    /// <summary>
    /// Parses the document: reads the title, then records every group/entry key and
    /// marks the entries whose flag is a boolean true.
    /// </summary>
    public void Load(string json, Action<string> console)
    {
        if (console != null) {
            console(StringTable.Get(1434056237) + this.GetName());
        }
        // A null or empty document changes nothing and leaves IsLoaded false.
        if (string.IsNullOrEmpty(json)) {
            return;
        }
        // Parsing happens before any state is cleared, so malformed JSON throws and keeps the
        // previous title and key sets.
        JObject root = JObject.Parse(json);
        this.SetTitle((string)root[StringTable.Get(1434056260)] ?? string.Empty);
        this.flaggedKeys.Clear();
        this.knownKeys.Clear();
        JObject groups = root[StringTable.Get(1434056265)] as JObject;
        if (groups != null) {
            foreach (JProperty group in groups.Properties()) {
                // A group whose value is not an object, or that has no entries object, contributes
                // no keys.
                JObject entries = (group.Value as JObject)?[StringTable.Get(1434056285)] as JObject;
                if (entries != null) {
                    foreach (JProperty entry in entries.Properties()) {
                        // Keys join the group name and entry name with a fixed separator, which is
                        // the form IsFlagged and HasKey expect.
                        string key = group.Name + StringTable.Get(1434052770) + entry.Name;
                        this.knownKeys.Add(key);
                        JToken flag = entry.Value[StringTable.Get(1434056300)];
                        // Only a JSON boolean true counts; a string such as "true" or a number
                        // leaves the entry known but unflagged.
                        if (flag != null && flag.Type == JTokenType.Boolean && (bool)flag) {
                            this.flaggedKeys.Add(key);
                        }
                    }
                }
            }
        }
        this.SetLoaded(true);
    }

    public bool IsFlagged(string key)
    {
        return this.flaggedKeys.Contains(key);
    }

    public bool HasKey(string key)
    {
        return this.knownKeys.Contains(key) || this.values.ContainsKey(key);
    }

    public string GetValue(string key)
    {
        string value;
        // Missing keys and empty strings both come back as null.
        if (!this.values.TryGetValue(key, out value) || value == string.Empty) {
            return null;
        }
        return value;
    }

    public double? GetNumber(string key)
    {
        double number;
        string text = this.GetValue(key);
        // Parsing uses the invariant culture without thousands separators, so "1.5" gives 1.5
        // while "1,5" gives null.
        if (text == null || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) {
            return null;
        }
        return number;
    }
}

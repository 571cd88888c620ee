/*
 * Tests the text helpers that read timecodes, hex escapes and event lists, and the JSON settings
 * cache. The parsers return null on bad input rather than throwing. The cache test loads a
 * document whose key names come from the string table, then reads its title, flags and values.
 */
using System;
using SOLNOTEC.Support;
using Xunit;

public class TextAndSettingsTests
{
    [Fact]
    public void TimecodesAndEscapesAreRead()
    {
        // Surrounding spaces are trimmed and ".5" becomes 500 ms. A non-numeric field gives null.
        Assert.Equal(new TimeSpan(0, 1, 2, 3, 500), SOLNOTECString.toDateTime(" 01:02:03.5 "));
        Assert.Null(SOLNOTECString.toDateTime("1:xx"));
        // "\x41" becomes 'A' and "\x0D" a carriage return, while the unknown escape "\y" is kept
        // as written. An escape with fewer than two hex digits or a non-hex digit makes the whole
        // result null.
        Assert.Equal("A\r\\y", SOLNOTECString.toString("\\x41\\x0D\\y"));
        Assert.Null(SOLNOTECString.toString("ab\\x4"));
        Assert.Null(SOLNOTECString.toString("\\xG1"));
    }

    [Fact]
    public void EventListsExpandRanges()
    {
        // Traced: "?" is skipped, "1-3" gives 1, 2, 3, then 7, the empty item is skipped, and 2 is
        // kept even though it repeats. "5-2", "-3", "x" and "1-2-3" are each dropped.
        Assert.Equal(new[] { 1, 2, 3, 7, 2 }, SOLNOTECString.toEvents("?1-3,7,,2,5-2,-3,x,1-2-3"));
        Assert.Equal(new[] { 32766, 32767 }, SOLNOTECString.toEvents("32766-32767"));
        // With a range of 5 to 8 and a limit of 3, "0-20" is clipped to 5 to 8 and cut after three
        // values, so the later items add nothing.
        Assert.Equal(new[] { 5, 6, 7 }, SOLNOTECString.toEvents("0-20,3,9", 5, 8, 3));
        // Here 6 is not repeated when the range reaches it, and 9 falls outside 5 to 8.
        Assert.Equal(new[] { 6, 5, 7, 8 }, SOLNOTECString.toEvents("?6,0-20,9", 5, 8));
        Assert.Null(SOLNOTECString.toEvents(null));
    }

    [Fact]
    public void SettingsLoadTitleKeysAndFlags()
    {
        // The JSON key names are read from the string table, so the document has the shape the
        // cache parses.
        string title = StringTable.Get(1434056260), groups = StringTable.Get(1434056265);
        string entries = StringTable.Get(1434056285), flag = StringTable.Get(1434056300), sep = StringTable.Get(1434052770);
        string json = $"{{\"{title}\":\"circuit/power-status\",\"{groups}\":{{\"g\":{{\"{entries}\":{{" +
            $"\"on\":{{\"{flag}\":true}},\"text\":{{\"{flag}\":\"true\"}}}}}},\"bare\":5}}}}";
        var lines = new System.Collections.Generic.List<string>();
        var cache = new JsonSettingsCache("c1");
        cache.Load(json, lines.Add);

        Assert.True(cache.IsLoaded());
        Assert.Equal("circuit/power-status", cache.GetTitle());
        // Only a boolean true counts as flagged. The string "true" does not, but its key still
        // exists.
        Assert.True(cache.IsFlagged("g" + sep + "on"));
        Assert.False(cache.IsFlagged("g" + sep + "text"));
        Assert.True(cache.HasKey("g" + sep + "text"));
        // Load reported exactly one line through the callback.
        Assert.Single(lines);

        // values is a public dictionary, so entries can be set without loading.
        cache.values["p" + sep + "w"] = "12.5";
        cache.values["p" + sep + "e"] = "";
        Assert.Equal(12.5, cache.GetNumber("p" + sep + "w"));
        // An empty string reads as null even though the key is present.
        Assert.Null(cache.GetValue("p" + sep + "e"));
        Assert.True(cache.HasKey("p" + sep + "e"));

        var empty = new JsonSettingsCache("c2");
        // Empty text with no callback leaves the cache unloaded.
        empty.Load("", null);
        Assert.False(empty.IsLoaded());
    }
}

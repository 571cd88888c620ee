/*
 * Test doubles for a driver's cover, shower and relay. Each is built available, and each
 * overridden command appends one text entry to its Commands list in call order. Tests can then
 * compare that list with what a platform wrapper sent. A numeric argument is appended in its
 * string form, so setPosition(0.4) records "position 0.4".
 */
using SOLNOTEC.BaseClass;

// Devices of a bridged system as a driver models them, recording the commands they are given.
class TestShade : SOLNOTECCoverDevice
{
    public readonly List<string> Commands = new List<string>();
    /// <summary>
    /// Stop, position and tilt are switched on so that a wrapper can offer those actions; the
    /// native-cover test adds favourites when it builds the shade.
    /// </summary>
    public TestShade(string id) { ID = id; Name = "Shade " + id; isAvailable = true; hasStop = true; hasPosition = true; hasTilt = true; }
    public override void setOpen() { Commands.Add("open"); }
    public override void setClose() { Commands.Add("close"); }
    public override void setStop() { Commands.Add("stop"); }
    public override void setPosition(double value) { Commands.Add("position " + value); }
    public override void setTiltPosition(double value) { Commands.Add("tilt " + value); }
    public override void saveFavorite() { Commands.Add("save"); }
    public override void deleteFavorite() { Commands.Add("delete"); }
}

class TestShower : SOLNOTECShowerDevice
{
    public readonly List<string> Commands = new List<string>();
    /// <summary>
    /// The two presets are named here, and setOn records only the preset index it is given.
    /// </summary>
    public TestShower(string id) { ID = id; Name = "Shower " + id; isAvailable = true; presets = new List<string> { "Warm", "Cool" }; }
    public override void setOn(int preset) { Commands.Add("on " + preset); }
    public override void setOff() { Commands.Add("off"); }
    public override void setTargetTemp(double temp) { Commands.Add("target " + temp); }
}

class TestRelay : SOLNOTECRelayDevice
{
    public readonly List<string> Commands = new List<string>();
    public TestRelay(string id) { ID = id; Name = "Relay " + id; isAvailable = true; }
    public override void setClose() { Commands.Add("close"); }
    public override void setOpen() { Commands.Add("open"); }
}

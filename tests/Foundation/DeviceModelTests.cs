/*
 * Checks the device model classes. SOLNOTECScale maps a standard 0 to 1 value onto a device range,
 * a media player's position runs on with the clock, and a switch stores its fade time and converts
 * it to device units. Relays map on and off to close and open, and lock devices keep users with
 * their schedules.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Xunit;

public class DeviceModelTests
{
    [Fact]
    public void ScalesBetweenNativeAndStandard()
    {
        // 0.5 of 0..255 is 127.5, which comes back as 128, and 128 / 255 is 0.50196. Values below
        // or above the range clamp to 0 and 255.
        var scale = new SOLNOTECScale { deviceMin = 0, deviceMax = 255 };
        Assert.Equal(128, scale.toDevice(0.5));
        Assert.Equal(0.50196, scale.fromDevice(128), 4);
        Assert.Equal(0, scale.fromDevice(-5));
        Assert.Equal(255, scale.toDevice(2));
        // A reversed range counts down: 25 on 100..0 is (100 - 25) / 100 = 0.75, and 0.25 becomes
        // 75.
        var reversed = new SOLNOTECScale { deviceMin = 100, deviceMax = 0 };
        Assert.Equal(0.75, reversed.fromDevice(25), 6);
        Assert.Equal(75, reversed.toDevice(0.25));
        // A range whose ends are equal gives 0 instead of dividing by zero.
        Assert.Equal(0, new SOLNOTECScale { deviceMin = 5, deviceMax = 5 }.fromDevice(7));
    }

    [Fact]
    public void MediaPositionRunsOnOnlyWhilePlaying()
    {
        var player = new SOLNOTECMediaPlayerDevice
        {
            state = SOLNOTECMediaPlayerState.playing, position = 30000, positionAt = DateTime.Now.AddSeconds(-5)
        };
        // Playing from 30000 five seconds ago gives about 35000, so the position counts in
        // milliseconds.
        Assert.InRange(player.positionNow(), 35000, 36000);
        player.duration = 32000;
        // The duration caps the running position.
        Assert.Equal(32000, player.positionNow());

        player.state = SOLNOTECMediaPlayerState.buffering;
        Assert.True(player.isPlaying);
        // Buffering counts as playing, yet the position does not advance; it also stays put when
        // positionAt is DateTime.MinValue.
        Assert.Equal(30000, player.positionNow());
        player.state = SOLNOTECMediaPlayerState.playing;
        player.positionAt = DateTime.MinValue;
        Assert.Equal(30000, player.positionNow());
    }

    /// <summary>
    /// Records TransitionTime when the override runs, to show that setOn(250) has stored the fade
    /// by then.
    /// </summary>
    private class Dimmer : SOLNOTECSwitchDevice
    {
        public long fadeSeen = -1;
        public override void setOn() { fadeSeen = TransitionTime; }
    }

    [Fact]
    public void SwitchStoresFadeBeforeItsOverrideRuns()
    {
        var lines = new List<string>();
        var dimmer = new Dimmer { Name = "Hall", onConsole = lines.Add };
        dimmer.setOn(250);
        // The console line is the name, the action and the fade.
        Assert.Equal(new[] { "Hall setOn 250" }, lines);
        Assert.Equal(250, dimmer.fadeSeen);
    }

    [Fact]
    public void SwitchConvertsTransitionTimeToDeviceUnits()
    {
        var dimmer = new SOLNOTECSwitchDevice { TTunitMs = 100, TransitionTime = 1550 };
        // 1550 ms in 100 ms units is 15.5, which is truncated to 15; going back, 15 units is 1500
        // ms.
        Assert.Equal(15, dimmer.TTdevice);
        dimmer.TTdevice = 15;
        Assert.Equal(1500, dimmer.TransitionTime);
        // A unit of 0 passes values through unchanged in both directions.
        dimmer.TTunitMs = 0;
        dimmer.TTdevice = 7;
        Assert.Equal(7, dimmer.TransitionTime);
        Assert.Equal(7, dimmer.TTdevice);
    }

    private class Relay : SOLNOTECRelayDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setOpen() { calls.Add("open"); }
        public override void setClose() { calls.Add("close"); }
    }

    [Fact]
    public void RelayOnClosesAndOffOpens()
    {
        var lines = new List<string>();
        var relay = new Relay { Name = "Pump", onConsole = lines.Add };
        relay.setOn();
        relay.setOff();
        Assert.Equal(new[] { "close", "open" }, relay.calls);
        Assert.Equal(new[] { "Pump on", "Pump off" }, lines);
        Assert.False(relay.batteryLevelReported);
        // Setting batteryLevel, even to 0, marks it as reported.
        relay.batteryLevel = 0;
        Assert.True(relay.batteryLevelReported);
    }

    [Fact]
    public void LockKeepsUsersWithSchedules()
    {
        var door = new SOLNOTECLockDevice();
        var ann = new SOLNOTECLockUser
        {
            id = "7", name = "Ann",
            schedule = new SOLNOTECLockSchedule { days = { DayOfWeek.Monday }, startMinutes = 480, stopMinutes = 1020 }
        };
        door.users.Add(ann);
        // A user prints as its id followed by its name in parentheses.
        Assert.Equal("7 (Ann)", door.users[0].ToString());
        Assert.Equal(new[] { DayOfWeek.Monday }, door.users[0].schedule.days);
        // A driver that does not override the user actions reports a failure and leaves the list alone.
        Assert.Equal(SOLNOTECLockError.other, door.addUser(new SOLNOTECLockUser { id = "8" }, "1234"));
        Assert.Equal(SOLNOTECLockError.other, door.removeUser("7"));
        Assert.Equal(SOLNOTECLockError.other, door.modifyUser("7", "Bo", null, null, false));
        Assert.Same(ann, Assert.Single(door.users));
    }
}

using System;
using SOLNOTEC.License;
using Xunit;

public class HomeVersionTests
{
    // The version is cached for the whole process once it is read, so its rules are taken in one run:
    // no answer yet, then an answer on a later quick try.
    [Fact]
    public void VersionComesFromTheControlSystemsUptimeAnswer()
    {
        Environment.SetEnvironmentVariable("CONTROL_SYSTEM_UPTIME", null);
        Assert.Equal("", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 8, true));

        Environment.SetEnvironmentVariable("CONTROL_SYSTEM_UPTIME", "Up for 3 days\r\nControl Subsystem Version : 2.8.1.1234\r\n");
        try
        {
            Assert.Equal("2.8.1", SOLNOTECHomeVersion.version());
        }
        finally
        {
            Environment.SetEnvironmentVariable("CONTROL_SYSTEM_UPTIME", null);
        }
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 8));
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 9));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 9));
        Assert.False(SOLNOTECHomeVersion.atLeast(3, 0, true));
    }
}

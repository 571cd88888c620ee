using SOLNOTEC.BaseClass;
using Xunit;

public class ScaleTests
{
    [Fact]
    public void ScalesBetweenNativeAndStandard()
    {
        var scale = new SOLNOTECScale { deviceMin = 0, deviceMax = 255 };
        Assert.Equal(128, scale.toDevice(0.5));
        Assert.Equal(0.50196, scale.fromDevice(128), 4);
        Assert.Equal(0, scale.fromDevice(-5));
        Assert.Equal(255, scale.toDevice(2));
        var reversed = new SOLNOTECScale { deviceMin = 100, deviceMax = 0 };
        Assert.Equal(0.75, reversed.fromDevice(25), 6);
        Assert.Equal(75, reversed.toDevice(0.25));
    }
}

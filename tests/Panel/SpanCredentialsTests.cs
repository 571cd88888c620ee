/*
 * Checks that parse reads back what ToString writes, including a password containing "=" and a
 * space. A missing or zero mqttPort falls back to 8883, while an empty serial, a differently
 * formatted string or an empty string gives null.
 */
using SOLNOTEC.Devices;
using Xunit;

public class SpanCredentialsTests
{
    [Fact]
    public void ParseReadsWhatToStringWrites()
    {
        SpanCredentials saved = new SpanCredentials { Serial = "nt-2024-c1", Password = "a=b c", MqttPort = 18883 };
        SpanCredentials read = SpanCredentials.parse(saved.ToString());
        Assert.Equal("nt-2024-c1", read.Serial);
        Assert.Equal("a=b c", read.Password);
        Assert.Equal(18883, read.MqttPort);
        Assert.Equal(8883, SpanCredentials.parse("serial=S password=P mqttPort=0").MqttPort);
        Assert.Equal(8883, SpanCredentials.parse("serial=S password=P").MqttPort);
        Assert.Null(SpanCredentials.parse("serial= password=P mqttPort=8883"));
        Assert.Null(SpanCredentials.parse("S|P|8883"));
        Assert.Null(SpanCredentials.parse(""));
    }
}

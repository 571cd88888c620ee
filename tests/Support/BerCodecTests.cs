/*
 * Round-trips SNMP messages through BerCodec: a GetRequest whose request id is above 65535 and
 * whose OID arcs need multi-byte encoding, then a response carrying a negative integer and a
 * 300-byte string, which needs a long-form length. A truncated message must decode to null and
 * pass a reason to the log callback.
 */
using SOLNOTEC.Support;
using Xunit;

public class BerCodecTests
{
    [Fact]
    public void RoundTripsLargeArcsNegativeIntegersAndLongLengths()
    {
        var request = BerCodec.EncodeGetRequest(70000, "public", new List<string> { "1.3.6.1.4.1.311.2", "2.999.1" }, SOLNOTECSnmpVersion.V1);
        var get = BerCodec.DecodeMessage(request, null);
        Assert.Equal(0xA0, get.PduTag);
        Assert.Equal(70000, get.RequestId);
        Assert.Equal(SOLNOTECSnmpVersion.V1, get.Version);
        Assert.Equal(new[] { "1.3.6.1.4.1.311.2", "2.999.1" }, get.Varbinds.Select(v => v.Oid));

        var text = new string('x', 300);
        get.Varbinds = new List<SOLNOTECSnmpValue> { new("1.3.6.1.4.1.99.1", 2, new byte[] { 0xFF, 0x38 }), new("1.3.6.1.4.1.99.2", 4, System.Text.Encoding.UTF8.GetBytes(text)) };
        var response = BerCodec.DecodeMessage(BerCodec.EncodeResponse(get), null);
        Assert.Equal(0xA2, response.PduTag);
        Assert.Equal(70000, response.RequestId);
        // The bytes 0xFF 0x38 read as a signed two's-complement integer give -200.
        Assert.Equal(-200, response.Varbinds[0].asLong);
        Assert.Equal(text, response.Varbinds[1].asString);

        string log = null;
        Assert.Null(BerCodec.DecodeMessage(request[..^3], s => log = s));
        Assert.NotNull(log);
        // BER packs the first two arcs into one value, so a first arc of 1 allows a second arc
        // only up to 39, and 40 is rejected.
        Assert.Throws<ArgumentException>(() => BerCodec.EncodeGetRequest(1, "public", new List<string> { "1.40.1" }, SOLNOTECSnmpVersion.V2c));
    }
}

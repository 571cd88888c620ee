/*
 * Checks SLIP framing with the library's encoder and a decoder fed in chunks. encode surrounds a
 * frame with 0xC0 and escapes 0xC0 as DB DC and 0xDB as DB DD. Decode feeds each chunk to one
 * decoder and gathers the frames it delivers through onFrame.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.Support;
using Xunit;

public class SlipTests
{
    private static List<byte[]> Decode(IEnumerable<byte[]> chunks, int maxFrame = 4096)
    {
        var frames = new List<byte[]>();
        var slip = new SOLNOTECSlip { onFrame = frames.Add, maxFrame = maxFrame };
        foreach (var chunk in chunks) slip.Add(chunk);
        return frames;
    }

    [Fact]
    public void FramesSurviveEncodeAndDecodeWholeOrByteByByte()
    {
        byte[] message = { 0x01, 0xC0, 0xDB, 0x02 };
        byte[] wire = SOLNOTECSlip.encode(message);
        Assert.Equal(new byte[] { 0xC0, 0x01, 0xDB, 0xDC, 0xDB, 0xDD, 0x02, 0xC0 }, wire);
        byte[] stream = wire.Concat(SOLNOTECSlip.encode(new byte[] { 0x05 })).ToArray();

        var whole = Decode(new[] { stream });
        // Feeding one byte at a time must give the same frames, so the decoder keeps its partial
        // frame between Add calls.
        var single = Decode(stream.Select(b => new[] { b }));
        Assert.Equal(new[] { message, new byte[] { 0x05 } }, whole);
        Assert.Equal(whole, single);
    }

    [Fact]
    public void DecoderDropsWhatIsNotAFrame()
    {
        // Bytes before the first END, empty frames, a frame with a bad escape and one past maxFrame.
        byte[] stream = { 0x09, 0xC0, 0xC0, 0x01, 0xDB, 0x07, 0x02, 0xC0, 1, 2, 3, 4, 0xC0, 0x0A, 0xC0 };
        // Traced: 0x09 comes before any END and is dropped, C0 C0 is an empty frame, 01 DB 07 02
        // contains DB followed by 07, and 1 2 3 4 is four bytes against a maxFrame of 3. Only 0x0A
        // survives.
        Assert.Equal(new[] { new byte[] { 0x0A } }, Decode(new[] { stream }, maxFrame: 3));
    }
}

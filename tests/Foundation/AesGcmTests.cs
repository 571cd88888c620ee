/*
 * Checks SOLNOTECAesGcm against .NET's AesGcm with a 32-byte key, a 12-byte IV and associated
 * data. The sealed output must be the reference ciphertext followed by its 16-byte tag, and
 * decrypt must return null for anything that fails authentication.
 */
using System.Linq;
using System.Security.Cryptography;
using SOLNOTEC.Support;
using Xunit;

public class AesGcmTests
{
    private static readonly byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    private static readonly byte[] iv = Enumerable.Range(100, 12).Select(i => (byte)i).ToArray();
    private static readonly byte[] aad = { 1, 2, 3, 4, 5 };

    [Fact]
    public void MatchesDotNetAesGcmBothWays()
    {
        byte[] plain = Enumerable.Range(0, 37).Select(i => (byte)(i * 7)).ToArray();
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        // The reference uses a 16-byte tag, so its cipher and tag, joined, line up with what
        // encrypt returns.
        using (var reference = new AesGcm(key, 16)) reference.Encrypt(iv, plain, cipher, tag, aad);

        byte[] sealedText = SOLNOTECAesGcm.encrypt(key, iv, plain, aad);
        Assert.Equal(cipher.Concat(tag).ToArray(), sealedText);
        Assert.Equal(plain, SOLNOTECAesGcm.decrypt(key, iv, sealedText, aad));
    }

    [Fact]
    public void DecryptRefusesWhatDoesNotAuthenticate()
    {
        byte[] sealedText = SOLNOTECAesGcm.encrypt(key, iv, new byte[] { 9, 9, 9 }, aad);
        Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, sealedText, new byte[] { 1 }));
        sealedText[0] ^= 1;
        Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, sealedText, aad));
        // Fifteen bytes cannot even hold the 16-byte tag.
        Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, new byte[15]));
        // Sealing null leaves only a tag, which opens to an empty array, not null.
        Assert.Empty(SOLNOTECAesGcm.decrypt(key, iv, SOLNOTECAesGcm.encrypt(key, iv, null)));
        Assert.Throws<System.ArgumentException>(() => SOLNOTECAesGcm.encrypt(key, new byte[16], new byte[1]));
    }
}

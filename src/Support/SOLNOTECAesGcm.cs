/*
 * AES-GCM with a 12-byte IV and a full 16-byte tag, built only from single-block AES-ECB in the
 * .NET library. Encrypt and decrypt follow the same steps: they derive the hash subkey by
 * encrypting a zero block, build the initial counter block from the IV, run counter mode starting
 * one past that block, and form the tag by XORing the encrypted initial block with the GHASH of
 * the AAD and ciphertext. Encrypt returns the ciphertext followed by the tag. Decrypt checks the
 * tag before running counter mode and returns null on a short input or a mismatch. GHASH
 * multiplies bit by bit in GF(2^128), holding each value as two 64-bit halves.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Implements the AES cipher in Galois/Counter Mode (GCM) providing both
    /// encryption and authentication. This implements GCM
    /// per NIST SP 800-38D, for use with 12-byte IVs and 128-bit tags.
    /// </summary>
    /// <remarks>
    /// GCM is a suite of algorithms. This class implements AES with GCM only.
    /// The underlying <see cref="Aes"/> cipher is used in ECB mode for single
    /// block encryptions only. This class doesn't support stream-style decryption.
    /// </remarks>
    public static class SOLNOTECAesGcm
    {
        public const int tagLength = 16;    // Authentication Tag length, in bytes; always 128 bits
        public const int ivLength = 12;     // Initialization Vector length, in bytes; technically, GCM IV's can be any length, but 96 bits is strongly recommended, so this simple implementation assumes it

        /// <summary>
        /// Runs an AES-GCM encryption cycle.
        /// </summary>
        /// <param name="key">AES key</param>
        /// <param name="iv">Initialization vector (12 bytes long per NIST recommendation)</param>
        /// <param name="plain">Plaintext to encrypt</param>
        /// <param name="aad">Additional authentication data (optional)</param>
        /// <returns>Encrypted ciphertext and authentication tag</returns>
        /// <exception cref="ArgumentNullException">AES key was null</exception>
        /// <exception cref="CryptographicException">Block encryption failed, or AES operation unexpectedly returned short data</exception>
        public static byte[] encrypt(byte[] key, byte[] iv, byte[] plain, byte[] aad = null) {
            // One ECB encryptor serves every block: the subkey, the counter blocks and the tag
            // mask.
            using (Aes aes = _createAes(key)) {
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                    var H = encryptBlock(encryptor, new byte[tagLength]);       // Generate hash subkey
                    var y = _checkIv(iv);                                       // Generate counter (Y)
                    // A null plaintext is treated as empty, which gives a 16-byte result holding
                    // only the tag.
                    var cipher = _gctr(encryptor, y, plain ?? new byte[0]);     // Generate ciphertext
                    // y still holds the initial counter block, because _gctr works on a clone. So
                    // t1 is the tag mask, not a keystream block.
                    var t1 = encryptBlock(encryptor, y);                        // Encrypt counter (to XOR with t2 later)
                    var t2 = _ghash(H, aad ?? new byte[0], cipher);             // Hash AAD and ciphertext (to XOR with t1 later)
                    // The output is the ciphertext length plus 16. For example, 20 bytes of
                    // plaintext give 36 bytes, with the tag starting at offset 20.
                    var result = new byte[cipher.Length + tagLength];           // Ciphertext followed by tag
                    // Tag[i] = t1[i] ^ t2[i]
                    for (int i = 0; i < tagLength; i++) {
                        t1[i] ^= t2[i];
                    }
                    // Create single return array
                    Buffer.BlockCopy(cipher, 0, result, 0, cipher.Length);
                    Buffer.BlockCopy(t1, 0, result, cipher.Length, tagLength);
                    return result;
                }
            }
        }

        /// <summary>
        /// Decrypts a ciphertext using given parameters, and reports if the authentication tag is correct.
        /// </summary>
        /// <param name="key">AES key</param>
        /// <param name="iv">Initialization vector, 12 bytes long per NIST recommendation</param>
        /// <param name="cipherAndTag">Ciphertext and 128-bit authentication tag concatenated</param>
        /// <param name="aad">Additional Authentication Data; must match what was given for encryption (optional)</param>
        /// <returns>Decrypted ciphertext, or null if the authentication tag is not correct</returns>
        /// <exception cref="ArgumentNullException">AES key was null</exception>
        /// <exception cref="CryptographicException">Block encryption failed, or AES operation unexpectedly returned short data</exception>
        public static byte[] decrypt(byte[] key, byte[] iv, byte[] cipherAndTag, byte[] aad = null) {
            // An input of exactly 16 bytes passes this check and decrypts to an empty array.
            if (cipherAndTag == null || cipherAndTag.Length < tagLength) {
                return null;    // Does not have authentication tag
            }
            using (Aes aes = _createAes(key)) {
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                    var H = encryptBlock(encryptor, new byte[tagLength]);               // Generate hash subkey
                    var y = _checkIv(iv);                                               // Generate counter (Y)
                    var cipher = new byte[cipherAndTag.Length - tagLength];             // Copy out ciphertext (excluding authentication tag)
                    Buffer.BlockCopy(cipherAndTag, 0, cipher, 0, cipher.Length);        // Separate ciphertext from incoming authentication tag
                    var t1 = encryptBlock(encryptor, y);                                // Encrypt counter (to XOR with t2 later)
                    var t2 = _ghash(H, aad ?? new byte[0], cipher);                     // Hash AAD and ciphertext (to XOR with t1 later)
                    int authError = 0;  // Instead of returning or throwing early, we fail by XOR non-equality: acts as flag variable for fail
                    for (int i = 0; i < tagLength; i++) {
                        // Tag[i] = t1[i] ^ t2[i]
                        // The full 128-bit tag is compared, so no trimming is required here
                        authError |= t1[i] ^ t2[i] ^ cipherAndTag[cipher.Length + i];   // authError is only non-zero when tags are not equal
                    }
                    if (authError != 0) {
                        return null;    // Authentication fail; do not decrypt as resulting message would not be trusted
                    }
                    // Counter mode is its own inverse, so the same _gctr call that encrypted the
                    // data now decrypts it.
                    return _gctr(encryptor, y, cipher); // Decrypt ciphertext
                }
            }
        }

        // Private methods...

        /// <summary>
        /// Create an AES block cipher for use as the GCM building block.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static Aes _createAes(byte[] key) {
            // The key length is not checked here. Aes rejects lengths other than 16, 24 or 32
            // bytes when the key is set.
            if (key == null) {
                throw new ArgumentNullException("key was missing");
            }
            var aes = Aes.Create();
            aes.Mode = CipherMode.ECB;          // Counter mode and GHASH are handled here; AES only encrypts single blocks
            aes.Padding = PaddingMode.None;     // Disable padding
            aes.Key = key;
            return aes;
        }

        /// <summary>
        /// Encrypt a single block with the AES-ECB encryptor; padding of inputs should be already managed by the caller 
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        /// <exception cref="CryptographicException">Block cipher returned short data</exception>
        private static byte[] encryptBlock(ICryptoTransform encryptor, byte[] block) {
            // TransformBlock always reads exactly 16 bytes from block, so callers must pass full
            // blocks. The AES block size and the tag size are both 16, which is why tagLength
            // serves here.
            var output = new byte[tagLength];
            if (encryptor.TransformBlock(block, 0, tagLength, output, 0) != tagLength) {
                throw new CryptographicException("Unexpected result from TransformBlock");
            }
            return output;
        }

        private static byte[] _checkIv(byte[] iv) {
            if (iv == null || iv.Length != ivLength) {
                throw new ArgumentException(string.Format("AES-GCM requires a {0}-byte IV", ivLength), "iv");
            }
            var result = new byte[tagLength];
            Buffer.BlockCopy(iv, 0, result, 0, ivLength);
            // Bytes 12 to 14 stay zero from the new array, so every counter block built here ends
            // 00 00 00 01.
            result[15] = 0x01;  // Per the spec, the initial counter block is IV || 0^31 || 1
            return result;
        }

        /// <summary>
        /// Perform GCTR encoding per NIST SP 800-38D
        /// </summary>
        /// <param name="encryptor">Configured for AES-ECB for the given key</param>
        /// <param name="icb">Initial Counter Block; a 16-byte long counter of this GCTR execution</param>
        /// <param name="plainData">Plaintext message</param>
        /// <returns></returns>
        private static byte[] _gctr(ICryptoTransform encryptor, byte[] icb, byte[] plainData) {
            int d, i;
            var output = new byte[plainData.Length];
            var cb = (byte[])icb.Clone();
            // Each pass handles up to one 16-byte block. The counter is incremented before it is
            // used, so the first keystream block comes from the counter ending 00 00 00 02.
            for (d = 0; d < plainData.Length; d += tagLength) {
                // Increment the low 32 bits of the counter block, not a general 128-bit count
                for (i = 15; i >= ivLength; i--) {
                    // A carry moves left no further than byte 12. For example, ...00 00 00 FF
                    // becomes ...00 00 01 00, and FF FF FF FF wraps to zero without touching the
                    // IV bytes.
                    if (++cb[i] != 0) break;
                }
                var crypt = encryptBlock(encryptor, cb);
                // The last block may be partial. For example, 20 bytes give one full block and
                // then l = 4, and the rest of that keystream block is discarded.
                int l = Math.Min(tagLength, plainData.Length - d);
                for(i = 0; i < l; i++) {
                    output[d + i] = (byte)(plainData[d + i] ^ crypt[i]);
                }
            }
            return output;
        }

        /// <summary>
        /// Implementation of the GHASH function; NIST SP 800-38D Sec. 6.4
        /// </summary>
        /// <param name="h">Hash subkey; AES with zero'ed 128-bit input</param>
        /// <param name="aad">Additional Authenticated Data (optional)</param>
        /// <param name="cipher"></param>
        /// <returns></returns>
        private static byte[] _ghash(byte[] h, byte[] aad, byte[] cipher) {
            int d;
            ulong x0, x1;
            var h0 = _block2ulong(h, 0);
            var h1 = _block2ulong(h, 8);
            x0 = 0;
            x1 = 0;
            // All AAD blocks are absorbed before the ciphertext blocks, and each of the two inputs
            // is padded separately.
            foreach (var data in new byte[][] { aad, cipher }) {
                for (d = 0; d < data.Length; d += tagLength) {
                    var t = new byte[tagLength];
                    // The fresh array zero-pads a short final chunk. For example, 5 AAD bytes
                    // become one block of 5 data bytes and 11 zeros.
                    Buffer.BlockCopy(data, d, t, 0, Math.Min(tagLength, data.Length - d));
                    x0 ^= _block2ulong(t, 0);
                    x1 ^= _block2ulong(t, 8);
                    _gmul(ref x0, ref x1, h0, h1);
                }
            }
            // The final length block holds bit counts: AAD in the high half and ciphertext in the
            // low half. For example, 5 AAD bytes and 20 ciphertext bytes give 40 and 160.
            x0 ^= (ulong)aad.Length * 8;
            x1 ^= (ulong)cipher.Length * 8;
            _gmul(ref x0, ref x1, h0, h1);
            var tag = new byte[tagLength];
            _ulong2block(x0, tag, 0);
            _ulong2block(x1, tag, 8);
            return tag;
        }

        /// <summary>
        /// Computes X times H in the field, where X is xx:yy and H is hh:ll, each split into high
        /// and low 64-bit halves. The product overwrites xx and yy.
        /// </summary>
        private static void _gmul(ref ulong xx, ref ulong yy, ulong hh, ulong ll) {
            ulong zHigh, zLow, vLow;
            int i;
            ulong vHigh;
            ulong carry;
            zHigh = 0;
            zLow = 0;
            vHigh = hh;
            vLow = ll;
            for (i = 0; i < 128; i++) {
                // X is read from its most significant bit down: bits of xx while i is below 64,
                // then bits of yy.
                byte x_n = (byte)((i < 64 ? xx >> 63 - i : yy >> 127 - i) & 1);
                // For each set bit of X, the current V is added into Z by XOR.
                if (x_n == 1) {
                    zHigh ^= vHigh;
                    zLow ^= vLow;
                }
                carry = vLow & 1;
                // V shifts right by one bit across both halves, and the bit that leaves the high
                // half enters the top of the low half.
                vLow = (vLow >> 1) | (vHigh << 63);
                vHigh >>= 1;
                if(carry == 1) {    // Apply R, only where a 1-bit was shifted out from the lower half
                    vHigh ^= 0xE100000000000000;
                }
            }
            xx = zHigh;
            yy = zLow;
        }

        /// <summary>
        /// Reads 8 bytes big-endian. For example, 01 02 03 04 05 06 07 08 gives 0x0102030405060708.
        /// </summary>
        private static ulong _block2ulong(byte[] bytes, int offset) {
            var result = (ulong)0;
            for (int i = 0; i < 8; i++) {
                result <<= 8;
                result |= bytes[offset + i];
            }
            return result;
        }

        /// <summary>
        /// The low byte is written to the last position first, so the output is big-endian and
        /// undoes _block2ulong.
        /// </summary>
        private static void _ulong2block(ulong x, byte[] bytes, int offset) {
            for (int i = 7; i >= 0; i--) {
                bytes[offset + i] = (byte)x;
                x >>= 8;
            }
        }
    }
}

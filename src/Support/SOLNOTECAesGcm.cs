using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///     AES-GCM encryption and decryption with a 16 byte tag and a 12 byte initialization vector, built on the
    ///     AES block cipher of the .NET Framework.
    /// </summary>
    public static class SOLNOTECAesGcm
    {
        /// <summary>
        ///     16 byte authentication tag
        /// </summary>
        public const int tagLength = 16;

        /// <summary>
        ///     12 byte initialization vector
        /// </summary>
        public const int ivLength = 12;

        /// <summary>
        ///     Encryption
        /// </summary>
        /// <param name="key">
        ///     AES key of 16, 24 or 32 bytes
        /// </param>
        /// <param name="iv">
        ///     12 byte initialization vector
        /// </param>
        /// <param name="plain">
        ///     Plaintext to encrypt
        /// </param>
        /// <param name="aad">
        ///     Additional authenticated data, authenticated but not encrypted
        /// </param>
        /// <returns>
        ///     Ciphertext with the 16 byte authentication tag appended
        /// </returns>
        public static byte[] encrypt(byte[] key, byte[] iv, byte[] plain, byte[] aad = null)
        {
            // ECB without padding serves only as the raw forward AES block; counter mode and the
            // hash subkey need only encryption.
            using (Aes aes = makeAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] h = block(encryptor, new byte[tagLength]);      // Hash subkey

                // For a 12 byte IV, J0 is the IV followed by 00 00 00 01.
                byte[] j0 = preCounter(iv);                            // Pre counter block

                // Null plaintext counts as empty; the counter is incremented before use, so the
                // first block uses 2 and J0 stays reserved for masking the tag.
                byte[] cipher = block(encryptor, j0, plain ?? new byte[0]);
                byte[] s = block(encryptor, j0);                       // Enciphering of J0

                // The tag covers the ciphertext, not the plaintext; a null aad counts as empty.
                byte[] u = gHash(h, aad ?? new byte[0], cipher);       // Raw authentication tag

                byte[] r = new byte[cipher.Length + tagLength];        // Returned value

                for (int i = 0; i < tagLength; i++)
                {
                    s[i] ^= u[i];
                }

                // Ciphertext then tag, so a 5 byte plaintext gives 21 bytes.
                Buffer.BlockCopy(cipher, 0, r, 0, cipher.Length);
                Buffer.BlockCopy(s, 0, r, cipher.Length, tagLength);

                return r;
            }
        }

        /// <summary>
        ///     Decryption and authentication of the tag
        /// </summary>
        /// <param name="key">
        ///     AES key of 16, 24 or 32 bytes
        /// </param>
        /// <param name="iv">
        ///     12 byte initialization vector
        /// </param>
        /// <param name="cipherAndTag">
        ///     Ciphertext with the 16 byte authentication tag appended
        /// </param>
        /// <param name="aad">
        ///     Additional authenticated data, as handed to <see cref="encrypt" />
        /// </param>
        /// <returns>
        ///     The plaintext, or null when the tag does not authenticate
        /// </returns>
        public static byte[] decrypt(byte[] key, byte[] iv, byte[] cipherAndTag, byte[] aad = null)
        {
            // Too short to hold a tag returns null; exactly 16 bytes decrypts to an empty array. A
            // null key or wrong sized IV still throws.
            if (cipherAndTag == null || cipherAndTag.Length < tagLength)
            {
                return null;
            }

            using (Aes aes = makeAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] h = block(encryptor, new byte[tagLength]);      // Hash subkey
                byte[] j0 = preCounter(iv);

                int n = cipherAndTag.Length - tagLength;

                byte[] cipher = new byte[n];
                Buffer.BlockCopy(cipherAndTag, 0, cipher, 0, n);

                byte[] s = block(encryptor, j0);                       // Enciphering of J0
                byte[] u = gHash(h, aad ?? new byte[0], cipher);       // Raw authentication tag

                int d = 0;

                // Every byte is compared with no early exit, so the time taken does not show where
                // a mismatch lies.
                for (int i = 0; i < tagLength; i++)
                {
                    d |= s[i] ^ u[i] ^ cipherAndTag[n + i];
                }

                if (d != 0)
                {
                    return null;
                }

                return block(encryptor, j0, cipher);
            }
        }

        #region internal

        /// <summary>
        ///     Electronic codebook core with no padding, one block of input
        /// </summary>
        /// <param name="key">
        ///     AES key
        /// </param>
        /// <returns>
        ///     The cipher
        /// </returns>
        private static Aes makeAes(byte[] key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            Aes r = Aes.Create();

            r.Mode = CipherMode.ECB;
            r.Padding = PaddingMode.None;
            // The Aes key setter rejects lengths other than 16, 24 or 32 bytes with a
            // CryptographicException.
            r.Key = key;

            return r;
        }

        /// <summary>
        ///     Direct encipherment
        /// </summary>
        /// <param name="encryptor">
        ///     ECB encryptor
        /// </param>
        /// <param name="b">
        ///     Sixteen byte input
        /// </param>
        /// <returns>
        ///     Sixteen byte result
        /// </returns>
        /// <exception cref="CryptographicException">
        /// </exception>
        private static byte[] block(ICryptoTransform encryptor, byte[] b)
        {
            byte[] result = new byte[tagLength];

            if (encryptor.TransformBlock(b, 0, tagLength, result, 0) != tagLength)
            {
                throw new CryptographicException();
            }

            return result;
        }

        /// <summary>
        ///     The initialization vector followed by a 32 bit counter of 1
        /// </summary>
        /// <param name="iv">
        ///     12 byte initialization vector
        /// </param>
        /// <returns>
        ///     The pre counter block
        /// </returns>
        /// <exception cref="ArgumentException">
        /// </exception>
        private static byte[] preCounter(byte[] iv)
        {
            if (iv == null || iv.Length != ivLength)
            {
                // Only 96 bit IVs are supported; other lengths throw instead of being hashed.
                throw new ArgumentException(String.Format("AES-GCM IV must be {0} bytes (96 bits)", ivLength),
                                            "iv");
            }

			byte[] r = new byte[tagLength];

			Buffer.BlockCopy(iv, 0, r, 0, ivLength);

            r[tagLength - 1] = 0x01;

			return r;
        }

        /// <summary>
        ///     Counter mode, incrementing the right most 32 bits
        /// </summary>
        /// <param name="encryptor">
        ///     ECB encryptor
        /// </param>
        /// <param name="j0">
        ///     Pre counter block
        /// </param>
        /// <param name="data">
        ///     Plaintext
        /// </param>
        /// <returns>
        ///     Ciphertext, the same size as data
        /// </returns>
        private static byte[] block(ICryptoTransform encryptor, byte[] j0, byte[] data)
        {
            byte[] r = new byte[data.Length];
            byte[] counter = (byte[]) j0.Clone();

            for (int start = 0; start < data.Length; start += tagLength)
            {
                // Only bytes 15 down to 12 form the big endian counter: ...00 00 00 FF becomes
                // ...00 00 01 00, and a wrap never carries into the IV.
                for (int j = (tagLength - 1); j >= ivLength; j--)
                {
                    byte a = ++counter[j];

                    if (a != 0x00)
                    {
                        break;
                    }
                }

                byte[] e = block(encryptor, counter);
                // A partial last block uses only its leading keystream bytes, so output length
                // equals input length and empty data gives an empty array.
                int b = Math.Min(tagLength, (data.Length - start));

                for (int i = 0; i < b; i++)
                {
                     r[start + i] = (byte) (data[start + i] ^ e[i]);
                }
            }

            return r;
        }

        /// <summary>
        ///     Hash of additional data and ciphertext under the hash subkey h
        /// </summary>
        /// <param name="h">
        ///     Hash subkey
        /// </param>
        /// <param name="aad">
        ///     Additional authenticated data
        /// </param>
        /// <param name="cipher">
        ///     Ciphertext
        /// </param>
        /// <returns>
        ///     Sixteen byte value
        /// </returns>
        private static byte[] gHash(byte[] h, byte[] aad, byte[] cipher)
        {
            ulong hh = load(h, 0);
            ulong hl = load(h, 8);
            ulong yh = 0;
            ulong yl = 0;

            byte[][] stream = { aad, cipher };

            foreach (byte[] a in stream)
            {
                // aad and ciphertext are each zero padded to a multiple of 16 on their own; an
                // empty input adds no blocks.
                for (int start = 0; start < a.Length; start += tagLength)
                {
                    byte[] block = new byte[tagLength];

                    Buffer.BlockCopy(a, start, block, 0, Math.Min(tagLength, (a.Length - start)));

                    yh ^= load(block, 0);
                    yl ^= load(block, 8);

                    multiply(ref yh, ref yl, hh, hl);
                }
            }

            // Bit counts: 20 bytes of aad and 5 of ciphertext give 160 in the high word and 40 in
            // the low.
            yh ^= (ulong) aad.Length * 8;
            yl ^= (ulong) cipher.Length * 8;

            multiply(ref yh, ref yl, hh, hl);

            byte[] result = new byte[tagLength];

            store(yh, result, 0);
            store(yl, result, 8);

            return result;
        }

        /// <summary>
        ///     Multiplication by h in GF(2^128)
        /// </summary>
        /// <param name="xh">
        ///     Most significant word of the multiplicand, replaced by that of the product
        /// </param>
        /// <param name="xl">
        ///     Least significant word of the multiplicand, replaced by that of the product
        /// </param>
        /// <param name="hh">
        ///     Most significant word for hash subkey
        /// </param>
        /// <param name="hl">
        ///     Least significant word for hash subkey
        /// </param>
        private static void multiply(ref ulong xh, ref ulong xl, ulong hh, ulong hl)
        {
            // R is 11100001 followed by 120 zero bits, the GCM reduction constant in its reflected
            // bit order.
            const ulong R = 0xE100000000000000;

            ulong zh = 0;
            ulong zl = 0;
            ulong vh = hh;
            ulong vl = hl;

            for (int i = 0; i < 128; i++)
            {
                // Bit 0 is the most significant bit of xh, matching GCM's left to right bit order.
                ulong bit = (i < 64 ? ((xh >> (63 - i)) & 1) : ((xl >> (127 - i)) & 1));

                if (bit == 1)
                {
                    zh ^= vh;
                    zl ^= vl;
                }

                // Shifting V right multiplies by x in this order; a 1 shifted out of the low end
                // is folded back in by R.
                ulong carry = vl & 1;

                vl = (vl >> 1) | (vh << 63);
                vh >>= 1;

                if (carry == 1)
                {
                    vh ^= R;
                }
            }

            xh = zh;
            xl = zl;
        }

        /// <summary>
        ///     Bytes to a word
        /// </summary>
        /// <param name="b">
        ///     Source bytes
        /// </param>
        /// <param name="offset">
        ///     A zero based starting index
        /// </param>
        /// <returns>
        ///     The word
        /// </returns>
        private static ulong load(byte[] b, int offset)
        {
            ulong r = 0;

            for (int i = 0; i < 8; i++)
            {
                // Big endian: bytes 01 02 03 04 05 06 07 08 load as 0x0102030405060708.
                r = ((r << 8) | b[offset + i]);
            }

            return r;
        }

        /// <summary>
        ///     Word to bytes
        /// </summary>
        /// <param name="i">
        ///     Source word
        /// </param>
        /// <param name="buffer">
        ///     Destination bytes
        /// </param>
        /// <param name="offset">
        ///     A zero based starting index
        /// </param>
        private static void store(ulong i, byte[] buffer, int offset)
        {
            for (int n = 7; n >= 0; n--)
            {
                buffer[offset + n] = (byte) i;

                i >>= 8;
            }
        }

        #endregion
    }
}

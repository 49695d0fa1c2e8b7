/*
 * Applies the RC4 stream cipher in place: the constructor runs the key schedule over a 256-byte
 * permutation, and Cypher XORs bytes with keystream drawn from it. The permutation and the _i and
 * _j indexes persist between calls, so successive calls continue one keystream, and the other side
 * must process the same bytes in the same order to get them back.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Security.Cryptography;


namespace Fendelix.Phone.Core.Net.Crypto
{
    public class RC4Cipher
    {
        private static readonly RandomNumberGenerator GENERATOR = new RNGCryptoServiceProvider();
        private readonly byte[] _s;
        private int _i;
        private int _j;

        public RC4Cipher(byte[] key)
        {
            // Rejecting an empty key also keeps key[i % key.Length] below from dividing by zero.
            if (key == null || key.Length == 0)
                throw new InvalidOperationException("bad key");
            _s = new byte[256];
            for (int i = 0; i < 256; i++)
                _s[i] = (byte)i;
            int j = 0;
            for (int i = 0; i < 256; i++)
            {
                j = (j + _s[i] + key[i % key.Length]) % 256;
                byte swap = _s[i];
                _s[i] = _s[j];
                _s[j] = swap;
            }
            _i = 0;
            _j = 0;
        }

        /// <summary>
        /// Yields lazily, advancing the shared state as each byte is taken, so a caller that stops
        /// early leaves the state partway through.
        /// </summary>
        private IEnumerable<byte> keyStream(int n)
        {
            int count = 0;
            while (count < n)
            {
                _i = (_i + 1) % 256;
                _j = (_j + _s[_i]) % 256;
                byte swap = _s[_i];
                _s[_i] = _s[_j]; _s[_j] = swap;
                yield return _s[(_s[_i] + _s[_j]) % 256];
                count++;
            }
        }

        
        public void Cypher(byte[] b)
        {
            Cypher(b, 0, b.Length);
        }

        /// <summary>
        /// Changes b in place; off + len must stay within b, or indexing throws after the earlier
        /// bytes have already been changed.
        /// </summary>
        public void Cypher(byte[] b, int off, int len)
        {
            int i = off;
            foreach (byte val in keyStream(len))
            {
                b[i] = (byte) (b[i] ^ val);
                i += 1;
            }
        }

        public static byte[] GenerateKey(int bits)
        {
            // Accepts 40 to 128 bits in steps of 8, so keys are 5 to 16 bytes long; 128 bits gives
            // 16 bytes.
            if (bits < 40 || bits > 128 || bits % 8 != 0)
                throw new InvalidOperationException();
            byte[] bytes = new byte[bits / 8];
            GENERATOR.GetBytes(bytes);
            return bytes;
        }

        public static byte[] GenerateKey()
        {
            return GenerateKey(128);
        }
    }
}

using System;
using System.Text;

namespace Fendelix.Phone.Core.Net.Crypto
{
    /// <summary>
    /// MD5 as specified in RFC 1321, written out here because the phone's framework has no MD5.
    /// The running state is kept in an ABCDStruct.
    /// </summary>
    public static class MD5Core
    {
        // Per-step left-rotation amounts, four per round.
        private static readonly int[] Shifts = new int[]
        {
            7, 12, 17, 22,
            5, 9, 14, 20,
            4, 11, 16, 23,
            6, 10, 15, 21
        };

        // T[i] = floor(abs(sin(i + 1)) * 2^32), RFC 1321 section 3.4.
        private static readonly uint[] T = new uint[]
        {
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1, 0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
        };

        /// <summary>
        /// Returns the digest as 32 lowercase hex digits, e.g. "d41d8cd98f00b204e9800998ecf8427e"
        /// for an empty input.
        /// </summary>
        public static string GetHashString(byte[] input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            byte[] hash = GetHash(input);
            StringBuilder hex = new StringBuilder(32);
            foreach (byte b in hash)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }

        private static byte[] GetHash(byte[] input)
        {
            ABCDStruct abcd = new ABCDStruct();
            abcd.A = 0x67452301;
            abcd.B = 0xefcdab89;
            abcd.C = 0x98badcfe;
            abcd.D = 0x10325476;

            // Every whole 64-byte block of the input.
            int start = 0;
            while (start <= input.Length - 64)
            {
                TransformBlock(ref abcd, input, start);
                start += 64;
            }

            // The rest, then the 0x80 byte, zero padding to 56 bytes mod 64, and the bit length as
            // a little-endian 64-bit number. That is one more block, or two when the rest is 56
            // bytes or longer.
            int rest = input.Length - start;
            byte[] tail = new byte[rest < 56 ? 64 : 128];
            Array.Copy(input, start, tail, 0, rest);
            tail[rest] = 0x80;
            ulong bitLength = (ulong)input.Length * 8;
            for (int i = 0; i < 8; i++)
            {
                tail[tail.Length - 8 + i] = (byte)(bitLength >> (8 * i));
            }
            for (int offset = 0; offset < tail.Length; offset += 64)
            {
                TransformBlock(ref abcd, tail, offset);
            }

            // The digest is A, B, C, D, each written low byte first.
            byte[] output = new byte[16];
            WriteWord(abcd.A, output, 0);
            WriteWord(abcd.B, output, 4);
            WriteWord(abcd.C, output, 8);
            WriteWord(abcd.D, output, 12);
            return output;
        }

        /// <summary>
        /// Runs the four rounds of 16 steps over one 64-byte block and adds the result to the
        /// state.
        /// </summary>
        private static void TransformBlock(ref ABCDStruct abcd, byte[] block, int offset)
        {
            uint[] x = new uint[16];
            for (int i = 0; i < 16; i++)
            {
                int p = offset + i * 4;
                x[i] = (uint)(block[p] | (block[p + 1] << 8) | (block[p + 2] << 16) | (block[p + 3] << 24));
            }

            uint a = abcd.A;
            uint b = abcd.B;
            uint c = abcd.C;
            uint d = abcd.D;

            unchecked
            {
                for (int i = 0; i < 64; i++)
                {
                    uint f;
                    int k;
                    int round = i / 16;
                    switch (round)
                    {
                        case 0:
                            f = (b & c) | (~b & d);
                            k = i;
                            break;
                        case 1:
                            f = (b & d) | (c & ~d);
                            k = (5 * i + 1) % 16;
                            break;
                        case 2:
                            f = b ^ c ^ d;
                            k = (3 * i + 5) % 16;
                            break;
                        default:
                            f = c ^ (b | ~d);
                            k = (7 * i) % 16;
                            break;
                    }

                    uint sum = a + f + T[i] + x[k];
                    int s = Shifts[round * 4 + i % 4];
                    uint temp = d;
                    d = c;
                    c = b;
                    b = b + ((sum << s) | (sum >> (32 - s)));
                    a = temp;
                }

                abcd.A += a;
                abcd.B += b;
                abcd.C += c;
                abcd.D += d;
            }
        }

        private static void WriteWord(uint value, byte[] output, int offset)
        {
            output[offset] = (byte)value;
            output[offset + 1] = (byte)(value >> 8);
            output[offset + 2] = (byte)(value >> 16);
            output[offset + 3] = (byte)(value >> 24);
        }
    }
}

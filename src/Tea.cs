/*
 * Encrypts and decrypts strings with TEA under a key fixed in the class, and gives Base64 text.
 * Encrypt pads the UTF-8 bytes to whole blocks, runs Code in place over each 8-byte block and
 * Base64-encodes the result. Decrypt reverses the order: it decodes, runs Code backwards over each
 * block, then drops as many trailing bytes as the last byte names.
 */
using System;
using System.Text;

namespace TeaCrypto
{
    // TEA, the Tiny Encryption Algorithm, over the UTF-8 bytes of a string in whole 8-byte blocks;
    // the last block is filled with as many bytes as it lacks, each holding that count (1 to 8).
    internal class Tea
    {
        private static readonly uint[] Key = { 0x7A3C91E5, 0x1D84F26B, 0xC05B3E97, 0x6E2A48D1 };
        private const uint Delta = 0x9E3779B9;
        private const uint DecryptSum = 0xC6EF3720; // Delta * 32

        internal static string Encrypt(string plain)
        {
            byte[] data = Encoding.UTF8.GetBytes(plain);
            // fill is 1 to 8 and never 0. A 5-byte string gets 3 bytes of value 3, and a 16-byte
            // string gets a whole extra block of eights, so Decrypt can always read the count from
            // the last byte.
            int fill = 8 - data.Length % 8;
            byte[] blocks = new byte[data.Length + fill];
            data.CopyTo(blocks, 0);
            for (int i = data.Length; i < blocks.Length; i++)
                blocks[i] = (byte)fill;
            for (int i = 0; i < blocks.Length; i += 8)
                Code(blocks, i, true);
            return Convert.ToBase64String(blocks);
        }

        internal static string Decrypt(string cipher)
        {
            byte[] blocks = Convert.FromBase64String(cipher);
            for (int i = 0; i < blocks.Length; i += 8)
                Code(blocks, i, false);
            // An empty cipher gives an empty array, and indexing its last byte throws. A length
            // that is not a multiple of 8 makes BitConverter throw in Code.
            return Encoding.UTF8.GetString(blocks, 0, blocks.Length - blocks[blocks.Length - 1]);
        }

        private static void Code(byte[] blocks, int offset, bool encrypt)
        {
            // BitConverter reads and writes the two words in the machine's byte order, so the
            // Base64 text depends on that order.
            uint v0 = BitConverter.ToUInt32(blocks, offset);
            uint v1 = BitConverter.ToUInt32(blocks, offset + 4);
            // Decrypt starts sum at Delta times 32 (mod 2^32) and steps it down after each round,
            // v1 before v0, so each round undoes the matching encrypt round in reverse.
            uint sum = encrypt ? 0 : DecryptSum;
            for (int round = 0; round < 32; round++)
            {
                if (encrypt)
                {
                    sum += Delta;
                    v0 += ((v1 << 4) + Key[0]) ^ (v1 + sum) ^ ((v1 >> 5) + Key[1]);
                    v1 += ((v0 << 4) + Key[2]) ^ (v0 + sum) ^ ((v0 >> 5) + Key[3]);
                }
                else
                {
                    v1 -= ((v0 << 4) + Key[2]) ^ (v0 + sum) ^ ((v0 >> 5) + Key[3]);
                    v0 -= ((v1 << 4) + Key[0]) ^ (v1 + sum) ^ ((v1 >> 5) + Key[1]);
                    sum -= Delta;
                }
            }
            BitConverter.GetBytes(v0).CopyTo(blocks, offset);
            BitConverter.GetBytes(v1).CopyTo(blocks, offset + 4);
        }
    }
}

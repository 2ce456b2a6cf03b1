/*
 * Extension helpers for converting between hex strings, ASCII bytes and strings, for checking that
 * text holds only printable ASCII, and for a 32-bit hash in the style of Jenkins' one-at-a-time
 * hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FlashGordon.Utils
{
    public static class OTPUtils
    {
        public static byte[] StringToByteArray(this string hex)
        {
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];

            // Each pair of characters becomes one byte, so "0A1F" gives {0x0A, 0x1F}. An odd
            // length makes the last Substring throw.
            for (int i = 0; i < numChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);

            return bytes;
        }

        public static byte[] ToASCIIBytes(this string input)
        {
            return Encoding.ASCII.GetBytes(input);
        }

        public static string ToASCIIString(this byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }
        
        public static string ToHexString(this string input)
        {
            // There is no zero padding: 'A' (65) gives "41", but a char of value 10 gives just
            // "A". The byte cast keeps only the low 8 bits.
            return input.Aggregate("", (res, c) => res + ((byte)c).ToString("X"));
        }

        public static bool IsASCII(this string input)
        {
            // Matches any character outside space through tilde, so an empty string counts as
            // ASCII.
            var regex = new Regex(@"[^ -~]+", RegexOptions.None);
            return !regex.IsMatch(input);
        }

        public static uint GetJenkinsHash(this IEnumerable<byte> data)
        {
            // The hash is seeded with the byte count, and the bytes are then mixed from last to
            // first. The additions wrap modulo 2^32.
            uint hash = (uint)data.Count();
            hash += (hash << 10);
            hash ^= (hash >> 6);

            foreach (var b in data.Reverse())
            {
                hash += b;
                hash += (hash << 10);
                hash ^= (hash >> 6);
            }

            hash += (hash << 3);
            hash ^= (hash >> 11);
            hash += (hash << 15);

            return hash;
        }
    }
}

/*
 * Converts text to and from uppercase hexadecimal byte strings, using either the platform default
 * encoding or an encoding chosen by code page number. A decoder reverses its encoder only when
 * both use the same encoding.
 */
using System;
using System.Linq;
using System.Text;

namespace Common
{
    public static class Common
    {
        public static string ToHex(string input)
        {
            byte[] data = System.Text.Encoding.Default.GetBytes(input);
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // X2 gives two uppercase digits per byte, so byte 0x0A becomes "0A" and the output
                // is always twice as long as the byte count.
                builder.Append(data[i].ToString("X2"));
            }
            return builder.ToString();
        }

        public static string ToHex(string input, int codePage)
        {
            byte[] data = System.Text.Encoding.GetEncoding(codePage).GetBytes(input);
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                builder.Append(data[i].ToString("X2"));
            }
            return builder.ToString();
        }

        public static string ToString(string inputHex)
        {
            // Odd-length input cannot be split into two-digit pairs, so an empty string is
            // returned instead of throwing. A pair that is not hex still makes Convert.ToByte
            // throw.
            if (inputHex.Length % 2 != 0)
            {
                return "";
            }
            int size = inputHex.Length / 2;
            byte[] data = new byte[size];
            for (int i = 0; i < size; i++)
            {
                data[i] = Convert.ToByte(inputHex.Substring(i * 2, 2), 16);
            }
            return System.Text.Encoding.Default.GetString(data);
        }

        public static string ToString(string inputHex, int codePage)
        {
            if (inputHex.Length % 2 != 0)
            {
                return "";
            }
            int size = inputHex.Length / 2;
            byte[] data = new byte[size];
            for (int i = 0; i < size; i++)
            {
                data[i] = Convert.ToByte(inputHex.Substring(i * 2, 2), 16);
            }
            return System.Text.Encoding.GetEncoding(codePage).GetString(data);
        }

    }
}

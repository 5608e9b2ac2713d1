using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace CaldaVia
{
    public static class ByteExtensions
    {
        /// <summary>
        /// Converts an array of bytes into a string of hexadecimals.
        /// </summary>
        /// <param name="data">The data to convert.</param>
        /// <returns>Returns a string that represents the converted data.</returns>
        [return: NotNull]
        public static string ToHexString(this byte[] data)
        {
            // Each byte becomes two uppercase digits, so {0x0A, 0xFF} gives "0AFF". Null or empty
            // input gives "".
            return data != null ? data.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))
                                      .Aggregate("", (s1, s2) => s1 + s2)
                                : "";
        }

        /// <summary>
        /// Converts an array of bytes into a string.
        /// </summary>
        /// <param name="data">The byte array to convert.</param>
        /// <returns>Returns the resulting string.</returns>
        [return: NotNull]
        public static string ToString(this byte[] data)
        {
            // Calling data.ToString() binds to object.ToString, so this runs only when called as
            // ByteExtensions.ToString(data). The text depends on the platform's default encoding.
            return data != null ? Encoding.Default.GetString(data) : "";
        }

        /// <summary>
        /// Converts a hex-string into an array of bytes.
        /// </summary>
        /// <param name="hex">The string to convert.</param>
        /// <returns>Returns an array of bytes.</returns>
        [return: NotNull]
        public static byte[] ToHexByteArray(this String hex)
        {
            // Reads two characters per byte, either case, so "0AFF" gives {0x0A, 0xFF}. An odd
            // length makes the last Substring throw, non-hex characters throw FormatException, and
            // a null string throws.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Converts a Drawing.Printing.PrinterSettings.StringCollection to an array of
        /// strings.
        /// </summary>
        /// <param name="collection">The collection to convert.</param>
        /// <returns>Returns an array of strings containing the converted data.</returns>
        [return: MaybeNull]
        public static string[] ToArray(this PrinterSettings.StringCollection collection)
        {
            // Null gives null, not an empty array.
            if (collection == null) return null;
            string[] result = new string[collection.Count];
            for (int i = 0; i < collection.Count; i++)
            {
                result[i] = collection[i];
            }
            return result;
        }

        /// <summary>
        /// Reverses an array of bytes.
        /// </summary>
        /// <param name="data">The byte array.</param>
        /// <returns>Returns a reversed version of the byte array.</returns>
        [return: MaybeNull]
        public static byte[] Flip(this byte[] data)
        {
            if (data == null) return null;
            byte[] result = new byte[data.Length];
            // j starts at the last index and moves down as i moves up. The input is left
            // unchanged, and an empty array gives an empty array.
            for (int i = 0, j = data.Length - 1; i < data.Length; i++)
            {
                result[i] = data[j];
                j--;
            }
            return result;
        }
    }
}

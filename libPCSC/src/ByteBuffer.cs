using System.Linq;

namespace libPCSC
{
    public static class ByteBuffer
    {
        /// <summary>The bytes as hex digits (X2), joined by the separator; empty for null.</summary>
        public static string HexStringFromBytes(byte[] bytes, string separator)
        {
            // For example, {0x0A, 0xFF} with ":" gives "0A:FF".
            return bytes == null ? "" : string.Join(separator, bytes.Select(b => b.ToString("X2")));
        }
    }
}

namespace libPCSC.DesFire
{
    /// <summary>The key numbers of a file's access rights (E: free, F: never).</summary>
    public class AccessRights
    {
        /// <summary>
        /// Each right is meant to hold one nibble. A value above 0xF would spill into the
        /// neighbouring field of Value.
        /// </summary>
        public byte Read { get; set; }
        public byte Write { get; set; }
        public byte ReadWrite { get; set; }
        public byte Change { get; set; }

        /// <summary>Read &lt;&lt; 12 | Write &lt;&lt; 8 | ReadWrite &lt;&lt; 4 | Change.</summary>
        public int Value => Read << 12 | Write << 8 | ReadWrite << 4 | Change;

        /// <summary>
        /// Only the low 16 bits are used, one nibble per right. For example, 0x1234 gives Read 1,
        /// Write 2, ReadWrite 3, Change 4, and Value turns that back into 0x1234.
        /// </summary>
        public static AccessRights GetFromValue(int value)
        {
            return new AccessRights
            {
                Read = (byte)(value >> 12 & 0xF),
                Write = (byte)(value >> 8 & 0xF),
                ReadWrite = (byte)(value >> 4 & 0xF),
                Change = (byte)(value & 0xF)
            };
        }
    }
}

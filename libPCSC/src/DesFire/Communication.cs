namespace libPCSC.DesFire
{
    /// <summary>Communication settings of a file.</summary>
    public enum Communication : byte
    {
        /// <summary>
        /// Cast to byte and sent as the communication setting in CreateStdDataFile.
        /// </summary>
        plain = 0x00,
        maced = 0x01,
        enciphered = 0x03
    }
}

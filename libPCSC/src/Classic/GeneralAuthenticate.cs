namespace libPCSC.Classic
{
    /// <summary>The data block of General Authenticate: 01 | block MSB | block LSB | key type | key number.</summary>
    public struct GeneralAuthenticate
    {
        public byte Msb { get; set; }
        public byte Lsb { get; set; }
        public byte KeyNumber { get; set; }
        public ClassicKeyType KeyType { get; set; }

        /// <summary>
        /// Always five bytes in the order given above, with KeyType cast to its byte value.
        /// </summary>
        public byte[] ToArray()
        {
            return new byte[] { 0x01, Msb, Lsb, (byte)KeyType, KeyNumber };
        }
    }
}

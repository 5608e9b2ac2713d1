namespace libPCSC.Classic
{
    /// <summary>
    /// MIFARE Classic 1K/4K through the reader's storage-card commands (PC/SC part 3).
    /// </summary>
    public class MifareClassic : SmartCard
    {
        public MifareClassic(string readerName) : base(readerName) { }

        /// <summary>Loads a 6-byte key into the reader's key slot keyNumber.</summary>
        public bool LoadKey(KeyStructure keyStructure, int keyNumber, byte[] key)
        {
            // keyNumber is cast to byte, so only its low 8 bits reach the reader. The key bytes
            // are sent as command data.
            return SendCommand(0xff, 0x82, (byte)keyStructure, (byte)keyNumber, key, 0x00).IsSuccess;
        }

        /// <summary>Authenticates the sector of the block with the key in the reader's slot keyNumber.</summary>
        public bool Authenticate(byte block, ClassicKeyType keyType, int keyNumber)
        {
            // Msb is always 0, so only block addresses 0–255 can be authenticated.
            var data = new GeneralAuthenticate { Msb = 0, Lsb = block, KeyNumber = (byte)keyNumber, KeyType = keyType };
            return SendCommand(0xff, 0x86, 0x00, 0x00, data.ToArray(), 0x00).IsSuccess;
        }

        /// <summary>The 16 bytes of the block, null when the card refuses.</summary>
        public byte[] Read(byte block)
        {
            // Asks for exactly 16 bytes, which is one block.
            var res = SendCommand(0xff, 0xb0, 0x00, block, null, 16);
            return res.IsSuccess ? res.Data : null;
        }

        /// <summary>
        /// data is sent as given, with no length check here; only the success flag is returned.
        /// </summary>
        public bool Write(byte block, byte[] data)
        {
            return SendCommand(0xff, 0xd6, 0x00, block, data, 0x00).IsSuccess;
        }
    }
}

/*
 * Wraps a card on a named reader with key loading, authentication and page access, where a read or
 * write carries one 32-bit value. Read returns 0 for addresses above 43 or for replies without
 * data. Write silently ignores addresses outside 4 to 39. Neither method reports failure to the
 * caller.
 */
namespace libPCSC.Ultraligth
{
    /// <summary>
    /// http://www.nxp.com/documents/data_sheet/MF1L_H3.pdf
    /// </summary>
    public class SmartCardMul : SmartCard
    {
        public static readonly byte[] Atr = new byte[]
        {
            0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x3A, 0x00, 0x00, 0x00, 0x00, 0x51
        };
        public SmartCardMul(string readerName) : base(readerName) { }
        public byte[] GetVersion()
        {
            return SendCommand(0xff, 0xca, 0x00, 0x00, null, 0x00).Data;
        }
        public bool LoadKey(Classic.KeyStructure keyStructure, int keyNumber, byte[] key)
        {
            // keyNumber is cast to a byte, so values above 255 wrap; for example, 256 becomes 0.
            return SendCommand(0xff, 0x82, (byte)keyStructure, (byte)keyNumber, key, 0x00).IsSuccess;
        }
        public bool Authenticate(byte addr, Classic.ClassicKeyType keyType, int keyNumber)
        {
            // The address is split into Msb and Lsb, and Msb is fixed at 0, so only a byte-sized
            // address can be given.
            var data = new Classic.GeneralAuthenticate { Msb = 0, Lsb = addr, KeyNumber = (byte)keyNumber, KeyType = keyType };
            return SendCommand(0xff, 0x86, 0x00, 0x00, data.ToArray(), 0).IsSuccess;
        }
        public uint Read(byte addr)
        {
            if (addr > 43)
                return 0;
            var res = SendCommand(0xff, 0xb0, 0x00, addr, null, 16);
            if (!res.HasData)
                return 0;
            // Only the first four bytes are used, in machine byte order. Write(uint) uses GetBytes
            // with the same order, so a value written and read back on one machine matches.
            return System.BitConverter.ToUInt32(res.Data, 0);
        }
        public void Write(byte addr, uint data) => Write(addr, System.BitConverter.GetBytes(data));
        public void Write(byte addr, byte[] data)
        {
            if (addr < 4 || addr > 39)
                return;
            SendCommand(0xff, 0xd6, 0x00, addr, data, 0x00);
        }
    }
}

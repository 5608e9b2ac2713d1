using System;

namespace libPCSC
{
    public class Crc16 : CrcBase<ushort>
    {
        public Crc16(ushort initialValue, ushort polynomial) : base(initialValue, polynomial) { }

        public override int ChecksumLength { get { return 2; } }
        public override ushort CalcChecksum(byte @byte, ushort register)
        {
            register ^= @byte;

            for (byte p = 8; p > 0; p--)
            {
                byte f = (byte)(register & 1);
                register >>= 1;
                if (f != 0)
                {
                    register ^= Polynomial;
                }
            }
            return register;
        }
    }

    public class Crc32 : CrcBase<UInt32>
    {
        public Crc32(UInt32 initialValue, UInt32 polynomial) : base(initialValue, polynomial) { }

        public override int ChecksumLength { get { return 4; } }

        public override UInt32 CalcChecksum(byte @byte, UInt32 register)
        {
            register ^= @byte;
            for (byte p = 8; p > 0; p--)
            {
                byte f = (byte)(register & 1);
                register >>= 1;
                if (f != 0)
                {
                    register ^= Polynomial;
                }
            }
            return register;
        }
    }
}

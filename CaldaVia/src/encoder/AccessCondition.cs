/*
 * Records, for each block of a sector, whether ClassicEncoder may write it, which key type opens
 * it and which reader key slot holds that key.
 */
using libPCSC.Classic;

namespace CaldaVia.encoder
{
    internal enum Access
    {
        Unknown = 0,
        Allow = 0x001,
        Deny =  0x002
    }
    
    internal enum KeyOrigin
    {
        Unknown = 0,
        Default = 0x001,
        SAM = 0x002
    };

    internal struct AccessCondition
    {
        public byte Block;
        public ClassicKeyType WriteKey;
        public ClassicKeyType ReadKey;

        public Access WriteAccess;
        public Access ReadAccess;

        public byte KeyNum;
    }
}

/*
 * Selects the cipher MifareDesFire uses for a key: 2K3DES or AES.
 */
namespace libPCSC.DesFire
{
    public enum KeyType
    {
        TripleDes, Aes
    }
}

/*
 * The key-type byte that General Authenticate sends: key A or key B.
 */
namespace libPCSC.Classic
{
    public enum ClassicKeyType : byte
    {
        KeyA = 0x60,
        KeyB = 0x61
    }
}

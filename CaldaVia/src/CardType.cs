/*
 * Lists the card families the program tells apart, with Unknown set to -1.
 */
namespace CaldaVia
{
    public enum CardType
    {
        Unknown = -1,
        MifareClassic1K = 0x000,
        MifareDESFire = 0x001,
        MifareClassic4k = 0x002
    }
}

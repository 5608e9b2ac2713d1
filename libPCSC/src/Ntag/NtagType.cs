/*
 * NTAG21x variants 213, 215 and 216, plus Unknown.
 */
namespace libPCSC.Ntag
{
    public enum NtagType
    {
        Unknown, Ntag213, Ntag215, Ntag216
    }
}

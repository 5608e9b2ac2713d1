/*
 * DESFire file kinds; only standard data files are listed.
 */
namespace libPCSC.DesFire
{
    public enum FileType
    {
        StandardData
    }
}

/*
 * Settings of a DESFire data file; CreateStdDataFile packs its ID, communication mode, access
 * rights and size into the create command.
 */
namespace libPCSC.DesFire
{
    public class DataFile
    {
        public DataFile(byte fileId, FileType fileType)
        {
            FileId = fileId;
            FileType = fileType;
        }

        public byte FileId { get; }

        public FileType FileType { get; }

        public int FileSize { get; set; }

        public Communication Communication { get; set; }

        public AccessRights AccessRights { get; set; }
    }
}

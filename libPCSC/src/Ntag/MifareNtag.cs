/*
 * Wraps a card reached through a named reader: it reads a version reply into byte properties and
 * uses the resulting SubType to bound page numbers. The constructor first sets every property to a
 * fixed default and then calls GetVersion. GetVersion overwrites the defaults only when the reply
 * holds at least eight bytes, so a short or empty reply leaves SubType at NtagType.Ntag213. Select
 * and Write call AssertValidPage before sending, so their checks depend on SubType as it stands at
 * that moment. Read, FastRead and ReadCnt pass their arguments straight through and return the
 * response data.
 */
namespace libPCSC.Ntag
{
    /// <summary>See NTAG_213_215_216.pdf (Document number 1695162)</summary>
    public class MifareNtag : SmartCard
    {
        public static readonly byte[] Atr = new byte[]
        {
            0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x03, 0x00, 0x00, 0x00, 0x00, 0x68
        };

        public MifareNtag(string readerName) : base(readerName)
        {
            // The defaults are consistent with each other: StorageSize 0x0F is the value
            // GetVersion maps to Ntag213. The object therefore has a usable page bound even when
            // the version query returns nothing usable.
            SubType = NtagType.Ntag213;
            VendorId = 0x04;
            ProductType = 0x04;
            ProductSubtype = 0x02;
            MajorVersion = 0x01;
            MinorVersion = 0x00;
            StorageSize = 0x0F;
            ProtocolType = 0x03;
            // The returned array is discarded; the call is made only to refresh the properties.
            GetVersion();
        }

        public NtagType SubType { get; private set; }
        public byte VendorId { get; private set; }
        public byte ProductType { get; private set; }
        public byte ProductSubtype { get; private set; }
        public byte MajorVersion { get; private set; }
        public byte MinorVersion { get; private set; }
        public byte StorageSize { get; private set; }
        public byte ProtocolType { get; private set; }

        /// <summary>
        /// Returns null without touching any property when the reply has no data or fewer than
        /// eight bytes. Otherwise bytes 1 to 7 go into the properties, and byte 0 stays only in the
        /// returned array. For example, a reply whose byte 6 is 0x11 sets StorageSize to 0x11 and
        /// SubType to Ntag215.
        /// </summary>
        public byte[] GetVersion()
        {
            var res = SendCommand(0xff, 0x60, 0x00, 0x00, null, 0x00);
            if (!res.HasData || res.Data.Length < 8)
                return null;
            var version = res.Data;
            VendorId = version[1];
            ProductType = version[2];
            ProductSubtype = version[3];
            MajorVersion = version[4];
            MinorVersion = version[5];
            StorageSize = version[6];
            ProtocolType = version[7];
            // SubType is decided by StorageSize alone. Any size other than 0x0F, 0x11 or 0x13
            // gives Unknown, and AssertValidPage then throws for every page, so Select and Write
            // stop working.
            switch (StorageSize)
            {
                case 0x0F:
                    SubType = NtagType.Ntag213;
                    break;
                case 0x11:
                    SubType = NtagType.Ntag215;
                    break;
                case 0x13:
                    SubType = NtagType.Ntag216;
                    break;
                default:
                    SubType = NtagType.Unknown;
                    break;
            }
            return version;
        }
        /// <summary>
        /// Use NTAG_I2C_PASSTHROUGH_READ command to dynamically select the NTAG IC in case more than one tag is present in the RF field.
        /// </summary>
        public void Select(byte page)
        {
            // Read mode skips the low-page rule, so pages 0 to 2 pass and only the per-type upper
            // bound applies.
            AssertValidPage(page, false);
            SendCommand(0xff, 0xa4, 0x00, page, null, 0x00);
        }
        public byte[] Read(byte page)
        {
            // No page validation runs here, unlike Select and Write, so any page byte reaches the
            // card.
            return SendCommand(0xff, 0xb0, 0x00, page, null, 0x04).Data;
        }
        public byte[] FastRead(byte startAddr, byte endAddr)
        {
            // Both addresses go into the command's parameter bytes without any range check against
            // SubType.
            return SendCommand(0xff, 0x3a, startAddr, endAddr, null, 0x10).Data;
        }
        /// <summary>Read NFC counter.</summary>
        public byte[] ReadCnt()
        {
            return SendCommand(0x00, 0x39, 0x00, 0x02, null, 0x10).Data;
        }
        public void Write(byte page, byte[] data)
        {
            // Pages 0 to 2 are refused before the type bound is checked. Page 2 throws "Invalid
            // page (write)" on any tag type, and page 45 throws "Invalid page" on Ntag213.
            AssertValidPage(page, true);
            SendCommand(0xff, 0xd6, 0x00, page, data, 0x00);
        }
        private void AssertValidPage(byte page, bool writeMode)
        {
            // Failure is signalled by throwing System.Exception, not by returning a flag.
            if (writeMode && page <= 2)
                throw new System.Exception("Invalid page (write)");
            // Upper bounds are inclusive: Ntag213 accepts up to 44, Ntag215 up to 134 and Ntag216
            // up to 230. Unknown always throws. A SubType value that none of the cases lists
            // reaches default and passes unchecked.
            switch (SubType)
            {
                default:
                    break;
                case NtagType.Ntag213:
                    if (page > 44)
                        throw new System.Exception("Invalid page");
                    break;
                case NtagType.Ntag215:
                    if (page > 134)
                        throw new System.Exception("Invalid page");
                    break;
                case NtagType.Ntag216:
                    if (page > 230)
                        throw new System.Exception("Invalid page");
                    break;
                case NtagType.Unknown:
                    throw new System.Exception("unknown tagtype");
            }
        }
    }
}

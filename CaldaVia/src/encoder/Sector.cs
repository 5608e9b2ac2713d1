/*
 * Holds ClassicEncoder's state for one sector: the three data blocks parsed from XML, one
 * AccessCondition per block including the trailer, and the key origin found on authentication.
 * Copies of the struct share the Data and AccessConditions arrays, so only KeyOrigin changes need
 * the copy stored back.
 */
namespace CaldaVia.encoder
{
    internal struct Sector
    {
        public readonly byte SectorId;
        public KeyOrigin KeyOrigin;
        public readonly byte[][] Data;
        public readonly AccessCondition[] AccessConditions;

        public Sector(byte sectorId)
        {
            Data = new byte[3][];
            SectorId = sectorId;
            AccessConditions = new AccessCondition[4];

            AccessConditions[0].Block = 0;
            AccessConditions[1].Block = 1;
            AccessConditions[2].Block = 2;
            AccessConditions[3].Block = 3;

            AccessConditions[0].WriteAccess = Access.Unknown;
            AccessConditions[1].WriteAccess = Access.Unknown;
            AccessConditions[2].WriteAccess = Access.Unknown;
            AccessConditions[3].WriteAccess = Access.Unknown;

            KeyOrigin = CaldaVia.encoder.KeyOrigin.Unknown;
        }
    }
}

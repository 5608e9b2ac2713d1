/*
 * Writes block data from an XML document onto a MIFARE Classic card through a PC/SC reader and
 * puts the supplied keys into each written sector's trailer. SaltoEncode checks the two six-byte
 * keys, groups the XML blocks by sector and passes them to WriteData. WriteData loads four keys
 * into reader slots (default and supplied, each as key A and key B). It then checks every sector's
 * access bits before any write, and after that writes three data blocks and the trailer for each
 * sector. Each write authenticates with the key type and slot that the check stored in the
 * sector's AccessConditions. Afterwards, on both outcomes, SaltoEncode overwrites the supplied-key
 * slots with the default key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using libPCSC;
using libPCSC.Classic;
using Serilog.Core;


namespace CaldaVia.encoder
{
    public class ClassicEncoder : SmartCardEncoder
    {
        /// <summary>
        /// Loaded into slots KEY_A_DFL and KEY_B_DFL, and written over the supplied-key slots by
        /// DisposeKeys.
        /// </summary>
        private readonly byte[] _classicDefaultKey = {0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};

        /// <summary>
        /// Four access-condition bytes copied into bytes 6 to 9 of every trailer that WriteData
        /// writes.
        /// </summary>
        private readonly byte[] CLASSIC_ACCESS_BITS = {0xF7, 0x8F, 0x00, 0xC4};
        private const byte KEY_DFL = 0;
        private const byte KEY_SAM = 2;
        /// <summary>
        /// Returned by GetKeyNumber as the slot number when the key origin is neither Default nor
        /// SAM.
        /// </summary>
        private const byte CONDI_UNK = 0xA0;

        /// <summary>
        /// Indexes into Keys: entry 0 is the supplied key A, entry 1 is key B.
        /// </summary>
        private const byte KEY_A = 0;
        private const byte KEY_B = 1;
        /// <summary>
        /// Reader key-slot numbers: the default key goes to slots 0 and 1 and the supplied keys to
        /// 2 and 3, so a slot number tells both origin and key type.
        /// </summary>
        private const byte KEY_A_DFL = 0;
        private const byte KEY_B_DFL = 1;
        private const byte KEY_A_SAM = 2;
        private const byte KEY_B_SAM = 3;

        /// <summary>
        /// XPath of the list whose BlockBinaryData children each carry SectorID, BlockID and hex
        /// BinaryData.
        /// </summary>
        private const string XML_ROOT_NODE = "/MifareBinaryData/BlockBinaryDataList";
        private const string XML_LIST_NODE = "BlockBinaryData";
        private const string XML_SECTOR_NODE = "SectorID";
        private const string XML_BLOCK_NODE = "BlockID";
        private const string XML_DATA_NODE = "BinaryData";

        /// <summary>
        /// Creates Card against the named reader; Keys is expected to hold key A at index 0 and key
        /// B at index 1.
        /// </summary>
        public ClassicEncoder(string reader, List<SCardKey> keys)
            : base(reader, keys)
        {
            Card = new MifareClassic(reader);
        }

        public bool Connected { get; }

        /// <summary>
        /// Card seen as MifareClassic; every card operation in this class goes through it.
        /// </summary>
        private MifareClassic ClassicCard => Card as MifareClassic;

        /// <summary>
        /// Key and XML errors return before LoadKeys, so the card and reader are untouched;
        /// EncoderWriteError can come after some sectors were already written.
        /// </summary>
        public override ErrorCode SaltoEncode(XmlDocument doc)
        {
            // Key A is read before Keys.Count is checked, so Keys must hold at least one entry.
            if (Keys[KEY_A].Key.Length < 1)
            {
                Logger.Error("#PCSC: KeyA was empty!");
                return ErrorCode.KeyNotFound;
            }

            if (Keys.Count < 2 || Keys[KEY_B].Key.Length < 1)
            {
                Logger.Error("#PCSC: KeyB was empty!");
                return ErrorCode.KeyNotFound;
            }

            // Both keys must be exactly six bytes, because WriteData copies six bytes of each into
            // the 16-byte trailer.
            if (Keys[KEY_A].Key.Length != 6)
            {
                Logger.Error($"#PCSC: KeyA has wrong length ({Keys[KEY_A].Key.Length})");
                return ErrorCode.KeyAWrongLen;
            }

            if (Keys[KEY_B].Key.Length != 6)
            {
                Logger.Error($"#PCSC: KeyB has wrong length ({Keys[KEY_B].Key.Length})");
                return ErrorCode.KeyBWrongLen;
            }

            // A missing list returns DataMalformed before any key is loaded.
            var node = doc.SelectSingleNode(XML_ROOT_NODE);

            if (node == null)
            {
                Logger.Error("#XML: Root-Node not found");
                return ErrorCode.DataMalformed;
            }

            var sectors = new Dictionary<int, Sector>();

            // Children with other names are skipped with a warning, but a BlockBinaryData missing
            // any of its three child nodes stops the whole encode.
            foreach (XmlNode listItem in node)
            {
                if (listItem.Name != XML_LIST_NODE)
                {
                    Logger.Warning("#XML: Unknown node found: <" + listItem.Name + ">");
                    continue;
                }

                var sectorNode = listItem[XML_SECTOR_NODE];
                var blockNode = listItem[XML_BLOCK_NODE];
                var dataNode = listItem[XML_DATA_NODE];

                if (sectorNode == null)
                {
                    Logger.Error("#XML: <SectorID>-Node not found");
                    return ErrorCode.DataMalformed;
                }

                if (blockNode == null)
                {
                    Logger.Error("#XML: <BlockID>-Node not found");
                    return ErrorCode.DataMalformed;
                }

                if (dataNode == null)
                {
                    Logger.Error("#XML: <BinaryData>-Node not found");
                    return ErrorCode.DataMalformed;
                }

                byte blockId, sectorId;

                try
                {
                    // Both IDs are parsed as decimal bytes; text that is not a number, or is
                    // outside 0 to 255, throws and becomes DataMalformed.
                    blockId = byte.Parse(blockNode.InnerText, CultureInfo.InvariantCulture);
                    sectorId = byte.Parse(sectorNode.InnerText, CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    Logger.Error("#XML: Parse-Exception: " + e.Message);
                    return ErrorCode.DataMalformed;
                }

                // This call sits outside the try block, so odd-length hex throws out of
                // SaltoEncode instead of returning DataMalformed.
                var data = StringToByteArray(dataNode.InnerText);

                // Each sector is stored once; writing into its Data array below updates the stored
                // entry because the struct copy holds the same array reference.
                if (!sectors.TryGetValue(sectorId, out var sector))
                {
                    sector = new Sector(sectorId);
                    sectors.Add(sectorId, sector);
                }

                // Sector.Data has three entries, so BlockID must be 0, 1 or 2 and a larger value
                // throws; a repeated sector and block pair overwrites the earlier data.
                sector.Data[blockId] = data;
            }

            var list = new List<Sector>();
            list.AddRange(sectors.Values);

            // DisposeKeys runs on both outcomes so the supplied keys are cleared from reader slots
            // 2 and 3; its own result is ignored.
            if (!WriteData(list))
            {
                DisposeKeys();
                return ErrorCode.EncoderWriteError;
            }

            DisposeKeys();

            return ErrorCode.Success;
        }

        /// <summary>
        /// Stops at the first slot that fails to load, so the slots after it keep whatever they
        /// held before.
        /// </summary>
        private bool LoadKeys()
        {
            if (!ClassicCard.LoadKey(KeyStructure.NonVolatileMemory, KEY_A_DFL, _classicDefaultKey))
            {
                Logger.Error("#PCSC: Could not load DFL KEY A!");
                return false;
            }

            if (!ClassicCard.LoadKey(KeyStructure.NonVolatileMemory, KEY_B_DFL, _classicDefaultKey))
            {
                Logger.Error("#PCSC: Could not load DFL KEY B!");
                return false;
            }

            if (!ClassicCard.LoadKey(KeyStructure.NonVolatileMemory, KEY_A_SAM, Keys[KEY_A].Key))
            {
                Logger.Error("#PCSC: Could not load SAM KEY A!");
                return false;
            }

            if (!ClassicCard.LoadKey(KeyStructure.NonVolatileMemory, KEY_B_SAM, Keys[KEY_B].Key))
            {
                Logger.Error("#PCSC: Could not load SAM KEY B!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets slots 2 and 3 to the default key, which slots 0 and 1 already hold; if slot 2
        /// fails, slot 3 is left unchanged.
        /// </summary>
        private bool DisposeKeys()
        {
            if (!ClassicCard.LoadKey(KeyStructure.NonVolatileMemory, KEY_A_SAM, _classicDefaultKey))
            {
                Logger.Error("#PCSC: Could not delete SAM KEY A!");
                return false;
            }

            if (!ClassicCard.LoadKey(KeyStructure.NonVolatileMemory, KEY_B_SAM, _classicDefaultKey))
            {
                Logger.Error("#PCSC: Could not delete SAM KEY B!");
                return false;
            }

            return true;
        }


        /**
         * Checks if the write condition is fine
         *
         * returns false if the card is not suitable for encoding!
         */
        private bool CheckAccessCondition(ref Sector sector)
        {
            // Tries key A on the trailer block, first from the default slot and then from the
            // supplied-key slot. Whichever works sets KeyOrigin and so decides which slots the
            // later writes use.
            KeyOrigin authMethod;

            // The trailer block number is SectorId * 4 + 3, e.g. sector 5 gives block 23.
            if (ClassicCard.Authenticate((byte)(sector.SectorId * 4 + 3), ClassicKeyType.KeyA, KEY_A_DFL))
            {
                authMethod = KeyOrigin.Default;
            }
            else if (ClassicCard.Authenticate((byte)(sector.SectorId * 4 + 3), ClassicKeyType.KeyA, KEY_A_SAM))
            {
                authMethod = KeyOrigin.SAM;
            }
            else return false;

            sector.KeyOrigin = authMethod;

            // The trailer is read while the key-A session is open; a null or empty result rejects
            // the sector.
            var buffer = ClassicCard.Read((byte)(sector.SectorId * 4 + 3));

            if (buffer == null || buffer.Length < 1) return false;

            // Splits the access bits into C1, C2 and C3 nibbles, then takes each block's three-bit
            // condition from them.
            var conditionBytes = GetConditionBytes(buffer);
            var block0Condition = GetConditionBits(0, conditionBytes);
            var block1Condition = GetConditionBits(1, conditionBytes);
            var block2Condition = GetConditionBits(2, conditionBytes);
            var block3Condition = GetConditionBits(3, conditionBytes);

            // Sets WriteAccess and WriteKey for each block; a denied block keeps the WriteKey it
            // already had.
            CheckWriteConditionBlock(0, block0Condition, ref sector.AccessConditions[0]);
            CheckWriteConditionBlock(1, block1Condition, ref sector.AccessConditions[1]);
            CheckWriteConditionBlock(2, block2Condition, ref sector.AccessConditions[2]);
            CheckWriteConditionBlock(3, block3Condition, ref sector.AccessConditions[3]);

            // Slot numbers are worked out now so that WriteBlock and WriteTrailer can authenticate
            // without repeating the check.
            sector.AccessConditions[0].KeyNum = GetKeyNumber(sector.AccessConditions[0].WriteKey, sector.KeyOrigin);
            sector.AccessConditions[1].KeyNum = GetKeyNumber(sector.AccessConditions[1].WriteKey, sector.KeyOrigin);
            sector.AccessConditions[2].KeyNum = GetKeyNumber(sector.AccessConditions[2].WriteKey, sector.KeyOrigin);
            sector.AccessConditions[3].KeyNum = GetKeyNumber(sector.AccessConditions[3].WriteKey, sector.KeyOrigin);

            // Any denied data block rejects the card, because WriteData writes all three data
            // blocks of every sector.
            for (var i = 0; i < 3; i++)
                if (sector.AccessConditions[i].WriteAccess == Access.Deny) return false;

            // A denied trailer is accepted only when the supplied key A opened the sector;
            // WriteTrailer then leaves that trailer unchanged.
            return sector.AccessConditions[3].WriteAccess != Access.Deny || sector.KeyOrigin == KeyOrigin.SAM;
        }

        /// <summary>
        /// Maps origin and key type to a reader slot: Default gives 0 or 1, and SAM gives 2 for
        /// KeyA or 3 for any other type.
        /// </summary>
        private static byte GetKeyNumber(ClassicKeyType keyType, KeyOrigin keyOrigin)
        {
            switch (keyOrigin)
            {
                case KeyOrigin.Default:
                    return keyType == ClassicKeyType.KeyA ? KEY_A_DFL : KEY_B_DFL;
                case KeyOrigin.SAM:
                    return keyType == ClassicKeyType.KeyA ? KEY_A_SAM : KEY_B_SAM;
                default:
                    return CONDI_UNK;
            }
        }

        /// <summary>
        /// c holds C1, C2 and C3 for one block; data blocks and the trailer use different tables,
        /// and a blockNo above 3 leaves condition unchanged.
        /// </summary>
        private static void CheckWriteConditionBlock(byte blockNo, IReadOnlyList<bool> c, ref AccessCondition condition)
        {
            if (blockNo < 3)
            {
                //000
                if (!c[0] && !c[1] && !c[2])
                {
                    // Code 000 lets key A write the data block.
                    condition.WriteAccess = Access.Allow;
                    condition.WriteKey = ClassicKeyType.KeyA;
                    return;
                }

                //100
                //110
                //011
                if (c[0] && !c[2] || !c[0] && c[1] && c[2] || !c[1] && !c[2])
                {
                    // The test also matches 000 and 100 twice, but 000 returned above, so this
                    // branch covers exactly 100, 110 and 011.
                    condition.WriteAccess = Access.Allow;
                    condition.WriteKey = ClassicKeyType.KeyB;
                    return;
                }

                // The remaining data-block codes 001, 010, 101 and 111 deny writing.
                condition.WriteAccess = Access.Deny;
                return;
            }

            // Only block 3, the trailer, goes on to the table below.
            if (blockNo != 3) return;

            //Access-Condition for a Trailer

            //001
            if (!c[0] && !c[1] && c[2])
            {
                // Code 001 lets key A write the trailer.
                condition.WriteAccess = Access.Allow;
                condition.WriteKey = ClassicKeyType.KeyA;
                return;
            }

            //011
            //101
            if (!c[0] && c[1] && c[2] || c[0] && !c[1] && c[2])
            {
                // Codes 011 and 101 let key B write the trailer.
                condition.WriteAccess = Access.Allow;
                condition.WriteKey = ClassicKeyType.KeyB;
                return;
            }

            //000
            //010
            //100
            //110
            //111
            condition.WriteAccess = Access.Deny;
            return;
        }

        /// <summary>
        /// Takes C1 from the high nibble of trailer byte 7, C2 from the low nibble of byte 8 and C3
        /// from its high nibble; bit n of each nibble belongs to block n, so the buffer needs at
        /// least nine bytes.
        /// </summary>
        private static byte[] GetConditionBytes(IReadOnlyList<byte> buffer)
        {
            return new[] {
                (byte)(buffer[7] >> 4),
                (byte)(buffer[8] & 0x0F),
                (byte)(buffer[8] >> 4)
            };
        }

        /// <summary>
        /// Returns {C1, C2, C3} for one block. Example: with c = {0x1, 0x0, 0x8}, block 0 gives
        /// {true, false, false} and block 3 gives {false, false, true}.
        /// </summary>
        private static bool[] GetConditionBits(byte blockNo, IReadOnlyList<byte> c)
        {
            var result = new bool[3];
            var b = (byte)(1 << blockNo);

            result[0] = (c[0] & b) > 0;
            result[1] = (c[1] & b) > 0;
            result[2] = (c[2] & b) > 0;

            return result;
        }


        /// <summary>
        /// Checks every sector before writing any, so a rejected card is left unwritten; a failure
        /// inside the write loop stops there, and earlier sectors stay rewritten.
        /// </summary>
        private bool WriteData(IList<Sector> sectorList)
        {
            var trailer = new byte[16];

            // All four slots must load, because the check may need the default or the supplied key
            // A, and the writes may need either key B.
            if (!LoadKeys())
            {
                Logger.Error("#PCSC: Not all keys could be loaded.");
                return false;
            }

            //check all access conditions...
            for (var j = 0; j < sectorList.Count; j++)
            {
                var sector = sectorList[j];
                // The check changes a copy, so it is stored back; KeyOrigin is a value field and
                // would otherwise be lost.
                if (!CheckAccessCondition(ref sector))
                {
                    Logger.Error("#PCSC: Insufficient write condition found on ClassicCard. Card is not ready for encoding.");
                    return false;
                }

                sectorList[j] = sector;
            }

            // Trailer layout: key A in bytes 0-5, access bits in 6-9 and key B in 10-15; every
            // sector receives the same trailer.
            Array.Copy(Keys[KEY_A].Key, 0, trailer, 0, 6);
            Array.Copy(Keys[KEY_B].Key, 0, trailer, 10, 6);
            Array.Copy(CLASSIC_ACCESS_BITS, 0, trailer, 6, 4);

            foreach (var sector in sectorList)
            {
                // Data blocks go first, because once the trailer is rewritten the sector has new
                // keys and access bits, not the ones the check read.
                for (byte i = 0; i < 3; i++)
                    if (!WriteBlock(sector, i, true))
                        return false;

                if (!WriteTrailer(sector, trailer))
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Authenticates and writes one data block; with check set it reads the block back and logs
        /// any difference, but only an authentication or write failure returns false.
        /// </summary>
        private bool WriteBlock(Sector sector, byte block, bool check = false)
        {
            //get block number
            var blockNo = (byte)((sector.SectorId * 4) + block);

            //get write key
            var keyNo = sector.AccessConditions[block].KeyNum;
            var keyType = sector.AccessConditions[block].WriteKey;

            //try authentication
            if (!ClassicCard.Authenticate(blockNo, keyType, keyNo))
            {
                Logger.Error($"#PCSC: Sector [{sector.SectorId}] Block [{block}] [{blockNo}] failed authentication");
                return false;
            }

            //try writing data
            if (!ClassicCard.Write(blockNo, sector.Data[block]))
            {
                Logger.Error($"#PCSC: Sector [{sector.SectorId}] Block [{block}] [{blockNo}] unable to write!");
                Logger.Error($"#PCSC: Access condition: {sector.AccessConditions[block].WriteAccess}/{sector.KeyOrigin}");
                return false;
            }

            if (!check) return true;

            // Read-back happens right after the write, inside the same authenticated session.
            var data = ClassicCard.Read(blockNo);

            // A null read counts as nothing to verify and returns true.
            if (data == null) return true;

            if (data.Length < 1)
            {
                Logger.Error($"#PCSC: Could not read block {blockNo}.");
            }
            else if (data.Length != sector.Data[block].Length)
            {
                Logger.Error($"#PCSC: Read data length from block {blockNo} is not 16 bytes.");
            }
            else
                for (byte b = 0; b < sector.Data[block].Length; b++)
                    if (data[b] != sector.Data[block][b])
                        Logger.Error($"#PCSC: Data mismatch on block {blockNo}, byte {b}: {data[b]:X2} <> {sector.Data[block][b]:X2}");

            return true;
        }

        /// <summary>
        /// Writes the prepared trailer with the trailer's stored slot and key type. A denied
        /// trailer on a sector opened with the supplied key is skipped and counts as success.
        /// </summary>
        private bool WriteTrailer(Sector sector, byte[] trailer)
        {
            //get block number
            var blockNo = (byte)((sector.SectorId * 4) + 3);

            var keyNo = sector.AccessConditions[3].KeyNum;
            var keyType = sector.AccessConditions[3].WriteKey;

            if (sector.AccessConditions[3].WriteAccess == Access.Deny)
            {
                if (sector.KeyOrigin == KeyOrigin.SAM) return true;
                Logger.Error($"#PCSC: Sector-Trailer [{sector.SectorId}] cannot be written.");
                return false;
            }

            //try auth
            if (!ClassicCard.Authenticate(blockNo, keyType, keyNo))
            {
                Logger.Error($"#PCSC: Sector-Trailer [{sector.SectorId}] failed authentication.");
                return false;
            }

            //try writing
            if (!ClassicCard.Write(blockNo, trailer))
            {
                Logger.Error($"#PCSC: Failed writing sector-trailer [{sector.SectorId}]");
                return false;
            }

            return true;
        }
    }
}

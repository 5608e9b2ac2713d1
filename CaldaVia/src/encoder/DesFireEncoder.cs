/*
 * Formats a MIFARE DESFire card and writes one file of XML-supplied data into a fixed application.
 * SaltoEncode checks the 16-byte key and parses the XML, then runs a fixed sequence. It
 * authenticates at card level, formats, authenticates again, creates and selects the application,
 * and authenticates inside it. It then creates the file, writes the data, and finally sets the
 * application's key 0 to the supplied key. Each step returns a bool and logs LastResponse errors,
 * and the first false ends the run with EncoderWriteError. Both authentication helpers can return
 * true when no key worked, so only a later step then stops the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using libPCSC;
using libPCSC.DesFire;


namespace CaldaVia.encoder
{
    public class DesFireEncoder : SmartCardEncoder
    {
        /// <summary>
        /// Application ID that is created if absent and then selected on every card.
        /// </summary>
        private const uint AID = 0xF4_8E_F1;

        /// <summary>
        /// Key-setting bytes passed unchanged to CreateApplication.
        /// </summary>
        private const byte KEY_SETTINGS = 0x0B;
        private const byte KEY_SETTINGS2 = 0x81;

        /// <summary>
        /// Key version used both when authenticating with the supplied key and when ChangeKey
        /// installs it.
        /// </summary>
        private const byte AES_KEY_VERSION = 0x26;
        /// <summary>
        /// Size given to a newly created file; an existing file keeps its own size.
        /// </summary>
        private const int FILE_SIZE = 512;
        private const Communication FILE_MODE = Communication.plain;
        /// <summary>
        /// Converted with AccessRights.GetFromValue into the rights of a new file.
        /// </summary>
        private const int FILE_ACCESS = 0x00;

        /// <summary>
        /// SelectSingleNode returns only the first FileBinaryData, so any further entries are
        /// ignored.
        /// </summary>
        private const string XML_ROOT_NODE = "/DesfireBinaryData/FileBinaryDataList/FileBinaryData";
        private const string XML_DATA_NODE = "BinaryData";
        private const string XML_ADDRESS_NODE = "StartAddress";
        private const string XML_ID_NODE = "FileID";

        /// <summary>
        /// Sixteen-byte key used for every authentication attempt before the supplied key is
        /// installed.
        /// </summary>
        private readonly byte[] _defaultKey = new byte[16];

        public DesFireEncoder(string reader, List<SCardKey> keys) : base(reader, keys)
        {
            Card = new MifareDesFire(reader);
        }

        private MifareDesFire DesfireCard => Card as MifareDesFire;

        public override ErrorCode SaltoEncode(XmlDocument doc)
        {
            if (doc is null)
            {
                Logger.Error("XML: Null-Pointer at SaltoEncode; No XML DOC was given.");
                return ErrorCode.DataMalformed;
            }

            // Keys[0] is the application master key and must be 16 bytes; a wrong length reports
            // KeyAWrongLen.
            if (Keys.Count < 1 || Keys[0].Key.Length < 1)
            {
                Logger.Error("#PCSC: AMK was empty!");
                return ErrorCode.KeyNotFound;
            }

            if (Keys[0].Key.Length != 0x10)
            {
                Logger.Error($"#PCSC: AMK has invalid length ({Keys[0].Key.Length})");
                return ErrorCode.KeyAWrongLen;
            }

            if (!ParseData(doc, out var fileId, out var fileOffset, out var data)) return ErrorCode.DataMalformed;
            if (!AuthenticatePicc()) return ErrorCode.EncoderWriteError;

            // A FormatPicc failure ends the run here, before any application is created.
            if (!DesfireCard.FormatPicc()) return ErrorCode.EncoderWriteError;
            Logger.Info("#PCSC: Format PICC     -> SUCCESS");

            if (!AuthenticatePicc()) return ErrorCode.EncoderWriteError;

            if (!CreateApp(AID)) return ErrorCode.EncoderWriteError;

            if (!DesfireCard.SelectApplication(AID)) return ErrorCode.EncoderWriteError;
            Logger.Info($"#PCSC: Select APP      -> SUCCESS [{AID:X6}]");

            // Authenticates inside the selected application before the file steps that follow.
            if (!Authenticate()) return ErrorCode.EncoderWriteError;
            if (!CreateFile(fileId, FILE_SIZE)) return ErrorCode.EncoderWriteError;
            if (!WriteData(data, fileOffset, fileId)) return ErrorCode.EncoderWriteError;
            // The key change comes last, so every earlier step inside the application can still
            // use _defaultKey.
            if (!ChangeKey(0)) return ErrorCode.EncoderWriteError;

            return ErrorCode.Success;
        }

        /// <summary>
        /// On failure returns false with the out values left at 0xFF, -1 and null; StartAddress and
        /// FileID are decimal and BinaryData is hex.
        /// </summary>
        private bool ParseData(XmlNode node, out byte fileId, out int fileOffset, out byte[] data)
        {
            var fileNode = node.SelectSingleNode(XML_ROOT_NODE);
            fileId = 0xFF;
            fileOffset = -1;
            data = null;

            if (fileNode == null)
            {
                Logger.Error("#XML: Root-Node not found");
                return false;
            }

            var dataNode = fileNode[XML_DATA_NODE];
            var offsetNode = fileNode[XML_ADDRESS_NODE];
            var idNode = fileNode[XML_ID_NODE];

            if (dataNode == null)
            {
                Logger.Error("#XML: <BinaryData>-Node not found");
                return false;
            }

            if (offsetNode == null)
            {
                Logger.Error("#XML: <StartAddress>-Node not found");
                return false;
            }

            if (idNode == null)
            {
                Logger.Error("#XML: <FileID>-Node not found");
                return false;
            }

            // An odd-length BinaryData throws here, outside the try, instead of returning false.
            data = StringToByteArray(dataNode.InnerText);

            try
            {
                fileOffset = int.Parse(offsetNode.InnerText, CultureInfo.InvariantCulture);
                fileId = byte.Parse(idNode.InnerText, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error("#XML: Parse-Exception: " + e.Message);
                return false;
            }

            Logger.Info($"#XML: Address: {fileOffset}, File-ID: {fileId}");
            return true;
        }


        /// <summary>
        /// Tries _defaultKey as key 0, first as Triple-DES and then as AES. It returns true on
        /// every path, so a failed attempt only leaves an error log.
        /// </summary>
        private bool AuthenticatePicc()
        {
            if (DesfireCard.Authenticate(_defaultKey, 0, 0, KeyType.TripleDes))
            {
                Logger.Info("#PCSC: AuthPicc        -> SUCCESS (TDEA)");
                return true;
            }

            if (DesfireCard.Authenticate(_defaultKey, 0, 0, KeyType.Aes))
            {
                Logger.Info("#PCSC: AuthPicc        -> SUCCESS (AES)");
                return true;
            }

            Logger.Error($"#PCSC: AuthPicc        -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");

            //klappt bei leeren Cards nicht...
            return true;
        }

        /// <summary>
        /// Tries _defaultKey with AES and then the supplied key with AES_KEY_VERSION. A failed
        /// attempt only logs a warning; false comes back only when the library throws
        /// ArgumentException.
        /// </summary>
        private bool Authenticate()
        {
            try
            {
                if (DesfireCard.Authenticate(_defaultKey, 0, 0, KeyType.Aes))
                {
                    Logger.Info("#PCSC: Authenticate    -> SUCCESS [DEFAULT_KEY, AES]");
                }
                else
                {
                    Logger.Warning($"#PCSC: Authenticate    -> FAILED [{DesfireCard.LastResponse.ErrorNo:X}]");
                    // This second attempt covers an application whose key 0 already is the
                    // supplied key.
                    if (DesfireCard.Authenticate(Keys[0].Key, 0, AES_KEY_VERSION, KeyType.Aes))
                        Logger.Info("#PCSC: Authenticate    -> SUCCESS [AMK, AES]");
                    else
                        Logger.Warning($"#PCSC: Authenticate    -> FAILED [{DesfireCard.LastResponse.ErrorNo:X}]");
                }
            }
            catch (ArgumentException err)
            {
                Logger.Error("#PCSC: Authenticate    -> EXCEPTION [" + err.Message + "]");
                Logger.Error($"#PCSC: Authenticate    -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the application only if its ID is absent; an existing one is kept with its
        /// current settings and counts as success.
        /// </summary>
        private bool CreateApp(uint aid)
        {
            if (!DesfireCard.GetApplicationIDs().Contains(aid))
            {
                if (!DesfireCard.CreateApplication(aid, KEY_SETTINGS, KEY_SETTINGS2))
                {
                    Logger.Error($"#PCSC: CreateApp       -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                    return false;
                }

                Logger.Info($"#PCSC: CreateApp       -> SUCCESS [{aid:X6}]");
            }
            else
                Logger.Warning("#PCSC: CreateApp       -> WARNING [Application already present]");

            return true;
        }

        /// <summary>
        /// Replaces key 0 of the selected application with Keys[0], as an AES key of version
        /// AES_KEY_VERSION.
        /// </summary>
        private bool ChangeKey(int keyNo)
        {
            if (keyNo != 0) //only key-0 supported by SALTO...
                return false;

            if (DesfireCard.ChangeKey(0x00, Keys[0].Key, AES_KEY_VERSION, KeyType.Aes, null))
            {
                Logger.Info("#PCSC: ChangeKey       -> SUCCESS");
                return true;
            }

            Logger.Error($"#PCSC: ChangeKey       -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
            return false;
        }

        /// <summary>
        /// Writes all of data starting at offset in one library call.
        /// </summary>
        private bool WriteData(byte[] data, int offset, byte fileId)
        {
            if (DesfireCard.WriteData(fileId, offset, data.Length, data))
                Logger.Info($"#PCSC: WriteData       -> SUCCESS [{data.Length} bytes written]");
            else
            {
                Logger.Error($"#PCSC: WriteData       -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a plain standard data file only if fileId is absent; an existing file keeps its
        /// size, mode and rights and counts as success.
        /// </summary>
        private bool CreateFile(byte fileId, int fileSize)
        {
            if (!DesfireCard.GetFileIDs().Contains(fileId))
            {
                var file = new DataFile(fileId, FileType.StandardData) {FileSize = fileSize};

                file.Communication = FILE_MODE;
                file.AccessRights = AccessRights.GetFromValue(FILE_ACCESS);

                if (DesfireCard.CreateStdDataFile(file))
                {
                    Logger.Info($"#PCSC: CreateFile      -> SUCCESS [ID: 0x{fileId:X2}, Size: {fileSize} bytes]");
                }
                else
                {
                    Logger.Error($"#PCSC: CreateFile      -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                    return false;
                }
            }
            else
                Logger.Warning("#PCSC: CreateFile      -> WARNING [File was already on card]");


            return true;
        }
    }
}

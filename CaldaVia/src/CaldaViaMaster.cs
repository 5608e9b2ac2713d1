/*
 * Drives one card printer session and one PC/SC reader to feed, eject, identify and encode cards,
 * and reports each public result both as an ErrorCode and through ErrorHandler.WriteError.
 * FeedCard and EjectCard reuse a connected _printer or open one with OpenSession. Encode first
 * loads keys with AddKeys. ConnectEncoder then polls the reader until a card appears and calls
 * CheckTag, which matches the ATR, builds a Classic or DESFire encoder with those keys and caches
 * the UID. Encode compares that UID with the expected one before passing the XML from CODE_DAT to
 * the encoder.
 */
using libCardPrinter;
using libCardPrinter.Interfaces;
using libPCSC;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace CaldaVia
{
    public class CaldaViaMaster : IDisposable
    {
        /// <summary>
        /// Read by ReadXml for Encode; like UID_DAT it is relative to the working directory, inside
        /// the folder the constructor creates.
        /// </summary>
        public const string CODE_DAT = "./data/code.dat";
        public const string UID_DAT = "./data/uid.dat";
        /// <summary>
        /// Replaced by CheckTag for each detected card and null until the first detection, so
        /// GetUid and Encode use it only after ConnectEncoder returns Success.
        /// </summary>
        private encoder.SmartCardEncoder _smartCardEncoder;
        private readonly SmartCardFactory _smartCardFactory = new SmartCardFactory();
        private CardType _type;
        /// <summary>
        /// Set by CheckTag right after the encoder is built; Encode compares its hex form with the
        /// expected UID.
        /// </summary>
        private byte[] _cardUid;
        private ICardPrinter _printer;
        /// <summary>
        /// Handed to each encoder CheckTag builds and filled only by AddKeys, so its content is
        /// whatever the last Encode call left.
        /// </summary>
        private readonly List<encoder.SCardKey> _keys = new List<encoder.SCardKey>();
        /// <summary>
        /// Exact ATR byte sequences DetectCard compares against; a reader ATR must match one of
        /// these three in length and in every byte.
        /// </summary>
        private readonly byte[] _atrDesFire = { 0x3B, 0x81, 0x80, 0x01, 0x80, 0x80 };
        private readonly byte[] _atrClassic1K = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A };
        private readonly byte[] _atrClassic4K = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x69 };

        public CaldaViaMaster()
        {
            // Creates the relative data folder in the current working directory, where CODE_DAT,
            // UID_DAT and ErrorHandler's error file all live.
            if (!Directory.Exists("data"))
            {
                Directory.CreateDirectory("data");
            }
        }

        /// <summary>
        /// False both when no printer was ever connected (_printer null) and when the connection
        /// reports it is not connected.
        /// </summary>
        private bool PrinterConnected => _printer?.IsConnected ?? false;

        private void AddKeys(string keyA, string keyB)
        {
            // Drops keys from any earlier call. A null argument leaves that slot out, so the list
            // holds zero, one or two keys.
            _keys.Clear();
            if (keyA != null)
            {
                // ToHexByteArray reads two characters per byte, e.g. "A0B1C2" gives {0xA0, 0xB1,
                // 0xC2}; an odd-length string makes Substring throw, and neither this method nor
                // Encode catches it. KeyNo 0 marks key A and 1 marks key B.
                var key = new encoder.SCardKey() { Key = keyA.ToHexByteArray(), KeyNo = 0 };
                _keys.Add(key);
            }

            if (keyB != null)
            {
                var key = new encoder.SCardKey() { Key = keyB.ToHexByteArray(), KeyNo = 1 };
                _keys.Add(key);
            }
        }

        /// <summary>
        /// Opens a session to the printer identified by printerName.
        /// </summary>
        private ErrorCode OpenSession(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                ErrorHandler.WriteError(ErrorCode.PrinterInvalid);
                return ErrorCode.PrinterInvalid;
            }
            Logger.Info($"#PRNT: Try to connect to printer <{printerName}>.");

            try
            {
                // Only DllNotFoundException, NotSupportedException and TimeoutException become
                // PrinterInvalid here; any other exception from Connect propagates to the caller.
                _printer = PrinterManager.Connect(printerName);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is NotSupportedException || ex is TimeoutException)
            {
                Logger.Error(ex.Message);
                return ErrorCode.PrinterInvalid;
            }
#pragma warning disable CA1416
            foreach (ProcessModule pm in Process.GetCurrentProcess().Modules)
            {
                if (pm.ModuleName == "magapi.dll")
                {
                    Logger.Info($"#PRNT: Module: {pm.FileName}");
                }
            }
#pragma warning restore CA1416

            if (!PrinterConnected)
            {
                Logger.Error($"#PRNT: Printer <{printerName}> could not be connected.");
                ErrorHandler.WriteError(ErrorCode.PrinterSessionError);
                return ErrorCode.PrinterSessionError;
            }

            // A printer whose status is Offline, NotAvailable or Unknown yields PrinterOffline but
            // stays connected, so later PrinterConnected checks see it as connected.
            var status = _printer.Status;
            if (status == PrinterStatus.Offline ||
                status == PrinterStatus.NotAvailable ||
                status == PrinterStatus.Unknown)
            {
                Logger.Error($"#PRNT: Printer <{printerName}> status is <{_printer.Status}>.");
                return ErrorCode.PrinterOffline;
            }
            Logger.Info($"#PRNT: Printer <{printerName}> status is <{_printer.Status}>.");
            return ErrorCode.Success;
        }

        private void CloseSession()
        {
            if (!PrinterConnected) return;

            if (!_printer.Disconnect())
            {
                Logger.Error($"#PRNT: Printer <{_printer.Name}> could not disconnect.");
            }
        }

        public ErrorCode FeedCard(string printerName, bool simulate = false)
        {
            var errorCode = ErrorCode.Success;

            // Simulation returns before any printer access and without writing the error file.
            if (simulate)
            {
                Logger.Info("Card successfully fed to printer.");
                return ErrorCode.Success;
            }

            if (string.IsNullOrEmpty(printerName))
            {
                Logger.Error("#PRNT: No printer was specified!");
                return ErrorCode.PrinterInvalid;
            }

            // When a printer is already connected, short-circuiting skips OpenSession and the
            // existing session is used whatever printerName says. Any failure from OpenSession,
            // including PrinterOffline, becomes PrinterNotConnected, and the WriteError below
            // overwrites what OpenSession may have written.
            if (!PrinterConnected && OpenSession(printerName) != ErrorCode.Success)
            {
                errorCode = ErrorCode.PrinterNotConnected;
            }
            else if (_printer.MoveCard(MoveDestination.PrintPos))
            {
                Logger.Info("Card successfully fed to printer.");
            }
            else
            {
                Logger.Error("Card could not be fed to printer.");
                errorCode = ErrorCode.PrinterFeedError;
            }

            ErrorHandler.WriteError(errorCode);
            return errorCode;
        }

        public ErrorCode EjectCard(string printerName, bool simulate = false)
        {
            var errorCode = ErrorCode.Success;

            if (simulate)
            {
                Logger.Info("Card successfully ejected from printer.");
                return ErrorCode.Success;
            }

            if (string.IsNullOrEmpty(printerName))
            {
                Logger.Error("PRNT: No printer was specified!");
                return ErrorCode.PrinterInvalid;
            }

            if (!PrinterConnected && OpenSession(printerName) != ErrorCode.Success)
            {
                errorCode = ErrorCode.PrinterNotConnected;
            }
            else if (_printer.EjectCard(EjectDestination.Eject))
            {
                Logger.Info("Card successfully ejected from printer.");
            }
            else
            {
                Logger.Error("Card could not be ejected from printer.");
                errorCode = ErrorCode.PrinterEjectError;
            }

            ErrorHandler.WriteError(errorCode);
            return errorCode;
        }

        private ErrorCode CheckTag(string encoderName)
        {
            if (string.IsNullOrEmpty(encoderName))
            {
                Logger.Error("#PRNT: No encoder was specified!");
                return ErrorCode.EncoderNotFound;
            }

            // The ATR read here picks the encoder; a missing ATR counts as no card.
            var atr = _smartCardFactory.GetAtr(encoderName);
            if (atr == null)
            {
                Logger.Error("#PCSC: Unable to obtain ATR from reader");
                return ErrorCode.EncoderNoCard;
            }

            _type = DetectCard(atr);
            // Each supported type gets its own encoder built with the current _keys; a constructor
            // exception is logged and reported as CardInvalid, leaving _smartCardEncoder as it was
            // while _type is already updated.
            switch (_type)
            {
                case CardType.MifareClassic1K:
                case CardType.MifareClassic4k:
                    try
                    {
                        _smartCardEncoder = new encoder.ClassicEncoder(encoderName, _keys);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                        return ErrorCode.CardInvalid;
                    }
                    break;

                case CardType.MifareDESFire:
                    try
                    {
                        _smartCardEncoder = new encoder.DesFireEncoder(encoderName, _keys);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                        return ErrorCode.CardInvalid;
                    }
                    break;

                case CardType.Unknown:
                default:
                    Logger.Error("#PCSC: Unsupported card-type");
                    return ErrorCode.CardInvalid;
            }
            // The UID comes from the new encoder, not from the ATR, and is cached for Encode's
            // comparison.
            _cardUid = _smartCardEncoder.GetUID();
            Logger.Info($"#PCSC: Present card: UID = <{_cardUid.ToHexString()}>, Type = <{_type}>");
            return ErrorCode.Success;
        }

        /// <summary>
        /// Connects to the smart card encoder and waits for the card to be present.
        /// </summary>
        private ErrorCode ConnectEncoder(string encoderName, int timeOut)
        {
            if (string.IsNullOrWhiteSpace(encoderName))
            {
                Logger.Error("#PCSC: No reader was specified in config");
                return ErrorCode.EncoderNotFound;
            }

            // Only reader names known to the factory pass, which are the names GetEncoderNames
            // returns.
            if (!_smartCardFactory.ValidReader(encoderName))
            {
                Logger.Error($"#PCSC: Reader <{encoderName}> is not known to the system");
                return ErrorCode.EncoderNotFound;
            }

            // timeOut is in seconds: 5 becomes 5000 ms, and the loop polls every 100 ms, throwing
            // once more than 5000 ms have elapsed.
            int to = timeOut;
            var watch = new Stopwatch();
            try
            {
                Logger.Info($"#PCSC: Wait {to} seconds for card to detect.");
                to *= 1000;
                watch.Start();

                while (!_smartCardFactory.CardPresent(encoderName))
                {
                    if (watch.ElapsedMilliseconds > to)
                    {
                        // The exception is caught just below to leave the loop; the log message
                        // there reports the limit in milliseconds because to was already
                        // multiplied.
                        throw new TimeoutException();
                    }

                    Thread.Sleep(100);
                }
                watch.Stop();
            }
            catch (TimeoutException)
            {
                Logger.Error($"#PCSC: No card was found on reader <{encoderName}> within {to} ms");

                return ErrorCode.EncoderNoCard;
            }

            Logger.Info($"#PCSC: Card was detected within {watch.ElapsedMilliseconds} ms");

            Logger.Info("#PCSC: ATR = " + ByteBuffer.HexStringFromBytes(_smartCardFactory.GetAtr(encoderName), " "));

            return CheckTag(encoderName);
        }

        private CardType DetectCard(byte[] atr)
        {
            // Comparison is exact; an ATR of any other length or with any differing byte gives
            // Unknown, which CheckTag rejects.
            if (atr.SequenceEqual(_atrDesFire))
            {
                return CardType.MifareDESFire;
            }
            else if (atr.SequenceEqual(_atrClassic1K))
            {
                return CardType.MifareClassic1K;
            }
            else if (atr.SequenceEqual(_atrClassic4K))
            {
                return CardType.MifareClassic4k;
            }

            return CardType.Unknown;
        }

        /// <summary>
        /// Gets the card uid and writes it to uid.dat
        /// </summary>
        public ErrorCode GetUid(string encoderName, int timeout)
        {
            // GetUid does not call AddKeys, so the encoder is built with whatever keys the last
            // Encode left in _keys, or none.
            var errorCode = ConnectEncoder(encoderName, timeout);
            if (errorCode == ErrorCode.Success)
            {
                string uid = _smartCardEncoder.GetUID().ToHexString();
                // The file gets the UID as uppercase hex on the first line and a one-digit type on
                // the second with no trailing newline, e.g. a Classic card with bytes {0x04, 0xA1,
                // 0xB2, 0xC3} yields "04A1B2C3" then "0". Encoding.UTF8 makes the StreamWriter
                // write a byte order mark first.
                using (TextWriter uidfile = new StreamWriter(UID_DAT, false, Encoding.UTF8))
                {
                    try
                    {
                        uidfile.WriteLine(uid);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                    }

                    // The type digit comes from a fresh ATR read: 0 for either Classic size, 1 for
                    // DESFire, 9 for anything else.
                    switch (DetectCard(_smartCardFactory.GetAtr(encoderName)))
                    {
                        case CardType.MifareClassic1K:
                        case CardType.MifareClassic4k:
                            uidfile.Write("0");
                            break;

                        case CardType.MifareDESFire:
                            uidfile.Write("1");
                            break;

                        default:
                            uidfile.Write("9");
                            break;
                    }
                }
            }

            ErrorHandler.WriteError(errorCode);
            if (errorCode == ErrorCode.Success)
            {
                Logger.Info("Get UID successful");
            }
            else
            {
                Logger.Error("Get UID not successful");
            }
            return errorCode;
        }

        public ErrorCode Encode(string printerName, string encoderName, string keyA, string keyB, int timeout, string uid, bool simulatePrinter = false)
        {
            ErrorCode retCode;
            if (string.IsNullOrEmpty(uid))
            {
                Logger.Error("#GENR: No UID supplied");
                retCode = ErrorCode.NoUid;
            }
            else
            {
                // Keys must be set before ConnectEncoder, because CheckTag passes _keys to the
                // encoder constructor.
                AddKeys(keyA, keyB);

                retCode = ConnectEncoder(encoderName, timeout);

                if (retCode != ErrorCode.Success)
                {
                    Logger.Error($"#PCSC: Encoder-Error: {retCode}");
                    // EjectCard writes its own result to the error file; the WriteError at the end
                    // replaces it with retCode.
                    EjectCard(printerName);
                }
                else
                {
                    string cardUid;
                    // ToHexString yields uppercase hex and the comparison is exact and
                    // case-sensitive: card bytes {0x04, 0xA1} give "04A1", so an expected "04a1"
                    // or "04A1FF" is a CardMismatch.
                    if ((cardUid = _cardUid.ToHexString()) == null || cardUid.Length == 0)
                    {
                        Logger.Error("#PCSC: Could not translate UID to HEX.");
                        retCode = ErrorCode.NoUid;
                    }
                    else if (cardUid.Length != uid.Length || uid != cardUid)
                    {
                        Logger.Error($"#PCSC: Card-UID and expected UID do not match [Card-UID: {cardUid}, expc. UID: {uid}]");
                        if (!simulatePrinter) EjectCard(printerName);
                        retCode = ErrorCode.CardMismatch;
                    }
                    else
                    {
                        // Any load failure, including malformed XML, comes back as null and is
                        // reported as FileNotFound.
                        XmlDocument doc = ReadXml();
                        if (doc == null)
                        {
                            retCode = ErrorCode.FileNotFound;
                        }
                        else
                        {
                            retCode = _smartCardEncoder.SaltoEncode(doc);
                        }
                    }
                }
            }

            // Runs on every path, also when no UID was given; it disconnects only if a printer is
            // connected.
            CloseSession();

            ErrorHandler.WriteError(retCode);
            return retCode;
        }

        [return: System.Diagnostics.CodeAnalysis.MaybeNull]
        private static XmlDocument ReadXml()
        {
            // A null XmlResolver keeps Load from fetching external DTDs or entity files that the
            // document references.
            XmlDocument doc = new XmlDocument() { XmlResolver = null };
            try
            {
                doc.Load(CODE_DAT);
            }
            catch (Exception e)
            {
                // A missing file gets its own message; every other exception is logged with its
                // text and likewise yields null.
                Logger.Error(e is FileNotFoundException ? $"The File <{CODE_DAT}> was not found." : e.Message);
                return null;
            }

            return doc;
        }

        public string[] GetEncoderNames()
        {
            return _smartCardFactory.GetReaders();
        }

        public void Dispose()
        {
            // Disposes only the current encoder; a printer session left open by FeedCard or
            // EjectCard is not closed here.
            _smartCardEncoder?.Dispose();
        }
    }
}

/*
 * Result codes for encoding runs, grouped by range: printer 1-9, encoder and card 10-13, UID and
 * key 20-25, data 60, and system or file 1000 upward. The SaltoEncode methods return Success,
 * KeyNotFound, KeyAWrongLen, KeyBWrongLen, DataMalformed or EncoderWriteError.
 */
namespace CaldaVia
{
    public enum ErrorCode
    {
        Success = 0,
        PrinterUnknown = 1,
        PrinterInvalid = 2,
        PrinterOffline = 3,
        PrinterFeederEmpty = 4,
        PrinterSessionError = 5,
        PrinterFeedError = 6,
        PrinterEjectError = 7,
        PrinterNoCard = 8,
        PrinterNotConnected = 9,
        EncoderNotFound = 10,
        EncoderNoCard = 11,
        EncoderWriteError = 12,
        CardInitialisationError = 13,
        NoUid = 20,
        CardMismatch = 21,
        UidSizeMismatch = 22,
        KeyNotFound = 23,
        KeyAWrongLen = 24,
        KeyBWrongLen = 25,
        DataMalformed = 60,
        CardInvalid = 666,
        OSWriteError = 1000,
        FileNotFound = 1001,
        DllNotFound = 1002
    }
}

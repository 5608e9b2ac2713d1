/*
 * Records the outcome of the most recent operation in ERROR_DAT as two lines, the numeric code
 * followed by a message. WriteError(ErrorCode) maps the code to a fixed German message and hands
 * both to the int overload. That overload replaces the whole file on every call, so only the last
 * write survives. Failures of the three caught exception types are logged instead of thrown.
 */
using System;
using System.IO;

namespace CaldaVia
{
    public static class ErrorHandler
    {
        /// <summary>
        /// Relative to the working directory; if the data folder is missing, the write fails with
        /// DirectoryNotFoundException, which the IOException handler catches.
        /// </summary>
        private const string ERROR_DAT = "./data/error.dat";

        /// <summary>
        /// Takes any int and text, so callers can write codes that are not ErrorCode members.
        /// </summary>
        public static void WriteError(int errorNumber, string message)
        {
            // Line one holds the number and line two the message; a null message gives an empty
            // second line.
            string[] errorContent = { $"{errorNumber}", message };
            try
            {
                // File.WriteAllLines creates or truncates the file and, with Encoding.UTF8, starts
                // it with a byte order mark; every line, including the last, ends with a newline.
                File.WriteAllLines(ERROR_DAT, errorContent, System.Text.Encoding.UTF8);
            }
            catch (ArgumentException e)
            {
                Logger.Error(e.Message);
            }
            catch (IOException e)
            {
                // Also covers DirectoryNotFoundException; exception types other than these three,
                // such as UnauthorizedAccessException, are not caught here.
                Logger.Error(e.Message);
            }
            catch (System.Security.SecurityException e)
            {
                Logger.Error(e.Message);
            }
        }

        public static void WriteError(ErrorCode errorCode)
        {
            // Stays empty only for Success, so a success file holds the number and a blank second
            // line.
            string message = "";

            switch (errorCode)
            {
                case ErrorCode.CardInitialisationError:
                    message = "Karte konnte nicht initialisiert werden.";
                    break;
                case ErrorCode.CardInvalid:
                    message = "Karte wird nicht unterstützt.";
                    break;
                case ErrorCode.CardMismatch:
                // Both UID cases share one message; only the number written tells them apart.
                case ErrorCode.UidSizeMismatch:
                    message = "Karten UID und erwartete UID stimmen nicht überein.";
                    break;
                case ErrorCode.EncoderNoCard:
                    message = "Encoder konnte keine Karte finden.";
                    break;
                case ErrorCode.EncoderNotFound:
                    message = "Encoder konnte nicht gefunden werden.";
                    break;
                case ErrorCode.EncoderWriteError:
                    message = "Encoder konnte nicht auf Karte schreiben.";
                    break;
                case ErrorCode.NoUid:
                    message = "Keine UID vorhanden.";
                    break;
                case ErrorCode.OSWriteError:
                    message = "Fehler beim schreiben einer Datei.";
                    break;
                case ErrorCode.PrinterEjectError:
                    message = "Drucker konnte Karte nicht auswerfen.";
                    break;
                // PrinterFeederEmpty and PrinterNoCard use the same text, as do PrinterOffline and
                // PrinterNotConnected, so only the code distinguishes them.
                case ErrorCode.PrinterFeederEmpty:
                    message = "Keine Karten im Drucker.";
                    break;
                case ErrorCode.PrinterFeedError:
                    message = "Drucker konnte Karte nicht zuführen.";
                    break;
                case ErrorCode.PrinterInvalid:
                    message = "Drucker wird nicht unterstützt.";
                    break;
                case ErrorCode.PrinterOffline:
                    message = "Drucker ist offline.";
                    break;
                case ErrorCode.PrinterSessionError:
                    message = "Konnte keine Verbindung zum Drucker herstellen.";
                    break;
                case ErrorCode.PrinterUnknown:
                    message = "Drucker ist dem System nicht bekannt.";
                    break;
                case ErrorCode.FileNotFound:
                    message = "Konfigurationsdatei nicht gefunden.";
                    break;
                case ErrorCode.DataMalformed:
                    message = "Die von SALTO übergebenen Kodierdaten konnte nicht gelesen werden.";
                    break;
                case ErrorCode.KeyNotFound:
                    message = "Ein benötigter Schlüssel wurde nicht in der Konfiguration gefunden.";
                    break;
                case ErrorCode.KeyAWrongLen:
                    message = "Schlüssel A hat die falsche Länge.";
                    break;
                case ErrorCode.KeyBWrongLen:
                    message = "Schlüssel B hat die falsche Länge.";
                    break;
                case ErrorCode.PrinterNoCard:
                    message = "Keine Karten im Drucker.";
                    break;
                case ErrorCode.PrinterNotConnected:
                    message = "Drucker ist offline.";
                    break;
                case ErrorCode.DllNotFound:
                    message = "DLL nicht gefunden.";
                    break;
                case ErrorCode.Success:
                    break;
                // Any code without its own case, including an int cast outside the enum, gets the
                // generic unknown-error message.
                default:
                    message = "Unbekannter Fehler";
                    break;
            }

            // The enum is cast to its underlying integer, which becomes the first line of the
            // file.
            WriteError((int)errorCode, message);
        }
    }
}

/*
 * Turns the two status bytes that end a card response into a CommandStatus severity and a readable
 * message. Both public operations accept a 16-bit status word, which is split into a high byte SW1
 * and a low byte SW2, or a PCSC.Iso7816.Response. Either form is forwarded to a byte-pair
 * overload. GetCommandStatus classifies with a small table of its own. GetMessage dispatches on
 * SW1 to one private helper per first byte, and each helper switches on SW2 and falls back to a
 * default text. The two tables are kept separately, so changing the severity of a code means
 * editing both of them.
 */
using System;

namespace libPCSC
{
    /// <summary>
    /// Holds no state: every result depends only on the two bytes passed in, and StatusWord calls
    /// both public overloads from its constructor.
    /// </summary>
    public static class StatusParser
    {
        /// <summary>
        /// The shift takes the high byte as SW1, and the cast keeps the low byte as SW2. For
        /// example, 0x6A82 becomes SW1 0x6A and SW2 0x82, which this table classifies as Error.
        /// </summary>
        public static CommandStatus GetCommandStatus(ushort statusWord) => GetCommandStatus((byte)(statusWord >> 8), (byte)statusWord);
        /// <summary>
        /// The response already exposes SW1 and SW2 separately, so no splitting is needed.
        /// </summary>
        public static CommandStatus GetCommandStatus(PCSC.Iso7816.Response response) => GetCommandStatus(response.SW1, response.SW2);
        /// <summary>
        /// Only SW1 values 0x61, 0x62, 0x63, 0x90, 0x91, 0x92 and 0x9F can yield Info or Warning.
        /// Every other first byte is Error, including the whole 0x64 to 0x6F range that GetMessage
        /// describes in detail. So 0x6982 is Error even though its message reads as a checking
        /// condition.
        /// </summary>
        public static CommandStatus GetCommandStatus(byte sw1, byte sw2)
        {
            switch (sw1)
            {
                // Normal processing.
                case 0x61: return CommandStatus.Info;
                // Warning processing.
                case 0x62: return CommandStatus.Warning;
                // Warning processing.
                case 0x63: return CommandStatus.Warning;
                // SW2 0x00 and 0xAF mean success. 0x04, 0x08 and 0x80 are Warning, matching the
                // prefixes of the texts in Sw90. Any other SW2, for example 90 01, is Error.
                case 0x90:
                    {
                        // Normal processing.
                        switch (sw2)
                        {
                            case 0x00: return CommandStatus.Info;
                            case 0xAF: return CommandStatus.Info;
                            case 0x04: return CommandStatus.Warning;
                            case 0x08: return CommandStatus.Warning;
                            case 0x80: return CommandStatus.Warning;
                            default: return CommandStatus.Error;
                        }
                    }
                // Same shape as the 0x90 table but with its own warning set of 0x01, 0x02, 0x0C
                // and 0xDE. For example, 91 0C is Warning while 91 AE is Error.
                case 0x91:
                    {
                        switch (sw2)
                        {
                            case 0x00: return CommandStatus.Info;
                            case 0xAF: return CommandStatus.Info;
                            case 0x01: return CommandStatus.Warning;
                            case 0x02: return CommandStatus.Warning;
                            case 0x0C: return CommandStatus.Warning;
                            case 0xDE: return CommandStatus.Warning;
                            default: return CommandStatus.Error;
                        }
                    }
                // SW2 0x00 to 0x0F is the attempt count that Sw92 prints, and counts as Info. For
                // example, 92 03 is Info and 92 10 is Error.
                case 0x92: return sw2 <= 0x0F ? CommandStatus.Info : CommandStatus.Error;
                // This rule is inverted: only 9F 00 and 9F 04 are Error. Every other SW2, which
                // Sw9F reports as a byte count, is Info; for example, 9F 20 is Info.
                case 0x9F: return sw2 == 0x00 || sw2 == 0x04 ? CommandStatus.Error : CommandStatus.Info;
                default: return CommandStatus.Error;
            }
        }

        /// <summary>
        /// Masking with 0xFF keeps the same low byte as the plain cast in GetCommandStatus, so both
        /// overloads split a status word identically.
        /// </summary>
        public static string GetMessage(ushort statusWord) => GetMessage((byte)(statusWord >> 8), (byte)(statusWord & 0xFF));
        public static string GetMessage(PCSC.Iso7816.Response response) => GetMessage(response.SW1, response.SW2);
        /// <summary>
        /// SW1 alone picks the helper, and each helper interprets only SW2. For 0x61 the SW2 is
        /// printed in decimal as a byte count, so 61 1A reads "26 bytes". An SW1 with no case, such
        /// as 0x9B or 0x9C, falls to the generic text that shows both bytes, for example "Error -
        /// unknown error (9B 01)".
        /// </summary>
        public static string GetMessage(byte sw1, byte sw2)
        {
            switch (sw1)
            {
                // Normal processing.
                case 0x61: return string.Format("Info - command successful, {0} bytes can be requested using <GET RESPONSE>", sw2);
                // Warning processing.
                case 0x62: return Sw62(sw2);
                // Warning processing.
                case 0x63: return Sw63(sw2);
                // Execution error.
                case 0x64: return Sw64(sw2);
                // Execution error.
                case 0x65: return Sw65(sw2);
                // Security Related Issues.
                case 0x66: return Sw66(sw2);
                // Checking Error.
                case 0x67: return Sw67(sw2);
                // Checking Error.
                case 0x68: return Sw68(sw2);
                // Checking Error.
                case 0x69: return Sw69(sw2);
                // Checking Error - wrong parameters.
                case 0x6A: return Sw6A(sw2);
                // Checking Error - wrong parameter(s) P1-P2.
                case 0x6B: return Sw6B(sw2);
                // Checking Error - Incorrect P3 length
                case 0x6C: return Sw6C(sw2);
                // Checking Error - instruction code not supported or invalid
                case 0x6D: return Sw6D(sw2);
                // Checking Error - class not supported.
                case 0x6E: return Sw6E(sw2);
                // Checking Error - unspecified fault.
                case 0x6F: return Sw6F(sw2);
                // Unlike the 0x6x block, these cases carry no category comment. The severity of
                // each text shows in its prefix: Info, Warning or Error.
                case 0x90: return Sw90(sw2);
                case 0x91: return Sw91(sw2);
                case 0x92: return Sw92(sw2);
                case 0x93: return Sw93(sw2);
                case 0x94: return Sw94(sw2);
                case 0x95: return Sw95(sw2);
                case 0x96: return Sw96(sw2);
                case 0x97: return Sw97(sw2);
                case 0x98: return Sw98(sw2);
                case 0x99: return Sw99(sw2);
                case 0x9A: return Sw9A(sw2);
                case 0x9D: return Sw9D(sw2);
                case 0x9E: return Sw9E(sw2);
                case 0x9F: return Sw9F(sw2);
                // X2 pads each byte to two upper-case hex digits, so SW1 0x9C with SW2 0x05 prints
                // as "9C 05".
                default: return string.Format("Error - unknown error ({0:X2} {1:X2})", sw1, sw2);
            }
        }
        /// <summary>
        /// The counter range is tested before the switch, so any SW2 from 0xC0 to 0xCF reports its
        /// low nibble; for example, 62 C7 gives "counter value is 7". An SW2 outside the listed
        /// values falls to a fixed text that shows no codes, unlike helpers such as Sw64 that print
        /// them. GetCommandStatus rates every 0x62 word as Warning whatever the SW2.
        /// </summary>
        private static string Sw62(byte sw2)
        {
            if (sw2 >= 0xC0 && sw2 <= 0xCF)
                return string.Format("Warning - counter value is {0}", (sw2 & 0x0F));
            switch (sw2)
            {
                case 0x00: return "Warning - no information provided";
                case 0x01: return "Warning - NV-Ram not changed 1";
                case 0x81: return "Warning - part of returned data may be corrupt";
                case 0x82: return "Warning - end of file/ record reached (bad cmd)";
                case 0x83: return "Warning - selected file invalidated";
                case 0x84: return "Warning - bad file control information format";
                case 0x85: return "Warning - no input data available from a sensor on the card.No Purse Engine enslaved for R3bc";
                case 0xA2: return "Warning - wrong R - MAC";
                case 0xA4: return "Warning - card locked (during reset())";
                case 0xF1: return "Warning - wrong C - MAC";
                case 0xF3: return "Warning - internal reset";
                case 0xF5: return "Warning - default agent locked";
                case 0xF7: return "Warning - cardholder locked";
                case 0xF8: return "Warning - basement is current agent";
                case 0xF9: return "Warning - CALC Key Set not unblocked";
                default: return "Warning - state unchanged";
            }
        }
        /// <summary>
        /// Follows Sw62: an SW2 from 0xC0 to 0xCF yields a counter message built from SW2 &amp;
        /// 0x0F, so 63 C9 reads "counter value is 9". An SW2 outside the listed values gives the
        /// same fixed "state unchanged" text. Every 0x63 word is a Warning in GetCommandStatus.
        /// </summary>
        private static string Sw63(byte sw2)
        {
            if (sw2 >= 0xC0 && sw2 <= 0xCF)
                return string.Format("Warning - counter value is {0}", (sw2 & 0x0F));
            switch (sw2)
            {
                case 0x00: return "Warning - no information given (NV-Ram changed)";
                case 0x81: return "Warning - file filled up with last write";
                case 0x82: return "Warning - card key not supported";
                case 0x83: return "Warning - reader key not supported";
                case 0x84: return "Warning - plaintext transmission not supported";
                case 0x85: return "Warning - secured transmission not supported";
                case 0x86: return "Warning - volatile memory is not available";
                case 0x87: return "Warning - non-volatile memory is not available";
                case 0x88: return "Warning - key number not valid";
                case 0x89: return "Warning - key length is not correct";
                case 0xC0: return "Warning - verify fail, no try left";
                case 0xC1: return "Warning - verify fail, 1 try left";
                case 0xC2: return "Warning - verify fail, 2 tries left";
                case 0xC3: return "Warning - verify fail, 3 tries left";
                case 0xF1: return "Warning - more data expected";
                case 0xF2: return "Warning - more data expected and proactive command pending";
                default: return "Warning - state unchanged";
            }
        }
        /// <summary>
        /// Only 00 and 81 have their own texts. The fallback embeds SW2 in hex, so 64 02 gives
        /// "unknown error (64 02)". GetCommandStatus rates every 0x64 word as Error.
        /// </summary>
        private static string Sw64(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Execution Error - no information given (NV-Ram not changed)";
                case 0x81: return "Execution Error - command timeout, immediate response required by the card";
                default: return string.Format("Execution Error - unknown error (64 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// The fallback here shows no codes: any SW2 outside the listed values, such as 65 02,
        /// reads "state changed". The caller must keep SW2 if it needs to tell such codes apart.
        /// </summary>
        private static string Sw65(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Execution Error - no information provided";
                case 0x01: return "Execution Error - write error, memory failure";
                case 0x81: return "Execution Error - memory failure";
                default: return "Execution Error - state changed";
            }
        }
        /// <summary>
        /// Specific texts cover SW2 0x00 to 0x04 and 0x69; any other value prints both bytes, as in
        /// "unknown error (66 10)".
        /// </summary>
        private static string Sw66(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Security - error while receiving(timeout)";
                case 0x01: return "Security - error while receiving(character parity error)";
                case 0x02: return "Security - wrong checksum";
                case 0x03: return "Security - the current DF file without FCI";
                case 0x04: return "Security - no SF or KF under the current DF";
                case 0x69: return "Security - incorrect Encryption / Decryption Padding";
                default: return string.Format("Security - unknown error (66 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Only 67 00 has a specific text; every other SW2 is echoed in the fallback.
        /// </summary>
        private static string Sw67(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - wrong length";
                default: return string.Format("Checking Error - unknown error (67 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// The fallback reads "CLA function not supported", so 68 85 and 68 FF produce the same
        /// text and can only be told apart by their bytes.
        /// </summary>
        private static string Sw68(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - no information provided";
                case 0x81: return "Checking Error - logical channel not supported";
                case 0x82: return "Checking Error - secure messaging not supported";
                case 0x83: return "Checking Error - last command of the chain expected";
                case 0x84: return "Checking Error - command chaining not supported";
                default: return "Checking Error - CLA function not supported";
            }
        }
        /// <summary>
        /// Thirteen SW2 values have their own texts; any other value, for example 69 90, gives the
        /// generic "command not allowed" with no codes.
        /// </summary>
        private static string Sw69(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - no information provided";
                case 0x81: return "Checking Error - command incompatible with file structure";
                case 0x82: return "Checking Error - security status not satisfied";
                case 0x83: return "Checking Error - authentication method blocked";
                case 0x84: return "Checking Error - referenced data invalidated";
                case 0x85: return "Checking Error - conditions of use not satisfied";
                case 0x86: return "Checking Error - command not allowed(no current EF)";
                case 0x87: return "Checking Error - expected SM data objects missing";
                case 0x88: return "Checking Error - SM data objects incorrect";
                case 0x96: return "Checking Error - data must be updated again";
                case 0xE1: return "Checking Error - POL1 of the currently enabled profile prevents this action";
                case 0xF0: return "Checking Error - permission denied";
                case 0xF1: return "Checking Error - permission denied - missing privilege";
                default: return "Checking Error - command not allowed";
            }
        }
        /// <summary>
        /// Any SW2 outside the listed values, for example 6A 8B, falls back to "wrong parameters"
        /// without showing the bytes.
        /// </summary>
        private static string Sw6A(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - no information provided";
                case 0x80: return "Checking Error - incorrect parameters in data field";
                case 0x81: return "Checking Error - function not supported";
                case 0x82: return "Checking Error - file not found";
                case 0x83: return "Checking Error - record not found";
                case 0x84: return "Checking Error - not enough memory space in the file";
                case 0x85: return "Checking Error - Lc inconstant with TLV structure";
                case 0x86: return "Checking Error - inconstant parameters P1-P2";
                case 0x87: return "Checking Error - Lc inconstant with P1-P2";
                case 0x88: return "Checking Error - referenced data not found";
                case 0x89: return "Checking Error - file already exists";
                case 0x8A: return "Checking Error - DF name already exists";
                case 0xF0: return "Checking Error - wrong parameter value";
                default: return "Checking Error - wrong parameters";
            }
        }
        /// <summary>
        /// Like Sw67, only SW2 0x00 has a specific text, and other values are echoed in hex.
        /// </summary>
        private static string Sw6B(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - wrong parameter(s) P1-P2";
                default: return string.Format("Checking Error - unknown error (6B {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Only SW2 0x00 has a specific text; any other value, such as 6C 10, is printed as
        /// "unknown error (6C 10)".
        /// </summary>
        private static string Sw6C(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - incorrect P3 length";
                default: return string.Format("Checking Error - unknown error (6C {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Only SW2 0x00 has a specific text; the fallback echoes both bytes.
        /// </summary>
        private static string Sw6D(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - instruction code not supported or invalid";
                default: return string.Format("Checking Error - unknown error (6D {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Only SW2 0x00 has a specific text; the fallback echoes both bytes.
        /// </summary>
        private static string Sw6E(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - class not supported";
                default: return string.Format("Checking Error - unknown error (6E {0:X2})", sw2);
            }
        }
        /// <summary>
        /// 0xFF is the only non-zero SW2 with its own text; every other value uses the formatted
        /// fallback.
        /// </summary>
        private static string Sw6F(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Checking Error - no precise diagnosis";
                case 0xFF: return "Checking Error - card dead (overuse)";
                default: return string.Format("Checking Error - unknown error (6F {0:X2})", sw2);
            }
        }
        /// <summary>
        /// The prefixes match the severities GetCommandStatus assigns to 0x90: 00 and AF are Info,
        /// 04, 08 and 80 are Warning, and the fallback for any other SW2 is labelled Error.
        /// </summary>
        private static string Sw90(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Info - command successful";
                case 0x04: return "Warning - PIN not successfully verified, 3 or more PIN tries left";
                case 0x08: return "Warning - key/file not found";
                case 0x80: return "Warning - unblock try counter has reached zero";
                case 0xAF: return "Info - additional data frame is expected to be sent";
                default: return string.Format("Error - unknown warning (90 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// The prefixes match GetCommandStatus for 0x91: 00 and AF are Info, 01, 02, 0C and DE are
        /// Warning, and the rest are Error. A new case added here needs a matching entry there.
        /// Otherwise a StatusWord's Message and Status would disagree.
        /// </summary>
        private static string Sw91(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Info - command successful";
                case 0x01: return "Warning - states.activity, states.lock status or states.lockable has wrong value";
                case 0x02: return "Warning - transaction number reached its limit";
                case 0x0C: return "Warning - no changes";
                case 0x0E: return "Error - insufficient NV-Memory to complete command";
                case 0x1C: return "Error - command code not supported";
                case 0x1E: return "Error - CRC or MAC does not match data";
                case 0x40: return "Error - invalid key number specified";
                case 0x7E: return "Error - length of command string invalid";
                case 0x9D: return "Error - not allow the requested command";
                case 0x9E: return "Error - value of the parameter invalid";
                case 0xA0: return "Error - requested AID not present on PICC";
                case 0xA1: return "Error - unrecoverable error within application";
                case 0xAE: return "Error - authentication status does not allow the requested command";
                case 0xAF: return "Info - additional data frame is expected to be sent";
                case 0xBE: return "Error - out of boundary";
                case 0xC1: return "Error - unrecoverable error within PICC";
                case 0xCA: return "Error - previous Command was not fully completed";
                case 0xCD: return "Error - PICC was disabled by an unrecoverable error";
                case 0xCE: return "Error - number of Applications limited to 28";
                case 0xDE: return "Warning - file or application already exists";
                case 0xEE: return "Error - could not complete NV - write operation due to loss of power";
                case 0xF0: return "Error - specified file number does not exist";
                case 0xF1: return "Error - unrecoverable error within file";
                default: return string.Format("Error - unknown warning (91 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// SW2 0x00 to 0x0F is printed in decimal as an attempt count, so 92 0A gives "after 10
        /// attempts", in line with the Info rule in GetCommandStatus. Only 10 and 40 have named
        /// error texts above that range.
        /// </summary>
        private static string Sw92(byte sw2)
        {
            if (sw2 <= 0x0F)
                return string.Format("Info - writing to EEPROM successful after {0} attempts.", sw2);
            switch (sw2)
            {
                case 0x10: return "Error - insufficient memory, no more storage available";
                case 0x40: return "Error - writing to EEPROM not successful";
                default: return string.Format("Error - unknown warning (92 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Only SW2 0x01 to 0x03 are named; 93 00 already uses the formatted fallback.
        /// </summary>
        private static string Sw93(byte sw2)
        {
            switch (sw2)
            {
                case 0x01: return "Error - integrity error";
                case 0x02: return "Error - candidate S2 invalid";
                case 0x03: return "Error - application is permanently locked";
                default: return string.Format("Error - unknown error (93 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// SW2 0x00 to 0x08 each have a text, and 0x09 and above use the formatted fallback. Every
        /// 0x94 word is an Error in GetCommandStatus.
        /// </summary>
        private static string Sw94(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Error - no EF selected.";
                case 0x01: return "Error - candidate currency code does not match purse currency";
                case 0x02: return "Error - address range exceeded.";
                case 0x03: return "Error - candidate amount too low";
                case 0x04: return "Error - FID not found, record not found or comparison pattern not found.";
                case 0x05: return "Error - problems in the data field";
                case 0x06: return "Error - required MAC unavailable";
                case 0x07: return "Error - bad currency : purse engine has no slot with R3bc currency";
                case 0x08: return "Error - selected file type does not match command.";
                default: return string.Format("Error - unknown error (94 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Only 95 80 is named; all other SW2 values are echoed in hex.
        /// </summary>
        private static string Sw95(byte sw2)
        {
            switch (sw2)
            {
                case 0x80: return "Error - bad sequence";
                default: return string.Format("Error - unknown error (95 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Only 96 81 is named; all other SW2 values are echoed in hex.
        /// </summary>
        private static string Sw96(byte sw2)
        {
            switch (sw2)
            {
                case 0x81: return "Error - slave not found";
                default: return string.Format("Error - unknown error (96 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// The named values are 00, 02, 04 and 84 to 89. Every 0x97 word, including the named ones,
        /// is rated Error by GetCommandStatus.
        /// </summary>
        private static string Sw97(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Error - PIN blocked and unblock-try-counter is 1 or 2";
                case 0x02: return "Error - main keys are blocked";
                case 0x04: return "Error - PIN not successfully verified, 3 or more PIN tries left";
                case 0x84: return "Error - base key";
                case 0x85: return "Error - limit exceeded - C-MAC key";
                case 0x86: return "Error - SM error - Limit exceeded - R-MAC key";
                case 0x87: return "Error - limit exceeded - sequence counter";
                case 0x88: return "Error - limit exceeded - R-MAC length";
                case 0x89: return "Error - service not available";
                default: return string.Format("Error - unknown error (97 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// The named SW2 values are spread out rather than contiguous, so for example 98 03 already
        /// reaches the formatted fallback.
        /// </summary>
        private static string Sw98(byte sw2)
        {
            switch (sw2)
            {
                case 0x02: return "Error - no PIN defined.";
                case 0x04: return "Error - access conditions not satisfied, authentication failed.";
                case 0x35: return "Error - ASK RANDOM or GIVE RANDOM not executed.";
                case 0x40: return "Error - PIN verification not successful.";
                case 0x50: return "Error - INCREASE or DECREASE could not be executed because a limit has been reached.";
                case 0x62: return "Error - authentication error, application specific (incorrect MAC)";
                default: return string.Format("Error - unknown error (98 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// SW2 0x00 and 0x04 report one PIN try left, and Sw9A reports two tries at the same SW2
        /// values.
        /// </summary>
        private static string Sw99(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Error - 1 PIN try left";
                case 0x04: return "Error - PIN not successfully verified, 1 PIN try left";
                case 0x85: return "Error - wrong status - cardholder lock";
                case 0x86: return "Error - E missing privilege";
                case 0x87: return "Error - PIN is not installed";
                case 0x88: return "Error - wrong status -R - MAC state";
                default: return string.Format("Error - unknown error (99 {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Uses the same SW2 positions as Sw99 for PIN tries, with the count raised to two.
        /// </summary>
        private static string Sw9A(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Error - 2 PIN try left";
                case 0x04: return "Error - PIN not successfully verified, 2 PIN try left";
                case 0x71: return "Error - wrong parameter value - double agent AID";
                case 0x72: return "Error - wrong parameter value - double agent Type";
                default: return string.Format("Error - unknown error (9A {0:X2})", sw2);
            }
        }
        /// <summary>
        /// This is the largest table. SW2 0x54 to 0x57 share one text, so those four codes are
        /// distinguishable only by Sw2 or by ToString(true), which prints both bytes. Gaps such as
        /// 0x16 or 0x1C use the formatted fallback.
        /// </summary>
        private static string Sw9D(byte sw2)
        {
            switch (sw2)
            {
                case 0x05: return "Error - incorrect certificate type";
                case 0x07: return "Error - incorrect session data size";
                case 0x08: return "Error - incorrect DIR file record size";
                case 0x09: return "Error - incorrect FCI record size";
                case 0x0A: return "Error - incorrect code size";
                case 0x10: return "Error - insufficient memory to load application";
                case 0x11: return "Error - invalid AID";
                case 0x12: return "Error - duplicate AID";
                case 0x13: return "Error - application previously loaded";
                case 0x14: return "Error - application history list full";
                case 0x15: return "Error - application not open";
                case 0x17: return "Error - invalid offset";
                case 0x18: return "Error - application already loaded";
                case 0x19: return "Error - invalid certificate";
                case 0x1A: return "Error - invalid signature";
                case 0x1B: return "Error - invalid KTU";
                case 0x1D: return "Error - MSM controls not set";
                case 0x1E: return "Error - application signature does not exist";
                case 0x1F: return "Error - KTU does not exist";
                case 0x20: return "Error - application not loaded";
                case 0x21: return "Error - invalid open-command data length";
                case 0x30: return "Error - check data parameter is incorrect (invalid start address)";
                case 0x31: return "Error - check data parameter is incorrect (invalid length)";
                case 0x32: return "Error - check data parameter is incorrect (illegal memory check area)";
                case 0x40: return "Error - invalid MSM controls ciphertext";
                case 0x41: return "Error - MSM controls already set";
                case 0x42: return "Error - set MSM Controls data length less than 2 bytes";
                case 0x43: return "Error - invalid MSM Controls data length";
                case 0x44: return "Error - excess MSM Controls ciphertext";
                case 0x45: return "Error - verification of MSM Controls data failed";
                case 0x50: return "Error - invalid MCD Issuer production ID";
                case 0x51: return "Error - invalid MCD Issuer ID";
                case 0x52: return "Error - invalid set MSM controls data date";
                case 0x53: return "Error - invalid MCD number";
                case 0x54: return "Error - reserved field error";
                case 0x55: return "Error - reserved field error";
                case 0x56: return "Error - reserved field error";
                case 0x57: return "Error - reserved field error";
                case 0x60: return "Error - MAC verification failed";
                case 0x61: return "Error - maximum number of unblocks reached";
                case 0x62: return "Error - card was not blocked";
                case 0x63: return "Error - crypto functions not available";
                case 0x64: return "Error - no application loaded";
                default: return string.Format("Error - unknown error (9D {0:X2})", sw2);
            }
        }
        /// <summary>
        /// Only SW2 0x00 and 0x04 are named; anything else is echoed in hex.
        /// </summary>
        private static string Sw9E(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Error - PIN not installed";
                case 0x04: return "Error - PIN not successfully verified, PIN not installed";
                default: return string.Format("Error - unknown error (9E {0:X2})", sw2);
            }
        }
        /// <summary>
        /// The fallback is an Info text with SW2 in decimal as a byte count, so 9F 10 gives "16
        /// bytes". This matches GetCommandStatus, which treats every 0x9F word except 00 and 04 as
        /// Info.
        /// </summary>
        private static string Sw9F(byte sw2)
        {
            switch (sw2)
            {
                case 0x00: return "Error - PIN blocked and unblock-try-counter is 3";
                case 0x04: return "Error - PIN not successfully verified, PIN blocked and Unblock Try Counter is 3";
                default: return string.Format("Info - command successful, {0} bytes can be requested using GET RESPONSE", sw2);
            }
        }
    }
}

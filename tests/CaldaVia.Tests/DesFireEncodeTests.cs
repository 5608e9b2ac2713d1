/*
 * Runs encode against a DESFire EV1 card and checks the card's log. A good run creates an
 * application and a standard data file, writes the data at offset 16, and changes the application
 * key to the given one. Data is the 100 bytes 0 to 99, written as 200 hex digits.
 */
using System;
using System.Linq;
using Xunit;

namespace CaldaVia.Tests
{
    /// <summary>encode on a MIFARE DESFire EV1 card played by VirtualCard.</summary>
    public class DesFireEncodeTests
    {
        private const string Uid = "04A1B2C3D4E5F6";
        private const string Amk = "000102030405060708090A0B0C0D0E0F";
        private static readonly string Data = Convert.ToHexString(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());

        /// <summary>
        /// fileId is the whole FileID element, so an empty string gives a file entry with no file
        /// ID.
        /// </summary>
        private static string Code(string fileId) =>
            $"<DesfireBinaryData><FileBinaryDataList><FileBinaryData>{fileId}<StartAddress>16</StartAddress>" +
            $"<BinaryData>{Data}</BinaryData></FileBinaryData></FileBinaryDataList></DesfireBinaryData>";

        private static int Encode(string amk) =>
            Cli.Run("encode", "-p", "CardPrinter", "-e", Card.Reader, "-u", Uid, "-a", amk, "-t", "5").ExitCode;

        [Fact]
        public void EncodeNewCard()
        {
            using var card = new Card("desfire", Uid);
            Cli.WriteCode(Code("<FileID>1</FileID>"));
            Assert.Equal(0, Encode(Amk));
            Assert.Equal("0", Cli.Data("error.dat")[0]);
            Assert.Contains("application F48EF1 created: key settings 0B, 1 AES key(s)", card.Lines);
            Assert.Contains("file 01 created in application F48EF1: standard data, 512 bytes, communication 00, access rights 0000", card.Lines);
            Assert.Contains($"file 01 of application F48EF1 written at offset 16: {Data}", card.Lines);
            Assert.Contains($"key 0 of application F48EF1 changed to {Amk}, version 26", card.Lines);
        }

        [Fact]
        public void EncodeErrors()
        {
            using var card = new Card("desfire", Uid);
            // Amk[..30] keeps 15 of the 16 key bytes and must give 24; the entry with no file ID
            // must give 60.
            foreach (var (code, amk, error) in new[] { (Code("<FileID>1</FileID>"), Amk[..30], 24), (Code(""), Amk, 60) })
            {
                Cli.WriteCode(code);
                Assert.Equal(error, Encode(amk));
                Assert.Equal($"{error}", Cli.Data("error.dat")[0]);
            }
            // Both errors stop encode before the card is ever formatted.
            Assert.DoesNotContain(card.Lines, line => line.Contains("formatted"));
        }
    }
}

/*
 * Drives the CLI's encode job against a MIFARE Classic 1K card played by VirtualCard, then checks
 * the card's own log of block writes. Helpers build the code.dat XML, run encode with a UID and
 * keys, and match "block N written" lines. The card process lives for a whole test, so its log
 * keeps growing across runs, and later asserts count lines from every earlier encode.
 */
using System;
using System.Linq;
using libPCSC.Classic;
using Xunit;

namespace CaldaVia.Tests
{
    /// <summary>encode on MIFARE Classic cards played by VirtualCard.</summary>
    public class ClassicEncodeTests
    {
        private const string Uid = "04A1B2C3";
        private const string KeyA = "A0A1A2A3A4A5";
        private const string KeyB = "B0B1B2B3B4B5";
        /// <summary>
        /// The sector trailer that a first encode must write: key A, then four fixed bytes, then
        /// key B, 16 bytes in all.
        /// </summary>
        private const string Trailer = KeyA + "F78F00C4" + KeyB;

        private static string Code(params string[] blocks) =>
            "<MifareBinaryData><BlockBinaryDataList>" + string.Concat(blocks) + "</BlockBinaryDataList></MifareBinaryData>";

        private static string Block(int sector, int block, string data) =>
            $"<BlockBinaryData><SectorID>{sector}</SectorID><BlockID>{block}</BlockID><BinaryData>{data}</BinaryData></BlockBinaryData>";

        /// <summary>Sectors 1 and 2, blocks 0 to 2, each block filled with its number plus the fill byte (hex digits in the format).</summary>
        private static string TwoSectors(int fill, string format = "X2") => Code(Enumerable.Range(4, 8).Where(b => b % 4 != 3)
            .Select(b => Block(b / 4, b % 4, string.Concat(Enumerable.Repeat((b + fill).ToString(format), 16)))).ToArray());

        /// <summary>
        /// Passing null for keyB leaves out the -b option entirely, which the missing-key-B case
        /// relies on; only the exit code comes back.
        /// </summary>
        private static int Encode(string keyA = KeyA, string uid = Uid, string keyB = KeyB) =>
            Cli.Run(new[] { "encode", "-p", "CardPrinter", "-e", Card.Reader, "-u", uid, "-a", keyA, "-t", "5" }
                .Concat(keyB == null ? new string[0] : new[] { "-b", keyB }).ToArray()).ExitCode;

        private static void AssertWritten(Card card, int fill)
        {
            // Blocks 4 to 6 and 8 to 10 are the data blocks TwoSectors fills. The card logs in
            // uppercase hex, so with fill 0x40 block 9 must read "49" sixteen times.
            foreach (var block in new[] { 4, 5, 6, 8, 9, 10 })
                Assert.Contains($"block {block} written: {string.Concat(Enumerable.Repeat($"{block + fill:X2}", 16))}", card.Lines);
        }

        [Fact]
        public void EncodeNewCardThenEncodeItAgain()
        {
            using var card = new Card("classic1k", Uid);
            Cli.WriteCode(TwoSectors(0x00));
            Assert.Equal(0, Encode());
            Assert.Equal("0", Cli.Data("error.dat")[0]);
            AssertWritten(card, 0x00);
            Assert.Contains($"block 7 written: {Trailer}", card.Lines);
            Assert.Contains($"block 11 written: {Trailer}", card.Lines);

            // the trailers now open only with the given key A and deny trailer writes; lowercase hex data
            Cli.WriteCode(TwoSectors(0x40, "x2"));
            Assert.Equal(0, Encode());
            Assert.Equal("0", Cli.Data("error.dat")[0]);
            AssertWritten(card, 0x40);
            // Exactly two trailer-write lines exist, both from the first run, so the second encode
            // rewrote the data blocks but left blocks 7 and 11 alone.
            Assert.Equal(2, card.Lines.Count(line => line.StartsWith("block 7 written") || line.StartsWith("block 11 written")));
        }

        [Fact]
        public void EncodeErrors()
        {
            using var card = new Card("classic1k", Uid);
            // Each case changes one input of an encode that would otherwise work: a UID one digit
            // off, no code.dat, a block without BinaryData, a ten-digit key A, and no key B.
            var cases = new (string Code, string KeyA, string KeyB, string Uid, int Error)[]
            {
                (TwoSectors(0), KeyA, KeyB, "04A1B2C4", 21),
                (null, KeyA, KeyB, Uid, 1001),
                (Code("<BlockBinaryData><SectorID>1</SectorID><BlockID>0</BlockID></BlockBinaryData>"), KeyA, KeyB, Uid, 60),
                (TwoSectors(0), "A0A1A2A3A4", KeyB, Uid, 24),
                (TwoSectors(0), KeyA, null, Uid, 23)
            };
            foreach (var (code, keyA, keyB, uid, error) in cases)
            {
                if (code == null) Cli.DeleteCode();
                else Cli.WriteCode(code);
                // For example, 1001 gives exit code 233 (1001 − 3×256), while error.dat keeps the
                // full 1001.
                Assert.Equal(error & 0xFF, Encode(keyA, uid, keyB)); // Linux keeps the low byte of an exit code
                Assert.Equal($"{error}", Cli.Data("error.dat")[0]);
            }
            Assert.DoesNotContain(card.Lines, line => line.Contains("written"));

            // sector 2's block 8 may not be written (access bits 010): the encode fails before sector 1 is written
            using (var classic = new MifareClassic(Card.Reader))
            {
                // Authenticates block 11 with the loaded key as key A so the test can rewrite
                // sector 2's trailer itself, without the CLI.
                Assert.True(classic.LoadKey(KeyStructure.VolatileMemory, 0, Convert.FromHexString("FFFFFFFFFFFF")));
                Assert.True(classic.Authenticate(11, ClassicKeyType.KeyA, 0));
                Assert.True(classic.Write(11, Convert.FromHexString("FFFFFFFFFFFFEF078169FFFFFFFFFFFF")));
            }
            Cli.WriteCode(TwoSectors(0));
            Assert.Equal(12, Encode());
            // The one "written" line is the test's own write to block 11, so encode wrote no block
            // before exiting with 12.
            Assert.Single(card.Lines, line => line.Contains("written"));
        }
    }
}

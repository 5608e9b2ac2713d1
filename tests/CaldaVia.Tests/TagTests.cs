/*
 * Exercises libPCSC's NTAG21x and Ultralight classes directly on VirtualCard tags, with a new card
 * per test, checking page reads, page writes and the page limits.
 */
using System;
using libPCSC.Ntag;
using libPCSC.Ultraligth;
using Xunit;

namespace CaldaVia.Tests
{
    /// <summary>libPCSC's NTAG21x and Ultralight classes on cards played by VirtualCard.</summary>
    public class TagTests
    {
        private const string Uid = "04112233445566";
        private static readonly byte[] Page = { 0xCA, 0x1D, 0xA0, 0x01 };

        [Fact]
        public void NtagReadsVersionAndWritesPage()
        {
            using var card = new Card("ntag213", Uid);
            using var tag = new MifareNtag(Card.Reader);
            // GetVersion must return the full eight-byte answer, and the tag must then report
            // NTAG213 as its subtype.
            Assert.Equal(new byte[] { 0x00, 0x04, 0x04, 0x02, 0x01, 0x00, 0x0F, 0x03 }, tag.GetVersion());
            Assert.Equal(NtagType.Ntag213, tag.SubType);
            tag.Write(5, Page);
            Assert.Equal(Page, tag.Read(5));
        }

        [Fact]
        public void NtagPageChecksThrow()
        {
            using var card = new Card("ntag213", Uid);
            using var tag = new MifareNtag(Card.Reader);
            // The class's page checks must reject both page 2 and page 45 with a plain Exception,
            // the exact type Assert.Throws checks.
            Assert.Throws<Exception>(() => tag.Write(2, Page));
            Assert.Throws<Exception>(() => tag.Write(45, Page));
        }

        [Fact]
        public void UltralightWritesPageAndIgnoresWriteBelowPage4()
        {
            using var card = new Card("ultralight", Uid);
            using var tag = new SmartCardMul(Card.Reader);
            tag.Write(5, 0x11223344u);
            Assert.Equal(0x11223344u, tag.Read(5));
            // A write to page 3 is ignored rather than thrown, so page 3 still reads 0.
            tag.Write(3, 0x55667788u);
            Assert.Equal(0u, tag.Read(3));
        }
    }
}

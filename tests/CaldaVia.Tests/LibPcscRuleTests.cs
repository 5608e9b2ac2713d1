/*
 * Checks libPCSC's CRC and CMAC routines against fixed check values, and how StatusWord sorts
 * status bytes into info or error.
 */
using System;
using System.Text;
using libPCSC;
using libPCSC.DesFire;
using Xunit;

namespace CaldaVia.Tests
{
    /// <summary>libPCSC's checksums and CMAC against known values, and its status words.</summary>
    public class LibPcscRuleTests
    {
        private static readonly byte[] Digits = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void Crc32AsDesFireUsesIt()
        {
            // 0x340BC6D9 is the bitwise complement of the usual CRC-32 check value 0xCBF43926 for
            // "123456789", so this Crc32 returns its register without a final inversion.
            Assert.Equal(0x340BC6D9u, new Crc32(0xFFFFFFFF, 0xEDB88320).Calculate(Digits));
        }

        [Fact]
        public void Crc16AsIso14443A()
        {
            // This is the ISO 14443-A CRC_A check value for the nine ASCII digits.
            Assert.Equal((ushort)0xBF05, new Crc16(0x6363, 0x8408).Calculate(Digits));
        }

        [Theory]
        [InlineData("", "BB1D6929E95937287FA37D129B756746")]
        [InlineData("6BC1BEE22E409F96E93D7E117393172A", "07D75A6789BAC8DB90C40FEB57836C8E")]
        public void CmacAesAgainstNist(string message, string mac)
        {
            var key = Convert.FromHexString("2B7E151628AED2A6ABF7158809CF4F3C");
            Assert.Equal(mac, Convert.ToHexString(MifareDesFire.Cmac(KeyType.Aes, key, new byte[16], Convert.FromHexString(message))));
        }

        [Theory]
        [InlineData(0x92, 0x03, CommandStatus.Info)]
        [InlineData(0x92, 0x40, CommandStatus.Error)]
        [InlineData(0x9F, 0x10, CommandStatus.Info)]
        [InlineData(0x9F, 0x00, CommandStatus.Error)]
        public void StatusWordSuccessOrError(byte sw1, byte sw2, CommandStatus status)
        {
            var statusWord = new StatusWord(sw1, sw2);
            Assert.Equal(status, statusWord.Status);
            // The message must start with "Info" exactly when the status is Info, and never for
            // errors.
            Assert.Equal(status == CommandStatus.Info, statusWord.Message.StartsWith("Info"));
        }
    }
}

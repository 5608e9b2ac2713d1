/*
 * Runs CaldaVia_CLI's jobs end to end: help, listing printers and readers, feed and eject, reading
 * a card's UID, and argument errors. Each job's result is read from its file in the CLI's data
 * folder. For failing jobs, the first line of error.dat must hold the error number.
 */
using Xunit;

namespace CaldaVia.Tests
{
    /// <summary>The jobs of CaldaVia_CLI as users run them.</summary>
    public class CliTests
    {
        [Fact]
        public void HelpWithoutOperandOrWithH()
        {
            foreach (var args in new[] { new string[0], new[] { "-h" } })
            {
                var (exitCode, output) = Cli.Run(args);
                Assert.Equal(0, exitCode);
                Assert.Contains("Operands:", output);
            }
        }

        [Fact]
        public void ListPrintersWritesCardPrinter()
        {
            Assert.Equal(0, Cli.Run("listprinters").ExitCode);
            // Passes only where a printer named CardPrinter is installed, since printers.dat lists
            // the installed printers.
            Assert.Contains("CardPrinter", Cli.Data("printers.dat"));
        }

        [Fact]
        public void ListEncodersWritesBothVpcdReaders()
        {
            Assert.Equal(0, Cli.Run("listencoders").ExitCode);
            // Comparing the whole file means both vpcd readers appear, in this order, and nothing
            // else does.
            Assert.Equal(new[] { Card.Reader, Card.EmptyReader }, Cli.Data("encoders.dat"));
        }

        [Fact]
        public void FeedAndEjectOnCardPrinter()
        {
            foreach (var operand in new[] { "feed", "eject" })
            {
                Assert.Equal(0, Cli.Run(operand, "-p", "CardPrinter").ExitCode);
                Assert.Equal("0", Cli.Data("error.dat")[0]);
            }
        }

        [Fact]
        public void FeedOnPrinterThatIsNotInstalled()
        {
            // NoSuchPrinter is not an installed printer, so the printer library's Connect throws,
            // and the job ends with 9.
            Assert.Equal(9, Cli.Run("feed", "-p", "NoSuchPrinter").ExitCode);
            Assert.Equal("9", Cli.Data("error.dat")[0]);
        }

        [Theory]
        [InlineData("classic1k", "04A1B2C3", "0")]
        [InlineData("classic4k", "04A1B2C3", "0")]
        [InlineData("desfire", "04A1B2C3D4E5F6", "1")]
        public void GetIdWritesUidAndCardType(string type, string uid, string typeDigit)
        {
            using (new Card(type, uid))
                Assert.Equal(0, Cli.Run("getid", "-e", Card.Reader, "-t", "5").ExitCode);
            // uid.dat holds the UID, then a type digit: 0 for both Classic sizes and 1 for
            // DESFire. It is read after the card is gone, since the file stays.
            Assert.Equal(new[] { uid, typeDigit }, Cli.Data("uid.dat"));
        }

        [Fact]
        public void GetIdOnEmptyReader()
        {
            Assert.Equal(11, Cli.Run("getid", "-e", Card.EmptyReader, "-t", "1").ExitCode);
            Assert.Equal("11", Cli.Data("error.dat")[0]);
        }

        [Fact]
        public void FeedWithoutPrinterIsMissingArgument()
        {
            // Here the exit code, 66, differs from the number in error.dat, 100.
            Assert.Equal(0x42, Cli.Run("feed").ExitCode);
            Assert.Equal("100", Cli.Data("error.dat")[0]);
        }

        [Fact]
        public void UnknownOptionExitsWithOne()
        {
            Assert.Equal(1, Cli.Run("feed", "--nosuchoption").ExitCode);
        }
    }
}

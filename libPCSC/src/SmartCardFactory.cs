using System;
using System.Linq;
using PCSC;

namespace libPCSC
{
    /// <summary>
    /// Looks at the PC/SC readers. Without a PC/SC service or reader, there are no readers and no cards.
    /// </summary>
    public class SmartCardFactory
    {
        public string[] GetReaders()
        {
            try
            {
                // Each call opens and disposes its own context.
                using var context = new SCardContext();
                context.Establish(SCardScope.System);
                return context.GetReaders();
            }
            catch (Exception e) when (e is PCSCException || e is DllNotFoundException)
            {
                return Array.Empty<string>();
            }
        }

        public bool ValidReader(string readerName)
        {
            // Exact, case-sensitive match against a fresh reader list.
            return GetReaders().Contains(readerName);
        }

        public bool CardPresent(string readerName)
        {
            // Connects to the reader to read the ATR, so each check is a full connect.
            return GetAtr(readerName) != null;
        }

        /// <summary>The ATR of the card in the reader, null without a card.</summary>
        public byte[] GetAtr(string readerName)
        {
            try
            {
                using var context = new SCardContext();
                context.Establish(SCardScope.System);
                using var reader = new SCardReader(context);
                reader.Connect(readerName, SCardShareMode.Shared, SCardProtocol.Any);
                return reader.GetAtr();
            }
            catch (Exception e) when (e is PCSCException || e is DllNotFoundException)
            {
                return null;
            }
        }
    }
}

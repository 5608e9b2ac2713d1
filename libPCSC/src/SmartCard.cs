using System;
using System.Collections.Generic;
using PCSC;
using PCSC.Iso7816;

namespace libPCSC
{
    /// <summary>
    /// A card in a PC/SC reader: the base of the card classes. Connects (shared) to the card in the reader.
    /// </summary>
    public class SmartCard : IDisposable
    {
        private readonly SCardContext _context = new SCardContext();
        private readonly SCardReader _reader;

        public SmartCard(string readerName)
        {
            _context.Establish(SCardScope.System);
            _reader = new SCardReader(_context);
            // The context is disposed on a failed connect, because no object is returned whose
            // Dispose could free it.
            try
            {
                _reader.Connect(readerName, SCardShareMode.Shared, SCardProtocol.Any);
            }
            catch
            {
                _context.Dispose();
                throw;
            }
        }

        /// <summary>The response to the last command sent to the card.</summary>
        public CommandResponse LastResponse { get; protected set; }

        /// <summary>Sends CLA INS P1 P2 [Lc data] Le to the card.</summary>
        public CommandResponse SendCommand(byte cla, byte ins, byte p1, byte p2, byte[] data, byte le)
        {
            var apdu = new List<byte> { cla, ins, p1, p2 };
            if (data != null && data.Length > 0)
            {
                // Lc is a single byte, so data must be at most 255 bytes. Empty or null data sends
                // no Lc.
                apdu.Add((byte)data.Length);
                apdu.AddRange(data);
            }
            // Le is always sent, 00 included.
            apdu.Add(le);
            // Each command replaces LastResponse, so read it before the next call.
            LastResponse = new CommandResponse(new Response(_reader.Transmit(apdu.ToArray())));
            return LastResponse;
        }

        public byte[] GetUID()
        {
            return SendCommand(0xff, 0xca, 0x00, 0x00, null, 0x00).Data;
        }

        public void Dispose()
        {
            // The reader is disposed before the context it was built on.
            _reader.Dispose();
            _context.Dispose();
        }
    }
}

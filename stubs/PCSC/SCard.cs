// Stand-in for the PCSC package (pcsc-sharp), which is not served here: only what libPCSC's SmartCard
// and SmartCardFactory call, written from those callers. Real calls to pcsc-lite (libpcsclite.so.1,
// which talks to pcscd); on Linux its DWORD and LONG are the native word size, hence nint.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    public enum SCardScope { User = 0, Terminal = 1, System = 2 }

    public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }

    [Flags]
    public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Any = T0 | T1 }

    public enum SCardReaderDisposition { Leave = 0, Reset = 1, Unpower = 2, Eject = 3 }

    public class PCSCException : Exception
    {
        public PCSCException(string function, long error) : base($"{function} failed: 0x{error:X8}") => Error = error;

        /// <summary>The pcsc-lite return code, e.g. 0x8010000C when there is no card in the reader.</summary>
        public long Error { get; }
    }

    public sealed class SCardContext : IDisposable
    {
        internal nint Handle;

        public void Establish(SCardScope scope) => Check("SCardEstablishContext", Native.SCardEstablishContext((nint)scope, 0, 0, out Handle));

        public string[] GetReaders()
        {
            nint length = 0;
            Check("SCardListReaders", Native.SCardListReaders(Handle, null, null, ref length));
            var buffer = new byte[length];
            Check("SCardListReaders", Native.SCardListReaders(Handle, null, buffer, ref length));
            var readers = new List<string>();
            foreach (var name in Encoding.UTF8.GetString(buffer, 0, (int)length).Split('\0'))
                if (name.Length > 0) readers.Add(name);
            return readers.ToArray();
        }

        public void Dispose()
        {
            if (Handle == 0) return;
            Native.SCardReleaseContext(Handle);
            Handle = 0;
        }

        internal static void Check(string function, nint result)
        {
            if (result != 0) throw new PCSCException(function, (uint)result);
        }
    }

    public sealed class SCardReader : IDisposable
    {
        private readonly SCardContext _context;
        private nint _card;
        private nint _protocol;

        public SCardReader(SCardContext context) => _context = context;

        /// <summary>
        /// Unlike pcsc-sharp, whose SCardReader.Connect and Transmit return an SCardError code,
        /// this stub throws PCSCException on any nonzero pcsc-lite result.
        /// </summary>
        public void Connect(string readerName, SCardShareMode mode, SCardProtocol protocols)
        {
            SCardContext.Check("SCardConnect", Native.SCardConnect(_context.Handle, readerName, (nint)mode, (nint)protocols, out _card, out _protocol));
        }

        /// <summary>The ATR of the connected card.</summary>
        public byte[] GetAtr()
        {
            var atr = new byte[33];
            nint atrLength = atr.Length, nameLength = 0;
            SCardContext.Check("SCardStatus", Native.SCardStatus(_card, null, ref nameLength, out _, out _, atr, ref atrLength));
            return atr.AsSpan(0, (int)atrLength).ToArray();
        }

        /// <summary>Sends a command APDU and returns the response APDU (data, SW1, SW2).</summary>
        public byte[] Transmit(byte[] command)
        {
            var sendPci = new Native.IoRequest { Protocol = _protocol, Length = Marshal.SizeOf<Native.IoRequest>() };
            var response = new byte[1024];
            nint responseLength = response.Length;
            SCardContext.Check("SCardTransmit", Native.SCardTransmit(_card, ref sendPci, command, command.Length, 0, response, ref responseLength));
            return response.AsSpan(0, (int)responseLength).ToArray();
        }

        public void Disconnect(SCardReaderDisposition disposition)
        {
            if (_card == 0) return;
            Native.SCardDisconnect(_card, (nint)disposition);
            _card = 0;
        }

        public void Dispose() => Disconnect(SCardReaderDisposition.Leave);
    }

    internal static class Native
    {
        private const string Lib = "libpcsclite.so.1";

        [StructLayout(LayoutKind.Sequential)]
        internal struct IoRequest
        {
            public nint Protocol;
            public nint Length;
        }

        [DllImport(Lib)] internal static extern nint SCardEstablishContext(nint scope, nint reserved1, nint reserved2, out nint context);
        [DllImport(Lib)] internal static extern nint SCardReleaseContext(nint context);
        [DllImport(Lib)] internal static extern nint SCardListReaders(nint context, byte[] groups, byte[] readers, ref nint readersLength);
        [DllImport(Lib)] internal static extern nint SCardConnect(nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string reader, nint shareMode, nint preferredProtocols, out nint card, out nint activeProtocol);
        [DllImport(Lib)] internal static extern nint SCardDisconnect(nint card, nint disposition);
        [DllImport(Lib)] internal static extern nint SCardStatus(nint card, byte[] readerName, ref nint readerLength, out nint state, out nint protocol, byte[] atr, ref nint atrLength);
        [DllImport(Lib)] internal static extern nint SCardTransmit(nint card, ref IoRequest sendPci, byte[] send, nint sendLength, nint receivePci, byte[] receive, ref nint receiveLength);
    }
}

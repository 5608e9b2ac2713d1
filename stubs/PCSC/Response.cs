// Stand-in for PCSC.Iso7816.Response of the PCSC package (pcsc-sharp): a response APDU split into
// its data and the status word, as libPCSC's CommandResponse and StatusParser read it.
using System;

namespace PCSC.Iso7816
{
    public class Response
    {
        public Response(byte[] apdu)
        {
            if (apdu == null || apdu.Length < 2) throw new ArgumentException("A response APDU holds at least SW1 and SW2.");
            Data = apdu.AsSpan(0, apdu.Length - 2).ToArray();
            SW1 = apdu[^2];
            SW2 = apdu[^1];
        }

        /// <summary>The bytes before SW1 SW2 (empty when the card sent none).</summary>
        public byte[] Data { get; }

        public byte SW1 { get; }

        public byte SW2 { get; }
    }
}

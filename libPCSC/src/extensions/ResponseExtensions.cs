using PCSC.Iso7816;

namespace libPCSC.extensions
{
    public static class ResponseExtensions
    {
        /// <summary>The response data without the status word, null when there is none.</summary>
        public static byte[] GetData(this Response response)
        {
            // An empty data part becomes null, so callers test for null rather than for zero
            // length.
            return response.Data.Length > 0 ? response.Data : null;
        }

        /// <summary>90 00 (ISO 7816) or 91 00 (DESFire).</summary>
        public static bool IsSuccess(this Response response)
        {
            // Any card's 91 00 counts as success, not only a DESFire card's.
            return (response.SW1 == 0x90 || response.SW1 == 0x91) && response.SW2 == 0x00;
        }

        /// <summary>91 AF: the DESFire card has (or awaits) another frame.</summary>
        public static bool HasAdditionalFrame(this Response response)
        {
            // 91 AF is not a success, so a multi-frame exchange has to check this before
            // IsSuccess.
            return response.SW1 == 0x91 && response.SW2 == 0xAF;
        }
    }
}

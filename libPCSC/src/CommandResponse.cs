/*
 * Copies an ISO 7816 Response into a value struct: payload, success and extra-frame flags, parsed
 * message and status, and the raw status words.
 */
using Org.BouncyCastle.Security;
using PCSC.Iso7816;
using static libPCSC.extensions.ResponseExtensions;

namespace libPCSC
{
    public struct CommandResponse
    {

        /// <summary>
        /// Indicates if command was successfully executed
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// Indicates if response has additional frame
        /// </summary>
        public bool HasAdditionalData { get; }

        public string Message { get; }

        public int ErrorNo { get; }

        /// <summary>
        /// Has a setter, so Data can be replaced after construction, unlike the other properties.
        /// </summary>
        public byte[] Data { get; set; }

        public bool HasData
        {
            get
            {
                // Only null counts as no data, so an empty array still reports HasData as true.
                return Data != null;
            }
        }

        public CommandStatus Status { get; }

        public byte SW1 { get; }

        public byte SW2 { get; }

        public CommandResponse(Response response)
        {

            Data = response.GetData();

            IsSuccess = response.IsSuccess();

            Message = StatusParser.GetMessage(response);

            Status = StatusParser.GetCommandStatus(response);

            // Packs SW1 as the high byte and SW2 as the low byte. For example, SW1 0x90 and SW2
            // 0x00 give 0x9000 (36864).
            ErrorNo = ((response.SW1 << 8) | response.SW2);

            HasAdditionalData = response.HasAdditionalFrame();

            SW1 = response.SW1;

            SW2 = response.SW2;
        }
    }
}

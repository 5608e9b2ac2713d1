/*
 * Holds one pair of status bytes together with the message and severity StatusParser derives from
 * them. Both are computed once in the constructor and kept in get-only properties. Equality
 * compares only Sw1 and Sw2, because Message and Status follow from them.
 */
namespace libPCSC
{
    public struct StatusWord
    {
        /// <summary>
        /// A 1 byte value mainly indicating how the command failed.
        /// </summary>
        public byte Sw1 { get; }
        /// <summary>
        /// A 1 byte value mainly indicating why the command failed.
        /// </summary>
        public byte Sw2 { get; }
        public string Message { get; }
        public CommandStatus Status { get; }

        /// <summary>
        /// A default-constructed StatusWord skips this constructor, leaving Sw1 and Sw2 at zero and
        /// Message null.
        /// </summary>
        public StatusWord(byte sw1, byte sw2)
        {
            Sw1 = sw1;
            Sw2 = sw2;
            Message = StatusParser.GetMessage(Sw1, Sw2);
            Status = StatusParser.GetCommandStatus(Sw1, Sw2);
        }

        public override bool Equals(object obj) => obj is StatusWord other && other.Sw1 == Sw1 && other.Sw2 == Sw2;
        public override int GetHashCode()
        {
            var hashCode = 1269005361;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + Sw1.GetHashCode();
            hashCode = hashCode * -1521134295 + Sw2.GetHashCode();
            return hashCode;
        }
        /// <summary>
        /// Prints "90 00" style hex; ToString(true) appends the message after a colon.
        /// </summary>
        public override string ToString() => string.Format("{0:X2} {1:X2}", Sw1, Sw2);
        public string ToString(bool printMessage) => printMessage ? string.Format("{0:X2} {1:X2}: {2}", Sw1, Sw2, Message) : ToString();
    }
}

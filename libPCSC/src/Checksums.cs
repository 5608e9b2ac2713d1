/*
 * Computes reflected CRCs one bit at a time. CrcBase holds the start value and polynomial, and
 * Calculate folds each byte through the subclass's CalcChecksum. Crc16 and Crc32 run the same
 * shift-and-XOR step at different register widths.
 */
using System;

namespace libPCSC
{
    /// <summary>A reflected CRC register of type T, run bit by bit over bytes.</summary>
    public abstract class CrcBase<T>
    {
        protected CrcBase(T initialValue, T polynomial)
        {
            InitialValue = initialValue;
            Polynomial = polynomial;
        }

        public T InitialValue { get; }

        public T Polynomial { get; }

        public abstract int ChecksumLength { get; }

        public abstract T CalcChecksum(byte @byte, T register);

        /// <summary>Runs the register from InitialValue over all bytes (no final XOR).</summary>
        public T Calculate(byte[] data)
        {
            // An empty array returns InitialValue unchanged. No final XOR or inversion is applied,
            // so callers needing one must add it.
            var register = InitialValue;
            foreach (var b in data)
                register = CalcChecksum(b, register);
            return register;
        }
    }

    public class Crc16 : CrcBase<ushort>
    {
        public Crc16(ushort initialValue, ushort polynomial) : base(initialValue, polynomial) { }

        public override int ChecksumLength { get { return 2; } }
        /// <summary>
        /// XORs the byte into the low eight bits, then shifts right eight times, XORing in
        /// Polynomial whenever the bit shifted out was 1. Because it shifts right, the polynomial
        /// is used in bit-reversed form. For example, register 0 and byte 0x01 gives Polynomial
        /// after the first round.
        /// </summary>
        public override ushort CalcChecksum(byte @byte, ushort register)
        {
            register ^= @byte;

            for (byte p = 8; p > 0; p--)
            {
                byte f = (byte)(register & 1);
                register >>= 1;
                if (f != 0)
                {
                    register ^= Polynomial;
                }
            }
            return register;
        }
    }

    public class Crc32 : CrcBase<UInt32>
    {
        public Crc32(UInt32 initialValue, UInt32 polynomial) : base(initialValue, polynomial) { }

        public override int ChecksumLength { get { return 4; } }

        /// <summary>
        /// Same step as Crc16 on a 32-bit register. The byte only touches the low eight bits before
        /// shifting.
        /// </summary>
        public override UInt32 CalcChecksum(byte @byte, UInt32 register)
        {
            register ^= @byte;
            for (byte p = 8; p > 0; p--)
            {
                byte f = (byte)(register & 1);
                register >>= 1;
                if (f != 0)
                {
                    register ^= Polynomial;
                }
            }
            return register;
        }
    }
}

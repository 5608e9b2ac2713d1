namespace libPCSC.Classic
{
    /// <summary>P1 of Load Key: where the reader keeps the key.</summary>
    public enum KeyStructure : byte
    {
        /// <summary>
        /// Cast to byte and sent unchanged as P1 of Load Key in LoadKey.
        /// </summary>
        VolatileMemory = 0x00,
        NonVolatileMemory = 0x20
    }
}

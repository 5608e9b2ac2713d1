// Part of the card stand-in (see Program.cs): what every card answers.
namespace VirtualCard;

public class Card(byte[] uid, byte[] atr)
{
    public byte[] Atr { get; } = atr;

    protected byte[] Uid { get; } = uid;

    /// <summary>The ATR of a storage card behind a PC/SC reader, with its card name byte.</summary>
    public static byte[] StorageAtr(byte name)
    {
        byte[] atr = [0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, name, 0x00, 0x00, 0x00, 0x00, 0x00];
        for (var i = 1; i < atr.Length - 1; i++)
            atr[^1] ^= atr[i];
        return atr;
    }

    /// <summary>Power on, off or reset.</summary>
    public virtual void Reset()
    {
    }

    /// <summary>Answers a command APDU with a response APDU (data, SW1, SW2).</summary>
    public byte[] Process(byte[] apdu)
    {
        // FF CA always gives the UID; PC/SC readers answer P1 01 with the ATS.
        if (apdu.Length >= 4 && apdu[0] == 0xFF && apdu[1] == 0xCA)
            return Ok(Uid);
        return Handle(apdu);
    }

    protected virtual byte[] Handle(byte[] apdu) => Sw(0x6A81);

    protected static byte[] Ok(params byte[] data) => [.. data, 0x90, 0x00];

    protected static byte[] Sw(int statusWord) => [(byte)(statusWord >> 8), (byte)statusWord];

    /// <summary>The command data (Lc bytes after the header), empty when there is none.</summary>
    protected static byte[] Body(byte[] apdu) => apdu.Length > 5 ? apdu.AsSpan(5, Math.Min(apdu[4], apdu.Length - 5)).ToArray() : [];
}

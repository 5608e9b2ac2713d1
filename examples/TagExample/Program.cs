// A library user's first steps with libPCSC's NTAG21x and MIFARE Ultralight classes:
// TagExample READER looks at the card's ATR, opens the matching class, writes page 4,
// reads it back and dumps pages 4 to 7.
using System;
using System.Linq;
using libPCSC;
using libPCSC.Ntag;
using libPCSC.Ultraligth;

var reader = args.Length > 0 ? args[0] : "Virtual PCD 00 00";
var atr = new SmartCardFactory().GetAtr(reader);
byte[] page = { 0xCA, 0x1D, 0xA0, 0x01 };

if (atr != null && atr.SequenceEqual(MifareNtag.Atr))
{
    using var tag = new MifareNtag(reader);
    Console.WriteLine($"NTAG on {reader}, type {tag.SubType}");
    tag.Write(4, page);
    Console.WriteLine($"page 4: {ByteBuffer.HexStringFromBytes(tag.Read(4), " ")}");
    ConsoleHelper.WriteHex(tag.FastRead(4, 7));
}
else if (atr != null && atr.SequenceEqual(SmartCardMul.Atr))
{
    using var tag = new SmartCardMul(reader);
    Console.WriteLine($"MIFARE Ultralight on {reader}");
    tag.Write(4, page);
    Console.WriteLine($"page 4: {ByteBuffer.HexStringFromBytes(BitConverter.GetBytes(tag.Read(4)), " ")}");
    ConsoleHelper.WriteHex(Enumerable.Range(4, 4).SelectMany(p => BitConverter.GetBytes(tag.Read((byte)p))).ToArray());
}
else
{
    Console.WriteLine($"No NTAG or Ultralight on {reader} (ATR: {ByteBuffer.HexStringFromBytes(atr, " ")})");
    return 1;
}
return 0;

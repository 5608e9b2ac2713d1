// Stand-in for the card on the encoder (a device): plays one card on a reader of pcscd's vpcd driver
// until it is stopped. Usage: VirtualCard TYPE UID [PORT]  (PORT 35963 = "Virtual PCD 00 00", 35964 = "... 01").
// It prints a line for each command it handles and what it answered. See ../shared/CARDS.md.
using System.Net.Sockets;
using VirtualCard;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: VirtualCard classic1k|classic4k|desfire|ntag213|ultralight UID [PORT]");
    return 2;
}

var uid = Convert.FromHexString(args[1]);
Card card = args[0] switch
{
    "classic1k" => new ClassicCard(uid, false),
    "classic4k" => new ClassicCard(uid, true),
    "desfire" => new DesFireCard(uid),
    "ntag213" => new PageCard(uid, true),
    "ultralight" => new PageCard(uid, false),
    _ => null
};
if (card == null)
{
    Console.Error.WriteLine($"unknown card type {args[0]}");
    return 2;
}

var port = args.Length > 2 ? int.Parse(args[2]) : 35963;
using var client = new TcpClient();
for (var attempt = 1; !client.Connected; attempt++)
{
    try
    {
        client.Connect("127.0.0.1", port);
    }
    catch (SocketException) when (attempt < 50)
    {
        Thread.Sleep(200);
    }
}
Console.WriteLine($"{args[0]} {args[1]} on vpcd port {port}");

var stream = client.GetStream();
while (Read(2) is { } header && Read(header[0] << 8 | header[1]) is { } message)
{
    if (message.Length == 1)
    {
        if (message[0] == 0x04) Send(card.Atr);
        else card.Reset();
        continue;
    }

    var answer = card.Process(message);
    Console.WriteLine($"{Convert.ToHexString(message)} -> {Convert.ToHexString(answer)}");
    Send(answer);
}
return 0;

byte[] Read(int length)
{
    var buffer = new byte[length];
    try
    {
        stream.ReadExactly(buffer);
        return buffer;
    }
    catch (EndOfStreamException)
    {
        return null;
    }
}

void Send(byte[] payload)
{
    stream.Write([(byte)(payload.Length >> 8), (byte)payload.Length, .. payload]);
}

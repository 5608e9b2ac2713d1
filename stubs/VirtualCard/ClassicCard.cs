// Part of the card stand-in (see Program.cs): a MIFARE Classic 1K or 4K card behind the reader's
// storage-card commands: key slots (Load Key), General Authenticate against the sector trailer's
// key A or B, Read and Update Binary inside the authenticated sector, access bits as the card reads them.
namespace VirtualCard;

public class ClassicCard : Card
{
    private static readonly byte[] NewTrailer = Convert.FromHexString("FFFFFFFFFFFFFF078069FFFFFFFFFFFF");

    private readonly byte[][] _blocks;
    private readonly byte[][] _keySlots = new byte[32][];
    private int _authSector = -1;
    private byte _authKeyType;

    public ClassicCard(byte[] uid, bool fourK) : base(uid, StorageAtr(fourK ? (byte)0x02 : (byte)0x01))
    {
        _blocks = new byte[fourK ? 256 : 64][];
        for (var block = 0; block < _blocks.Length; block++)
            _blocks[block] = block == Trailer(Sector(block)) ? (byte[])NewTrailer.Clone() : new byte[16];
        uid.AsSpan(0, Math.Min(uid.Length, 15)).CopyTo(_blocks[0]);
    }

    public override void Reset() => _authSector = -1;

    protected override byte[] Handle(byte[] apdu)
    {
        if (apdu.Length < 5 || apdu[0] != 0xFF) return Sw(0x6A81);
        var body = Body(apdu);
        var block = apdu[3];
        switch (apdu[1])
        {
            case 0x82 when body.Length == 6 && apdu[3] < _keySlots.Length:
                _keySlots[apdu[3]] = body;
                return Ok();
            case 0x86 when body.Length == 5 && body[2] < _blocks.Length && body[4] < _keySlots.Length:
                return GeneralAuthenticate(body[2], body[3], _keySlots[body[4]]);
            case 0xB0 when block < _blocks.Length:
                // Reading checks only that the block lies in the authenticated sector and ignores
                // the access bits, unlike a real card, which refuses a read that the bits deny to
                // the key used.
                if (Sector(block) != _authSector) return Sw(0x6982);
                var data = (byte[])_blocks[block].Clone();
                // Only key A is blanked here; a real card also reads key B back as zeros when the
                // access bits make it unreadable.
                if (block == Trailer(_authSector)) Array.Clear(data, 0, 6);
                return Ok(data);
            case 0xD6 when block < _blocks.Length && body.Length == 16:
                if (Sector(block) != _authSector) return Sw(0x6982);
                if (block == 0 || !WriteAllowed(block)) return Sw(0x6300);
                _blocks[block] = body;
                Console.WriteLine($"block {block} written: {Convert.ToHexString(body)}");
                return Ok();
            default:
                return Sw(0x6A81);
        }
    }

    private byte[] GeneralAuthenticate(byte block, byte keyType, byte[] key)
    {
        _authSector = -1;
        var trailer = _blocks[Trailer(Sector(block))];
        var cardKey = keyType == 0x60 ? trailer.AsSpan(0, 6) : trailer.AsSpan(10, 6);
        if ((keyType != 0x60 && keyType != 0x61) || key == null || !cardKey.SequenceEqual(key)) return Sw(0x6300);
        _authSector = Sector(block);
        _authKeyType = keyType;
        return Ok();
    }

    /// <summary>Write rights of the block's access bits C1 C2 C3 for the key authenticated with.</summary>
    private bool WriteAllowed(int block)
    {
        var sector = Sector(block);
        var trailer = _blocks[Trailer(sector)];
        var group = block == Trailer(sector) ? 3 : sector < 32 ? block % 4 : block % 16 / 5;
        var c = (trailer[7] >> 4 >> group & 1) << 2 | (trailer[8] >> group & 1) << 1 | (trailer[8] >> 4 >> group & 1);
        var keyB = _authKeyType == 0x61;
        if (group == 3)
            return c == 0b001 ? !keyB : (c == 0b011 || c == 0b101) && keyB;
        return c == 0b000 || ((c == 0b100 || c == 0b110 || c == 0b011) && keyB);
    }

    private static int Sector(int block) => block < 128 ? block / 4 : 32 + (block - 128) / 16;

    private static int Trailer(int sector) => sector < 32 ? sector * 4 + 3 : 128 + (sector - 32) * 16 + 15;
}

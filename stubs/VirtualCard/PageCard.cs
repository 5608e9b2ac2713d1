// Part of the card stand-in (see Program.cs): an NTAG213 tag or a MIFARE Ultralight C card, pages of
// 4 bytes behind the reader's Read and Update Binary; the NTAG also answers GET_VERSION, FAST_READ and READ_CNT.
namespace VirtualCard;

public class PageCard : Card
{
    private readonly bool _ntag;
    private readonly byte[][] _pages;
    private int _readCount;

    public PageCard(byte[] uid, bool ntag) : base(uid, StorageAtr(ntag ? (byte)0x03 : (byte)0x3A))
    {
        _ntag = ntag;
        _pages = Enumerable.Range(0, ntag ? 45 : 48).Select(_ => new byte[4]).ToArray();
        for (var i = 0; i < Math.Min(uid.Length, 8); i++)
            _pages[i / 4][i % 4] = uid[i];
    }

    protected override byte[] Handle(byte[] apdu)
    {
        if (apdu.Length < 4) return Sw(0x6A81);
        var page = apdu[3];
        switch ((apdu[0], apdu[1]))
        {
            case (0xFF, 0xB0) when page < _pages.Length && apdu.Length > 4:
                _readCount++;
                var length = apdu[4] == 0 ? 256 : apdu[4];
                return Ok(Enumerable.Range(page, (length + 3) / 4).SelectMany(p => _pages[p % _pages.Length]).Take(length).ToArray());
            case (0xFF, 0xD6):
                var data = Body(apdu);
                // Page 3 is simply overwritten and lock bytes are ignored here; on a real card the
                // bits of page 3 can only be ORed in, and locked pages refuse writes.
                if (page < 3 || page >= _pages.Length || data.Length != 4) return Sw(0x6300);
                _pages[page] = data;
                Console.WriteLine($"page {page} written: {Convert.ToHexString(data)}");
                return Ok();
            case (0xFF, 0x60) when _ntag:
                return Ok(0x00, 0x04, 0x04, 0x02, 0x01, 0x00, 0x0F, 0x03);
            case (0xFF, 0x3A) when _ntag:
                if (apdu[2] > page || page >= _pages.Length) return Sw(0x6300);
                _readCount++;
                return Ok(_pages[apdu[2]..(page + 1)].SelectMany(p => p).ToArray());
            case (0x00, 0x39) when _ntag && page == 0x02:
                return Ok((byte)_readCount, (byte)(_readCount >> 8), (byte)(_readCount >> 16));
            default:
                return Sw(0x6A81);
        }
    }
}

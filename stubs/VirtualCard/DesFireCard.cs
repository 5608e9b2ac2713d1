// Part of the card stand-in (see Program.cs): a MIFARE DESFire EV1 card with its native commands wrapped
// in ISO 7816, frames, authentication (1A 2K3DES, AA AES) and EV1 secure messaging (CMAC), written apart
// from libPCSC with System.Security.Cryptography. It keeps the PICC master key, applications, keys and files.
using System.Security.Cryptography;

namespace VirtualCard;

public class DesFireCard(byte[] uid) : Card(uid, [0x3B, 0x81, 0x80, 0x01, 0x80, 0x80])
{
    private class Application
    {
        public byte KeySettings;
        public bool Aes;
        public byte[][] Keys;
        public byte[] KeyVersions;
        public readonly SortedDictionary<byte, StdDataFile> Files = [];
    }

    private class StdDataFile
    {
        public byte Communication;
        public int AccessRights;
        public byte[] Data;
    }

    /// <summary>Application 000000 is the PICC level: a new card's master key is a zero DES key.</summary>
    private readonly SortedDictionary<uint, Application> _apps = new()
    {
        [0] = new Application { KeySettings = 0x0F, Keys = [new byte[16]], KeyVersions = [0] }
    };

    private uint _selected;
    private int _authKeyNo = -1;
    private bool _sessionAes;
    private byte[] _sessionKey;
    private byte[] _iv;
    private (int KeyNo, byte[] Key, bool Aes, byte[] RndB, byte[] EncRndB)? _authentication;
    private List<byte> _pendingCommand;

    private Application Current => _apps[_selected];

    public override void Reset()
    {
        _selected = 0;
        EndSession();
    }

    protected override byte[] Handle(byte[] apdu)
    {
        if (apdu.Length < 5 || apdu[0] != 0x90) return Sw(0x6E00);
        var cmd = apdu[1];
        var data = Body(apdu);

        if (cmd == 0xAF && _authentication is { } authentication)
        {
            _authentication = null;
            return AuthenticateStep2(authentication, data);
        }
        if (cmd == 0xAF && _pendingCommand != null)
        {
            _pendingCommand.AddRange(data);
            cmd = _pendingCommand[0];
            data = _pendingCommand.Skip(1).ToArray();
        }
        else if (cmd == 0xAF)
        {
            return Status(0x1C);
        }
        _authentication = null;
        _pendingCommand = null;

        // 3D carries its length: wait for the further frames
        if (cmd == 0x3D && data.Length >= 7 && data.Length < 7 + Int24(data, 4))
        {
            _pendingCommand = [cmd, .. data];
            return Status(0xAF);
        }

        // Only the EV1 authentications 1A and AA are answered; the legacy native authentication 0A
        // gets 1C here, unlike a real EV1 card, which accepts it.
        if (cmd == 0x1A || cmd == 0xAA) return AuthenticateStep1(cmd == 0xAA, data);

        var secure = _sessionKey != null && cmd != 0x5A && cmd != 0xC4;
        if (secure) _iv = Cmac([cmd, .. data]);
        var (status, answer) = Execute(cmd, data);
        if (status != 0x00 || !secure)
        {
            if (status != 0x00 || cmd == 0x5A || cmd == 0xC4) EndSession();
            return Status(status, answer);
        }
        _iv = Cmac([.. answer, 0x00]);
        return Status(0x00, [.. answer, .. _iv[..8]]);
    }

    private (byte Status, byte[] Answer) Execute(byte cmd, byte[] data)
    {
        var app = Current;
        var masterKeyOk = _authKeyNo == 0 || (app.KeySettings & 0x04) != 0;
        switch (cmd)
        {
            case 0x5A when data.Length == 3:
                if (!_apps.ContainsKey(Int24(data, 0))) return (0xA0, []);
                _selected = Int24(data, 0);
                return (0x00, []);
            case 0xFC:
                if (_selected != 0 || _authKeyNo != 0) return (0xAE, []);
                foreach (var aid in _apps.Keys.Where(aid => aid != 0).ToList()) _apps.Remove(aid);
                Console.WriteLine("card formatted");
                return (0x00, []);
            case 0x6A when _selected == 0:
                // The list is given without checking key settings bit 1, here and for the file
                // list below, unlike a real card, which asks for master key authentication when
                // that bit is clear.
                return (0x00, _apps.Keys.Where(aid => aid != 0).SelectMany(aid => Lsb(aid, 3)).ToArray());
            case 0xCA when _selected == 0 && data.Length == 5:
                if (!masterKeyOk) return (0xAE, []);
                var newAid = Int24(data, 0);
                if (_apps.ContainsKey(newAid)) return (0xDE, []);
                // Any key count from 0 to 15 is taken here, while a real card refuses more than 14
                // keys.
                var keyCount = data[4] & 0x0F;
                _apps[newAid] = new Application
                {
                    KeySettings = data[3], Aes = (data[4] & 0x80) != 0,
                    Keys = Enumerable.Range(0, keyCount).Select(_ => new byte[16]).ToArray(), KeyVersions = new byte[keyCount]
                };
                Console.WriteLine($"application {newAid:X6} created: key settings {data[3]:X2}, {keyCount} {(_apps[newAid].Aes ? "AES" : "DES")} key(s)");
                return (0x00, []);
            case 0x6F when _selected != 0:
                return (0x00, app.Files.Keys.ToArray());
            case 0xCD when _selected != 0 && data.Length == 7:
                if (!masterKeyOk) return (0xAE, []);
                if (app.Files.ContainsKey(data[0])) return (0xDE, []);
                var file = new StdDataFile { Communication = data[1], AccessRights = data[2] | data[3] << 8, Data = new byte[Int24(data, 4)] };
                app.Files[data[0]] = file;
                Console.WriteLine($"file {data[0]:X2} created in application {_selected:X6}: standard data, {file.Data.Length} bytes, communication {file.Communication:X2}, access rights {file.AccessRights:X4}");
                return (0x00, []);
            case 0x3D when _selected != 0 && data.Length >= 7:
                return WriteData(app, data);
            case 0xC4 when data.Length == 33:
                return ChangeKey(app, data[0], data[1..]);
            case 0x5A or 0x6A or 0xCA or 0x6F or 0xCD or 0x3D or 0xC4:
                return (0x7E, []);
            default:
                // Every other native command, such as ReadData, GetVersion or GetKeySettings, gets
                // 1C here, whereas a real EV1 card carries them out.
                return (0x1C, []);
        }
    }

    private (byte, byte[]) WriteData(Application app, byte[] data)
    {
        if (!app.Files.TryGetValue(data[0], out var file)) return (0xF0, []);
        int write = file.AccessRights >> 8 & 0xF, readWrite = file.AccessRights >> 4 & 0xF;
        if (write != 0xE && readWrite != 0xE && _authKeyNo != write && _authKeyNo != readWrite) return (0x9D, []);
        if (file.Communication != 0x00) return (0x9E, []); // only plain files are played here
        int offset = (int)Int24(data, 1), length = (int)Int24(data, 4);
        if (data.Length - 7 != length) return (0x7E, []);
        if (offset + length > file.Data.Length) return (0xBE, []);
        data.AsSpan(7).CopyTo(file.Data.AsSpan(offset));
        Console.WriteLine($"file {data[0]:X2} of application {_selected:X6} written at offset {offset}: {Convert.ToHexString(data, 7, length)}");
        return (0x00, []);
    }

    /// <summary>Change of the AES key authenticated with: E(newKey | version | CRC32 | zeros) from the current IV.</summary>
    private (byte, byte[]) ChangeKey(Application app, byte keyNo, byte[] cryptogram)
    {
        if (_sessionKey == null) return (0xAE, []);
        // Only the key authenticated with, and only an AES one, can be changed here; a real card
        // also changes DES keys and other keys, for which the new key is XORed with the old one
        // and a second CRC is added.
        if (keyNo != _authKeyNo || !_sessionAes || (keyNo == 0 && (app.KeySettings & 0x01) == 0)) return (0x9D, []);
        var plain = Cbc(true, _sessionKey, _iv, cryptogram, false);
        if (!Crc32([0xC4, keyNo, .. plain[..17]]).SequenceEqual(plain[17..21])) return (0x1E, []);
        app.Keys[keyNo] = plain[..16];
        app.KeyVersions[keyNo] = plain[16];
        Console.WriteLine($"key {keyNo} of application {_selected:X6} changed to {Convert.ToHexString(plain, 0, 16)}, version {plain[16]:X2}");
        return (0x00, []);
    }

    private byte[] AuthenticateStep1(bool aes, byte[] data)
    {
        EndSession();
        if (data.Length != 1) return Status(0x7E);
        var app = Current;
        if (data[0] >= app.Keys.Length) return Status(0x40);
        if (app.Aes != aes) return Status(0xAE);
        var rndB = RandomNumberGenerator.GetBytes(aes ? 16 : 8);
        var encRndB = Cbc(aes, app.Keys[data[0]], new byte[rndB.Length], rndB, true);
        _authentication = (data[0], app.Keys[data[0]], aes, rndB, encRndB);
        return Status(0xAF, encRndB);
    }

    private byte[] AuthenticateStep2((int KeyNo, byte[] Key, bool Aes, byte[] RndB, byte[] EncRndB) auth, byte[] token)
    {
        var size = auth.RndB.Length;
        if (token.Length != 2 * size) return Status(0x7E);
        var plain = Cbc(auth.Aes, auth.Key, auth.EncRndB, token, false);
        var rndA = plain[..size];
        if (!plain[size..].SequenceEqual(RotateLeft(auth.RndB))) return Status(0xAE);

        var rndB = auth.RndB;
        if (auth.Aes) _sessionKey = [.. rndA[..4], .. rndB[..4], .. rndA[12..], .. rndB[12..]];
        else if (auth.Key.AsSpan(0, 8).SequenceEqual(auth.Key.AsSpan(8))) _sessionKey = [.. rndA[..4], .. rndB[..4], .. rndA[..4], .. rndB[..4]];
        else _sessionKey = [.. rndA[..4], .. rndB[..4], .. rndA[4..], .. rndB[4..]];
        _sessionAes = auth.Aes;
        _authKeyNo = auth.KeyNo;
        _iv = new byte[size];
        return Status(0x00, Cbc(auth.Aes, auth.Key, token[^size..], RotateLeft(rndA), true));
    }

    private void EndSession()
    {
        _sessionKey = null;
        _authKeyNo = -1;
    }

    /// <summary>CMAC (SP 800-38B) with the session key, its CBC starting from the current IV.</summary>
    private byte[] Cmac(byte[] message)
    {
        var size = _iv.Length;
        var k1 = Double(Cbc(_sessionAes, _sessionKey, new byte[size], new byte[size], true));
        var k2 = Double(k1);
        var whole = message.Length > 0 && message.Length % size == 0;
        var padded = new byte[whole ? message.Length : message.Length / size * size + size];
        message.CopyTo(padded, 0);
        if (!whole) padded[message.Length] = 0x80;
        var last = padded.AsSpan(padded.Length - size);
        for (var i = 0; i < size; i++) last[i] ^= (whole ? k1 : k2)[i];
        return Cbc(_sessionAes, _sessionKey, _iv, padded, true)[^size..];
    }

    private static byte[] Double(byte[] value)
    {
        var result = new byte[value.Length];
        var carry = 0;
        for (var i = value.Length - 1; i >= 0; i--)
        {
            result[i] = (byte)(value[i] << 1 | carry);
            carry = value[i] >> 7;
        }
        if (carry == 1) result[^1] ^= (byte)(value.Length == 16 ? 0x87 : 0x1B);
        return result;
    }

    /// <summary>CBC without padding, AES or 2K3DES (CreateEncryptor takes the weak zero DES key).</summary>
    private static byte[] Cbc(bool aes, byte[] key, byte[] iv, byte[] data, bool encrypt)
    {
        using SymmetricAlgorithm algorithm = aes ? Aes.Create() : TripleDES.Create();
        algorithm.Mode = CipherMode.CBC;
        algorithm.Padding = PaddingMode.None;
        using var transform = encrypt ? algorithm.CreateEncryptor(key, iv) : algorithm.CreateDecryptor(key, iv);
        return transform.TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>CRC32 with reflected polynomial EDB88320 from FFFFFFFF, no final XOR, LSB first.</summary>
    private static byte[] Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320u : crc >> 1;
        }
        return Lsb(crc, 4);
    }

    private static byte[] RotateLeft(byte[] data) => [.. data[1..], data[0]];

    private static uint Int24(byte[] data, int offset) => (uint)(data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16);

    private static byte[] Lsb(uint value, int length) => Enumerable.Range(0, length).Select(i => (byte)(value >> 8 * i)).ToArray();

    private static byte[] Status(byte status, byte[] answer = null) => [.. answer ?? [], 0x91, status];
}

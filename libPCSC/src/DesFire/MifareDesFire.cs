/*
 * Drives a MIFARE DESFire EV1 card with its native commands and keeps the secure-messaging state
 * of EV1. Authenticate runs the three-pass exchange of RndA and RndB and leaves a 16-byte session
 * key, its cipher and a zero IV. The public commands then pass through Transceive, which splits
 * command data into frames, gathers the answer frames and, during a session, chains the IV through
 * the CMAC of each command and answer. Cmac, Subkey and Crypt do the cryptography on BouncyCastle
 * block ciphers, while Lsb, Concat and RotateLeft build the byte fields. Once the session key is
 * cleared, the caller must authenticate again before further MAC-checked commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PCSC.Iso7816;

namespace libPCSC.DesFire
{
    /// <summary>
    /// MIFARE DESFire EV1: native commands wrapped in ISO 7816 (90 CMD 00 00 [Lc data] 00), sent in frames of
    /// at most 59 data bytes, with the secure messaging of EV1 (CMAC) after an authentication.
    /// </summary>
    public class MifareDesFire : SmartCard
    {
        /// <summary>
        /// Data bytes carried per frame; longer command data is split between the first frame and
        /// following AF frames.
        /// </summary>
        private const int MAX_FRAME_DATA = 59;
        /// <summary>
        /// Continuation code: the instruction of every follow-up frame in either direction, and of
        /// the second step of Authenticate.
        /// </summary>
        private const byte ADDITIONAL_FRAME = 0xAF;
        /// <summary>
        /// Source of RndA; one instance serves every card object.
        /// </summary>
        private static readonly SecureRandom Random = new SecureRandom();

        /// <summary>
        /// Session state shared by Authenticate, Transceive and ChangeKey: the cipher, the 16-byte
        /// session key (null without a session) and the running IV, one cipher block, 8 bytes for
        /// 2K3DES or 16 for AES.
        /// </summary>
        private KeyType _sessionType;
        private byte[] _sessionKey;
        private byte[] _iv;

        public MifareDesFire(string readerName) : base(readerName) { }

        private bool Authenticated => _sessionKey != null;

        /// <summary>Authenticates with key keyNo of the selected application (ISO 2K3DES: 1A, AES: AA).</summary>
        public bool Authenticate(byte[] key, byte keyNo, byte keyVersion, KeyType keyType)
        {
            // Cleared first, so any failed step below leaves no session and later commands go
            // without MACs.
            _sessionKey = null;
            var blockSize = keyType == KeyType.Aes ? 16 : 8;
            // The first step goes straight through SendCommand, not Transceive, so it is never
            // MACed and does not touch the IV.
            var res = SendCommand(0x90, keyType == KeyType.Aes ? (byte)0xAA : (byte)0x1A, 0x00, 0x00, new[] { keyNo }, 0x00);
            // The card must answer with a pending frame holding exactly one block, its encrypted
            // RndB; anything else ends the attempt.
            if (!res.HasAdditionalData || res.Data?.Length != blockSize) return false;

            var encRndB = res.Data;
            // RndB is decrypted in CBC from a zero IV.
            var rndB = Crypt(keyType, key, new byte[blockSize], encRndB, false);
            var rndA = new byte[blockSize];
            Random.NextBytes(rndA);
            // RndA followed by RndB rotated one byte left, two blocks, encrypted with the received
            // ciphertext as IV so the CBC chain continues from the card's block.
            var token = Crypt(keyType, key, encRndB, rndA.Concat(RotateLeft(rndB)).ToArray(), true);

            res = SendCommand(0x90, ADDITIONAL_FRAME, 0x00, 0x00, token, 0x00);
            if (!res.IsSuccess || res.Data?.Length != blockSize) return false;
            // The card returns RndA rotated; decryption chains on from the last block of the token
            // just sent, and a mismatch means the card does not hold this key.
            var rndARotated = Crypt(keyType, key, token[^blockSize..], res.Data, false);
            if (!rndARotated.SequenceEqual(RotateLeft(rndA))) return false;

            // With RndA = A0..A15 and RndB = B0..B15, AES gives A0-A3 B0-B3 A12-A15 B12-B15; a
            // 2K3DES key with equal halves repeats its first eight bytes, acting as single DES;
            // otherwise A0-A3 B0-B3 A4-A7 B4-B7.
            if (keyType == KeyType.Aes)
                _sessionKey = Concat(rndA[..4], rndB[..4], rndA[12..], rndB[12..]);
            else if (key.AsSpan(0, 8).SequenceEqual(key.AsSpan(8, 8)))
                _sessionKey = Concat(rndA[..4], rndB[..4], rndA[..4], rndB[..4]);
            else
                _sessionKey = Concat(rndA[..4], rndB[..4], rndA[4..], rndB[4..]);
            _sessionType = keyType;
            // Each new session starts the CMAC chain from a zero block.
            _iv = new byte[blockSize];
            return true;
        }

        public bool FormatPicc()
        {
            return Transceive(0xFC, null).IsSuccess;
        }

        public uint[] GetApplicationIDs()
        {
            // A failed or empty answer gives no IDs.
            var data = Transceive(0x6A, null).Data ?? Array.Empty<byte>();
            // Three bytes per AID, least significant first: 01 02 03 04 05 06 gives 0x030201 and
            // 0x060504; a trailing partial group is ignored.
            var ids = new uint[data.Length / 3];
            for (var i = 0; i < ids.Length; i++)
                ids[i] = (uint)(data[3 * i] | data[3 * i + 1] << 8 | data[3 * i + 2] << 16);
            return ids;
        }

        public bool CreateApplication(uint aid, byte keySettings, byte keySettings2)
        {
            // AID in three little-endian bytes, then the two key-settings bytes, five bytes in
            // all.
            return Transceive(0xCA, Concat(Lsb(aid, 3), new[] { keySettings, keySettings2 })).IsSuccess;
        }

        /// <summary>Selects the application (0 = PICC level); this ends the authentication.</summary>
        public bool SelectApplication(uint aid)
        {
            // Transceive leaves 5A out of secure messaging, so this goes plainly and then clears
            // the session key.
            return Transceive(0x5A, Lsb(aid, 3)).IsSuccess;
        }

        public byte[] GetFileIDs()
        {
            return Transceive(0x6F, null).Data ?? Array.Empty<byte>();
        }

        public bool CreateStdDataFile(DataFile file)
        {
            // File ID, communication byte, access rights low byte first, size in three bytes: Read
            // 1, Write 2, ReadWrite 3, Change 0 gives 0x1230, sent as 30 12, and a size of 32 goes
            // as 20 00 00.
            var data = Concat(new[] { file.FileId, (byte)file.Communication }, Lsb((uint)file.AccessRights.Value, 2), Lsb((uint)file.FileSize, 3));
            return Transceive(0xCD, data).IsSuccess;
        }

        public bool WriteData(byte fileId, int offset, int length, byte[] data)
        {
            // Seven header bytes precede the data, so 100 data bytes make 107 in all, framed as 59
            // then 48; length is sent as given, not taken from data.
            return Transceive(0x3D, Concat(new[] { fileId }, Lsb((uint)offset, 3), Lsb((uint)length, 3), data)).IsSuccess;
        }

        /// <summary>
        /// Changes the AES key that the session was authenticated with (oldKey null); the card ends the session.
        /// </summary>
        public bool ChangeKey(byte keyNo, byte[] newKey, byte keyVersion, KeyType keyType, byte[] oldKey)
        {
            // Every other case throws before anything is sent, including a call without a session.
            if (!Authenticated || keyType != KeyType.Aes || _sessionType != KeyType.Aes || oldKey != null)
                throw new NotSupportedException("Only the AES key that the session was authenticated with can be changed.");

            // CRC-32 over the command code, key number, new key and version, set up with an
            // all-ones start and the reflected polynomial EDB88320.
            var crc = new Crc32(0xFFFFFFFF, 0xEDB88320).Calculate(Concat(new byte[] { 0xC4, keyNo }, newKey, new[] { keyVersion }));
            // A 16-byte key, its version and the 4-byte CRC fill 21 bytes, zero-filled to two AES
            // blocks.
            var plain = new byte[32];
            Concat(newKey, new[] { keyVersion }, Lsb(crc, 4)).CopyTo(plain, 0);
            // Encrypted under the session key from the current IV; C4 is outside the MAC chain in
            // Transceive, so the IV does not advance and the session is cleared afterwards.
            return Transceive(0xC4, Concat(new[] { keyNo }, Crypt(KeyType.Aes, _sessionKey, _iv, plain, true))).IsSuccess;
        }

        /// <summary>
        /// Sends a native command in frames and collects the answer frames. In a session it keeps the IV with the
        /// CMACs of the command and of the answer and checks the answer's MAC; errors, 5A and C4 end the session.
        /// </summary>
        private CommandResponse Transceive(byte cmd, byte[] data)
        {
            // Null data becomes empty, so a command without data goes with no Lc field.
            data ??= Array.Empty<byte>();
            var secure = Authenticated && cmd != 0x5A && cmd != 0xC4;
            // The command's CMAC over the code and all its data, taken before any frame is sent,
            // becomes the IV; no MAC is appended to the command.
            if (secure) _iv = Cmac(_sessionType, _sessionKey, _iv, Concat(new[] { cmd }, data));

            // While the card asks for more and data remains, later slices follow under AF: 130
            // bytes go as 59, 59 and 12.
            var res = SendCommand(0x90, cmd, 0x00, 0x00, data.Take(MAX_FRAME_DATA).ToArray(), 0x00);
            for (var sent = MAX_FRAME_DATA; res.HasAdditionalData && sent < data.Length; sent += MAX_FRAME_DATA)
                res = SendCommand(0x90, ADDITIONAL_FRAME, 0x00, 0x00, data.Skip(sent).Take(MAX_FRAME_DATA).ToArray(), 0x00);

            // Answer data accumulates over every frame; each further frame is asked for with an
            // empty AF command.
            var answer = new List<byte>(res.Data ?? Array.Empty<byte>());
            while (res.HasAdditionalData)
            {
                res = SendCommand(0x90, ADDITIONAL_FRAME, 0x00, 0x00, null, 0x00);
                answer.AddRange(res.Data ?? Array.Empty<byte>());
            }

            // Outside a session this clearing changes nothing; inside one, any failure, 5A or C4
            // ends it. The merged data replaces that of the last frame.
            if (!secure || !res.IsSuccess)
            {
                _sessionKey = null;
                res.Data = answer.Count > 0 ? answer.ToArray() : null;
                return LastResponse = res;
            }

            // The answer's MAC covers its data without the trailing 8 MAC bytes plus the status
            // byte 00, chained from the command's CMAC; an answer under 8 bytes MACs only the 00
            // and then fails the length check.
            var mac = Cmac(_sessionType, _sessionKey, _iv, Concat(answer.Take(Math.Max(answer.Count - 8, 0)).ToArray(), new byte[] { 0x00 }));
            if (answer.Count < 8 || !answer.Skip(answer.Count - 8).SequenceEqual(mac.Take(8)))
            {
                // a wrong MAC counts as an integrity error of the card
                _sessionKey = null;
                // The card's data is dropped along with its response.
                return LastResponse = new CommandResponse(new Response(new byte[] { 0x91, 0x1E }));
            }

            // The full CMAC, not just the 8 bytes compared, carries the chain into the next
            // command.
            _iv = mac;
            // An answer that was only a MAC leaves null data.
            res.Data = answer.Count > 8 ? answer.Take(answer.Count - 8).ToArray() : null;
            return LastResponse = res;
        }

        /// <summary>
        /// CMAC (NIST SP 800-38B) of data with the key, whose CBC starts from iv instead of zero.
        /// </summary>
        public static byte[] Cmac(KeyType keyType, byte[] key, byte[] iv, byte[] data)
        {
            // Block size follows the IV: 16 for AES, 8 for 2K3DES.
            var blockSize = iv.Length;
            // Subkeys come from the cipher of a zero block under a zero IV, whatever iv is passed.
            var k1 = Subkey(Crypt(keyType, key, new byte[blockSize], new byte[blockSize], true));
            var k2 = Subkey(k1);
            // A non-empty whole number of blocks uses K1; otherwise 0x80 and zeros pad to the next
            // block and K2 is used: 17 bytes under AES become 32 with 0x80 at index 17, and empty
            // data becomes one block starting 0x80.
            var complete = data.Length > 0 && data.Length % blockSize == 0;
            var message = new byte[complete ? data.Length : (data.Length / blockSize + 1) * blockSize];
            data.CopyTo(message, 0);
            if (!complete) message[data.Length] = 0x80;
            var subkey = complete ? k1 : k2;
            // The subkey is XORed into the last block only.
            for (var i = 0; i < blockSize; i++)
                message[message.Length - blockSize + i] ^= subkey[i];
            // Only the last CBC block is the MAC; callers compare its first 8 bytes.
            return Crypt(keyType, key, iv, message, true)[^blockSize..];
        }

        private static byte[] Subkey(byte[] l)
        {
            // Shifts the whole array one bit left, carrying in the top bit of the next byte.
            var k = new byte[l.Length];
            for (var i = 0; i < l.Length; i++)
                k[i] = (byte)(l[i] << 1 | (i + 1 < l.Length ? l[i + 1] >> 7 : 0));
            // If the top bit was shifted out, the last byte takes the reduction constant, 0x87 for
            // 16-byte blocks and 0x1B for 8-byte ones.
            if ((l[0] & 0x80) != 0)
                k[^1] ^= (byte)(l.Length == 16 ? 0x87 : 0x1B);
            return k;
        }

        /// <summary>CBC without padding; 2K3DES (DesEde, which also takes weak keys) or AES.</summary>
        private static byte[] Crypt(KeyType keyType, byte[] key, byte[] iv, byte[] data, bool encrypt)
        {
            // A new CBC instance per call, so each call chains from the iv given; with DesEde a
            // 16-byte key works as two-key triple DES.
            IBlockCipherMode cbc = new CbcBlockCipher(keyType == KeyType.Aes ? new AesEngine() : new DesEdeEngine());
            cbc.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv));
            var output = new byte[data.Length];
            // No padding: every caller here passes a whole number of blocks.
            for (var i = 0; i < data.Length; i += cbc.GetBlockSize())
                cbc.ProcessBlock(data, i, output, i);
            return output;
        }

        private static byte[] RotateLeft(byte[] data)
        {
            // Moves the first byte to the end: 01 02 03 becomes 02 03 01.
            return Concat(data[1..], data[..1]);
        }

        private static byte[] Lsb(uint value, int length)
        {
            // Low byte first, higher bytes past length dropped: Lsb(0x123456, 3) gives 56 34 12.
            return Enumerable.Range(0, length).Select(i => (byte)(value >> 8 * i)).ToArray();
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}

// Stand-in for the Kiosk III card reader (a device, which this program cannot be without). It
// speaks the reader's frames on its standard input and output, so that socat can put it on a
// pseudo-terminal named COM<n>, and keeps its state in memory. A transaction waits for a card:
// the tester gives one by writing the card file named on the command line (line 1 track 1,
// line 2 track 2, line 3 optional extra TLV hex); the file is taken away once read.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using IDTechSDK;

class KioskIIIDevice
{
    const byte OK = 0x00, UNKNOWN_COMMAND = 0x02, CRC_ERROR = 0x04, INCORRECT_PARAMETER = 0x05, TIMEOUT = 0x08, FAILED = 0x0A, NOT_ALLOWED = 0x0B, ONLINE_REQUEST = 0x23;
    /// <summary>
    /// The firmware version and serial number are fixed strings here, whereas a real reader reports
    /// its own.
    /// </summary>
    const string firmware = "Kiosk III FW v1.0.0", serial = "KIOSK3000123456";

    static string cardFile;
    static readonly Stream output = Console.OpenStandardOutput();
    static readonly object writeLock = new object();
    /// <summary>
    /// All configuration is kept only in process memory and starts empty on each run, whereas a
    /// real reader keeps its stored configuration across restarts.
    /// </summary>
    static readonly Dictionary<string, byte[]> terminal = new Dictionary<string, byte[]>();
    static readonly SortedDictionary<string, byte[]> aids = new SortedDictionary<string, byte[]>(), groups = new SortedDictionary<string, byte[]>(), capks = new SortedDictionary<string, byte[]>();
    static readonly byte[][] merchants = new byte[7][];
    static byte pollMode, passThrough;
    static byte[] userInterface, lastResult, legacyNonce, legacyKey, symmetricDeviceNonce, symmetricServerNonce, symmetricKey;
    static CancellationTokenSource transaction;

    static void Main(string[] args)
    {
        cardFile = args.Length > 0 ? args[0] : "card.txt";
        BlockingCollection<byte[]> chunks = new BlockingCollection<byte[]>();
        Thread reader = new Thread(() =>
        {
            Stream input = Console.OpenStandardInput();
            byte[] buffer = new byte[4096];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                chunks.Add(buffer.Take(count).ToArray());
            chunks.CompleteAdding();
        });
        reader.IsBackground = true;
        reader.Start();
        List<byte> pending = new List<byte>();
        while (!chunks.IsCompleted)
        {
            byte[] chunk;
            if (!chunks.TryTake(out chunk, 500))
            {
                pending.Clear();
                continue;
            }
            pending.AddRange(chunk);
            byte[] frame;
            while ((frame = IDTechComm.nextFrame(pending)) != null)
            {
                if (frame[0] == 0x02)
                    handleLegacyKeyLoading(frame.Skip(3).ToArray());
                else if (!IDTechComm.crcIsValid(frame))
                    respond(frame[10], CRC_ERROR, null);
                else if (frame[8] == '2')
                    handle(frame[10], frame[11], frame.Skip(14).Take(frame.Length - 16).ToArray());
                else
                    respond(frame[11], UNKNOWN_COMMAND, null);
            }
        }
    }

    static void write(byte[] data)
    {
        lock (writeLock)
        {
            output.Write(data, 0, data.Length);
            output.Flush();
        }
    }

    static void respond(byte command, byte status, byte[] data)
    {
        write(Common.grsiP2Command(command, status, data));
    }

    static byte[] concat(IEnumerable<byte[]> parts)
    {
        return parts.Where(p => p != null).SelectMany(p => p).ToArray();
    }

    /// <summary>The items of a TLV stream, in order, each as tag and the item's own bytes.</summary>
    static List<KeyValuePair<string, byte[]>> items(byte[] tlv)
    {
        List<KeyValuePair<string, byte[]>> result = new List<KeyValuePair<string, byte[]>>();
        int offset = 0, start = 0;
        string tag;
        byte[] value;
        while (Common.readTLV(tlv, ref offset, out tag, out value))
        {
            result.Add(new KeyValuePair<string, byte[]>(tag, tlv.Skip(start).Take(offset - start).ToArray()));
            start = offset;
        }
        return result;
    }

    static string valueOf(byte[] tlv, string wanted)
    {
        string value;
        return Common.processTLVUnencrypted(tlv, true).TryGetValue(wanted, out value) ? value : null;
    }

    static byte[] hmac(byte[] key, params byte[][] parts)
    {
        using (HMACSHA256 mac = new HMACSHA256(key))
            return mac.ComputeHash(concat(parts));
    }

    static byte[] sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return sha.ComputeHash(data);
    }

    static byte[] xor(byte[] a, byte[] b)
    {
        return a.Select((x, i) => (byte)(x ^ b[i])).ToArray();
    }

    static byte[] random(int length)
    {
        byte[] data = new byte[length];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            rng.GetBytes(data);
        return data;
    }

    static void handle(byte command, byte subCommand, byte[] data)
    {
        string tlvKey;
        switch (command << 8 | subCommand)
        {
            case 0x2900:
                respond(command, OK, Encoding.ASCII.GetBytes(firmware));
                return;
            case 0x1201:
                respond(command, OK, Encoding.ASCII.GetBytes(serial));
                return;
            case 0x1801:
                respond(command, OK, null);
                return;
            case 0x0101:
            case 0x2C01:
                if (data.Length != 1 || data[0] > 1)
                    break;
                if (command == 0x01)
                    pollMode = data[0];
                else
                    passThrough = data[0];
                respond(command, OK, null);
                return;
            case 0x0102:
                if (data.Length == 0)
                    break;
                userInterface = data;
                respond(command, OK, null);
                return;
            case 0x0400:
                List<KeyValuePair<string, byte[]>> settings = items(data);
                if (settings.Count == 0)
                    break;
                foreach (KeyValuePair<string, byte[]> item in settings)
                    terminal[item.Key] = item.Value;
                respond(command, OK, null);
                return;
            case 0x0302:
                respond(command, OK, concat(terminal.Values));
                return;
            case 0x0411:
                if (data.Length != 99 || data[0] < 1 || data[0] > 6)
                    break;
                merchants[data[0]] = data;
                respond(command, OK, null);
                return;
            case 0x0311:
                if (data.Length != 1 || data[0] < 1 || data[0] > 6)
                    break;
                respond(command, OK, merchants[data[0]] ?? new byte[99].Select((b, i) => i == 0 ? data[0] : b).ToArray());
                return;
            case 0x0201:
                if (data.Length == 0 || data[0] == 0)
                    break;
                startTransaction(data[0], data.Skip(1).ToArray());
                return;
            case 0x0501:
                CancellationTokenSource pending = Interlocked.Exchange(ref transaction, null);
                if (pending != null)
                    pending.Cancel();
                respond(command, OK, null);
                return;
            case 0x0303:
                respond(command, lastResult == null ? NOT_ALLOWED : data.Length == 0 ? INCORRECT_PARAMETER : OK, null);
                return;
            case 0x0340:
                respond(command, OK, lastResult == null ? null : concat(new[] { new byte[] { 0x01 }, lastResult }));
                return;
            case 0x0402:
                tlvKey = valueOf(data, "9F06");
                if (tlvKey == null)
                    break;
                aids[tlvKey] = items(data).Any(i => i.Key == "FFE4") ? data : concat(new[] { new byte[] { 0xFF, 0xE4, 0x01, 0x00 }, data });
                respond(command, OK, null);
                return;
            case 0x0304:
            case 0x0404:
                tlvKey = valueOf(data, "9F06");
                if (tlvKey == null)
                    break;
                if (command == 0x04)
                    respond(command, aids.Remove(tlvKey) ? OK : FAILED, null);
                else
                    respond(command, OK, aids.ContainsKey(tlvKey) ? aids[tlvKey] : null);
                return;
            case 0x0305:
                respond(command, OK, concat(aids.Values.Select(record => items(record).OrderBy(i => i.Key != "FFE4").SelectMany(i => i.Value).ToArray())));
                return;
            case 0x0403:
                List<KeyValuePair<string, byte[]>> groupItems = items(data);
                if (groupItems.Count == 0 || groupItems[0].Key != "FFE4")
                    break;
                groups[valueOf(data, "FFE4")] = data;
                respond(command, OK, null);
                return;
            case 0x0307:
                respond(command, OK, concat(groups.Values));
                return;
            case 0xD003:
                if (data.Length < 34 || data.Length != 34 + data[32] + data[33] * 256)
                    break;
                capks[Common.getHexStringFromBytes(data.Take(6).ToArray())] = data;
                respond(command, OK, null);
                return;
            case 0xD002:
            case 0xD004:
                if (data.Length != 6)
                    break;
                tlvKey = Common.getHexStringFromBytes(data);
                if (!capks.ContainsKey(tlvKey))
                    respond(command, FAILED, null);
                else if (subCommand == 0x02)
                    respond(command, OK, capks[tlvKey]);
                else
                    respond(command, capks.Remove(tlvKey) ? OK : FAILED, null);
                return;
            case 0xD005:
                capks.Clear();
                respond(command, OK, null);
                return;
            case 0xD007:
                respond(command, OK, concat(capks.Values.Select(record => record.Take(6).ToArray())));
                return;
            case 0x9022:
            case 0x9023:
            case 0x9024:
                byte[] answer = symmetricKeyLoading(subCommand, data);
                respond(command, answer == null ? FAILED : OK, answer);
                return;
            default:
                respond(command, UNKNOWN_COMMAND, null);
                return;
        }
        respond(command, INCORRECT_PARAMETER, null);
    }

    /// <summary>
    /// Waits up to timeout seconds for the card file, then answers 02-01 with a TLV stream built
    /// from the card and the transaction's own TLVs, or with the timeout status. 05-01 ends the
    /// wait with no answer.
    /// </summary>
    static void startTransaction(int timeout, byte[] tlv)
    {
        CancellationTokenSource cancel = new CancellationTokenSource();
        CancellationTokenSource previous = Interlocked.Exchange(ref transaction, cancel);
        if (previous != null)
            previous.Cancel();
        DateTime deadline = DateTime.Now.AddSeconds(timeout);
        new Thread(() =>
        {
            while (!File.Exists(cardFile) && DateTime.Now < deadline && !cancel.IsCancellationRequested)
                Thread.Sleep(100);
            if (Interlocked.CompareExchange(ref transaction, null, cancel) != cancel)
                return;
            if (!File.Exists(cardFile))
            {
                respond(0x02, TIMEOUT, null);
                return;
            }
            string[] card = File.ReadAllLines(cardFile);
            File.Delete(cardFile);
            lastResult = concat(new[] { cardTLV(card), concat(items(tlv).Select(i => i.Value)) });
            // A card always gets the online request status, whereas a real reader's answer depends
            // on the card and its processing.
            respond(0x02, ONLINE_REQUEST, lastResult);
        }) { IsBackground = true }.Start();
    }

    static byte[] tlvItem(byte[] tag, byte[] value)
    {
        return concat(new[] { tag, new byte[] { (byte)value.Length }, value });
    }

    /// <summary>Track 1 as 56 (text), track 2 as 57 (digits, D for '=', padded with F), entry mode 9F39 07, then the card's extra TLV.</summary>
    static byte[] cardTLV(string[] card)
    {
        string track1 = card.Length > 0 ? card[0].Trim() : "";
        string track2 = card.Length > 1 ? card[1].Trim().Trim(';', '?').Replace('=', 'D') : "";
        if (track2.Length % 2 != 0)
            track2 += "F";
        byte[] extra = card.Length > 2 ? Common.getByteArray(card[2].Trim()) : null;
        return concat(new[]
        {
            track1.Length > 0 ? tlvItem(new byte[] { 0x56 }, Encoding.ASCII.GetBytes(track1)) : null,
            track2.Length > 0 ? tlvItem(new byte[] { 0x57 }, Common.getByteArray(track2)) : null,
            new byte[] { 0x9F, 0x39, 0x01, 0x07 },
            extra
        });
    }

    /// <summary>
    /// 90-22 gives a device nonce; 90-23 takes the server's nonce and its MAC over both nonces
    /// under the device key, and gives the key request; 90-24 takes the key block and gives the
    /// loaded key's check value. The device key is SHA-256 of the first 10 serial characters.
    /// </summary>
    static byte[] symmetricKeyLoading(byte step, byte[] data)
    {
        byte[] deviceKey = sha256(Encoding.ASCII.GetBytes(serial.Substring(0, 10)));
        if (step == 0x22)
            return symmetricDeviceNonce = random(16);
        if (step == 0x23)
        {
            if (symmetricDeviceNonce == null || data.Length != 48 || !hmac(deviceKey, symmetricDeviceNonce, data.Take(16).ToArray()).SequenceEqual(data.Skip(16)))
                return null;
            symmetricServerNonce = data.Take(16).ToArray();
            return hmac(deviceKey, Encoding.ASCII.GetBytes("REQ"), symmetricServerNonce);
        }
        if (symmetricServerNonce == null || data.Length != 16)
            return null;
        symmetricKey = xor(data, hmac(deviceKey, Encoding.ASCII.GetBytes("KEK"), symmetricServerNonce));
        return sha256(symmetricKey).Take(3).ToArray();
    }

    /// <summary>
    /// Legacy key loading, STX frames (0x02, 2-byte length, payload); the payload's first byte is
    /// the step. 1 + nonce: answers the nonce's MAC under the device key (SHA-256 of the first
    /// 12 serial characters); 2 + key block: loads the key and answers its check value; 3: answers
    /// the MAC of the serial under the loaded key. ACK is 0x06 + data, NAK 0x15 + 2-byte code.
    /// </summary>
    static void handleLegacyKeyLoading(byte[] payload)
    {
        byte[] serial12 = Encoding.ASCII.GetBytes(serial.Substring(0, 12));
        byte[] deviceKey = sha256(serial12);
        byte[] answer = null;
        if (payload.Length == 9 && payload[0] == 0x01)
        {
            legacyNonce = payload.Skip(1).ToArray();
            answer = hmac(deviceKey, legacyNonce).Take(8).ToArray();
        }
        else if (payload.Length == 17 && payload[0] == 0x02 && legacyNonce != null)
        {
            legacyKey = xor(payload.Skip(1).ToArray(), hmac(deviceKey, Encoding.ASCII.GetBytes("KEK"), legacyNonce));
            answer = sha256(legacyKey).Take(3).ToArray();
        }
        else if (payload.Length == 1 && payload[0] == 0x03 && legacyKey != null)
            answer = hmac(legacyKey, serial12).Take(8).ToArray();
        byte[] body = answer != null ? concat(new[] { new byte[] { 0x06 }, answer }) : new byte[] { 0x15, 0x00, FAILED };
        write(concat(new[] { new byte[] { 0x02, (byte)(body.Length >> 8), (byte)body.Length }, body }));
    }
}

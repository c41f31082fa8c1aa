// Stand-in for the remote key injection key server (a host this program cannot reach): an
// HttpListener on 127.0.0.1 answering the legacy steps (GET authorize, step1, step2, step3, JSON
// answers) and the symmetric steps (POST "IDTECH0n" + serial + hex, answered "IDTECH0nY" + hex or
// "IDTECH0nN"). Each answer is derived from the request, and the reader's answers are checked
// against the keys the stand-in derives for it, so a wrong answer fails. Usage:
// RKIServer.exe port [--refuse]; with --refuse every request is refused.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using IDTechSDK;

class RKIServer
{
    const string refused = "{\"Result\":\"FAIL\",\"Error Code\":\"1303\"}";
    static bool refuse;
    static byte[] legacySerial, legacyNonce, legacyKey, symmetricNonce, symmetricKey;

    static void Main(string[] args)
    {
        refuse = args.Contains("--refuse");
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string answer;
            try
            {
                if (context.Request.HttpMethod == "POST")
                    answer = symmetric(new StreamReader(context.Request.InputStream).ReadToEnd());
                else
                    answer = legacy(context.Request.Url.AbsolutePath.Split('/').Where(s => s.Length > 0).ToArray());
            }
            catch (Exception)
            {
                answer = refused;
            }
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    static byte[] hmac(byte[] key, params byte[][] parts)
    {
        using (HMACSHA256 mac = new HMACSHA256(key))
            return mac.ComputeHash(parts.SelectMany(p => p).ToArray());
    }

    static byte[] sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return sha.ComputeHash(data);
    }

    static byte[] random(int length)
    {
        byte[] data = new byte[length];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            rng.GetBytes(data);
        return data;
    }

    static byte[] xor(byte[] a, byte[] b)
    {
        return a.Select((x, i) => (byte)(x ^ b[i])).ToArray();
    }

    /// <summary>A command for the reader: "06" and an STX frame (0x02, 2-byte length, payload).</summary>
    static string command(byte step, byte[] data)
    {
        byte[] payload = new[] { step }.Concat(data).ToArray();
        return "06" + Common.getHexStringFromBytes(new byte[] { 0x02, 0x00, (byte)payload.Length }.Concat(payload).ToArray());
    }

    /// <summary>The data of the reader's STX answer, when it is an ACK (0x06) of the expected length.</summary>
    static byte[] acknowledged(string hex, int length)
    {
        byte[] frame = Common.getByteArray(hex);
        return frame.Length == 4 + length && frame[0] == 0x02 && frame[3] == 0x06 ? frame.Skip(4).ToArray() : null;
    }

    static string legacy(string[] path)
    {
        int at = Array.FindLastIndex(path, p => p == "authorize" || p == "step1" || p == "step2" || p == "step3");
        string step = at < 0 || at == path.Length - 1 ? "" : path[at];
        byte[] deviceKey = legacySerial == null ? null : sha256(legacySerial);
        switch (refuse ? "" : step)
        {
            case "authorize":
                byte[] serialFrame = Common.getByteArray(path[at + 1]), version = Common.getByteArray(path[path.Length - 1]);
                if (serialFrame.Length < 26 || serialFrame[10] != 0x12 || version.Length < 17 || Encoding.ASCII.GetString(version, 14, 3) != "NEO")
                    return refused;
                legacySerial = serialFrame.Skip(14).Take(12).ToArray();
                legacyNonce = random(8);
                legacyKey = null;
                return "{\"Result\":\"OK\",\"Command\":\"" + command(0x01, legacyNonce) + "\"}";
            case "step1":
                byte[] mac = acknowledged(path[path.Length - 1], 8);
                if (deviceKey == null || mac == null || !mac.SequenceEqual(hmac(deviceKey, legacyNonce).Take(8)))
                    return refused;
                legacyKey = random(16);
                return "{\"Result\":\"OK\",\"Command4\":\"" + command(0x02, xor(legacyKey, hmac(deviceKey, Encoding.ASCII.GetBytes("KEK"), legacyNonce))) + "\"}";
            case "step2":
                byte[] checkValue = acknowledged(path[path.Length - 1], 3);
                if (legacyKey == null || checkValue == null || !checkValue.SequenceEqual(sha256(legacyKey).Take(3)))
                    return refused;
                return "{\"Result\":\"OK\",\"Command5\":\"" + command(0x03, new byte[0]) + "\"}";
            case "step3":
                byte[] proof = acknowledged(path[path.Length - 1], 8);
                if (legacyKey == null || proof == null || !proof.SequenceEqual(hmac(legacyKey, legacySerial).Take(8)))
                    return refused;
                return "{\"Result\":\"OK\"}";
        }
        return refused;
    }

    /// <summary>
    /// 01 + device nonce: answers the server nonce and its MAC over both nonces; 02 + key request:
    /// answers the key block; 03 + check value: Y when it is the loaded key's. The device key is
    /// SHA-256 of the 10 serial characters.
    /// </summary>
    static string symmetric(string request)
    {
        string step = request.Substring(0, 8);
        if (refuse || request.Length < 18 || !step.StartsWith("IDTECH0"))
            return step + "N";
        byte[] deviceKey = sha256(Encoding.ASCII.GetBytes(request.Substring(8, 10)));
        byte[] data = Common.getByteArray(request.Substring(18));
        if (step == "IDTECH01" && data.Length == 16)
        {
            symmetricNonce = random(16);
            symmetricKey = null;
            return step + "Y" + Common.getHexStringFromBytes(symmetricNonce.Concat(hmac(deviceKey, data, symmetricNonce)).ToArray());
        }
        if (step == "IDTECH02" && symmetricNonce != null && data.SequenceEqual(hmac(deviceKey, Encoding.ASCII.GetBytes("REQ"), symmetricNonce)))
        {
            symmetricKey = random(16);
            return step + "Y" + Common.getHexStringFromBytes(xor(symmetricKey, hmac(deviceKey, Encoding.ASCII.GetBytes("KEK"), symmetricNonce)));
        }
        if (step == "IDTECH03" && symmetricKey != null && data.SequenceEqual(sha256(symmetricKey).Take(3)))
            return step + "Y";
        return step + "N";
    }
}

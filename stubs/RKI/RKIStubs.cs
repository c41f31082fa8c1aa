// Stand-in for the outside libraries RKIUtility, RKIWeb and TFTPClient, which no package registry
// serves. It is compiled into IDTechSDK. Only the members that IDTech_device.cs calls are here.
// They belong to the PKI key loading and the TFTP firmware transfer, which neither window
// reaches (both return before calling them), so each one reports that it cannot do its work.
using System;
using System.Net;
using IDTechSDK;

namespace RKIUtility
{
    public class RKI
    {
        public bool createCommandString(string[] args, string command, string subCommand, ref string hex) { return false; }
        public bool cmdStringKeyRequest(string nonce, ref string command) { return false; }
        public bool cmdStringSetKeyIDG(string kn, string ap, string kb, string ka, string nonce, string sc, ref string command, ref string log) { return false; }
        public bool cmdStringSetKey(string kn, string ap, string kb, string ka, string nonce, string sc, ref string command) { return false; }
        public bool parseSetKeys(byte[] response) { return false; }
        public bool cmdStringKeyVerificationIDG(string nonce, ref string command, ref string log) { return false; }
        public bool cmdStringKeyVerification(string nonce, ref string command) { return false; }
        public bool parseKeyVerification(byte[] response, ref byte[] asn, ref byte[] nonce, ref byte[] signature) { return false; }
    }

    public class XML
    {
        public bool ParseXMLString(string xml, string path, ref string[] values, ref string[] descriptions) { return false; }
    }
}

namespace RKIWeb
{
    public static class API
    {
        public static RETURN_CODE rki_DeviceKeyGroup(ref string[] keyGroups, string serial, string user, string hidden, ref string log) { return RETURN_CODE.RETURN_CODE_COMMAND_INVALID; }
        public static RETURN_CODE rki_PEDI(ref byte[] deviceCert, string keyGroup, string serial, string user, string hidden, ref string certCSK, ref string certCEK, ref string certNumber, ref string log) { return RETURN_CODE.RETURN_CODE_COMMAND_INVALID; }
        public static RETURN_CODE rki_PEDK(string keyGroup, string daName, byte[] data, string status, string serial, string user, string hidden, ref string message, ref string kn, ref string signature, ref string kb, ref string ka, ref string result, ref string certNumber, ref string log) { return RETURN_CODE.RETURN_CODE_COMMAND_INVALID; }
        public static RETURN_CODE rki_PEDV(string keyGroup, byte[] asn, byte[] signature, byte[] nonce, string serial, string user, string hidden, ref string status, ref string message, ref string log) { return RETURN_CODE.RETURN_CODE_COMMAND_INVALID; }
    }
}

public static class TFTPClient
{
    public class Settings
    {
        public EventHandler<ProgressEventArgs> OnProgress;
        public TimeSpan ProgressInterval, ResponseTimeout;
        public int BlockSize, Retries, Ttl;
        public bool DontFragment;
    }

    public class ProgressEventArgs : EventArgs
    {
        public long Transferred, TransferSize;
    }

    public static void Download(IPEndPoint endpoint, string localFile, string remoteFile, Settings settings)
    {
        throw new NotSupportedException("TFTP transfer is not available");
    }

    public static void Upload(IPEndPoint endpoint, string localFile, string remoteFile, Settings settings)
    {
        throw new NotSupportedException("TFTP transfer is not available");
    }
}

/*
 * Wraps a card reader's command set as static methods that build a request, mostly with
 * Common.grsiP2Command or from hex, send it through IDTechComm.sendCommand and turn the framed
 * reply into a RETURN_CODE plus ref results. Longer workflows report through IDT_Device callbacks,
 * most from background tasks: firmware updates from text or binary images or over TFTP, chunked
 * file transfer, and legacy, PKI and symmetric key injection that alternate device commands with
 * web requests. Instance state serves only the firmware and TFTP paths, where classDict keeps one
 * IDTech_device per IP. Comm flags like firmwareUpdate and rkiUpdate mark each long phase while it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using IDTechSDK;
using RKIUtility;
using RKIWeb;
using System.Net;


namespace KioskIII_device
{
    class IDTech_device
    {
        private static string deviceType = "";
        /// <summary>
        /// Copy of the firmware image that the update workers read; filled by
        /// _device_updateDeviceFirmware or _device_updateFirmware just before the background task
        /// starts, so a later call on the same instance replaces it.
        /// </summary>
        byte[] firmwareFile = null;
        private static Assembly aIDTechPKI = null;
        private static Assembly aRKIUtility = null;
        private static Assembly aRKIWeb = null;
        private static string _fileName = "";
        /// <summary>
        /// File name and bytes sent by transferFile; both are static, so every IDTech_device and
        /// every thread sees the same pair.
        /// </summary>
        private static byte[] _file = null;
        /// <summary>
        /// Static buffer that receives the signature block from the PKI key request;
        /// device_startRKI_PKI then sends it to the key server as the key request data.
        /// </summary>
        private static byte[] arrayData = null;
        /// <summary>
        /// Target address of the TFTP upload; set by _device_updateFirmwareIP and read later by
        /// startTFTP, OnProgress and HandleException, which run after that method has returned.
        /// </summary>
        string transferIP = "";
        /// <summary>
        /// Device type reported in TFTP progress and error callbacks; replaced with the current
        /// device type when a TFTP transfer is prepared.
        /// </summary>
        IDT_DEVICE_Types transferType = IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCR_2;
        /// <summary>
        /// Earliest time OnProgress may reconnect after the upload completes; startTFTP sets it to
        /// 22 seconds after the transfer begins.
        /// </summary>
        DateTime tftpClock = DateTime.Now;


        /// <summary>
        /// Instance map behind classDict, created on first use; the code here adds entries and
        /// removes none.
        /// </summary>
        private static Dictionary<string, IDTech_device> _classDict;
        /// <summary>
        /// Connection whose firmwareUpdate flag is cleared when the TFTP transfer or its setup
        /// fails.
        /// </summary>
        private IDTechComm transferComm;
        /// <summary>
        /// Local path of the file the TFTP task uploads; its file name without directories becomes
        /// the remote name.
        /// </summary>
        private string transferPath;
        /// <summary>
        /// Running TFTP task; while it is non-null startTFTP starts nothing, and the task's
        /// continuation sets it back to null when the upload ends.
        /// </summary>
        private Task task;
        private IDTechComm fwComm;

        public IDTech_device()
        {
        }


        public static IDTech_device classDict(string ip)
        {
            // Single-instance mode funnels every IP into the key "SINGLE", so transfers to
            // different readers share one object and its TFTP fields.
            if (IDT_Device.singleClassInstance)
            {
                ip = "SINGLE";
            }
            if (ip == null || ip.Length == 0)
            {
                ip = "N/A";
            }
            if (_classDict == null)
            {
                _classDict = new Dictionary<string, IDTech_device>();
            }
            if (!_classDict.ContainsKey(ip))
            {
                var o = new IDTech_device();
                _classDict.Add(ip,o);
                return o;
            }
            return _classDict[ip];
        }

        /// <summary>
        /// Entry point for a network firmware update. An empty IP is replaced by IDT_Device._ip,
        /// while null is passed on unchanged to Profile.getComm and classDict, where it becomes the
        /// "N/A" key. With no comm for the active device type and connection it returns
        /// NO_DEVICE_CONNECTION before touching any instance state.
        /// </summary>
        public static RETURN_CODE device_updateFirmwareIP(string path, int type, FirmwareUpdateCallback callback, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION;
            }
            return classDict(ip)._device_updateFirmwareIP(path, type, callback, ip, comm);
        }

        /// <summary>
        /// Validates the request, registers the callback, then splits by type: 0 reads the whole
        /// file and hands it to the packet-based updater, which returns at once; 1 stores the
        /// transfer details for a TFTP upload of the file at path. Only a connection reporting
        /// INTERFACE_IP_TCP is accepted. File.ReadAllBytes throws for a missing or unreadable path
        /// and nothing here catches it.
        /// </summary>
        private RETURN_CODE _device_updateFirmwareIP(string path, int type, FirmwareUpdateCallback callback, string ip, IDTechComm comm)
        {
            if (comm.getDeviceConnection() != DEVICE_INTERFACE_Types.INTERFACE_IP_TCP)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            if (path == null || path.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENT;
            }
            // Accepted types are 0 (packet update) and 1 (TFTP); any other value is an invalid
            // argument.
            if (type < 0 || type > 1)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENT;
            }
            if (callback == null)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENT;
            }
            // Registered before the file is read so that later progress and failure callbacks for
            // this IP can reach this caller.
            IDT_Device.setFWUpdateCallback(callback, ip);
            // The whole file is loaded into memory; on the TFTP path these bytes are only checked
            // for being non-empty, since the TFTP client reads the file again from path.
            byte[] fileData = File.ReadAllBytes(path);
            if (fileData == null || fileData.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENT;
            }
            // Type 0 returns whatever _device_updateDeviceFirmware returns, which is SUCCESS once
            // the worker is queued or INVALID_INPUT for images under 10 bytes; the outcome of the
            // update itself arrives by callback.
            if (type == 0)
            {
                return _device_updateDeviceFirmware(fileData, ip, comm);
            }
            // The TFTP path keeps its inputs in instance fields because startTFTP, OnProgress and
            // HandleException read them later, after this method has returned.
            transferIP = ip;
            transferComm = comm;
            transferPath = path;
            transferType = IDT_Device.getDeviceType();
            byte[] response = null;

            byte[] request = new byte[0];

            // Callers see DOWNLOADING before the device is asked to accept the transfer and
            // UPLOADING after it agrees.
            IDT_Device.sendFirmwareUpdateCallback(transferType, null,  RETURN_CODE.BL_RETURN_CODE_DOWNLOADING_FIRMWARE, transferIP);
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            // A device failure code is returned as is, before firmwareUpdate is set, so the comm
            // is not put into update mode for a transfer that never starts.
            RETURN_CODE rc = IDTechComm.sendCommand(request, ref response, true, "");
            if (rc != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return rc;
            }
            IDT_Device.sendFirmwareUpdateCallback(transferType, null, RETURN_CODE.BL_RETURN_CODE_UPLOADING_FIRMWARE, transferIP);
            // Marked before the upload starts; HandleException or the catch in startTFTP clears it
            // if the transfer fails, and OnProgress reconnects the socket on completion.
            comm.firmwareUpdate = true;
            startTFTP();
            return RETURN_CODE.RETURN_CODE_SUCCESS;
        }

        /// <summary>
        /// Turns "host", "host:port", "a.b.c.d", "[v6]:port" or a bare IPv6 address into an
        /// endpoint, defaulting to the TFTP port 69. Example: "[fe80::1]:70" splits on "[" and "]:"
        /// into "fe80::1" and "70", giving port 70; "kiosk:70" fails the first parse, splits on ":"
        /// and is resolved by DNS with port 70. An unparsable port keeps 69. Throws
        /// ArgumentException when no address results; Dns.GetHostEntry throws its own exception for
        /// an unknown name.
        /// </summary>
        static IPEndPoint ResolveServer(string server)
        {
            // Local helper returning the parsed integer, or the given default when the text is not
            // an int.
            Func<string, int, int> TryParseInt32 = (str, def) => { int val; return int.TryParse(str, out val) ? val : def; };
            IPEndPoint ep = null;
            IPAddress ip;
            int port = 69;
            // Splitting on "[" and "]:" separates a bracketed IPv6 address from its port;
            // RemoveEmptyEntries drops the empty piece in front of "[".
            string[] args = server.Split(new string[] { "[", "]:"}, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length > 0 && IPAddress.TryParse(args[0], out ip))
            {
                if (args.Length > 1)
                    port = TryParseInt32(args[1], port);
                ep = new IPEndPoint(ip, port);
            }
            else
            {
                // Not a literal address in the first form, so the text is split again on ":" to
                // separate a host name or IPv4 address from its port.
                args = server.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length > 0)
                {
                    if (args.Length > 1)
                        port = TryParseInt32(args[1], port);
                    if (IPAddress.TryParse(args[0], out ip))
                        ep = new IPEndPoint(ip, port);
                    else
                    {
                        var ips = Dns.GetHostEntry(args[0]).AddressList;
                        // Prefers an IPv4 address from the DNS answer and falls back to IPv6 only
                        // when none is listed; an answer with neither leaves ep null and leads to
                        // the exception below.
                        ip = ips.Where(x => (x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)).FirstOrDefault();
                        if (ip == null)
                            ip = ips.Where(x => (x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)).FirstOrDefault();
                        if (ip != null)
                            ep = new IPEndPoint(ip, port);
                    }
                }
            }

            if (ep == null)
                throw new ArgumentException("Couldn't resolve the hostname or IP address");

            return ep;
        }

        /// <summary>
        /// Starts the TFTP upload on a long-running task unless one is already in flight, then
        /// returns at once; progress and the final outcome arrive through OnProgress and the
        /// continuation. Any exception thrown while preparing, such as a failed name resolution, is
        /// caught below and reported as UNABLE_TO_PROCESS with the message as ASCII bytes.
        /// </summary>
        void startTFTP()
        {
            try
            {
                if (task == null)
                {
                    // The continuation runs on the scheduler of the calling thread's
                    // synchronization context, so task is reset and failures reported there;
                    // FromCurrentSynchronizationContext throws InvalidOperationException when the
                    // caller has no context, which ends in the catch below.
                    var scheduler = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();
                    IPEndPoint endpoint = ResolveServer(transferIP);
                    string localFilename = transferPath;
                    // The device receives the file under its bare name; the local path's
                    // directories are dropped.
                    string remoteFilename = Path.GetFileName(transferPath);
                    bool isDownload = false;
                    // Options handed to TFTPClient: progress reports every 200 ms, 200-byte
                    // blocks, a 2-second response timeout and 5 retries; Ttl -1 and DontFragment
                    // false are passed as they are.
                    TFTPClient.Settings settings = new TFTPClient.Settings();
                    settings.OnProgress = OnProgress;
                    settings.ProgressInterval = TimeSpan.FromMilliseconds(200);
                    settings.BlockSize = 200;
                    settings.DontFragment = false;
                    settings.ResponseTimeout = TimeSpan.FromSeconds(2);
                    settings.Retries = 5;
                    settings.Ttl = -1;

                    // The wait in OnProgress counts from here, 22 seconds after the upload starts
                    // rather than from its end; an upload that takes longer than that reconnects
                    // without waiting.
                    tftpClock = DateTime.Now.AddSeconds(22);
                    // The task uses captured locals for the endpoint, paths and settings, so the
                    // upload keeps them even if the instance fields change meanwhile.
                    task = Task.Factory.StartNew(() =>
                    {
                        if (isDownload)
                        {
                            TFTPClient.Download(endpoint, localFilename, remoteFilename, settings);
                            return;
                        }
                        TFTPClient.Upload(endpoint, localFilename, remoteFilename, settings);
                    }, TaskCreationOptions.LongRunning).ContinueWith((t) =>
                    {
                        if (t.Exception != null)
                        {
                            HandleException(t.Exception.InnerException);
                        }
                        task = null;
                    }, scheduler);
                }
            }
            catch (Exception ex)
            {
                // Preparation failed: the message travels as ASCII bytes with UNABLE_TO_PROCESS,
                // and the comm leaves firmware-update mode because no transfer is running.
                byte[] b = Encoding.ASCII.GetBytes(ex.Message);
                IDT_Device.sendFirmwareUpdateCallback(transferType, b, RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS, transferIP);
                transferComm.firmwareUpdate = false;
            }

        }

        /// <summary>
        /// Converts TFTP progress into a 4-byte payload: kilobytes sent and total kilobytes, each
        /// as a big-endian 16-bit value. Example: 300,000 of 600,000 bytes gives 292 (0x0124) and
        /// 585 (0x0249), payload 01 24 02 49. Values over 65,535 KB keep only their low 16 bits. On
        /// the report where every byte has gone it also reconnects the reader and reports success.
        /// </summary>
        void OnProgress(object sender, TFTPClient.ProgressEventArgs e)
        {
            byte[] t = new byte[4];
            int current = (int)e.Transferred / 1024;
            // Integer division truncates: 1,023 bytes report 0 KB.
            int total = (int)e.TransferSize / 1024;
            t[0] = (byte)((current >> 8) & 0xff);
            t[1] = (byte)((current >> 0) & 0xff);
            t[2] = (byte)((total >> 8) & 0xff);
            t[3] = (byte)((total >> 0) & 0xff);
            IDT_Device.sendFirmwareUpdateCallback(transferType, t, RETURN_CODE.BL_RETURN_CODE_FIRMWARE_TRANSFER_IN_PROGRESS, transferIP);
            // Completion needs a known, non-zero size and exact equality, so a transfer whose size
            // is reported as 0 does not reach this branch.
            if (e.TransferSize > 0 && e.Transferred == e.TransferSize)
            {
                IDT_Device.sendFirmwareUpdateCallback(transferType, null, RETURN_CODE.BL_RETURN_CODE_PROCESSING_FIRMWARE, transferIP);
                // The socket is closed and reopened with the fixed type AUGUSTA_SCR_2 and protocol
                // GRSI_P2, not with transferType.
                IDT_Device.ip_closeSocket(transferIP, IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCR_2, DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2);
                // Waits in 50 ms steps until tftpClock; this runs inside the progress callback, so
                // the TFTP task is held for the whole wait.
                while (DateTime.Now < tftpClock)
                {
                    Common.pause(50);
                }
                IDT_Device.SharedController.ip_connectToSocket(transferIP, IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCR_2, DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2);
                IDT_Device.sendFirmwareUpdateCallback(transferType, null, RETURN_CODE.RETURN_CODE_SUCCESS, transferIP);
            }
        }

        /// <summary>
        /// Final failure report for a TFTP upload: the exception message as ASCII bytes with
        /// UNABLE_TO_PROCESS, then the saved comm leaves firmware-update mode.
        /// </summary>
        void HandleException(Exception ex)
        {
            byte[] b = Encoding.ASCII.GetBytes(ex.Message);
            IDT_Device.sendFirmwareUpdateCallback(transferType, b, RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS, transferIP);
            transferComm.firmwareUpdate = false;
        }

        /// <summary>
        /// Finds a string value in flat JSON by splitting on double quotes rather than parsing.
        /// After a piece that starts with tag (case-insensitive) it returns the next piece not
        /// starting with ':', ',' or a space. Example: {"Result":"FAIL","Error Code":"1A"} splits
        /// into {, Result, :, FAIL, ,, Error Code, :, 1A, } so "Result" yields "FAIL". Returns null
        /// for null or empty input, a missing tag, or an unquoted value such as a number. Because
        /// the match is a prefix, "Command" also matches a key "Command4" that comes first.
        /// </summary>
        private static string getJsonValue(string json, string tag)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            if (tag == null || tag.Length == 0)
            {
                return null;
            }
            string[] steps = json.Split(new char[] {'"'});
            bool next = false;
            foreach (string s in steps)
            {
                if (next)
                {
                    // Pieces beginning with ':', ',' or a space are the separators between a key
                    // and its value, so the first other piece is taken as the value.
                    if (!s.StartsWith(":") && !s.StartsWith(",") && !s.StartsWith(" "))
                    {
                        return s;
                    }

                }
                if (!next)
                {
                    // Once the tag has been seen, next stays true and no later key is tested
                    // against the tag.
                    if (s.ToUpper().StartsWith(tag.ToUpper()))
                    {
                        next = true;
                    }
                }
            }
            return null;
        }

    

        /// <summary>
        /// True when length bytes starting at offset lie inside response. The comparison is written
        /// as length &lt;= Length - offset so offset + length cannot overflow. Example: a 20-byte
        /// reply with offset 14 accepts length 6 and rejects 7. Callers pass -1 when the reply ends
        /// before its length field, and any negative length fails.
        /// </summary>
        private static bool fitsResponse(byte[] response, int offset, int length)
        {
            return response != null && offset >= 0 && length >= 0 && offset <= response.Length && length <= response.Length - offset;
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 bytes of text: 64 characters, two per hash byte via
        /// the "x2" format. Encoding.GetBytes throws ArgumentNullException for null text.
        /// </summary>
        public static string getHashSha256(string text)
        {
            string hashString = "";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            SHA256Managed sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(bytes);
            foreach (byte x in hash)
            {
                hashString += string.Format("{0:x2}", x);
            }
            return hashString;
        }

     /// <summary>
     /// Product name and file version of the executing assembly's file, joined as "Name, Version x"
     /// with a trailing CRLF.
     /// </summary>
     public static string DLL_Version()
        {
            string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string versionNumber = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return productName + ", Version " + versionNumber + "\r\n";
        }

     /// <summary>
     /// After the device accepts the bootloader request it waits 2 seconds and then reads the
     /// version through device_getFirmwareVersion, so the returned string comes from that second
     /// command.
     /// </summary>
     public static RETURN_CODE device_getBootloaderVersion(ref string version)
     {
         bool dataKeyRequired = false;
         byte[] response = new byte[1];
         byte[] request = new byte[1];
         if (request.Length < 2)
         {
             return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
         }
         // 1500 ms timeout; dataKeyRequired is false for this request.
         RETURN_CODE ret = IDTechComm.sendCommand(request, ref response, dataKeyRequired, 1500, "");
         if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
         {
             return ret;
         }
         Common.pause(2000);
         return device_getFirmwareVersion(ref version);
     }

        /// <summary>
        /// On an accepted reply the whole response, acknowledgement byte included, is passed to
        /// IDT_Device.processSpectrum, which fills a new SpectrumInfoExt.
        /// </summary>
        public static RETURN_CODE device_getVersions(ref SpectrumInfoExt info)
        {
            bool dataKeyRequired = false;
            byte[] response = new byte[1];
            byte[] request = new byte[1];
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(request, ref response, dataKeyRequired, 1500, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            // Accepted replies start with 0x06 and carry at least one more byte. A 0x15 reply of 3
            // or 6 bytes carries the device code in bytes 1–2, big-endian: 15 00 0A returns code
            // 0x000A. Any other shape is UNABLE_TO_PROCESS.
            if (response[0] != 6 || response.Length < 2)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            info = new SpectrumInfoExt();
            IDT_Device.processSpectrum(response, ref info);
            return ret;
        }

        /// <summary>
        /// Sends P2 command 0x29/0x00 with a 1500 ms timeout and returns the ASCII text in the
        /// reply. Reply layout: status byte at 11, big-endian length at 12–13, text from 14, each
        /// one byte later when byte 8 is 0x33. Example: length bytes 00 0C with no shift copy bytes
        /// 14–25 into version. updateFirmwareNEOII looks for "Boot" in this result to decide
        /// whether to send 0xC7/0x41 first.
        /// </summary>
        public static RETURN_CODE device_getFirmwareVersion(ref string version)
        {
            bool dataKeyRequired = false;
            byte[] response = new byte[1];
            byte[] request = new byte[1];
            request = Common.grsiP2Command(0x29, 0x00);
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(request, ref response, dataKeyRequired, 1500, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            // A single zero byte, which is also what the one-byte reply buffer holds before the
            // call, is treated as no reply at all.
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            // Frame offsets shift by one when byte 8 is 0x33; every later field read here uses i,
            // except byte 9 passed to getIDGError.
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            // A non-zero status is mapped by Common.getIDGError together with byte 9 of the reply,
            // which is not shifted.
            if (response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            // -1 when the reply stops before the length bytes, which fitsResponse rejects; a
            // length running past the end is rejected the same way instead of failing in
            // Array.Copy.
            int versionLength = response.Length > 13 + i ? response[12 + i] * 256 + response[13 + i] : -1;
            if (!fitsResponse(response, 14 + i, versionLength))
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            byte[] ba = new byte[versionLength];
            Array.Copy(response, 14 + i, ba, 0, ba.Length);
            version = Encoding.ASCII.GetString(ba);
            return ret;
        }

        /// <summary>
        /// Sends P2 0x2C/0x01 with one data byte, 1 to enable pass-through and 0 to disable it, and
        /// maps the reply status.
        /// </summary>
        public static RETURN_CODE device_enablePassThrough(bool enablePassThrough)
        {
            byte[] response = new byte[1];
            byte[] request = new byte[1];
            byte[] block;

            block = Common.grsiP2Command(0x2C, 0x01, new byte[]{(enablePassThrough) ? (byte)1 : (byte)0});
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            // The single zero byte the reply buffer starts with means no reply; after that a
            // status beyond byte 12 is checked, and shorter replies fall through with the send's
            // own code.
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            // The status is read only when the reply is longer than 12 bytes; a shorter reply is
            // not treated as an error here.
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            return ret;
        }

        /// <summary>
        /// Same exchange shape as device_enablePassThrough, but once the reply passes the status
        /// check it also records the new state in the comm's enablePassthrough flag.
        /// </summary>
        public static RETURN_CODE device_enableL100PassThrough(bool enablePassThrough)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];

            // The comm is looked up before sending so the flag can be written on it afterwards; a
            // null comm simply skips that step.
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            if (comm != null)
            {
                comm.enablePassthrough = enablePassThrough;
            }
            return ret;
        }

        /// <summary>
        /// Writes merchant record index 1–6 as a 99-byte block: byte 0 index, byte 1 enabled flag,
        /// bytes 2–33 the SHA-256 of merchantID, byte 34 URL length and bytes 35–98 the ASCII URL.
        /// Example: index 2, enabled, URL "abc" gives 02 01, 32 hash bytes, 03 61 62 63 and zeros
        /// to the end. A URL of 65 or more characters is left out entirely and its length byte
        /// stays 0.
        /// </summary>
        public static RETURN_CODE device_setMerchantRecord(int index, bool enabled, string merchantID, string merchantURL)
        {
            if (index < 1 || index > 6)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (merchantID == null || merchantID.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            byte[] buffer = new byte[99];
            RETURN_CODE ret;

            for (int i = 0; i < 99; i++)
            {
                buffer[i] = 0;
            }
            buffer[0] = (byte)index;
            if (enabled)
            {
                buffer[1] = 0x01;
            }
            // The lower-case hex digest is turned back into its 32 raw bytes by
            // Common.getByteArray; only those bytes, not the ID text, reach the device.
            Array.Copy(Common.getByteArray(getHashSha256(merchantID)), 0, buffer, 2, 32);
            if (merchantURL != null && merchantURL.Length > 0 && merchantURL.Length < 65)
            {
                // 64 characters fill bytes 35–98 exactly. ASCII encoding gives one byte per
                // character, so the length byte matches the bytes copied.
                buffer[34] = (byte)merchantURL.Length;
                byte[] url = Encoding.ASCII.GetBytes(merchantURL);
                if (url != null)
                {
                    Array.Copy(url, 0, buffer, 35, url.Length);
                }
            }
            // P2 command 0x04/0x11 carries the 99-byte record as its data.
            block = Common.grsiP2Command(0x04, 0x11, buffer);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int j = 0;
            if (response.Length > 8 && response[8] == 0x33)
                j = 1;
            if (response != null && response.Length > 12 && response[11 + j] != 0)
            {
                return Common.getIDGError(response[9], response[11 + j]);
            }
            return ret;
        }

        /// <summary>
        /// Reads merchant record index 1–6 with P2 0x03/0x11 and returns its bytes. The record
        /// length is the single byte at 13, or 14 after a 0x33 at byte 8, and the record follows
        /// it; byte 12 is not part of the length here. Example: a length byte of 0x63 returns 99
        /// bytes.
        /// </summary>
        public static RETURN_CODE device_getMerchantRecord(int index, ref byte[] record)
        {
            if (index < 1 || index > 6)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            byte[] data = new byte[1] { (byte)index };

            block = Common.grsiP2Command(0x03, 0x11, data);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            int recordLength = response.Length > 13 + i ? response[13 + i] : -1;
            if (!fitsResponse(response, 14 + i, recordLength))
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            record = new byte[recordLength];
            Array.Copy(response, 14 + i, record, 0, record.Length);
            return ret;
        }

        /// <summary>
        /// Reads the last transaction with P2 0x03/0x40 and fills results. If the status is 0x0B it
        /// asks again with 0x03/0x00 and parses that reply instead. Two payload layouts are told
        /// apart by the first payload bytes: a swipe layout with track 1, track 2 and an optional
        /// TLV block, and a plain layout of one attribute byte followed by TLV. On success
        /// results.Event is set to EVENT_TRANSACTION_DATA_STIPE.
        /// </summary>
        public static RETURN_CODE device_getTransactionResults(ref IDTTransactionData results)
        {
            byte[] response = new byte[1];
            byte[] request = new byte[1];
            request = Common.grsiP2Command(0x03, 0x40);
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(request, ref response, true, "");
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            // Only the reply of the repeat request is kept; its own return code is not checked, so
            // the checks below judge it by its bytes alone.
            if (ret == RETURN_CODE.RETURN_CODE_SUCCESS && response[11 + i] == 0x0B)
            {
                request = Common.grsiP2Command(0x03, 0x00);
                IDTechComm.sendCommand(request, ref response, true, "");
            }
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            // A status of 0, or one equal to RETURN_CODE_NO_TRACK_DATA's numeric value, lets
            // parsing continue; other statuses become device errors.
            if (response[11 + i] != 0 && response[11 + i] != (int)RETURN_CODE.RETURN_CODE_NO_TRACK_DATA)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            // A zero payload length means no transaction is stored.
            if (response[12 + i] == 0x00 && response[13 + i] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_NO_TRANSACTION;
            }
            if (response.Length < 16 + i)
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            // Swipe layout when payload byte 0 is 0, or when it is non-zero and payload byte 1 is
            // 0x42; any other pair means the plain attribute-plus-TLV layout.
            if (response[14 + i] == 0x00 || (response[14 + i] > 0x00 && response[15 + i] == 0x42))
            {
                // Swipe payload: [track 1 length][track 1][track 2 length][track 2][TLV
                // flag][TLV...][two trailing bytes]. Example: 03 41 42 43 00 01 followed by TLV
                // gives track 1 "ABC", an empty track 2, and TLV from payload byte 6 up to two
                // bytes before the end.
                int baLength = (response[12 + i] * 256) + response[13 + i];
                if (baLength < 1 || !fitsResponse(response, 14 + i, baLength))
                {
                    return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                }
                byte[] ba = new byte[baLength];
                Array.Copy(response, 14 + i, ba, 0, ba.Length);
                int j = 0;
                int length = (ba[j++]);
                results.msr_track1Length = length;
                if (length > 0)
                {
                    if (!fitsResponse(ba, j, length))
                    {
                        return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                    }
                    // Array.Copy widens each byte to a char, so each track byte becomes one
                    // character of the string.
                    char[] data = new char[length];
                    Array.Copy(ba, j, data, 0, data.Length);
                    j += length;
                    results.msr_track1 = new string(data);
                }
                // A payload that ends right after track 1 has no room for the track 2 length and
                // is rejected.
                if (j >= ba.Length)
                {
                    return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                }
                length = (ba[j++]);
                results.msr_track2Length = length;
                if (length > 0)
                {
                    if (!fitsResponse(ba, j, length))
                    {
                        return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                    }
                    char[] data = new char[length];
                    Array.Copy(ba, j, data, 0, data.Length);
                    j += length;
                    results.msr_track2 = new string(data);
                }
                if (j >= ba.Length)
                {
                    return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                }
                // The flag byte says whether TLV follows; the last two payload bytes are left out
                // of the TLV copy.
                if ((ba[j++]) > 0)
                {
                    if (ba.Length - j - 2 < 0)
                    {
                        return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                    }
                    byte[] tlv = new byte[ba.Length - j - 2];
                    Array.Copy(ba, j, tlv, 0, tlv.Length);
                    if (IDT_Device.allowEncrypt)
                    {
                        for (int x = 0; x < tlv.Length; x++)
                        {
                            // With IDT_Device.allowEncrypt set every TLV byte is XORed with 0x55
                            // before parsing; for example 0x9F becomes 0xCA.
                            tlv[x] = (byte)(tlv[x] ^ 0x55);
                        }
                    }
                    Common.processTLVStream(tlv, ref results, true);
                }
            }
            else
            {
                // Plain layout: byte 14 is the attribute byte passed to setTransactionAttributes
                // and the rest of the counted payload, one byte shorter, is TLV. Example: length
                // 00 20 gives 31 TLV bytes starting at byte 15.
                int baLength = (response[12 + i] * 256) + response[13 + i] - 1;
                if (!fitsResponse(response, 15 + i, baLength))
                {
                    return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                }
                byte[] ba = new byte[baLength];
                Array.Copy(response, 15 + i, ba, 0, ba.Length);
                IDTTransactionData.setTransactionAttributes(response[14 + i], ref results, 0);
                if (IDT_Device.allowEncrypt)
                {
                    for (int x = 0; x < ba.Length; x++)
                    {
                        ba[x] = (byte)(ba[x] ^ 0x55);
                    }
                }
                Common.processTLVStream(ba, ref results, true);
            }
            results.Event = EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_STIPE;
            return RETURN_CODE.RETURN_CODE_SUCCESS;
        }

        /// <summary>
        /// Sends P2 0x04/0x00 with FF F7 01 mode (tag FFF7, length 1, the mode byte) and then
        /// mirrors the mode in the comm's burstMode flag. Mode 0x01 turns the flag on and any other
        /// value turns it off. When auto-poll is on and the flag actually changes, listening is
        /// paused around the change; otherwise the flag is just written.
        /// </summary>
        public static RETURN_CODE device_setBurstMode(byte mode)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            IDTechComm comm = null;
            byte[] setting = new byte[] { 0xff, 0xf7, 0x01, mode };

            block = Common.grsiP2Command(0x04, 0x00, setting);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            // The host-side flag is updated only after the device reply passes the status check.
            comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comm != null)
            {
                // Example: burstMode true, autoPoll true and mode 0x00 pause listening, clear
                // burstMode and resume. With autoPoll false the flag is written below without
                // pausing.
                if (comm.burstMode && comm.autoPoll && mode == 0x00)
                {
                    Profile.pauseListen(comm);
                    comm.burstMode = false;
                    Profile.resumeListen(comm);
                    return ret;
                }
                else if (!comm.burstMode && comm.autoPoll && mode == 0x01)
                {
                    Profile.pauseListen(comm);
                    comm.burstMode = true;
                    Profile.resumeListen(comm);
                    return ret;
                }
                if (mode == 0x01)
                {
                    comm.burstMode = true;
                }
                else
                {
                    comm.burstMode = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// TID must be exactly 8 characters; null or any other length is rejected with
        /// INVALID_INPUT first.
        /// </summary>
        public static RETURN_CODE device_setTransArmorID(string TID)
        {
            if (TID == null)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (TID.Length != 8)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            // Reply handling follows the common IDG pattern: the single zero byte means no reply,
            // and a status beyond byte 12 is mapped by getIDGError.
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int j = 0;
            if (response.Length > 8 && response[8] == 0x33)
                j = 1;
            if (response != null && response.Length > 12 && response[11 + j] != 0)
            {
                return Common.getIDGError(response[9], response[11 + j]);
            }
            return ret;
        }

        /// <summary>
        /// The TID is the ASCII payload whose big-endian length sits at bytes 12–13, one byte later
        /// after a 0x33 at byte 8, with the text following it.
        /// </summary>
        public static RETURN_CODE device_getTransArmorID(ref string TID)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            byte[] ba = new byte[(response[12 + i] * 256) + response[13 + i]];
            Array.Copy(response, 14 + i, ba, 0, ba.Length);
            TID = Encoding.ASCII.GetString(ba);
            return ret;
        }

        /// <summary>
        /// Accepts only TLV that Common.processTLVUnencrypted parses into at least one entry, then
        /// sends the raw bytes unchanged with P2 0x04/0x00. Example: a buffer that parses to an
        /// empty dictionary returns INVALID_INPUT without contacting the device.
        /// </summary>
        public static RETURN_CODE device_setTerminalData(byte[] tlv)
        {
            if (tlv == null)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            // The parse is only a check; the original bytes, not the dictionary, are what gets
            // sent.
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tlv, false);
            if (dict == null)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (dict.Count == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            block = Common.grsiP2Command(0x04, 0x00, tlv);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int j = 0;
            if (response.Length > 8 && response[8] == 0x33)
                j = 1;
            if (response != null && response.Length > 12 && response[11 + j] != 0)
            {
                return Common.getIDGError(response[9], response[11 + j]);
            }
            return ret;
        }

        /// <summary>
        /// Reads the terminal TLV with P2 0x03/0x02. The payload length is big-endian at bytes
        /// 12–13: 01 04 returns 260 bytes from byte 14, both shifted by one after a 0x33 at byte 8.
        /// </summary>
        public static RETURN_CODE device_retrieveTerminalData(ref byte[] tlv)
        {
            byte[] response = new byte[1];
            byte[] request = new byte[1];
            request = Common.grsiP2Command(0x03, 0x02);
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(request, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response[11 + i] != (int)RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            int tlvLength = response.Length > 13 + i ? response[13 + i] + (response[12 + i] * 256) : -1;
            if (!fitsResponse(response, 14 + i, tlvLength))
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            tlv = new byte[tlvLength];
            Array.Copy(response, 14 + i, tlv, 0, tlv.Length);
            return ret;
        }

        /// <summary>
        /// Sends P2 0x01/0x01 with the mode byte and mirrors it in comm.autoPoll: mode 0x00 turns
        /// auto-poll on and any other value turns it off. When burst mode is on and autoPoll
        /// actually changes, listening is paused around the change.
        /// </summary>
        public static RETURN_CODE device_setPollMode(byte mode)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            IDTechComm comm = null;
            byte[] setting = new byte[] { mode };

            block = Common.grsiP2Command(0x01, 0x01, setting);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comm != null)
            {
                // Example: burstMode true, autoPoll true and mode 0x01 pause listening, clear
                // autoPoll and resume; with burstMode off the flag is just written below.
                if (comm.burstMode && comm.autoPoll && mode == 0x01)
                {
                    Profile.pauseListen(comm);
                    comm.autoPoll = false;
                    Profile.resumeListen(comm);
                    return ret;
                }
                else if (comm.burstMode && !comm.autoPoll && mode == 0x00)
                {
                    Profile.pauseListen(comm);
                    comm.autoPoll = true;
                    Profile.resumeListen(comm);
                    return ret;
                }
                if (mode == 0x00)
                {
                    comm.autoPoll = true;
                }
                else
                {
                    comm.autoPoll = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// The timeout grows with the beep length: (time × 100) + 1000 ms, so time 20 waits up to
        /// 3000 ms.
        /// </summary>
        public static RETURN_CODE device_sendBeep(int time)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, (time * 100) + 1000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            // Besides the 3- and 6-byte 0x15 replies with a code in bytes 1–2, a 2-byte 0x15 reply
            // maps to 0xBB00 plus its second byte: 15 03 returns 0xBB03.
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                if (response.Length == 2 && response[0] == 0x15)
                {
                    return (RETURN_CODE)(0xBB00 + response[1]);
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            return ret;
        }

        /// <summary>
        /// The reply's first byte is the acknowledgement; the remaining bytes are returned as ASCII
        /// text. Example: 06 31 2E 30 gives "1.0".
        /// </summary>
        public static RETURN_CODE device_getVersion(byte version, ref string response)
        {
            byte[] res = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref res, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (res[0] != 6 || res.Length < 2)
            {
                if (res.Length == 3 || res.Length == 6)
                {
                    if (res[0] == 0x15)
                    {
                        return (RETURN_CODE)((res[1] << 8) + res[2]);
                    }
                }
                if (res.Length == 2 && res[0] == 0x15)
                {
                    return (RETURN_CODE)(0xBB00 + res[1]);
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            byte[] data = new byte[res.Length - 1];
            for (int i = 0; i < res.Length - 1; i++)
            {
                data[i] = res[i + 1];
            }
            response = Encoding.ASCII.GetString(data);
            return ret;
        }

        /// <summary>
        /// UID must be 16 characters and keyType 0–2; a null UID throws on the Length check. Only
        /// the send's code, with a 5000 ms timeout, is returned; the reply is not parsed into info.
        /// </summary>
        public static RETURN_CODE device_setUID(string UID, int keyType, ref SpectrumInfo info, int sessionTimeout)
        {
            if (UID.Length != 16)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (keyType < 0 || keyType > 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 5000, "");
            return ret;
        }

        /// <summary>
        /// Runs a firmware update from a text image whose lines look like "SEND:&lt;hex&gt;".
        /// Records are classified by prefix into data packets (C714), one initial packet (C713),
        /// one ping packet (C712) and one finish packet (C715). It restarts the reader if the
        /// version query answers, then sends 0xC7/0x11, ping, initial, every data packet with
        /// retries, finish, and 0xC7/0x16. Results go only through sendFirmwareUpdateCallback, and
        /// firmwareUpdate is cleared on each exit.
        /// </summary>
        private void updateFirmwareIDG()
        {
            IDTechComm comm = IDTechComm.currentComm("");
            string ip = IDT_Device._ip;
            int packetCount = 0;
            // Lines may end in CRLF, LF, CR or a doubled CR; StringSplitOptions.None keeps empty
            // pieces, which match no prefix and are ignored.
            string[] lines = Encoding.UTF8.GetString(firmwareFile).Split(new string[] { "\r\n", "\n", "\r\r", "\r" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                // First count data records in the prefixed form, where each line carries a leading
                // extra byte.
                if (line.StartsWith("SEND:025669564F746563683200C714"))
                {
                    packetCount++;
                }        
            }

            bool encodeData = true;
            int offset = 0;
            // No prefixed records: try the plain form. Plain images are copied without decoding
            // and their ping and finish records are read from byte 0 instead of byte 1 (offset 1).
            // Example: no prefixed and 40 plain data lines give encodeData false and 40 packets.
            if (packetCount == 0)
            {
                foreach (string line in lines)
                {
                    if (line.StartsWith("SEND:5669564F746563683200C714"))
                    {
                        packetCount++;
                    }
                }
                if (packetCount > 0)
                {
                    encodeData = false;
                    offset = 1;
                }
            }
            // No data records in either form: report BL_PING_FAIL and stop without touching the
            // device.
            if (packetCount == 0)
            {
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDT_Device.sendFirmwareUpdateCallback(IDT_Device._deviceType, null, RETURN_CODE.RETURN_CODE_BL_PING_FAIL, ip);
                return;
            }
            byte[][] packets = new byte[packetCount][];
            byte[] packetInitial = null;
            byte[] packetPing = null;
            byte[] packetFinish = null;
            packetCount = 0;
            foreach (string s in lines)
            {
                if (s.StartsWith("SEND:025669564F746563683200C714") || s.StartsWith("SEND:5669564F746563683200C714"))
                {
                    byte[] bb = Common.getByteArray(s.Substring(5));
                    // Packet length is the big-endian value in bytes 13–14 of the decoded line
                    // plus 16. Example: 03 F0 gives 1008 + 16 = 1024 bytes.
                    int size = bb[13] * 256 + bb[14];
                    packets[packetCount] = new byte[size + 16];
                    // Prefixed form: the copy starts at byte 1 and drops every byte whose position
                    // is a multiple of 64, so bytes 1–63 are kept, 64 dropped, 65–127 kept, 128
                    // dropped, until the packet is full.
                    if (encodeData)
                    {
                        int i = 0;
                        int j = 1;
                        while (i < packets[packetCount].Length)
                        {
                            if (j % 64 != 0)
                            {
                                packets[packetCount][i++] = bb[j];
                            }
                            j++;
                        }
                    }
                    else
                    {
                        // Plain form: the first size + 16 bytes are copied as they are.
                        Array.Copy(bb, packets[packetCount], packets[packetCount].Length);
                    }
                    packetCount++;
                }
                else if (s.StartsWith("SEND:025669564F746563683200C713") || s.StartsWith("SEND:5669564F746563683200C713"))
                {
                    byte[] bb = Common.getByteArray(s.Substring(5));
                    // The initial record uses the same size rule and the same skipping of every
                    // 64th byte as the data packets.
                    packetInitial = new byte[bb[13] * 256 + bb[14] + 16];
                    if (encodeData)
                    {
                        int i = 0;
                        int j = 1;
                        while (i < packetInitial.Length)
                        {
                            if (j % 64 != 0)
                            {
                                packetInitial[i++] = bb[j];
                            }
                            j++;
                        }
                    }
                    else
                    {
                        Array.Copy(bb, packetInitial, packetInitial.Length);
                    }
                }
                else if (s.StartsWith("SEND:015669564F746563683200C712") || s.StartsWith("SEND:5669564F746563683200C712"))
                {
                    byte[] bb = Common.getByteArray(s.Substring(5));
                    // Ping and finish records are copied whole, starting after the leading byte in
                    // the prefixed form (1 - offset is 1) and at byte 0 in the plain form.
                    packetPing = new byte[bb[13] * 256 + bb[14] + 16];
                    Array.Copy(bb, 1 - offset, packetPing, 0, packetPing.Length);
                }
                else if (s.StartsWith("SEND:015669564F746563683200C715") || s.StartsWith("SEND:5669564F746563683200C715"))
                {
                    byte[] bb = Common.getByteArray(s.Substring(5));
                    packetFinish = new byte[bb[13] * 256 + bb[14] + 16];
                    Array.Copy(bb, 1 - offset, packetFinish, 0, packetFinish.Length);
                }
            }
            int packetOut = packets.Length;
            // Progress payload: bytes 0–1 the current packet index and bytes 2–3 the last index,
            // both big-endian. Example: 120 packets start as 00 00 00 77.
            byte[] data = new byte[] { 0x00, 0x00, (byte)((packetOut - 1 >> 8) & 0xff), (byte)((packetOut - 1 >> 0) & 0xff) };
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_BL_PING_FAIL;
            IDT_DEVICE_Types idtDeviceType = IDT_Device._deviceType;
            DEVICE_INTERFACE_Types type = IDT_Device._connectionType;
            byte[] res = null;
            // Only an image with two or more data packets is sent; a single packet falls to the
            // else branch and reports BL_PING_FAIL.
            if (packets.Length > 1)
            {
                if (comm != null)
                {
                    comm.firmwareUpdate = true;
                }
                IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, RETURN_CODE.BL_RETURN_CODE_DOWNLOADING_FIRMWARE, ip);
                // The current type, interface and protocol are saved so they can be restored after
                // the reader is closed and rediscovered.
                IDT_DEVICE_Types dev = IDT_Device.getDeviceType();
                DEVICE_INTERFACE_Types inter = IDT_Device.getConnectionType();
                DEVICE_PROTOCOL_Types prot = IDT_Device.getProtocolType();
                // A successful version query leads to the 0xC7/0x41 request and a full reconnect;
                // if the query fails, that step is skipped and the update goes straight on to
                // 0xC7/0x11.
                ret = device_sendVivoCommandP2(0x29, 0x00, null, ref res);
                Common.pause(1000);
                if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    // Sent with noResponse set, so device_sendVivoCommandP2_ext reports SUCCESS
                    // once the request is built and does not wait for a reply; VALUE_NOT_FOUND and
                    // COMMAND_NO_RESPONSE are also accepted here, and any other code ends the
                    // update.
                    ret = device_sendVivoCommandP2_ext(0xC7, 0x41, null, ref res, 1000, true);
                    switch (ret)
                    {
                        case RETURN_CODE.RETURN_CODE_SUCCESS:
                        case RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND:
                        case RETURN_CODE.RETURN_CODE_COMMAND_NO_RESPONSE:
                            break;
                        default:
                            if (comm != null)
                            {
                                comm.firmwareUpdate = false;
                            }
                            IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, ret, ip);
                            return;
                    }
                    // Closes every device, waits 10 s and rediscovers before restoring the saved
                    // type, interface and protocol.
                    Profile.closeAllDevices();
                    Common.pause(10000);
                    Profile.discoverDevice();
                    IDT_Device.setDeviceType(dev, inter, prot,"");
                    Common.pause(2000);
                }
                // This pause comes before 0xC7/0x11 whether or not the restart branch ran.
                Common.pause(1000);
                ret = device_sendVivoCommandP2(0xC7, 0x11, null, ref res);
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, ret, ip);
                    return;
                }
                Common.pause(1000);
                // The ping record goes out as hex through device_sendDataCommand_ext with a 3000
                // ms timeout; the initial record follows with the default timeout.
                ret = device_sendDataCommand_ext(Common.getHexStringFromBytes(packetPing),false, ref res, 3000, false);
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, ret, ip);
                    return;
                }
                Common.pause(500);
                ret = device_sendDataCommand(Common.getHexStringFromBytes(packetInitial),  false, ref res);
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, ret, ip);
                    return;
                }
                Common.pause(500);
                // Each data packet gets up to four sends: a checksum error triggers an immediate
                // retry, and any remaining failure a second round of the same two. Example:
                // checksum error, checksum error, then success takes three sends. If all fail, the
                // failure is reported and the reader is closed, rediscovered and given its saved
                // type again.
                for (int i = 0; i < packets.Length; i++)
                {
                    // data is refreshed before each send so a failure callback reports the packet
                    // that failed.
                    data[0] = (byte)((i >> 8) & 0xff);
                    data[1] = (byte)((i >> 0) & 0xff);
                    data[2] = (byte)((packetOut - 1 >> 8) & 0xff);
                    data[3] = (byte)((packetOut - 1 >> 0) & 0xff);
                    ret = device_sendDataCommand_ext(Common.getHexStringFromBytes(packets[i]), false, ref res, 6000, false);
                    if (ret == RETURN_CODE.RETURN_CODE_BL_CHECKSUM_ERROR)
                    {
                        Common.pause(500);
                        ret = device_sendDataCommand_ext(Common.getHexStringFromBytes(packets[i]), false, ref res, 6000, false);
                    }
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        Common.pause(500);
                        ret = device_sendDataCommand_ext(Common.getHexStringFromBytes(packets[i]), false, ref res, 6000, false);
                        if (ret == RETURN_CODE.RETURN_CODE_BL_CHECKSUM_ERROR)
                        {
                            Common.pause(500);
                            ret = device_sendDataCommand_ext(Common.getHexStringFromBytes(packets[i]), false, ref res, 6000, false);
                        }
                        if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                        {
                            if (comm != null)
                            {
                                comm.firmwareUpdate = false;
                            }
                            IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, ret, ip);
                            Profile.closeAllDevices();
                            Common.pause(2000);
                            Profile.discoverDevice();
                            Common.pause(2000);
                            IDT_Device.setDeviceType(dev, inter, prot, "");
                            return;
                        }
                    }
                    // A progress callback and a 500 ms pause follow each accepted packet.
                    IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, RETURN_CODE.BL_RETURN_CODE_FIRMWARE_TRANSFER_IN_PROGRESS, ip);
                    Common.pause(500);
                }
                // After the last packet the finish record is sent with a 6000 ms timeout; a
                // failure there reconnects the reader the same way as a failed packet.
                IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, RETURN_CODE.BL_RETURN_CODE_PROCESSING_FIRMWARE, ip);

                ret = device_sendDataCommand_ext(Common.getHexStringFromBytes(packetFinish),  false, ref res, 6000, false);
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, ret, ip);
                    Profile.closeAllDevices();
                    Common.pause(2000);
                    Profile.discoverDevice();
                    Common.pause(2000);
                    IDT_Device.setDeviceType(dev, inter, prot, "");
                    return;
                }
                Common.pause(500);
                // Its result is not checked; after an 8-second pause the saved type and interface
                // are restored with protocol GRSI_P2 and success is reported.
                device_sendVivoCommandP2(0xC7, 0x16, null, ref res);
                Common.pause(8000);
                IDT_Device.setDeviceType(idtDeviceType, type, DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2, "");
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, RETURN_CODE.RETURN_CODE_SUCCESS, ip);
            }
            else
            {
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                IDT_Device.sendFirmwareUpdateCallback(idtDeviceType, data, ret, ip);
            }
            return;
        }

        /// <summary>
        /// Updates a reader from a binary image. Header: bytes 16–17 little-endian packet count,
        /// bytes 18–21 big-endian start address, data from byte 64. Two 256-byte blocks go first
        /// with prefixes 00 00 00 00 and 01 00 00 00, then each 1024-byte packet with an address
        /// prefix, then a closing 256-byte block prefixed FF FF FF FF, all as P2 0xC7/0x43.
        /// Callback monitoring is switched off for the run and back on at each exit after the
        /// device type check.
        /// </summary>
        private void updateFirmwareNEOII(IDTechComm currentComm)
        {
            IDT_Device.disableCallbackMonitoring = true;
            if (currentComm != null)
                currentComm.pauseListen(false);
            string ip = IDT_Device._ip;
            IDT_DEVICE_Types dev = IDT_Device.getDeviceType();
            // Only AUGUSTA_SCR_2 is handled; other types return here before any command is sent.
            if (dev != IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCR_2)
            {
                return;
            }
            DEVICE_INTERFACE_Types inter = IDT_Device.getConnectionType();
            DEVICE_PROTOCOL_Types prot = IDT_Device.getProtocolType();
            // Progress payload: bytes 0–1 the packets done, big-endian; bytes 2–3 the total, taken
            // from file bytes 17 and 16 so it is big-endian too. Example: file bytes 16–17 of 2C
            // 01 give 300 packets and 01 2C in the payload.
            byte[] data = new byte[] { 0x00, 0x00, firmwareFile[17], firmwareFile[16] };
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_BL_PING_FAIL;

            byte[] response = null;
            string versionString = "";
            // Sets the static IDTechComm.commandTimeoutValue to 3000 ms before the version query.
            IDTechComm.commandTimeoutValue = 3000;
            device_getFirmwareVersion(ref versionString);
            if (currentComm != null)
                currentComm.infirmwareUpdate = true;
            // When the version text has no "Boot", the reader is first sent 0xC7/0x41 without
            // waiting for a reply and then reconnected: over TCP by closing and reopening the
            // socket with 2-second pauses, otherwise by closing all devices, waiting 3 s and
            // rediscovering.
            if (!versionString.Contains("Boot"))
            {
                // firmwareUpdate is lowered while this request is sent and raised again
                // afterwards.
                if (currentComm != null)
                    currentComm.firmwareUpdate = false;
                ret = device_sendVivoCommandP2_ext(0xC7, 0x41, null, ref response, 3000, true);
                if (currentComm != null)
                    currentComm.firmwareUpdate = true;
                if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    if (inter == DEVICE_INTERFACE_Types.INTERFACE_IP_TCP)
                    {
                        IDT_Device.ip_closeSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCR_2, DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2);
                        Common.pause(2000);
                        IDT_Device.SharedController.ip_connectToSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCR_2, DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2);
                        IDT_Device.setDeviceType(dev, inter, prot, ip);
                        Common.pause(2000);
                    }
                    else
                    {
                        Profile.closeAllDevices();
                        Common.pause(3000);
                        Profile.discoverDevice();
                        IDT_Device.setDeviceType(dev, inter, prot, ip);
                        Common.pause(2000);
                    }
                }
                else
                {
                    if (currentComm != null)
                        currentComm.firmwareUpdate = false;
                    if (currentComm != null)
                        currentComm.infirmwareUpdate = false;
                    IDT_Device.sendFirmwareUpdateCallback(dev, data, ret, ip);
                    IDT_Device.disableCallbackMonitoring = false;
                    return;
                }
            }
            if (currentComm != null)
                currentComm.firmwareUpdate = false;
            // request carries a 4-byte prefix and a 256-byte block; packet carries a 4-byte
            // address and a 1024-byte data block.
            byte[] request = new byte[256 + 4];
            byte[] packet = new byte[1024 + 4];
            // Packet count is little-endian in file bytes 16–17 (16 low, 17 high); header blocks
            // start at byte 64 and data packets at 64 + 512.
            int totalPackets = firmwareFile[16] + (firmwareFile[17] * 256);
            int offset = 64;
            request[0] = 0x00;
            request[1] = 0x00;
            request[2] = 0x00;
            request[3] = 0x00;
            // First header block: the 256 bytes from byte 64 behind a zero prefix.
            Array.Copy(firmwareFile, offset, request, 4, 256);
            offset += 256;
            ret = device_sendVivoCommandP2_ext(0xC7, 0x43, request, ref response, 5000, false);
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(dev, data, ret, ip);
                if (currentComm != null)
                    currentComm.firmwareUpdate = false;
                if (currentComm != null)
                    currentComm.infirmwareUpdate = false;
                IDT_Device.disableCallbackMonitoring = false;
                return;
            }
            // Second header block: prefix byte 0 becomes 0x01 and the next 256 bytes follow.
            request[0] = 0x01;
            Array.Copy(firmwareFile, offset, request, 4, 256);
            offset += 256;
            Common.pause(50);
            ret = device_sendVivoCommandP2_ext(0xC7, 0x43, request, ref response, 5000, false);
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(dev, data, ret, ip);
                if (currentComm != null)
                    currentComm.firmwareUpdate = false;
                if (currentComm != null)
                    currentComm.infirmwareUpdate = false;
                IDT_Device.disableCallbackMonitoring = false;
                return;
            }
            // The first data packet waits up to 20 s and later ones 3 s.
            int timeout = 20000;
            if (currentComm != null)
                currentComm.infirmwareUpdate = true;
            // Start address is big-endian in file bytes 18–21 and grows by 1024 per packet.
            // Example: 08 00 40 00 starts at 0x08004000. Packet bytes 0–2 hold the address low
            // byte first.
            int addr = (firmwareFile[18] * 16777216) + (firmwareFile[19] * 65536) + (firmwareFile[20] * 256) + firmwareFile[21];
            for (int i = 0; i < totalPackets; i++)
            {
                data[2] = firmwareFile[17];
                data[3] = firmwareFile[16];
                if (currentComm != null)
                    currentComm.firmwareUpdate = true;
                packet[0] = (byte)(addr & 0xff);
                packet[1] = (byte)((addr >> 8) & 0xff);
                packet[2] = (byte)((addr >> 16) & 0xff);
                packet[3] = (byte)(addr & 0xff);
                Array.Copy(firmwareFile, offset, packet, 4, 1024);
                // infirmwareUpdate is false only while each packet is being sent and true between
                // packets.
                if (currentComm != null)
                    currentComm.infirmwareUpdate = false;
                ret = device_sendVivoCommandP2_ext(0xC7, 0x43, packet, ref response,  timeout, false);
                if (currentComm != null)
                    currentComm.infirmwareUpdate = true;
                // A failed packet is resent once after 500 ms; a second failure reports the error
                // and ends the update.
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    Common.pause(500);
                    if (currentComm != null)
                        currentComm.infirmwareUpdate = false;
                    ret = device_sendVivoCommandP2_ext(0xC7, 0x43, packet, ref response, timeout, false);
                    if (currentComm != null)
                        currentComm.infirmwareUpdate = true;
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(dev, data, ret, ip);
                        if (currentComm != null)
                            currentComm.firmwareUpdate = false;
                        if (currentComm != null)
                            currentComm.infirmwareUpdate = false;
                        IDT_Device.disableCallbackMonitoring = false;
                        return;
                    }
                }
                // After the first packet succeeds the timeout drops to 3 s for the rest.
                if (timeout == 20000)
                {
                    timeout = 3000;
                }
                offset += 1024;
                addr += 1024;
                data[0] = (byte)(((i + 1) >> 8) & 0xff);
                data[1] = (byte)(((i + 1) >> 0) & 0xff);
                // Progress here goes out with an empty IP, unlike the failure callbacks, which
                // carry ip.
                IDT_Device.sendFirmwareUpdateCallback(dev, data, RETURN_CODE.BL_RETURN_CODE_FIRMWARE_TRANSFER_IN_PROGRESS, "");
            }
            // The closing block takes the 256 bytes after the last packet, prefixed FF FF FF FF,
            // with a 5 s timeout.
            request[0] = 0xFF;
            request[1] = 0xFF;
            request[2] = 0xFF;
            request[3] = 0xFF;
            Array.Copy(firmwareFile, offset, request, 4, 256);
            IDT_Device.sendFirmwareUpdateCallback(dev, data, RETURN_CODE.BL_RETURN_CODE_PROCESSING_FIRMWARE, "");
            Common.pause(1000);
            if (currentComm != null)
                currentComm.infirmwareUpdate = false;
            ret = device_sendVivoCommandP2_ext(0xC7, 0x43, request, ref response, 5000, false);
            if (currentComm != null)
                currentComm.infirmwareUpdate = true;
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(dev, data, ret, ip);
                if (currentComm != null)
                    currentComm.firmwareUpdate = false;
                if (currentComm != null)
                    currentComm.infirmwareUpdate = false;
                IDT_Device.disableCallbackMonitoring = false;
                return;
            }
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(dev, data, ret, "");
                if (currentComm != null)
                    currentComm.firmwareUpdate = false;
                if (currentComm != null)
                    currentComm.infirmwareUpdate = false;
                IDT_Device.disableCallbackMonitoring = false;
                return;
            }
            // Reconnection after the final block depends on the interface: USB HID waits 6 s and
            // rediscovers; TCP closes the socket, waits 4 s and retries the connect before
            // restoring the device type.
            if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_HID)
            {
                Common.pause(6000);
                Profile.closeAllDevices();
                Profile.discoverDevice();
                Common.pause(2000);
                IDT_Device.setDeviceType(dev, inter, prot, "");
            }
            if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_IP_TCP)
            {
                IDT_Device.ip_closeSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCR_2, DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2);
                Common.pause(4000);
                // The connect call runs before the counter test, so i from 0 to 20 gives at most
                // 21 attempts and 20 one-second pauses.
                for (int i = 0; !IDT_Device.SharedController.ip_connectToSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCR_2, DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2) && i < 20; i++)
                {
                    Common.pause(1000);
                }
                IDT_Device.setDeviceType(dev, inter, prot, ip);
            }
            IDT_Device.sendFirmwareUpdateCallback(dev, data, RETURN_CODE.RETURN_CODE_SUCCESS, "");
            if (currentComm != null)
                currentComm.firmwareUpdate = false;
            if (currentComm != null)
                currentComm.infirmwareUpdate = false;
            IDT_Device.disableCallbackMonitoring = false;
        }

        /// <summary>
        /// Updates a reader from a segmented binary image with raw, non-P2 commands. After a first
        /// check command, the raw command 784601 is sent; its reply's byte 24 must equal the
        /// image's segment count at byte 15, and a clear bit 0 in reply byte 15 requires the image
        /// to start with 0x50. Blocks carry a 0x42 marker: two 256-byte headers, data packets of
        /// segments × 256 bytes at rising addresses, and a closing block marked FF FF FF FF. A NAK
        /// with code bytes 50 32 is retried once after 100 ms.
        /// </summary>
        private void updateFirmwareNGA()
        {
            IDTechComm comm = IDTechComm.currentComm("");
            string ip = IDT_Device._ip;
            byte[] response = new byte[1];
            byte[] command = new byte[1];
            IDT_DEVICE_Types dev = IDT_Device.getDeviceType();
            DEVICE_INTERFACE_Types inter = IDT_Device.getConnectionType();
            DEVICE_PROTOCOL_Types prot = IDT_Device.getProtocolType();
            if (comm != null)
            {
                comm.firmwareUpdate = true;
            }
            byte[] data = new byte[] { 0x00, 0x00, firmwareFile[17], firmwareFile[16] };
            if (command.Length < 2)
            {
                return;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(command, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                return;
            }
            // 0x06: the update is reported as uploading and, over USB HID, the reader is
            // rediscovered before continuing. A 0x15 reply is reported with bytes 1–2 as the code
            // unless byte 1 is 0x50 or byte 2 is 0x32, in which case the update continues.
            if (response[0] == 6)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, RETURN_CODE.BL_RETURN_CODE_UPLOADING_FIRMWARE, ip);
                if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_HID)
                {
                    Common.pause(6000);
                    Profile.closeAllDevices();
                    Profile.discoverDevice();
                    Common.pause(2000);
                    IDT_Device.setDeviceType(dev, inter, prot, "");
                }
            }
            else if (response[0] == 0x15 && response[1] != 0x50 && response[2] != 0x32)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                return;
            }
            command = Common.getByteArray("784601");
            ret = IDTechComm.sendCommand(command, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                return;
            }
            // 0x15 with 50 32 is retried once after 100 ms; any NAK after that retry, or any other
            // NAK at once, ends the update with bytes 1–2 as the code.
            if (response[0] == 0x15)
            {
                if (response[1] == 0x50 && response[2] == 0x32)
                {
                    Common.pause(100);
                    ret = IDTechComm.sendCommand(command, ref response, true, "");
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                    if (response[0] == 0x15)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                }
                else
                {
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    return;
                }
            }
            int segments = firmwareFile[15];
            // encrypted is true when bit 0 of reply byte 15 is clear: 0x06 there gives true, 0x07
            // false.
            bool encrypted = ((response[15] & 0x01) == 0);
            if (response[24] != firmwareFile[15])
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, RETURN_CODE.BL_RETURN_CODE_INVALID_SEGMENTS, ip);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                return;
            }
            if (encrypted && firmwareFile[0] != 0x50)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, RETURN_CODE.BL_RETURN_CODE_ENCRYPTION_MISMATCH, ip);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                return;
            }
            if (comm != null)
            {
                comm.firmwareUpdate = false;
            }
            // request holds the 0x42 marker, four prefix bytes and a 256-byte block; packet holds
            // 0x42, four address bytes and segments × 256 data bytes. Example: segments 4 gives
            // 1024-byte data blocks in a 1029-byte packet.
            byte[] request = new byte[(256 + 5)];
            byte[] packet = new byte[(segments * 256) + 5];
            int totalPackets = firmwareFile[16] + (firmwareFile[17] * 256);
            int offset = 64;
            request[0] = 0x42;
            request[1] = 0x00;
            request[2] = 0x00;
            request[3] = 0x00;
            request[4] = 0x00;
            Array.Copy(firmwareFile, offset, request, 5, 256);
            offset += 256;
            ret = IDTechComm.sendCommand(request, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                return;
            }
            if (response[0] == 0x15)
            {
                if (response[1] == 0x50 && response[2] == 0x32)
                {
                    Common.pause(100);
                    ret = IDTechComm.sendCommand(request, ref response, true, "");
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                    if (response[0] == 0x15)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), "");
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                }
                else
                {
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    return;
                }
            }
            request[1] = 0x01;
            Array.Copy(firmwareFile, offset, request, 5, 256);
            offset += 256;
            ret = IDTechComm.sendCommand(request, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                return;
            }
            if (response[0] == 0x15)
            {
                if (response[1] == 0x50 && response[2] == 0x32)
                {
                    Common.pause(100);
                    ret = IDTechComm.sendCommand(request, ref response, true, "");
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                    if (response[0] == 0x15)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                }
                else
                {
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    return;
                }
            }
            // From here segments holds the data block size in bytes, and offset and addr advance
            // by it each packet.
            segments = firmwareFile[15] * 256;
            int addr = (firmwareFile[18] * 16777216) + (firmwareFile[19] * 65536) + (firmwareFile[20] * 256) + firmwareFile[21];
            for (int i = 0; i < totalPackets; i++)
            {
                data[2] = firmwareFile[17];
                data[3] = firmwareFile[16];
                if (comm != null)
                {
                    comm.firmwareUpdate = true;
                }
                packet[0] = 0x42;
                packet[1] = (byte)(addr & 0xff);
                packet[2] = (byte)((addr >> 8) & 0xff);
                packet[3] = (byte)((addr >> 16) & 0xff);
                packet[4] = (byte)(addr & 0xff);
                // Copies the next segments-sized block from the image behind the marker and
                // address bytes.
                Array.Copy(firmwareFile, offset, packet, 5, segments);
                ret = IDTechComm.sendCommand(packet, ref response, true, "");
                // Up to three sends per packet: VALUE_NOT_FOUND triggers a USB bus reset and a
                // resend; if the result is still not SUCCESS the bus is reset again and the packet
                // sent once more, with the 50 32 retry rule applied to that reply.
                if (ret == RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND)
                {
                    IDTechComm.forceResetUSBBus();
                    ret = IDTechComm.sendCommand(packet, ref response, true, "");
                }
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    ret = IDTechComm.sendCommand(packet, ref response, true, "");
                    if (response[0] == 0x15)
                    {
                        if (response[1] == 0x50 && response[2] == 0x32)
                        {
                            Common.pause(100);
                            ret = IDTechComm.sendCommand(packet, ref response, true, "");
                            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                            {
                                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                                if (comm != null)
                                {
                                    comm.firmwareUpdate = false;
                                }
                                return;
                            }
                            if (response[0] == 0x15)
                            {
                                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                                if (comm != null)
                                {
                                    comm.firmwareUpdate = false;
                                }
                                return;
                            }
                        }
                        else
                        {
                            IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                            if (comm != null)
                            {
                                comm.firmwareUpdate = false;
                            }
                            return;
                        }
                    }
                }
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    return;
                }
                if (response[0] == 0x15)
                {
                    if (response[1] == 0x50 && response[2] == 0x32)
                    {
                        Common.pause(100);
                        ret = IDTechComm.sendCommand(packet, ref response, true, "");
                        if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                        {
                            IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, ip);
                            if (comm != null)
                            {
                                comm.firmwareUpdate = false;
                            }
                            return;
                        }
                        if (response[0] == 0x15)
                        {
                            IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                            if (comm != null)
                            {
                                comm.firmwareUpdate = false;
                            }
                            return;
                        }
                    }
                    else
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), ip);
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                }
                // Progress payload bytes 0–1 become the number of packets done, and bytes 2–3 stay
                // the total from file bytes 17 and 16.
                offset += segments;
                addr += segments;
                data[0] = (byte)(((i + 1) >> 8) & 0xff);
                data[1] = (byte)(((i + 1) >> 0) & 0xff);
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, RETURN_CODE.BL_RETURN_CODE_FIRMWARE_TRANSFER_IN_PROGRESS, "");
            }
            // The closing block keeps the 0x42 marker in byte 0 and carries the bytes that follow
            // the last packet.
            request[1] = 0xFF;
            request[2] = 0xFF;
            request[3] = 0xFF;
            request[4] = 0xFF;
            Array.Copy(firmwareFile, offset, request, 5, 256);
            IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, RETURN_CODE.BL_RETURN_CODE_PROCESSING_FIRMWARE, "");
            Common.pause(1000);
            ret = IDTechComm.sendCommand(request, ref response, true, "");
            if (ret == RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND)
            {
                IDTechComm.forceResetUSBBus();
                ret = IDTechComm.sendCommand(packet, ref response, true, "");
            }
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, "");
                if (comm != null)
                {
                    comm.firmwareUpdate = false;
                }
                return;
            }
            if (response[0] == 0x15)
            {
                if (response[1] == 0x50 && response[2] == 0x32)
                {
                    Common.pause(100);
                    ret = IDTechComm.sendCommand(request, ref response, true, "");
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, ret, "");
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                    if (response[0] == 0x15)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), "");
                        if (comm != null)
                        {
                            comm.firmwareUpdate = false;
                        }
                        return;
                    }
                }
                else
                {
                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, (RETURN_CODE)(response[1] * 256 + response[2]), "");
                    if (comm != null)
                    {
                        comm.firmwareUpdate = false;
                    }
                    return;
                }
            }
            // On USB HID the reader is given 6 s and rediscovered before success is reported;
            // other interfaces report success right away.
            if (IDT_Device._connectionType == DEVICE_INTERFACE_Types.INTERFACE_USB_HID)
            {
                Common.pause(6000);
                Profile.closeAllDevices();
                Profile.discoverDevice();
                Common.pause(2000);
                IDT_Device.setDeviceType(dev, inter, prot, "");
            }
            IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, data, RETURN_CODE.RETURN_CODE_SUCCESS, "");
            if (comm != null)
            {
                comm.firmwareUpdate = false;
            }
            return;
        }

        /// <summary>
        /// Runs on the thread-pool task started by the update entry points; firmwareFile must
        /// already hold the image.
        /// </summary>
        private void updateFirmware()
        {
            // Only works for IDG currently.
            updateFirmwareIDG();
        }

        /// <summary>
        /// Entry point for a packet-based firmware update from bytes; same IP and comm resolution
        /// as device_updateFirmwareIP.
        /// </summary>
        public static RETURN_CODE device_updateDeviceFirmware(byte[] firmwareData, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION;
            }
            return classDict(ip)._device_updateDeviceFirmware(firmwareData, ip, comm);
        }

        /// <summary>
        /// Requires at least 10 bytes, copies them into firmwareFile so the caller may reuse its
        /// array, and starts updateFirmware on the thread pool. It returns SUCCESS as soon as the
        /// task is queued; the update's outcome arrives only by callback.
        /// </summary>
        private RETURN_CODE _device_updateDeviceFirmware(byte[] firmwareData, string ip, IDTechComm comm)
        {
            byte[] response = new byte[1];
            byte[] request = new byte[1];
            if (firmwareData == null || firmwareData.Length < 10)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            firmwareFile = new byte[firmwareData.Length];
            Array.Copy(firmwareData, firmwareFile, firmwareFile.Length);
            fwComm = comm;
            Task.Factory.StartNew(() =>
            {
                updateFirmware();
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            return RETURN_CODE.RETURN_CODE_SUCCESS;
        }




        /// <summary>
        /// Same IP and comm resolution as the other update entry points, then delegates to the
        /// instance kept for that IP.
        /// </summary>
        public static RETURN_CODE device_updateFirmware(byte[] firmwareData, string firmwareName, int encryptionType, byte[] keyBlob, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION;
            }
            return classDict(ip)._device_updateFirmware(firmwareData, firmwareName, encryptionType, keyBlob, ip, comm);
        }

        /// <summary>
        /// Runs a command on the given comm with a 3000 ms timeout and, if the reply starts with
        /// 0x06, copies the image and starts updateFirmware in the background, returning the
        /// command's code. A 0x15 reply of 3 or 6 bytes returns the device code from bytes 1–2.
        /// </summary>
        private RETURN_CODE _device_updateFirmware(byte[] firmwareData, string firmwareName, int encryptionType, byte[] keyBlob, string ip, IDTechComm comm)
        {
            byte[] response = new byte[1];
            byte[] cmd = new byte[1];
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = comm.executeCommand(cmd, ref response, true, 3000);
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6 || response.Length < 2)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            firmwareFile = new byte[firmwareData.Length];
            Array.Copy(firmwareData, firmwareFile, firmwareFile.Length);
            fwComm = comm;
            Task.Factory.StartNew(() =>
            {
                updateFirmware();
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            return ret;
        }

        /// <summary>
        /// Copies a KSN whose length is reply byte 4, starting at byte 6. For AUGUSTA the low five
        /// bits of byte 7 and bytes 8–9 are read as one 21-bit value and written back into the same
        /// positions, keeping byte 7's top three bits. Example: E5 12 34 gives t = 0x051234 and
        /// byte 7 = 0xE0 | 0x05 = 0xE5.
        /// </summary>
        public static RETURN_CODE device_getSpectrumProKSN(int type, ref byte[] KSN)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true,"");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6 || response.Length < 2)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            KSN = new byte[response[4]];
            if (KSN.Length != 0)
            {
                Array.Copy(response, 6, KSN, 0, KSN.Length);
                if (type == (int)IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA)
                {
                    int t = (KSN[9] | KSN[8] << 8 | (KSN[7] & 0x1F) << 16);
                    KSN[7] = (byte)(0xE0 & KSN[7]);
                    KSN[7] |= (byte)((t >> 16) & 0xFF);
                    KSN[8] = (byte)((t >> 8) & 0xFF);
                    KSN[9] = (byte)(t & 0xFF);
                }
            }
            return ret;
        }

        public static RETURN_CODE device_getMAC_KSN(int type, int slot, ref byte[] KSN)
        {
            bool dataKeyRequired = true;
            byte[] response = new byte[1];
            byte[] cmd = new byte[1];
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref response, dataKeyRequired, "");
            return ret;
        }

        public static RETURN_CODE device_getDRS(ref byte[] codeDRS)
        {
            bool dataKeyRequired = true;
            byte[] response = new byte[1];
            byte[] cmd = new byte[1];
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(cmd, ref response, dataKeyRequired, ""); 
            return ret;
        }

        /// <summary>
        /// Reads the AID list with P2 0x03/0x05 (2000 ms). The payload runs from byte 14 (15 after
        /// a 0x33 at byte 8) to the end and is split by Common.processTLVByFFE4 into groups. Each
        /// group with an "unencrypted" map holding 9F06 becomes FF E4 01 &lt;group&gt; 9F 06
        /// &lt;len&gt; &lt;AID&gt;. Example: group 01 and AID A0000000031010 give FF E4 01 01 9F 06
        /// 07 A0 00 00 00 03 10 10. Groups without 9F06 are dropped.
        /// </summary>
        public static RETURN_CODE device_retrieveAIDList(ref byte[][] response)
        {
            byte[] raw = new byte[1];
            byte[] block = new byte[1];
            block = Common.grsiP2Command(0x03, 0x05);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref raw, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (raw.Length == 1 && raw[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (raw.Length > 8 && raw[8] == 0x33)
                i = 1;
            if (raw != null && raw.Length > 12 && raw[11 + i] != 0)
            {
                return Common.getIDGError(raw[9], raw[11 + i]);
            }
            // Everything after the header is taken as TLV, including any trailing bytes of the
            // frame.
            if (!fitsResponse(raw, 14 + i, raw.Length - (14 + i)))
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            byte[] data = new byte[raw.Length - (14 + i)];
            Array.Copy(raw, 14 + i, data, 0, data.Length);
            Dictionary<String, Dictionary<String, String>>[] tlvs = Common.processTLVByFFE4(data);
            response = new byte[0][];
            if (tlvs.Count() > 0)
            {
                response = new byte[tlvs.Count()][];
                int count = 0;
                Dictionary<String, String> tlv = null;
                foreach (Dictionary<String, Dictionary<String, String>> dict in tlvs)
                {
                    if (dict.TryGetValue("unencrypted", out tlv))
                    {
                        String group = null;
                        String aid = null;
                        if (tlv.TryGetValue("9F06", out aid))
                        {
                            tlv.TryGetValue("FFE4", out group);
                            byte[] bb = Common.getByteArray("FFE401" + group + "9F0600" + aid);
                            // The hex string holds 00 at byte 6, which is overwritten here with
                            // the AID's byte length; the FFE4 length is fixed at 01, so the group
                            // value is taken to be one byte.
                            bb[6] = (byte)(aid.Length / 2);
                            response[count++] = bb;
                        }
                    }
                }
                // The array was sized for every group; these copies trim it to the count actually
                // filled so callers see no null entries.
                byte[][] found = new byte[count][];
                for (int j = 0; j < count; j++)
                {
                    found[j] = response[j];
                }
                response = new byte[count][];
                for (int j = 0; j < count; j++)
                {
                    response[j] = found[j];
                }
            }
            return ret;
        }

        public static RETURN_CODE device_selfCheck()
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 3000, "");
            return ret;
        }

        public static RETURN_CODE device_verifyBackdoorKey()
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            return ret;
        }

        /// <summary>
        /// On a reply that starts with 0x06, the device nonce is the 16 bytes starting at byte 8.
        /// </summary>
        public static RETURN_CODE device_getNonce(byte[] hostnonce, ref byte[] devicenonce)
        {
            byte[] res = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref res, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (res[0] != 6 || res.Length < 2)
            {
                if (res.Length == 3 || res.Length == 6)
                {
                    if (res[0] == 0x15)
                    {
                        return (RETURN_CODE)((res[1] << 8) + res[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            devicenonce = new byte[16];
            Array.Copy(res, 8, devicenonce, 0, 16);
            return ret;
        }


        /// <summary>
        /// Fetches url with an HTTP GET through WebClient.DownloadString and returns the body. A
        /// WebException becomes a synthetic JSON failure, {"Result":"FAIL","Error
        /// Code":"&lt;hex&gt;"} with RKI_INTERNAL_RKI_FAILURE in upper-case hex, so callers handle
        /// network errors the same way as server failures. Other exception types propagate.
        /// </summary>
        private static string postURL(string url)
        {
            WebClient wc = new WebClient();
            try
            {
                return wc.DownloadString(url);
            }
            catch (WebException)
            {
                return "{\"Result\":\"FAIL\",\"Error Code\":\"" + ((int)RETURN_CODE.RKI_INTERNAL_RKI_FAILURE).ToString("X") + "\"}";
            }
        }

        /// <summary>
        /// Returns SUCCESS once the symmetric key injection is queued on the thread pool; the
        /// actual result comes through sendRKICallback.
        /// </summary>
        public static RETURN_CODE device_SymmetricRKI()
        {
            Task.Factory.StartNew(() =>
            {
                device_startRKI_Symmetric();
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            return RETURN_CODE.RETURN_CODE_SUCCESS;
        }

        /// <summary>
        /// Legacy key injection, run on the calling thread: reads the serial number and firmware
        /// version, sends both raw replies as hex to the "authorize" service, then three rounds of
        /// sending the service's command to the device and posting the device reply to step1, step2
        /// and step3. A FAIL result at any step returns the service's hex error code as a
        /// RETURN_CODE. inRKI is set only while a service command is on the wire, which switches
        /// device_sendDataCommand_ext to its RKI reply rules.
        /// </summary>
        public static RETURN_CODE device_startRKI()
        {            
            string serial = null;
            byte[] data = null;
            RETURN_CODE ret;
            // A failed read is tried once more before giving up with BL_INVALID_FW_FILE.
            ret = IDT_Device.sharedController.config_getSerialNumber(ref serial);
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                ret = IDT_Device.sharedController.config_getSerialNumber(ref serial);
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    return RETURN_CODE.BL_RETURN_CODE_INVALID_FW_FILE;
                }
            }
            // Uses the raw frame of the serial-number reply, taken from IDTechComm._lastResponse,
            // not the parsed serial string.
            string reply = Common.getHexStringFromBytes(IDTechComm._lastResponse);
            // A reply header ending 0f is rewritten to end 0a and followed by only the next 24 hex
            // characters (12 bytes), so the rest of the frame is not sent to the service.
            if (reply.StartsWith("5669564f7465636832001200000f"))
            {
                reply = "5669564f7465636832001200000a" + reply.Substring(28, 24);
            }
            // serial is reused only as a scratch variable here; the code that follows reads the
            // raw reply frame from IDTechComm._lastResponse.
            ret = device_getFirmwareVersion(ref serial);
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return RETURN_CODE.RETURN_CODE_BL_INVALID_FW_FILE;
            }
            // If frame bytes 14–18 read "Kiosk", they are overwritten in place with "NEO" plus two
            // spaces before the frame is sent as the device type.
            if (IDTechComm._lastResponse != null && IDTechComm._lastResponse.Length > 19
                && IDTechComm._lastResponse[14] == 'K'
                && IDTechComm._lastResponse[15] == 'i'
                && IDTechComm._lastResponse[16] == 'o'
                && IDTechComm._lastResponse[17] == 's'
                && IDTechComm._lastResponse[18] == 'k')
            {
                IDTechComm._lastResponse[14] = (byte)'N';
                IDTechComm._lastResponse[15] = (byte)'E';
                IDTechComm._lastResponse[16] = (byte)'O';
                IDTechComm._lastResponse[17] = (byte)' ';
                IDTechComm._lastResponse[18] = (byte)' ';
            }
            string type = Common.getHexStringFromBytes(IDTechComm._lastResponse);
            // The authorize URL carries the trimmed serial frame and the version frame, both in
            // hex, as path segments.
            string result = postURL(IDT_Device.RKI_LEGACY_URL + "authorize/" 
                + reply + "/" + type);
            string authReturnCode = getJsonValue(result, "Result");
            // Service failures carry a hex error code that is returned directly as a RETURN_CODE;
            // for example "1A" becomes 0x1A.
            if (authReturnCode.ToUpper().StartsWith("FAIL"))
            {
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(result, "Error Code"), 16);
            }
            IDTechComm.inRKI = true;
            string command = getJsonValue(result, "Command");
            // A leading "06" is cut from the service's command hex before it is sent.
            if (command.StartsWith("06"))
            {
                command = command.Substring(2);
            }
            ret = device_sendDataCommand(command, false, ref data);
            IDTechComm.inRKI = false;
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            // Each step posts the device's raw reply frame back, not a parsed response.
            string returnCommand1 = Common.getHexStringFromBytes(IDTechComm._lastResponse);    // Reply Message 1
            result = postURL(IDT_Device.RKI_LEGACY_URL + "step1/" + returnCommand1);
            string returnCode = getJsonValue(result, "Result");
            if (returnCode.ToUpper().StartsWith("FAIL"))
            {
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(result, "Error Code"), 16);
            }
            IDTechComm.inRKI = true;
            command = getJsonValue(result, "Command4");
            if (command.StartsWith("06"))
            {
                command = command.Substring(2);
            }
            ret = device_sendDataCommand(command, false, ref data);
            IDTechComm.inRKI = false;
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            string returnCommand2 = Common.getHexStringFromBytes(IDTechComm._lastResponse);   // Reply Message 2
            // Steps 2 and 3 repeat the serial frame in the URL next to the device reply.
            result = postURL(IDT_Device.RKI_LEGACY_URL + "step2/" + reply + "/" + returnCommand2);
            returnCode = getJsonValue(result, "Result");
            if (returnCode.ToUpper().StartsWith("FAIL"))
            {
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(result, "Error Code"), 16);
            }
            IDTechComm.inRKI = true;
            command = getJsonValue(result, "Command5");
            if (command.StartsWith("06"))
            {
                command = command.Substring(2);
            }
            // Step 3 sends Command5 with an 8000 ms timeout; the earlier steps use the default
            // timeout.
            ret = device_sendDataCommand_ext(command, false, ref data, 8000, false);
            IDTechComm.inRKI = false;
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            string returnCommand3 = Common.getHexStringFromBytes(IDTechComm._lastResponse);
            result = postURL(IDT_Device.RKI_LEGACY_URL + "step3/" + reply + "/" + returnCommand3);
            returnCode = getJsonValue(result, "Result");
            if (returnCode.ToUpper().StartsWith("FAIL"))
            {
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(result, "Error Code"), 16);
            }
            return RETURN_CODE.RETURN_CODE_SUCCESS;
        }

        /// <summary>
        /// Expects a reply that starts with 0x06 and is at least 7 bytes; the status is the six
        /// bytes from byte 6.
        /// </summary>
        public static RETURN_CODE device_pollCardReader(ref byte[] status)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6 || response.Length < 7)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            status = new byte[6];
            Array.Copy(response, 6, status, 0, 6);
            return ret;
        }

        /// <summary>
        /// The reply after its first byte is returned as text only when exactly four bytes remain;
        /// any other length gives an empty string with a SUCCESS code. Example: 06 33 2E 37 30
        /// gives "3.70".
        /// </summary>
        public static RETURN_CODE device_getBatteryVoltage(ref string voltage)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6 || response.Length < 2)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            byte[] data = new byte[response.Length - 1];
            for (int i = 0; i < response.Length - 1; i++)
            {
                data[i] = response[i + 1];
            }
            if (data.Length == 4)
            {
                voltage = Encoding.UTF8.GetString(data);
            }
            else
            {
                voltage = "";
            }
            return ret;
        }

        /// <summary>
        /// Six date-time bytes are copied from byte 5 of a reply that starts with 0x06.
        /// </summary>
        public static RETURN_CODE device_getDateTime(ref byte[] dateTime)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            dateTime = new byte[6];
            Array.Copy(response, 5, dateTime, 0, 6);
            return ret;
        }

        public static RETURN_CODE device_setDateTime()
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            return ret;
        }

        /// <summary>
        /// Waits for an inserted card to be removed, driven by IDT_Device._ledStatus: 0 returns at
        /// once, 1 switches the ICC LED to mode 2 with a 500 ms interval and moves to 2, and while
        /// it is 2 the reader status is polled every 500 ms. When the status reads 0 the LED is
        /// turned off, the state returns to 0 and an EMVREMOVECARD notification is sent, which ends
        /// the loop. Another thread changing _ledStatus also ends it.
        /// </summary>
        public static void device_listenForCardRemoval()
        {
            byte t = 0;
            if (IDT_Device._ledStatus == 0)
            {
                return;
            }
            Common.pause(500);
            if (IDT_Device._ledStatus == 1)
            {
                device_controlLED_ICC(2, 500);
                IDT_Device._ledStatus = 2;
            }
            while (IDT_Device._ledStatus == 2)
            {
                // icc_getICCReaderStatus writes its status into t; a status of 0 is taken as the
                // card having been removed.
                IDT_Device.sharedController.icc_getICCReaderStatus(ref t);
                if (t == 0)
                {
                    device_controlLED_ICC(0, 0);
                    IDT_Device._ledStatus = 0;
                    IDTTransactionData data = new IDTTransactionData();
                    data.Notification = EVENT_NOTIFICATION_Types.EVENT_NOTIFICATION_EMVREMOVECARD;
                    IDT_Device.sendCallback(DeviceState.DeviceNotification, null, data, null, RETURN_CODE.RETURN_CODE_SUCCESS, "");
                    Common.pause(50);
                }
                Common.pause(500);
            }
        }

        /// <summary>
        /// Sends P2 0x18/0x01; a status byte of 0 or the character 'c' counts as a live device,
        /// anything else is UNABLE_TO_PROCESS.
        /// </summary>
        public static RETURN_CODE device_pingDevice()
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            block = Common.grsiP2Command(0x18, 0x01);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            // 'c' is compared by its character code, 0x63.
            if (response[11 + i] == (int)RETURN_CODE.RETURN_CODE_SUCCESS || response[11 + i] == 'c')
            {
                ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            else
            {
                ret = RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Sends P2 0x0A/0x02 with the LED index and control byte. While the comm is listening for
        /// EMV the command is slipped into that session with insertCommand instead of a separate
        /// sendCommand.
        /// </summary>
        public static RETURN_CODE device_controlLED(byte indexLED, byte control, int intervalOn = 500, int intervalOff = 500)
        {
            byte[] data = new byte[] { indexLED, control };
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            block = Common.grsiP2Command(0x0A, 0x02, data);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").isListeningForEMV())
            {
                ret = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(block, ref response, true);
            }
            else
            {
                ret = IDTechComm.sendCommand(block, ref response, true, "");
            }
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            return ret;
        }

        public static RETURN_CODE device_controlIndicator(int indicator, bool enable)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }

            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            return ret;
        }

        public static RETURN_CODE device_deleteFile(string filename)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }

            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            return ret;
        }

        public static RETURN_CODE device_deleteDirectory(string filename)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }

            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            return ret;
        }

        /// <summary>
        /// A null directory name is treated as empty. An empty payload returns the text "{EMPTY}";
        /// otherwise the big-endian length at bytes 12–13 selects the ASCII listing from byte 14,
        /// with trailing NUL characters trimmed.
        /// </summary>
        public static RETURN_CODE device_listDirectory(string directoryName, bool recursive, bool onSD, ref string directory)
        {
            if (directoryName == null)
            {
                directoryName = "";
            }
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            byte[] data = new byte[(response[12 + i] * 256) + response[13 + i]];
            if (data.Length == 0)
            {
                directory = "{EMPTY}";
                return ret;
            }
            Array.Copy(response, 14 + i, data, 0, data.Length);
            // TrimEnd removes only trailing NUL characters; embedded ones stay in the text.
            directory = Encoding.ASCII.GetString(data).TrimEnd(new char[] { '\0' });
            return ret;
        }

        public static RETURN_CODE device_createDirectory(string directoryName)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }

            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            return ret;
        }

        /// <summary>
        /// Sends _fileName and _file in 2000-byte chunks with P2 0x83/0x24 after an opening
        /// command, reporting through sendFileTransferCallback. Each chunk is prefixed with the
        /// name, the decimal file size and a flag, each followed by a NUL; the flag is "1" on the
        /// last chunk. Example: 4500 bytes go as 2000, 2000 and 500 with flags 0, 0 and 1.
        /// fileTransfer is raised on the comm for the run and lowered on each exit.
        /// </summary>
        private static void transferFile()
        {
            IDTechComm comm = IDTechComm.currentComm("");
            int packetLength = 2000;
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            int offset = 0;
            byte[] prefix = null;
            byte[] data = null;
            string len = null;
            // Chunk total for progress uses integer division: 4500 bytes give 2.
            int total = _file.Length / packetLength;
            // Progress payload: bytes 0–2 the current step and bytes 3–5 the total, both
            // big-endian 24-bit.
            byte[] ret = new byte[] { 0, 0, 0, (byte)((total >> 16) & 0xff), (byte)((total >> 8) & 0xff), (byte)((total >> 0) & 0xff) };
            int i = 0;
            if (comm != null)
            {
                comm.fileTransfer = true;
            }
            if (block.Length < 2)
            {
                if (comm != null)
                {
                    comm.fileTransfer = false;
                }
                IDT_Device.sendFileTransferCallback(comm.getDeviceType(), ret, RETURN_CODE.RETURN_CODE_COMMAND_INVALID, comm.getIP());
                return;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (rc != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                if (comm != null)
                {
                    comm.fileTransfer = false;
                }
                IDT_Device.sendFileTransferCallback(comm.getDeviceType(), ret, rc, comm.getIP());
                return;
            }
            int idx = 0;
            if (response.Length > 8 && response[8] == 0x33)
                idx = 1;
            if (response[11 + idx] != 0)
            {
                if (comm != null)
                {
                    comm.fileTransfer = false;
                }
                IDT_Device.sendFileTransferCallback(comm.getDeviceType(), ret, Common.getIDGError(response[9], response[11 + idx]), comm.getIP());
                return;
            }
            i++;
            ret[2] = 0x01;
            IDT_Device.sendFileTransferCallback(comm.getDeviceType(), ret, RETURN_CODE.BL_RETURN_CODE_TRANSFER_IN_PROGRESS, comm.getIP());
            bool largePacket = false;


            int size = _file.Length;

            if (offset > 0)
            {
                do
                {
                    len = "1";
                    // largePacket marks the final chunk: it starts true and drops to false while
                    // more than 2000 bytes remain, and the loop ends after the chunk that left it
                    // true.
                    largePacket = true;
                    if (_file.Length - offset > packetLength)
                    {
                        len = "0";
                        largePacket = false;
                    }
                    // Prefix example: name "a.bin", size 4500 and a middle chunk give
                    // "a.bin\04500\00\0" followed by 2000 data bytes.
                    prefix = Common.EncodeStringToBytes(_fileName + "\0" + Convert.ToString(_file.Length) + "\0" + len + "\0");
                    data = null;
                    if (_file.Length - offset > packetLength)
                    {
                        data = new byte[prefix.Length + packetLength];
                        Array.Copy(prefix, data, prefix.Length);
                        Array.Copy(_file, offset, data, prefix.Length, packetLength);
                        offset += packetLength;
                    }
                    else
                    {
                        data = new byte[prefix.Length + _file.Length - offset];
                        Array.Copy(prefix, data, prefix.Length);
                        Array.Copy(_file, offset, data, prefix.Length, _file.Length - offset);
                        // offset becomes -1 after the last chunk; the loop stops on largePacket,
                        // not on offset.
                        offset = -1;
                    }
                    block = Common.grsiP2Command(0x83, 0x24, data);
                    rc = IDTechComm.sendCommand(block, ref response, true, 2000, "");
                    if (rc != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        if (comm != null)
                        {
                            comm.fileTransfer = false;
                        }
                        IDT_Device.sendFileTransferCallback(comm.getDeviceType(), ret, rc, comm.getIP());
                        return;
                    }
                    if (response[11 + idx] != 0)
                    {
                        if (comm != null)
                        {
                            comm.fileTransfer = false;
                        }
                        IDT_Device.sendFileTransferCallback(comm.getDeviceType(), ret, Common.getIDGError(response[9], response[11 + idx]), comm.getIP());
                        return;
                    }
                    i++;
                    ret[0] = (byte)((i >> 16) & 0xff);
                    ret[1] = (byte)((i >> 8) & 0xff);
                    ret[2] = (byte)((i >> 0) & 0xff);
                    IDT_Device.sendFileTransferCallback(comm.getDeviceType(), ret, RETURN_CODE.BL_RETURN_CODE_FIRMWARE_TRANSFER_IN_PROGRESS, comm.getIP());
                } while (!largePacket);
            }
            i++;
            ret[0] = (byte)((i >> 16) & 0xff);
            ret[1] = (byte)((i >> 8) & 0xff);
            ret[2] = (byte)((i >> 0) & 0xff);
            IDT_Device.sendFileTransferCallback(comm.getDeviceType(), ret, RETURN_CODE.BL_RETURN_CODE_TRANSFER_FINISHED, comm.getIP());
            if (comm != null)
            {
                comm.fileTransfer = false;
            }
            return;
        }

        /// <summary>
        /// Rejects a null or empty name and a null or empty file with INVALID_INPUT before anything
        /// else.
        /// </summary>
        public static RETURN_CODE device_transferFile(string fileName, byte[] file)
        {
            if (fileName == null)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (fileName.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (file == null)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (file.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
        }

        /// <summary>
        /// The payload holds two NUL-terminated decimal strings, free space then used space. After
        /// the first string i is the index of its last character, so i + 2 skips that character and
        /// the NUL. Example: "1024\0512\0" gives free 1024 and used 512. Convert.ToInt32 throws
        /// FormatException for an empty or non-numeric string.
        /// </summary>
        public static RETURN_CODE device_getDriveFreeSpace(ref int free, ref int used)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int j = 0;
            if (response.Length > 8 && response[8] == 0x33)
                j = 1;
            if (response != null && response.Length > 12 && response[11 + j] != 0)
            {
                return Common.getIDGError(response[9], response[11 + j]);
            }
            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            byte[] data = new byte[(response[12 + j] * 256) + response[13 + j]];
            Array.Copy(response, 14 + j, data, 0, data.Length);
            string s = "";
            int i = 0;
            for (int k = 0; k < data.Length; k++)
            {
                if (data[k] == 0)
                {
                    break;
                }
                s += ((char)data[k]);
                i = k;
            }
            free = Convert.ToInt32(s);
            i += 2;
            s = "";
            for (int m = i; m < data.Length; m++)
            {
                if (data[m] == 0)
                {
                    break;
                }
                s += ((char)data[m]);
            }
            used = Convert.ToInt32(s);
            return ret;
        }

        public static RETURN_CODE device_setBuzzerLED(byte buzzer, byte led, bool ledON)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int j = 0;
            if (response.Length > 8 && response[8] == 0x33)
                j = 1;
            if (response != null && response.Length > 12 && response[11 + j] != 0)
            {
                return Common.getIDGError(response[9], response[11 + j]);
            }
            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            return ret;
        }

        public static RETURN_CODE device_buzzer()
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            block = Common.grsiP2Command(0xF0, 0xFE);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int j = 0;
            if (response.Length > 8 && response[8] == 0x33)
                j = 1;
            if (response != null && response.Length > 12 && response[11 + j] != 0)
            {
                return Common.getIDGError(response[9], response[11 + j]);
            }
            return ret;
        }

        public static RETURN_CODE device_lowPowerMode(bool stopMode, bool wakeOnTrans)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int j = 0;
            if (response.Length > 8 && response[8] == 0x33)
                j = 1;
            if (response != null && response.Length > 12 && response[11 + j] != 0)
            {
                return Common.getIDGError(response[9], response[11 + j]);
            }
            return ret;
        }

        /// <summary>
        /// Sends P2 0x01/0x02 with the caller's bytes as data and a 2000 ms timeout.
        /// </summary>
        public static RETURN_CODE device_controlUserInterface(byte[] values)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            block = Common.grsiP2Command(0x01, 0x02, values);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, 2000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            int j = 0;
            if (response.Length > 8 && response[8] == 0x33)
                j = 1;
            if (response != null && response.Length > 12 && response[11 + j] != 0)
            {
                return Common.getIDGError(response[9], response[11 + j]);
            }
            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            return ret;
        }

        /// <summary>
        /// A timeout of 0 selects the default timeout, and the reply is awaited.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response)
        {
            return device_sendVivoCommandP2_ext(command, subCommand, data, ref response, 0, false);
        }

        /// <summary>
        /// Sends a P2 command with optional data and returns the payload. A null or empty data
        /// array sends no payload. The reply is stored in the data parameter, a local copy of the
        /// caller's reference. With noResponse set, IDTechComm.noResponse is called first and
        /// SUCCESS is returned whatever the send reports. response is replaced only when the reply
        /// is longer than 16 bytes, and then excludes the last two bytes: a 20-byte reply gives
        /// bytes 14–17.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse)
        {
            byte[] block = new byte[1];
            if (data != null)
            {
                if (data.Length != 0)
                {
                    block = Common.grsiP2Command(command, subCommand, data);
                }
                else
                {
                    block = Common.grsiP2Command(command, subCommand);
                }
            }
            else
            {
                block = Common.grsiP2Command(command, subCommand);
            }
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            if (noResponse)
            {
                IDTechComm.noResponse("");
            }
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            // A timeout above 0 is passed as an explicit wait; 0 or less uses the default.
            if (timeout > 0)
            {
                ret = IDTechComm.sendCommand(block, ref data, true, timeout, "");
            }
            else
            { 
                ret = IDTechComm.sendCommand(block, ref data, true, "");
            }
            if (noResponse)
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (data.Length == 1 && data[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int j = 0;
            if (data.Length > 8 && data[8] == 0x33)
                j = 1;
            if (data != null && data.Length > 12 && data[11 + j] != 0)
            {
                return Common.getIDGError(data[9], data[11 + j]);
            }
            if (data.Length > 16)
            {
                response = new byte[data.Length - (16 + j)];
                Array.Copy(data, 14 + j, response, 0, response.Length);
            }
            return ret;
        }

        public static RETURN_CODE device_sendVivoCommandP3(byte command, byte subCommand, byte[] data, ref byte[] response)
        {
            return device_sendVivoCommandP3_ext(command, subCommand, data, ref response, 0, false);
        }

        /// <summary>
        /// P3 variant: builds the frame with Common.grsiP3Command and accepts two reply shapes. A
        /// reply starting 0x06 or 0x15 returns everything after that byte, and a 0x15 reply longer
        /// than two bytes returns bytes 1–2 as the code, e.g. 15 01 02 gives 0x0102. Any other
        /// reply is parsed as an IDG frame and returns everything from byte 14 (15 after a 0x33 at
        /// byte 8) to the end, unlike the P2 variant, which drops the last two bytes.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP3_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse)
        {
            byte[] block = new byte[1];
            if (data != null)
            {
                if (data.Length != 0)
                {
                    block = Common.grsiP3Command(command, subCommand, data);
                }
                else
                {
                    block = Common.grsiP3Command(command, subCommand);
                }
            }
            else
            {
                block = Common.grsiP3Command(command, subCommand);
            }
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            if (noResponse)
            {
                IDTechComm.noResponse("");
            }
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (timeout > 0)
            {
                ret = IDTechComm.sendCommand(block, ref data, true, timeout, "");
            }
            else
            { 
                ret = IDTechComm.sendCommand(block, ref data, true, "");
            }
            if (noResponse)
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            // A null reply is reported as EMPTY_DATA rather than dereferenced.
            if (data == null)
            {
                return RETURN_CODE.RETURN_CODE_EMPTY_DATA;
            }
            if (data.Length != 0 && (data[0] == 0x06 || data[0] == 0x15))
            {
                if (data.Length > 1)
                {
                    response = new byte[data.Length - 1];
                    Array.Copy(data, 1, response, 0, response.Length);
                }
                if (data.Length > 2 && data[0] == 0x15)
                {
                    return (RETURN_CODE)((data[1] << 8) + data[2]);
                }
                return ret;
            }
            if (data.Length == 1 && data[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int j = 0;
            if (data.Length > 8 && data[8] == 0x33)
                j = 1;
            if (data != null && data.Length > 12 && data[11 + j] != 0)
            {
                return Common.getIDGError(data[9], data[11 + j]);
            }
            if (!fitsResponse(data, 14 + j, data.Length - (14 + j)))
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            response = new byte[data.Length - (14 + j)];
            Array.Copy(data, 14 + j, response, 0, response.Length);
            return ret;
        }

        public static RETURN_CODE device_controlBeeperEnable(bool turnOn)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            return ret;
        }

        /// <summary>
        /// frequency must lie in 1000–20000 and duration in 1–65525; out-of-range values return
        /// INVALID_ARGUMENT before any command work.
        /// </summary>
        public static RETURN_CODE device_controlBeep(int index, int frequency, int duration)
        {
            if (frequency < 1000 || frequency > 20000)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENT;
            }
            if (duration < 1 || duration > 65525)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENT;
            }
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            // While an EMV session is listening, the command is inserted into it instead of being
            // sent separately.
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").isListeningForEMV())
            {
                ret = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(block, ref response, true);
            }
            else
            {
                ret = IDTechComm.sendCommand(block, ref response, true, "");
            }
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            return ret;
        }

        public static RETURN_CODE device_controlLED_ICC(int controlMode, int interval)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").isListeningForEMV())
            {
                ret = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(block, ref response, true);
            }
            else
            {
                ret = IDTechComm.sendCommand(block, ref response, true, "");
            }
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            return ret;
        }

        /// <summary>
        /// Copies six status bytes from byte 1 of a reply that starts with 0x06; status byte 3
        /// equal to 1 sets IDT_Device.isCheckDataKeyExist and any other value clears it.
        /// </summary>
        public static RETURN_CODE device_getKeyStatus(ref byte[] status)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            status = new byte[6];
            Array.Copy(response, 1, status, 0, 6);
            if(status[3] == 1)
            {
                 IDT_Device.isCheckDataKeyExist = true;
            }
            else
            {
                IDT_Device.isCheckDataKeyExist = false;
            }
            return ret;
        }

        /// <summary>
        /// Returns the reply after its first byte and scans it as a little-endian 16-bit entry
        /// count followed by 4-byte entries. An entry whose first byte is 0x05 and whose next two
        /// bytes read 0x0010 little-endian sets isCheckDataKeyExist from its fourth byte (1 sets,
        /// other values clear). Example: 02 00 | 05 10 00 01 | ... sets the flag. A later matching
        /// entry overrides an earlier one.
        /// </summary>
        public static RETURN_CODE device_getKeyStatus_new(ref byte[] status)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }

            status = new byte[response.Length-1];
            Array.Copy(response, 1, status, 0, response.Length - 1);
            short keyCount = status[1];
            // Entry count is little-endian: 02 00 gives 2.
            keyCount = (short)(keyCount << 8 & 0xff00 | status[0]);
            for (int i = 0; i < keyCount; i++)
            {
                // Each entry is 4 bytes starting at byte 2, so entry n begins at 2 + 4n.
                if (status[2 + i * 4] == 0x05 && (short)(status[2 + i * 4 + 2] << 8 & 0xff00 | status[2 + i * 4 + 1]) == 0x10)
                {
                    if (status[2 + i * 4 + 3] == 1)
                    {
                        IDT_Device.isCheckDataKeyExist = true;
                    }
                    else
                    {
                        IDT_Device.isCheckDataKeyExist = false;
                    }
                }
            }
            return ret;
        }

        public static RETURN_CODE device_enterStopMode()
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            return ret;
        }

        public static RETURN_CODE device_setSleepModeTime(int time)
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                    {
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            return ret;
        }

        /// <summary>
        /// Sends P2 0x77/0x05 and maps the reply status.
        /// </summary>
        public static RETURN_CODE device_rebootDevice()
        {
            byte[] response = new byte[1];
            byte[] block = new byte[1];
            block = Common.grsiP2Command(0x77, 0x05, null);
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response, true, "");
            if (response.Length == 1 && response[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int i = 0;
            if (response.Length > 8 && response[8] == 0x33)
                i = 1;
            if (response != null && response.Length > 12 && response[11 + i] != 0)
            {
                return Common.getIDGError(response[9], response[11 + i]);
            }
            return ret;
        }

        /// <summary>
        /// Default-timeout form that waits for a reply.
        /// </summary>
        public static RETURN_CODE device_sendDataCommand(string cmd, bool calcLRC, ref byte[] response)
        {
            return device_sendDataCommand_ext(cmd, calcLRC, ref response, 0, false);
        }

        /// <summary>
        /// protocol 0–4 is accepted; 1 wraps cmd with Common.makeCommand, 2 with
        /// Common.makeCommandITP, and 0, 3 and 4 send the hex as given. calcLRC is passed as false
        /// on this path.
        /// </summary>
        public static RETURN_CODE device_sendRawCommand(string cmd, int protocol, ref byte[] response, int timeout, bool noResponse)
        { 
            if (protocol < 0 || protocol > 4)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (protocol == 1)
            { 
                cmd = Common.getHexStringFromBytes(Common.makeCommand(cmd));
            }
            if (protocol == 2)
            {
                cmd = Common.getHexStringFromBytes(Common.makeCommandITP(cmd));
            }
            return device_sendDataCommand_ext(cmd, false, ref response, timeout, noResponse);
        }

        /// <summary>
        /// Sends a hex string as raw bytes and returns the whole reply. calcLRC is passed to
        /// sendCommand as its dataKeyRequired argument. With noResponse set, SUCCESS is returned
        /// without reading a reply. While IDTechComm.inRKI is set the reply is judged by legacy RKI
        /// rules and response is left unchanged; otherwise the IDG status rules apply and response
        /// is set to the full reply only on success.
        /// </summary>
        public static RETURN_CODE device_sendDataCommand_ext(string cmd, bool calcLRC, ref byte[] response, int timeout, bool noResponse)
        {
            byte[] reply = new byte[1];
            byte[] block = new byte[1];
            bool dataKeyRequired = calcLRC;
            if (cmd == null || cmd.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            // Common.getByteArray turns the hex text into bytes; an empty result is rejected.
            block = Common.getByteArray(cmd);
            if (block.Length < 1)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            if (noResponse)
            {
                IDTechComm.noResponse("");
            }
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (timeout > 0)
            {
                ret = IDTechComm.sendCommand(block, ref reply, dataKeyRequired, timeout, "");
            }
            else
            {
                ret = IDTechComm.sendCommand(block, ref reply, dataKeyRequired, "");
            }
            if (noResponse)
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            // RKI reply rules: a 3-byte reply starting 0x15 gives its code from bytes 1–2;
            // otherwise byte 3 must be 0x06. A 6-byte reply with 0x15 at byte 3 gives the code
            // from bytes 4–5, e.g. xx xx xx 15 12 34 gives 0x1234; a 2-byte 0x15 reply gives
            // 0xBB00 plus byte 1.
            if (IDTechComm.inRKI)
            {
                if (reply.Length == 3 && reply[0] == 0x15)
                {
                    return (RETURN_CODE)((reply[1] << 8) + reply[2]);
                }
                else if (reply.Length < 4 || reply[3] != 0x06)
                {
                    if (reply.Length == 6)
                    {
                        if (reply[3] == 0x15)
                        {
                            return (RETURN_CODE)((reply[4] << 8) + reply[5]);
                        }
                    }
                    if (reply.Length == 2 && reply[0] == 0x15)
                    {
                        return (RETURN_CODE)(0xBB00 + reply[1]);
                    }
                    return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                }
                return ret;
            }
            // Outside RKI the single zero byte means no reply, and a non-zero status beyond byte
            // 12 is mapped by getIDGError.
            if (reply.Length == 1 && reply[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND;
            }
            int j = 0;
            if (reply.Length > 8 && reply[8] == 0x33)
                j = 1;
            if (reply != null && reply.Length > 12 && reply[11 + j] != 0)
            {
                return Common.getIDGError(reply[9], reply[11 + j]);
            }
            ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            response = reply;
            return ret;
        }

        public static RETURN_CODE device_sendMacDataCommand(byte taskID, byte[] functionID, byte[] data, bool macData, ref byte[] response)
        {
            byte[] response2 = new byte[1];
            byte[] block = new byte[1];
            byte[] cmd = new byte[2 + functionID.Length];
            cmd[0] = taskID;
            cmd[1] = 0x46;
            Array.Copy(functionID, 0, cmd, 2, functionID.Length);
            bool dataKeyRequired = true;
            if (block.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(block, ref response2, dataKeyRequired,  10000, "");
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return ret;
            }
            // NAK replies map the same way as in device_sendBeep; an accepted reply is returned
            // whole, acknowledgement byte included.
            if (response2[0] != 6)
            {
                if (response2.Length == 3 || response2.Length == 6)
                {
                    if (response2[0] == 0x15)
                    {
                        return (RETURN_CODE)((response2[1] << 8) + response2[2]);
                    }
                }
                if (response2.Length == 2 && response2[0] == 0x15)
                {
                    return (RETURN_CODE)(0xBB00 + response2[1]);
                }
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
            response = response2;
            return ret;
        }

        /// <summary>
        /// timeout must be 1–255; the call is handed to ctls_activateTransaction with its last flag
        /// false.
        /// </summary>
        public static RETURN_CODE device_activateTransaction(int timeout, byte[] tags, byte[] options)
        {
            if (timeout < 1 || timeout > 255)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }

            return IDT_Device.sharedController.ctls_activateTransaction(timeout, tags, false);
        }

        /// <summary>
        /// Amounts must lie between 0 and 9,999,999,999.99 and timeout in 1–255; the request is
        /// passed to ctls_startTransaction with its last flag false.
        /// </summary>
        public static RETURN_CODE device_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, byte[] options)
        {
            if (amount < 0.0f || amount > 9999999999.99)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (amtOther < 0.0f || amtOther > 9999999999.99)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (timeout < 1 || timeout > 255)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }

            return IDT_Device.sharedController.ctls_startTransaction(amount, amtOther, exponent, type, timeout, tags, false);
        }

        public static RETURN_CODE device_calibrateParameters(byte delta)
        {
            byte[] request = new byte[1];
            byte[] response = new byte[1] { delta };
            bool dataKeyRequired = false;
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            ret = IDTechComm.sendCommand(request, ref response, dataKeyRequired, 20000, "");
            int idx = 0;
            if (response.Length > 8 && response[8] == 0x33)
                idx = 1;
            // The status is read only when the reply reaches past byte 11 (12 after a 0x33 at byte
            // 8); otherwise the send's own code is returned.
            if (response.Length > 11 + idx && response[11 + idx] != 0)
            {
                return Common.getIDGError(response[9], response[11 + idx]);
            }            
            return ret;
        }    

        public static RETURN_CODE device_disBlueLED()
        {
            byte[] request = new byte[1];
            byte[] response = new byte[1];
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            ret = IDTechComm.sendCommand(request, ref response, true, "");
            int idx = 0;
            if (response.Length > 8 && response[8] == 0x33)
                idx = 1;
            if (response.Length > 11 + idx && response[11 + idx] != 0)
            {
                return Common.getIDGError(response[9], response[11 + idx]);
            }
            return ret;
        }

        public static RETURN_CODE device_enaBlueLED(byte[] dataCmd)
        {
            byte[] request = new byte[1];
            byte[] response = new byte[1];

            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            ret = IDTechComm.sendCommand(request, ref response, true, "");
            int idx = 0;
            if (response.Length > 8 && response[8] == 0x33)
                idx = 1;
            if (response.Length > 11 + idx && response[11 + idx] != 0)
            {
                return Common.getIDGError(response[9], response[11 + idx]);
            }            return ret;
        }

		public static RETURN_CODE device_onYellowLED()
        {
            byte[] request = new byte[1];
            byte[] response = new byte[1];
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            ret = IDTechComm.sendCommand(request, ref response, true, "");
            int idx = 0;
            if (response.Length > 8 && response[8] == 0x33)
                idx = 1;
            if (response.Length > 11 +idx && response[11 + idx] != 0)
            {
                return Common.getIDGError(response[9], response[11 + idx]);
            }
            return ret;
        }

        public static RETURN_CODE device_offYellowLED()
        {
            byte[] request = new byte[1];
            byte[] response = new byte[1];
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            ret = IDTechComm.sendCommand(request, ref response, true, "");
            int idx = 0;
            if (response.Length > 8 && response[8] == 0x33)
                idx = 1;
            if (response.Length > 11 + idx && response[11 + idx] != 0)
            {
                return Common.getIDGError(response[9], response[11 + idx]);
            }            return ret;
        }

        public static RETURN_CODE device_buzzerOnOff()
        {
            byte[] request = new byte[1];
            byte[] response = new byte[1];
            RETURN_CODE ret = RETURN_CODE.RETURN_CODE_SUCCESS;
            if (request.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
            }
            ret = IDTechComm.sendCommand(request, ref response, true, "");
            int idx = 0;
            if (response.Length > 8 && response[8] == 0x33)
                idx = 1;
            if (response.Length > 11 + idx && response[11 + idx] != 0)
            {
                return Common.getIDGError(response[9], response[11 + idx]);
            }            return ret;
        }

        /// <summary>
        /// Cancels both the EMV and the contactless transaction; either success counts as success,
        /// and when both fail the contactless code is returned.
        /// </summary>
        public static RETURN_CODE device_cancelTransaction()
        {
            RETURN_CODE ret = IDT_Device.sharedController.emv_cancelTransaction();
            RETURN_CODE ret2 = IDT_Device.sharedController.ctls_cancelTransaction();
            if (ret == RETURN_CODE.RETURN_CODE_SUCCESS || ret2 == RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return RETURN_CODE.RETURN_CODE_SUCCESS;
            }
            else
            {
                return ret2;
            }
        }

        /// <summary>
        /// Sends the key server's encryption and signing certificates to the reader: over GRSI_P2
        /// through RKI_SendCertificates, over ASCII through ws_sendCertificates with rkiUpdate
        /// lowered for the call. Failures fill responselog with the code in hex and its errorCode
        /// text; any other protocol returns false with the log unchanged.
        /// </summary>
        private static bool RKI_ValidatePEDI(Byte[] rkmsCEK, Byte[] rkmsCSK, ref string responselog)
        {
            byte[] responseSend = null;
            RETURN_CODE ret;
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2)
            {
                //Send PEDI Certificates
                ret = RKI_SendCertificates(rkmsCEK, rkmsCSK, ref responseSend);
                if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    return true;
                }
                else
                {
                    string info = Common.getHexStringFromBytes(responseSend);
                    responselog = "Failed validating RKMS certificates.  " + Environment.NewLine;
                    responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                       Environment.NewLine;
                    return false;
                }
            }
            else if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_ASCII)
            {
                // rkiUpdate is lowered while the device command runs and raised again after, as
                // around the other device calls during key injection.
                IDTechComm comm = IDTechComm.currentComm(IDT_Device._ip);
                if (comm != null)
                {
                    comm.rkiUpdate = false;
                }
                ret = IDT_Device.sharedController.ws_sendCertificates(rkmsCEK, rkmsCSK);
                if (comm != null)
                {
                    comm.rkiUpdate = true;
                }
                if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    return true;
                }
                else
                {
                    responselog = "Failed validating RKMS certificates.  " + Environment.NewLine;
                    responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                       Environment.NewLine;
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Fetches the device nonce with rkiUpdate lowered during the call; only success or failure
        /// is passed back.
        /// </summary>
        private static bool GetNonce(byte[] hostnonce, ref byte[] devicenonce)
        {
            IDTechComm comm = IDTechComm.currentComm(IDT_Device._ip);
            if (comm != null)
            {
                comm.rkiUpdate = false;
            }
            RETURN_CODE ret = IDTech_device.device_getNonce(hostnonce, ref devicenonce);
            if (comm != null)
            {
                comm.rkiUpdate = true;
            }
            if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                return true;
            }
            else
            { 
                return false;
            }
        }

         /// <summary>
         /// Bool wrapper over RKI_KeyRequest that writes a failure text into responselog; an
         /// exception while parsing the reply is caught and logged with its full text instead of
         /// escaping.
         /// </summary>
         private static bool RKI_getKeyRequest(string nonce_rkms, ref byte[] maxkey, ref byte[] sign1, ref byte[] nonce_device, ref string responselog)
         {
             try
             {
                 bool blnRet = false;
                 RETURN_CODE ret = RKI_KeyRequest(nonce_rkms, ref maxkey, ref sign1, ref nonce_device, ref responselog);
                 if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                 {
                     blnRet = true;
                 }
                 else
                 {
                     responselog = "Key request failed.   " + Environment.NewLine;
                     responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                       Environment.NewLine;
                 }
                 return blnRet;
             }
             catch (Exception ex)
             {
                 responselog = "Key request failed.   " + Environment.NewLine;
                 responselog = responselog + "Error: " + ex.ToString();
             }
             return false;
         }

         /// <summary>
         /// Bool wrapper over RKI_SetKeysPKI; the arguments are passed on in the same order, and a
         /// failure replaces responselog with the code and its text.
         /// </summary>
         private static bool RKI_SetKeys(string rkmsKN, string rkmsAP, string rkmsKB, string rkmsKA, string rmksNonce, string rkmsSC, ref string commandstring, ref string responselog)
         {
             bool blnRet = false;
             RETURN_CODE ret = RKI_SetKeysPKI(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rmksNonce, rkmsSC, ref commandstring, ref responselog);
             if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
             {
                 blnRet = true;
             }
             else
             {
                 responselog = "Load Keys failed.   " + Environment.NewLine;
                 responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                   Environment.NewLine;
             }
             return blnRet;
         }

         /// <summary>
         /// Bool wrapper over the six-argument RKI_KeyVerification; on success responselog is
         /// replaced by a fixed success line, so the detailed log from the device step is dropped,
         /// and outputlog is discarded.
         /// </summary>
         private static bool RKI_KeyVerification(string rmksNonce, ref string pedkKV, ref string pedkKA, ref string pedknonce, ref string responselog)
         {
             bool blnRet = false;
             string outputlog = "";
             RETURN_CODE ret = RKI_KeyVerification(rmksNonce, ref pedkKV, ref pedkKA, ref pedknonce, ref responselog, ref outputlog);
             if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
             {
                 responselog = "Load Keys was successful. " + Environment.NewLine;
                 blnRet = true;
             }
             else
             {
                 responselog = "Load Keys failed.   " + Environment.NewLine;
                 responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                   Environment.NewLine;
             }
             return blnRet;
         }

         /// <summary>
         /// Reads the reader's certificate. Over GRSI_P2 it is the payload of 0x92/0x00 with a 30 s
         /// timeout. Otherwise a command built by RKIUtility for "0x76"/"0x32" is sent with a 10 s
         /// timeout; the certificate length is little-endian at bytes 4–5 and the certificate
         /// starts at byte 6. Example: 00 02 at bytes 4–5 gives 512 bytes.
         /// </summary>
         public static RETURN_CODE GetDeviceCert(ref byte[] certCSK)
         {
             byte[] response = new byte[1];
             byte[] data = null;
             int timeout = 30000;
             RETURN_CODE rc;

             DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
             if (protocol != DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2)
             {
                 rc = RETURN_CODE.RETURN_CODE_NO_TRANSACTION;
                 response = new byte[1];
                 RKIUtility.RKI rki = new RKIUtility.RKI();
                 string strHex = "";
                 string[] argString = new string[0];
                 rki.createCommandString(argString, "0x76", "0x32", ref strHex);
                 rc = IDTechComm.sendCommand(Common.getByteArray(strHex), ref response, true, 10000, "");
                 // A 0x15 reply of 3, 6 or 7 bytes turns rc into the device code from bytes 1–2;
                 // the length check below still runs.
                 if (response[0] != 6 || response.Length < 2)
                 {
                     if (response.Length == 3 || response.Length == 6 || response.Length == 7)
                     {
                         if (response[0] == 0x15)
                         {
                             rc = (RETURN_CODE)((response[1] << 8) + response[2]);
                         }
                     }
                 }
                 int certLength = (response != null && response.Length > 5) ? response[4] + (response[5] * 256) : -1;
                 if (!fitsResponse(response, 6, certLength))
                 {
                     // A failed exchange returns its own code; a successful one whose length does
                     // not fit returns UNABLE_TO_PROCESS.
                     return rc != RETURN_CODE.RETURN_CODE_SUCCESS ? rc : RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
                 }
                 certCSK = new byte[certLength];
                 Array.Copy(response, 6, certCSK, 0, certCSK.Length);
             }
             else
             {
                 rc = device_sendVivoCommandP2_ext(0x92, 0x00, data, ref certCSK, timeout, false);
             }
             return rc;
         }
        /// <summary>
        /// PKI key injection run inside one try block, reporting each stage through
        /// sendRKICallback. Order: serial number (two tries), device certificate, key groups from
        /// RKIWeb, then PEDI certificates for a key group, validation on the reader, key request,
        /// PEDK keys from the server, key loading, verification on the reader, and PEDV
        /// confirmation. A PEDV status of "Y" is success; any exception ends in
        /// RKI_INTERNAL_RKI_EXCEPTION.
        /// </summary>
        private static void device_startRKI_PKI()
        {
            try
            {
                string serial = "";
                string responseRKmsg = "";
                string commandstring;
                // The signed-in Windows account name goes to each RKIWeb call along with the
                // serial.
                string windowsUserName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                string hidden = "";
                string log = "";
                string ip = IDT_Device._ip;
                IDTechComm comm = IDTechComm.currentComm(ip);
                IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_LOGIN_STATUS, ip);
                if (comm != null)
                {
                    comm.rkiUpdate = false;
                }
                RETURN_CODE ret = IDT_Device.SharedController.config_getSerialNumber(ref serial);
                if (comm != null)
                {
                    comm.rkiUpdate = true;
                }
                // A failed or empty serial is retried once; a second miss is reported as
                // RKI_INTERNAL_INTERNET_CONNECTION_NEEDED.
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS || serial == null || serial.Length == 0)
                {
                    if (comm != null)
                    {
                        comm.rkiUpdate = false;
                    }
                    ret = IDT_Device.SharedController.config_getSerialNumber(ref serial);
                    if (comm != null)
                    {
                        comm.rkiUpdate = true;
                    }
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS || serial == null || serial.Length == 0)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_INTERNAL_INTERNET_CONNECTION_NEEDED, ip);
                        return;
                    }
                }
                RKIUtility.XML xml = new RKIUtility.XML();
                byte[] inDeviceCert = null;
                ret = GetDeviceCert(ref inDeviceCert);
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS || inDeviceCert == null || inDeviceCert.Length == 0)
                {
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_INTERNAL_RKI_FAILURE, ip);
                    return;
                }
                string[] arrayPEDI_KeyGroup = null;
                // Key groups for this serial come from the RKIWeb service; an empty or missing
                // list is reported as a failure with the service log.
                ret = RKIWeb.API.rki_DeviceKeyGroup(ref arrayPEDI_KeyGroup, serial, windowsUserName, hidden, ref log);
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS || arrayPEDI_KeyGroup == null || arrayPEDI_KeyGroup.Length == 0)
                {
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_RKI_FAILURE, ip);
                    return;
                }
                string PEDI_KeyGroup = "DG-SPROD";
                string responseStatus = "";
                string responseError = "";
                string[] responseErrorList = new string[10];
                string[] responseErrorListDesc = new string[10];
                // Each path through the loop body ends in a return, so the first key group
                // returned by the server decides the outcome.
                foreach (string PEDIKeyGroupItem in arrayPEDI_KeyGroup)
                {
                    PEDI_KeyGroup = PEDIKeyGroupItem;
                    string responsePEDI_CertNumber = "";
                    string responsePEDI_CertCEK = "";
                    string responsePEDI_CertCSK = "";
                    // The device certificate goes to the server, which returns the CSK and CEK
                    // certificates as hex and responsePEDI_CertNumber, used below as the server
                    // nonce for the key request and verification.
                    ret = RKIWeb.API.rki_PEDI(ref inDeviceCert, PEDI_KeyGroup, serial, windowsUserName, hidden, ref responsePEDI_CertCSK, ref responsePEDI_CertCEK, ref responsePEDI_CertNumber, ref log);
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        log = "PEDI command failed. Error Code: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) + Environment.NewLine;
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_RKI_FAILURE, ip);
                        return;
                    }
                    byte[] rkmsCSK = Common.getByteArray(responsePEDI_CertCSK);
                    byte[] rkmsCEK = Common.getByteArray(responsePEDI_CertCEK);
                    // On failure, error descriptions found under errorlist/error in responseRKmsg
                    // are appended to the log in upper case before the failure callback.
                    if (!RKI_ValidatePEDI(rkmsCEK, rkmsCSK, ref log) || responseErrorList.Count() == 0)
                    {
                        if (xml.ParseXMLString(responseRKmsg, "errorlist/error", ref responseErrorList, ref responseErrorListDesc))
                        {
                            for (int i = 0; i < responseErrorList.Length; ++i)
                            {
                                responseError = responseErrorListDesc[i].ToString();
                                log += responseError.ToUpper() + Environment.NewLine;
                            }
                        }
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_RKI_FAILURE, ip);
                        return;
                    }
                    byte[] NonceRkmsHostNonce = Common.getByteArray(responsePEDI_CertNumber);
                    byte[] maxkey = null;
                    byte[] devicenonce = null;
                    // The signature block lands in the static arrayData, which is then sent to the
                    // server as the key request data.
                    if (!RKI_getKeyRequest(responsePEDI_CertNumber, ref maxkey, ref arrayData, ref devicenonce, ref log) || arrayData == null)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_INVALID_KEY_REQUEST_RESPONSE, ip);
                        return;
                    }
                    // The maxkey bytes are turned into hex and then parsed as a decimal number: 01
                    // 00 becomes "0100" and 100. Hex digits A–F make int.Parse throw, which ends
                    // in the exception callback.
                    int len = int.Parse(Common.getHexStringFromBytes(maxkey));
                    responseStatus = Common.getHexStringFromBytes(devicenonce).ToUpper();
                    string retStatus = "";
                    string retPEDK_KN = "";
                    string retPEDK_Signature = "";
                    string retPEDK_KB = "";
                    string retPEDK_KA = "";
                    string retDAname = len.ToString();
                    // responsePEDI_CertNumber is passed by ref, so the value used for key loading
                    // and verification is whatever this call leaves in it.
                    ret = RKIWeb.API.rki_PEDK(PEDI_KeyGroup, retDAname, arrayData, responseStatus, serial, windowsUserName, hidden, ref responseRKmsg,
                      ref retPEDK_KN, ref retPEDK_Signature, ref retPEDK_KB, ref retPEDK_KA, ref retStatus, ref responsePEDI_CertNumber, ref log);
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_INVALID_KEY, ip);
                        return;
                    }
                    //Load Keys - Send PEDK.
                    RKIUtility.RKI rki = new RKIUtility.RKI();
                    // The status code argument is the hex of the single byte 0x59, the string
                    // "59".
                    string retSC = Common.getHexStringFromBytes(new Byte[1] { 0x59 });
                    commandstring = "";
                    if (!RKI_SetKeys(retPEDK_Signature, retPEDK_KN, retPEDK_KA, retPEDK_KB, responsePEDI_CertNumber, retSC, ref commandstring, ref log))
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_INVALID_KEY, ip);
                        return;
                    }
                    commandstring = "";
                    log = "";
                    string retKV = "";
                    string retKey = "";
                    string retNonce = "";
                    if (!RKI_KeyVerification(responsePEDI_CertNumber, ref retKV, ref retKey, ref retNonce, ref log))
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_INVALID_KEY, ip);
                        return;
                    }
                    // The hex fields from key verification go to the server's PEDV check as bytes.
                    byte[] ASN = Common.getByteArray(retKV);
                    byte[] Signature = Common.getByteArray(retKey);
                    string retPEDV_Status = "";
                    byte[] retPEDV_Nonce = Common.getByteArray(retNonce);
                    ret = RKIWeb.API.rki_PEDV(PEDI_KeyGroup, ASN, Signature, retPEDV_Nonce, serial, windowsUserName, hidden, ref retPEDV_Status, ref responseRKmsg, ref log);
                    if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                    {
                        log = "PEDV command failed. Error Code: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) + Environment.NewLine;
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_INVALID_KEY, ip);
                        return;
                    }
                    // Only an exact "Y" from the server counts as success; any other status is
                    // reported as RKI_INTERNAL_INVALID_KEY.
                    if (retPEDV_Status == "Y")
                    {
                        IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_RKI_SUCCESS, ip);
                        return;
                    }
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_INVALID_KEY, ip);
                    return;
                }
            }
            catch
            {
                IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_INTERNAL_RKI_EXCEPTION, IDT_Device._ip);
            }
        }

        /// <summary>
        /// Sends both certificates with P2 0x92/0x01 (30 s). Payload: big-endian CEK length, CEK,
        /// big-endian CSK length, CSK; each must be at least 10 bytes. Example: a 300-byte CEK and
        /// a 280-byte CSK give 01 2C, 300 bytes, 01 18, 280 bytes, 584 bytes in total. On any other
        /// protocol it returns NO_TRANSACTION without sending.
        /// </summary>
        public static RETURN_CODE RKI_SendCertificates(byte[] rkmsCEK, byte[] rkmsCSK, ref byte[] response)
        {

            byte[] requestSend = null;
            byte[] cmd = new byte[1];

            if (rkmsCEK == null)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (rkmsCEK.Length < 10)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (rkmsCSK == null)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (rkmsCSK.Length < 10)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            int ck = rkmsCEK.Length;
            int sk = rkmsCSK.Length;
            requestSend = new byte[4 + ck + sk];
            requestSend[0] = (byte)((ck >> 8) & 0xff);
            requestSend[1] = (byte)((ck >> 0) & 0xff);
            Array.Copy(rkmsCEK, 0, requestSend, 2, ck);
            requestSend[2 + ck] = (byte)((sk >> 8) & 0xff);
            requestSend[3 + ck] = (byte)((sk >> 0) & 0xff);
            Array.Copy(rkmsCSK, 0, requestSend, 4 + ck, sk);
            int timeout = 30000;
            RETURN_CODE rc;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            if (protocol != DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2)
            {
                rc = RETURN_CODE.RETURN_CODE_NO_TRANSACTION;
            }
            else
            {
                rc = device_sendVivoCommandP2_ext(0x92, 0x01, requestSend, ref response, timeout, false);
            }
            return rc;
        }

        /// <summary>
        /// Asks the reader for a key request using the server nonce given as hex. Over GRSI_P2
        /// (0x92/0x02, 30 s) the payload is three big-endian length-prefixed fields: maxkey, device
        /// nonce and signature. Example: 00 02 AA BB 00 01 CC 00 03 X Y Z gives maxkey AA BB, nonce
        /// CC and a 3-byte signature. Other protocols use an RKIUtility command with a 10 s timeout
        /// and the same three fields from byte 6 with little-endian lengths.
        /// </summary>
        public static RETURN_CODE RKI_KeyRequest(string nonce_rkms, ref byte[] maxkey, ref byte[] sign1, ref byte[] nonce_device, ref string responselog)
        {
            string responseSend = "";
            byte[] response = new byte[1];
            byte[] cmd = new byte[1];
            int timeout = 15000;
            RKIUtility.RKI rki = new RKIUtility.RKI();
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            responselog = "";
            RETURN_CODE ret;
            if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2)
            {
                timeout = 30000;
                cmd = Common.getByteArray(nonce_rkms);
                ret = device_sendVivoCommandP2_ext(0x92, 0x02, cmd, ref response, timeout, false);
                responseSend = Common.getHexStringFromBytes(response).ToUpper();
                responselog = "Key Request Device returned:   " + Environment.NewLine;
                responselog = responselog + responseSend + Environment.NewLine;
                if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    int offset = 0;
                    // Each fitsResponse check guards the next length field before it is read; a
                    // short reply returns COMMAND_ERROR instead of throwing.
                    if (!fitsResponse(response, 0, 2))
                    {
                        return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                    // Length bytes 00 02 give a 2-byte maxkey.
                    maxkey = new byte[response[1] + (response[0] * 256)];
                    int offsetMaxkey = maxkey.Length;
                    offset = offsetMaxkey;
                    if (!fitsResponse(response, 2, offset + 2))
                    {
                        return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                    nonce_device = new byte[response[3 + offset] + (response[2 + offset] * 256)];
                    int offsetNonce_device = nonce_device.Length;
                    offset = offsetMaxkey + offsetNonce_device;
                    if (!fitsResponse(response, 4, offset + 2))
                    {
                        return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                    sign1 = new byte[response[5 + offset] + (response[4 + offset] * 256)];
                    if (!fitsResponse(response, 6 + offset, sign1.Length))
                    {
                        return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                    Array.Copy(response, 2, maxkey, 0, maxkey.Length);
                    Array.Copy(response, 4 + maxkey.Length, nonce_device, 0, nonce_device.Length);
                    Array.Copy(response, 6 + maxkey.Length + nonce_device.Length, sign1, 0, sign1.Length);
                    if (response.Length == 0)
                    {
                        ret = RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                }
            }
            else
            {
                rki.cmdStringKeyRequest(nonce_rkms, ref responseSend);
                cmd = Common.getByteArray(responseSend);
                ret = IDTechComm.sendCommand(cmd, ref response, true, 10000, "");
                responseSend = Common.getHexStringFromBytes(response);
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    responselog = "Key request failed.   " + Environment.NewLine;
                }
                responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                    Environment.NewLine;
                // A 0x15 reply of 3, 6 or 7 bytes replaces ret with the device code from bytes
                // 1–2.
                if (response[0] != 6 || response.Length < 2)
                {
                    if (response.Length == 3 || response.Length == 6 || response.Length == 7)
                    {
                        if (response[0] == 0x15)
                        {
                            ret = (RETURN_CODE)((response[1] << 8) + response[2]);
                        }
                    }
                    responselog = "Key request failed.   " + Environment.NewLine;
                    responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                    Environment.NewLine;
                }
                if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    int offset = 0;
                    if (!fitsResponse(response, 6, 2))
                    {
                        return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                    // Non-P2 lengths are little-endian: 02 00 at bytes 6–7 gives 2.
                    maxkey = new byte[response[6] + (response[7] * 256)];
                    int offsetMaxkey = maxkey.Length;
                    offset = offsetMaxkey;
                    if (!fitsResponse(response, 8, offset + 2))
                    {
                        return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                    nonce_device = new byte[response[8 + offset] + (response[9 + offset] * 256)];
                    int offsetNonce_device = nonce_device.Length;
                    offset = offsetMaxkey + offsetNonce_device;
                    if (!fitsResponse(response, 10, offset + 2))
                    {
                        return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                    sign1 = new byte[response[10 + offset] + (response[11 + offset] * 256)];
                    if (!fitsResponse(response, 12 + offset, sign1.Length))
                    {
                        return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                    Array.Copy(response, 8, maxkey, 0, maxkey.Length);
                    Array.Copy(response, 10 + maxkey.Length, nonce_device, 0, nonce_device.Length);
                    Array.Copy(response, 12 + maxkey.Length + nonce_device.Length, sign1, 0, sign1.Length);
                    if (response.Length == 0)
                    {
                        ret = RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                    }
                }
                else
                {
                    responselog = "Key request failed.   " + Environment.NewLine;
                    responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                       Environment.NewLine;
                }
            }
            return ret;
        }

         /// <summary>
         /// Builds the key-loading command with RKIUtility and sends it. Over GRSI_P2 the command
         /// from cmdStringSetKeyIDG goes out as P2 0x92/0x03 with a 3 s timeout; if the builder
         /// fails, UNABLE_TO_PROCESS is returned. Otherwise cmdStringSetKey builds a raw command
         /// that RunCommand sends, and success needs parseSetKeys to accept the reply.
         /// </summary>
         public static RETURN_CODE RKI_SetKeysPKI(string rkmsKN, string rkmsAP, string rkmsKB, string rkmsKA, string rmksNonce, string rkmsSC, ref string commandstring, ref string responselog)
         {

             byte[] response = new byte[1];
             byte[] cmd = new byte[1];
             int timeout = 3000;
             RKIUtility.RKI rki = new RKIUtility.RKI();
             RETURN_CODE ret = RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            responselog = "";
            if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2)
            {
                if (rki.cmdStringSetKeyIDG(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rmksNonce, rkmsSC, ref commandstring, ref responselog))
                {
                    cmd = Common.getByteArray(commandstring);
                    ret = device_sendVivoCommandP2_ext(0x92, 0x03, cmd, ref response, timeout, false);
                    if ( ret == RETURN_CODE.RETURN_CODE_SUCCESS){
                        responselog = "Set Key command was successful. " + Environment.NewLine;
                    }
                    else
                    {
                        responselog = "IDG - Set Keys failed.   " + Environment.NewLine;
                        responselog = responselog + "Error: 0x" + string.Format("{0:X}", ret) + ": " + errorCode.getErrorString(ret) +
                             Environment.NewLine;
                    }
                }
             }
             else
             {
                 if (!rki.cmdStringSetKey(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rmksNonce, rkmsSC, ref commandstring))
                 {
                     responselog = "Command error Set Keys";
                     return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                 }
                 else if (!String.IsNullOrEmpty(commandstring) && RunCommand(commandstring, ref response, "Set Keys", ref responselog))
                 {
                     if (rki.parseSetKeys(response))
                     {
                         responselog = "Set Key command was successful. " + Environment.NewLine;
                         return RETURN_CODE.RETURN_CODE_SUCCESS;
                     }
                     else
                     {
                         responselog = "NGA - Set Key command failed. " + Environment.NewLine;
                     }
                 }
             }
              return ret;
         }

         /// <summary>
         /// Asks the reader to prove the loaded keys. Over GRSI_P2 (0x92/0x04, 30 s) the reply
         /// holds three big-endian length-prefixed fields, ASN.1 data, device nonce and signature,
         /// returned as hex strings; an empty reply or ASN.1 field returns COMMAND_ERROR. Otherwise
         /// a raw command from RKIUtility is run and its reply split by parseKeyVerification.
         /// outputlog collects the hex of each field.
         /// </summary>
         public static RETURN_CODE RKI_KeyVerification(string rmksNonce, ref string pedkKV, ref string pedkKA, ref string pedknonce, ref string responselog, ref string outputlog)
         {

             byte[] response = new byte[1];
             byte[] cmd = new byte[1];
             string strResult;
             int timeout = 30000;
             string cmdKeyVer = "";
             byte[] ASN = null;
             byte[] Signature = null;
             byte[] Nonce = null;
             RKIUtility.RKI rki = new RKIUtility.RKI();
             RETURN_CODE ret = RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
             DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
             responselog = "";
             if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_GRSI_P2)
             {
                 if (!rki.cmdStringKeyVerificationIDG(rmksNonce, ref cmdKeyVer, ref responselog))
                 {
                     return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                 }
                 cmd = Common.getByteArray(cmdKeyVer);
                 ret = device_sendVivoCommandP2_ext(0x92, 0x04, cmd, ref response, timeout, false);
                 strResult = Common.getHexStringFromBytes(response).ToUpper();
                 responselog = "Key Verification Device returned:   " + Environment.NewLine;
                 responselog = responselog + strResult + Environment.NewLine;
                 if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                 {
                     if (response.Length == 0)
                     {
                         responselog = "Keys verification failed. No data returned. " + Environment.NewLine;
                     return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                     }
                     // Index errors from a truncated reply land in this catch and become
                     // COMMAND_ERROR.
                     try
                     {
                         int offset = 0;
                         ASN = new byte[response[1] + (response[0] * 256)];
                         int offsetASN = ASN.Length;
                         offset = offsetASN;
                         Nonce = new byte[response[3 + offset] + (response[2 + offset] * 256)];
                         int offsetNonce = Nonce.Length;
                         offset = offsetASN + offsetNonce;
                         Signature = new byte[response[5 + offset] + (response[4 + offset] * 256)];
                         if (ASN.Count() == 0)
                         {
                             responselog = responselog + "Keys verification failed. Missing ASN.1. " + Environment.NewLine;
                             return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                         }
                         Array.Copy(response, 2, ASN, 0, ASN.Length);
                         Array.Copy(response, 4 + ASN.Length, Nonce, 0, Nonce.Length);
                         Array.Copy(response, 6 + ASN.Length + Nonce.Length, Signature, 0, Signature.Length);
                         pedkKV = Common.getHexStringFromBytes(ASN);
                         outputlog = "PEDV ASN:" + pedkKV.ToUpper() + Environment.NewLine;
                         pedkKA = Common.getHexStringFromBytes(Signature);
                         outputlog = outputlog + "PEDV SIGN:" + pedkKA.ToUpper() + Environment.NewLine;
                         pedknonce = Common.getHexStringFromBytes(Nonce);
                         outputlog = outputlog + "PEDV NONCE-DEVICE:" + pedknonce.ToUpper() + Environment.NewLine;

                         responselog = "Keys verified successfully. " + Environment.NewLine;
                     }
                     catch (Exception ex)
                     {
                         responselog = "IDG - Device keys verification failed.   " + Environment.NewLine;
                         responselog = responselog + "Error: " + ex.ToString();
                         return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                     }
                 }
                 else
                 {
                     responselog = "IDG - Device keys verification failed.   " + Environment.NewLine;
                 }
             }
             else
             {
                 if (!rki.cmdStringKeyVerification(rmksNonce, ref cmdKeyVer))
                 {
                     responselog = "NGA - Device keys verification failed. " + Environment.NewLine;
                     return RETURN_CODE.RETURN_CODE_COMMAND_ERROR;
                 }
                 else if (!String.IsNullOrEmpty(cmdKeyVer))
                 {
                     outputlog = "KEY VERIFICATION COMMAND:" + cmdKeyVer.ToUpper() + Environment.NewLine;
                     outputlog = outputlog + "Preparing PEDV SIGN Keys.." + Environment.NewLine;
                     if (RunCommand(cmdKeyVer, ref response, "Key Verification", ref responselog))
                     {
                         ret = RETURN_CODE.RETURN_CODE_SUCCESS;
                         strResult = Common.getHexStringFromBytes(response);
                         outputlog = outputlog + strResult + Environment.NewLine;
                         if (rki.parseKeyVerification(response, ref ASN, ref Nonce, ref Signature))
                         {
                             pedkKV = Common.getHexStringFromBytes(ASN);
                             outputlog = outputlog + "PEDV ASN:" + pedkKV.ToUpper() + Environment.NewLine;
                             pedkKA = Common.getHexStringFromBytes(Signature);
                             outputlog = outputlog + "PEDV SIGN:" + pedkKA.ToUpper() + Environment.NewLine;
                             pedknonce = Common.getHexStringFromBytes(Nonce);
                             outputlog = outputlog + "PEDK NONCE:" + pedknonce.ToUpper() + Environment.NewLine;
                             responselog = "Device verified keys successfully. r\n";
                             return ret;
                         }
                         else
                         {
                             string resHex = Common.getHexStringFromBytes(response);
                             responselog = "NGA - Device keys verification failed:" + Environment.NewLine;
                             responselog = responselog + resHex + Environment.NewLine;
                         }
                     }
                 }
             }
             return ret;
        }

        /// <summary>
        /// Sends a fixed pre-built frame as raw hex with a 15 s timeout and returns its code.
        /// </summary>
        public static RETURN_CODE StartSecureTask(ref string strResponse)
        {
            byte[] response = null;
            return device_sendDataCommand_ext("5669564F7465636832001200000100B8CA", false, ref response, 15000, false);
        }

        /// <summary>
        /// Same shape as StartSecureTask with a different fixed frame and a 15 s timeout.
        /// </summary>
        public static RETURN_CODE EndSecureTask(ref string strResponse)
        {
            byte[] response = new byte[1];
            IDT_Device.getProtocolType();
            return device_sendDataCommand_ext("5669564F74656368320090070001019F95", false, ref response, 15000, false);
        }

        /// <summary>
        /// True only when the send succeeds and the reply has bytes. On success responselog names
        /// the command and holds the reply in hex, or notes that no data came back.
        /// </summary>
        private static bool RunCommand(string hexString, ref byte[] response, string commandName, ref string responselog)
        {
            RETURN_CODE ret;
            ret = IDTech_device.device_sendDataCommand_ext(hexString, false, ref response, 15000, false);
            if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                responselog = commandName + ":" + Environment.NewLine;
                if (response.Length == 0)
                {
                    responselog = responselog + "No data returned." + Environment.NewLine;
                }
                else
                {
                    responselog = responselog + commandName + " response:" + Environment.NewLine;
                    responselog = responselog + Common.getHexStringFromBytes(response) + Environment.NewLine;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Posts postData to IDT_Device.RKI_URL with a JSON content type and returns the body
        /// upper-cased with every double quote removed. ContentLength is the UTF-8 byte count,
        /// which matches what StreamWriter writes since its default encoding is UTF-8 without a
        /// byte-order mark. Only WebException is caught; it puts the message in responseText and
        /// returns false.
        /// </summary>
        private static bool ProcessSymmetricRKI(string postData, ref string responseText)
        {
            try
            {
                System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(IDT_Device.RKI_URL);
                webRequest.ContentType = "application/json; charset=utf-8";
                webRequest.Method = "POST";
                byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                webRequest.ContentLength = byteArray.Length;
                using (StreamWriter writer = new StreamWriter(webRequest.GetRequestStream()))
                {
                    writer.Write(postData);
                    writer.Flush();
                }
                using (var streamReader = new StreamReader(webRequest.GetResponse().GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd().ToUpper();
                    responseText = result.Replace("\"", "");
                    return true;
                }

            }
            catch (System.Net.WebException wex)
            {
                responseText = wex.Message;
            }
            return false;
        }
        /// <summary>
        /// Symmetric key injection in three round trips, each a device command with a 75 s timeout
        /// followed by a POST. The device payload (length at bytes 12–13, data from 14) is sent as
        /// "IDTECH0n" + serial + hex. Replies must begin "IDTECH01Y" and "IDTECH02Y", and what
        /// follows is sent to the device with 0x90/0x23 and 0x90/0x24; the third must be exactly
        /// "IDTECH03Y". Each failure is reported with its own RKI_INTERNAL code and any exception
        /// as RKI_INTERNAL_RKI_EXCEPTION.
        /// </summary>
        private static void device_startRKI_Symmetric()
        {
            try
            {
                string serial = "";
                string log = "";
                string ip = IDT_Device._ip;
                IDTechComm comm = IDTechComm.currentComm(ip);
                IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_LOGIN_STATUS, ip);
                if (comm != null)
                {
                    comm.rkiUpdate = false;
                }
                RETURN_CODE ret = IDT_Device.SharedController.config_getSerialNumber(ref serial);
                if (comm != null)
                {
                    comm.rkiUpdate = true;
                }
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS || serial == null || serial.Length == 0)
                {
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_INTERNAL_INTERNET_CONNECTION_NEEDED, ip);
                    return;
                }
                // The serial is cut to its first 10 characters: "1234567890ABC" becomes
                // "1234567890".
                if (serial.Length > 10)
                {
                    serial = serial.Substring(0, 10);
                }
                string inDeviceCert = "";
                byte[] res = new byte[1];
                byte[] payload = new byte[1];
                ret = IDTechComm.sendCommand(Common.grsiP2Command(0x90, 0x22), ref res, true, 75000, "");
                // Replies under 16 bytes are rejected before the length at bytes 12–13 is read.
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS || res == null || res.Length == 0 || res.Length < 16)
                {
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_INTERNAL_RKI_FAILURE, ip);
                    return;
                }
                // Length from bytes 12–13, big-endian; there is no adjustment for a 0x33 at byte 8
                // here.
                payload = new byte[(res[12] * 256) + res[13]];
                Array.Copy(res, 14, payload, 0, payload.Length);
                inDeviceCert = Common.getHexStringFromBytes(payload).ToUpper();
                string respKB2 = "";
                if (!ProcessSymmetricRKI(@"IDTECH01" + serial + inDeviceCert, ref respKB2))
                {
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_RKI_FAILURE, ip);
                    return;
                }
                // At least 10 characters are required so something follows the 9-character marker;
                // the rest is hex for the next device command.
                if (respKB2 == null || respKB2.Length < 10 || respKB2.Substring(0,9) != @"IDTECH01Y")
                {
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_RKI_FAILURE, ip);
                    return;
                }
                // The text after the 9-character marker is hex and becomes the data of 0x90/0x23.
                ret = IDTechComm.sendCommand(Common.grsiP2Command(0x90, 0x23, Common.getByteArray(respKB2.Substring(9, respKB2.Length - 9))), ref res, true, 75000, "");
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS || res == null || res.Length == 0 || res.Length < 16)
                {
                    // The log shows the device command's code as an unsigned 16-bit hex value.
                    log = "Failed on key request command. Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + Environment.NewLine;
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_KEY_REQUEST_FAILED, ip);
                    return;
                }
                payload = new byte[(res[12] * 256) + res[13]];
                Array.Copy(res, 14, payload, 0, payload.Length);
                inDeviceCert = Common.getHexStringFromBytes(payload).ToUpper();
                string respKB22 = "";
                if (!ProcessSymmetricRKI(@"IDTECH02" + serial + inDeviceCert, ref respKB22))
                {
                    // These messages reuse ret from the last device command, since the server step
                    // has no RETURN_CODE of its own.
                    log = "Failed on key request command. Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + Environment.NewLine;
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_KEY_REQUEST_SERVER_FAILED, ip);
                    return;
                }
                if (respKB22 == null || respKB22.Length < 10 || respKB22.Substring(0, 9) != @"IDTECH02Y")
                {
                    log = "Failed on key request command. Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + Environment.NewLine;
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_KEY_REQUEST_SERVER_FAILED, ip);
                    return;
                }
                ret = IDTechComm.sendCommand(Common.grsiP2Command(0x90, 0x24, Common.getByteArray(respKB22.Substring(9, respKB22.Length - 9))), ref res, true, 75000, "");
                if (ret != RETURN_CODE.RETURN_CODE_SUCCESS || res == null || res.Length == 0 || res.Length < 16)
                {
                    log = "Failed on key request command. Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + Environment.NewLine;
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_KEY_LOAD_FAILED, ip);
                    return;
                }
                payload = new byte[(res[12] * 256) + res[13]];
                Array.Copy(res, 14, payload, 0, payload.Length);
                inDeviceCert = Common.getHexStringFromBytes(payload).ToUpper();
                string respKB3 = "";
                if (!ProcessSymmetricRKI(@"IDTECH03" + serial + inDeviceCert, ref respKB3))
                {
                    log = "Failed To Validate Key With Server. Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + Environment.NewLine;
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_KEY_VALIDATION_FAILED, ip);
                    return;
                }
                // The third reply must match exactly, with nothing after the marker.
                if (!respKB3.Equals(@"IDTECH03Y"))
                {
                    log = "Failed To Validate Key With Server. Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + Environment.NewLine;
                    IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_KEY_VALIDATION_FAILED, ip);
                    return;
                }
                IDT_Device.sendRKICallback(IDT_Device._deviceType, Encoding.ASCII.GetBytes(log), RETURN_CODE.RKI_INTERNAL_RKI_SUCCESS, ip);
                return;
            }
            catch
            {
                IDT_Device.sendRKICallback(IDT_Device._deviceType, null, RETURN_CODE.RKI_INTERNAL_RKI_EXCEPTION, IDT_Device._ip);
            }
        }


     

      
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using HidSharp;
using KioskIII_device;

namespace IDTechSDK
{
    /// <summary>
    /// Callback registration and dispatch, the current device, serial and USB connection, and the
    /// generic reader commands.
    /// </summary>
    public class IDT_Device
    {
        public static readonly IDT_Device sharedController = new IDT_Device();
        public static IDT_Device SharedController { get { return sharedController; } }

        /// <summary>The key server of the symmetric key loading; setting KIOSKIII_RKI_URL.</summary>
        public static string RKI_URL = Environment.GetEnvironmentVariable("KIOSKIII_RKI_URL") ?? "https://rki.keyserver.example:8443/RKS_WebService/rest/rki/symmetric";
        /// <summary>The key server of the legacy key loading, up to its steps; setting KIOSKIII_RKI_LEGACY_URL.</summary>
        public static string RKI_LEGACY_URL = Environment.GetEnvironmentVariable("KIOSKIII_RKI_LEGACY_URL") ?? "https://rki.keyserver.example:8443/RKS_WebService/rest/rki/";

        public static string _ip = "";
        public static IDT_DEVICE_Types _deviceType = IDT_DEVICE_Types.IDT_DEVICE_NONE;
        public static DEVICE_INTERFACE_Types _connectionType = DEVICE_INTERFACE_Types.INTERFACE_NONE;
        static DEVICE_PROTOCOL_Types _protocolType = DEVICE_PROTOCOL_Types.PROTOCOL_NONE;
        public static int _ledStatus;
        public static bool allowEncrypt, disableCallbackMonitoring, isCheckDataKeyExist, singleClassInstance;

        const int vendorID = 0x0ACD;
        static CallBack callback;
        static FirmwareUpdateCallback firmwareCallback;
        static readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        static Thread dispatcher, usbMonitor;
        static volatile bool monitoring;

        public static void setCallback(CallBack cb)
        {
            callback = cb;
        }

        public static void setFWUpdateCallback(FirmwareUpdateCallback cb, string ip)
        {
            firmwareCallback = cb;
        }

        /// <summary>
        /// Queues an event for the registered callback. Events are delivered one at a time, in
        /// order, on a thread of their own, so a reader or caller never waits for the handler.
        /// </summary>
        internal static void raise(IDT_DEVICE_Types type, DeviceState state, byte[] data, IDTTransactionData cardData, RETURN_CODE code)
        {
            lock (events)
            {
                if (dispatcher == null)
                {
                    dispatcher = new Thread(() =>
                    {
                        foreach (Action a in events.GetConsumingEnumerable())
                        {
                            try { a(); }
                            catch (Exception) { }
                        }
                    });
                    dispatcher.IsBackground = true;
                    dispatcher.Start();
                }
            }
            events.Add(() =>
            {
                CallBack cb = callback;
                if (cb != null)
                    cb(type, state, data, cardData, null, code);
            });
        }

        public static void sendCallback(DeviceState state, byte[] data, IDTTransactionData cardData, EMV_Callback emvCallback, RETURN_CODE code, string ip)
        {
            raise(_deviceType, state, data, cardData, code);
        }

        public static void sendRKICallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string ip)
        {
            raise(type, DeviceState.FIRMWARE_UPDATE_VP3300_RKI, data, null, code);
        }

        public static void sendFirmwareUpdateCallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string ip)
        {
            FirmwareUpdateCallback cb = firmwareCallback;
            if (cb != null)
                cb(type, data, code, ip);
        }

        public static void sendFileTransferCallback(IDT_DEVICE_Types type, byte[] data, RETURN_CODE code, string ip)
        {
            sendFirmwareUpdateCallback(type, data, code, ip);
        }

        public static IDT_DEVICE_Types getDeviceType() { return _deviceType; }
        public static DEVICE_INTERFACE_Types getConnectionType() { return _connectionType; }
        public static DEVICE_PROTOCOL_Types getProtocolType() { return _protocolType; }

        /// <summary>Sets the default device; INITIALIZED is reported when it changes.</summary>
        public static bool setDeviceType(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, DEVICE_PROTOCOL_Types protocol, string ip)
        {
            bool changed = type != _deviceType || connection != _connectionType || protocol != _protocolType || (ip ?? "") != _ip;
            _deviceType = type;
            _connectionType = connection;
            _protocolType = protocol;
            _ip = ip ?? "";
            if (changed)
                raise(type, DeviceState.INITIALIZED, null, null, RETURN_CODE.RETURN_CODE_SUCCESS);
            return true;
        }

        /// <summary>
        /// Opens "COM" + port and pings the reader; true only when it answers. The connection is
        /// kept in Profile; the default device is left to the caller.
        /// </summary>
        public static bool useSerialPort(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol, int port, int baud = 9600)
        {
            raise(type, DeviceState.CONNECTING, null, null, RETURN_CODE.RETURN_CODE_SUCCESS);
            Profile.closeDevice(type, DEVICE_INTERFACE_Types.INTERFACE_SERIAL, "");
            SerialPort serial = new SerialPort("COM" + port, baud);
            IDTechComm comm = null;
            try
            {
                serial.ReadTimeout = 500;
                serial.Open();
                comm = new IDTechComm(type, DEVICE_INTERFACE_Types.INTERFACE_SERIAL, "", serial.BaseStream, serial, 0);
                byte[] response = null;
                if (comm.executeCommand(Common.grsiP2Command(0x18, 0x01), ref response, false, 1000) == RETURN_CODE.RETURN_CODE_SUCCESS
                    && response[0] == 'V' && response[11] == 0)
                {
                    Profile.addComm(comm);
                    raise(type, DeviceState.CONNECT, null, null, RETURN_CODE.RETURN_CODE_SUCCESS);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            if (comm != null)
                comm.close();
            else
                serial.Dispose();
            raise(type, DeviceState.CONNECT_FAILED, null, null, RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION);
            return false;
        }

        public static void startUSBMonitoring()
        {
            if (monitoring)
                return;
            monitoring = true;
            usbMonitor = new Thread(() =>
            {
                while (monitoring)
                {
                    checkUSB();
                    Thread.Sleep(1000);
                }
            });
            usbMonitor.IsBackground = true;
            usbMonitor.Start();
        }

        public static void stopUSBMonitoring()
        {
            monitoring = false;
        }

        /// <summary>Opens a Kiosk III that has appeared on USB (CONNECT) and closes one that has gone (DISCONNECT).</summary>
        internal static void checkUSB()
        {
            lock (events)
            {
                HidDevice device = null;
                try
                {
                    device = DeviceList.Local.GetHidDevices(vendorID).FirstOrDefault();
                }
                catch (Exception)
                {
                }
                IDTechComm comm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_USB, "");
                HidStream stream;
                if (device != null && comm == null && device.TryOpen(out stream))
                {
                    stream.ReadTimeout = Timeout.Infinite;
                    Profile.addComm(new IDTechComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_USB, "", stream, null, device.GetMaxOutputReportLength()));
                    raise(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DeviceState.CONNECT, null, null, RETURN_CODE.RETURN_CODE_SUCCESS);
                    if (_deviceType == IDT_DEVICE_Types.IDT_DEVICE_NONE)
                        setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_USB, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_USB, "");
                }
                else if (device == null && comm != null)
                    Profile.closeDevice(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_USB, "");
            }
        }

        public static string SDK_Version()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static string[] getDLLVersions()
        {
            return new string[] { IDTech_device.DLL_Version() };
        }

        public static void processSpectrum(byte[] response, ref SpectrumInfoExt info)
        {
            info.raw = response;
        }

        public static void ip_closeSocket(string ip, IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            Profile.closeDevice(type, DEVICE_INTERFACE_Types.INTERFACE_IP_TCP, ip);
        }

        /// <summary>This program connects over USB and serial only; an IP connection is never made.</summary>
        public bool ip_connectToSocket(string ip, IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            return false;
        }

        /// <summary>
        /// Sends a ViVO command on the current connection; payload is the response's data when
        /// the reader's status is 0, else the status is mapped by Common.getIDGError.
        /// </summary>
        static RETURN_CODE vivoCommand(byte command, byte subCommand, byte[] data, ref byte[] payload)
        {
            byte[] response = null;
            RETURN_CODE ret = IDTechComm.sendCommand(Common.grsiP2Command(command, subCommand, data), ref response, true, _ip);
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                return ret;
            if (response.Length < 16 || response[0] != 'V')
                return RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            if (response[11] != 0)
                return Common.getIDGError(response[9], response[11]);
            payload = new byte[response.Length - 16];
            Array.Copy(response, 14, payload, 0, payload.Length);
            return ret;
        }

        public RETURN_CODE config_getSerialNumber(ref string serial)
        {
            byte[] data = null;
            RETURN_CODE ret = vivoCommand(0x12, 0x01, null, ref data);
            if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                serial = System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0');
            return ret;
        }
        static byte[] concat(params byte[][] parts)
        {
            return parts.Where(p => p != null).SelectMany(p => p).ToArray();
        }

        static byte[] tlv(byte[] tag, byte[] value)
        {
            return value == null ? null : concat(tag, new byte[] { (byte)value.Length }, value);
        }

        /// <summary>An amount as 6 bytes of BCD, in units of 10^-exponent.</summary>
        static byte[] bcdAmount(double amount, int exponent)
        {
            string digits = ((long)Math.Round(amount * Math.Pow(10, exponent))).ToString("D12");
            return Common.getByteArray(digits.Substring(digits.Length - 12));
        }

        /// <summary>Splits a TLV stream into records, each starting at the tag given.</summary>
        static byte[][] splitRecords(byte[] data, string firstTag)
        {
            List<byte[]> records = new List<byte[]>();
            int offset = 0, start = 0;
            string tag;
            byte[] value;
            while (true)
            {
                int before = offset;
                bool more = Common.readTLV(data, ref offset, out tag, out value);
                if ((!more || tag == firstTag) && before > start)
                {
                    records.Add(data.Skip(start).Take(before - start).ToArray());
                    start = before;
                }
                if (!more)
                    return records.ToArray();
            }
        }

        public RETURN_CODE ctls_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline)
        {
            if (amount < 0.0f || amount > 9999999999.99 || amtOther < 0.0f || amtOther > 9999999999.99 || timeout < 1 || timeout > 255)
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            byte[] data = concat(tlv(new byte[] { 0x9F, 0x02 }, bcdAmount(amount, exponent)),
                tlv(new byte[] { 0x9F, 0x03 }, bcdAmount(amtOther, exponent)),
                tlv(new byte[] { 0x9C }, new byte[] { (byte)type }), tags);
            return ctls_activateTransaction(timeout, data, forceOnline);
        }

        /// <summary>
        /// Sends 02-01 (timeout, then the TLVs) and returns once it is sent; the result comes
        /// later through the callback.
        /// </summary>
        public RETURN_CODE ctls_activateTransaction(int timeout, byte[] tags, bool forceOnline)
        {
            if (timeout < 1 || timeout > 255)
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            IDTechComm comm = IDTechComm.currentComm(_ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION;
            byte[] response = null;
            comm.transactionPending = true;
            IDTechComm.noResponse(_ip);
            RETURN_CODE ret = IDTechComm.sendCommand(Common.grsiP2Command(0x02, 0x01, concat(new byte[] { (byte)timeout }, tags)), ref response, true, _ip);
            if (ret != RETURN_CODE.RETURN_CODE_SUCCESS)
                comm.transactionPending = false;
            return ret;
        }

        /// <summary>
        /// The reader's answer to 02-01: status 0 (approved) or 0x23 (online authorization
        /// requested) with the card's TLV stream, 0x08 when no card came in time, else a failure.
        /// </summary>
        internal static void transactionResponse(IDTechComm comm, byte[] frame)
        {
            byte status = frame[11];
            int length = Math.Min(frame[12] * 256 + frame[13], Math.Max(frame.Length - 16, 0));
            byte[] data = new byte[length];
            Array.Copy(frame, 14, data, 0, length);
            if (status == 0x00 || status == 0x23)
            {
                IDTTransactionData cardData = new IDTTransactionData();
                cardData.Event = EVENT_TRANSACTION_DATA_Types.TRANSACTION_EMV;
                Common.processTLVStream(data, ref cardData, true);
                cardData.emv_resultCode = status == 0x23 ? EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE : EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED;
                raise(comm.getDeviceType(), DeviceState.TRANSACTION_DATA, null, cardData, RETURN_CODE.RETURN_CODE_SUCCESS);
            }
            else if (status == 0x08)
                raise(comm.getDeviceType(), DeviceState.DEVICE_TIMEOUT, null, null, Common.getIDGError(0x02, status));
            else
                raise(comm.getDeviceType(), DeviceState.TRANSACTION_RESULT, null, null, Common.getIDGError(0x02, status));
        }

        /// <summary>Sends 05-01; TRANSACTION_CANCEL is reported when a transaction was pending.</summary>
        public RETURN_CODE ctls_cancelTransaction()
        {
            IDTechComm comm = IDTechComm.currentComm(_ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION;
            bool wasPending = comm.transactionPending;
            comm.transactionPending = false;
            byte[] data = null;
            RETURN_CODE ret = vivoCommand(0x05, 0x01, null, ref data);
            if (ret == RETURN_CODE.RETURN_CODE_SUCCESS && wasPending)
                raise(comm.getDeviceType(), DeviceState.TRANSACTION_CANCEL, null, null, ret);
            return ret;
        }

        /// <summary>This reader has no contact EMV kernel.</summary>
        public RETURN_CODE emv_cancelTransaction()
        {
            return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
        }

        /// <summary>This reader has no contact card slot: status 0, no card.</summary>
        public RETURN_CODE icc_getICCReaderStatus(ref byte status)
        {
            status = 0;
            return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
        }

        /// <summary>The web-service certificate loading belongs to the PKI key loading, which this reader does not take.</summary>
        public RETURN_CODE ws_sendCertificates(byte[] rkmsCEK, byte[] rkmsCSK)
        {
            return RETURN_CODE.RETURN_CODE_COMMAND_INVALID;
        }

        /// <summary>Sends 03-03: the host's status byte, then authorization code (89), date (9A) and time (9F21) when given.</summary>
        public RETURN_CODE ctls_updateBalance(byte statusCode, byte[] authCode, byte[] date, byte[] time)
        {
            byte[] data = null;
            return vivoCommand(0x03, 0x03, concat(new byte[] { statusCode }, tlv(new byte[] { 0x89 }, authCode), tlv(new byte[] { 0x9A }, date), tlv(new byte[] { 0x9F, 0x21 }, time)), ref data);
        }

        static bool isTLV(byte[] data)
        {
            return data != null && data.Length > 0 && Common.processTLVUnencrypted(data, false).Count > 0;
        }

        public RETURN_CODE ctls_setApplicationData(byte[] tlvData)
        {
            byte[] data = null;
            return isTLV(tlvData) ? vivoCommand(0x04, 0x02, tlvData, ref data) : RETURN_CODE.RETURN_CODE_INVALID_INPUT;
        }

        public RETURN_CODE ctls_retrieveApplicationData(byte[] aid, ref byte[] tlvData)
        {
            if (aid == null || aid.Length == 0)
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            return vivoCommand(0x03, 0x04, tlv(new byte[] { 0x9F, 0x06 }, aid), ref tlvData);
        }

        public RETURN_CODE ctls_removeApplicationData(byte[] aid)
        {
            byte[] data = null;
            if (aid == null || aid.Length == 0)
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            return vivoCommand(0x04, 0x04, tlv(new byte[] { 0x9F, 0x06 }, aid), ref data);
        }

        /// <summary>Every AID record (03-05), each starting at its FFE4 group tag.</summary>
        public RETURN_CODE ctls_retrieveAIDList(ref byte[][] aids)
        {
            return readRecords(0x05, ref aids);
        }

        /// <summary>Reads with 03-subCommand a list of records, each starting at its FFE4 group tag.</summary>
        static RETURN_CODE readRecords(byte subCommand, ref byte[][] records)
        {
            byte[] data = null;
            RETURN_CODE ret = vivoCommand(0x03, subCommand, null, ref data);
            if (ret == RETURN_CODE.RETURN_CODE_SUCCESS)
                records = splitRecords(data, "FFE4");
            return ret;
        }

        public RETURN_CODE ctls_setConfigurationGroup(byte[] tlvData)
        {
            byte[] data = null;
            return isTLV(tlvData) ? vivoCommand(0x04, 0x03, tlvData, ref data) : RETURN_CODE.RETURN_CODE_INVALID_INPUT;
        }

        /// <summary>Every configuration group (03-07), each starting at its FFE4 group tag.</summary>
        public RETURN_CODE ctls_getAllConfigurationGroups(ref byte[][] groups)
        {
            return readRecords(0x07, ref groups);
        }

        /// <summary>
        /// A CA public key record: RID (5), index, hash algorithm, key algorithm, hash (20),
        /// exponent (4), modulus length (2, low byte first), modulus.
        /// </summary>
        public RETURN_CODE ctls_setCAPK(byte[] capk)
        {
            byte[] data = null;
            if (capk == null || capk.Length < 34 || capk.Length != 34 + capk[32] + capk[33] * 256)
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            return vivoCommand(0xD0, 0x03, capk, ref data);
        }

        /// <summary>key is the RID (5 bytes) and the key index.</summary>
        public RETURN_CODE ctls_retrieveCAPK(byte[] key, ref byte[] capk)
        {
            if (key == null || key.Length != 6)
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            return vivoCommand(0xD0, 0x02, key, ref capk);
        }

        public RETURN_CODE ctls_removeCAPK(byte[] key)
        {
            byte[] data = null;
            if (key == null || key.Length != 6)
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            return vivoCommand(0xD0, 0x04, key, ref data);
        }

        public RETURN_CODE ctls_removeAllCAPK()
        {
            byte[] data = null;
            return vivoCommand(0xD0, 0x05, null, ref data);
        }

        /// <summary>The stored keys as 6-byte records: RID and index.</summary>
        public RETURN_CODE ctls_retrieveCAPKList(ref byte[] list)
        {
            return vivoCommand(0xD0, 0x07, null, ref list);
        }
    }
}

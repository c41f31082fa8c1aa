/*
 * Gives the Kiosk III reader a single class to call. Static methods pick its connection (USB or a
 * serial port) and register the event callback. Instance methods pass each request straight to a
 * lower layer and return its RETURN_CODE unchanged. The device_ calls and the first four ctls_
 * calls go to the static IDTech_device; the other ctls_ calls and config_getSerialNumber go to
 * IDT_Device's shared controller. The class holds no fields, so SharedController and any other
 * instance behave the same.
 */
using KioskIII_device;

namespace IDTechSDK
{
    /// <summary>The Kiosk III's own entry point: connection set-up and forwards to its device functions.</summary>
    public class IDT_KioskIII
    {
        /// <summary>
        /// A ready-made instance for callers. The implicit public constructor still allows others,
        /// and they behave identically.
        /// </summary>
        public static readonly IDT_KioskIII SharedController = new IDT_KioskIII();

        /// <summary>Registers the callback, makes the Kiosk III over USB the default device and starts USB monitoring.</summary>
        public static void setCallback(CallBack cb)
        {
            // The callback is registered before useUSB runs, so any event raised during the
            // discovery below already has somewhere to go.
            IDT_Device.setCallback(cb);
            // The result of useUSB is not checked, so setCallback completes even with no reader
            // attached. The monitoring started next is what looks for one later.
            useUSB();
            IDT_Device.startUSBMonitoring();
        }

        public static bool useUSB()
        {
            // The IP is the empty string, so the connection is looked up in Profile under the key
            // "IDT_DEVICE_KIOSKIII|INTERFACE_USB|". A null IP gives the same key.
            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_USB, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_USB, "");
            // Runs IDT_Device.checkUSB now, so the lookup on the next line can already see a
            // reader that is plugged in.
            Profile.discoverDevice();
            // True only if Profile holds a connection for the Kiosk III on USB with an empty IP.
            return Profile.deviceIsInitialized(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_USB, "");
        }

        public static bool useSerialPort(int port)
        {
            // The port is opened first. If that fails, the method returns false before
            // setDeviceType runs, so the device type is left as it was.
            if (!IDT_Device.useSerialPort(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_SERIAL, port))
                return false;
            // The result is that of setDeviceType alone; the port was already open at this point.
            return IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_SERIAL, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_SERIAL, "");
        }

        /// <summary>
        /// Each device_ method forwards its arguments unchanged. Through the ref parameters, the
        /// output lands directly in the caller's variable.
        /// </summary>
        public RETURN_CODE device_getFirmwareVersion(ref string version) { return IDTech_device.device_getFirmwareVersion(ref version); }
        public RETURN_CODE device_enablePassThrough(bool enable) { return IDTech_device.device_enablePassThrough(enable); }
        public RETURN_CODE device_setBurstMode(byte mode) { return IDTech_device.device_setBurstMode(mode); }
        public RETURN_CODE device_setPollMode(byte mode) { return IDTech_device.device_setPollMode(mode); }
        public RETURN_CODE device_pingDevice() { return IDTech_device.device_pingDevice(); }
        public RETURN_CODE device_controlUserInterface(byte[] values) { return IDTech_device.device_controlUserInterface(values); }
        public RETURN_CODE device_sendDataCommand(string cmd, bool calcLRC, ref byte[] response) { return IDTech_device.device_sendDataCommand(cmd, calcLRC, ref response); }
        public RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response) { return IDTech_device.device_sendVivoCommandP2(command, subCommand, data, ref response); }
        public RETURN_CODE device_setMerchantRecord(int index, bool enabled, string merchantID, string merchantURL) { return IDTech_device.device_setMerchantRecord(index, enabled, merchantID, merchantURL); }
        public RETURN_CODE device_getMerchantRecord(int index, ref byte[] record) { return IDTech_device.device_getMerchantRecord(index, ref record); }
        public RETURN_CODE device_getTransactionResults(ref IDTTransactionData results) { return IDTech_device.device_getTransactionResults(ref results); }
        public RETURN_CODE device_retrieveAIDList(ref byte[][] response) { return IDTech_device.device_retrieveAIDList(ref response); }
        public RETURN_CODE device_startRKI() { return IDTech_device.device_startRKI(); }
        public RETURN_CODE device_SymmetricRKI() { return IDTech_device.device_SymmetricRKI(); }

        /// <summary>
        /// ctls_startTransaction maps to device_startTransaction and always passes null as its last
        /// argument.
        /// </summary>
        public RETURN_CODE ctls_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags) { return IDTech_device.device_startTransaction(amount, amtOther, exponent, type, timeout, tags, null); }
        public RETURN_CODE ctls_cancelTransaction() { return IDTech_device.device_cancelTransaction(); }
        public RETURN_CODE ctls_setTerminalData(byte[] tlv) { return IDTech_device.device_setTerminalData(tlv); }
        public RETURN_CODE ctls_retrieveTerminalData(ref byte[] tlv) { return IDTech_device.device_retrieveTerminalData(ref tlv); }

        /// <summary>
        /// From here on, calls go to IDT_Device.sharedController instead of IDTech_device. Argument
        /// lists and return codes pass through as they are.
        /// </summary>
        public RETURN_CODE ctls_updateBalance(byte statusCode, byte[] authCode, byte[] date, byte[] time) { return IDT_Device.sharedController.ctls_updateBalance(statusCode, authCode, date, time); }
        public RETURN_CODE ctls_setApplicationData(byte[] tlv) { return IDT_Device.sharedController.ctls_setApplicationData(tlv); }
        public RETURN_CODE ctls_retrieveApplicationData(byte[] aid, ref byte[] tlv) { return IDT_Device.sharedController.ctls_retrieveApplicationData(aid, ref tlv); }
        public RETURN_CODE ctls_removeApplicationData(byte[] aid) { return IDT_Device.sharedController.ctls_removeApplicationData(aid); }
        public RETURN_CODE ctls_retrieveAIDList(ref byte[][] aids) { return IDT_Device.sharedController.ctls_retrieveAIDList(ref aids); }
        public RETURN_CODE ctls_setConfigurationGroup(byte[] tlv) { return IDT_Device.sharedController.ctls_setConfigurationGroup(tlv); }
        public RETURN_CODE ctls_setCAPK(byte[] capk) { return IDT_Device.sharedController.ctls_setCAPK(capk); }
        public RETURN_CODE ctls_retrieveCAPK(byte[] key, ref byte[] capk) { return IDT_Device.sharedController.ctls_retrieveCAPK(key, ref capk); }
        public RETURN_CODE ctls_removeCAPK(byte[] key) { return IDT_Device.sharedController.ctls_removeCAPK(key); }
        public RETURN_CODE ctls_removeAllCAPK() { return IDT_Device.sharedController.ctls_removeAllCAPK(); }
        public RETURN_CODE ctls_retrieveCAPKList(ref byte[] list) { return IDT_Device.sharedController.ctls_retrieveCAPKList(ref list); }
        public RETURN_CODE config_getSerialNumber(ref string serial) { return IDT_Device.sharedController.config_getSerialNumber(ref serial); }
    }
}

/*
 * Runs a Windows Forms test console for a Kiosk III/IV card reader through the IDTechSDK library.
 * The constructor registers MessageCallBack with the SDK and starts USB monitoring, and from then
 * on the SDK reports connection changes, raw traffic and card data through that one callback. The
 * callback marshals onto the UI thread and writes to tbOutput, the traffic log, the window title
 * or the status label. The user picks a USB or serial connection with the radio buttons, then
 * picks a command in the tree built by buildTree and fills the input panel that
 * tvCommands_AfterSelect shows for it. btnExecuteCommand_Click matches the selected node text to a
 * handler, which calls the SDK controller and appends either a success line or a formatted error
 * code.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using System.Collections.Generic;
using System.IO.Ports;

using IDTechSDK;

namespace KioskIIIDemo

{
    public partial class KioskIIIDemo : Form
    {
        private static IDTTransactionData lastCardData = null;
        /// <summary>
        /// Capability flags that updateDeviceType resets with defaultSet and then fills in when the
        /// SDK default device is a Kiosk III. The field is static, so there is one instance shared
        /// by every instance of this form class.
        /// </summary>
        private static DeviceProfile deviceProfile = new DeviceProfile();
        /// <summary>
        /// Set in KioskIIIDemo_FormClosed and checked first in MessageCallBack. Once it is set, SDK
        /// events that arrive while the form is shutting down return at once and are not marshalled
        /// to the closing form.
        /// </summary>
        static bool formIsClosing = false;

        /// <summary>
        /// The radio button whose handler last set the SDK device type successfully.
        /// rbKioskIIISerial_CheckedChanged re-checks it when a serial connection attempt fails.
        /// btnCloseSerial_Click unchecks it and sets it back to null.
        /// </summary>
        static RadioButton _lastRadioButton = null;
        /// <summary>
        /// Port number as text, without the COM prefix, which rbKioskIIISerial_CheckedChanged
        /// passes to Convert.ToInt32. It starts as "1", and serialPortCB_SelectedIndexChanged
        /// replaces it, so picking COM4 stores "4".
        /// </summary>
        static string currentSerialPort = "1";
        
        /// <summary>
        /// InitializeComponent runs first because every later step uses its controls. The callback
        /// is registered before USB monitoring starts, so it is already in place when monitoring
        /// begins to report devices. Index 0 of cbBaud is "Default", which makes the serial handler
        /// call useSerialPort without a baud rate. The port list is filled once, from the names
        /// SerialPort reports at construction.
        /// </summary>
        public KioskIIIDemo()
        {
            InitializeComponent();
            IDT_Device.setCallback(MessageCallBack);
            IDT_Device.startUSBMonitoring();
            cbBaud.SelectedIndex = 0;
            buildTreeView();
            serialPortCB.Items.AddRange(SerialPort.GetPortNames());
        }

        /// <summary>
        /// Asks the SDK profile to close every device it has open. In this form it is called only
        /// from the FormClosing handler.
        /// </summary>
        private void closeAllDevices()
        {
            Profile.closeAllDevices();
        }

        /// <summary>
        /// FormClosing runs before KioskIIIDemo_FormClosed. Devices are therefore closed and USB
        /// monitoring is stopped while the form and its controls still exist, and only after that
        /// does the closed handler mark the form as closing.
        /// </summary>
        private void KioskIIIDemo_FormClosing(object sender, FormClosingEventArgs e)
        {
            closeAllDevices();
            IDT_Device.stopUSBMonitoring();
        }

        /// <summary>
        /// Returns local time on a 24-hour clock with milliseconds, for example 14:05:09.037. The
        /// value is prefixed to every traffic log line and to the connect and disconnect messages.
        /// </summary>
        public static string GetTimestamp()
        {
            return DateTime.Now.ToString("HH:mm:ss.fff");
        }
   
        private void refreshDevices()
        {
            // Enabled tracks whether a USB Kiosk III is initialized in the SDK profile. Checked is
            // true only when that device is also the current default over USB. Assigning Checked
            // raises CheckedChanged whenever the value changes, which runs
            // rbKioskIII_CheckedChanged and sets the device type again.
            rbKioskIII.Enabled = Profile.deviceIsInitialized(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_USB, "");
            rbKioskIII.Checked = IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII && IDT_Device.getConnectionType() == DEVICE_INTERFACE_Types.INTERFACE_USB;
        }

        /// <summary>
        /// Rebuilds the command tree. Because buildTreeView also hides every input panel, any panel
        /// the user had open is closed whenever the SDK reports a connect, a disconnect or an
        /// initialization.
        /// </summary>
        private void refreshData()
        {
            buildTreeView();
            
        }

        /// <summary>
        /// Single entry point for every SDK event, and the only path by which device events reach
        /// the UI. The state selects the branch. data carries raw bytes for button, traffic,
        /// card-action and firmware events. cardData carries parsed transaction or notification
        /// data. transactionResultCode carries the status for RKI, firmware and transaction-result
        /// events. Each branch writes to the output box, the traffic log, the title or the status
        /// label.
        /// </summary>
        private void MessageCallBack(IDT_DEVICE_Types type, DeviceState state, byte[] data, IDTTransactionData cardData, EMV_Callback emvCallback, RETURN_CODE transactionResultCode)
        {
            // This check comes before the InvokeRequired test, so an event that arrives after the
            // form has closed returns at once on the SDK's own thread without any marshalling.
            if (formIsClosing)
                return;
            // Invoke is synchronous, so the calling thread waits until the UI thread has handled
            // the event and then returns. If Invoke throws, the exception is swallowed and the
            // event is dropped, so no control is touched from the calling thread.
            if (this.InvokeRequired)
            {
                try
                {
                    this.Invoke((MethodInvoker)delegate {
                        MessageCallBack(type, state, data, cardData, emvCallback, transactionResultCode);
                          });
                    return;
                }
                catch
                {
                    return;
                }
            }

            // Finds the connection used by this device type by trying USB, then serial, Bluetooth,
            // audio and SPP. The first interface that returns a comm object is used. If none does,
            // connection stays INTERFACE_NONE. The value only names the device in the initialized,
            // connect and disconnect messages.
            IDTechComm comm = Profile.getComm(type, DEVICE_INTERFACE_Types.INTERFACE_USB, "");
            if (comm == null)
                comm = Profile.getComm(type, DEVICE_INTERFACE_Types.INTERFACE_SERIAL, "");
            if (comm == null)
                comm = Profile.getComm(type, DEVICE_INTERFACE_Types.INTERFACE_BT, "");
            if (comm == null)
                comm = Profile.getComm(type, DEVICE_INTERFACE_Types.INTERFACE_AUDIO, "");
            if (comm == null)
                comm = Profile.getComm(type, DEVICE_INTERFACE_Types.INTERFACE_SPP, "");
            DEVICE_INTERFACE_Types connection = DEVICE_INTERFACE_Types.INTERFACE_NONE;
            if (comm != null)
            {
                connection = comm.getDeviceConnection();
            }
            switch (state)
            {
                                   
                // Both IDs are two-byte big-endian values: the screen ID is in bytes 0 and 1, and
                // the button ID is in bytes 2 and 3. For example, data 00 02 00 05 prints screen 2
                // and button 5. The branch expects data to hold at least four bytes.
                case DeviceState.BUTTON_PRESSED:

                    ushort buttonID = (ushort)(data[2] * 256 + data[3]);
                    ushort screenID = (ushort)(data[0] * 256 + data[1]);
                    SetOutputText("Button Pressed, Screen ID: " + screenID + "\r\n");
                    SetOutputText("Button Pressed, Button ID: " + buttonID + "\r\n");

                    break;

                case DeviceState.CONNECTING:

                    SetOutputText("To connect\n");
                    break;

                // The order matters here. updateDeviceType refreshes the capability profile, and
                // refreshData rebuilds the command tree. refreshDevices then sets the USB radio
                // button, which may run rbKioskIII_CheckedChanged and set the SDK device type
                // again.
                case DeviceState.INITIALIZED:
                    SetOutputText("\nSDK Default Device =  " + Profile.IDT_DEVICE_String(type, connection, ""));
                    SetTitleText("Universal SDK Demo:  " + Profile.IDT_DEVICE_String(type, connection, ""));
                    updateDeviceType();
                    refreshData();
                    refreshDevices();
                    break;
                // Connect and disconnect refresh the radio buttons first, so rbKioskIII shows
                // whether a USB Kiosk III is initialized. They then rebuild the tree and print the
                // timestamp together with the device name.
                case DeviceState.CONNECT:
                    refreshDevices();
                    refreshData();
                    SetOutputText(GetTimestamp() + "\nConnected " + Profile.IDT_DEVICE_String(type, connection, ""));
                    break;
                case DeviceState.DISCONNECT:
                    refreshDevices();
                    refreshData();
                    SetOutputText(GetTimestamp() + "\nDisconnected " + Profile.IDT_DEVICE_String(type, connection, ""));
                    break;
                case DeviceState.CONNECT_FAILED:
                    SetOutputText("\nConnection Failed\n");
                    break;
                // Each RKI status code is compared in turn, and only the one equal to
                // transactionResultCode prints a message. A code that is not in the list prints
                // nothing for this state.
                case DeviceState.FIRMWARE_UPDATE_VP3300_RKI:
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_START)
                        SetOutputText(" Staring RKI Process.  Please Wait....\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_SERIAL)
                        SetOutputText(" RKI Error: Could not retrieve serial number\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_CERTS)
                        SetOutputText(" RKI Error: Could not retrieve certificates\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_KEY_DEVICE_GROUP)
                        SetOutputText(" RKI Error: Could not retrieve key device group\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_PEDI)
                        SetOutputText(" RKI Error: PEDI Failed\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_RSA)
                        SetOutputText(" RKI Error: Invalid RSA\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_PEDK)
                        SetOutputText(" RKI Error: PEDK Failed\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_PEDK_SET_KEY)
                        SetOutputText(" RKI Error: PEDK Set Keys Failed\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_PEDV)
                        SetOutputText(" RKI Error: PEDV Failed\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_PEDV_VERIFY_KEY)
                        SetOutputText(" RKI Error: PEDV Verify Keys Failed\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_UPDATE_FINISHED)
                        SetOutputText(" RKI Update Finished: Success\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_UPDATE_MORE_KEYS)
                        SetOutputText(" RKI Update Finished:  More Keys Availble\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_FAIL_STOP_SECURE_TASK_MODE)
                        SetOutputText(" RKI Error: Could not end secure task mode\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_UNKNOWN_FAIL)
                        SetOutputText(" RKI Error: Unknown Failure\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_SYMMETRIC_FAIL_DEVICEREQUEST)
                        SetOutputText(" Failed on device key request, symmetric RKI.\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_SYMMETRIC_FAIL_GET_KEYS)
                        SetOutputText("Failed to get keys from the server, symmetric RKI.\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_SYMMETRIC_FAIL_SET_KEY)
                        SetOutputText(" Failed on device to set key, symmetric RKI.\n");
                    if (transactionResultCode == RETURN_CODE.VP3300_RKI_SYMMETRIC_FAIL_VALIDATE_KEY )
                        SetOutputText("Failed to validate key with server, symmetric RKI.\n");
                    break;
                // The notification type is read from cardData, not from data. Each type is tested
                // separately, and a type that is not listed prints nothing.
                case DeviceState.NOTIFICATION:
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_CARD_NOT_SEATED)
                        SetOutputText(" Notification: Card not Seated\n");
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_CARD_SEATED)
                        SetOutputText(" Notification: Card Seated\n");
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_SWIPE_CARD)
                        SetOutputText(" Notification: Swipe Card\n");
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_INSERT_CARD)
                        SetOutputText(" Notification: Insert Card\n");
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_REMOVE_CARD)
                        SetOutputText(" Notification: Remove Card\n");
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_CARD_INSERT_TIMEOUT)
                        SetOutputText(" Notification: Card Insert Timeout\n");
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_TRANSACTION_TIMEOUT)
                        SetOutputText(" Notification: Transaction Timeout\n");
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_CARD_REMOVE_TIMEOUT)
                        SetOutputText(" Notification: Card Remove Timeout\n");
                    if (cardData.Notification == EVENT_NOTIFICATION_Types.NOTIFICATION_DEVICE_ERROR)
                        SetOutputText(" Notification: Device is Unresponsive\n");
                    break;
                // The header line prints before the null check, so a null cardData still leaves
                // "Transaction Data Found" followed by the breaking message. The emv_resultCode
                // line prints for every non-null event. Only PIN bypass, enhanced MSR and EMV
                // events go on to the return code line and displayCardData.
                case DeviceState.TRANSACTION_DATA:
                    SetOutputText("Transaction Data Found");
                    if (cardData == null)
                    {
                        SetOutputText("Card Data Null - Breaking");
                        break;
                    }
                    SetOutputText("cardData.emv_resultCode = " + cardData.emv_resultCode);
                    if (cardData.Event == EVENT_TRANSACTION_DATA_Types.TRANSACTION_PIN_BYPASS || cardData.Event == EVENT_TRANSACTION_DATA_Types.TRANSACTION_ENHANCED_MSR || cardData.Event == EVENT_TRANSACTION_DATA_Types.TRANSACTION_EMV)
                    {
                        SetOutputText("Return Code: " + transactionResultCode + "\r\n");
                        displayCardData(cardData);
                    }
                    break;
                // Raw traffic goes to logOutput rather than tbOutput, with a timestamp and the
                // direction IN or OUT. This keeps protocol bytes in one box and readable results
                // in the other.
                case DeviceState.DATA_IN:
                    SetOutputTextLog(GetTimestamp() + " IN: " + Common.getHexStringFromBytes(data));
                    break;
                case DeviceState.DATA_OUT:
                    SetOutputTextLog( GetTimestamp() +" OUT: " + Common.getHexStringFromBytes(data));
                    break;
                case DeviceState.COMMAND_TIMEOUT:
                    SetOutputText(" Command Timeout\n");
                    break;
                // The first byte is a set of bits, and each set bit adds one word. Words always
                // appear in the order INSERT, REINSERT, REMOVE, SWIPE, SWIPE_AGAIN, TAP,
                // TAP_AGAIN, whatever the bit positions. For example, 0x0A has bits 0x02 and 0x08
                // set and prints "REMOVE TAP". Null or empty data prints nothing.
                case DeviceState.CARD_ACTION_REQUEST:
                    if (data != null && data.Length > 0)
                    {
                        byte crd = data[0];
                        StringBuilder buf = new StringBuilder(" Card Action Request: ");
                        if ((crd & 0x01) == 0x01)
                            buf.Append("INSERT ");
                        if ((crd & 0x10) == 0x10)
                            buf.Append("REINSERT ");
                        if ((crd & 0x02) == 0x02)
                            buf.Append("REMOVE ");
                        if ((crd & 0x04) == 0x04)
                            buf.Append("SWIPE ");
                        if ((crd & 0x20) == 0x20)
                            buf.Append("SWIPE_AGAIN ");
                        if ((crd & 0x08) == 0x08)
                            buf.Append("TAP ");
                        if ((crd & 0x40) == 0x40)
                            buf.Append("TAP_AGAIN ");
                        SetOutputText(buf.ToString() + "\n");
                    }
                    break;
                case DeviceState.MSR_DECODE_ERROR:
                    SetOutputText(" MSR Decode Error\n");
                    break;
                case DeviceState.WAITING_FOR_DATA_TIMEOUT:
                    SetOutputText("Waiting For Data Timeout\n");
                    break;

                case DeviceState.TRANSACTION_CANCEL:
                    SetOutputText(" TransactionCancelled\n");
                    break;

                case DeviceState.DEVICE_TIMEOUT:
                    SetOutputText(" Device Timeout\n");
                    break;

                // Every TRANSACTION_RESULT event is worded as a failure, followed by the SDK's
                // text for the code.
                case DeviceState.TRANSACTION_RESULT:
                    SetOutputText(" Transaction Failed: " + errorCode.getErrorString(transactionResultCode) + "\r\n");
                    break;

                // Firmware loader messages are split on transactionResultCode. Codes without their
                // own case print the code in hex together with the SDK error text.
                case DeviceState.FIRMWARE_UPDATE_LOADER_MSG:
                    switch (transactionResultCode)
                    {
                        case RETURN_CODE.RETURN_CODE_DO_SUCCESS:
                            SetOutputText(" Firmware Update Successful\n");
                            break;
                        // Progress arrives either as two single-byte counters or, when data has
                        // exactly four bytes, as two big-endian 16-bit counters. For example, 03
                        // 10 prints block 3 of 16, and 00 03 01 00 prints block 3 of 256. The
                        // branch reads data[0] and data[1] before the length check, so data must
                        // hold at least two bytes.
                        case RETURN_CODE.RETURN_CODE_FW_UPDATE_ERROR:
                            int block = data[0];
                            int count = data[1];

                            if (data.Length == 4)
                            {
                                block = data[0] * 256 + data[1];
                                count = data[2] * 256 + data[3];
                            }

                            SetOutputText(" Sent block " + block + " of " + count + "\n");
                            break;
                        case RETURN_CODE.PP_GEN3TABLET_FW_DFU_FORCE_RESTART:
                            SetOutputText(" Applying Firmware Update....\n");
                            break;
                        case RETURN_CODE.PP_GEN3TABLET_FW_DFU_CHANGE_MODE_TO_BOOTLOADER:
                            SetOutputText(" Entering Bootloader Mode....\n");
                            break;
                        case RETURN_CODE.PP_GEN3TABLET_FW_DFU_START:
                            SetOutputText(" Starting Firmware Update\n");
                            break;

                        default:
                            SetOutputText(" Firmware Update Error Code: 0x" + string.Format("{0:X}", (ushort)transactionResultCode) + ": " + errorCode.getErrorString(transactionResultCode) + "\r\n");
                            break;
                    }
                    break;

                // This branch writes to tbOutput directly because the Invoke at the top has
                // already placed the call on the UI thread. The block layout is the same as in
                // btnGetAllConfigGroups_Click: a header, the bytes in hex, then one line per
                // parsed tag.
                case DeviceState.FIRMWARE_UPDATE_PROGRESS:
                    tbOutput.AppendText("  Config Group " + "\r\n");
                    tbOutput.AppendText("===================" + "\r\n");
                    tbOutput.AppendText("\r\n");
                    tbOutput.AppendText(Common.getHexStringFromBytes(data) + " " + "\r\n");
                    tbOutput.AppendText(" --------------" + "\r\n");
                    tbOutput.AppendText(tlvToValues(data));
                    tbOutput.AppendText(" ===================" + "\r\n");
                    tbOutput.AppendText("\r\n");
                    break;

                case DeviceState.CTLS_CANCELLED:
                    SetOutputText(" Transaction Cancelled. Card inserted when CTLS/Swipe requested \r\n");
                    break;

                case DeviceState.FUNCTION_KEY_PRESSED:
                    SetOutputText(" Function Key Pressed: " + Common.getHexStringFromBytes(data) + "\r\n");
                    break;

                case DeviceState.SOCKET_CONNECTED:
                    SetOutputText(" Socket connection established to:  \r\n");
                    break;

                case DeviceState.SOCKET_CONNECT_FAILED:
                    SetOutputText(" Socket connection failed to:  \r\n");
                    break;


                // These states produce no output. Listing them keeps them out of the default
                // branch, which would otherwise set the status label to Unknown.
                case DeviceState.COMMUNICATION_ERROR:
                case DeviceState.UNKNOWN_EVENT:
                case DeviceState.INCOMPATIBLE_FIRMWARE:
                case DeviceState.MPROBE_DATA:
                case DeviceState.NO_MPROBE_SAM:
                case DeviceState.EMV_SELECT_APPLICATION:
                case DeviceState.MPROBE_LOG:
                case DeviceState.EMV_START:
                case DeviceState.EMV_CONFIRM_AMOUNT:
                case DeviceState.EMV_APPLICATION_SELECTED:
                case DeviceState.EMV_FINAL_CONFIRM:
                case DeviceState.EMV_PIN_USER_INTERFACE:
                case DeviceState.CTLS_PDOL_MISSING_NOTIFICATION:
                case DeviceState.CTLS_REMOVE_CARD:
                case DeviceState.BUTTON_ENTRY:
                    break;

                // Only states not named in any case reach this branch. It replaces the status
                // label text rather than appending to the output box.
                default:
                    SetConnectionText(" Unknown");
                    break;
            }
        }

        /// <summary>
        /// defaultSet runs first, so flags from a previous device do not survive. Only a Kiosk III
        /// gets its own flags: MSR, ICC and contact EMV level 2 are on, PIN and contactless EMV
        /// level 2 are off, and a virtual LCD is marked as needed. Any other device type keeps the
        /// defaults.
        /// </summary>
        private void updateDeviceType()
        {
            deviceProfile.defaultSet();
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII)
            {
                deviceProfile.supportPIN = false;
                deviceProfile.supportMSR = true;
                deviceProfile.supportICC = true;
                deviceProfile.supportICCEMVL2 = true;
                deviceProfile.supportCTLSEMVL2 = false;
                deviceProfile.needVirtualDeviceLCD = true;
            }
        }

        /// <summary>
        /// Turns a TLV byte array into one "key: value" line per entry returned by
        /// Common.processTLVUnencrypted, in the order that method gives. An entry with key K and
        /// value V adds "K: V" and a CRLF. An array with no entries gives an empty string.
        /// </summary>
        private string tlvToValues(byte[] tlv)
        {
            string result = "";
            foreach (KeyValuePair<string, string> entry in Common.processTLVUnencrypted(tlv, false))
            {
                result = result + entry.Key + ": " + entry.Value + "\r\n";
            }
            return result;

        }

        /// <summary>
        /// PIN bypass events print only the PIN fields. Every other event first prints the raw MSR
        /// bytes, if present, as a separate block. It then collects all remaining fields into one
        /// string and writes that string with a single SetOutputText call. Fields are added only
        /// when present, so missing data leaves no empty label.
        /// </summary>
        private void displayCardData(IDTTransactionData cardData)
        {
            string output = "";

            if (cardData.Event == EVENT_TRANSACTION_DATA_Types.TRANSACTION_PIN_BYPASS)
            {
                SetOutputText("PIN Data received:\r\n" +
                               "KSN: " + cardData.pin_KSN + "\r\n" +
                               "PINBLOCK: " + cardData.pin_pinblock + "\r\n" +
                               "Key Entry: " + cardData.pin_KeyEntry + "\r\n");

            }
            else
            {
                if (cardData.Event == EVENT_TRANSACTION_DATA_Types.TRANSACTION_ENHANCED_MSR && cardData.msr_rawData != null)
                {

                    // The raw swipe bytes are shown with their count and as uppercase two-digit
                    // hex. For example, bytes 0x25 and 0x42 print "Data received: (Length [2])"
                    // followed by "2542".
                    SetOutputText("Data received: (Length [" + cardData.msr_rawData.Length + "])\n" + String.Join("", cardData.msr_rawData.ToArray().Select(b => b.ToString("X2")).ToArray()) + "\r\n");
                }
                // The serial number line is skipped when the field is null or an empty string.
                if (cardData.device_RSN != null && cardData.device_RSN.Length > 0)
                {
                    output = output + "Serial Number: " + cardData.device_RSN + "\r\n";
                }

                // Track text is added only when its length field is above zero. The encrypted and
                // hash arrays for each track are added whenever they are non-null, independently
                // of the clear track.
                if (cardData.msr_track1Length > 0)
                {
                    output = output + "Track 1: " + cardData.msr_track1 + "\r\n";
                }
                if (cardData.msr_encTrack1 != null)
                {
                    output = output + "Track 1 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack1) + "\r\n";
                }
                if (cardData.msr_hashTrack1 != null)
                {
                    output = output + "Track 1 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack1) + "\r\n";
                }
                if (cardData.msr_track2Length > 0)
                {
                    output = output + "Track 2: " + cardData.msr_track2 + "\r\n";
                }
                if (cardData.msr_encTrack2 != null)
                {
                    output = output + "Track 2 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack2) + "\r\n";
                }
                if (cardData.msr_hashTrack2 != null)
                {
                    output = output + "Track 2 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack2) + "\r\n";
                }
                if (cardData.msr_track3Length > 0)
                {
                    output = output + "Track 3: " + cardData.msr_track3 + "\r\n";
                }
                if (cardData.msr_encTrack3 != null)
                {
                    output = output + "Track 3 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack3) + "\r\n";
                }
                if (cardData.msr_hashTrack3 != null)
                {
                    output = output + "Track 3 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack3) + "\r\n";
                }

                if (cardData.msr_KSN != null)
                {
                    output = output + "KSN: " + Common.getHexStringFromBytes(cardData.msr_KSN) + "\r\n";
                }

                // A non-empty TLV block is printed twice: once as the whole hex string and once as
                // parsed tag lines. The clearing record is parsed inline here. The three tag
                // blocks below use tlvToValues, which gives the same line format.
                if (cardData.emv_clearingRecord != null)
                {
                    if (cardData.emv_clearingRecord.Length != 0)
                    {
                        output = output + "\r\n" + "CTLS Clearing Record: " + "\r\n";
                        output = output + Common.getHexStringFromBytes(cardData.emv_clearingRecord) + "\r\n";
                        foreach (KeyValuePair<string, string> entry in Common.processTLVUnencrypted(cardData.emv_clearingRecord, false))
                        {
                            output = output + entry.Key + ": " + entry.Value + "\r\n";
                        }
                        output = output + "\r\n" + "\r\n";
                    }
                }

                if (cardData.emv_unencryptedTags != null)
                {
                    if (cardData.emv_unencryptedTags.Length != 0)
                    {
                        output = output + "\r\n" + "======================== " + "\r\n";
                        output = output + "\r\n" + "Unencrypted Tags: " + "\r\n";
                        output = output + Common.getHexStringFromBytes(cardData.emv_unencryptedTags) + "\r\n" + "\r\n";
                        output = output + tlvToValues(cardData.emv_unencryptedTags);

                        output = output + "\r\n" + "======================== " + "\r\n";
                    }
                }


                if (cardData.emv_encryptedTags != null)
                {
                    if (cardData.emv_encryptedTags.Length != 0)
                    {
                        output = output + "\r\n" + "======================== " + "\r\n";
                        output = output + "\r\n" + "Encrypted Tags: " + "\r\n";
                        output = output + Common.getHexStringFromBytes(cardData.emv_encryptedTags) + "\r\n" + "\r\n";
                        output = output + tlvToValues(cardData.emv_encryptedTags);

                        output = output + "\r\n" + "======================== " + "\r\n";
                    }
                }

                if (cardData.emv_maskedTags != null)
                {
                    if (cardData.emv_maskedTags.Length != 0)
                    {
                        output = output + "\r\n" + "======================== " + "\r\n";
                        output = output + "\r\n" + "Masked Tags: " + "\r\n";
                        output = output + Common.getHexStringFromBytes(cardData.emv_maskedTags) + "\r\n" + "\r\n";
                        output = output + tlvToValues(cardData.emv_maskedTags);

                        output = output + "\r\n" + "======================== " + "\r\n";
                    }
                }

                // The advise and reversal flags each add one line only when true.
                if (cardData.emv_hasAdvise == true)
                {
                    output = output + "CARD RESPONSE HAS ADVISE" + "\r\n";
                }
                if (cardData.emv_hasReversal == true)
                {
                    output = output + "CARD RESPONSE HAS REFERSAL" + "\r\n";
                }

                // Both iccPresent and isCTLS use 1 for true and 2 for false. Any other value, such
                // as 0, adds no line.
                if (cardData.iccPresent == 1)
                {
                    output = output + "ICC Present: TRUE" + "\r\n";
                }
                if (cardData.iccPresent == 2)
                {
                    output = output + "ICC Present: FALSE" + "\r\n";
                }

                if (cardData.isCTLS == 1)
                {
                    output = output + "CTLS Capture: TRUE" + "\r\n";
                }
                if (cardData.isCTLS == 2)
                {
                    output = output + "CTLS Capture: FALSE" + "\r\n";
                }

                if (cardData.mac != null)
                {
                    output = output + "MAC: " + Common.getHexStringFromBytes(cardData.mac) + "\r\n";
                }
                if (cardData.macKSN != null)
                {
                    output = output + "MAC KSN: " + Common.getHexStringFromBytes(cardData.macKSN) + "\r\n";
                }

                // The encryption type line is skipped for contactless captures and when the type
                // is NONE. TDES prints as TDES, and every other type prints as AES.
                if (cardData.Event == EVENT_TRANSACTION_DATA_Types.TRANSACTION_EMV)
                {
                    if (cardData.isCTLS != 1 && cardData.captureEncryptType != CAPTURE_ENCRYPT_TYPE.NONE)
                        output = output + "Capture Encrypt Type: " + (cardData.captureEncryptType == CAPTURE_ENCRYPT_TYPE.CAPTURE_ENCRYPT_TYPE_TDES ? "TDES" : "AES") + "\r\n";

                    // One line is added for each listed result code. A code without a case adds
                    // nothing.
                    switch (cardData.emv_resultCode)
                    {
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED:
                            output += "EMV RESULT: EMV_RESULT_CODE_APPROVED\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED_OFFLINE:
                            output += "EMV RESULT: EMV_RESULT_CODE_APPROVED_OFFLINE\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_DECLINED_OFFLINE:
                            output += "EMV RESULT: EMV_RESULT_CODE_DECLINED_OFFLINE\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_DECLINED:
                            output += "EMV RESULT: EMV_RESULT_CODE_DECLINED\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_NOT_ACCEPTED:
                            output += "EMV RESULT: EMV_RESULT_CODE_NOT_ACCEPTED\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE:
                            output += "EMV RESULT: EMV_RESULT_CODE_GO_ONLINE\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_CALL_YOUR_BANK:
                            output += "EMV RESULT: EMV_RESULT_CODE_CALL_YOUR_BANK\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE_CTLS:
                            output += "EMV RESULT: EMV_RESULT_CODE_GO_ONLINE_CTLS\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_FALLBACK_TO_MSR:
                            output += "EMV RESULT: EMV_RESULT_CODE_FALLBACK_TO_MSR\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_TIMEOUT:
                            output += "EMV RESULT: EMV_RESULT_CODE_TIMEOUT\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_AUTHENTICATE_TRANSACTION:
                            output += "EMV RESULT: EMV_RESULT_CODE_AUTHENTICATE_TRANSACTION\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_SWIPE_NON_ICC:
                            output += "EMV RESULT: EMV_RESULT_CODE_SWIPE_NON_ICC\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_CTLS_TWO_CARDS:
                            output += "EMV RESULT: EMV_RESULT_CODE_CTLS_TWO_CARDS\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_CTLS_TERMINATE:
                            output += "EMV RESULT: EMV_RESULT_CODE_CTLS_TERMINATE\r\n";
                            break;
                        case EMV_RESULT_CODE.EMV_RESULT_CODE_CTLS_TERMINATE_TRY_ANOTHER:
                            output += "EMV RESULT: EMV_RESULT_CODE_CTLS_TERMINATE_TRY_ANOTHER\r\n";
                            break;

                    }
                }

                // The application is shown only when its value, cast to ushort, is above zero. For
                // a value with no case, the label is appended with no name and no line ending.
                if (((ushort)(cardData.ctlsApplication)) > 0)
                {
                    output += "Contactless Application: ";
                    switch (cardData.ctlsApplication)
                    {
                        case CTLS_APPLICATION.CTLS_APPLICATION_MASTERCARD:
                            output += "CTLS_APPLICATION_MASTERCARD\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_VISA:
                            output += "CTLS_APPLICATION_VISA\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_AMEX:
                            output += "CTLS_APPLICATION_AMEX\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_DISCOVER:
                            output += "CTLS_APPLICATION_DISCOVER\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_SPEEDPASS:
                            output += "CTLS_APPLICATION_SPEEDPASS\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_GIFT_CARD:
                            output += "CTLS_APPLICATION_GIFT_CARD\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_DINERS_CLUB:
                            output += "CTLS_APPLICATION_DINERS_CLUB\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_EN_ROUTE:
                            output += "CTLS_APPLICATION_EN_ROUTE\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_JCB:
                            output += "CTLS_APPLICATION_JCB\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_VIVO_DIAGNOSTIC:
                            output += "CTLS_APPLICATION_VIVO_DIAGNOSTIC\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_HID:
                            output += "CTLS_APPLICATION_HID\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_MSR_SWIPE:
                            output += "CTLS_APPLICATION_MSR_SWIPE\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_RESERVED:
                            output += "CTLS_APPLICATION_RESERVED\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_DES_FIRE_TRACK_DATA:
                            output += "CTLS_APPLICATION_DES_FIRE_TRACK_DATA\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_DES_FIRE_RAW_DATA:
                            output += "CTLS_APPLICATION_DES_FIRE_RAW_DATA\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_RBS:
                            output += "CTLS_APPLICATION_RBS\r\n";
                            break;
                        case CTLS_APPLICATION.CTLS_APPLICATION_VIVO_COMM:
                            output += "CTLS_APPLICATION_VIVO_COMM\r\n";
                            break;
                        default:
                            break;
                    }
                }

                SetOutputText(output);
            }
        }
        
        /// <summary>
        /// Every device command in this form follows the same pattern: call the controller, print
        /// the result on success, and otherwise print the return code in hex with the SDK's error
        /// text. The {0:X} format adds no padding, so a code of 10 prints as 0xA.
        /// </summary>
        private void btnFirmware_Click(object sender, EventArgs e)
        {
            string fwinfo = "";

            RETURN_CODE ret = IDT_KioskIII.SharedController.device_getFirmwareVersion(ref fwinfo);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                tbOutput.AppendText("Firmware Ver: " + fwinfo + "\r\n");
            else
                tbOutput.AppendText("Get Firmware Fail Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Signature the setters below use to call themselves again through Invoke when they are
        /// reached from another thread.
        /// </summary>
        delegate void SetTextCallback(string text);
        delegate void SetTextCallbackWithTextAlign(string text, bool withAlign = false);

        /// <summary>
        /// Appends the text and a CRLF to tbOutput. Invoke waits for the UI thread, so calls from
        /// one thread appear in the order they were made. Exceptions while appending are swallowed,
        /// so the caller continues even if the append fails.
        /// </summary>
        private void SetOutputText(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.tbOutput.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetOutputText);
                this.Invoke(d, new object[] { text});
            }
            else
            {
                try { tbOutput.AppendText(text + "\r\n"); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Sets the form caption. MessageCallBack uses it after initialization to show the default
        /// device name.
        /// </summary>
        private void SetTitleText(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetTitleText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.Text = text;
            }
        }

        /// <summary>
        /// Works like SetOutputText but writes to the traffic log box that the DATA_IN and DATA_OUT
        /// events feed.
        /// </summary>
        private void SetOutputTextLog(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.logOutput.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetOutputTextLog);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                try { logOutput.AppendText(text + "\r\n"); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Replaces the status label text rather than appending to it. The shown code uses it only
        /// for unrecognised SDK states.
        /// </summary>
        private void SetConnectionText(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.lblConnectionStatus.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetConnectionText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.lblConnectionStatus.Text = text;
            }
        }

        /// <summary>
        /// Prints the SDK version and then each DLL version string. The DLL strings are appended
        /// exactly as returned, with no separator or line ending added between them.
        /// </summary>
        private void btnSDKVersion_Click(object sender, EventArgs e)
        {

            string sdkVersion = IDT_Device.SDK_Version();
            
            tbOutput.AppendText("SDK Version: " + sdkVersion + "\r\n");
            string[] dllVersions = IDT_Device.getDLLVersions();
            tbOutput.AppendText("DLL Versions:\r\n");
            foreach(string dllVersion in dllVersions)
             tbOutput.AppendText(dllVersion);
        }

        /// <summary>
        /// Sends the hex text of tbCommand as a raw command, and does nothing when the box is
        /// empty. cbLRC.Checked, labelled Wrap as NGA, is passed as the wrapping flag. The response
        /// array starts empty and is filled through the ref argument.
        /// </summary>
        private void btnSendDataCommand_Click(object sender, EventArgs e)
        {
            if (tbCommand.Text.Length == 0)
                return;

            // Spaces are removed so grouped input works, for example "78 46 02" becomes "784602".
            // Other separators such as tabs or newlines are left in the string.
            string command = tbCommand.Text.Replace(" ", "");

            byte[] response = new byte[0];
            RETURN_CODE ret = IDT_KioskIII.SharedController.device_sendDataCommand(command, cbLRC.Checked, ref response);

            if ( ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Send Command Response HEX: " +  Common.getHexStringFromBytes(response) + "\r\n");

                // Bytes outside 32 to 125 are replaced with 63 ('?') only after the hex line is
                // written. The hex line therefore shows the bytes as received, and the ASCII line
                // shows the substituted ones, so the response 06 41 7E prints "?A~". The array
                // is changed in place.
                for (int i = 0; i < response.Length; i++)
                    if (response[i] < 32 || response[i] > 126)
                        response[i] = 63;

                tbOutput.AppendText("Send Command Response ASCII: " + Encoding.UTF8.GetString(response) + "\r\n");

            }
            else
                tbOutput.AppendText("Send Command Fail Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
              
        }

        /// <summary>
        /// CheckedChanged fires when the button is checked and when it is unchecked, so unchecked
        /// transitions are ignored here. The assignment in refreshDevices also raises this event.
        /// When the button is checked, the SDK default becomes a Kiosk III over USB, and this
        /// button is remembered as the last working choice.
        /// </summary>
        private void rbKioskIII_CheckedChanged(object sender, EventArgs e)
        {
            if (!rbKioskIII.Checked)
                return;
            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_USB, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_USB, "");
            _lastRadioButton = rbKioskIII;
        }

        /// <summary>
        /// Opens the chosen COM port for a Kiosk III. The port number comes from currentSerialPort,
        /// so "3" becomes 3. Like the USB handler, it ignores the unchecked transition.
        /// </summary>
        private void rbKioskIIISerial_CheckedChanged(object sender, EventArgs e)
        {
            if (!rbKioskIIISerial.Checked)
                return;
            bool ret = false;
            // With "Default" selected, no baud rate is passed. Otherwise the item text is
            // converted, so "9600" becomes 9600.
            if (cbBaud.SelectedIndex == 0)
                ret = IDT_Device.useSerialPort(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_SERIAL, Convert.ToInt32(currentSerialPort));
            else
                ret = IDT_Device.useSerialPort(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_SERIAL, Convert.ToInt32(currentSerialPort), Convert.ToInt32(cbBaud.SelectedItem));
            // The previous button is saved before this one is unchecked, because unchecking runs
            // this handler again and that call returns at once. The SDK device is then set to
            // none. Re-checking the previous button runs its own handler, and for rbKioskIII that
            // sets the USB device type again.
            if (!ret)
            {
                RadioButton previous = _lastRadioButton;
                rbKioskIIISerial.Checked = false;
                IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_NONE, DEVICE_INTERFACE_Types.INTERFACE_NONE, DEVICE_PROTOCOL_Types.PROTOCOL_NONE, "");
                tbOutput.AppendText("Failed to locate device Pro on specified COM port");
                if (previous != null)
                    previous.Checked = true;
                return;

            }
            // The device type is switched to serial only after useSerialPort succeeds, and only
            // then is this button remembered.
            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_SERIAL, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_SERIAL, "");
 
            _lastRadioButton = rbKioskIIISerial;
        }

   
        /// <summary>
        /// Acts only when the current SDK connection is serial. In that case it closes the device,
        /// clears the default device and unchecks the remembered radio button. refreshDevices runs
        /// in every case, so the USB button matches the profile afterwards.
        /// </summary>
        private void btnCloseSerial_Click(object sender, EventArgs e)
        {

            IDT_DEVICE_Types deviceType = IDT_Device.getDeviceType();
            if (IDT_Device.getConnectionType() == DEVICE_INTERFACE_Types.INTERFACE_SERIAL)
            {
                Profile.closeDevice(deviceType, DEVICE_INTERFACE_Types.INTERFACE_SERIAL, "");
                IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_NONE, DEVICE_INTERFACE_Types.INTERFACE_NONE, DEVICE_PROTOCOL_Types.PROTOCOL_NONE, "");
                _lastRadioButton.Checked = false;
                _lastRadioButton = null;
            }
            refreshDevices();
        }

        /// <summary>
        /// Clears both the traffic log and the result output. The connection label and the title
        /// keep their text.
        /// </summary>
        private void btnClearLogs_Click(object sender, EventArgs e)
        {
            logOutput.Text = "";
            tbOutput.Text = "";
        }

        /// <summary>
        /// formIsClosing is set before Application.Exit, so any SDK callback that arrives during
        /// shutdown returns without touching the form.
        /// </summary>
        private void KioskIIIDemo_FormClosed(object sender, FormClosedEventArgs e)
        {
            formIsClosing = true;
            Application.Exit();
        }

        //Build Treeview
        private void buildTreeView()
        {
            // This method can be called from any thread. Off the UI thread, it runs itself again
            // through a blocking Invoke and returns.
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)delegate {
                    buildTreeView();
                });
                return;
            }

            // Nodes are cleared before buildTree so repeated calls do not duplicate the tree. The
            // panels are hidden because the previous selection no longer exists.
            tvCommands.Nodes.Clear();
            buildTree();
            clearPanels();
            
        }

        /// <summary>
        /// Rebuilds the command tree through refreshData, which also hides the input panels.
        /// </summary>
        private void rbEMV_CheckedChanged(object sender, EventArgs e)
        {
            refreshData();

        }

        /// <summary>
        /// The node texts are the keys that btnExecuteCommand_Click and tvCommands_AfterSelect
        /// compare with Equals. A text changed here must be changed there too, including trailing
        /// spaces such as the one in "Retrieve AID ". The tree has two roots: Device, with 19
        /// commands, and CTLS, with four groups.
        /// </summary>
        private void buildTree()
        {
            TreeNode device = new TreeNode("Send NEO Command");
            TreeNode dataCommand = new TreeNode("Send Data Command");
            TreeNode fwVersion = new TreeNode("Firmware Version");
            TreeNode serialNumber = new TreeNode("Get Serial Number");
            TreeNode ping = new TreeNode("Ping Device");
            TreeNode iControl = new TreeNode("Interface Control");
            TreeNode ePT = new TreeNode("Enable Passthrough");
            TreeNode dPT = new TreeNode("Disable Passthrough");
            TreeNode bModeOn = new TreeNode("Burst Mode On");
            TreeNode bModeOff = new TreeNode("Burst Mode Off");
            TreeNode aPoll = new TreeNode("Auto Poll");
            TreeNode pOD = new TreeNode("Poll On Demand");
            TreeNode lRKI = new TreeNode("Execute Legacy RKI");
            TreeNode sRKI = new TreeNode("Execute Symmetric RKI");
            TreeNode sMR = new TreeNode("Set Merchant Record");
            TreeNode gMR = new TreeNode("Get Merchant Record");
            TreeNode gTR = new TreeNode("Get Transaction Results");
            TreeNode upDev = new TreeNode("Update Device Firmware");
            TreeNode lAid = new TreeNode("List ALL AIDs");
            TreeNode[] aArrayDevice = new TreeNode[] { device, dataCommand, fwVersion, serialNumber, ping, iControl, ePT, dPT, bModeOn, bModeOff, aPoll, pOD, lRKI, sRKI, sMR, gMR, gTR, upDev, lAid };
            TreeNode nDevice = new TreeNode("Device", aArrayDevice);
            tvCommands.Nodes.Add(nDevice);
           
            TreeNode sTrans = new TreeNode("Start CTLS Trans");
            TreeNode cTrans = new TreeNode("Cancel CTLS Trans");
            TreeNode aTrans = new TreeNode("Approve Online CTLS Trans");
            TreeNode[] aArrayTrans = new TreeNode[] { sTrans, cTrans, aTrans };
            TreeNode nTrans = new TreeNode("Transaction", aArrayTrans);
 
            TreeNode aRet = new TreeNode("Retrieve AID ");
            TreeNode aRem = new TreeNode("Remove AID ");
            TreeNode aList = new TreeNode("List CTLS AID");
            TreeNode aSave = new TreeNode("Save AID ");
            TreeNode[] aArrayAid = new TreeNode[] { aRet, aRem, aList, aSave };
            TreeNode nAid = new TreeNode("AID", aArrayAid);

            TreeNode tRet = new TreeNode("Get Terminal Data ");
            TreeNode tSave = new TreeNode("Save Terminal Data ");
            TreeNode acg = new TreeNode("Get All Config Groups ");
            TreeNode show = new TreeNode("Show ApplePay VAS Tags");
            TreeNode sacg = new TreeNode("Save Configuration Group");
            TreeNode[] aArrayTerm = new TreeNode[] { tRet, tSave, acg, show, sacg };
            TreeNode nTerm = new TreeNode("Terminal Config", aArrayTerm);

            TreeNode cRet = new TreeNode("Retrieve CAPK ");
            TreeNode cRem = new TreeNode("Remove CAPK ");
            TreeNode cList = new TreeNode("List CAPK ");
            TreeNode cSave = new TreeNode("Save CAPK ");
            TreeNode cRemAll = new TreeNode("Remove All CAPK ");
            TreeNode cLoad = new TreeNode("Load Default CAPK ");
            TreeNode[] aArrayCapk = new TreeNode[] { cRet, cRem, cList, cSave, cRemAll, cLoad };
            TreeNode nCapk = new TreeNode("CAPK", aArrayCapk);

            // The CTLS root holds its groups in the order Transaction, Terminal Config, AID, CAPK,
            // which is not the order in which they were created above.
            TreeNode[] aArrayCtls = new TreeNode[] { nTrans, nTerm, nAid, nCapk };
            TreeNode nCtls = new TreeNode("CTLS", aArrayCtls);
            tvCommands.Nodes.Add(nCtls);

        }

        /// <summary>
        /// Hides all eight input panels. tvCommands_AfterSelect then shows at most the one panel
        /// the selected command reads.
        /// </summary>
        private void clearPanels()
        {
            ngaPanel.Visible = false;
            panelTrans.Visible = false;
            panelAID.Visible = false;
            panelTerm.Visible = false;
            panelCAPK.Visible = false;
            panelCRL.Visible = false;
            neoPanel.Visible = false;
            panelInterfaceControl.Visible = false;
        }
        

        /// <summary>
        /// Runs the command of the selected tree node. It is wired to the Execute Command button,
        /// to a double-click on the tree and to a click on the COMMANDS label. Nothing happens when
        /// no node is selected.
        /// </summary>
        private void btnExecuteCommand_Click(object sender, EventArgs e)
        {
           
            if (tvCommands.SelectedNode == null)
                return;

            string selected = tvCommands.SelectedNode.Text;

            // Matching is exact and case-sensitive on the node text. Each test is a separate if,
            // so only the handler whose text matches runs. Group nodes such as Device match
            // nothing. Handlers receive a null sender and null arguments, and none of the shown
            // handlers reads them.
            if (selected.Equals("Send NEO Command"))
                btnP2_Click(null, null);
            if (selected.Equals("Send Data Command"))
                 btnSendDataCommand_Click(null, null);
            if (selected.Equals("Firmware Version"))
                 btnFirmware_Click(null, null);
            if (selected.Equals("Ping Device"))
                 btnPingDevice_Click(null, null);
            if (selected.Equals("Interface Control"))
                 btnInterfaceControl_Click(null, null);
            if (selected.Equals("Get Serial Number"))
                btnGetSerialNumber_Click(null, null);
            if (selected.Equals("Enable Passthrough"))
                btnEnablePassthrough_Click(null, null);
            if (selected.Equals("Disable Passthrough"))
                btnDisablePassthrough_Click(null, null);
            if (selected.Equals("Burst Mode On"))
                btnBurstModeOn_Click(null, null);
            if (selected.Equals("Burst Mode Off"))
                btnBurstModeOff_Click(null, null);
            if (selected.Equals("Auto Poll"))
                btnAutoPoll_Click(null, null);
            if (selected.Equals("Poll On Demand"))
                btnPollOnDemand_Click(null, null);
            if (selected.Equals("Start CTLS Trans"))
                btnStartCTLS_Click(null, null);
            if (selected.Equals("Cancel CTLS Trans"))
                btnCancelCTLS_Click(null, null);
            if (selected.Equals("Retrieve AID "))
                btnRetrieveAidCTLS_Click(null, null);
            if (selected.Equals("Remove AID "))
                btnRemoveAidCTLS_Click(null, null);
            if (selected.Equals("List AID "))
                btnListAidCTLS_Click(null, null);
            if (selected.Equals("Save AID "))
                btnSaveAIDCTLS_Click(null, null);
            if (selected.Equals("Get Terminal Data "))
                btnRetriveTermCTLS_Click(null, null);
            if (selected.Equals("Get All Config Groups "))
                btnGetAllConfigGroups_Click(null, null);
            if (selected.Equals("Retrieve CAPK "))
                btnRetrieveCAPKCTLS_Click(null, null);
            if (selected.Equals("Remove CAPK "))
                btnRemoveCAPKCTLS_Click(null, null);
            if (selected.Equals("List CAPK "))
                btnListCAPKCTLS_Click(null, null);
            if (selected.Equals("Save CAPK "))
                btnSaveCAPKCTLS_Click(null, null);
            if (selected.Equals("Remove All CAPK "))
                btnRemoveAllCAPKCTLS_Click(null, null);
            if (selected.Equals("List ALL AIDs"))
                btnListAidALL_Click(null, null);
            if (selected.Equals("Load Default CAPK "))
                loadCTLSCAPK();
            if (selected.Equals("Save Terminal Data "))
                btnSaveTermCTLS_Click(null, null);
            if (selected.Equals("Execute Legacy RKI"))
                btnStartRKI_Click(null, null);
            if (selected.Equals("Execute Symmetric RKI"))
                btnStartRKIS_Click(null, null);
            if (selected.Equals("Set Merchant Record"))
                btnsetMerchantRecord(null, null);
            if (selected.Equals("Get Merchant Record"))
                btngetMerchantRecord(null, null);
            if (selected.Equals("Get Transaction Results"))
                btngetTransResults(null, null);
            if (selected.Equals("List CTLS AID"))
                btnListAidCTLS_Click(null, null);
            if (selected.Equals("Save Configuration Group"))
                btnSaveConfiguration_Click(null, null);
            if (selected.Equals("Approve Online CTLS Trans"))
                approveOnline();
            // Prints four fixed tag strings, each under its label, for the user to copy into a
            // transaction request. Nothing is sent to the device.
            if(selected.Equals("Show ApplePay VAS Tags"))
            {
                tbOutput.AppendText("Send the following tags with startTranasction to utilize ApplePay VAS\r\n\r\n");
                tbOutput.AppendText("ApplePay VAS OR ApplePay\r\n");
                tbOutput.AppendText("FFEE06189F220201009F2604000000009F2B050100000000DF010101\r\n\r\n");
                tbOutput.AppendText("ApplePay VAS AND ApplePay\r\n");
                tbOutput.AppendText("FFEE06189F220201009F2604000000019F2B050100000000DF010101\r\n\r\n");
                tbOutput.AppendText("ApplePay VAS ONLY\r\n");
                tbOutput.AppendText("FFEE06189F220201009F2604000000029F2B050100000000DF010101\r\n\r\n");
                tbOutput.AppendText("ApplePay ONLY\r\n");
                tbOutput.AppendText("FFEE06189F220201009F2604000000039F2B050100000000DF010101\r\n\r\n");
          
            }
        }

        /// <summary>
        /// Calls ctls_updateBalance with a zero and three nulls, and reports only whether the call
        /// succeeded.
        /// </summary>
        private void approveOnline()
        {
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_updateBalance(0, null, null, null);
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                tbOutput.AppendText("ApproveOnline successful\r\n");
            else
                tbOutput.AppendText("ApproveOnline  failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Formats one AID list entry. Entries starting with 0xFF or 0xDF are parsed, and 0xDF
        /// shifts every index by one. Byte 3 is the group, byte 6 is the AID length, and the AID
        /// starts at byte 7. The last byte picks the label: 0x02 gives CONTACT, anything else gives
        /// CTLS. Other entries print as plain hex, and null or empty input gives an empty string.
        /// </summary>
        private string convertAidResponse(byte[] response)
        {
            if (response != null && response.Length > 0)
            {
                if (response[0] == 0xdf || response[0] == 0xff)
                {
                    int offset = 0;
                    if (response[0] == 0xDF)
                        offset = 1;

                    // Example: an entry starting FF, with byte 3 = 0x01, byte 6 = 0x05 and last
                    // byte 0x02, gives "CONTACT - Group: 01 - AID: " followed by bytes 7 to 11 in
                    // hex. The same layout starting DF reads bytes 4, 7 and 8 onward instead.
                    byte[] group = new byte[] { response[3 + offset] };
                    int len = response[6 + offset];
                    byte[] rep = new byte[len];
                    Array.Copy(response, 7 + offset, rep, 0, len);

                    return ((response[response.Length - 1] == 0x02 ? "CONTACT - " : "CTLS - ") + "Group: " + Common.getHexStringFromBytes(group) + " - AID: " + Common.getHexStringFromBytes(rep));
                }
                else
                    return Common.getHexStringFromBytes(response);
            }

            return "";
        }

        /// <summary>
        /// Lists AIDs through device_retrieveAIDList and formats each entry with
        /// convertAidResponse. A successful call with no entries prints only the header line.
        /// </summary>
        private void btnListAidALL_Click(object sender, EventArgs e)
        {
            byte[][] response = null;
            RETURN_CODE ret = IDT_KioskIII.SharedController.device_retrieveAIDList(ref response);
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("List All AIDs Successful  \r\n");
                if (response.Count() > 0)
                {

                    foreach (byte[] resp in response)
                        tbOutput.AppendText( convertAidResponse(resp) + " \r\n");
                }
            }
            else
                tbOutput.AppendText("List All AIDs failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Sends the hex text of tbAidData as one configuration group. tvCommands_AfterSelect shows
        /// that box for Save Configuration Group and hides the AID name box.
        /// </summary>
        private void btnSaveConfiguration_Click(object sender, EventArgs e)
        {
            byte[] cfgData = Common.getByteArray(tbAidData.Text);
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_setConfigurationGroup(cfgData);
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Save Configuration Group Successful:  \r\n");
            }
            else
                tbOutput.AppendText("Save Configuration Group failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Every selection first hides all panels and makes the four AID panel controls visible
        /// again, because an earlier selection may have hidden some of them. Each command then
        /// shows only the panel it reads. Retrieve AID and Remove AID hide the TLV box, and Save
        /// AID hides the AID name. Commands with no branch, such as Ping Device, leave every panel
        /// hidden.
        /// </summary>
        private void tvCommands_AfterSelect(object sender, TreeViewEventArgs e)
        {
            string selected = e.Node.Text;
           

            clearPanels();
            lAID.Visible = true;
            tbAid.Visible = true;
            lAidData.Visible = true;
            tbAidData.Visible = true;
  
            if (selected.Equals("Interface Control"))
                panelInterfaceControl.Visible = true;
            if (selected.Equals("Send NEO Command"))
                neoPanel.Visible = true;
            if (selected.Equals("Send Data Command"))
                ngaPanel.Visible = true;
            if (selected.Equals("Start CTLS Trans"))
                panelTrans.Visible = true;
            if (selected.Equals("Cancel CTLS Trans"))
                panelTrans.Visible = true;
            if (selected.Equals("Retrieve AID "))
            {
                panelAID.Visible = true;
                lAidData.Visible = false;
                tbAidData.Visible = false;
            }
            if (selected.Equals("Remove AID "))
            { 
                panelAID.Visible = true;
                lAidData.Visible = false;
                tbAidData.Visible = false;
            }
            if (selected.Equals("Save AID "))
            { 
                panelAID.Visible = true;
                lAID.Visible = false;
                tbAid.Visible = false;
            }
            if (selected.Equals("Save Configuration Group"))
            {
                panelAID.Visible = true;
                tbAid.Visible = false;
            }
            if (selected.Equals("Get Terminal Data "))
                panelTerm.Visible = true;
            if (selected.Equals("Save Terminal Data "))
                panelTerm.Visible = true;
            if (selected.Equals("Retrieve CAPK "))
                panelCAPK.Visible = true;
            if (selected.Equals("Remove CAPK "))
                panelCAPK.Visible = true;
            if (selected.Equals("List CAPK "))
                panelCAPK.Visible = true;
            if (selected.Equals("Save CAPK "))
                panelCAPK.Visible = true;
            if (selected.Equals("Remove All CAPK "))
                panelCAPK.Visible = true;
            if (selected.Equals("Load Default CAPK "))
                panelCAPK.Visible = true;
        }

        /// <summary>
        /// Starts the symmetric RKI process with one controller call and reports only that call's
        /// return code.
        /// </summary>
        private void btnStartRKIS_Click(object sender, EventArgs e)
        {



            RETURN_CODE ret = IDT_KioskIII.SharedController.device_SymmetricRKI();

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("\r\nRKI Successful");
            }
            else
                tbOutput.AppendText("RKI Fail Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Reads the last transaction result from the device into a new IDTTransactionData. It
        /// shows the result with the same displayCardData used for live transaction events, so both
        /// paths print the same layout.
        /// </summary>
        private void btngetTransResults(Object sender, EventArgs e)
        {
            IDTTransactionData cardData = new IDTTransactionData();
            RETURN_CODE ret = IDT_KioskIII.SharedController.device_getTransactionResults(ref cardData);
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Get Transaction Results  successful\r\n");
                displayCardData(cardData);
            }
            else
                tbOutput.AppendText("Get Transaction Results failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Converts the text of tbTerm and sends the bytes unchanged to ctls_setTerminalData. The
        /// same box serves both the get and the save commands.
        /// </summary>
        private void btnSaveTermCTLS_Click(object sender, EventArgs e)
        {
            byte[] aidData = Common.getByteArray(tbTerm.Text);
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_setTerminalData(aidData);
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Set Terminal Successful:  \r\n");
            }
            else
                tbOutput.AppendText("Save Terminal failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Starts the legacy RKI process and reports only that call's return code.
        /// </summary>
        private void btnStartRKI_Click(object sender, EventArgs e)
        {

            RETURN_CODE ret = IDT_KioskIII.SharedController.device_startRKI();

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("\r\nRKI Successful");
            }
            else
                tbOutput.AppendText("RKI Fail Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Writes merchant record 1 with the fixed values shown: enabled, the literal pass type
        /// text, and a null last argument.
        /// </summary>
        private void btnsetMerchantRecord(Object sender, EventArgs e)
        {


            RETURN_CODE ret = IDT_KioskIII.SharedController.device_setMerchantRecord(1, true, "YOUR_PASS_TYPE_ID", null);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Set Merchant Record successfully\r\n");
            }
            else
                tbOutput.AppendText("Set Merchant Record failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");

        }

        /// <summary>
        /// Reads merchant record 1 into outdata and prints it as hex.
        /// </summary>
        private void btngetMerchantRecord(Object sender, EventArgs e)
        {

            byte[] outdata=null;

            RETURN_CODE ret = IDT_KioskIII.SharedController.device_getMerchantRecord(1, ref outdata);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Get Merchant Record successfully:\r\n" + Common.getHexStringFromBytes(outdata) + "\r\n");
            }
            else
                tbOutput.AppendText("Get Merchant Record failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// Opens a separate decryption window on each click. Show does not block, so several
        /// windows can be open at once.
        /// </summary>
        private void decryptButton_Click(object sender, EventArgs e)
        {
            USDKDemo.Decrypt decrypt = new USDKDemo.Decrypt();
            decrypt.Show();
        }

        /// <summary>
        /// Sends a command built from three fields: the command and sub-command fields become one
        /// byte each, and the data field becomes a byte array. Both short fields must be exactly
        /// two characters long, or nothing is sent.
        /// </summary>
        private void btnP2_Click(object sender, EventArgs e)
        {
            byte[] response = null;

            
            if (tbp2cmd.Text.Length!=2 || tbp2sub.Text.Length != 2)
            {

                tbOutput.AppendText("Invalid Parameters\r\n");
                return;
            }


            // Only the first converted byte of each short field is used.
            RETURN_CODE ret = IDT_KioskIII.SharedController.device_sendVivoCommandP2(Common.getByteArray(tbp2cmd.Text)[0], Common.getByteArray(tbp2sub.Text)[0], Common.getByteArray(tbp2data.Text), ref response);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // A non-empty response prints as hex and also as UTF-8 text. This text is shown
                // without the byte substitution that btnSendDataCommand_Click applies.
                if (response != null && response.Length > 0)
                    tbOutput.AppendText("Send P2 Command successful:" + Common.getHexStringFromBytes(response) + "\r\n" + Encoding.UTF8.GetString(response) + "\r\n");
                else
                    tbOutput.AppendText("Send P2 Command successful\r\n");

            }
            else
                tbOutput.AppendText("Interface Control Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// Pings the device and reports only success or the error code.
        /// </summary>
        private void btnPingDevice_Click(object sender, EventArgs e)
        {


            RETURN_CODE ret = IDT_KioskIII.SharedController.device_pingDevice();

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Ping Device successful\r\n");
            }
            else
                tbOutput.AppendText("Ping Device failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// Converts the text of tbInterfaceControl and sends the bytes unchanged to
        /// device_controlUserInterface.
        /// </summary>
        private void btnInterfaceControl_Click(object sender, EventArgs e)
        {

            byte[] controlID = Common.getByteArray(tbInterfaceControl.Text);


            RETURN_CODE ret = IDT_KioskIII.SharedController.device_controlUserInterface(controlID);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Interface Control successful\r\n");
            }
            else
                tbOutput.AppendText("Interface Control Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }


        /// <summary>
        /// Enable Passthrough and Disable Passthrough call the same method, with true and false
        /// respectively.
        /// </summary>
        private void btnEnablePassthrough_Click(object sender, EventArgs e)
        {



            RETURN_CODE ret = IDT_KioskIII.SharedController.device_enablePassThrough(true);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Enable Passthrough Successful\r\n");
            }
            else
                tbOutput.AppendText("Enable Passthrough failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        private void btnDisablePassthrough_Click(object sender, EventArgs e)
        {

            RETURN_CODE ret = IDT_KioskIII.SharedController.device_enablePassThrough(false);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Disable Passthrough Successful\r\n");
            }
            else
                tbOutput.AppendText("Disable Passthrough failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }


        /// <summary>
        /// Burst Mode On passes 1 to device_setBurstMode, and Burst Mode Off passes 0.
        /// </summary>
        private void btnBurstModeOn_Click(object sender, EventArgs e)
        {




            RETURN_CODE ret = IDT_KioskIII.SharedController.device_setBurstMode(1);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Set Burst Mode On Successful\r\n");
            }
            else
                tbOutput.AppendText("Set Burst Mode On failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");


        }

        private void btnBurstModeOff_Click(object sender, EventArgs e)
        {


            RETURN_CODE ret = IDT_KioskIII.SharedController.device_setBurstMode(0);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Set Burst Mode Off Successful\r\n");
            }
            else
                tbOutput.AppendText("Set Burst Mode Off failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");


        }

        /// <summary>
        /// Auto Poll passes 0 to device_setPollMode and Poll On Demand passes 1, which is the
        /// reverse of the burst mode values.
        /// </summary>
        private void btnAutoPoll_Click(object sender, EventArgs e)
        {


            RETURN_CODE ret = IDT_KioskIII.SharedController.device_setPollMode(0);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Set Poll Mode Auto Successful\r\n");
            }
            else
                tbOutput.AppendText("Set Poll Mode Auto failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");


        }

        private void btnPollOnDemand_Click(object sender, EventArgs e)
        {


            RETURN_CODE ret = IDT_KioskIII.SharedController.device_setPollMode(1);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Poll On Demand Successful\r\n");
            }
            else
                tbOutput.AppendText("Poll On Demand failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");


        }

        /// <summary>
        /// Starts a contactless transaction for the amount in tbAmount. The remaining arguments to
        /// ctls_startTransaction are fixed in code.
        /// </summary>
        private void btnStartCTLS_Click(object sender, EventArgs e)
        {


            double amount;
            // The amount is parsed with the current culture, so "1.00" gives 1.0 where the decimal
            // separator is a period. Text that does not parse stops here with a message, and
            // nothing is sent.
            if (!double.TryParse(tbAmount.Text, out amount))
            {
                tbOutput.AppendText("Start CTLS failed: the amount is not a number\r\n");
                return;
            }
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_startTransaction(amount, 0d, 2, 0, 30, null);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Start CTLS Successful\r\n");
            }
            else
                tbOutput.AppendText("Start CTLS failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// Cancels the contactless transaction and reports only the return code.
        /// </summary>
        private void btnCancelCTLS_Click(object sender, EventArgs e)
        {


            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_cancelTransaction();

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Cancel Transaction Successful\r\n");
            }
            else
                tbOutput.AppendText("Cancel Transaction failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// Looks up the AID typed in tbAid.
        /// </summary>
        private void btnRetrieveAidCTLS_Click(object sender, EventArgs e)
        {

            RETURN_CODE ret;

            byte[] output = null;
            ret = IDT_KioskIII.SharedController.ctls_retrieveApplicationData(Common.getByteArray(tbAid.Text), ref output);
            if (ret== RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // A successful call that returns no data prints a notice instead of the TLV block.
                if (output == null || output.Length == 0)
                    tbOutput.AppendText("Command executed successfully, but no data found for that AID\r\n" + tlvToValues(output));

                else
                    tbOutput.AppendText("Retrieve AID Successful- TLV:   \r\n" + Common.getHexStringFromBytes(output) + "  \r\n" + "\r\n" + "Tag Values" + "\r\n" + tlvToValues(output));
            }
            else
                tbOutput.AppendText("Retrieve AID failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        private void btnRemoveAidCTLS_Click(object sender, EventArgs e)
        {


            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_removeApplicationData(Common.getByteArray(tbAid.Text));
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove AID Successful:  \r\n");
            }
            else
                tbOutput.AppendText("Remove AID failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        private void btnSaveAIDCTLS_Click(object sender, EventArgs e)
        {
            byte[] aidData = Common.getByteArray(tbAidData.Text);
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_setApplicationData(aidData);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Save AID Successful:  \r\n");
            }
            else
                tbOutput.AppendText("Save AID failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// Prints the terminal data as hex and then as parsed tag lines.
        /// </summary>
        private void btnRetriveTermCTLS_Click(object sender, EventArgs e)
        {

   
            byte[] output = null;
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_retrieveTerminalData(ref output);
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Retrieve Terminal Successful- TLV:   \r\n" + Common.getHexStringFromBytes(output) + "  \r\n" + "\r\n" + "Tag Values" + "\r\n" + tlvToValues(output));
            }
            else
                tbOutput.AppendText("Retrieve Terminal failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// Lists contactless AIDs as plain hex, one entry per line, without the parsing that
        /// convertAidResponse applies to the full list.
        /// </summary>
        private void btnListAidCTLS_Click(object sender, EventArgs e)
        {
            byte[][] output = null;
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_retrieveAIDList(ref output);
            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("List AID Successful  \r\n");
                if (output.Count() > 0)
                {

                    foreach (byte[] resp in output)
                        tbOutput.AppendText(Common.getHexStringFromBytes(resp) + " \r\n");
                }
            }
            else
                tbOutput.AppendText("List AID failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");

        }

        /// <summary>
        /// Each returned group prints in the same block layout used for FIRMWARE_UPDATE_PROGRESS
        /// events. A null or empty result prints only the success line.
        /// </summary>
        private void btnGetAllConfigGroups_Click(object sender, EventArgs e)
        {
            byte[][] response = null;
            
            RETURN_CODE ret =IDT_Device.SharedController.ctls_getAllConfigurationGroups(ref response);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Get All Connfig Group Successful  \r\n");
                if (response != null && response.Count() > 0)
                {

                    foreach (byte[] resp in response)
                    {

                        tbOutput.AppendText(" Config Group " + "\r\n");
                        tbOutput.AppendText("===================" + "\r\n");
                        tbOutput.AppendText("\r\n");
                        tbOutput.AppendText(Common.getHexStringFromBytes(resp) + " " + "\r\n");
                        tbOutput.AppendText(" --------------" + "\r\n");
                        tbOutput.AppendText(tlvToValues(resp));
                        tbOutput.AppendText(" ===================" + "\r\n");
                        tbOutput.AppendText("\r\n");

                    }
                }
            }
            else
                tbOutput.AppendText("Get All Connfig Group failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }

        /// <summary>
        /// The CAPK name comes from tbCAPK, which all CAPK commands on panelCAPK share.
        /// </summary>
        private void btnRetrieveCAPKCTLS_Click(object sender, EventArgs e)
        {
            
            
            byte[] capk = null;

            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_retrieveCAPK(Common.getByteArray(tbCAPK.Text), ref capk);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Retrieve CAPK Successful:   \r\n" + Common.getHexStringFromBytes(capk) + "  \r\n");
            }
            else
                tbOutput.AppendText("Retrieve CAPK failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        private void btnRemoveCAPKCTLS_Click(object sender, EventArgs e)
        {


        
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_removeCAPK(Common.getByteArray(tbCAPK.Text));

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove CAPK Successful:  \r\n");
            }
            else
                tbOutput.AppendText("Remove CAPK failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// The list comes back as one byte array made of 6-byte entries.
        /// </summary>
        private void btnListCAPKCTLS_Click(object sender, EventArgs e)
        {
            
            
            byte[] capk = null;

            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_retrieveCAPKList(ref capk);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("List CAPK Command Successful  \r\n");

                if (capk.Length > 0)
                {
                    // The array is read six bytes at a time and printed one entry per line, so 12
                    // bytes print two lines.
                    for (int index = 0; index < capk.Length; index += 6)
                    {
                        byte[] capkrow = new byte[] { capk[index], capk[index + 1], capk[index + 2], capk[index + 3], capk[index + 4], capk[index + 5] };
                        tbOutput.AppendText(Common.getHexStringFromBytes(capkrow) + " \r\n");
                    }
                }
                else
                    tbOutput.AppendText("No CAPK found  \r\n");
            }
            else
                tbOutput.AppendText("List CAPK failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// Sends the hex text of tbCAPKData as one CAPK record.
        /// </summary>
        private void btnSaveCAPKCTLS_Click(object sender, EventArgs e)
        {
            byte[] capkData = Common.getByteArray(tbCAPKData.Text);



            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_setCAPK(capkData);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Save CAPK Successful:  \r\n");
            }
            else
                tbOutput.AppendText("Save CAPK failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }

        /// <summary>
        /// The wait message prints before the call, because the call runs on the UI thread and
        /// blocks until it returns.
        /// </summary>
        private void btnRemoveAllCAPKCTLS_Click(object sender, EventArgs e)
        {
            tbOutput.AppendText("Please Wait. Removing All CAPK...\r\n");

           
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_removeAllCAPK();

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Remove all CAPK Successful:  \r\n");
            }
            else
                tbOutput.AppendText("Remove all CAPK failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");




        }


        /// <summary>
        /// Writes a fixed series of CAPK records one after another with ctls_setCAPK. Background
        /// listening is turned off after the first write and turned back on at the end, whatever
        /// the outcome. ret is overwritten by each write, so the printed message reflects only the
        /// last write.
        /// </summary>
        void loadCTLSCAPK()
        {
            byte[] capk = Common.getByteArray("a000009999e10101f8707b9bedf031e58a9f843631b90c90d80ed69500000003700099c5b70aa61b4f4c51b6f90b0e3bfb7a3ee0e7db41bc466888b3ec8e9977c762407ef1d79e0afb2823100a020c3e8020593db50e90dbeac18b78d13f96bb2f57eeddc30f256592417cdf739ca6804a10a29d2806e774bfa751f22cf3b65b38f37f91b4daf8aec9b803f7610e06ac9e6b");
            RETURN_CODE ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            Profile.disableBackroundListen(true, null);
            capk = Common.getByteArray("a000009999e20101c1056adce9e6f76ea77c89cb832f5a4817907a1a000000037000bd232e348b118eb3f6446ef4da6c3bac9b2ae510c5ad107d38343255d21c4bdf4952a42e92c633b1ce4bfec39afb6dfe147ecbb91d681dac15fb0e198e9a7e4636bdca107bcda3384fcb28b06afef90f099e7084511f3cc010d4343503e1e5a67264b4367daa9a3949499272e9b5022f");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000009999e301011b795cbb0830e2c5231704fa57424d1c4e50f3e4000100017000bc01e12223e1a41e88bffa801093c5f8cec5cd05dbbdbb787ce87249e8808327c2d218991f97a1131e8a25b0122ed11e709c533e8886a1259addfdcbb396604d24e505a2d0b5dd0384fb0002a7a1eb39bc8a11339c7a9433a948337761be73bc497b8e58736da4636538ad282d3cd3db");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000009999e40101ac8da3e12324d719c1d5c9e6e8580157196efeb9000000038000cbf2e40f0836c9a5e390a37be3b809bdf5d740cb1da38cfc05d5f8d6b7745b5e9a3fa6961e55ff20412108525e66b970f902f7ff4305dd832cd0763e3aa8b8173f84777100b1047bd1d744509312a0932ed25fed52a959430768ccd902fd8c8ad9123e6addb3f34b92e7924d729cb6473533ae2b2b55bf0e44964fdea8440117");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000009999e50101ada2349afd118d55af782d37b64651af1ca61ee5000000038000d4fdae94dedbecc6d20d38b01e91826dc6954338379917b2bb8a6b36b5d3b0c5eda60b337448baffebcc3abdba869e8dadec6c870110c42f5aab90a18f4f867f72e3386ffc7e67e7ff94eba079e531b3cf329517e81c5dd9b3dc65db5f9043190be0be897e5fe48adf5d3bfa0585e076e554f26ec69814797f15669f4a255c13");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000009999e601018aa4f4648f0dc62ab6aed92554ad1a831bafc9e4000100018000ebf9faecc3e5c315709694664775d3fbda5a504d89344dd920c55696e891d9ab622598a9d6ab8fbf35e4599cab7eb22f956992f8ab2e6535decb6b576fa0675f97c23dd4c374a66e6af419c9d204d0b9f93c08d789d63805660fbb629df1b488cfa1d7a13e9b729437eeafe718efa859348ba0d76812a99f31cd364f2a4fd42f");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000004fa01017f5acbb96b589f74cb959ed1c35bdb965c3f410600010001f800a4203e0c7beb27097b63c103c19fdcda671aea7f813065756f3b9b81810cbd4bc4dec548fbf1f3cdae51f847235cbf2c8badd8aca7c93bea3d44e80ed6a7b70e29622619db420accce07e1dd4e6c354f359fbdc9c5b70813926f77d827e52b19daf09bfae5274438bb8f61d17753c9ec0a8efa3b7e46f02692160d2653cdbcc71b7d48bd37968316eb444f6504b9421b7dd3035a2c117d8b1f76a8975440da9563618102397b881cef8ada7689edface32482a2dffed656e7f951db841da78368c6293bfc1053a86a845bfa6578e4b69f100b42b558fde1aecec6d250741bc783aa8a68a4261e7bb9246b10587a498d68dd955ce8b2b2433");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000004fb0101fc787db138f994a0c554cc6734eb3e48a55066cc0001000190009b170603a489c7546c45da57b8ffd1db2061240f0e8c6d1f9abdc6b265aa8911915c1a4eabd8d0ed4755d1b902ba06fe5a645b786cd241295517d44ef1a7c25d75afe0eb28066e4d69fee7abafdd5eeb230f14e402c9840825fa77ead12b5f1c5494701de1897f65fe6bf106d47545ebf70ce7c158068c61f0773534db742ab83c28038c1494f15905d0ad17cf1bd38d");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000004fc0101db50b5b0d966300760b1e42125277ba833b6523400010001f800b3296c91f4795bd97112606903407b6eff3ab39246e91095e51d17867da4ade59a48be2fe9b52710283d3d32260e2c7d247214c57d46aa6465e47e0a4b3ffaad8a7f6a190755bccfe3f3fb3989a9f6b1c9e1845bcccad6f20b1dac6033600234e81dac4153212b0f760c23099192aa6c4c9083beffd9a79d2a27b08fecc8e5d437d6c68550a839b1294151daba9d9cb2f160f60f749289f500c8c7f334bd20ebac4ab109cf3c182f1b781c7c097a7903530746c449b99e39e4db6493dd2a02e37c62ae8bc9a7470ecccf8dc06a18c33cd24b30d56f25d2755ce82aa4de4d2eaec07750a03db75ebd0d8ebc9f2a1d85a0d252eff40329be05");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000004fd0101fc505e4a83ff29a3b1bd28dabf52599b2ae9cb14000100019000c9485dbeb5e40415d1b397524f47685f306cfdc499d4e2e7d0cbaf222cfa8184bd111daeedc9cc6ec8540c3f7271ea9990119cc5c43180501d9f45252d6835053fae35696ae8cd67a325647449cf5e594da8f627209f7f03ae8d6dfc0db3e79e28e415df29a5b57d6814856cc30a96da5b8890363e507fcb2e283da1ebb5f18e8e24102b7d0192bb8e35a4f7cd05a435");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000004fe01018535f14cbd6b4ae5028618fab5ac1106549fd03c000100019000e76317965175a08bee510f58830e87b262c70d529803245fa8b88e0c753562de7aeb5a9e3e6c1a98e94d8db7c31407dac5d071e06b80b09e146f22db85f1d72d1ea18d22600032c6dd40e3714d5ada7de9d7d01e88391f893156d6f4bf13e9063559da0786de9bde6b1c9b0bb968edde07145abf877b931682ccb1fb800728724d04af241e2827e0fa1f62591914ff25");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000004ff0101439eb23d8a71b99f879c1a1f1765252d840b9a74000100019000f69dbb5e15983eae3ccf31cf4e47098c2fc16f97a0c710f84777efa99622d86502b138728ab12e3481a84d20e014ad2d634d2836f27f294924b895a87f91f81b8169d4dfdad8d7cbd741804cd61b467c7a9acfeceb71188caa73a907547699d45c9c7d2098ac2966266417f665a46bdd012c097dbd33d1d11aff6ec8a9c0ad814a65b48262ca011636079a328c1aaeb7");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000065020101b973e9f377b419c36ac9696ed95ffb25c8020687000100018000bb7f51983fd8707fd6227c23def5d5377a5a737cef3c5252e578efe136df87b50473f9341f1640c8d258034e14c16993fce6c6b8c3ceeb65fc8fbcd8eb77b3b05ac7c4d09e0fa1ba2efe87d3184db6718ae41a7cad89b8dce0fe80ceb523d5d647f9db58a31d2e71ac677e67fa6e75820736c9893761ee4acd11f31dbdc349ef");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a0000000650301017dc435dbde093d1f0ad0bae0fea4dc12056413dc00000003f800c9e6c1f3c6949a8a42a91f8d0224132b2865e6d953a5b5a54cffb0412439d54aeba79e9b399a6c104684df3fb727c7f55984db7a450e6aa917e110a7f2343a0024d2785d9ebe09f601d592362fdb237700b567ba14bbe2a6d3d23cf1270b3dd822b5496549bf884948f55a0d308348c4b723bafb6a7f3975ac397cad3c5d0fc2d178716f5e8e79e75beb1c84fa202f80e68069a984e008706b30c212305456201540787925e86a8b28b129a11af204b387cb6ee43db53d15a46e13901bebd5cecf4854251d9e9875b16e82ad1c5938a972842c8f1a42ebb5ae5336b04ff3da8b8dfbe606fca8b9084ee05bf67950ba89897cd089f924dbcd");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000003500101b769775668cacb5d22a647d1d993141edab7237b000100018000d11197590057b84196c2f4d11a8f3c05408f422a35d702f90106ea5b019bb28ae607aa9cdebcd0d81a38d48c7ebb0062d287369ec0c42124246ac30d80cd602ab7238d51084ded4698162c59d25eac1e66255b4db2352526ef0982c3b8ad3d1cce85b01db5788e75e09f44be7361366def9d1e1317b05e5d0ff5290f88a0db47");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000003510101b9d248075a3f23b522fe45573e04374dc4995d71000000039000db5fa29d1fda8c1634b04dccff148abee63c772035c79851d3512107586e02a917f7c7e885e7c4a7d529710a145334ce67dc412cb1597b77aa2543b98d19cf2cb80c522bdbea0f1b113fa2c86216c8c610a2d58f29cf3355ceb1bd3ef410d1edd1f7ae0f16897979de28c6ef293e0a19282bd1d793f1331523fc71a228800468c01a3653d14c6b4851a5c029478e757f");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000003530101ac213a2e0d2c0ca35ad0201323536d58097e4e5700000003f800bcd83721be52cccc4b6457321f22a7dc769f54eb8025913be804d9eabbfa19b3d7c5d3ca658d768caf57067eec83c7e6e9f81d0586703ed9dddadd20675d63424980b10eb364e81eb37db40ed100344c928886ff4ccc37203ee6106d5b59d1ac102e2cd2d7ac17f4d96c398e5fd993ecb4ffdf79b17547ff9fa2aa8eefd6cbda124cbb17a0f8528146387135e226b005a474b9062ff264d2ff8efa36814aa2950065b1b04c0a1ae9b2f69d4a4aa979d6ce95fee9485ed0a03aee9bd953e81cfd1ef6e814dfd3c2ce37aefa38c1f9877371e91d6a5eb59fdedf75d3325fa3ca66cdfba0e57146cc789818ff06be5fcc50abd362ae4b80996d");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a0000000039601017616e9ac8be014af88ca11a8fb17967b7394030e000000038000b74586d19a207be6627c5b0aafbc44a2ecf5a2942d3a26ce19c4ffaeee920521868922e893e7838225a3947a2614796fb2c0628ce8c11e3825a56d3b1bbaef783a5c6a81f36f8625395126fa983c5216d3166d48acde8a431212ff763a7f79d9edb7fed76b485de45beb829a3d4730848a366d3324c3027032ff8d16a1e44d8d");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000003570101251a5f5de61cf28b5c6e2b5807c0644a01d46ff5000100016000942b7f2ba5ea307312b63df77c5243618acc2002bd7ecb74d821fe7bdc78bf28f49f74190ad9b23b9713b140ffec1fb429d93f56bdc7ade4ac075d75532c1e590b21874c7952f29b8c0f0c1ce3aeedc8da25343123e71dcf86c6998e15f756e3");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000003580101753ed0aa23e4cd5abd69eae7904b684a34a57c2200010001c80099552c4a1ecd68a0260157fc4151b5992837445d3fc57365ca5692c87be358cdcdf2c92fb6837522842a48eb11cdffe2fd91770c7221e4af6207c2de4004c7dee1b6276dc62d52a87d2cd01fbf2dc4065db52824d2a2167a06d19e6a0f781071cdb2dd314cb94441d8dc0e936317b77bf06f5177f6c5aba3a3bc6aa30209c97260b7a1ad3a192c9b8cd1d153570afcc87c3cd681d13e997fe33b3963a0a1c79772acf991033e1b8397ad0341500e48a24770bc4cbe19d2ccf419504fdbf0389bc2f2fdcd4d44e61f");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a00000000354010106960618791a86d387301edd4a3baf2d34fef1b400010001f800c6ddc0b7645f7f16286ab7e4116655f56dd0c944766040dc68664dd973bd3bfd4c525bcbb95272b6b3ad9ba8860303ad08d9e8cc344a4070f4cfb9eeaf29c8a3460850c264cda39bbe3a7e7d08a69c31b5c8dd9f94ddbc9265758c0e7399adcf4362caee458d414c52b498274881b196dacca7273f687f2a65faeb809d4b2ac1d3d1efb4f6490322318bd296d153b307a3283ab4e5be6ebd910359a8565eb9c4360d24baaca3dbfe393f3d6c830d603c6fc1e83409dfcd80d3a33ba243813bbb4ceaf9cbab6b74b00116f72ab278a88a011d70071e06cab140646438d986d48281624b85b3b2ebb9a6ab3bf2178fcc3011e7caf24897ae7d");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000025600101894b8df19bdc691103c3b93979f5ee28c05888a7000100019000a8ee74edef3c0dca5102ff9b5707975ff67b60d64b5e7322d48de9d3bb6153f63512a091b606dd8fd5f6a14588324ef8827844c7ffc0bab2334ae5207770078b69cdc3f2c666cf69e28e16e1816714c4df313bef539cc01da9dd2d6f47de4f247c500b561c099166ad4fc16df12dfb684ac48d35cdd2c47a13a86a5a162306f64e33b092ab74eda71a4091d96e3daa47");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000025610101cccf27c49c15b2a9410ec6089223a3a01ea8433e00010001f80086c7254665e17ce6934df7d082569f208d1cc1ad8e9fb2fe23e3d7467be50b4f874f906adf2280ec9d204f6d10c037a23ce5fd8283c9ed47d1c669abdd7c1cb356c70bcdc44e5c8ae231555f7b786ac9c3155bcd51f28efbc1b33cc87277049219b2c890952736c4713487111678911d9f42e08074cf524e65d721d727f054e6b5e85ec92b3eb59ffee926dd6c314df555c94ad487a99b67cb7c7ba5e46a5b813ddb918b8e3e0423f4302a58686d1263c0baca9e82068c493289e3e6936eca5f9f77e06b0d6fbda718818b835020098c671c5dd7e9b8e8e841d2df32ee94a7f4748484ca44108ab241a5263ba1ff00d51360dddc749d30a1");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000152d00101de1bb8a37cddbceaab043aaef81634120349726d000100019000d05c2a09d09c9031366ec092bcac67d4b1b4f88b10005e1fc45c1b483ae7eb86ff0e884a19c0595a6c34f06386d776a21d620fc9f9c498adca00e66d129bcdd4789837b96dcc7f09da94ccac5ac7cfc07f4600df78e493dc1957deba3f4838a4b8bd4cefe4e4c6119085e5bb21077341c568a21d65d049d666807c39c401cdfee7f7f99b8f9cb34a8841ea62e83e8d63");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000152d10101ffda858cb2af08b79d750cc97fa6efe2ef228dda00010001f800a71af977c1079304d6dff3f665ab6db3fbdfa1b170287ac6d7bc0afcb7a202a4c815e1fc2e34f75a052564ee2148a39cd6b0f39cfaef95f0294a86c3198e349ff82eece633d50e5860a15082b4b342a90928024057dd51a2401d781b67ae7598d5d1ff26a441970a19a3a58011ca19284279a85567d3119264806caf761122a71fc0492ac8d8d42b036c394fc494e03b43600d7e02cb5267755ace64437cfa7b475ad40ddc93b8c9bcad63801fc492fd251640e41fd13f6e231f56f97283447ab44cbe11910db3c75243784aa9bdf57539c31b51c9f35bf8bc2495762881255478264b792bbdca6498777ae9120ed935bb3e8bea3eab13d9");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000333c001018b094d260bdf8bfc8b9a88b0c177a43fe2fae765000100019000c7cdb6f2a3fe80a8834cdddd326e1082aa2288f47c464d57b34718193431711a44119148055044cfe3313708bed0c98e1c589b0f53cf6d7e829fcd906d21a90fd4cb6baf13110c4685107c27e00981db29dc0ac186e6d701577f23865626244e1f9b2cd1ddfcb9e899b41f5084d8ccc178a7c3f4546cf93187106fab055a7ac67df62e778cb88823ba58cf7546c2b09f");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);
            capk = Common.getByteArray("a000000333c10101b6372db9919f8c6c9c88e83d3c600a4ad8adc7a900010001f80092f083cbe46f8dcc0c04e498ba9952ba9d4c09c80dd277e579f07e45772846fa43dd3ab31cc6b08dd18695715949fb108e53a071d393a7fddbf9c5fb0b0507138797317480fc48d633ed38b401a451443ad7f15facda45a62abe24ff6343add0909ea8389348e54e26f842880d1a69f9214368ba30c18de5c5e0cb9253b5abc55fb6ef0a738d927494a30bbf82e340285363b6faa15673829dbb210e710da58ee9e578e7ce55dc812ab7d6dcce0e3b1ae179d664f3356eb951e3c91a1cbbf6a7ca8d0c7ec9c6af7a4941c5051099b9784e56c9162067b8c3b15c5fa4480a645cd2526a69c80ba8ef361be2aa9417defce35b62b0c9cf097d");
            ret = IDT_KioskIII.SharedController.ctls_setCAPK(capk);



            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        tbOutput.AppendText("Load Default CAPK Successful:  \r\n");
            else
                tbOutput.AppendText("Default CAPK failed Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
            // This line runs after the report in both branches, so background listening is
            // restored whether or not the last write succeeded.
            Profile.disableBackroundListen(false, null);
        }

        

        /// <summary>
        /// Reads the serial number through the config call and prints it.
        /// </summary>
        private void btnGetSerialNumber_Click(object sender, EventArgs e)
        {
            string sn = "";

            RETURN_CODE ret = IDT_KioskIII.SharedController.config_getSerialNumber(ref sn);

            if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                tbOutput.AppendText("Serial Number: " + sn + "\r\n");
            else
                tbOutput.AppendText("Get Serial Number Fail Error Code: 0x" + string.Format("{0:X}", (ushort)ret) + ": " + errorCode.getErrorString(ret) + "\r\n");
        }


        /// <summary>
        /// Strips the COM prefix from the selected port name, so COM3 becomes "3". The new port is
        /// used the next time the serial radio button is checked. Changing the selection here does
        /// not alter a connection that is already open.
        /// </summary>
        private void serialPortCB_SelectedIndexChanged(object sender, EventArgs e)
        {
            currentSerialPort = ((string)serialPortCB.SelectedItem).Replace("COM", "");
        }
    }
}

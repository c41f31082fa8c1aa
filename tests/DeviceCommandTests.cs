/*
 * Drives the reader through the SDK's connection and command calls and watches the device events
 * that the Reader fixture records. Covered are serial connect and close, switching to USB,
 * firmware version, serial number, reader settings, raw commands, merchant records and version
 * strings. The last test replaces the reader with a fake on a pseudo-terminal whose replies the
 * test chooses. It checks how bad CRCs, short frames, silence, error statuses and the other header
 * turn into return codes. Several tests end disconnected or on another interface, and the next
 * test starts with the constructor's Connect call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IDTechSDK;
using Xunit;

[Collection("reader")]
public class DeviceCommandTests
{
    readonly Reader reader;

    public DeviceCommandTests(Reader reader)
    {
        this.reader = reader;
        reader.Connect();
    }

    [Fact]
    public void SerialPort_ConnectsWhenTheReaderAnswersAndFailsOnAPortWithoutOne()
    {
        // Connecting must both return true and raise a Connected event.
        Assert.True(IDT_KioskIII.useSerialPort(Reader.Port));
        Assert.NotNull(reader.WaitFor(DeviceState.Connected));
        Assert.Equal(DEVICE_INTERFACE_Types.INTERFACE_SERIAL, IDT_Device.getConnectionType());
        // Port 42 has no reader behind it, so the call is expected to return false and raise
        // CONNECT_FAILED.
        Assert.False(IDT_Device.useSerialPort(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.PROTOCOL_SPECTRUM_SERIAL, 42));
        Assert.NotNull(reader.WaitFor(DeviceState.CONNECT_FAILED));
    }

    [Fact]
    public void CloseSerial_DisconnectsAndUsbCanBeChosenAgain()
    {
        Profile.closeDevice(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_SERIAL, "");
        Assert.NotNull(reader.WaitFor(DeviceState.DISCONNECT));
        string version = "";
        // After closing, a command is expected to fail with NO_DEVICE_CONNECTION.
        Assert.Equal(RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION, IDT_KioskIII.SharedController.device_getFirmwareVersion(ref version));
        // Only the reported interface and the device string are checked here; no USB command is
        // sent.
        IDT_KioskIII.useUSB();
        Assert.Equal(DEVICE_INTERFACE_Types.INTERFACE_USB, IDT_Device.getConnectionType());
        Assert.Equal("KIOSK III (USB)", Profile.IDT_DEVICE_String(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ""));
    }

    [Fact]
    public void FirmwareVersion_ComesFromTheReaderAndTheTrafficIsReported()
    {
        string version = "";
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_getFirmwareVersion(ref version));
        Assert.StartsWith("Kiosk III", version);
        // DATA_IN is expected to carry the frame sent to the reader (0x29/0x00), and DATA_OUT the
        // reply, matched against IDTechComm._lastResponse.
        Assert.Equal(Common.grsiP2Command(0x29, 0x00), reader.WaitFor(DeviceState.DATA_IN).Data);
        Assert.Equal(IDTechComm._lastResponse, reader.WaitFor(DeviceState.DATA_OUT).Data);
    }

    [Fact]
    public void SerialNumber_PingAndNeoCommand()
    {
        string serial = "";
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.config_getSerialNumber(ref serial));
        // The serial number is 15 characters, and the NEO command 12/01 returns the same text as
        // raw ASCII bytes.
        Assert.Equal(15, serial.Length);
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_pingDevice());
        byte[] response = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_sendVivoCommandP2(0x12, 0x01, new byte[0], ref response));
        Assert.Equal(serial, Encoding.ASCII.GetString(response));
    }

    [Fact]
    public void ReaderSettings_InterfacePassthroughBurstAndPollModes()
    {
        IDT_KioskIII kiosk = IDT_KioskIII.SharedController;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.device_controlUserInterface(Common.getByteArray("FF04FF01")));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.device_enablePassThrough(true));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.device_enablePassThrough(false));
        // Burst mode 1 shows up as FFF7 = 01 in the terminal data. It is set back to 0 afterwards
        // because later tests share this reader.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.device_setBurstMode(1));
        byte[] terminal = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_retrieveTerminalData(ref terminal));
        Assert.Equal("01", Common.processTLVUnencrypted(terminal, false)["FFF7"]);
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.device_setBurstMode(0));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.device_setPollMode(0));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.device_setPollMode(1));
        // Poll modes 0 and 1 are accepted, while 5 comes back as an incorrect parameter.
        Assert.Equal(RETURN_CODE.RETURN_CODE_IDG_INCORRECT_PARAMETER, kiosk.device_setPollMode(5));
        Assert.Equal("Reader: incorrect parameter", errorCode.getErrorString(RETURN_CODE.RETURN_CODE_IDG_INCORRECT_PARAMETER));
    }

    [Fact]
    public void SendDataCommand_ReturnsTheReadersFrameAndRefusesMalformedHex()
    {
        byte[] response = null;
        string ping = Common.getHexStringFromBytes(Common.grsiP2Command(0x18, 0x01));
        // The reply's byte 10, right after the 10-byte header, echoes command 0x18.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_sendDataCommand(ping, true, ref response));
        Assert.Equal(0x18, response[10]);
        // Overwriting that byte must not change the DATA_OUT event's data, so the returned array
        // and the event's array are different arrays.
        response[10] = 0x3F;
        Assert.Equal(0x18, reader.WaitFor(DeviceState.DATA_OUT).Data[10]);
        // Odd-length hex gives COMMAND_INVALID, while a well-formed frame for the unknown command
        // 0x77 gets IDG_UNKNOWN_COMMAND.
        Assert.Equal(RETURN_CODE.RETURN_CODE_COMMAND_INVALID, IDT_KioskIII.SharedController.device_sendDataCommand("78460", false, ref response));
        Assert.Equal(RETURN_CODE.RETURN_CODE_IDG_UNKNOWN_COMMAND, IDT_KioskIII.SharedController.device_sendDataCommand(Common.getHexStringFromBytes(Common.grsiP2Command(0x77, 0x01)), false, ref response));
    }

    [Fact]
    public void MerchantRecord_IsWrittenAndReadBack()
    {
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_setMerchantRecord(1, true, "YOUR_PASS_TYPE_ID", "https://pass.example"));
        byte[] record = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_getMerchantRecord(1, ref record));
        // The 99-byte record holds the index, the enabled flag, the SHA-256 of the pass type id
        // (32 bytes), the URL length at byte 34 and the URL from byte 35. Here the URL is 20
        // characters, and 1 + 1 + 32 + 1 leaves 64 bytes for it.
        Assert.Equal(99, record.Length);
        Assert.Equal(new byte[] { 1, 1 }, record.Take(2).ToArray());
        Assert.Equal(sha256Hex("YOUR_PASS_TYPE_ID"), Common.getHexStringFromBytes(record.Skip(2).Take(32).ToArray()));
        Assert.Equal("https://pass.example", Encoding.ASCII.GetString(record, 35, record[34]));
        // Index 7 is refused as invalid input.
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, IDT_KioskIII.SharedController.device_getMerchantRecord(7, ref record));
    }

    static string sha256Hex(string text)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return Common.getHexStringFromBytes(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    [Fact]
    public void SdkVersion_NamesTheSdkAssembly()
    {
        // Single() also asserts that exactly one DLL version is reported.
        Assert.Equal(typeof(IDT_Device).Assembly.GetName().Version.ToString(), IDT_Device.SDK_Version());
        Assert.StartsWith("IDTechSDK, Version 1.0.0", IDT_Device.getDLLVersions().Single());
    }

    [Fact]
    public void Replies_BadCrcShortFrameSilenceAndTheVariantHeader()
    {
        byte[] answer = null;
        int port = 8;
        string peer = Path.Combine(reader.Folder, "COM8.peer");
        // StartPty makes COM8 a pseudo-terminal whose other end is the peer path, which the fake
        // reader opens below.
        reader.StartPty("COM" + port, "pty,link=" + peer + ",raw,echo=0");
        // The fake reader runs as a background thread so it cannot keep the test process alive.
        // For each complete frame it reads, it writes whatever answer holds at that moment, so the
        // test must set answer before each call that sends.
        Thread fake = new Thread(() =>
        {
            // An IOException ends the fake quietly instead of failing the test.
            try
            {
                // A buffer size of 1 turns off FileStream buffering, so each reply goes out as it
                // is written.
                using (FileStream input = new FileStream(peer, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                using (FileStream output = new FileStream(peer, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                {
                    List<byte> received = new List<byte>();
                    byte[] buffer = new byte[256];
                    for (int count; (count = input.Read(buffer, 0, buffer.Length)) > 0;)
                    {
                        received.AddRange(buffer.Take(count));
                        // nextFrame is called before answer is tested. With answer null the frame
                        // is still consumed and nothing is sent, which is how silence is produced.
                        while (IDTechComm.nextFrame(received) != null && answer != null)
                            output.Write(answer, 0, answer.Length);
                        output.Flush();
                    }
                }
            }
            catch (IOException)
            {
            }
        }) { IsBackground = true };
        fake.Start();
        // Whatever frame useSerialPort sends, the fake answers with a ping reply (0x18/0x00).
        answer = Common.grsiP2Command(0x18, 0x00);
        Assert.True(IDT_KioskIII.useSerialPort(port));

        string version = "";
        answer = Common.grsiP2Command(0x29, 0x00, Encoding.ASCII.GetBytes("Kiosk"));
        // Flipping the reply's last CRC byte gives UNABLE_TO_PROCESS.
        answer[answer.Length - 1] ^= 0xFF;
        Assert.Equal(RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS, IDT_KioskIII.SharedController.device_getFirmwareVersion(ref version));
        // A reply with 5 data bytes is 21 bytes long. Only 18 are sent, so the frame never
        // completes and the call ends with COMMAND_NO_RESPONSE. ClearEvents comes first, so only
        // an event raised from here on can satisfy the COMMAND_TIMEOUT wait.
        answer = Common.grsiP2Command(0x29, 0x00, Encoding.ASCII.GetBytes("Kiosk")).Take(18).ToArray();
        reader.ClearEvents();
        Assert.Equal(RETURN_CODE.RETURN_CODE_COMMAND_NO_RESPONSE, IDT_KioskIII.SharedController.device_getFirmwareVersion(ref version));
        Assert.NotNull(reader.WaitFor(DeviceState.COMMAND_TIMEOUT));
        // A status byte of 0x0B after the command byte is reported as IDG_COMMAND_NOT_ALLOWED.
        answer = Common.grsiP2Command(0x29, 0x0B);
        Assert.Equal(RETURN_CODE.RETURN_CODE_IDG_COMMAND_NOT_ALLOWED, IDT_KioskIII.SharedController.device_getFirmwareVersion(ref version));

        byte[] merchant = Enumerable.Range(0, 99).Select(b => (byte)b).ToArray(), record = null;
        // The merchant reply uses the other header, built by grsiP3Command, and its 99 data bytes
        // (0 to 98) must come back unchanged.
        answer = Common.grsiP3Command(0x03, 0x00, merchant);
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_getMerchantRecord(1, ref record));
        Assert.Equal(merchant, record);
        // The transaction reply has a leading 01 byte, then tags 9C, 9F03 and 9F02, and it is
        // expected to read as contactless EMV.
        answer = Common.grsiP3Command(0x03, 0x00, Common.getByteArray("01" + "9C0100" + "9F0306000000000000" + "9F0206000000000100"));
        IDTTransactionData results = new IDTTransactionData();
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_getTransactionResults(ref results));
        Assert.Equal(CAPTURE_CARD_TYPE.CTLS_EMV, results.captureCardType);
        // With answer null the fake swallows the ping and sends nothing, so the ping reports
        // COMMAND_NO_RESPONSE.
        answer = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_COMMAND_NO_RESPONSE, IDT_KioskIII.SharedController.device_pingDevice());
        // Closing the serial port leaves the next test to connect again in its constructor.
        Profile.closeDevice(IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.INTERFACE_SERIAL, "");
    }
}

/*
 * Round-trips contactless configuration through the connected reader: terminal data, AID records,
 * configuration groups and CA public keys are saved and read back, and AIDs and keys are also
 * removed. Return codes for malformed input are checked too. Every test uses the shared
 * IDT_KioskIII controller, so what one test saves is still on the reader for the next. xUnit
 * builds the class anew for each test, and the constructor connects through the Reader supplied to
 * the "reader" collection.
 */
using System.Collections.Generic;
using System.Linq;
using IDTechSDK;
using Xunit;

[Collection("reader")]
public class ConfigurationTests
{
    readonly IDT_KioskIII kiosk = IDT_KioskIII.SharedController;

    public ConfigurationTests(Reader reader)
    {
        reader.Connect();
    }

    [Fact]
    public void TerminalData_IsSavedAndReadBackAndMalformedHexIsRefused()
    {
        // The record holds 9F1A = 0840 and 5F2A = 0978, each 2 bytes, and both are expected back
        // among the tags the reader returns.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_setTerminalData(Common.getByteArray("9f1a0208405f2a020978")));
        byte[] tlv = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_retrieveTerminalData(ref tlv));
        Dictionary<string, string> tags = Common.processTLVUnencrypted(tlv, false);
        Assert.Equal("0840", tags["9F1A"]);
        Assert.Equal("0978", tags["5F2A"]);
        // Nine hex digits convert to an empty array, so this line and the next both test an empty
        // input.
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_setTerminalData(Common.getByteArray("9f1a02084")));
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_setTerminalData(Common.getByteArray("")));
    }

    [Fact]
    public void Aids_AreSavedListedRetrievedAndRemoved()
    {
        // Each AID record is FFE4 (02 and 03 here), then 9F06 holding the AID, then FFE1. The AID
        // alone is what retrieval and removal take.
        string mastercard = "ffe401029f0607a0000000041010ffe10101", visa = "ffe401039f0607a0000000031010ffe10101";
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_setApplicationData(Common.getByteArray(mastercard)));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_setApplicationData(Common.getByteArray(visa)));
        byte[] tlv = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_retrieveApplicationData(Common.getByteArray("a0000000031010"), ref tlv));
        // Retrieval by AID gives back exactly the bytes saved.
        Assert.Equal(visa, Common.getHexStringFromBytes(tlv));

        byte[][] records = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_retrieveAIDList(ref records));
        Assert.Contains(mastercard, records.Select(Common.getHexStringFromBytes));
        Assert.Contains(visa, records.Select(Common.getHexStringFromBytes));
        byte[][] all = null;
        // The device-wide list is expected to hold the Mastercard record without its FFE1 item.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.device_retrieveAIDList(ref all));
        Assert.Contains("ffe401029f0607a0000000041010", all.Select(Common.getHexStringFromBytes));

        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_removeApplicationData(Common.getByteArray("a0000000031010")));
        tlv = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_retrieveApplicationData(Common.getByteArray("a0000000031010"), ref tlv));
        // Once an AID is removed, retrieving it still succeeds with an empty result, but a second
        // removal fails with IDG_FAILED.
        Assert.Empty(tlv);
        Assert.Equal(RETURN_CODE.RETURN_CODE_IDG_FAILED, kiosk.ctls_removeApplicationData(Common.getByteArray("a0000000031010")));
        // Seven hex digits convert to nothing, so an empty record is refused.
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_setApplicationData(Common.getByteArray("ffe4010")));
    }

    [Fact]
    public void ConfigurationGroups_AreSavedAndAllReadBack()
    {
        // Groups 05 and 06 each carry one 9F1B value: 0x1388 (5000) and 0x2710 (10000).
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_setConfigurationGroup(Common.getByteArray("ffe401059f1b0400001388")));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_setConfigurationGroup(Common.getByteArray("ffe401069f1b0400002710")));
        byte[][] groups = null;
        // The groups are read through IDT_Device's controller rather than the kiosk's, and it is
        // expected to see both groups saved through the kiosk.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_Device.SharedController.ctls_getAllConfigurationGroups(ref groups));
        Assert.Contains("ffe401059f1b0400001388", groups.Select(Common.getHexStringFromBytes));
        Assert.Contains("ffe401069f1b0400002710", groups.Select(Common.getHexStringFromBytes));
        // Without the leading FFE4 item, the reader refuses the group as an incorrect parameter.
        Assert.Equal(RETURN_CODE.RETURN_CODE_IDG_INCORRECT_PARAMETER, kiosk.ctls_setConfigurationGroup(Common.getByteArray("9f1b0400001388")));
    }

    [Fact]
    public void CaKeys_AreSavedListedRetrievedAndRemoved()
    {
        // The record is 98 bytes. Its first six (a000009999 e9) identify the key and are what
        // retrieval and removal take. Then come 01 01, a 20-byte value, a 4-byte 00000003, 40 00
        // and 64 final bytes.
        byte[] example = Common.getByteArray("a000009999e90101b79d297e4ef3bcff3078d766b11d61e3ff58daeb000000034000c40796d5bc4fede90a311859b31d78294172837bdcf1bacbb2ba3ddcb80c1e25da9bbb3a3cd6452e3a48e9cf8c8b636378de39d320b35ca6609ac591fd15b35d");
        byte[] visa = Common.getByteArray("a000000003500101b769775668cacb5d22a647d1d993141edab7237b000100018000d11197590057b84196c2f4d11a8f3c05408f422a35d702f90106ea5b019bb28ae607aa9cdebcd0d81a38d48c7ebb0062d287369ec0c42124246ac30d80cd602ab7238d51084ded4698162c59d25eac1e66255b4db2352526ef0982c3b8ad3d1cce85b01db5788e75e09f44be7361366def9d1e1317b05e5d0ff5290f88a0db47");
        // All keys are cleared first, so the list holds only this test's two keys.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_removeAllCAPK());
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_setCAPK(example));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_setCAPK(visa));
        byte[] list = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_retrieveCAPKList(ref list));
        // The list is the 6-byte key ids back to back, and Visa's comes first even though it was
        // saved second.
        Assert.Equal("a00000000350a000009999e9", Common.getHexStringFromBytes(list));

        byte[] key = null;
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_retrieveCAPK(Common.getByteArray("a000009999e9"), ref key));
        Assert.Equal(example, key);
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_removeCAPK(Common.getByteArray("a000009999e9")));
        // Unlike AIDs, a removed key can be neither removed nor retrieved again: both calls give
        // IDG_FAILED.
        Assert.Equal(RETURN_CODE.RETURN_CODE_IDG_FAILED, kiosk.ctls_removeCAPK(Common.getByteArray("a000009999e9")));
        Assert.Equal(RETURN_CODE.RETURN_CODE_IDG_FAILED, kiosk.ctls_retrieveCAPK(Common.getByteArray("a000009999e9"), ref key));
        // The 98-byte record cut to 90 bytes is refused, and so is a 5-byte key id on the next
        // line.
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_setCAPK(example.Take(90).ToArray()));
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_retrieveCAPK(Common.getByteArray("a000009999"), ref key));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_removeAllCAPK());
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, kiosk.ctls_retrieveCAPKList(ref list));
        Assert.Empty(list);
    }
}

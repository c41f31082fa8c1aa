/*
 * Checks the SDK's helpers with fixed bytes and no reader: ViVO frame building with its trailing
 * CRC, hex conversion, TLV parsing into a tag dictionary and into transaction data, and splitting
 * a receive buffer into whole frames. The hard-coded hex strings spell out the frame layout: a
 * 10-byte header, the command, the subcommand, a 2-byte length, the data and a 2-byte CRC.
 */
using System.Collections.Generic;
using System.Linq;
using IDTechSDK;
using Xunit;

public class CommonTests
{
    [Fact]
    public void Frames_CarryTheCrcOfTheFixedSecureTaskFrames()
    {
        // Command 0x12/0x00 with one data byte gives 10 header bytes, then 12, 00, length 0001,
        // data 00 and B8CA as the CRC. Hex comes out lower case, hence ToUpper.
        Assert.Equal("5669564F7465636832001200000100B8CA", Common.getHexStringFromBytes(Common.grsiP2Command(0x12, 0x00, new byte[] { 0x00 })).ToUpper());
        Assert.Equal("5669564F74656368320090070001019F95", Common.getHexStringFromBytes(Common.grsiP2Command(0x90, 0x07, new byte[] { 0x01 })).ToUpper());
        // Substring(0, 28) keeps 14 bytes, from the header through the zero length, so the CRC is
        // left unchecked and the comparison is in lower case as written.
        Assert.Equal("5669564f74656368320029000000", Common.getHexStringFromBytes(Common.grsiP2Command(0x29, 0x00)).Substring(0, 28));
    }

    [Fact]
    public void Hex_IsReadInEitherCaseWrittenLowerAndMalformedGivesNothing()
    {
        Assert.Equal(new byte[] { 0x0A, 0xFF, 0x5c }, Common.getByteArray("0aFF5C"));
        Assert.Equal("0aff", Common.getHexStringFromBytes(new byte[] { 0x0A, 0xFF }));
        // An odd digit count or a non-hex digit gives an empty array rather than an exception.
        Assert.Empty(Common.getByteArray("abc"));
        Assert.Empty(Common.getByteArray("0G"));
    }

    [Fact]
    public void Tlv_ReadsProprietaryAndLongTagsAndStopsAtATruncatedItem()
    {
        // FFE4 and 9F06 are two-byte tags, and DFEE12 is three bytes because EE has its high bit
        // set. Keys come back upper case in stream order, and values come back lower case.
        Dictionary<string, string> aid = Common.processTLVUnencrypted(Common.getByteArray("ffe401029f0607a0000000051010ffe10101dfee1203aabbcc"), false);
        Assert.Equal(new[] { "FFE4", "9F06", "FFE1", "DFEE12" }, aid.Keys.ToArray());
        Assert.Equal("a0000000051010", aid["9F06"]);
        Assert.Equal("aabbcc", aid["DFEE12"]);

        // With true, FFEE06's value is expected in upper case as "9F2201". 9F1E, whose length is
        // the long form 81 03 (3 bytes), keeps its lower-case value.
        Dictionary<string, string> vas = Common.processTLVUnencrypted(Common.getByteArray("ffee06039f2201" + "9f1e8103414243"), true);
        Assert.Equal("9F2201", vas["FFEE06"]);
        Assert.Equal("414243", vas["9F1E"]);

        // 5F2A claims 5 bytes where only 1 remains, so it is dropped and only 9F1A is kept.
        Assert.Equal(new[] { "9F1A" }, Common.processTLVUnencrypted(Common.getByteArray("9f1a0208405f2a0508"), false).Keys.ToArray());
    }

    [Fact]
    public void TransactionStream_FillsTracksEntryModeAndKsn()
    {
        IDTTransactionData data = new IDTTransactionData();
        byte[] tlv = Common.getByteArray("5606423431313131" + "570a4111111111111111d25f" + "9f390107" + "dfee120401020304");
        Common.processTLVStream(tlv, ref data, true);
        Assert.Equal("B41111", data.msr_track1);
        Assert.Equal(6, data.msr_track1Length);
        // The track 2 nibbles 4111111111111111 D 25 F become "4111111111111111=25": the D nibble
        // reads as '=' and the trailing F is dropped.
        Assert.Equal("4111111111111111=25", data.msr_track2);
        // The 9F39 value 07 is expected to mark a contactless EMV capture and to set isCTLS.
        // DFEE12 supplies the KSN.
        Assert.Equal(CAPTURE_CARD_TYPE.CTLS_EMV, data.captureCardType);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, data.msr_KSN);
        Assert.Equal(1, data.isCTLS);
        // Assert.Same: the transaction keeps the very array it was given.
        Assert.Same(tlv, data.emv_unencryptedTags);
    }

    [Fact]
    public void NextFrame_SplitsViVOAndStxFramesSkipsNoiseAndWaitsForTheRest()
    {
        byte[] ping = Common.grsiP2Command(0x18, 0x00);
        byte[] stx = { 0x02, 0x00, 0x02, 0x06, 0x41 };
        List<byte> buffer = new List<byte> { 0x78, 0x00 };
        buffer.AddRange(ping);
        buffer.AddRange(stx);
        // Two noise bytes come first, then a whole 16-byte ping, a 5-byte STX frame (02, length
        // 0002, 06 41) and the first 12 bytes of another ping.
        buffer.AddRange(ping.Take(12));
        Assert.Equal(ping, IDTechComm.nextFrame(buffer));
        Assert.Equal(stx, IDTechComm.nextFrame(buffer));
        // The partial ping gives null and stays in the buffer until its last 4 bytes arrive, after
        // which the buffer ends empty.
        Assert.Null(IDTechComm.nextFrame(buffer));
        buffer.AddRange(ping.Skip(12));
        Assert.Equal(ping, IDTechComm.nextFrame(buffer));
        Assert.Empty(buffer);

        // Flipping the last CRC byte must fail the check that the intact frame passes.
        byte[] damaged = (byte[])ping.Clone();
        damaged[damaged.Length - 1] ^= 0xFF;
        Assert.True(IDTechComm.crcIsValid(ping));
        Assert.False(IDTechComm.crcIsValid(damaged));
    }
}

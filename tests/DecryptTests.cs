/*
 * Checks the demo's Decrypt helpers: key derivation from a BDK and a KSN, decryption of data under
 * counters 1 and 2, and the messages that decrypt returns as its output for malformed input.
 */
using IDTechSDK;
using USDKDemo;
using Xunit;

public class DecryptTests
{
    const string bdk = "0123456789ABCDEFFEDCBA9876543210";

    [Fact]
    public void Derivation_FollowsTheX9241TestKeysAndDecryptsDataOfTwoCounters()
    {
        Assert.Equal("6ac292faa1315b4d858ab3a3d7d5933a", Common.getHexStringFromBytes(Decrypt.initialKey(Common.getByteArray(bdk), Common.getByteArray("FFFF9876543210E00000"))));
        Assert.Equal("448d3f076d8304036a55a3d7e0055a78", Common.getHexStringFromBytes(Decrypt.dataKey(Common.getByteArray(bdk), Common.getByteArray("FFFF9876543210E00001"))));
        // The 21 ASCII characters are padded with three zero bytes to 24 bytes, shown as 000000 in
        // the hex line and as three dots in the text line.
        Assert.Equal("Hex: " + Common.getHexStringFromBytes(System.Text.Encoding.ASCII.GetBytes("4761739001010010=2512")).ToUpper() + "000000\r\nText: 4761739001010010=2512...",
            Decrypt.decrypt(bdk, "FFFF9876543210E00001", "2DA042E288D90CE0929819769BA9C26A1CCAAE7AA8124B02"));
        // Spaces in the KSN are accepted, and 16 ciphertext bytes hold the 16 characters exactly.
        Assert.EndsWith("Text: Second card data", Decrypt.decrypt(bdk, "FFFF 9876 5432 10E0 0002", "60D6B59501F76D68DCA774EC978873CD"));
    }

    [Fact]
    public void BadInput_IsReportedInTheOutput()
    {
        // The BDK is checked before the data: this call also has bad data but reports the BDK.
        Assert.Equal("The BDK must be 16 bytes of hex.", Decrypt.decrypt("0123456789ABCDEFFEDCBA987654321G", "FFFF9876543210E00001", "00"));
        Assert.Equal("The KSN must be 10 bytes of hex.", Decrypt.decrypt(bdk, "FFFF9876543210E000", "0000000000000000"));
        Assert.Equal("The data must be hex, a multiple of 8 bytes.", Decrypt.decrypt(bdk, "FFFF9876543210E00001", "00112233"));
    }
}

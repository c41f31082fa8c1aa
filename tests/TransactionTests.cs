using System.IO;
using IDTechSDK;
using Xunit;

[Collection("reader")]
public class TransactionTests
{
    readonly Reader reader;

    public TransactionTests(Reader reader)
    {
        this.reader = reader;
        reader.Connect();
    }

    [Fact]
    public void StartWithACard_DeliversTheCardsTracksAndTheResultCanBeReadBackAndApproved()
    {
        // Track 2 is written with its ';' and '?' sentinels, but the assertions below expect it
        // without them, while track 1 keeps both.
        File.WriteAllText(reader.CardFile, "%B5454545454545454^MOUSE/MINNIE^2812101?\n;5454545454545454=28121010000?\n9f0607a0000000041010\n");
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.ctls_startTransaction(12.34, 0, 2, 0, 30, new byte[] { 0x8E, 0x5A }));
        IDTTransactionData card = reader.WaitFor(DeviceState.TransactionData).CardData;
        Assert.Equal("%B5454545454545454^MOUSE/MINNIE^2812101?", card.msr_track1);
        Assert.Equal("5454545454545454=28121010000", card.msr_track2);
        Assert.Equal(EVENT_TRANSACTION_DATA_Types.TRANSACTION_EMV, card.Event);
        Assert.Equal(EMV_RESULT_CODE.GO_ONLINE, card.emv_resultCode);
        // The amount 12.34 comes back under tag 9F02 as the twelve-digit string 000000001234, with
        // no decimal point.
        Assert.Equal("000000001234", Common.processTLVUnencrypted(card.emv_unencryptedTags, false)["9F02"]);
        Assert.False(File.Exists(reader.CardFile));

        IDTTransactionData stored = new IDTTransactionData();
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_getTransactionResults(ref stored));
        Assert.Equal(card.msr_track2, stored.msr_track2);
        Assert.Equal(CAPTURE_CARD_TYPE.CTLS_EMV, stored.captureCardType);
        // The stored copy has the same track 2, but a different Event value than the callback
        // delivered.
        Assert.Equal(EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_STIPE, stored.Event);

        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.ctls_updateBalance(0, null, null, null));
    }

    [Fact]
    public void Cancel_EndsThePendingTransactionAndWithNothingPendingReportsNoCancel()
    {
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.ctls_startTransaction(1.00, 0, 2, 0, 30, null));
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.ctls_cancelTransaction());
        Assert.NotNull(reader.WaitFor(DeviceState.TransactionCancelled));
        reader.ClearEvents();
        // With nothing pending, cancel still returns success, and the difference shows only as the
        // missing event.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.ctls_cancelTransaction());
        Assert.Null(reader.WaitFor(DeviceState.TransactionCancelled, 500));
    }

    [Fact]
    public void NoCardInTime_ReportsTheDeviceTimeout()
    {
        // The fifth argument of 1 is the smallest timeout the bounds test accepts, so the timeout
        // event arrives within the default wait.
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.ctls_startTransaction(1.00, 0, 2, 0, 1, null));
        Assert.Equal(RETURN_CODE.RETURN_CODE_IDG_TIMEOUT, reader.WaitFor(DeviceState.TransactionTimeout).Code);
        Assert.Null(reader.WaitFor(DeviceState.TransactionData, 100));
    }

    [Fact]
    public void AmountsAndTimeoutOutOfBounds_AreRefusedBeforeAnythingIsSent()
    {
        IDT_KioskIII kiosk = IDT_KioskIII.SharedController;
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_startTransaction(-0.01, 0, 2, 0, 30, null));
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_startTransaction(10000000000.00, 0, 2, 0, 30, null));
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_startTransaction(1.00, -1, 2, 0, 30, null));
        // Timeouts of 0 and 256 are refused, while 1 and 30 are accepted in the other tests.
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_startTransaction(1.00, 0, 2, 0, 0, null));
        Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_INPUT, kiosk.ctls_startTransaction(1.00, 0, 2, 0, 256, null));
        // Because no DATA_IN event arrives within 300 ms, none of the refused calls reached the
        // reader.
        Assert.Null(reader.WaitFor(DeviceState.DATA_IN, 300));
    }
}

namespace IDTechSDK
{
    public class IDTTransactionData
    {
        public EVENT_TRANSACTION_DATA_Types Event;
        public EVENT_NOTIFICATION_Types Notification;
        public CAPTURE_CARD_TYPE captureCardType;
        public CAPTURE_ENCRYPT_TYPE captureEncryptType = CAPTURE_ENCRYPT_TYPE.NONE;
        public CTLS_APPLICATION ctlsApplication;
        public EMV_RESULT_CODE emv_resultCode;
        public string device_RSN;
        public byte[] emv_clearingRecord, emv_encryptedTags, emv_maskedTags, emv_unencryptedTags;
        public bool emv_hasAdvise, emv_hasReversal;
        public int iccPresent, isCTLS;
        public byte[] mac, macKSN, msr_KSN, msr_rawData;
        public byte[] msr_encTrack1, msr_encTrack2, msr_encTrack3, msr_hashTrack1, msr_hashTrack2, msr_hashTrack3;
        public string msr_track1, msr_track2, msr_track3;
        public int msr_track1Length, msr_track2Length, msr_track3Length;
        public string pin_KSN, pin_pinblock, pin_KeyEntry;

        /// <summary>
        /// Attribute byte of a stored result: bit 0 set for a contactless capture, bit 1 set for
        /// MSD (else EMV); encryptType is the CAPTURE_ENCRYPT_TYPE of the data.
        /// </summary>
        public static void setTransactionAttributes(byte attributes, ref IDTTransactionData results, int encryptType)
        {
            bool ctls = (attributes & 0x01) != 0;
            results.isCTLS = ctls ? 1 : 2;
            results.captureCardType = !ctls ? CAPTURE_CARD_TYPE.MSR : (attributes & 0x02) != 0 ? CAPTURE_CARD_TYPE.CTLS_MSD : CAPTURE_CARD_TYPE.CTLS_EMV;
            results.captureEncryptType = (CAPTURE_ENCRYPT_TYPE)encryptType;
        }
    }
}

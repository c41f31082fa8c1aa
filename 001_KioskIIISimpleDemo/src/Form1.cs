/*
 * Drives a Kiosk III reader through the IDTechSDK's IDT_KioskIII controller from a Windows Forms
 * window: buttons read the firmware version and start or cancel a contactless transaction, and
 * radio buttons choose USB or a numbered serial port. Button results are written straight into the
 * upper output box, while everything the SDK reports later arrives through MessageCallBack, which
 * the constructor registers. Because that callback can arrive off the UI thread, it sends its text
 * through SetOutputText or SetOutputTextLog, and both move the call onto the UI thread with
 * Invoke. Transaction results go to displayCardData, which builds tracks, keys, TLV tag lists and
 * result codes into one block of text, using tlvToValues to turn each TLV buffer into "key: value"
 * lines. Hex command traffic goes to the lower log box, and status and card data go to the upper
 * box.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using IDTechSDK;

namespace KioskIII_Simple_Demo
{
    /// <summary>
    /// This class implements a simple application for demonstrating the basic functionality of the Kiosk III SDK
    /// </summary>
    public class Form1 : Form
    {
        #region Constructors

        public Form1()
        {
            InitializeComponent();
            // The callback is registered after InitializeComponent so that tbOutput and logOutput
            // exist before the SDK can report anything.
            IDT_KioskIII.setCallback(new CallBack(MessageCallBack));
        }
        #endregion

        /// <summary>
        /// Only state, data and cardData are read here; the other parameters are ignored. State
        /// values that have no case, and the group of "Ready" states below, produce no output.
        /// </summary>
        void MessageCallBack(IDT_DEVICE_Types type, DeviceState state, byte[] data, IDTTransactionData cardData, EMV_Callback emvCallback, RETURN_CODE transactionResultCode)
        {
            switch (state)
            {
                case DeviceState.ToConnect:
                    SetOutputText("Callback:ToConnect\n");
                    break;
                case DeviceState.DefaultDeviceTypeChange:
                    SetOutputText("Callback:DefaultDeviceTypeChange\n");
                    break;
                case DeviceState.Connected:
                    SetOutputText("Callback:Connected\n");
                    break;
                case DeviceState.Disconnected:
                    SetOutputText("Callback:Disconnected\n");
                    break;
                case DeviceState.ConnectionFailed:
                    SetOutputText("Callback:ConnectionFailed\n");
                    break;
                case DeviceState.TransactionData:
                    SetOutputText("Callback:TransactionData\n");
                    displayCardData(cardData);
                    break;
                case DeviceState.SendData:
                    // Raw bytes for SendData and ReceivedData go to the lower log box as hex,
                    // which keeps them apart from the status lines in tbOutput.
                    SetOutputTextLog(" IN: " + Common.getHexStringFromBytes(data));
                    break;
                case DeviceState.ReceivedData:
                    SetOutputTextLog(" OUT: " + Common.getHexStringFromBytes(data));
                    break;
                case DeviceState.CommandTimeout:
                    SetOutputText("Command Timeout\n");
                    break;
                case DeviceState.CtlsCardAction:
                    // A null or empty buffer prints nothing at all. Only the first byte is read,
                    // as a bit mask.
                    if (data != null && data.Length > 0)
                    {
                        // Each set bit appends one word, in the order the checks run rather than
                        // in bit order. For example, 0x0A has bits 0x02 and 0x08 set, so it gives
                        // "Card Action Request: REMOVE TAP ".
                        byte actionRequired = data[0];
                        StringBuilder sb = new StringBuilder("Card Action Request: ");
                        if ((actionRequired & 0x01) == 0x01)
                        {
                            sb.Append("INSERT ");
                        }
                        if ((actionRequired & 0x10) == 0x10)
                        {
                            sb.Append("REINSERT ");
                        }
                        if ((actionRequired & 0x02) == 0x02)
                        {
                            sb.Append("REMOVE ");
                        }
                        if ((actionRequired & 0x04) == 0x04)
                        {
                            sb.Append("SWIPE ");
                        }
                        if ((actionRequired & 0x20) == 0x20)
                        {
                            sb.Append("SWIPE_AGAIN ");
                        }
                        if ((actionRequired & 0x08) == 0x08)
                        {
                            sb.Append("TAP ");
                        }
                        if ((actionRequired & 0x40) == 0x40)
                        {
                            sb.Append("TAP_AGAIN ");
                        }
                        // The extra "\n" plus the "\r\n" that SetOutputText adds leaves a blank
                        // line after each request.
                        SetOutputText(sb.ToString() + "\n");
                    }
                    break;
                case DeviceState.MSRDecodeError:
                    SetOutputText("Callback:MSRDecodeError\n");
                    break;
                case DeviceState.SwipeTimeout:
                    SetOutputText("Callback:SwipeTimeout\n");
                    break;
                case DeviceState.TransactionCancelled:
                    SetOutputText("Callback:TransactionCancelled\n");
                    break;
                case DeviceState.TransactionTimeout:
                    SetOutputText("Callback:DeviceTimeout\n");
                    break;
                case DeviceState.TransactionFailed:
                    SetOutputText("Callback:TransactionFailed\n");
                    break;
                case DeviceState.SwipeReady:
                case DeviceState.InsertedReady:
                case DeviceState.InsertOrSwipeReady:
                case DeviceState.TapReady:
                case DeviceState.TapOrSwipeReady:
                case DeviceState.TapOrInsertReady:
                case DeviceState.TapOrInsertOrSwipeReady:
                    break;
                case DeviceState.EMVCallback:
                    SetOutputText("Callback:EMVCallback\n");
                    break;
            }
        }

        /// <summary>
        /// The text is built in one string and written with a single SetOutputText call, so the
        /// whole block appears together. The raw swipe dump is the only exception: it is written
        /// first, as its own entry. Fields that are null, empty or zero length are skipped, so even
        /// a transaction with no data still appends one empty line.
        /// </summary>
        void displayCardData(IDTTransactionData cardData)
        {
            String output = "";

            if (cardData.Event == EVENT_TRANSACTION_DATA_Types.Swiped_Data_Captured)
            {
                // Each raw byte becomes two uppercase hex digits, joined with no separator. For
                // example, bytes 0x02 and 0xAF give "02AF", after the length in brackets.
                SetOutputText("Data received: (Length [" + cardData.msr_rawData.Length.ToString() + "])\n" + string.Concat(cardData.msr_rawData.ToArray().Select(b => b.ToString("X2")).ToArray()) + "\r\n");
            }

            if (cardData.device_RSN != null && cardData.device_RSN.Length > 0)
            {
                output += "Serial Number: " + cardData.device_RSN + "\r\n";
            }

            // Clear track text is gated on its length field, while the encrypted and hash buffers
            // below are gated only on being non-null.
            if (cardData.msr_track1Length > 0)
            {
                output += "Track 1: " + cardData.msr_track1 + "\r\n";
            }
            if (cardData.msr_encTrack1 != null)
            {
                output += "Track 1 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack1) + "\r\n";
            }
            if (cardData.msr_hashTrack1 != null)
            {
                output += "Track 1 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack1) + "\r\n";
            }

            if (cardData.msr_track2Length > 0)
            {
                output += "Track 2: " + cardData.msr_track2 + "\r\n";
            }
            if (cardData.msr_encTrack2 != null)
            {
                output += "Track 2 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack2) + "\r\n";
            }
            if (cardData.msr_hashTrack2 != null)
            {
                output += "Track 2 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack2) + "\r\n";
            }

            if (cardData.msr_track3Length > 0)
            {
                output += "Track 3: " + cardData.msr_track3 + "\r\n";
            }
            if (cardData.msr_encTrack3 != null)
            {
                output += "Track 3 Encrypted: " + Common.getHexStringFromBytes(cardData.msr_encTrack3) + "\r\n";
            }
            if (cardData.msr_hashTrack3 != null)
            {
                output += "Track 3 Hash: " + Common.getHexStringFromBytes(cardData.msr_hashTrack3) + "\r\n";
            }

            if (cardData.msr_KSN != null)
            {
                output += "KSN: " + Common.getHexStringFromBytes(cardData.msr_KSN) + "\r\n";
            }

            if (cardData.emv_clearingRecord != null && cardData.emv_clearingRecord.Length > 0)
            {
                output += "\r\nCTLS Clearing Record: \r\n";
                output += Common.getHexStringFromBytes(cardData.emv_clearingRecord) + "\r\n";
                // Each decoded tag is printed as "key: value". This loop does the same work as
                // tlvToValues.
                foreach (var keyValPair in Common.processTLVUnencrypted(cardData.emv_clearingRecord, false))
                {
                    output += keyValPair.Key + ": " + keyValPair.Value + "\r\n";
                }
                output += "\r\n\r\n";
            }

            if (cardData.emv_unencryptedTags != null && cardData.emv_unencryptedTags.Length > 0)
            {
                output += "\r\n======================== \r\n";
                output += "\r\nUnencrypted Tags: \r\n";
                output += Common.getHexStringFromBytes(cardData.emv_unencryptedTags) + "\r\n\r\n";
                output += tlvToValues(cardData.emv_unencryptedTags);
                output += "\r\n======================== \r\n";
            }

            if (cardData.emv_encryptedTags != null && cardData.emv_encryptedTags.Length > 0)
            {
                output += "\r\n======================== \r\n";
                output += "\r\nEncrypted Tags: \r\n";
                output += Common.getHexStringFromBytes(cardData.emv_encryptedTags) + "\r\n\r\n";
                output += tlvToValues(cardData.emv_encryptedTags);
                output += "\r\n======================== \r\n";
            }

            if (cardData.emv_maskedTags != null && cardData.emv_maskedTags.Length > 0)
            {
                output += "\r\n======================== \r\n";
                output += "\r\nMasked Tags: \r\n";
                output += Common.getHexStringFromBytes(cardData.emv_maskedTags) + "\r\n\r\n";
                output += tlvToValues(cardData.emv_maskedTags);
                output += "\r\n======================== \r\n";
            }
            if (cardData.emv_hasAdvise)
                output += "CARD RESPONSE HAS ADVISE\r\n";
            if (cardData.emv_hasReversal)
                output += "CARD RESPONSE HAS REFERSAL\r\n";

            // iccPresent and isCTLS are read as three-way values: 1 prints TRUE, 2 prints FALSE,
            // and any other value prints nothing.
            if (cardData.iccPresent == 1) output += "ICC Present: TRUE\r\n";
            if (cardData.iccPresent == 2) output += "ICC Present: FALSE\r\n";
            if (cardData.isCTLS == 1) output += "CTLS Capture: TRUE\r\n";
            if (cardData.isCTLS == 2) output += "CTLS Capture: FALSE\r\n";
            if (cardData.captureCardType == CAPTURE_CARD_TYPE.CONTACT)
                output += "Card Type: CONTACT\r\n";
            else if (cardData.captureCardType == CAPTURE_CARD_TYPE.CTLS_EMV)
                output += "Card Type: CTLS EMV\r\n";
            else if (cardData.captureCardType == CAPTURE_CARD_TYPE.CTLS_MSD)
                output += "Card Type: CTLS MSD\r\n";
            else if (cardData.captureCardType == CAPTURE_CARD_TYPE.MSR)
                output += "Card Type: MSR\r\n";

            if (cardData.Event == EVENT_TRANSACTION_DATA_Types.Transaction_Data_Captured)
            {
                // This line is skipped for contactless captures (isCTLS == 1) and when the type is
                // NONE. Any type other than TDES is labelled AES.
                if (cardData.isCTLS != 1 && cardData.captureEncryptType != CAPTURE_ENCRYPT_TYPE.NONE)
                    output += "Capture Encrypt Type: " + (cardData.captureEncryptType == CAPTURE_ENCRYPT_TYPE.TDES ? "TDES" : "AES") + "\r\n";
                // Result codes without a case here add nothing to the output.
                switch (cardData.emv_resultCode)
                {
                    case EMV_RESULT_CODE.APPROVED:
                        output += "EMV RESULT: EMV_RESULT_CODE_APPROVED\r\n";
                        break;
                    case EMV_RESULT_CODE.APPROVED_OFFLINE:
                        output += "EMV RESULT: EMV_RESULT_CODE_APPROVED_OFFLINE\r\n";
                        break;
                    case EMV_RESULT_CODE.DECLINED_OFFLINE:
                        output += "EMV RESULT: EMV_RESULT_CODE_DECLINED_OFFLINE\r\n";
                        break;
                    case EMV_RESULT_CODE.DECLINED:
                        output += "EMV RESULT: EMV_RESULT_CODE_DECLINED\r\n";
                        break;
                    case EMV_RESULT_CODE.GO_ONLINE:
                        output += "EMV RESULT: EMV_RESULT_CODE_GO_ONLINE\r\n";
                        break;
                    case EMV_RESULT_CODE.CALL_YOUR_BANK:
                        output += "EMV RESULT: EMV_RESULT_CODE_CALL_YOUR_BANK\r\n";
                        break;
                    case EMV_RESULT_CODE.NOT_ACCEPTED:
                        output += "EMV RESULT: EMV_RESULT_CODE_NOT_ACCEPTED\r\n";
                        break;
                    case EMV_RESULT_CODE.FALLBACK_TO_MSR:
                        output += "EMV RESULT: EMV_RESULT_CODE_FALLBACK_TO_MSR\r\n";
                        break;
                    case EMV_RESULT_CODE.TIMEOUT:
                        output += "EMV RESULT: EMV_RESULT_CODE_TIMEOUT\r\n";
                        break;
                    case EMV_RESULT_CODE.AUTHENTICATE_TRANSACTION:
                        output += "EMV RESULT: EMV_RESULT_CODE_AUTHENTICATE_TRANSACTION\r\n";
                        break;
                    case EMV_RESULT_CODE.SWIPE_NON_ICC:
                        output += "EMV RESULT: EMV_RESULT_CODE_SWIPE_NON_ICC\r\n";
                        break;
                    case EMV_RESULT_CODE.CTLS_TWO_CARDS:
                        output += "EMV RESULT: EMV_RESULT_CODE_CTLS_TWO_CARDS\r\n";
                        break;
                    case EMV_RESULT_CODE.CTLS_TERMINATE_TRY_ANOTHER:
                        output += "EMV RESULT: EMV_RESULT_CODE_CTLS_TERMINATE_TRY_ANOTHER\r\n";
                        break;
                    case EMV_RESULT_CODE.CTLS_TERMINATE:
                        output += "EMV RESULT: EMV_RESULT_CODE_CTLS_TERMINATE\r\n";
                        break;
                }

            }

            SetOutputText(output);
        }

        /// <summary>
        /// Uses the same Common.processTLVUnencrypted call as the clearing-record block, with one
        /// line per tag. An empty result gives an empty string.
        /// </summary>
        string tlvToValues(byte[] tlv)
        {
            string output = "";
            foreach (var keyValPair in Common.processTLVUnencrypted(tlv, false))
            {
                output += keyValPair.Key + ": " + keyValPair.Value + "\r\n";
            }
            return output;
        }

        /// <summary>
        /// The signature matches both SetOutputText and SetOutputTextLog, so either one can hand
        /// itself to Invoke.
        /// </summary>
        delegate void SetTextCallback(string text);

        /// <summary>
        /// When called off the UI thread, it calls itself again through Invoke on the UI thread.
        /// Invoke is synchronous, so the SDK's callback thread waits until the text has been
        /// appended.
        /// </summary>
        private void SetOutputText(string text)
        {
            if (tbOutput.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetOutputText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                try
                {
                    // "\r\n" is always added, so callers that end their text with a newline get a
                    // blank line after it. Any exception from AppendText is swallowed, so a failed
                    // write neither stops the callback nor shows an error.
                    tbOutput.AppendText(text + "\r\n");
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Works like SetOutputText, but writes to logOutput, the box that holds hex traffic.
        /// </summary>
        private void SetOutputTextLog(string text)
        {
            if (logOutput.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetOutputTextLog);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                try
                {
                    logOutput.AppendText(text + "\r\n");
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The null check matters because InitializeComponent never assigns components.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.logOutput = new System.Windows.Forms.TextBox();
            this.btnCancelEMVTransaction = new System.Windows.Forms.Button();
            this.btnStartEMVTransaction = new System.Windows.Forms.Button();
            this.btnFirmwareVersion = new System.Windows.Forms.Button();
            this.tbOutput = new System.Windows.Forms.TextBox();
            this.rbCOMM = new System.Windows.Forms.RadioButton();
            this.rbUSB = new System.Windows.Forms.RadioButton();
            this.tbCOMPort = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // logOutput
            // 
            this.logOutput.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.logOutput.BackColor = System.Drawing.SystemColors.HighlightText;
            this.logOutput.Location = new System.Drawing.Point(12, 311);
            this.logOutput.Multiline = true;
            this.logOutput.Name = "logOutput";
            this.logOutput.ReadOnly = true;
            this.logOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logOutput.Size = new System.Drawing.Size(343, 188);
            this.logOutput.TabIndex = 98;
            // 
            // btnCancelEMVTransaction
            // 
            this.btnCancelEMVTransaction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancelEMVTransaction.Location = new System.Drawing.Point(12, 115);
            this.btnCancelEMVTransaction.Name = "btnCancelEMVTransaction";
            this.btnCancelEMVTransaction.Size = new System.Drawing.Size(348, 23);
            this.btnCancelEMVTransaction.TabIndex = 97;
            this.btnCancelEMVTransaction.Text = "Cancel CTLS Transction";
            this.btnCancelEMVTransaction.UseVisualStyleBackColor = true;
            this.btnCancelEMVTransaction.Click += new System.EventHandler(this.btnCancelEMVTransaction_Click);
            // 
            // btnStartEMVTransaction
            // 
            this.btnStartEMVTransaction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStartEMVTransaction.Location = new System.Drawing.Point(12, 86);
            this.btnStartEMVTransaction.Name = "btnStartEMVTransaction";
            this.btnStartEMVTransaction.Size = new System.Drawing.Size(348, 23);
            this.btnStartEMVTransaction.TabIndex = 96;
            this.btnStartEMVTransaction.Text = "Start CTLS Transaction";
            this.btnStartEMVTransaction.UseVisualStyleBackColor = true;
            this.btnStartEMVTransaction.Click += new System.EventHandler(this.btnStartEMVTransaction_Click);
            // 
            // btnFirmwareVersion
            // 
            this.btnFirmwareVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnFirmwareVersion.Location = new System.Drawing.Point(12, 57);
            this.btnFirmwareVersion.Name = "btnFirmwareVersion";
            this.btnFirmwareVersion.Size = new System.Drawing.Size(348, 23);
            this.btnFirmwareVersion.TabIndex = 95;
            this.btnFirmwareVersion.Text = "Firmware Version";
            this.btnFirmwareVersion.UseVisualStyleBackColor = true;
            this.btnFirmwareVersion.Click += new System.EventHandler(this.btnFirmwareVersion_Click);
            // 
            // tbOutput
            // 
            this.tbOutput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbOutput.BackColor = System.Drawing.SystemColors.HighlightText;
            this.tbOutput.Location = new System.Drawing.Point(12, 144);
            this.tbOutput.Multiline = true;
            this.tbOutput.Name = "tbOutput";
            this.tbOutput.ReadOnly = true;
            this.tbOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbOutput.Size = new System.Drawing.Size(343, 161);
            this.tbOutput.TabIndex = 94;
            // 
            // rbCOMM
            // 
            this.rbCOMM.AutoSize = true;
            this.rbCOMM.Location = new System.Drawing.Point(77, 9);
            this.rbCOMM.Name = "rbCOMM";
            this.rbCOMM.Size = new System.Drawing.Size(52, 17);
            this.rbCOMM.TabIndex = 93;
            this.rbCOMM.Text = "COM:";
            this.rbCOMM.UseVisualStyleBackColor = true;
            // 
            // rbUSB
            // 
            this.rbUSB.AutoSize = true;
            this.rbUSB.Checked = true;
            this.rbUSB.Location = new System.Drawing.Point(12, 9);
            this.rbUSB.Name = "rbUSB";
            this.rbUSB.Size = new System.Drawing.Size(47, 17);
            this.rbUSB.TabIndex = 91;
            this.rbUSB.TabStop = true;
            this.rbUSB.Text = "USB";
            this.rbUSB.UseVisualStyleBackColor = true;
            this.rbUSB.CheckedChanged += new System.EventHandler(this.rbUSB_CheckedChanged);
            // 
            // tbCOMPort
            // 
            this.tbCOMPort.Location = new System.Drawing.Point(130, 8);
            this.tbCOMPort.Name = "tbCOMPort";
            this.tbCOMPort.Size = new System.Drawing.Size(45, 20);
            this.tbCOMPort.TabIndex = 92;
            this.tbCOMPort.Text = "1";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(367, 511);
            this.Controls.Add(this.logOutput);
            this.Controls.Add(this.btnCancelEMVTransaction);
            this.Controls.Add(this.btnStartEMVTransaction);
            this.Controls.Add(this.btnFirmwareVersion);
            this.Controls.Add(this.tbOutput);
            this.Controls.Add(this.rbCOMM);
            this.Controls.Add(this.rbUSB);
            this.Controls.Add(this.tbCOMPort);
            this.Name = "Form1";
            this.Text = "Kiosk III";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Apart from components, these controls are created and laid out by InitializeComponent.
        /// </summary>
        private IContainer components;
        private TextBox logOutput;
        private Button btnCancelEMVTransaction;
        private Button btnStartEMVTransaction;
        private Button btnFirmwareVersion;
        private TextBox tbOutput;
        private RadioButton rbCOMM;
        private RadioButton rbUSB;
        /// <summary>
        /// The port number is read only when the USB radio button changes state, so editing this
        /// box later has no effect until the selection is toggled again.
        /// </summary>
        private TextBox tbCOMPort;

        /// <summary>
        /// rbUSB and rbCOMM share one container, so choosing COM clears USB and raises this handler
        /// too. One handler therefore covers both directions.
        /// </summary>
        private void rbUSB_CheckedChanged(object sender, EventArgs e)
        {
            if (rbUSB.Checked)
            {
                IDT_KioskIII.useUSB();
            }
            else
            {
                // Switches to the serial port whose number is currently typed in tbCOMPort.
                IDT_KioskIII.useSerialPort(Convert.ToInt32(tbCOMPort.Text));
            }
        }


        /// <summary>
        /// Button handlers run on the UI thread, so they append to tbOutput directly instead of
        /// going through SetOutputText.
        /// </summary>
        private void btnFirmwareVersion_Click(object sender, EventArgs e)
        {

            string version = "";

            // version is passed by ref and is printed only when the call returns
            // RETURN_CODE_DO_SUCCESS.
            RETURN_CODE result = IDT_KioskIII.SharedController.device_getFirmwareVersion(ref version);
            if (result == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Firmware Ver: " + version + "\r\n");
            }
            else
            {
                // The code is cast to ushort and formatted with {0:X}, which has no padding. For
                // example, a code of 10 prints as "0xA", followed by the text from
                // errorCode.getErrorString.
                tbOutput.AppendText("Get Firmware Fail Error Code: 0x" + (string.Format("{0:X}", (ushort)result) + ": " + errorCode.getErrorString(result)) + "\r\n");
            }
        }

        private void btnStartEMVTransaction_Click(object sender, EventArgs e)
        {
            byte[] forwardingInstruction = { 0x8E, 0x5A };
            // The call's return value only shows whether the transaction started. Card data and
            // card actions for it arrive later through MessageCallBack, as TransactionData and
            // CtlsCardAction.
            RETURN_CODE result = IDT_KioskIII.SharedController.ctls_startTransaction(1.00, 0.0, 2, 0, 30, forwardingInstruction);
            if (result == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Start CTLS Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Start CTLS failed Error Code: 0x" + (string.Format("{0:X}", (ushort)result) + ": " + errorCode.getErrorString(result)) + "\r\n");
            }
        }

        private void btnCancelEMVTransaction_Click(object sender, EventArgs e)
        {
            // Only success or failure of the cancel request is shown here. Any
            // TransactionCancelled state arrives separately through MessageCallBack.
            RETURN_CODE result = IDT_KioskIII.SharedController.ctls_cancelTransaction();
            if (result == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                tbOutput.AppendText("Cancel Transaction Successful\r\n");
            }
            else
            {
                tbOutput.AppendText("Cancel Transaction failed Error Code: 0x" + (string.Format("{0:X}", (ushort)result) + ": " + errorCode.getErrorString(result)) + "\r\n");
            }
        }
    }
}

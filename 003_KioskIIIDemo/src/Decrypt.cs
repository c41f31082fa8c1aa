/*
 * Shows a small window where a BDK, a KSN and ciphertext are typed as hex. The Decrypt button
 * writes the result of the static decrypt method into a read-only output box. decrypt checks the
 * three input lengths, then asks dataKey for the key. dataKey starts from initialKey and applies
 * nextKey once for each set bit of the KSN counter, from the highest bit down, then turns the
 * result into the data variant. The ciphertext is decrypted under that key in CBC mode with no
 * padding. All these methods are static and work on byte arrays, so they can be called without
 * opening the form.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using IDTechSDK;

namespace USDKDemo
{
    /// <summary>
    /// Decrypts card data with the TDES DUKPT data key (ANSI X9.24-1) derived from a BDK and a
    /// KSN, TDES-CBC with a zero IV.
    /// </summary>
    public class Decrypt : Form
    {
        readonly TextBox tbBDK = new TextBox(), tbKSN = new TextBox(), tbData = new TextBox(), tbResult = new TextBox();

        public Decrypt()
        {
            Text = "Decryption";
            ClientSize = new Size(420, 330);
            string[] labels = { "BDK", "KSN", "Data" };
            TextBox[] boxes = { tbBDK, tbKSN, tbData };
            // Row i sits at y = 10 + 28*i. Labels are placed 3 pixels lower than their boxes so
            // the text lines up.
            for (int i = 0; i < boxes.Length; i++)
            {
                Controls.Add(new Label { Text = labels[i], Location = new Point(10, 13 + 28 * i), Size = new Size(40, 20) });
                boxes[i].Location = new Point(55, 10 + 28 * i);
                boxes[i].Size = new Size(355, 20);
                Controls.Add(boxes[i]);
            }
            Button decryptButton = new Button { Text = "Decrypt", Location = new Point(55, 94), Size = new Size(100, 23) };
            // The three boxes are read when the button is clicked, not when the form is built.
            decryptButton.Click += (sender, e) => tbResult.Text = decrypt(tbBDK.Text, tbKSN.Text, tbData.Text);
            Controls.Add(decryptButton);
            tbResult.Multiline = true;
            tbResult.ReadOnly = true;
            tbResult.ScrollBars = ScrollBars.Vertical;
            tbResult.Location = new Point(10, 125);
            tbResult.Size = new Size(400, 195);
            Controls.Add(tbResult);
        }

        /// <summary>The output box's text: the clear data as hex and as text, or what is wrong with the input.</summary>
        public static string decrypt(string bdkHex, string ksnHex, string dataHex)
        {
            // Spaces are stripped first, so hex typed in groups such as "01 23 45" is accepted.
            byte[] bdk = Common.getByteArray(bdkHex.Replace(" ", ""));
            byte[] ksn = Common.getByteArray(ksnHex.Replace(" ", ""));
            byte[] data = Common.getByteArray(dataHex.Replace(" ", ""));
            // A 16-byte BDK is a two-key TDES key. The 10-byte KSN holds its counter in the last
            // 21 bits.
            if (bdk.Length != 16)
                return "The BDK must be 16 bytes of hex.";
            if (ksn.Length != 10)
                return "The KSN must be 10 bytes of hex.";
            // With PaddingMode.None the ciphertext must fill whole 8-byte blocks. For example, 24
            // bytes pass and 20 are rejected here rather than by the cipher.
            if (data.Length == 0 || data.Length % 8 != 0)
                return "The data must be hex, a multiple of 8 bytes.";
            try
            {
                using (TripleDES tdes = TripleDES.Create())
                {
                    tdes.Mode = CipherMode.CBC;
                    tdes.Padding = PaddingMode.None;
                    tdes.IV = new byte[8];
                    // The Key setter can throw CryptographicException for a key TripleDES rejects,
                    // such as one with equal halves. The catch below turns that into a message.
                    tdes.Key = dataKey(bdk, ksn);
                    byte[] clear = tdes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
                    // Only bytes 32 to 126 are shown as characters; any other byte becomes '.'.
                    // For example, 41 00 42 shows as "A.B".
                    string text = new string(clear.Select(b => b >= 32 && b < 127 ? (char)b : '.').ToArray());
                    return "Hex: " + Common.getHexStringFromBytes(clear).ToUpper() + "\r\nText: " + text;
                }
            }
            catch (CryptographicException ex)
            {
                return "Decryption failed: " + ex.Message;
            }
        }

        static byte[] xor(byte[] a, byte[] b)
        {
            // The result has the length of a. b must be at least as long, or indexing b throws.
            return a.Select((x, i) => (byte)(x ^ b[i])).ToArray();
        }

        static byte[] tdesEncrypt(byte[] key, byte[] block)
        {
            using (TripleDES tdes = TripleDES.Create())
            {
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.None;
                tdes.Key = key;
                // Encrypts exactly one 8-byte block, starting at offset 0. Any extra bytes in
                // block are ignored.
                return tdes.CreateEncryptor().TransformFinalBlock(block, 0, 8);
            }
        }

        static byte[] desEncrypt(byte[] key, byte[] block)
        {
            using (DES des = DES.Create())
            {
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                // In ECB mode the IV is not used, so null is passed.
                return des.CreateEncryptor(key, null).TransformFinalBlock(block, 0, 8);
            }
        }

        /// <summary>
        /// XORed into the key for the left half of each nextKey step, and into the BDK for the
        /// initial key's right half.
        /// </summary>
        static readonly byte[] keyMask = Common.getByteArray("C0C0C0C000000000C0C0C0C000000000");

        /// <summary>The initial key (IPEK): the BDK, and the BDK under the C0C0 mask, each encrypting the KSN with its counter cleared.</summary>
        public static byte[] initialKey(byte[] bdk, byte[] ksn)
        {
            // Uses the KSN's first 8 bytes. Clearing the low 5 bits of byte 7 removes the top of
            // the 21-bit counter; bytes 8 and 9 are left out entirely. For example, ...E3 becomes
            // ...E0.
            byte[] register = ksn.Take(8).ToArray();
            register[7] &= 0xE0;
            return tdesEncrypt(bdk, register).Concat(tdesEncrypt(xor(bdk, keyMask), register)).ToArray();
        }

        /// <summary>The non-reversible key generation process of X9.24-1.</summary>
        static byte[] nextKey(byte[] key, byte[] register)
        {
            // Each half is built the same way: the right 8 bytes XOR the register, DES-encrypted
            // under the left 8 bytes, then XORed with the right 8 bytes again. The register must
            // be 8 bytes long.
            Func<byte[], byte[]> half = k =>
            {
                byte[] left = k.Take(8).ToArray(), right = k.Skip(8).ToArray();
                return xor(desEncrypt(left, xor(register, right)), right);
            };
            // The new key's left half comes from the masked key and its right half from the key
            // itself, giving 16 bytes again.
            return half(xor(key, keyMask)).Concat(half(key)).ToArray();
        }

        /// <summary>The current key for the KSN's 21-bit counter, then its data-encryption variant.</summary>
        public static byte[] dataKey(byte[] bdk, byte[] ksn)
        {
            byte[] key = initialKey(bdk, ksn);
            // Uses the KSN's last 8 bytes, so register[5..7] are KSN bytes 7 to 9, which hold the
            // counter.
            byte[] register = ksn.Skip(2).ToArray();
            // For example, KSN bytes 7 to 9 of E0 00 05 give counter 5, which is bits 0x4 and 0x1.
            int counter = ((register[5] & 0x1F) << 16) | (register[6] << 8) | register[7];
            register[5] &= 0xE0;
            register[6] = 0;
            register[7] = 0;
            // The loop walks bit 20 down to bit 0 and calls nextKey once per set bit, so there are
            // at most 21 steps. For counter 5, the register first ends 00 04 and then 00 05, with
            // a key step after each.
            for (int bit = 0x100000; bit > 0; bit >>= 1)
            {
                if ((counter & bit) == 0)
                    continue;
                // Each shift puts the bit into the byte it belongs to; the other two casts give 0.
                // For example, bit 0x100 sets register[6] to 01 and leaves register[5] and
                // register[7] unchanged.
                register[5] |= (byte)(bit >> 16);
                register[6] |= (byte)(bit >> 8);
                register[7] |= (byte)bit;
                key = nextKey(key, register);
            }
            // The current key is XORed with the data variant constant. Each of its halves is then
            // encrypted under the whole variant as a two-key TDES key, and the two results are
            // joined into the 16-byte data key.
            byte[] variant = xor(key, Common.getByteArray("0000000000FF00000000000000FF0000"));
            return tdesEncrypt(variant, variant.Take(8).ToArray()).Concat(tdesEncrypt(variant, variant.Skip(8).ToArray())).ToArray();
        }
    }
}

/*
 * Encrypts and decrypts strings with Rijndael using a 256-bit block, turning UTF-8 text into
 * Base64 ciphertext and back. The constructor sets the phrase, then Init derives the key and IV
 * from its SHA-512 hash and creates the cipher object that both methods use. Encrypt and Decrypt
 * each write through a CryptoStream into a memory buffer and flush the final block before reading
 * the result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Helpers
{
    public class Cryptography
    {
        private byte[] _key;
        private byte[] _iv;
        private string _phrase = "YOUR-DEFAULT-PASSPHRASE";

        private RijndaelManaged rijndael = null;

        public Cryptography()
        {
            Init();
        }

        public Cryptography(string phrase)
        {
            // The phrase must be assigned before Init runs, because the key and IV are derived
            // from it only there; assigning Phrase later leaves them unchanged.
            Phrase = phrase;
            Init();
        }

        private void Init()
        {
            GenerateKeys();
            rijndael = new RijndaelManaged();
            // A 256-bit block needs a 32-byte IV, which matches the 32 hash bytes that
            // GenerateKeys copies into the IV.
            rijndael.BlockSize = 256;
        }

        public string Phrase
        {
            get
            {
                return _phrase;
            }
            set
            {
                if (value == null || value.Length == 0)
                    throw new ArgumentNullException("Phrase", String.Format("{0} must not be null or empty string!", "Phrase"));

                _phrase = value;
            }
        }

        public string Encrypt(string toEncrypt)
        {
            if (toEncrypt == null || toEncrypt.Length == 0)
                throw new ArgumentNullException("toEncrypt", String.Format("{0} must not be null or empty string!", "toEncrypt"));

            string encrypt = null;

            CryptoStream cs = null;
            ICryptoTransform ict = null;
            MemoryStream ms = null;
            try
            {
                if (toEncrypt.Length > 0)
                {
                    Byte[] toEncryptArr = Encoding.UTF8.GetBytes(toEncrypt);

                    cs = new CryptoStream(ms = new MemoryStream(), ict = rijndael.CreateEncryptor(_key, _iv), CryptoStreamMode.Write);
                    cs.Write(toEncryptArr, 0, toEncryptArr.Length);
                    // Flushing pads and writes the last block. For example, a 5-byte input becomes
                    // one 32-byte block, which Base64 turns into 44 characters.
                    cs.FlushFinalBlock();

                    encrypt = Convert.ToBase64String(ms.ToArray());
                }
                else
                    encrypt = "";
            }
            finally
            {
                if (rijndael != null)
                    rijndael.Clear();

                if (ict != null)
                    ict.Dispose();

                if (ms != null)
                    ms.Close();
            }

            return encrypt;
        }

        public string Decrypt(string toDecrypt)
        {
            if (toDecrypt == null || toDecrypt.Length == 0)
                throw new ArgumentNullException("toDecrypt", String.Format("{0} must not be null or empty string!", "toDecrypt"));

            string decrypt = null;

            CryptoStream cs = null;
            ICryptoTransform ict = null;
            MemoryStream ms = null;
            try
            {
                if (toDecrypt.Length > 0)
                {
                    // FromBase64String throws FormatException when the input is not valid Base64.
                    Byte[] toEncryptArr = Convert.FromBase64String(toDecrypt);

                    cs = new CryptoStream(ms = new MemoryStream(), ict = rijndael.CreateDecryptor(_key, _iv), CryptoStreamMode.Write);
                    cs.Write(toEncryptArr, 0, toEncryptArr.Length);
                    // Flushing strips the padding added in Encrypt, so the buffer holds the
                    // original UTF-8 bytes when the same phrase was used.
                    cs.FlushFinalBlock();

                    Encoding encoding = Encoding.UTF8;

                    decrypt = encoding.GetString(ms.ToArray());
                }
                else
                    decrypt = "";
            }
            finally
            {
                if (rijndael != null)
                    rijndael.Clear();

                if (ict != null)
                    ict.Dispose();

                if (ms != null)
                    ms.Close();
            }

            return decrypt;
        }

        #region Private Methods
        private void GenerateKeys()
        {
            _key = new Byte[32];
            _iv = new Byte[32];

            // ASCII encoding turns each non-ASCII character into '?', so phrases that differ only
            // in such characters give the same key and IV.
            Byte[] phrase = ASCIIEncoding.ASCII.GetBytes(_phrase);

            SHA512Managed hashAlg = new SHA512Managed();
            hashAlg.ComputeHash(phrase);

            Byte[] hash = hashAlg.Hash;

            // SHA-512 yields 64 bytes. Bytes 0–31 become the 256-bit key and bytes 32–63 the IV,
            // so a given phrase gives the same pair every time.
            for (Int32 i = 0; i < 32; i++)
                _key[i] = hash[i];

            for (Int32 i = 32; i < 64; i++)
                _iv[i - 32] = hash[i];
        }
        #endregion
    }
}

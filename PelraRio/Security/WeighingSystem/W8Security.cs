using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Paddings;
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelraRio.Security.WeighingSystem
{
    /// <summary>
    /// Class allows a string phrase to be encrypted with a rijndael 256 cipher, and to be decrypted using the same phrase and cipher
    /// </summary>
    public class W8Security
    {
        private byte[] _key;
        private byte[] _iv;
        /// <summary>
        /// Used by the parameterless constructor. It is assigned directly and so never passes the
        /// setter's empty check.
        /// </summary>
        private string _phrase = "REPLACE_WITH_DEFAULT_PHRASE";
        RijndaelEngine rijndael;

        /// <summary>
        /// Create family class with default phrase
        /// </summary>
        public W8Security()
        {
            // Keys are derived from the default phrase.
            Init();
        }

        /// <summary>
        /// Create family class with phrase
        /// </summary>
        /// <param name="phrase">phrase used for encryption</param>
        public W8Security(string phrase)
        {
            // Phrase must be assigned before Init, because GenerateKeys reads _phrase. The setter
            // throws on null or empty before any key is built.
            this.Phrase = phrase;
            this.Init();
        }

        /// <summary>
        /// Derive the key and IV values from the phrase and set the rijndael engine cipher 
        /// </summary>
        private void Init()
        {
            // generate KEY and IV vals
            this.GenerateKeys();
            // 256-bit block size, so CBC needs a 32-byte IV, which GenerateKeys supplies.
            rijndael = new RijndaelEngine(256);
        }

        /// <summary>
        /// Phrase used for encryption
        /// </summary>
        public string Phrase
        {
            get { return _phrase; }
            set
            {
                //throw exception if phrase is empty
                if (value == null || value.Length == 0)
                {
                    throw new ArgumentNullException("Phrase", String.Format("{0} must not be null or empty string!", "Phrase"));
                }
                // Setting Phrase after construction does not rerun GenerateKeys. _key and _iv stay
                // tied to the phrase that was in place when Init ran.
                _phrase = value;
            }
        }

        /// <summary>
        /// Encrypt string
        /// </summary>
        /// <param name="toEncrypt">string to encrypt</param>
        /// <returns>encrypted string</returns>
        public string Encrypt(string toEncrypt)
        {
            //throw exception if toEncrypt is empty string
            if (toEncrypt == null || toEncrypt.Length == 0)
            {
                throw new ArgumentNullException("toEncrypt", String.Format("{0} must not be null or empty string!", "toEncrypt"));
            }

            //set return value
            string cipherOut = string.Empty;
            // A new padded cipher is built per call, so no buffered bytes carry over between
            // messages.
            var rj = new PaddedBufferedBlockCipher(new CbcBlockCipher(rijndael), new Pkcs7Padding());
            //create bouncy param
            var par = new ParametersWithIV(new KeyParameter(_key), _iv, 0, 32);

            //Indicates processing to encrypt
            if (toEncrypt.Length > 0)
            {
                //init cipher
                rj.Init(true, par);
                //convert encrypt string to byte array
                byte[] input = Encoding.UTF8.GetBytes(toEncrypt);
                //new byte array to process convert to
                byte[] output = new byte[rj.GetOutputSize(input.Length)];
                //process the transform
                int index = rj.ProcessBytes(input, output, 0);
                //process the transform
                rj.DoFinal(output, index);
                //convert byte array into string
                cipherOut = Convert.ToBase64String(output);
            }

            //return the string
            return cipherOut;
        }

        /// <summary>
        /// Decrypted string
        /// </summary>
        /// <param name="toDecrypt">string to decrypt</param>
        /// <returns>decrypted string</returns>
        public string Decrypt(string toDecrypt)
        {
            //throw exception if toDecrypt is empty string
            if (string.IsNullOrEmpty(toDecrypt))
            {
                throw new ArgumentNullException("toDecrypt", String.Format("{0} must not be null or empty string!", "toDecrypt"));
            }

            //set return value
            string messageOut = string.Empty;

            //create bouncy castle transform param
            var rj = new PaddedBufferedBlockCipher(new CbcBlockCipher(rijndael), new Pkcs7Padding());
            // Key, IV and cipher setup must match Encrypt exactly, or padding removal fails.
            var par = new ParametersWithIV(new KeyParameter(_key), _iv, 0, 32);

            //init for decrypt
            rj.Init(false, par);

            //convert to byte array
            byte[] input = Convert.FromBase64String(toDecrypt);
            //new byte array to process convert to
            byte[] output = new byte[rj.GetOutputSize(input.Length)];
            //process bytes
            int index = rj.ProcessBytes(input, output, 0);
            // DoFinal removes the padding and returns the bytes it wrote. Only index plus that
            // count is decoded, which drops the unused tail. A wrong phrase or altered input
            // usually throws during padding removal.
            int length = index + rj.DoFinal(output, index);

            //convert to string
            messageOut = Encoding.UTF8.GetString(output, 0, length);

            //return the string
            return messageOut;
        }

        /// <summary>
        /// Derive the keys for encryption/decryption from the phrase
        /// </summary>
        private void GenerateKeys()
        {
            //set to 32 byte with 32 byte for salt
            //so our hash key comes to 256 bits (8 bits per byte at 32 bytes)
            _key = new byte[32];
            // 32 bytes rather than 16, to match the 256-bit block size set in Init.
            _iv = new byte[32];
            
            //convert phrase to byte array
            byte[] pbytes = Encoding.ASCII.GetBytes(_phrase);
            //get new SHA512Managed instance
            SHA512Managed sha = new SHA512Managed();
            //convert to byte array
            sha.ComputeHash(pbytes);
            //get the result
            byte[] saltVal = sha.Hash;

            //populate with the salt
            for (int i = 0; i < 32; i++)
            {
                _key[i] = saltVal[i];
            }
            // SHA-512 gives 64 bytes: bytes 0 to 31 become the key and bytes 32 to 63 the IV.
            for (int x = 32; x < 64; x++)
            {
                _iv[x - 32] = saltVal[x];
            }
        }
    }
}

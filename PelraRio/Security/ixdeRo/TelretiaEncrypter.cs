/*
 * Encrypts and decrypts strings with the Rijndael cipher in CBC mode, returning and accepting
 * Base64 text. The constructor derives the key and IV once from the passphrase field. Every
 * instance built with the same passphrase can therefore decrypt what another one produced. Text is
 * UTF-8 encoded before encryption and decoded the same way afterwards.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelraRio.Security.ixdeRo
{
    public class TelretiaEncrypter
    {
        private byte[] _key;
        private byte[] _iv;

        /// <summary>
        /// The passphrase is the only input to key derivation, so changing it makes all previously
        /// encrypted text undecryptable.
        /// </summary>
        private string passPhrase = "<passphrase>";

        public TelretiaEncrypter()
        {
            GenerateKeys();
        }

        public string Encrypt(string plainText)
        {
            byte[] plainTextBytes =
           Encoding.UTF8.GetBytes(plainText);

            // Apart from the mode, Rijndael defaults apply: a 128-bit block, which matches the
            // 16-byte IV, and PKCS7 padding.
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;

            // The 32-byte key selects a 256-bit key size.
            ICryptoTransform encryptor =
                symmetricKey.CreateEncryptor(_key, _iv);
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            CryptoStream cryptoStream =
                new CryptoStream(memoryStream,
                encryptor,
                CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // FlushFinalBlock writes the padded last block, which would otherwise be missing from
            // the output. E.g. 5 UTF-8 bytes become one 16-byte block, and 16 bytes become two,
            // because PKCS7 always adds padding.
            cryptoStream.FlushFinalBlock();
            byte[] cipherTextBytes =
            memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            // Base64 grows the output by a third; e.g. 16 cipher bytes become 24 characters.
            return Convert.ToBase64String(cipherTextBytes);
        }

        public string Decrypt(string cipherText)
        {
            // Input that is not valid Base64 throws FormatException here. A wrong key or damaged
            // data shows up as a CryptographicException during the reads below.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            RijndaelManaged symmetricKey =
            new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            ICryptoTransform decryptor =
            symmetricKey.CreateDecryptor(_key, _iv);
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(cipherTextBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
            decryptor,
            CryptoStreamMode.Read);
            // Decrypted output is never longer than the ciphertext, because padding only adds
            // bytes, so a buffer of the ciphertext's length is enough.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            int decryptedByteCount = 0;
            int bytesRead;
            // Read may return fewer bytes than requested, so the loop advances the offset until
            // Read returns 0.
            while ((bytesRead = cryptoStream.Read(plainTextBytes,
            decryptedByteCount,
            plainTextBytes.Length - decryptedByteCount)) > 0)
            {
                decryptedByteCount += bytesRead;
            }
            memoryStream.Close();
            cryptoStream.Close();
            // Only the first decryptedByteCount bytes are decoded; the rest of the buffer stays
            // zero and is ignored.
            return System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
        }

        // Generates keys to use for encryption
        private void GenerateKeys()
        {
            // Will be used for symmetric algorithms
            _key = new byte[32];
            // Will be used for symmetric algorithms
            _iv = new byte[16];

            // Convert the Passphrase to ASCII Bytes
            byte[] pphraseAsBytes = System.Text.Encoding.ASCII.GetBytes(passPhrase);

            // Now get the SHA1 Hash of the pass phrase
            SHA1Managed sha1 = new SHA1Managed();

            // SHA1 hash is 20 bytes long
            sha1.ComputeHash(pphraseAsBytes);
            // Grab the hash
            byte[] hash = sha1.Hash;

            // Fill the first 20 bytes of the 32 byte key
            for (int i = 0; i <= 19; i++)
            {
                // Key bytes 20 to 31 keep the zeros from array creation, so the 256-bit key is the
                // 20-byte hash followed by 12 zero bytes.
                _key[i] = hash[i];
            }

            // Generate 16 byte IV
            for (int i = 0; i <= 15; i++)
            {
                // hash[i + 4] reads indices 4 to 19, the last 16 of the 20 hash bytes, so the IV
                // equals key bytes 4 to 19.
                _iv[i] = hash[i + 4];
            }
        }
    }
}

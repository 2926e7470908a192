using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Galdabex.Uranus.Framework.LicenseFactory {
    /// <summary>
    /// Encrypts with Rijndael using a key derived from a password by GenerateKey. The key is held
    /// per instance and is replaced whenever GenerateKey runs again.
    /// </summary>
    public class Cryptographer
    {
        const string SALTVALUE = "SALT_PLACEHOLDER";
        /// <summary>
        /// Sixteen ASCII characters give the 16-byte IV that Rijndael's default 128-bit block
        /// needs; a different length makes CreateEncryptor throw.
        /// </summary>
        const string INITVECTOR = "IV_PLACEHOLDER16";
        const string HASHALGORITHM = "MD5";
        /// <summary>
        /// In bits; GenerateKey asks for KEYSIZE / 8 = 32 key bytes.
        /// </summary>
        const int KEYSIZE = 256;
        const int PASSWORDITERATIONS = 2;

        private RijndaelManaged m_RijndaelManaged;
        private byte[] m_InitVectorBytes;
        private byte[] m_KeyBytes;

        /// <summary>
        /// Constructor
        /// </summary>
        public Cryptographer()
        {
            m_RijndaelManaged = new RijndaelManaged();
            // Gives the instance a usable key from construction on;
            // CryptographyServiceAdapter.SetPhysicalKey later replaces it.
            GenerateKey(Encoding.ASCII.GetBytes("PASSWORD_PLACEHOLDER"));
        }

        /// <summary>
        /// Encrypts a string to a Base64 string.
        /// </summary>
        /// <param name="plainText">
        /// The text to encrypt.
        /// </param>
        /// <returns>
        /// A Base64 encrypted string.
        /// </returns>
        public string EncryptString(string plainText)
        {
            if (plainText == null)
                throw new ArgumentNullException("plainText");

            byte[] plainTextByte = Encoding.UTF8.GetBytes(plainText);
            byte[] cipherTextByte = EncryptStream(plainTextByte);
            string cipherText = Convert.ToBase64String(cipherTextByte);

            return (cipherText);
        }

        /// <summary>
        /// Decrypts from Base64 string to the original string.
        /// </summary>
        /// <param name="cipherText">
        /// The Base64 text to decrypt.
        /// </param>
        /// <returns>
        /// A decrypted string.
        /// </returns>
        public string DecryptString(string cipherText)
        {

            if (cipherText == null)
                throw new ArgumentNullException("cipherText");

            // Throws FormatException when the input is not valid Base64.
            byte[] cipherTextByte = Convert.FromBase64String(cipherText);
            byte[] plainTextByte = DecryptStream(cipherTextByte);

            // DecryptStream returns null when decryption fails, and GetString then throws
            // ArgumentNullException.
            return (Encoding.UTF8.GetString(plainTextByte));
        }

        /// <summary>
        /// Encrypts an array of bytes.
        /// </summary>
        /// <param name="plainTextByte">
        /// The array of bytes to encrypt.
        /// </param>
        /// <returns>
        /// An array of encrypted bytes.
        /// </returns>
        public byte[] EncryptStream(byte[] plainTextByte)
        {
            if (plainTextByte == null)
                throw new ArgumentNullException("plainTextByte");

            // RijndaelManaged defaults to CBC with PKCS7 padding, so output is rounded up to the
            // next 16 bytes and always gains padding: 15 bytes give 16, 16 give 32, 0 give 16.
            ICryptoTransform encryptorTransform = m_RijndaelManaged.CreateEncryptor(m_KeyBytes, m_InitVectorBytes);

            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptorTransform, CryptoStreamMode.Write);

            cryptoStream.Write(plainTextByte, 0, plainTextByte.Length);
            // Must run before ToArray, or the final padded block is never written to memoryStream.
            cryptoStream.FlushFinalBlock();
            byte[] cipherTextByte = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            return (cipherTextByte);
        }

        /// <summary>
        /// Decrypts an array of bytes.
        /// </summary>
        /// <param name="cipherTextByte">
        /// The encrypted array of bytes.
        /// </param>
        /// <returns>
        /// An array of bytes.
        /// </returns>
        public byte[] DecryptStream(byte[] cipherTextByte)
        {
            // Returns null instead of throwing when decryption fails, for example when the key
            // does not match; callers must check for null.
            if (cipherTextByte == null)
                throw new ArgumentNullException("cipherTextByte");

            ICryptoTransform decryptorTransform = m_RijndaelManaged.CreateDecryptor(m_KeyBytes, m_InitVectorBytes);

            MemoryStream memoryStream = new MemoryStream(cipherTextByte);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptorTransform, CryptoStreamMode.Read);

            // PKCS7 plaintext is never longer than its ciphertext, so this buffer is large enough;
            // the copy below trims it to the bytes actually read.
            byte[] plainTextByte = new byte[cipherTextByte.Length];
            int decryptedByteCount = 0;

            bool bError = false;
            try
            {
                decryptedByteCount = cryptoStream.Read(plainTextByte, 0, plainTextByte.Length);
            }
            catch
            {
                bError = true;
            }

            byte[] returnByte = null;
            if (!bError)
            {
                returnByte = new byte[decryptedByteCount];
                Array.Copy(plainTextByte, returnByte, decryptedByteCount);
            }

            memoryStream.Close();
            if (decryptedByteCount != 0)
                cryptoStream.Close();

            return (returnByte);
        }

        /// <summary>
        /// Generate a key used for encryption/decryption.
        /// </summary>
        /// <param name="password">
        /// The password.
        /// </param>
        public void GenerateKey(byte[] password)
        {
            // Same password, salt and iteration count always yield the same 32-byte key, so data
            // encrypted with one key value decrypts only with that same value.
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(SALTVALUE);
            PasswordDeriveBytes PasswordDeriveBytes = new PasswordDeriveBytes(password, saltValueBytes, HASHALGORITHM, PASSWORDITERATIONS);
            m_KeyBytes = PasswordDeriveBytes.GetBytes(KEYSIZE / 8);
            m_InitVectorBytes = Encoding.ASCII.GetBytes(INITVECTOR);

        }
    }
}

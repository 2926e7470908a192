using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Galdabex.Lansario.Framework.Cryptography
{
    /// <summary>
    /// Encrypts with Rijndael using a key derived from a password; strings go through UTF-8 and
    /// Base64, so DecryptString only accepts output of EncryptString made with the same key.
    /// </summary>
    public class Cryptographer
    {
        /// <summary>
        /// l'algorithme chiffre par blocs
        /// </summary>
        private RijndaelManaged m_RijndaelManaged;

        /// <summary>
        /// le vecteur d'initialisation pour l'algorithme de chiffrement par blocs
        /// </summary>
        private byte[] m_InitVectorBytes;

        /// <summary>
        /// la clé utilisée pour l'algorithme chiffré par blocs
        /// </summary>
        private byte[] m_KeyBytes;

        /// <summary>
        /// le sel utilisé pour dériver la clé
        /// </summary>
        private const string SALTVALUE = "SALT_PLACEHOLDER";

        /// <summary>
        /// le vecteur d'initialisation
        /// </summary>
        private const string INITVECTOR = "IV_PLACEHOLDER16";

        /// <summary>
        /// l'algorithme de hashage
        /// </summary>
        private const string HASHALGORITHM = "MD5";

        /// <summary>
        /// la taille de la clé
        /// </summary>
        private const int KEYSIZE = 256;

        /// <summary>
        /// le nombre d'itérations pour le mot de passe
        /// </summary>
        private const int PASSWORDITERATIONS = 2;

        /// <summary>
        /// Initialisation de l'objet Cryptographer
        /// </summary>
        public Cryptographer()
        {
            m_RijndaelManaged = new RijndaelManaged();
            // Every instance derives its key from the same fixed password and IV, so ciphertext
            // from one instance decrypts in another.
            GenerateKey(Encoding.ASCII.GetBytes("PASSWORD_PLACEHOLDER"));
        }

        /// <summary>
        /// Encrypte une chaîne de caractère
        /// </summary>
        /// <param name="plainText">la chaine à encrypter</param>
        /// <returns>la chaine encryptée</returns>
        public string EncryptString(string plainText)
        {
            if (plainText == null)
            {
                throw new ArgumentNullException("plainText");
            }

            // Encode la chaîne à encrypter en une suite d'octets
            byte[] plainTextByte = Encoding.UTF8.GetBytes(plainText);

            // Encrypte les octets
            byte[] cipherText = EncryptStream(plainTextByte);

            return Convert.ToBase64String(cipherText);
        }

        /// <summary>
        /// Méthode pour décrypter une chaîne de caractères 
        /// </summary>
        /// <param name="cipherText">La chaîne à décrypter</param>
        /// <returns>La chaîne décryptée</returns>
        public string DecryptString(string cipherText)
        {
            if (cipherText == null)
            {
                throw new ArgumentNullException("cipherText");
            }

            // A malformed Base64 string throws here; it is not caught like decryption errors.
            byte[] cipherTextByte = Convert.FromBase64String(cipherText);

            byte[] PlainTextBytes = DecryptStream(cipherTextByte);

            return Encoding.UTF8.GetString(PlainTextBytes);
        }

        /// <summary>
        /// Encrypte le flux de bits passé en paramètre avec la méthode Rijndael
        /// </summary>
        /// <param name="plainTextByte">le flux de bit</param>
        /// <returns>le flux de bit encrypté</returns>
        public byte[] EncryptStream(byte[] plainTextByte)
        {
            if (plainTextByte == null)
            {
                throw new ArgumentNullException("plainTextByte");
            }

            ICryptoTransform encryptor = m_RijndaelManaged.CreateEncryptor(m_KeyBytes, m_InitVectorBytes);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextByte, 0, plainTextByte.Length);
            // Writes the padded last block; without it the stream lacks the final block. With the
            // default PKCS7 padding 5 bytes give 16 and 16 bytes give 32.
            cryptoStream.FlushFinalBlock();

            // Read only after FlushFinalBlock so the output is complete.
            byte[] cipherTextBytes = memoryStream.ToArray();

            memoryStream.Close();
            cryptoStream.Close();

            return cipherTextBytes;
        }

        /// <summary>
        /// Décrypte le flux de bits encryptés passé en paramètres
        /// </summary>
        /// <param name="cipherTextByte">le flux de bits encrypté</param>
        /// <returns>le flux de bits décrypté</returns>
        public byte[] DecryptStream(byte[] cipherTextByte)
        {
            if (cipherTextByte == null)
            {
                throw new ArgumentNullException("cipherTextByte");
            }

            ICryptoTransform decryptor = m_RijndaelManaged.CreateDecryptor(m_KeyBytes, m_InitVectorBytes);
            MemoryStream memoryStream = new MemoryStream(cipherTextByte);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

            // Plaintext is never longer than the ciphertext, so this size is enough.
            byte[] plainBytetext = new byte[cipherTextByte.Length];
            int decryptTotalBytes = 0;
            bool cryptoFileError = false;
            try
            {
                decryptTotalBytes = cryptoStream.Read(plainBytetext, 0, plainBytetext.Length);
            }
            catch
            {
                // Any decryption error, such as a wrong key or bad padding, is swallowed here.
                cryptoFileError = true;
            }

            byte[] decryptedBytes = null;

            // On error the method returns null rather than throwing.
            if (!cryptoFileError)
            {
                decryptedBytes = new byte[decryptTotalBytes];
                Array.Copy(plainBytetext, decryptedBytes, decryptTotalBytes);
            }

            memoryStream.Close();
            if (decryptTotalBytes != 0)
            {
                cryptoStream.Close();
            }

            return decryptedBytes;
        }

        /// <summary>
        /// Méthode permettant de générer une clé
        /// </summary>
        /// <param name="password">le mot de passe à utiliser pour générer la clé</param>
        public void GenerateKey(byte[] password)
        {
            // Output depends on password, salt, hash name and iteration count; changing any of
            // them makes earlier ciphertext undecryptable.
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(SALTVALUE);
            PasswordDeriveBytes derivedPassword = new PasswordDeriveBytes(password, saltValueBytes, HASHALGORITHM, PASSWORDITERATIONS);
            // 256 / 8 = 32 bytes, which gives a 256-bit key.
            m_KeyBytes = derivedPassword.GetBytes(KEYSIZE / 8);

            // Must be 16 bytes to match the default 128-bit Rijndael block size, or
            // CreateEncryptor rejects it.
            m_InitVectorBytes = Encoding.ASCII.GetBytes(INITVECTOR);
        }
    }
}

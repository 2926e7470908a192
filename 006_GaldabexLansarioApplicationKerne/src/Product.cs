/*
 * Maps a licence file onto a tree of plain objects that XmlSerializer turns to and from XML, with
 * Licence, Operation, User and UseStatistics as nested elements. Deserialize is the public entry
 * point: it reads the file through the serializer and hands back the result. Serialize is private:
 * it writes the XML into memory, copies it to a second buffer in 16 KB chunks and passes those
 * bytes to the cryptographer.
 */
using System.Xml.Serialization;
namespace Galdabex.Lansario.Application.Kernel.Kernel.BusinessObject {

    /// <summary>
    /// The object lic file 
    /// </summary>
    public class Product {

        public string Name { get; set; }

        public string Version { get; set; }

        public Licence Licence { get; set; }

        public Operation Operation { get; set; }

        public User User { get; set; }

        public UseStatistics UseStatistics { get; set; }


        private static void Serialize(Product p_Configuration, string p_FilePath, string p_FileName) {
            string FileName = p_FilePath + p_FileName;

            XmlSerializer s = new XmlSerializer(typeof(Product));

            // Cryptage
            Framework.Cryptography.Cryptographer cryptographer = new Framework.Cryptography.Cryptographer();
            // N'est pas utilisée actuellement, elle permet d'écrire (UseStatistics).
            using (System.IO.Stream ms = new System.IO.MemoryStream()) {
                s.Serialize(ms, p_Configuration);
                // Serialize leaves the stream position at the end, so without this rewind the copy
                // loop below would read zero bytes.
                ms.Position = 0;
                byte[] aBytes = new byte[16 * 1024];
                using (System.IO.MemoryStream msTmp = new System.IO.MemoryStream()) {
                    int bytesRead;
                    while ((bytesRead = ms.Read(aBytes, 0, aBytes.Length)) > 0) {
                        msTmp.Write(aBytes, 0, bytesRead);
                    }
                    cryptographer.EncryptStream(msTmp.ToArray());
                }
                ms.Close();
            }
        }


        /// <summary>
        ///  A method that allows the deserialization of license data stored in an XML file
        /// </summary>
        /// <param name="p_FilePath"></param>
        /// <param name="p_FileName"></param>
        /// <returns></returns>
        public static Product Deserialize(string p_FilePath, string p_FileName) {
            // Path and name are joined by plain concatenation, so p_FilePath must end with a
            // separator: "C:\lic\" plus "a.lic" gives "C:\lic\a.lic", while "C:\lic" gives
            // "C:\lica.lic".
            string FileName = p_FilePath + p_FileName;
            object ConfObj = null;
            XmlSerializer s = new XmlSerializer(typeof(Product));
            if (System.IO.File.Exists(FileName)) {
                try {
                    // Décryptage
                    Framework.Cryptography.Cryptographer cryptographer = new Framework.Cryptography.Cryptographer();
                    System.IO.StreamReader file = new System.IO.StreamReader(FileName);
                    byte[] aBytes = new byte[16 * 1024];
                    cryptographer.DecryptStream(aBytes);
                    ConfObj = s.Deserialize(file);
                    file.Close();
                } catch (System.Exception) {
                }
            }
            // Yields null when the file does not exist, and also when any exception, such as
            // malformed XML, is caught above.
            return (Product)(ConfObj);
        }
    }
}

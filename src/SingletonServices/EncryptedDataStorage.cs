/*
 * Stores one string on disk under the user's application-data folder, encrypted with AES using a
 * key derived from the Rhino serial number. WriteData and ReadData share one file layout: the
 * first 16 bytes hold the IV, and the ciphertext follows. The IV also serves as the salt when the
 * key is derived. DestroyData removes the file.
 */
using Rhino;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PseudorandomForRhino.SingletonServices
{
    public class EncryptedDataStorage
    {
        private static readonly string encryptionKey = RhinoApp.SerialNumber;

        private static readonly string folderPath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            ".pseudorandomrender"
        );

        private static readonly string filePath = Path.Combine(folderPath, "data.enc");

        public void WriteData(string data)
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // Aes.Create generates a new random IV, so each write produces a different file. That
            // same IV is used as the PBKDF2 salt, which yields a 32-byte key for AES-256.
            using (Aes aes = Aes.Create())
            {
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(encryptionKey, aes.IV);
                aes.Key = key.GetBytes(32);

                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    // The IV is written in the clear before the CryptoStream is attached, because
                    // ReadData must read it back first to rebuild both the IV and the key.
                    fileStream.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cryptoStream = new CryptoStream(fileStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                    {
                        streamWriter.Write(data);
                    }
                }
            }
        }

        public string ReadData()
        {
            // A missing file yields null, which UserServices.Initialize treats the same as an
            // empty stored token.
            if (!File.Exists(filePath))
            {
                return null;
            }

            using (Aes aes = Aes.Create())
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                {
                    byte[] iv = new byte[16];
                    fileStream.Read(iv, 0, iv.Length);
                    aes.IV = iv;

                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(encryptionKey, iv);
                    aes.Key = key.GetBytes(32);

                    using (CryptoStream cryptoStream = new CryptoStream(fileStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (StreamReader streamReader = new StreamReader(cryptoStream))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }

        public void DestroyData()
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TortaliaSoftware.Serialization
{
    /// <summary>
    /// Rijndael encryption with the key and IV derived from the password and salt.
    /// </summary>
    public class Encryption : IEncryption
    {
        public Encryption()
        {
            Salt = "PasswordSalt";
            KeySize = 128;
            BlockSize = 128;
        }

        /// <summary>
        /// Salt used to derive the key from the password (at least 8 bytes).
        /// </summary>
        public string Salt { get; set; }

        /// <summary>
        /// Key size in bits: 128, 192 or 256.
        /// </summary>
        public int KeySize { get; set; }

        /// <summary>
        /// Block size in bits: 128, 192 or 256.
        /// </summary>
        public int BlockSize { get; set; }

        /// <summary>
        /// Encrypts the bytes with the password.
        /// </summary>
        public byte[] EncryptBytes(byte[] inputBytes, string password)
        {
            return Transform(inputBytes, password, true);
        }

        /// <summary>
        /// Decrypts the bytes with the password.
        /// </summary>
        /// <exception cref="CryptographicException">Usually thrown when the password is wrong.</exception>
        public byte[] DecryptBytes(byte[] inputBytes, string password)
        {
            return Transform(inputBytes, password, false);
        }

        private byte[] Transform(byte[] inputBytes, string password, bool encrypt)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                using (RijndaelManaged aes = new RijndaelManaged())
                {
                    aes.KeySize = KeySize;
                    aes.BlockSize = BlockSize;
                    DerivePasswordAndIv(aes, password);

                    ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                    using (CryptoStream cryptoStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(inputBytes, 0, inputBytes.Length);
                        cryptoStream.FlushFinalBlock();
                        return memStream.ToArray();
                    }
                }
            }
        }

        private void DerivePasswordAndIv(RijndaelManaged aes, string password)
        {
            using (var rfc = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(Salt)))
            {
                aes.Key = rfc.GetBytes(aes.KeySize / 8);
                aes.IV = rfc.GetBytes(aes.BlockSize / 8);
            }
        }
    }
}

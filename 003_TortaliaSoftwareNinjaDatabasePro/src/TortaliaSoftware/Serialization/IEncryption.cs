namespace TortaliaSoftware.Serialization
{
    /// <summary>
    /// Encryption algorithm used for the records of the database.  The database sets Salt, KeySize
    /// and BlockSize before each call.
    /// </summary>
    public interface IEncryption
    {
        /// <summary>
        /// Salt used to derive the key from the password.
        /// </summary>
        string Salt { get; set; }

        /// <summary>
        /// Key size in bits.
        /// </summary>
        int KeySize { get; set; }

        /// <summary>
        /// Block size in bits.
        /// </summary>
        int BlockSize { get; set; }

        /// <summary>
        /// Encrypts the bytes with the password.
        /// </summary>
        byte[] EncryptBytes(byte[] inputBytes, string password);

        /// <summary>
        /// Decrypts bytes encrypted by EncryptBytes with the same password, salt and sizes.
        /// </summary>
        byte[] DecryptBytes(byte[] inputBytes, string password);
    }
}

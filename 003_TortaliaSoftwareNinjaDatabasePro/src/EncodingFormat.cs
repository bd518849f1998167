/*
 * EncryptedAndCompressed, 3, equals Encrypted (1) plus Compressed (2).
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    public enum EncodingFormat
    {
        Plain = 0,
        Encrypted = 1,
        Compressed = 2,
        EncryptedAndCompressed = 3
    }
}

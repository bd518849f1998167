/*
 * Decides whether a product may run, either as a trial or under a license key. With no user name
 * and no key, the first run writes an encrypted expiration date to a .bin file in isolated
 * storage, and later runs read that date back and compare it with the current date. With a key,
 * the Base64 key is decrypted and must equal the product short name, the user name and the major
 * version joined together. EncryptBytes and DecryptBytes both call DerrivePasswordAndIv, so they
 * derive the same key and IV from a password, and each reverses the other.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TortaliaSoftware.Licensing
{
    internal class SilverlightLicensing
    {
        private const string SALT = "SALT_PLACEHOLDER";
        private const string PASSWORD = @"PASSWORD_PLACEHOLDER";
        private const string WEBSITE = @"www.vendor.example";
        private const int EXPIRATION_DAYS = 31;
        private const string DATE_FORMAT = "yyyyMMdd";
        private readonly char[] _ivChars = "IV-PLACEHOLDER-1".ToCharArray();
        /// <summary>
        /// CheckLicense sets this to a message describing each outcome; it stays empty until then.
        /// </summary>
        public string AdditionalInfo = string.Empty;


        /// <summary>
        /// Encrypts with a 128-bit block under the RijndaelManaged default mode and padding;
        /// DecryptBytes reverses it when given the same password.
        /// </summary>
        public byte[] EncryptBytes(byte[] inputBytes, string password)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                using (RijndaelManaged aes = new RijndaelManaged())
                {
                    aes.BlockSize = 128;
                    DerrivePasswordAndIv(aes, password);

                    using (CryptoStream cryptoStream = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(inputBytes, 0, inputBytes.Length);
                        // FlushFinalBlock writes the padded last block; reading memStream before
                        // this call would miss the tail.
                        cryptoStream.FlushFinalBlock();
                        return memStream.ToArray();
                    }
                }
            }
        }

        private string GetTarget(string productShortName, string userName, int majorVersion)
        {
            // For example, short name "Abc", user name "user" and version 2 give "AbcuserV2".
            string result = string.Format("{0}{1}V{2}", productShortName, userName, majorVersion);
            return result;
        }

        public bool CheckLicense(string productShortName, string productFullName, int majorVersion, string userName, string licenseKey)
        {
            if (!CanWeGetToIsolatedStorage())
            {
                AdditionalInfo = "Cannot get to isolated storage.";
                return true;
            }

            // The trial path runs only when both values are null or empty; a name without a key,
            // or a key without a name, goes on to the key check.
            if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(licenseKey))
            {
                if (TrialExpired(productShortName, majorVersion))
                {
                    AdditionalInfo = "Your trial of " + productFullName + " has expired.  Please purchase a full version at " + WEBSITE;
                    return false;
                }

                AdditionalInfo = "Trial Valid";
                return true;

            }

            string target = string.Empty;

            // Any Base64 or decryption failure is swallowed and leaves target empty, so a
            // malformed key reaches the mismatch message instead of throwing.
            try
            {
                target = DecryptString(licenseKey, PASSWORD);
            }
            catch
            {
            }

            var validString = GetTarget(productShortName, userName, majorVersion);

            // The != operator compares strings ordinally, so the match is exact and
            // case-sensitive.
            if (validString != target)
            {
                AdditionalInfo = "Invalid license key for " + productFullName + ".  Please log a support ticket at " + WEBSITE;
                return false;
            }
            AdditionalInfo = "Valid License";
            return true;
        }

        private bool TrialExpired(string productShortName, int majorVersion)
        {
            // A missing file marks a first run: it writes a date EXPIRATION_DAYS ahead and reports
            // the trial as valid.
            var match = GetMatchingFile(productShortName, majorVersion);

            if (match == null)
            {
                GenerateTrialExpirationFile(productShortName, majorVersion, EXPIRATION_DAYS);
                return false;
            }

            var expireDate = GetExpirationDate(match);
            // The stored date has no time part and parses to midnight, so a date written 31 days
            // ahead expires as soon as that day begins.
            return DateTime.Now > expireDate;


        }

        private DateTime GetExpirationDate(string matchingFile)
        {
            var isoStorage = GetIsolatedStorage();

            byte[] encryptedDate;
            using (IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream(matchingFile, FileMode.Open, FileAccess.Read, FileShare.Read, isoStorage))
            {
                encryptedDate = ReadAllBytes(isoStream);
            }


            var dateBytes = DecryptBytes(encryptedDate, PASSWORD);
            var dateString = Encoding.UTF8.GetString(dateBytes, 0, dateBytes.Length);
            // The text must match DATE_FORMAT exactly, or ParseExact throws; neither this nor a
            // decryption failure is caught here or in TrialExpired.
            var result = DateTime.ParseExact(dateString, DATE_FORMAT, CultureInfo.InvariantCulture);
            return result;
        }

        private byte[] ReadAllBytes(IsolatedStorageFileStream isoStream)
        {
            byte[] fileBytes;
            using (MemoryStream memStream = new MemoryStream())
            {
                //http://msdn.microsoft.com/en-us/library/system.io.stream.read.aspx
                byte[] buffer = new byte[4096];
                int cnt;
                // Read may return fewer bytes than requested, so the loop copies until it returns
                // 0 at the end of the stream.
                while ((cnt = isoStream.Read(buffer, 0, 4096)) > 0)
                {
                    memStream.Write(buffer, 0, cnt);
                }

                memStream.Seek(0, SeekOrigin.Begin);
                fileBytes = memStream.ToArray();
            }

            return fileBytes;
        }


        public string GetMatchingFile(string productShortName, int majorVersion)
        {
            var isoStorage = GetIsolatedStorage();

            var fileList = isoStorage.GetFileNames("*.bin");

            // Short name "Abc" and version 2 give the prefix "Abc-2", which matches "Abc-2-7.bin";
            // the file is found by prefix because its last part is random.
            var filePrefex = string.Format("{0}-{1}", productShortName, majorVersion);

            foreach (var fullFile in fileList)
            {
                if (fullFile.StartsWith(filePrefex))
                {
                    return fullFile;
                }
            }

            return null;
        }


        public void GenerateTrialExpirationFile(string productShortName, int majorVersion, int expirationDays)
        {
            // Any period longer than 62 days is rejected with an exception.
            if (expirationDays > 62)
            {
                throw new Exception("Hack detected.");
            }
            var isoStorage = GetIsolatedStorage();

            Random rnd = new Random();
            // The upper bound of Random.Next is exclusive, so the suffix runs from 0 to 8.
            var fileName = string.Format("{0}-{1}-{2}.bin", productShortName, majorVersion, rnd.Next(0, 9));

            // Stores the date as UTF-8 text in DATE_FORMAT, encrypted with the same password that
            // GetExpirationDate uses to decrypt it.
            var fileBytes = Encoding.UTF8.GetBytes(
                DateTime.Now.AddDays(expirationDays).ToString(DATE_FORMAT));

            var encryptedBytes = EncryptBytes(fileBytes, PASSWORD);

            // FileMode.Create overwrites any file with the same name.
            using (IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, isoStorage))
            {
                isoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
            }

        }

        private bool CanWeGetToIsolatedStorage()
        {
            try
            {
                // Opening the store is the test, and any exception counts as unavailable.
                GetIsolatedStorage();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public IsolatedStorageFile GetIsolatedStorage()
        {
            // The store is scoped by the user, the domain and the assembly identity, so each user
            // has a separate trial file.
            return IsolatedStorageFile.GetUserStoreForDomain();

        }

        /// <summary>
        /// Expects Base64 text, since FromBase64String throws FormatException on anything else, and
        /// reads the decrypted bytes as UTF-8.
        /// </summary>
        public string DecryptString(string encryptedString, string password)
        {
            // Get the bytes of the string
            byte[] bytesToBeDecrypted = Convert.FromBase64String(encryptedString);
            byte[] bytes = DecryptBytes(bytesToBeDecrypted, password);

            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);

        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/system.security.cryptography.cryptostreammode.aspx for example
        /// </summary>
        /// <param name="inputBytes">The bytes to be decrypted</param>
        /// <param name="password">Any password of any length</param>        
        /// <returns>The bytes after decryption</returns>
        public byte[] DecryptBytes(byte[] inputBytes, string password)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                using (RijndaelManaged aes = new RijndaelManaged())
                {
                    aes.BlockSize = 128;
                    DerrivePasswordAndIv(aes, password);


                    using (CryptoStream csDecrypt = new CryptoStream(memStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        csDecrypt.Write(inputBytes, 0, inputBytes.Length);
                        csDecrypt.FlushFinalBlock();
                        // As in EncryptBytes, the final block must be flushed first; a wrong
                        // password or corrupt input usually fails here with a
                        // CryptographicException about padding.
                        return memStream.ToArray();
                    }

                }
            }
        }

        private void DerrivePasswordAndIv(RijndaelManaged aes, string password)
        {
            // Turns the password and the fixed salt into BlockSize/8 = 16 key bytes, an AES-128
            // key, and takes the IV from the first 16 characters of _ivChars, so encryption and
            // decryption get the same key and IV.
            var rfc = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(SALT));
            aes.Key = rfc.GetBytes(aes.BlockSize / 8);
            aes.IV = Encoding.UTF8.GetBytes(_ivChars, 0, aes.BlockSize / 8);
        }


    }
}

// Replaces the maker's missing Utils library: content digests and signature checks
// (ComponentInfoSelectionType), package compression (FormFactorySelectionType) and password
// encryption of settings values (Crypto).
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    public static class ComponentInfoSelectionType
    {
        /// <summary>
        /// Signature check of content against signature. The maker's verification key cannot be
        /// had, so no signature is accepted: the result is always false.
        /// </summary>
        public static bool QuoteForm(byte[] content, byte[] signature, string key)
        {
            return false;
        }

        /// <summary>
        /// Digest of content as base64: HMAC-SHA256 keyed with key, or plain SHA-256 when key is
        /// null.
        /// </summary>
        public static string IncreaseConnection(byte[] content, string key)
        {
            byte[] digest = key == null ? SHA256.HashData(content) : HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), content);
            return Convert.ToBase64String(digest);
        }
    }

    /// <summary>
    /// Packages are gzip-compressed. Callers pass an empty password; a password is not supported.
    /// </summary>
    public static class FormFactorySelectionType
    {
        /// <summary>
        /// Unpacks data; null when data is not a package.
        /// </summary>
        public static byte[] SearchStore(byte[] data, string password)
        {
            CheckPassword(password);
            try
            {
                using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    input.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        public static byte[] InsertToolbar(byte[] data, string password)
        {
            CheckPassword(password);
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                    gzip.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Packs the file at sourcePath into targetPath.
        /// </summary>
        public static void QuoteForm(string sourcePath, string targetPath, string password)
        {
            File.WriteAllBytes(targetPath, InsertToolbar(File.ReadAllBytes(sourcePath), password));
        }

        private static void CheckPassword(string password)
        {
            if (!string.IsNullOrEmpty(password))
                throw new NotSupportedException("password-protected packages are not supported");
        }
    }

    /// <summary>
    /// AES-256-CBC with a key derived from the password (PBKDF2-SHA256, random salt). Output is
    /// salt, IV, then the cipher text.
    /// </summary>
    public static class Crypto
    {
        private const int SaltSize = 16;
        private const int Iterations = 100000;

        public static byte[] Encrypt(byte[] data, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            using (Aes aes = CreateAes(password, salt))
            {
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(data, aes.IV);
                byte[] result = new byte[SaltSize + aes.IV.Length + cipher.Length];
                salt.CopyTo(result, 0);
                aes.IV.CopyTo(result, SaltSize);
                cipher.CopyTo(result, SaltSize + aes.IV.Length);
                return result;
            }
        }

        /// <summary>
        /// Reverses Encrypt; throws CryptographicException when the password is wrong or the data
        /// damaged.
        /// </summary>
        public static byte[] Decrypt(byte[] data, string password)
        {
            using (Aes aes = CreateAes(password, data.AsSpan(0, SaltSize).ToArray()))
            {
                int ivSize = aes.BlockSize / 8;
                return aes.DecryptCbc(data.AsSpan(SaltSize + ivSize), data.AsSpan(SaltSize, ivSize));
            }
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            Aes aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return aes;
        }
    }
}

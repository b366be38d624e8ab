/*
 * Turns any object into an opaque Base64 string and back. The object is serialized to JSON with
 * Newtonsoft, encrypted with AES under a fresh IV, and sealed with an HMAC-SHA256 tag over the IV
 * and ciphertext. Both keys are drawn at random in the constructor and kept only in the instance.
 * So only the same CryptoHelper object can read a string back; a string from another instance, or
 * from before a restart, fails the tag check.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.Common
{
    public class CryptoHelper: ICryptoHelper
    {
        /// <summary>
        /// 32 random bytes, so Aes.Create runs AES-256. The key is private and never exposed, which
        /// ties every ciphertext to this instance.
        /// </summary>
        private readonly byte[] _encryptionKey;
        /// <summary>
        /// A separate key for the tag, so the encryption key is not reused for authentication.
        /// </summary>
        private readonly byte[] _authenticationKey;

        public CryptoHelper()
        {
            _encryptionKey = new byte[32]; // AES-256 key size
            RandomNumberGenerator.Fill(_encryptionKey);
            _authenticationKey = new byte[32]; // HMAC-SHA256 key size
            RandomNumberGenerator.Fill(_authenticationKey);
        }

        public string EncryptObject<T>(T obj)
        {
            var jsonString = JsonConvert.SerializeObject(obj);
            return EncryptString(jsonString);
        }

        /// <summary>
        /// Throws CryptographicException when the tag does not match, so T is deserialized only
        /// from bytes this instance produced.
        /// </summary>
        public T DecryptObject<T>(string encryptedString)
        {
            var jsonString = DecryptString(encryptedString);
            return JsonConvert.DeserializeObject<T>(jsonString);
        }

        private string EncryptString(string plainText)
        {
            using var aesAlg = Aes.Create();
            aesAlg.Key = _encryptionKey;
            aesAlg.GenerateIV();
            var plainBytes = Encoding.UTF8.GetBytes(plainText);

            using var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
            var encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // Layout is IV, then ciphertext, then a 32-byte tag. For example, 20 UTF-8 bytes of
            // JSON pad to 32 cipher bytes, giving 16 + 32 + 32 = 80 bytes, or 108 Base64
            // characters.
            var result = new byte[aesAlg.IV.Length + encryptedBytes.Length + HMACSHA256.HashSizeInBytes];
            Buffer.BlockCopy(aesAlg.IV, 0, result, 0, aesAlg.IV.Length);
            Buffer.BlockCopy(encryptedBytes, 0, result, aesAlg.IV.Length, encryptedBytes.Length);
            // IV and cipher are authenticated (encrypt-then-MAC): a changed string is refused before it is decrypted.
            HMACSHA256.HashData(_authenticationKey, result.AsSpan(0, aesAlg.IV.Length + encryptedBytes.Length), result.AsSpan(aesAlg.IV.Length + encryptedBytes.Length));

            return Convert.ToBase64String(result);
        }

        private string DecryptString(string encryptedText)
        {
            using var aesAlg = Aes.Create();
            aesAlg.Key = _encryptionKey;
            // Text that is not valid Base64 fails here with a FormatException, before any key is
            // used.
            var fullCipher = Convert.FromBase64String(encryptedText);
            // The tag is the last 32 bytes. An input shorter than that gives a negative start and
            // is refused with the same exception as a tampered one.
            var macStart = fullCipher.Length - HMACSHA256.HashSizeInBytes;
            if (macStart < 0 || !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(_authenticationKey, fullCipher.AsSpan(0, macStart)), fullCipher.AsSpan(macStart)))
                throw new CryptographicException("The encrypted string was altered.");

            // The IV length equals the 128-bit block size, so 16 bytes; the ciphertext is whatever
            // lies between the IV and the tag.
            var iv = new byte[aesAlg.BlockSize / 8];
            var cipher = new byte[macStart - iv.Length];

            Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(fullCipher, iv.Length, cipher, 0, cipher.Length);

            aesAlg.IV = iv;

            using var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
            var decryptedBytes = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);

            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}

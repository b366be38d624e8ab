/*
 * Creates the PKCE pair for the S256 method: a verifier from 32 random bytes, and a challenge that
 * is the SHA-256 of that verifier's UTF-8 bytes, both as unpadded Base64url.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.OAuth
{
    public class PkceUtil
    {
        public static string GenerateCodeVerifier()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64UrlEncode(bytes);
        }

        public static string GenerateCodeChallenge(string codeVerifier)
        {
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                return Base64UrlEncode(hash);
            }
        }

        /// <summary>
        /// 32 bytes give 44 Base64 characters ending in one '='. Trimming it and swapping '+' and
        /// '/' leaves 43 URL-safe characters, for both verifier and hash.
        /// </summary>
        private static string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }
    }
}

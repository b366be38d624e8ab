/*
 * Checks CryptoHelper's object encryption, which must differ on each call, round-trip and refuse
 * tampering. Also checks PkceUtil's verifier and its SHA-256 challenge.
 */
using System.Security.Cryptography;
using System.Text;
using QuaraDor.Practices.LayerSupportClasses.Features.Security.Common;
using QuaraDor.Practices.LayerSupportClasses.Features.Security.OAuth;
using Xunit;

namespace QuaraDor.Practices.Tests.Core;

public class SecurityHelpersTests
{
    private record Secret(string Name, int Level);

    [Fact]
    public void EncryptedObjectDecryptsBackAndEachEncryptionDiffers()
    {
        ICryptoHelper crypto = new CryptoHelper();
        var secret = new Secret("alice", 7);

        var first = crypto.EncryptObject(secret);
        var second = crypto.EncryptObject(secret);

        // Two encryptions of the same object differ, so each carries fresh randomness, yet both
        // decrypt back to it.
        Assert.NotEqual(first, second);
        Assert.Equal(secret, crypto.DecryptObject<Secret>(first));
        Assert.Equal(secret, crypto.DecryptObject<Secret>(second));
    }

    [Fact]
    public void AlteredEncryptedStringIsRefused()
    {
        ICryptoHelper crypto = new CryptoHelper();
        var bytes = Convert.FromBase64String(crypto.EncryptObject(new Secret("alice", 7)));
        bytes[9] ^= 1; // the IV byte over the "a" of "alice": unauthenticated CBC would decrypt "`lice"

        // A single flipped bit must raise CryptographicException instead of decrypting to altered
        // data.
        Assert.Throws<CryptographicException>(() => crypto.DecryptObject<Secret>(Convert.ToBase64String(bytes)));
    }

    [Fact]
    public void PkceChallengeIsBase64UrlOfSha256OfVerifier()
    {
        var verifier = PkceUtil.GenerateCodeVerifier();
        var challenge = PkceUtil.GenerateCodeChallenge(verifier);

        // The expected challenge is rebuilt by hand: SHA-256 of the UTF-8 verifier in Base64, with
        // padding stripped and + and / swapped for - and _.
        var expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(expected, challenge);
        Assert.DoesNotContain('=', verifier + challenge);
        Assert.Equal(43, verifier.Length);
        // Each call yields a new verifier.
        Assert.NotEqual(verifier, PkceUtil.GenerateCodeVerifier());
    }
}

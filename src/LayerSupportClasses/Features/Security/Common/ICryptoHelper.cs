/*
 * Encrypts an object of any type to a string and decrypts it back.
 */
namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.Common
{
    public interface ICryptoHelper
    {
        string EncryptObject<T>(T obj);
        T DecryptObject<T>(string encryptedString);
    }
}

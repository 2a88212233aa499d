/*
 * Converts setting text between its encrypted and plain forms.
 */
namespace Skype.Azure.ConfigReader
{
    public interface IDecryptor
    {
        string DecryptString(string encryptedData);

        string EncryptString(string unencryptedData);
    }
}

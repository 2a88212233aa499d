/*
 * Decrypts and encrypts setting strings with an X509 certificate's RSA keys using PKCS#1 v1.5
 * padding (fOAEP false), converting between Base64 text and UTF-8 bytes. With no certificate, both
 * directions return the input unchanged.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Skype.CallingApps.Logging;

// ReSharper disable PossibleNullReferenceException

namespace Skype.Azure.ConfigReader
{
    public class CertificateBasedDecryptor : IDecryptor
    {
        private readonly X509Certificate2 certificate;

        public CertificateBasedDecryptor(X509Certificate2 certificate)
        {
            // A null certificate is accepted and selects pass-through mode. A certificate without
            // a private key is rejected up front, because DecryptString needs that key.
            if (certificate != null && certificate.PrivateKey == null)
            {
                throw new ArgumentException("Invalid encryption certificate provided: no private key is available");
            }

            this.certificate = certificate;
        }

        public string DecryptString(string encryptedData)
        {
            if (encryptedData == null)
            {
                throw new ArgumentNullException(nameof(encryptedData));
            }

            if (this.certificate != null)
            {
                // The input must be Base64, or Convert throws FormatException. The cast requires
                // the private key to be an RSACryptoServiceProvider and throws
                // InvalidCastException otherwise.
                return Encoding.UTF8.GetString(((System.Security.Cryptography.RSACryptoServiceProvider)this.certificate.PrivateKey).Decrypt(Convert.FromBase64String(encryptedData), fOAEP: false));
            }

            return encryptedData;
        }

        public string EncryptString(string unencryptedData)
        {
            if (unencryptedData == null)
            {
                throw new ArgumentNullException(nameof(unencryptedData));
            }

            if (this.certificate != null)
            {
                return Convert.ToBase64String(((System.Security.Cryptography.RSACryptoServiceProvider)this.certificate.PublicKey.Key).Encrypt(Encoding.UTF8.GetBytes(unencryptedData), fOAEP: false));
            }

            return unencryptedData;
        }
    }
}

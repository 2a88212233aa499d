/*
 * Tests CertificateBasedDecryptor alone and through ConfigurationManager. Encrypted text is
 * decrypted on read, including each element of a JSON list and each value of a JSON dictionary.
 * When a decrypted value fails to parse, neither the exception nor the logged errors may show the
 * plain text. A null certificate passes text through unchanged, while a certificate without a
 * private key and null text are refused.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Skype.Azure.ConfigReader.Tests
{
    /// <summary>
    /// IsEncrypted applies to each list element and each dictionary value, not only to plain
    /// strings.
    /// </summary>
    public class Secrets
    {
        [ConfigurationSetting("password", IsEncrypted = true)] public string Password { get; private set; }
        [ConfigurationSetting("keys", IsEncrypted = true)] public List<string> Keys { get; private set; }
        [ConfigurationSetting("tokens", IsEncrypted = true)] public Dictionary<string, string> Tokens { get; private set; }
    }

    /// <summary>
    /// An encrypted enum lets a value decrypt correctly and then fail to parse.
    /// </summary>
    public class SecretMode
    {
        [ConfigurationSetting("mode", IsEncrypted = true)] public Mode Mode { get; private set; }
    }

    public class CertificateBasedDecryptorTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so the certificate is loaded from the
        /// output folder once per test.
        /// </summary>
        private readonly X509Certificate2 certificate =
            new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx"), "test");

        [Fact]
        public void EncryptedSettingsAreDecryptedOnRead()
        {
            var decryptor = new CertificateBasedDecryptor(this.certificate);
            var provider = new TestProvider();
            provider.Values["password"] = decryptor.EncryptString("p@ss");
            // Builds a JSON array of two ciphertexts, ["<c1>", "<c2>"], so that decryption must
            // happen per element after the JSON is parsed.
            provider.Values["keys"] = $"[\"{decryptor.EncryptString("k1")}\", \"{decryptor.EncryptString("k2")}\"]";
            // The doubled braces are escapes in the interpolated string, giving {"a": "<c>"}.
            provider.Values["tokens"] = $"{{\"a\": \"{decryptor.EncryptString("t1")}\"}}";

            var config = new ConfigurationManager<Secrets>(provider, decryptor, null).GetConfiguration();

            // Confirms the stored value is not the plain text, so the next assertion can pass only
            // through decryption.
            Assert.NotEqual("p@ss", provider.Values["password"]);
            Assert.Equal("p@ss", config.Password);
            Assert.Equal(new List<string> { "k1", "k2" }, config.Keys);
            Assert.Equal("t1", config.Tokens["a"]);
        }

        [Fact]
        public void DecryptedValueThatDoesNotParseIsNotShown()
        {
            var decryptor = new CertificateBasedDecryptor(this.certificate);
            var provider = new TestProvider();
            // "s3cret" is not a Mode name, so parsing fails only after decryption.
            provider.Values["mode"] = decryptor.EncryptString("s3cret");
            var logger = new RecordingLogger();

            var ex = Assert.Throws<ConfigurationErrorsException>(() => new ConfigurationManager<SecretMode>(provider, decryptor, logger));

            Assert.Contains("mode", ex.Message);
            // ToString includes inner exceptions, so the plain text must not appear anywhere in
            // the exception chain either.
            Assert.DoesNotContain("s3cret", ex.ToString());
            Assert.DoesNotContain(logger.Errors, e => e.Contains("s3cret"));
        }

        [Fact]
        public void NullCertificatePassesTextThrough()
        {
            // Main relies on this path when no certificate file is given.
            var decryptor = new CertificateBasedDecryptor(null);

            Assert.Equal("plain", decryptor.EncryptString("plain"));
            Assert.Equal("plain", decryptor.DecryptString("plain"));
        }

        [Fact]
        public void CertificateWithoutPrivateKeyAndNullTextAreRefused()
        {
            // Exporting as Cert keeps only the public part, so the reimported certificate has no
            // private key and is refused when the decryptor is constructed.
            var publicOnly = new X509Certificate2(this.certificate.Export(X509ContentType.Cert));
            var decryptor = new CertificateBasedDecryptor(this.certificate);

            Assert.Throws<ArgumentException>(() => new CertificateBasedDecryptor(publicOnly));
            Assert.Throws<ArgumentNullException>(() => decryptor.EncryptString(null));
            Assert.Throws<ArgumentNullException>(() => decryptor.DecryptString(null));
        }
    }
}

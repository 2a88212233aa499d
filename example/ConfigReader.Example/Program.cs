/*
 * Reads typed service settings from a key=value text file and prints them, exiting with 0 on
 * success, 1 when the settings are rejected and 2 when no file is given. Main loads an optional
 * PFX certificate from the second and third arguments and wraps it in a CertificateBasedDecryptor;
 * with no certificate it passes null, and the tests show that such a decryptor returns text
 * unchanged. FileConfigurationProvider parses the file once into a dictionary.
 * ConfigurationManager<ServiceSettings> then maps those keys onto the properties marked with
 * ConfigurationSetting, decrypting the value marked IsEncrypted.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Skype.Azure.ConfigReader;
using Skype.Azure.ConfigReader.Dependencies;

namespace ConfigReader.Example
{
    /// <summary>
    /// Each setting has a private setter, which the manager requires: the tests show that a
    /// get-only or public setter makes it throw BadConfigurationTypeException.
    /// </summary>
    public class ServiceSettings
    {
        [ConfigurationSetting("ServiceName", IsRequired = true)]
        public string ServiceName { get; private set; }

        /// <summary>
        /// When the file lacks "Port", the text "8080" is parsed as an int, just as a value from
        /// the file would be.
        /// </summary>
        [ConfigurationSetting("Port", DefaultValue = "8080")]
        public int Port { get; private set; }

        /// <summary>
        /// The value is read as a JSON array, for example Hosts=["a","b"].
        /// </summary>
        [ConfigurationSetting("Hosts")]
        public List<string> Hosts { get; private set; }

        [ConfigurationSetting("Timeout")]
        public TimeSpan Timeout { get; private set; }

        /// <summary>
        /// The value goes through the decryptor before it is parsed.
        /// </summary>
        [ConfigurationSetting("Password", IsEncrypted = true)]
        public string Password { get; private set; }
    }

    /// <summary>Settings from a text file of key=value lines, read once.</summary>
    public class FileConfigurationProvider : IConfigurationProvider
    {
        private readonly Dictionary<string, string> values;

        public FileConfigurationProvider(string path)
        {
            // Lines without '=' are skipped, and a line splits at its first '=' only, so "a=b=c"
            // gives key "a" and value "b=c". A repeated key makes ToDictionary throw while the
            // provider is being built.
            this.values = File.ReadAllLines(path)
                .Where(line => line.Contains("="))
                .Select(line => line.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        }

        // The file is not watched, so these events never fire.
        public event EventHandler<ConfigurationChangingEventArgs> Changing { add { } remove { } }

        public event EventHandler<ConfigurationChangedEventArgs> Changed { add { } remove { } }

        /// <summary>
        /// An absent key throws ArgumentException, as TestProvider does; the tests expect the
        /// manager to treat that as a missing setting and use the default.
        /// </summary>
        public string GetString(string key)
        {
            string value;
            if (!this.values.TryGetValue(key, out value))
            {
                throw new ArgumentException($"Setting '{key}' is not in the file", nameof(key));
            }

            return value;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ConfigReader.Example SETTINGS_FILE [CERTIFICATE.pfx PASSWORD]");
                return 2;
            }

            // The certificate is loaded before the try block, so only ConfigurationErrorsException
            // from the manager becomes exit code 1.
            var certificate = args.Length > 1 ? new X509Certificate2(args[1], args.Length > 2 ? args[2] : null) : null;
            try
            {
                // The null third argument is the logger.
                var manager = new ConfigurationManager<ServiceSettings>(
                    new FileConfigurationProvider(args[0]), new CertificateBasedDecryptor(certificate), null);
                var settings = manager.GetConfiguration();
                Console.WriteLine($"ServiceName: {settings.ServiceName}");
                Console.WriteLine($"Port: {settings.Port}");
                Console.WriteLine($"Hosts: {string.Join(", ", settings.Hosts)}");
                Console.WriteLine($"Timeout: {settings.Timeout}");
                Console.WriteLine($"Password: {settings.Password}");
                return 0;
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}

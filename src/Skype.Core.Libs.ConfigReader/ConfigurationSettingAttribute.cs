using System;

namespace Skype.Azure.ConfigReader
{
    /// <summary>
    ///     Definition of the key for a configuration setting for given property.
    ///     If marked with {IsRequired} property should not have a default value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public class ConfigurationSettingAttribute : Attribute
    {
        /// <summary>
        /// Null and empty keys are rejected. DefaultValue wins over IsRequired because the required
        /// check only applies when no default exists. Whatever DoesNotRequireReboot says, every
        /// change rereads all properties; the flag only decides whether NeedRestart is requested.
        /// </summary>
        public ConfigurationSettingAttribute(string settingKey)
        {
            if (string.IsNullOrEmpty(settingKey))
            {
                throw new ArgumentException("Wrong setting key");
            }

            SettingKey = settingKey;
            // Encryption is off by default; turning it on requires a decryptor, or the manager
            // constructor throws.
            IsEncrypted = false;
        }

        /// <summary>
        ///     If value is required than ConfigReader requires it to be specified in config provider.
        ///     An exception is thrown if it wasn't and reading dynamic settings is not allowed.
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        ///     If set to true configuration manager assumes that value is encrypted with the certificate
        ///     provided to configuration manager constructor. Configuration manager needs to know public
        ///     and private keys.
        /// </summary>
        public bool IsEncrypted { get; set; }

        /// <summary>
        ///     Allow changing the setting while application is running.
        ///     Configuration manager will just change the value, when configuration provider changes it.
        /// </summary>
        public bool DoesNotRequireReboot { get; set; }

        /// <summary>
        ///     The name in settings provided to configuration manager constuctor, which holds value, needed to assign this
        ///     property
        /// </summary>
        public string SettingKey { get; set; }

        /// <summary>
        ///     String presentation of default value. It is read only when there are no values in
        ///     configuration
        ///     provider specified in configuration manager constructor. The string will be parsed to appropriate type. If type is
        ///     not
        ///     primitive then the string will be parsed as JSON.
        /// </summary>
        public string DefaultValue { get; set; }
    }
}

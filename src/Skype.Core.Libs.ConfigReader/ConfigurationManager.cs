/*
 * Builds a typed configuration object from an IConfigurationProvider's string settings and
 * rebuilds it each time the provider reports a change. The constructor scans TConfigurationType
 * once for attributed properties, validates and caches them, and then does a first read that
 * rethrows any failure. Each read fills a new object through ConfigurationValueParser, falling
 * back to attribute defaults. It then publishes the object by swapping a volatile snapshot and
 * raising Changed. The Changing handler requests a restart when a changing key belongs to a
 * setting not marked DoesNotRequireReboot. Failed rereads are reported only through
 * ConfigurationFatalError.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using Microsoft.Skype.CallingApps.Logging;
using Skype.Azure.ConfigReader.Dependencies;

namespace Skype.Azure.ConfigReader
{
    /// <summary>
    ///     This class reads configuration on creation, subscribes to changes in configuration provider
    ///     and reads new settings when they changed.
    ///     This class assumes that client code will not retain any references to the configuration object after it is
    ///     destroyed, so it can reset its internal fields at any point.
    ///     Please make sure that client code creates this object only once and stores it in service provider or
    ///     IoC dependency injection framework.
    /// </summary>
    /// <typeparam name="TConfigurationType">Type of an object, which stores configuration</typeparam>
    public class ConfigurationManager<TConfigurationType> : IConfigurationManager<TConfigurationType>
        where TConfigurationType : class, new()
    {
        private readonly IConfigurationProvider configurationProvider;
        private readonly ConfigurationValueParser<TConfigurationType> configurationValueParser;
        private readonly ILogger logger;
        private readonly IDecryptor decryptor;
        /// <summary>
        /// Attributed properties paired with their attributes, built once in the constructor and
        /// used by every read and by the Changing handler.
        /// </summary>
        private readonly PropertyAttributePair[] configurationTypeMetadata;
        /// <summary>
        /// Replaced by a freshly built object on each successful read and not modified afterwards.
        /// It is volatile so that GetConfiguration on another thread sees the latest reference.
        /// </summary>
        private volatile TConfigurationType currentConfigSnapshot;

        public event EventHandler Changed;
        public event EventHandler<ConfigurationFatalErrorArgs> ConfigurationFatalError;

        /// <summary>
        /// A null decryptor is accepted only when no setting is marked IsEncrypted, which metadata
        /// validation enforces. A null logger becomes a NullLogger.
        /// </summary>
        public ConfigurationManager(IConfigurationProvider configurationProvider, IDecryptor decryptor, ILogger logger)
        {
            if (configurationProvider == null)
            {
                throw new ArgumentException("Configuration Provider must be provided");
            }

            this.configurationProvider = configurationProvider;
            this.configurationProvider.Changing += ConfigurationProviderOnChanging;
            this.configurationProvider.Changed += ConfigurationProviderOnChanged;
            this.logger = logger ?? new NullLogger();
            this.decryptor = decryptor;
            this.configurationValueParser = new ConfigurationValueParser<TConfigurationType>(decryptor);
            // Must run after the logger, decryptor and parser are assigned, because validation
            // logs, checks the decryptor and parses defaults through GetSettingValue.
            this.configurationTypeMetadata = this.CreateAndValidateConfigurationTypeMetadata();
            // The initial read lets ConfigurationErrorsException escape, so construction fails on
            // a missing required setting or an unparsable value.
            this.ReadConfiguration(allowExceptions: true);
        }

        private void ConfigurationProviderOnChanging(object sender,
            ConfigurationChangingEventArgs eventArgs)
        {
            // Finds the first changing key that maps to a setting lacking DoesNotRequireReboot;
            // keys with no matching property are ignored. Example: with changing keys A and B,
            // where A is marked DoesNotRequireReboot and B is not, this yields B's attribute.
            var restartRequiringSetting = this.configurationTypeMetadata
                .Where(p => eventArgs.ChangingKeys.Contains(p.Attribute.SettingKey))
                .Select(p => p.Attribute)
                .FirstOrDefault(a => !a.DoesNotRequireReboot);
            var requiresRestart = restartRequiringSetting != null;
            // ORed with the incoming flag, so this handler can raise a restart request but never
            // clears one set by the provider or by another subscriber.
            eventArgs.NeedRestart = eventArgs.NeedRestart || requiresRestart;
            if (requiresRestart)
            {
                this.logger.Info("Settings are about to change. At least one setting requires restart. Setting key: '{0}'", restartRequiringSetting.SettingKey);
            }
        }

        private void ConfigurationProviderOnChanged(object sender,
            ConfigurationChangedEventArgs eventArgs)
        {
            this.logger.Info("Configuration changed. Rereading.");
            // A failed reread is logged and reported through ConfigurationFatalError, and the
            // previous snapshot stays published.
            this.ReadConfiguration(allowExceptions: false);
        }

        /// <summary>
        ///     Goes through properties of configuration type, checking metadata for errors and inconsistencies.
        /// </summary>
        /// <returns>List of all configuration properties with their metadata</returns>
        internal PropertyAttributePair[] CreateAndValidateConfigurationTypeMetadata()
        {
            var properties = new List<PropertyAttributePair>();
            foreach (var propertyInfo in typeof(TConfigurationType).GetProperties(
                BindingFlags.Public
                | BindingFlags.NonPublic
                | BindingFlags.Instance
                | BindingFlags.FlattenHierarchy))
            {
                var configurationSettingAttribute =
                    propertyInfo.GetCustomAttribute<ConfigurationSettingAttribute>();
                if (configurationSettingAttribute != null)
                {
                    // Reads assign values through PropertyInfo.SetValue, so a setter of some
                    // visibility must exist.
                    if (!propertyInfo.CanWrite)
                    {
                        var message = string.Format(
                            "Property {0} marked with {1} must be writable. Check property's definition in class {2}",
                            propertyInfo.Name,
                            configurationSettingAttribute.GetType(),
                            typeof(TConfigurationType));
                        this.logger.Error(message);
                        throw new BadConfigurationTypeException(message);
                    }

                    // Private, protected and internal setters pass and only a public setter is
                    // rejected, so consumers cannot modify a snapshot through its properties.
                    if (propertyInfo.SetMethod.IsPublic)
                    {
                        var message = string.Format(
                            "Property {0} marked with {1} must have private setter to help keep configuration objects immultable. " +
                            "Use {{ get; private set; }} accessors. Check property's definition in class {2}",
                            propertyInfo.Name,
                            configurationSettingAttribute.GetType(),
                            typeof(TConfigurationType));
                        this.logger.Error(message);
                        throw new BadConfigurationTypeException(message);
                    }

                    // Encrypted settings need the decryptor when they are read, so its absence is
                    // caught here at construction instead.
                    if (configurationSettingAttribute.IsEncrypted && this.decryptor == null)
                    {
                        var message = string.Format("Property {0} marked as encrypted, but no decryptor was specified for ConfigurationManager in class {1}",
                            propertyInfo.Name, typeof (TConfigurationType));
                        this.logger.Error(message);
                        throw new BadConfigurationTypeException(message);
                    }

                    // Defaults are parsed now through the same pipeline as real values, so a
                    // malformed default fails construction. An encrypted default is decrypted as
                    // part of this check.
                    if (configurationSettingAttribute.DefaultValue != null)
                    {
                        Type valueType = null;
                        // GetSettingValue wraps every failure in ConfigurationErrorsException.
                        // Swallowing it leaves valueType null, which the check below reports as a
                        // bad default.
                        try
                        {
                            valueType =
                                this.GetSettingValue(configurationSettingAttribute.SettingKey,
                                    configurationSettingAttribute.DefaultValue,
                                    configurationSettingAttribute.IsEncrypted,
                                    propertyInfo
                                ).GetType();
                        }
                        catch (ConfigurationErrorsException)
                        {
                        }

                        // Requires the exact declared type rather than an assignable one. Example:
                        // DefaultValue "5" on an int property parses to a boxed Int32 and passes,
                        // while "abc" fails to parse, leaves valueType null and is rejected.
                        if (valueType == null || valueType != propertyInfo.PropertyType)
                        {
                            var message = string.Format("Attribute {0} attached to property {1} defines default value of wrong type. " +
                                                        "Default value: '{2}' or type '{3}'. " +
                                                        "Expected type {4}. Check property's definition in class {5}",
                                typeof(ConfigurationSettingAttribute).Name,
                                propertyInfo.Name,
                                configurationSettingAttribute.DefaultValue,
                                configurationSettingAttribute.DefaultValue.GetType(),
                                propertyInfo.PropertyType,
                                typeof(TConfigurationType));
                            this.logger.Error(message);
                            throw new BadConfigurationTypeException(message);
                        }
                    }

                    properties.Add(new PropertyAttributePair
                    {
                        PropertyInfo = propertyInfo,
                        Attribute = configurationSettingAttribute
                    });
                }
            }

            return properties.ToArray();
        }

        public TConfigurationType GetConfiguration()
        {
            // Returns the latest published object without locking. A caller that keeps the
            // reference keeps the old values after a reload, because each reload builds a new
            // object.
            return this.currentConfigSnapshot;
        }
        
        /// <summary>
        /// Builds a complete new object and publishes it only after every property is set, so
        /// readers never see a partly filled one. With allowExceptions false, failures are reported
        /// through events and swallowed.
        /// </summary>
        private void ReadConfiguration(bool allowExceptions)
        {
            var configObject = new TConfigurationType();
            try
            {
                foreach (var property in this.configurationTypeMetadata)
                {
                    object currentSettingValue;
                    try
                    {
                        // Only the provider's GetString can raise the ArgumentException caught
                        // below, since GetSettingValue converts every failure to
                        // ConfigurationErrorsException. That exception falls to the general catch
                        // and is wrapped once more.
                        currentSettingValue = this.GetSettingValue(property.Attribute.SettingKey,
                            this.configurationProvider.GetString(property.Attribute.SettingKey),
                            property.Attribute.IsEncrypted,
                            property.PropertyInfo);
                    }
                    catch (ArgumentException)
                    {
                        // no value for setting
                        if (property.Attribute.DefaultValue != null)
                        {
                            this.logger.Info("No configuration value for property {0}. Trying to use default value", property.Attribute.SettingKey);
                            // A default that fails to parse here is thrown from inside this catch
                            // block, so it bypasses the catch below and reaches the outer handler
                            // unwrapped.
                            currentSettingValue = this.GetSettingValue(property.Attribute.SettingKey,
                                property.Attribute.DefaultValue,
                                property.Attribute.IsEncrypted,
                                property.PropertyInfo);
                        }
                        else
                        {
                            // A required setting with no value and no default aborts the whole
                            // read.
                            if (property.Attribute.IsRequired)
                            {
                                throw new ConfigurationErrorsException($"Mandatory configuration setting '{property.Attribute.SettingKey}' is missing");
                            }
                            this.logger.Info("No configuration value for non-mandatory property {0}, no default value. Default constructor was used", property.Attribute.SettingKey);
                            // The property keeps whatever value the TConfigurationType constructor
                            // or an initializer gave it.
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ConfigurationErrorsException(
                            $"Exception processing configuration key {property.Attribute.SettingKey}", ex);
                    }

                    property.PropertyInfo.SetValue(configObject, currentSettingValue);
                }

                this.currentConfigSnapshot = configObject;
                // Raised on the reading thread. During the constructor's read no handler can be
                // attached yet, so the first Changed goes unheard.
                this.Changed?.Invoke(this, EventArgs.Empty);
            }
            catch (ConfigurationErrorsException ex)
            {
                // this exception must be always thrown in the first place, or client code will work with null configuration
                this.logger.Error(ex.ToString());
                // Subscribers are notified even when the exception is rethrown below.
                this.ConfigurationFatalError?.Invoke(this, new ConfigurationFatalErrorArgs(ex));
                // True only for the constructor's read. Rereads swallow the error and keep the old
                // snapshot.
                if (allowExceptions)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Converts any parse or decrypt failure into ConfigurationErrorsException carrying the
        /// key, the form that ReadConfiguration and the default check expect.
        /// </summary>
        private object GetSettingValue(string settingKey, string settingStringValue, bool isEncrypted, PropertyInfo propertyInfo)
        {
            try
            {
                return this.configurationValueParser.ReadValue(isEncrypted, propertyInfo, settingStringValue, propertyInfo.PropertyType );
            }
            catch (Exception ex)
            {
                throw new ConfigurationErrorsException("Can't parse configuration setting: " + ex.Message + " for key " + settingKey, ex);
            }
        }

    }
}

/*
 * Tests ConfigurationManager<T> against TestProvider. Each setting type is converted from text,
 * JSON collections and objects are read, and missing keys take their defaults. Missing required
 * keys and unparsable values must raise ConfigurationErrorsException, while settings classes the
 * manager cannot fill raise BadConfigurationTypeException. Provider events are covered too:
 * Changing reports whether a restart is needed, and Changed triggers a reread. A failed reread
 * raises ConfigurationFatalError and keeps the last good object. The tests expect the manager to
 * read during its constructor, since several of them expect the constructor itself to throw.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.Skype.CallingApps.Logging;
using Xunit;

namespace Skype.Azure.ConfigReader.Tests
{
    /// <summary>
    /// Parsed by member name, so "On" gives Mode.On.
    /// </summary>
    public enum Mode { Off, On }

    /// <summary>
    /// Has no setting attributes: it is filled from JSON by property name, private setters and the
    /// nested Tags list included.
    /// </summary>
    public class Endpoint
    {
        public string Host { get; private set; }
        public int Port { get; private set; }
        public List<string> Tags { get; private set; }
    }

    /// <summary>
    /// One property per supported conversion, all filled by ReadsEveryTypedSetting.
    /// </summary>
    public class AllTypes
    {
        [ConfigurationSetting("s")] public string S { get; private set; }
        [ConfigurationSetting("sh")] public short Sh { get; private set; }
        [ConfigurationSetting("ush")] public ushort Ush { get; private set; }
        [ConfigurationSetting("i")] public int I { get; private set; }
        [ConfigurationSetting("u")] public uint U { get; private set; }
        [ConfigurationSetting("l")] public long L { get; private set; }
        [ConfigurationSetting("ul")] public ulong UL { get; private set; }
        [ConfigurationSetting("b")] public bool B { get; private set; }
        [ConfigurationSetting("f")] public float F { get; private set; }
        [ConfigurationSetting("d")] public double D { get; private set; }
        [ConfigurationSetting("ts")] public TimeSpan Ts { get; private set; }
        [ConfigurationSetting("dt")] public DateTime Dt { get; private set; }
        [ConfigurationSetting("uri")] public Uri Uri { get; private set; }
        [ConfigurationSetting("mode")] public Mode Mode { get; private set; }
        [ConfigurationSetting("list")] public List<int> List { get; private set; }
        [ConfigurationSetting("map")] public Dictionary<string, TimeSpan> Map { get; private set; }
        [ConfigurationSetting("endpoint")] public Endpoint Endpoint { get; private set; }
    }

    /// <summary>
    /// The three JSON-read shapes, used to check what an empty string gives.
    /// </summary>
    public class JsonValues
    {
        [ConfigurationSetting("list")] public List<int> List { get; private set; }
        [ConfigurationSetting("map")] public Dictionary<string, TimeSpan> Map { get; private set; }
        [ConfigurationSetting("endpoint")] public Endpoint Endpoint { get; private set; }
    }

    /// <summary>
    /// Name has no DefaultValue, so when the key is absent the initializer's value must survive.
    /// The manager therefore sets only the properties whose key it finds or that have a default.
    /// </summary>
    public class WithDefaults
    {
        [ConfigurationSetting("port", DefaultValue = "8080")] public int Port { get; private set; }
        [ConfigurationSetting("hosts", DefaultValue = "[\"a\",\"b\"]")] public List<string> Hosts { get; private set; }
        [ConfigurationSetting("name")] public string Name { get; private set; } = "constructed";
    }

    /// <summary>
    /// A missing key here fails with the key quoted in the message, and the message is also logged.
    /// </summary>
    public class Required
    {
        [ConfigurationSetting("key", IsRequired = true)] public string Key { get; private set; }
    }

    /// <summary>
    /// Get-only, so there is no setter to fill; refused as a bad type.
    /// </summary>
    public class NoSetter
    {
        [ConfigurationSetting("x")] public string X { get; }
    }

    /// <summary>
    /// Refused as a bad type even though it could be set.
    /// </summary>
    public class PublicSetter
    {
        [ConfigurationSetting("x")] public string X { get; set; }
    }

    /// <summary>
    /// Refused when the manager is given no decryptor, as in BadConfigurationTypesAreRefused.
    /// </summary>
    public class Encrypted
    {
        [ConfigurationSetting("x", IsEncrypted = true)] public string X { get; private set; }
    }

    /// <summary>
    /// "many" cannot become an int, and this is reported as a bad type even when the key is
    /// present.
    /// </summary>
    public class BadDefault
    {
        [ConfigurationSetting("x", DefaultValue = "many")] public int X { get; private set; }
    }

    /// <summary>
    /// Restart is treated as needing a reboot when it changes; Hot can change live.
    /// </summary>
    public class Live
    {
        [ConfigurationSetting("restart")] public int Restart { get; private set; }
        [ConfigurationSetting("hot", DoesNotRequireReboot = true)] public int Hot { get; private set; }
    }

    /// <summary>
    /// Keeps only the error messages, so tests can search them for key names or leaked values.
    /// </summary>
    public class RecordingLogger : ILogger
    {
        public List<string> Errors { get; } = new List<string>();

        public void Info(string format, params object[] args)
        {
        }

        public void Error(string message)
        {
            this.Errors.Add(message);
        }
    }

    public class ConfigurationManagerTests
    {
        /// <summary>
        /// A new provider for each test, because xUnit creates a new class instance per test.
        /// </summary>
        private readonly TestProvider provider = new TestProvider();

        [Fact]
        public void ReadsEveryTypedSetting()
        {
            this.provider.Values["s"] = "text";
            this.provider.Values["sh"] = "-300";
            // 60000 is above the short maximum of 32767 but within the ushort maximum of 65535.
            this.provider.Values["ush"] = "60000";
            this.provider.Values["i"] = "-5";
            this.provider.Values["u"] = "5";
            // Below int's minimum, so only a long can hold it.
            this.provider.Values["l"] = "-5000000000";
            // Above long's maximum of about 9.22e18 but below ulong's maximum of about 1.84e19.
            this.provider.Values["ul"] = "18000000000000000000";
            this.provider.Values["b"] = "true";
            this.provider.Values["f"] = "1.5";
            this.provider.Values["d"] = "2.25";
            // Parsed as hours:minutes:seconds, so 0*3600 + 1*60 + 30 = 90 seconds.
            this.provider.Values["ts"] = "00:01:30";
            this.provider.Values["dt"] = "2026-01-02T03:04:05";
            this.provider.Values["uri"] = "http://localhost:8080/a";
            this.provider.Values["mode"] = "On";
            this.provider.Values["list"] = "[1, 2, 3]";
            // The dictionary's values are TimeSpan strings, converted like a plain TimeSpan
            // setting.
            this.provider.Values["map"] = "{\"short\": \"00:00:01\", \"long\": \"01:00:00\"}";
            this.provider.Values["endpoint"] = "{\"Host\": \"localhost\", \"Port\": 443, \"Tags\": [\"x\"]}";

            // With no encrypted setting, a null decryptor and a null logger are accepted.
            var config = new ConfigurationManager<AllTypes>(this.provider, null, null).GetConfiguration();

            Assert.Equal("text", config.S);
            Assert.Equal((short)-300, config.Sh);
            Assert.Equal((ushort)60000, config.Ush);
            Assert.Equal(-5, config.I);
            Assert.Equal(5u, config.U);
            Assert.Equal(-5000000000L, config.L);
            Assert.Equal(18000000000000000000UL, config.UL);
            Assert.True(config.B);
            Assert.Equal(1.5f, config.F);
            Assert.Equal(2.25, config.D);
            Assert.Equal(TimeSpan.FromSeconds(90), config.Ts);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), config.Dt);
            Assert.Equal(new Uri("http://localhost:8080/a"), config.Uri);
            Assert.Equal(Mode.On, config.Mode);
            Assert.Equal(new List<int> { 1, 2, 3 }, config.List);
            Assert.Equal(TimeSpan.FromSeconds(1), config.Map["short"]);
            Assert.Equal(TimeSpan.FromHours(1), config.Map["long"]);
            Assert.Equal("localhost", config.Endpoint.Host);
            Assert.Equal(443, config.Endpoint.Port);
            Assert.Equal(new List<string> { "x" }, config.Endpoint.Tags);
        }

        [Fact]
        public void EmptyJsonSettingsGiveEmptyCollectionsAndAFreshObject()
        {
            // An empty value for a JSON-read setting gives empty collections and a new Endpoint
            // with null fields, not null properties.
            this.provider.Values["list"] = "";
            this.provider.Values["map"] = "";
            this.provider.Values["endpoint"] = "";

            var config = new ConfigurationManager<JsonValues>(this.provider, null, null).GetConfiguration();

            Assert.Empty(config.List);
            Assert.Empty(config.Map);
            Assert.NotNull(config.Endpoint);
            Assert.Null(config.Endpoint.Host);
        }

        [Fact]
        public void MissingSettingTakesItsDefaultOrKeepsTheConstructedValue()
        {
            // The provider is empty, so every key is missing.
            var config = new ConfigurationManager<WithDefaults>(this.provider, null, null).GetConfiguration();

            Assert.Equal(8080, config.Port);
            Assert.Equal(new List<string> { "a", "b" }, config.Hosts);
            Assert.Equal("constructed", config.Name);

            // The second manager reads the provider again and sees the new values.
            this.provider.Values["port"] = "9";
            this.provider.Values["name"] = "given";
            config = new ConfigurationManager<WithDefaults>(this.provider, null, null).GetConfiguration();

            Assert.Equal(9, config.Port);
            Assert.Equal("given", config.Name);
        }

        [Fact]
        public void MissingRequiredSettingIsLoggedAndThrown()
        {
            var logger = new RecordingLogger();

            // The constructor itself throws, so the error comes from the first read.
            var ex = Assert.Throws<ConfigurationErrorsException>(() => new ConfigurationManager<Required>(this.provider, null, logger));

            Assert.Contains("'key'", ex.Message);
            Assert.Contains(logger.Errors, e => e.Contains("'key'"));
        }

        [Fact]
        public void UnparsableSettingIsThrown()
        {
            // "eighty" is present but not an int, which is an error rather than a reason to fall
            // back to the default 8080.
            this.provider.Values["port"] = "eighty";

            var ex = Assert.Throws<ConfigurationErrorsException>(() => new ConfigurationManager<WithDefaults>(this.provider, null, null));

            Assert.Contains("port", ex.Message);
        }

        [Fact]
        public void BadConfigurationTypesAreRefused()
        {
            // Setting x means each refusal comes from the class's shape, not from a missing value.
            this.provider.Values["x"] = "1";

            Assert.Throws<BadConfigurationTypeException>(() => new ConfigurationManager<NoSetter>(this.provider, null, null));
            Assert.Throws<BadConfigurationTypeException>(() => new ConfigurationManager<PublicSetter>(this.provider, null, null));
            Assert.Throws<BadConfigurationTypeException>(() => new ConfigurationManager<Encrypted>(this.provider, null, null));
            Assert.Throws<BadConfigurationTypeException>(() => new ConfigurationManager<BadDefault>(this.provider, null, null));
        }

        [Fact]
        public void ChangingKeyOfARebootSettingNeedsRestart()
        {
            // The instance is not kept; its subscription to the provider's Changing event is what
            // this test checks.
            new ConfigurationManager<Live>(this.provider, null, null);

            // The Changing keys are "hot" and "unknown": "hot" can change live and "unknown" is
            // not a Live setting, so no restart is needed. "restart" lacks DoesNotRequireReboot
            // and turns the flag true. A flag that was true already stays true.
            Assert.False(this.provider.RaiseChanging(false, "hot", "unknown"));
            Assert.True(this.provider.RaiseChanging(false, "hot", "restart"));
            Assert.True(this.provider.RaiseChanging(true, "hot"));
        }

        [Fact]
        public void ChangedProviderIsReadAgain()
        {
            var manager = new ConfigurationManager<Live>(this.provider, null, null);
            var changed = 0;
            manager.Changed += (s, e) => changed++;

            this.provider.Values["hot"] = "7";
            // The assertions follow at once, so the reread must finish while the event is being
            // raised.
            this.provider.RaiseChanged("hot");

            Assert.Equal(7, manager.GetConfiguration().Hot);
            // One Changed notification for one reread.
            Assert.Equal(1, changed);
        }

        [Fact]
        public void FailedRereadRaisesFatalErrorAndKeepsTheLastGoodConfiguration()
        {
            this.provider.Values["hot"] = "1";
            var manager = new ConfigurationManager<Live>(this.provider, null, null);
            var before = manager.GetConfiguration();
            ConfigurationFatalErrorArgs fatal = null;
            manager.ConfigurationFatalError += (s, e) => fatal = e;

            // "hot" does not parse as an int, so the reread fails.
            this.provider.Values["hot"] = "hot";
            this.provider.RaiseChanged("hot");

            // The failure is reported through the event rather than thrown out of RaiseChanged.
            Assert.NotNull(fatal?.ConfigurationErrorsException);
            // Same checks for the same instance; the next line shows the failed reread did not
            // change that object either.
            Assert.Same(before, manager.GetConfiguration());
            Assert.Equal(1, before.Hot);
        }
    }
}

/*
 * Provides in-memory settings for the tests. Tests fill Values, and GetString throws
 * ArgumentException for an absent key, which the manager treats as a missing setting.
 * RaiseChanging and RaiseChanged fire the provider events on demand, so tests can drive change
 * handling synchronously and inspect the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skype.Azure.ConfigReader.Dependencies;

namespace Skype.Azure.ConfigReader.Tests
{
    /// <summary>The caller's provider: settings in a dictionary, ArgumentException for a key it lacks.</summary>
    public class TestProvider : IConfigurationProvider
    {
        /// <summary>
        /// Changes made here are seen only on the next GetString call.
        /// </summary>
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public event EventHandler<ConfigurationChangingEventArgs> Changing;

        public event EventHandler<ConfigurationChangedEventArgs> Changed;

        public string GetString(string key)
        {
            string value;
            if (!this.Values.TryGetValue(key, out value))
            {
                throw new ArgumentException("No setting " + key, nameof(key));
            }

            return value;
        }

        public bool RaiseChanging(bool needRestart, params string[] keys)
        {
            var args = new ConfigurationChangingEventArgs(keys.ToList(), needRestart);
            this.Changing?.Invoke(this, args);
            // Returns the flag after the handlers ran, since a handler may set it to true.
            return args.NeedRestart;
        }

        public void RaiseChanged(params string[] keys)
        {
            // With no subscriber the null-conditional call does nothing.
            this.Changed?.Invoke(this, new ConfigurationChangedEventArgs(keys.ToList()));
        }
    }
}

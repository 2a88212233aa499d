/*
 * Event payload listing the keys the provider reports as changed, wrapped in a read-only view of
 * the caller's list so handlers cannot modify it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Skype.Azure.ConfigReader.Dependencies
{
    public class ConfigurationChangedEventArgs : EventArgs
    {
        public ConfigurationChangedEventArgs(IList<string> changedKeys)
        {
            this.ChangedKeys = new ReadOnlyCollection<string>(changedKeys);
        }

        [ExcludeFromCodeCoverage]
        public ReadOnlyCollection<string> ChangedKeys { get; private set; }
    }
}

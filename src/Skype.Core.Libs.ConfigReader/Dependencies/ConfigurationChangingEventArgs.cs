/*
 * Pre-change event payload holding the keys about to change, as a read-only view, and a writable
 * NeedRestart flag that handlers such as ConfigurationManager set to request a restart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Skype.Azure.ConfigReader.Dependencies
{
    public class ConfigurationChangingEventArgs : EventArgs
    {
        public ConfigurationChangingEventArgs(IList<string> changedKeys, bool needRestart)
        {
            this.ChangingKeys = new ReadOnlyCollection<string>(changedKeys);
            this.NeedRestart = needRestart;
        }

        public ReadOnlyCollection<string> ChangingKeys { get; private set; }

        public bool NeedRestart { get; set; }
    }
}

/*
 * Describes a source that looks up string settings by key and signals changes through two events.
 */
using System;

namespace Skype.Azure.ConfigReader.Dependencies
{
  public interface IConfigurationProvider
  {
    string GetString(string key);

    event EventHandler<ConfigurationChangingEventArgs> Changing;

    event EventHandler<ConfigurationChangedEventArgs> Changed;
  }
}

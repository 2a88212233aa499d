/*
 * Contract for fetching the current typed configuration snapshot and subscribing to reload and
 * fatal-error events.
 */
using System;

namespace Skype.Azure.ConfigReader
{
    public interface IConfigurationManager<out TConfigurationType> where TConfigurationType : class, new()
    {
        TConfigurationType GetConfiguration();

        event EventHandler Changed;

        event EventHandler<ConfigurationFatalErrorArgs> ConfigurationFatalError;
    }
}

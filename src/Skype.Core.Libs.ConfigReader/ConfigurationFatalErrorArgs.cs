/*
 * Event payload carrying the ConfigurationErrorsException that stopped a configuration read,
 * handed to ConfigurationFatalError subscribers.
 */
using System;
using System.Configuration;

namespace Skype.Azure.ConfigReader
{
    public class ConfigurationFatalErrorArgs : EventArgs
    {
        public ConfigurationErrorsException ConfigurationErrorsException { get; set; }

        public ConfigurationFatalErrorArgs(ConfigurationErrorsException exception)
        {
            this.ConfigurationErrorsException = exception;
        }
    }
}

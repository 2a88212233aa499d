/*
 * Exception thrown when a configuration type's properties, their attributes or a setting value
 * cannot be mapped or parsed.
 */
using System;

namespace Skype.Azure.ConfigReader
{
    public class BadConfigurationTypeException : Exception
    {
        public BadConfigurationTypeException(string message)
            : base(message)
        {
        }

        public BadConfigurationTypeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

// Stand-in for the maker's logging library (not served by any registry): the members ConfigReader calls.

namespace Microsoft.Skype.CallingApps.Logging
{
    public interface ILogger
    {
        void Info(string format, params object[] args);

        /// <summary>Logs the message as it is: it is not a format string and may hold braces.</summary>
        void Error(string message);
    }
}

// Stand-in for the maker's logging library (not served by any registry): the logger that drops every message.

namespace Microsoft.Skype.CallingApps.Logging
{
    public class NullLogger : ILogger
    {
        public void Info(string format, params object[] args)
        {
        }

        public void Error(string message)
        {
        }
    }
}

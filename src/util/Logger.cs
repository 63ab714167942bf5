/*
 * Accumulates log text in memory for one unit of work. Debug variants are dropped unless
 * CommonUtil.debugLogging is set, and ToString returns the text for writing out.
 */
using System.Text;

namespace util
{
    public class Logger
    {
        public Logger()
        {
            _builder = new StringBuilder();
        }

        public void appendDebugLine(string line)
        {
            // The flag is read at each append, so changing it affects only later calls.
            if (!CommonUtil.debugLogging) return;
            _builder.AppendLine(line);
        }
        public void appendDebug(string text)
        {
            if (!CommonUtil.debugLogging) return;
            _builder.Append(text);
        }

        public void appendLine(string line)
        {
            _builder.AppendLine(line);
        }

        public void append(string text)
        {
            _builder.Append(text);
        }

        public override string ToString()
        {
            return _builder.ToString();
        }

        private StringBuilder _builder;
    }
}

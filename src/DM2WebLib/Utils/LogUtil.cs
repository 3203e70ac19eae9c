/*
 * Provides one shared logger that writes to standard error. DebugLvl filters lines by the
 * DebugLevel setting, while Error and logException always write; all three end in Write, which
 * adds a local time stamp, the level and the caller's tag.
 */
using System;

namespace DM2WebLib.Utils
{
    public static class LogUtil
    {
        private static readonly EvDebugDM2Wrapper logger = new EvDebugDM2Wrapper();

        public static EvDebugDM2Wrapper getLogger()
        {
            return logger;
        }
    }

    /// <summary>
    /// Writes log lines to the standard error: debug lines up to the level of the DebugLevel setting (0: none), errors always.
    /// </summary>
    public class EvDebugDM2Wrapper
    {
        public void DebugLvl(string here, int level, string format, params object[] args)
        {
            // The setting is read on every call, so a changed environment value applies at once;
            // with DebugLevel 2, a level 2 line prints and a level 3 line does not.
            if (level <= dmConf.Get("DebugLevel", 0))
            {
                Write(here, level.ToString(), format, args);
            }
        }

        public void Error(string here, string format, params object[] args)
        {
            Write(here, "ERROR", format, args);
        }

        public void logException(string here, Exception ex)
        {
            // The exception goes in as an argument, not as the format, so braces in its text
            // cannot break string.Format.
            Write(here, "ERROR", "{0}", new object[] { ex });
        }

        private void Write(string here, string level, string format, object[] args)
        {
            // Without arguments the format is printed as it is, so braces in a plain message need
            // no escaping.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            // A line looks like "14:03:07.125 [ERROR] ReportWriter:WriteLine: message".
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {here}: {message}");
        }
    }
}

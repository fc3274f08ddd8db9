using System;
using System.IO;

namespace Final
{
    /// <summary>
    /// Writes timestamped lines to a file named after the logger in the log folder of the platform's
    /// user data folder.
    /// </summary>
    public class Logger
    {
        static readonly object fileLock = new object();
        readonly string name;
        readonly string category;
        readonly string source;

        public Logger(string name, string category, string source)
        {
            this.name = name;
            this.category = category;
            this.source = source;
        }

        public void LogMessage(string level, string msg)
        {
            Write(name, string.Format("{0} [{1}/{2}] {3}", level, category, source, msg));
        }

        public static void LogException(string source, string msg, Exception ex)
        {
            Write(source, string.Format("ERROR [{0}] {1}: {2}", source, msg, ex));
        }

        static void Write(string file, string line)
        {
            string path = Path.Combine(Path.Combine(NinjaTrader.Cbi.Core.UserDataDir, "log"), file + ".log");
            lock (fileLock)
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
        }
    }
}

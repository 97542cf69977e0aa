// Stand-in for the UAManagement logging library: one line per entry in <LOG_FOLDER or temp>/<product>.log.
using System;
using System.Configuration;
using System.IO;

namespace UAManagement.Logging
{
    public enum ProductName { UAWebOwinMiddleware, UAWebBackendAPI, UAWebNG }

    public enum LogEntryType { Error, Warning, Info }

    public class LogWriter
    {
        private readonly string _file;

        internal LogWriter(string file)
        {
            _file = file;
        }

        /// <summary>Never throws: a failing write is dropped.</summary>
        public void WriteLogEntry(LogEntryType type, string text)
        {
            try
            {
                lock (typeof(LogWriter))
                    File.AppendAllText(_file, DateTime.Now.ToString("s") + " " + type + " " + text + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }

    public static class LogPool
    {
        public static LogWriter Get(ProductName product, string name)
        {
            string folder = ConfigurationManager.AppSettings["LOG_FOLDER"];
            if (string.IsNullOrEmpty(folder))
                folder = Path.GetTempPath();
            return new LogWriter(Path.Combine(folder, product + name + ".log"));
        }
    }
}

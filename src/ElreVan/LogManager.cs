using System;
using System.IO;

namespace ElreVan
{
    public enum LogLevel
    {
        CRASH, ERROR, WARNING, INFO
    }

    /// <summary>
    /// Appends to ElreVan.log in the application data folder each line whose level is at or under
    /// the level set; the default 0 keeps crashes only.
    /// </summary>
    public class LogManager
    {
        public static LogManager Instance { get; } = new LogManager();

        private readonly object write_lock = new object();
        private int log_level;

        public void SetLogLevel(int level)
        {
            log_level = level;
        }

        public void WriteLogLine(string message)
        {
            WriteLogLine(message, LogLevel.INFO);
        }

        public void WriteLogLine(string message, LogLevel level)
        {
            if ((int)level > log_level)
            {
                return;
            }
            lock (write_lock)
            {
                Directory.CreateDirectory(EnvironmentHelper.ElrevanAppDataPath());
                File.AppendAllText(EnvironmentHelper.ElrevanAppDataPath() + "\\ElreVan.log",
                    String.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}

using System;
using System.IO;

namespace DranoNia.AutoUpdate.Logging
{
    public class Logger
    {
        #region Declarations

        /// <summary>
        /// A logger writes the lines of its own level and of the levels above it.
        /// </summary>
        public enum LoggingLevel { Debug = 0, Info = 1, Error = 2 }

        private LoggingLevel m_level;
        private object m_lock = new object();
        private string m_path;

        #endregion

        #region Logger

        public Logger(string path, LoggingLevel level)
        {
            m_path = path;
            m_level = level;
        }

        public void Debug(string message)
        {
            Write(LoggingLevel.Debug, message);
        }

        public void Error(Exception exception)
        {
            Write(LoggingLevel.Error, exception.ToString());
        }

        public void Info(string message)
        {
            Write(LoggingLevel.Info, message);
        }

        private void Write(LoggingLevel level, string message)
        {
            try
            {
                if (level < m_level)
                    return;

                // The callers log from their catch blocks and from worker threads, so the line is
                // written whole under a lock, and a failing write throws nothing back.
                lock (m_lock)
                {
                    File.AppendAllText(m_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level.ToString() + "] " + message.Replace(Environment.NewLine, " ") + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Protokolldatei nicht beschreibbar -> Zeile geht verloren.
            }
        }

        #endregion
    }
}

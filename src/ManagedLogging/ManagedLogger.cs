/*
 * Writes formatted log lines to a file named after the log, in the directory from
 * dmConf.getLogDir. EvDebugDM2Wrapper sets Focus to the instance and then initializes, so each
 * line carries process id, local time, level, focus and function. All writes go through Write,
 * which serializes file appends with a lock shared by every logger instance in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using DM2WebLib;

namespace ManagedLogging
{
    /// <summary>
    /// Appends log lines to a log file
    /// </summary>
    public class ManagedLogger
    {
        /// <summary>
        /// Static so that separate loggers appending to the same file do not interleave lines.
        /// </summary>
        static readonly object fileLock = new object();
        string logFile;

        public string Focus { get; set; }

        public ManagedLogger(bool threadSafe)
        {
        }

        public void Initialize(string logDirectory, string logName, string module, string focus,
            int level, int maxFiles, int maxSizeMB, bool logThreadId, bool logProcessId)
        {
            Directory.CreateDirectory(logDirectory);
            // Write appends to this path, so Initialize must run before the first log call.
            logFile = Path.Combine(logDirectory, logName + ".log");
        }

        public void Initialize(string logName)
        {
            Initialize(dmConf.getLogDir(), logName, string.Empty, Focus, 1, 2, 5, true, true);
        }

        internal void Write(string function, int level, string format, object[] args)
        {
            // Formatting happens only when arguments are given, so a bare message containing
            // braces is written as is.
            string message = args != null && args.Length > 0 ? string.Format(format, args) : format;
            string line = string.Format("{0} {1} {2} [{3}] {4}: {5}", Process.GetCurrentProcess().Id,
                DateTime.Now.ToString("MM/dd HH:mm:ss"), level, Focus, function, message);
            lock (fileLock)
            {
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }

        public void LogModule(string function, int level, string format, params object[] args)
        {
            Write(function, level, format, args);
        }

        public void LogFunction(int level, string function, int flags, string message)
        {
            Write(function, level, message, null);
        }

        public void LogException(string function, Exception exception)
        {
            Write(function, 1, "Exception: " + exception, null);
        }
    }

    /// <summary>
    /// Process logger of the DM2 web components
    /// </summary>
    public class EvDebugDM2Wrapper
    {
        readonly ManagedLogger logger = new ManagedLogger(true);

        public EvDebugDM2Wrapper(string processName, string instance)
        {
            // Initialize(string) passes Focus on and Write reads it on each line, so it is set
            // before initializing.
            logger.Focus = instance;
            logger.Initialize(processName);
        }

        public void DebugLvl(string function, int level, string format, params object[] args)
        {
            logger.Write(function, level, format, args);
        }

        public void Error(string function, string format, params object[] args)
        {
            // Errors are logged at level 1 with the text ERROR in front.
            logger.Write(function, 1, "ERROR " + format, args);
        }

        public void logException(string function, Exception exception)
        {
            logger.LogException(function, exception);
        }
    }
}

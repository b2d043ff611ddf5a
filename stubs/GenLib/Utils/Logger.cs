// Stand-in for the maker's GenLib library (GenLib.Utils): written from its callers in src/.
using System;
using System.Globalization;
using System.IO;

namespace GenLib.Utils
{
    /// <summary>
    /// The program's log: each line (timestamp, level, source, message) goes to the console and,
    /// once <see cref="LogFolder"/> is set, is appended to WeighbridgeModule.log in that folder.
    /// </summary>
    public static class Logger
    {
        private const string LogFileName = "WeighbridgeModule.log";

        private static readonly object s_lock = new object();
        private static string s_logFolder;

        #region Settings

        /// <summary>Debug lines are written only when this is true. False by default.</summary>
        public static bool DebugEnabled { get; set; }

        /// <summary>Folder of the log file; null means console only.</summary>
        public static string LogFolder
        {
            get { lock (s_lock) { return s_logFolder; } }
            set { lock (s_lock) { s_logFolder = value; } }
        }

        #endregion

        #region Writing

        public static void Debug(string source, string message)
        {
            if (DebugEnabled)
                Write("DEBUG", source, message);
        }

        public static void Debug(string source, string format, params object[] args)
        {
            if (!DebugEnabled)
                return;

            string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Write("DEBUG", source, message);
        }

        public static void Info(string source, string message)
        {
            Write("INFO", source, message);
        }

        public static void Warn(string source, string message)
        {
            Write("WARN", source, message);
        }

        public static void Error(string source, string message)
        {
            Write("ERROR", source, message);
        }

        private static void Write(string level, string source, string message)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}",
                DateTime.Now, level, source, message);

            lock (s_lock)
            {
                Console.Out.WriteLine(line);

                if (string.IsNullOrEmpty(s_logFolder))
                    return;

                try
                {
                    Directory.CreateDirectory(s_logFolder);
                    File.AppendAllText(Path.Combine(s_logFolder, LogFileName), line + Environment.NewLine);
                }
                catch (Exception e)
                {
                    // Logging must never bring the program down: say so on the console and go on.
                    Console.Error.WriteLine("Logger: cannot write to the log file in \"{0}\": {1}", s_logFolder, e.Message);
                }
            }
        }

        #endregion
    }

    /// <summary>Older entry point to the same log.</summary>
    public static class Log
    {
        public static void Add(string message, string source)
        {
            Logger.Info(source, message);
        }
    }
}

/*
 * Appends timestamped log lines to one file per day in a per-user logs folder. The static
 * constructor creates the folder, deletes logs older than the retention window and fixes the day's
 * file name. Every write runs under one lock, renames the file once it passes the size cap, and
 * swallows I/O errors. If setup fails, the path stays null and all writes do nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace obdanor.addin
{
    internal static class NativeLogger
    {
        private static readonly object _lock = new();
        /// <summary>
        /// Null when static setup failed; Write and GetLatestLogPath both check for it.
        /// </summary>
        private static readonly string? _logFile;
        private const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 MB
        private const int KeepLogDays = 30;

        static NativeLogger()
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AlviVel", "ObdaNor", "logs");
                Directory.CreateDirectory(logDir);

                PurgeOldLogs(logDir);

                // The date is fixed once per process, so a session running past midnight keeps
                // writing to the earlier day's file.
                string fileName = $"addin-{DateTime.Now:yyyyMMdd}.log";
                _logFile = Path.Combine(logDir, fileName);
            }
            catch (Exception ex)
            {
                Error("Failed to initialize logging", ex);
            }
        }

        internal static string? LogFilePath => _logFile;

        /// <summary>
        /// Picks the most recently written file matching the pattern, which can be a rotated file
        /// as well as the daily one; any error yields null.
        /// </summary>
        internal static string? GetLatestLogPath()
        {
            try
            {
                if (_logFile == null) return null;
                return Directory.GetFiles(Path.GetDirectoryName(_logFile)!, "addin-*.log")
                    .OrderByDescending(File.GetLastWriteTime)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        public static void Info(string message) => Write("INFO ", message);
        public static void Warn(string message) => Write("WARN ", message);
        public static void Error(string message, Exception ex = null) =>
            Write("ERROR", ex == null ? message : $"{message}\n{ex}");

        private static void Write(string level, string message)
        {
            if (_logFile == null) return;
            try
            {
                // A single lock covers both the size check and the append, so two threads cannot
                // both rotate the same file or interleave partial lines.
                lock (_lock)
                {
                    // Rotate if file exceeds 10 MB
                    if (File.Exists(_logFile) && new FileInfo(_logFile).Length > MaxFileSizeBytes)
                    {
                        // For example, addin-X.log becomes addin-X-HHmmss.log, and the next append
                        // starts a fresh addin-X.log.
                        string rotated = Path.ChangeExtension(_logFile, null) + $"-{DateTime.Now:HHmmss}.log";
                        File.Move(_logFile, rotated);
                    }

                    File.AppendAllText(_logFile,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}",
                        Encoding.UTF8);
                }
            }
            catch { /* never crash the add-in over logging */ }
        }

        private static void PurgeOldLogs(string logDir)
        {
            try
            {
                // Deletion goes by last write time, so any matching log untouched for more than 30
                // days is removed at the next startup.
                var cutoff = DateTime.Now.AddDays(-KeepLogDays);
                foreach (var file in Directory.GetFiles(logDir, "addin-*.log"))
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
            }
            catch { }
        }
    }
}

// Stand-in for Box's client library logging (Box.GlobalLibrary.Logging): appends lines to a log file in the temp folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Box.GlobalLibrary
{
    public static class Logging
    {
        /// <summary>Levels a line is written with (callers use both Error and ERROR).</summary>
        public enum LogLevel { Debug, Info, Error, ERROR }

        private static readonly object Gate = new object();

        /// <summary>The log file: BOX_LOG_FILE, or BoxForOffice.log in the temp folder.</summary>
        public static string LogFilePath =>
            Environment.GetEnvironmentVariable("BOX_LOG_FILE") is string path && path.Length > 0
                ? path : Path.Combine(Path.GetTempPath(), "BoxForOffice.log");

        public static void LogDebug(string format, params object[] args) => Write(LogLevel.Debug, Format(format, args));

        public static void LogInfo(string format, params object[] args) => Write(LogLevel.Info, Format(format, args));

        public static void LogError(string format, params object[] args) => Write(LogLevel.Error, Format(format, args));

        public static void LogException(Exception ex, string info) => Write(LogLevel.Error, info + ": " + ex);

        public static void LogException(Exception ex, string message, string info) => Write(LogLevel.Error, info + ": " + message + ": " + ex);

        public static void Log(string message, LogLevel level) => Write(level, message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetModuleAndMethodName() => GetModuleAndMethodName(1);

        /// <summary>Type and method of the caller, skipping the given number of frames above it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetModuleAndMethodName(int skipFrames)
        {
            var method = new StackFrame(1 + skipFrames).GetMethod();
            return method == null ? "?" : (method.DeclaringType?.Name ?? "?") + "." + method.Name;
        }

        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0) return format;
            try { return string.Format(format, args); }
            catch (FormatException) { return format + " " + string.Join(", ", args); }
        }

        private static void Write(LogLevel level, string message)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2,-5} {3}{4}", DateTime.Now,
                System.Threading.Thread.CurrentThread.ManagedThreadId, level.ToString().ToUpperInvariant(), message, Environment.NewLine);
            lock (Gate)
            {
                try
                {
                    using (var stream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        var bytes = Encoding.UTF8.GetBytes(line);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}

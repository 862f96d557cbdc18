using System;
using System.Collections.Concurrent;
using System.IO;

namespace VeltaNex.Data.VeltaNexClient
{
	    /// <summary>
	    /// Logger that discards all messages.
	    /// </summary>
	    public sealed class VeltaNexNoopLogger : IVeltaNexLogger
	    {
	        /// <summary>
	        /// The logger holds no state, so one shared instance serves every caller.
	        /// </summary>
	        public static readonly VeltaNexNoopLogger Instance = new VeltaNexNoopLogger();

	        /// <summary>
	        /// Returning false lets LoggerExtensions skip formatting entirely.
	        /// </summary>
	        public bool IsEnabled(VeltaNexLogLevel level) { return false; }
	        public void Log(VeltaNexLogLevel level, string message) { }
	    }

	    /// <summary>
	    /// Logger that writes messages to the console: Error/Warn to the error stream, all other
	    /// enabled levels to the standard output stream. Unlike
	    /// <see cref="VeltaNexTraceLogger"/> it does not consult <c>Trace.Listeners</c>, so a
	    /// host configured for silent tracing still sees these messages.
	    /// </summary>
	    public sealed class VeltaNexConsoleLogger : IVeltaNexLogger
	    {
	        /// <summary>
	        /// Creates a logger that writes messages at every level.
	        /// </summary>
	        public VeltaNexConsoleLogger() : this(VeltaNexLogLevel.Debug) { }

	        /// <summary>
	        /// Creates a logger that writes messages at or above <paramref name="minimumLevel"/>.
	        /// </summary>
	        /// <param name="minimumLevel">The least verbose level this logger will write.</param>
	        public VeltaNexConsoleLogger(VeltaNexLogLevel minimumLevel)
	        {
	            MinimumLevel = minimumLevel;
	        }

	        /// <summary>
	        /// Gets or sets the least verbose level this logger will write.
	        /// </summary>
	        public VeltaNexLogLevel MinimumLevel { get; set; }

	        /// <summary>
	        /// Determines whether the specified level will be written.
	        /// </summary>
	        /// <param name="level">The level to test; <see cref="VeltaNexLogLevel.None"/> is never enabled.</param>
	        public bool IsEnabled(VeltaNexLogLevel level)
	        {
	            // None is never written, whatever MinimumLevel is.
	            return level != VeltaNexLogLevel.None && level >= MinimumLevel;
	        }

	        /// <summary>
	        /// Writes a message when <paramref name="level"/> is enabled.
	        /// </summary>
	        public void Log(VeltaNexLogLevel level, string message)
	        {
	            if (!IsEnabled(level)) return;
	            // Warn and every more severe level go to stderr, and the rest go to stdout.
	            var output = level >= VeltaNexLogLevel.Warn ? Console.Error : Console.Out;
	            output.WriteLine("[VeltaNex {0}] {1}", level.ToString().ToUpperInvariant(), message);
	        }
	    }

	    /// <summary>
	    /// System.Diagnostics.Trace-backed logger. A message is also appended to <see cref="File"/>
	    /// when one was supplied. Different logger instances share one per-path lock and open the
	    /// file for short-lived appends, so they never block each other for longer than a single write.
	    /// </summary>
	    public sealed class VeltaNexTraceLogger : IVeltaNexLogger
	    {
	        /// <summary>
	        /// Locks are keyed by full path and ignore case, so loggers naming one file by relative
	        /// and absolute path, or with different casing, share a lock. The map lives for the
	        /// whole process.
	        /// </summary>
	        private static readonly ConcurrentDictionary<string, object> fileLocks
	            = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
	        private readonly object sync;
	        private readonly string file;

	        public VeltaNexTraceLogger(VeltaNexLogLevel minimumLevel, string file)
	        {
	            MinimumLevel = minimumLevel;
	            this.file = file;
	            // Without a file there is nothing to share, so each instance gets a private lock.
	            sync = file == null ? new object() : fileLocks.GetOrAdd(FullPath(file), _ => new object());
	        }

	        private static string FullPath(string path)
	        {
	            // Path.GetFullPath throws on malformed paths, and the raw path is used as the key
	            // instead so the constructor does not fail.
	            try { return Path.GetFullPath(path); } catch (Exception) { return path; }
	        }

	        public VeltaNexLogLevel MinimumLevel { get; }

	        public string File { get { return file; } }

	        public bool IsEnabled(VeltaNexLogLevel level)
	        {
	            return level != VeltaNexLogLevel.None && level >= MinimumLevel;
	        }

	        public void Log(VeltaNexLogLevel level, string message)
	        {
	            if (!IsEnabled(level)) return;
	            var text = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
	            // Trace output happens before the file check, so it is written whether or not a
	            // file is set.
	            System.Diagnostics.Trace.WriteLine(text, "VeltaNex");
	            if (file == null) return;
	            lock (sync)
	            {
	                // Each message opens, appends and closes the file. I/O and access failures are
	                // dropped so a locked or read-only log file never breaks the caller.
	                try { System.IO.File.AppendAllText(file, text + Environment.NewLine); }
	                catch (IOException) { }
	                catch (UnauthorizedAccessException) { }
	            }
	        }
	    }

	    internal static class LoggerExtensions
	    {
	        public static void Debug(this IVeltaNexLogger logger, string format, params object[] args)
	        { Write(logger, VeltaNexLogLevel.Debug, format, args); }
	        public static void Info(this IVeltaNexLogger logger, string format, params object[] args)
	        { Write(logger, VeltaNexLogLevel.Info, format, args); }
	        public static void Warn(this IVeltaNexLogger logger, string format, params object[] args)
	        { Write(logger, VeltaNexLogLevel.Warn, format, args); }
	        public static void Error(this IVeltaNexLogger logger, string format, params object[] args)
	        { Write(logger, VeltaNexLogLevel.Error, format, args); }

	        private static void Write(IVeltaNexLogger logger, VeltaNexLogLevel level, string format, object[] args)
	        {
	            // Checking first means disabled levels pay no string.Format cost.
	            if (logger == null || !logger.IsEnabled(level)) return;
	            // With no args the format is logged literally, so braces in a plain message do not
	            // throw. Any failure from formatting or from the logger is swallowed.
	            try { logger.Log(level, args == null || args.Length == 0 ? format : string.Format(format, args)); }
	            catch (Exception) { }
	        }
	    }
}

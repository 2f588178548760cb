/*
 * Gives the process a single log writer and formats its lines. LogService starts with a writer
 * that sends lines to System.Diagnostics.Trace; CreateLogWriter writes a header file and swaps in
 * a writer that appends to it. Each line is tab-separated: local time to the millisecond, level,
 * activity id, category, source and the composed details. The writer swallows its own failures,
 * but CreateLogWriter can throw to its caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Pelvera.Windows.Logging
{
    /// <summary>
    /// Writes the product's log lines. Every write is guarded, so logging never throws into the
    /// caller.
    /// </summary>
    public interface ILogWriter
    {
        void WriteLine(Guid activityId, string category, string source, params object[] details);
        /// <summary>
        /// The implementation logs the method's name as the source.
        /// </summary>
        void WriteLine(Guid activityId, string category, MethodBase method, params object[] details);
        void WriteError(Guid activityId, string category, string source, params object[] details);
        void WriteError(Guid activityId, string category, MethodBase method, params object[] details);
        void WriteWarning(Guid activityId, string category, string source, params object[] details);
    }

    /// <summary>
    /// Holds the process-wide log writer. Until CreateLogWriter runs, lines go to the trace
    /// listeners, so ActiveLogWriter is never null.
    /// </summary>
    public static class LogService
    {
        /// <summary>
        /// A null path makes the writer send its lines to Trace.
        /// </summary>
        private static ILogWriter _activeLogWriter = new LogWriter(null);

        public static ILogWriter ActiveLogWriter
        {
            get { return _activeLogWriter; }
        }

        /// <summary>
        /// Starts a new log file named after the product and the current time in the given
        /// folder, headed by the information pairs.
        /// </summary>
        public static void CreateLogWriter(string logFolderPath, string name, Dictionary<string, string> information)
        {
            Directory.CreateDirectory(logFolderPath);
            // The process id next to the second-precision time keeps two processes started in the
            // same second from sharing a file.
            string filePath = Path.Combine(logFolderPath, string.Format("{0}_{1:yyyyMMdd-HHmmss}_{2}.log", name, DateTime.Now, System.Diagnostics.Process.GetCurrentProcess().Id));
            StringBuilder header = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in information)
            {
                header.AppendFormat("{0}: {1}", pair.Key, pair.Value).AppendLine();
            }
            // AppendAllText creates the file. The writer is swapped only after this succeeds, so a
            // failure here throws and the previous writer stays active.
            File.AppendAllText(filePath, header.ToString());
            _activeLogWriter = new LogWriter(filePath);
        }

        /// <summary>
        /// Runs a block of verbose trace writes; a failure inside it is swallowed like any other
        /// log failure.
        /// </summary>
        public static void Trace(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        private sealed class LogWriter : ILogWriter
        {
            /// <summary>
            /// One lock per writer serializes appends from threads of this process, and each line
            /// opens and closes the file.
            /// </summary>
            private readonly object _gate = new object();
            private readonly string _filePath;

            public LogWriter(string filePath)
            {
                _filePath = filePath;
            }

            public void WriteLine(Guid activityId, string category, string source, params object[] details)
            {
                Write("INFO", activityId, category, source, details);
            }

            public void WriteLine(Guid activityId, string category, MethodBase method, params object[] details)
            {
                // A null method gives a null source, which is written as an empty field.
                Write("INFO", activityId, category, method == null ? null : method.Name, details);
            }

            public void WriteError(Guid activityId, string category, string source, params object[] details)
            {
                Write("ERROR", activityId, category, source, details);
            }

            public void WriteError(Guid activityId, string category, MethodBase method, params object[] details)
            {
                Write("ERROR", activityId, category, method == null ? null : method.Name, details);
            }

            public void WriteWarning(Guid activityId, string category, string source, params object[] details)
            {
                Write("WARNING", activityId, category, source, details);
            }

            private void Write(string level, Guid activityId, string category, string source, object[] details)
            {
                try
                {
                    // string.Join writes a null category or source as an empty field.
                    string line = string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), level,
                        activityId.ToString(), category, source, Compose(details));
                    lock (_gate)
                    {
                        if (_filePath == null)
                        {
                            System.Diagnostics.Trace.WriteLine(line);
                        }
                        else
                        {
                            File.AppendAllText(_filePath, line + Environment.NewLine);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// The first detail is the text; later details are its format arguments when it has
            /// placeholders, and are appended otherwise.
            /// </summary>
            private static string Compose(object[] details)
            {
                if (details == null || details.Length == 0)
                {
                    return string.Empty;
                }
                // Cryptographer passes e.Message as the only detail, so it is returned as it
                // stands, with any braces untouched.
                string text = Convert.ToString(details[0], CultureInfo.InvariantCulture);
                if (details.Length == 1)
                {
                    return text;
                }
                object[] arguments = new object[details.Length - 1];
                Array.Copy(details, 1, arguments, 0, arguments.Length);
                try
                {
                    // ("Copied {0} files", 3) gives "Copied 3 files". ("Failed", message) formats
                    // to unchanged text, so it falls to the join below and gives "Failed" followed
                    // by the message.
                    string formatted = string.Format(CultureInfo.InvariantCulture, text ?? string.Empty, arguments);
                    if (formatted != text)
                    {
                        return formatted;
                    }
                }
                catch (FormatException)
                {
                }
                // Also reached when the text has more placeholders than arguments or a stray
                // brace, since string.Format then throws FormatException; all the details are
                // joined with spaces, the text first.
                return string.Join(" ", Array.ConvertAll(details, d => Convert.ToString(d, CultureInfo.InvariantCulture)));
            }
        }
    }
}

/*
 * Writes leveled log lines to a per-session file whose name Init builds. Every method takes the
 * same lock, so Init, Write, Flush and Shutdown never interleave on the shared writer. Write drops
 * lines before Init and after Shutdown, because it returns while the writer is null. Each line
 * holds a timestamp, the bracketed level, the message and, when data is given, that data
 * serialized as JSON.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace galrador
{
    /// <summary>
    /// One log file a run, .ixrevik/logs/&lt;SessionId&gt;.log under the user's profile folder.
    /// Lines are buffered by the writer until Flush or Shutdown; safe from any thread.
    /// </summary>
    public static class IxrevikLogger
    {
        private static readonly JavaScriptSerializer _jsonSerializer = new JavaScriptSerializer();
        private static readonly object _lock = new object();
        private static StreamWriter _writer;

        public static string SessionId { get; private set; }

        public static void Init()
        {
            lock (_lock)
            {
                // The name has the form yyyyMMdd-HHmmss, a dash, then the first 8 of the GUID's 32
                // hex digits, so two Inits in the same second still get different names.
                SessionId = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixrevik", "logs");
                Directory.CreateDirectory(logDir);
                // The true argument opens the file in append mode, and UTF8Encoding(false) writes
                // no byte-order mark.
                _writer = new StreamWriter(Path.Combine(logDir, SessionId + ".log"), true, new UTF8Encoding(false));
            }
        }

        public static void Debug(string message, object data = null) { Write("DEBUG", message, data); }
        public static void Info(string message, object data = null) { Write("INFO", message, data); }
        public static void Warn(string message, object data = null) { Write("WARN", message, data); }
        public static void Error(string message, object data = null) { Write("ERROR", message, data); }
        public static void Fatal(string message, object data = null) { Write("FATAL", message, data); }

        public static void Flush()
        {
            lock (_lock)
            {
                if (_writer != null) _writer.Flush();
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        private static void Write(string level, string message, object data)
        {
            lock (_lock)
            {
                if (_writer == null) return;
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message;
                // An anonymous object serializes as a JSON object keyed by its property names, for
                // example {"BUILD":7}.
                if (data != null) line += " " + _jsonSerializer.Serialize(data);
                _writer.WriteLine(line);
            }
        }
    }
}

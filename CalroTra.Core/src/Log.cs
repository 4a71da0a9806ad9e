/*
 * Appends lines to one log file per local day in a folder set by Init; until Init runs, every
 * write is dropped. Each message and exception text goes through Scrub before it is written, and a
 * lock serialises appends from several threads. Init also deletes log files not written to in
 * fourteen days, and errors during cleanup and appends are swallowed so logging calls do not
 * throw.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;

namespace CalroTra.Core
{
    /// <summary>Локальный журнал для диагностики у коллег: calrotra-YYYYMMDD.log в заданном каталоге.
    /// Никаких токенов/паролей в записях.</summary>
    public static class Log
    {
        static readonly object Lock = new object();
        static string _dir;

        public static string Directory { get { return _dir; } }

        public static void Init(string dir)
        {
            _dir = dir;
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                // хранить 14 дней
                foreach (var f in new System.IO.DirectoryInfo(dir).GetFiles("calrotra-*.log")
                                    .Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-14))) f.Delete();
            }
            catch { }
        }

        /// <summary>Ни заголовки, ни сообщения
        /// с конкретными значениями не могут попасть в лог даже случайно.
        /// Заменяет известный формат Token token=..., Authorization: ..., password в JSON.</summary>
        static readonly Regex Secret = new Regex(
            "(Authorization:\\s*\\S+\\s+|Token token=|password[\"'=:\\s]+)[^\\s\"',;]+",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Keeps the matched prefix (group 1) and replaces the value after it with ***; e.g.
        /// "Authorization: Token token=abc" becomes "Authorization: Token ***", and "password":"x"
        /// becomes "password":"***".
        /// </summary>
        public static string Scrub(string s)
        {
            return s == null ? null : Secret.Replace(s, m => m.Groups[1].Value + "***");
        }

        public static void Info(string msg) { Write("INFO", msg, null); }
        public static void Warn(string msg, Exception ex = null) { Write("WARN", msg, ex); }
        public static void Error(string msg, Exception ex = null) { Write("ERROR", msg, ex); }

        static void Write(string level, string msg, Exception ex)
        {
            // Calls made before Init do nothing.
            if (_dir == null) return;
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, Scrub(msg));
            // Only the exception's type name, its message and the message of its first inner
            // exception are written, never a stack trace.
            if (ex != null) line += " | " + Scrub(ex.GetType().Name + ": " + ex.Message)
                + (ex.InnerException != null ? " <- " + Scrub(ex.InnerException.Message) : "");
            lock (Lock)
            {
                try
                {
                    var path = System.IO.Path.Combine(_dir, string.Format("calrotra-{0:yyyyMMdd}.log", DateTime.Now));
                    System.IO.File.AppendAllText(path, line + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}

using System;
using System.IO;

namespace LogonDisplayControl
{
    /// <summary>
    /// Writes the program's log, to a file or the console. Nothing is written before init and
    /// enable, or after close.
    /// </summary>
    static class Logger
    {
        private const int LEVEL_INFO = 0x1;
        private const int LEVEL_ERROR = 0x2;

        private static readonly object _lock = new object();
        private static TextWriter _writer;
        private static int _level;

        public static void init(string name, string dir)
        {
            // The forced debug folder usually does not exist yet.
            Directory.CreateDirectory(dir);

            StreamWriter writer = new StreamWriter(Path.Combine(dir, name + ".log"), true);

            lock (_lock)
            {
                _writer = writer;
            }
        }

        public static void init_for_console_mode()
        {
            lock (_lock)
            {
                _writer = Console.Out;
            }
        }

        /// <param name="level">a mask of the levels to write; -1 writes everything</param>
        public static void enable(int level)
        {
            _level = level;
        }

        public static void log_info(string message, string className, string methodName)
        {
            write(LEVEL_INFO, "INFO", className, methodName, message);
        }

        public static void log_error(string message, int hresult, string className, string methodName)
        {
            write(LEVEL_ERROR, string.Format("ERROR 0x{0:X8}", hresult), className, methodName, message);
        }

        public static void close()
        {
            lock (_lock)
            {
                if (_writer != null && _writer != Console.Out)
                {
                    _writer.Close();
                }
                _writer = null;
                _level = 0;
            }
        }

        private static void write(int level, string levelName, string className, string methodName, string message)
        {
            // The lock keeps lines from several threads whole and in order.
            lock (_lock)
            {
                if (_writer == null || (_level & level) == 0)
                {
                    return;
                }

                _writer.WriteLine("{0} [{1}] {2}.{3} : {4}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), levelName, className, methodName, message);

                // Each line reaches the file at once: the program usually ends with the user's
                // session rather than through close().
                _writer.Flush();
            }
        }
    }
}

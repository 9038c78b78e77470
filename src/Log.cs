using System;

namespace BeldeNix
{
    internal static class Log
    {
        static readonly object _gate = new object();
        static readonly string _path =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BeldeNix.log");

        public static void Write(string text)
        {
            // Callers on the UI, discovery and signal threads take turns on the file. A failed write
            // is dropped, because logging must never break the step that logs.
            try
            {
                lock (_gate)
                    System.IO.File.AppendAllText(_path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine);
            }
            catch { }
        }
    }
}

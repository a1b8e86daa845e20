// Stands in for HuyaFX's logging: appends each line to log/app.log in the program's folder.
using System;
using System.IO;

namespace HuyaFX.Log
{
    public class Logging
    {
        public static Logging Impl { get; } = new Logging();

        private readonly object _lock = new object();

        public void Info(string text) => Write("INFO", text);

        public void Error(string text) => Write("ERROR", text);

        public void Exception(string text) => Write("EXCEPTION", text);

        private void Write(string level, string text)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "app.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}{Environment.NewLine}");
            }
        }
    }
}

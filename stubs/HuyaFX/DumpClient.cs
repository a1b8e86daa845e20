// Stands in for HuyaFX's crash dump client: a Windows minidump can't be written here, so each
// unhandled exception's full text is written as a new report in dump/ in the program's folder.
using System;
using System.IO;

namespace HuyaFX
{
    public static class DumpClient
    {
        public static void Init()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        public static void UnInit()
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dump");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.txt"),
                e.ExceptionObject.ToString());
        }
    }
}

using System;
using System.IO;

namespace GalreTix
{
    /// <summary>
    /// The service log, Global.logFilePath: a line is written when its level is at most
    /// Global.logLevel. Past Global.appLoggerMaxSize MB the file is moved to AppsLog1.txt (older
    /// ones one number up), keeping Global.appLoggerMaxFiles of them.
    /// </summary>
    internal class Log
    {
        private static readonly object logLock = new object();

        internal Log()
        {
            if (!Directory.Exists(Global.logFileDirectory))
            {
                Directory.CreateDirectory(Global.logFileDirectory);
            }
        }

        internal void PrintHeader(string text, int level)
        {
            PrintText("==================== " + text + " ====================", level);
        }

        internal void PrintText(string text, int level)
        {
            if (level > Global.logLevel)
            {
                return;
            }
            lock (logLock)
            {
                try
                {
                    RollOver();
                    File.AppendAllText(Global.logFilePath, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff") + " : " + text + Environment.NewLine);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Log :: PrintText :: " + e.Message);
                }
            }
        }

        private void RollOver()
        {
            FileInfo logFile = new FileInfo(Global.logFilePath);
            if (!logFile.Exists || logFile.Length < Global.appLoggerMaxSize * 1024L * 1024L)
            {
                return;
            }
            string prefix = Path.ChangeExtension(Global.logFilePath, null);
            string extension = Path.GetExtension(Global.logFilePath);
            File.Delete(prefix + Global.appLoggerMaxFiles + extension);
            for (int i = Global.appLoggerMaxFiles - 1; i >= 1; i--)
            {
                if (File.Exists(prefix + i + extension))
                {
                    File.Move(prefix + i + extension, prefix + (i + 1) + extension);
                }
            }
            if (Global.appLoggerMaxFiles > 0)
            {
                File.Move(Global.logFilePath, prefix + "1" + extension);
            }
            else
            {
                File.Delete(Global.logFilePath);
            }
        }
    }
}

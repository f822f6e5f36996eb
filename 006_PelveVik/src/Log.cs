using System;
using System.IO;

namespace PelveVik
{
    /// <summary>
    /// Appends to the plugin log, or to the plugin register log when register is true. Debug lines
    /// are written only when Global.isdebug is set. One lock serialises the scheduler, registration
    /// and runner threads.
    /// </summary>
    class Log
    {
        private static object logLock = new Object();

        public void PrintHeader(string header, bool register)
        {
            Write("==========" + header + "==========", register);
        }

        public void PrintText(string text, bool register = false)
        {
            Write(text, register);
        }

        public void PrintDebugText(string text, bool register = false)
        {
            if (Global.isdebug)
            {
                Write(text, register);
            }
        }

        private void Write(string text, bool register)
        {
            try
            {
                lock (logLock)
                {
                    File.AppendAllText(register ? Global.reglogFilePath : Global.logFilePath, DateTime.Now + "  " + text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

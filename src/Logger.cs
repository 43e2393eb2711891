/*
 * Appends timestamped lines to a per-process text file under TEMP and echoes them to the console
 * when the debug flag is set. Each call opens and closes the file, so every entry is on disk when
 * Log returns.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZalneVan
{
    public class Logger
    {
        private static readonly bool logEnabled = true;
        private static readonly bool debugEnabled = true;
        /// <summary>
        /// For a process named "ZalneVan" this becomes %TEMP%\ZalneVan_log.txt.
        /// </summary>
        private static readonly string logFile = System.Environment.GetEnvironmentVariable("TEMP") + @"\" + Process.GetCurrentProcess().ProcessName + @"_log.txt";
        public static void Log(string logMessage)
        {
            if (logEnabled)
            {
                using (StreamWriter w = new StreamWriter(logFile, true))
                {
                    w.WriteLine("{0} {1} | {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), logMessage);
                }
                if (debugEnabled)
                {
                    Console.WriteLine("{0} {1} | {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), logMessage);
                }
            }
        }
    }
}

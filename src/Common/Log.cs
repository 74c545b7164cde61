/*
 * Opens the log file kept under the current user's local application data folder in Notepad, and
 * does nothing when that file is absent.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SeldeRo.Common
{
    public static class Log
    {
        public static void OpenLogFile()
        {
            // Any failure, such as a path or process start error, is swallowed so the caller never
            // sees an exception.
            try
            {
                var logFile =
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"Lumenra\Logs\SeldeRo.log");

                if (File.Exists(logFile))
                {
                    Process.Start("notepad.exe", logFile);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

using System;
using System.IO;

namespace TuneUpUpdateDownloader
{
    /// <summary>
    /// Appends each exception with its time to ErrorLog.txt in the program's folder. Logging
    /// never throws.
    /// </summary>
    internal class ErrorLogger
    {
        public static readonly ErrorLogger Instance = new ErrorLogger();

        public void LogException(Exception ex)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt");
                File.AppendAllText(path, DateTime.Now + " " + ex + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}

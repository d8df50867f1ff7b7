/*
 * Appends timestamped lines to a per-day log file under the machine-wide application data folder
 * and can also raise an Error entry in the Windows Application event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ObvoZa
{
    public static class Logger
    {
        /// <summary>
        /// Global switch checked by log; callers can bypass it with logRegardless.
        /// </summary>
        public static bool Logging { get; set; }
        public static void log(string message, bool logRegardless = false, string fileName = "Rallevex Log")
        {
            // Skips all work, including folder creation, unless logging is on or the caller forces
            // it.
            if (!logRegardless && !Logging) return;

            // An empty message becomes an 80-dash separator line.
            if (message.Length == 0)
                message = new string('-', 80);

            var date = DateTime.Now;
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Rallevex Ltd");
            if (!Directory.Exists(logFolder))
                Directory.CreateDirectory(logFolder);

            // One file per day per fileName, because the name carries only month and day.
            var logFilename = Path.Combine(logFolder, fileName + " " + date.ToString("MMM_dd") +  ".log");

            if (!File.Exists(logFilename))
                try { File.Create(logFilename).Close(); } catch { }

            try
            {
                using (var w = File.AppendText(logFilename))
                {
                    w.WriteLine(date.ToString("MM/dd HH:mm:ss.fff") + "> " + message);
                    w.Flush();
                    w.Close();
                }
            }
            catch (Exception e) { Console.WriteLine(e.Message); }
        }


        /// <summary>
        /// Always writes the message to the file log first, ignoring the Logging switch, then adds
        /// an Error event whose event ID is refNum; any event log failure is swallowed.
        /// </summary>
        public static void EventLog(string message, int refNum)
        { 
            log(message, true);

            using (EventLog eventLog = new EventLog("Application"))
            {
                try
                {
                    eventLog.Source = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                    eventLog.WriteEntry(message, EventLogEntryType.Error, refNum);
                }
                catch
                {
                }
            }
        }
    }
}

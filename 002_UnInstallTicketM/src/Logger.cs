/*
 * Appends each message as one line to a per-month log file in a Logs folder under Program Files on
 * the system drive, creating the folder and file first when they are missing.
 */
using System;
using System.IO;

namespace UnInstallTicketM
{
    class Logger
    {
        public static void CreateLogEntry(string Message)
        {
            string LogPath = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) +  @"Program Files\BRIREVEX\Logs";
            if (!Directory.Exists(LogPath))
                Directory.CreateDirectory(LogPath);
            // The month number is not zero-padded and comes before the year, so the ninth month
            // gives a name starting with "9".
            string LogFileName = DateTime.Now.Month.ToString() + DateTime.Now.Year.ToString() + ".log";
            if (!File.Exists(LogPath + @"\" + LogFileName))
            
                File.CreateText(LogPath + @"\" + LogFileName).Close();
            // The writer is flushed and closed on every call, so each entry reaches disk before
            // the method returns.
            StreamWriter Log = File.AppendText(LogPath + @"\" + LogFileName);
            Log.WriteLine(Message);
            Log.Flush();
            Log.Close();
        }

       
    }
}

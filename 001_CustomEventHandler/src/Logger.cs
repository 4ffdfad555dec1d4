/*
 * Appends one message line to a monthly log file in a Logs folder under Program Files on the
 * system drive, creating the folder and the file first when they are missing.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace CustomEventHandler
{
    class Logger
    {
        // One entry at a time: the server hands events to the plug-in on several threads.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void CreateLogEntry(string Message)
        {
            string directorypath = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + @"Program Files\BRIREVEX\Logs";

            if (!Directory.Exists(directorypath))
                Directory.CreateDirectory(directorypath);

            // The name is the unpadded month number followed by the year, so each calendar month
            // writes to its own file.
            string filename = DateTime.Now.Month.ToString() + DateTime.Now.Year.ToString() + ".log";

            if (!File.Exists(directorypath + @"\" + filename))
                File.CreateText(directorypath + @"\" + filename).Close();

            StreamWriter sw = File.AppendText(directorypath + @"\" + filename);
            sw.WriteLine(Message);
            sw.Flush();
            sw.Close();
        }
    }
}

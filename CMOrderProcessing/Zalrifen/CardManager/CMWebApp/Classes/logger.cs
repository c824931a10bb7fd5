/*
 * Writes timestamped lines to the console and to a per-day text file in a given folder. Before
 * choosing the file, it deletes log files there that were last written more than 14 days ago.
 */
using System;
using System.IO;

namespace Zalrifen.CardManager.CMWebApp.Classes
{
    class logger
    {
        public string logFile;
        public bool traceenabled = false;
        public string logPath = "";

        public logger()
        {
            logPath = "";
            logFile = "";
        }

        /// <summary>
        /// Any failure, such as a missing folder during tidying, leaves logFile empty so messages
        /// go to the console only. The file name is fixed here, so a long-lived instance keeps
        /// writing to the file named for its creation day.
        /// </summary>
        public logger(string filePath)
        {
            try
            {
                if (filePath != null)
                {
                    logPath = filePath;
                    logtidy();
                    logFile = Path.Combine(logPath, String.Format("log{0:yyyyMMdd}.txt", DateTime.Now));
                }
                else
                {
                    logPath = "";
                    logFile = "";
                }
            }
            catch (Exception)
            {
                logPath = "";
                logFile = "";
            }
        }

        public void logmessage(string message)
        {
            try
            {
                Console.WriteLine(message);
                if (logFile == "") return;
                // Each entry is a yyyyMMdd HHmmss timestamp, a tab and the message. Write errors
                // are ignored.
                File.AppendAllText(logFile, String.Format("{0:yyyyMMdd HHmmss}\t{1}\r\n", DateTime.Now, message));
            }
            catch (Exception)
            {
            }
        }

        public void trace(string message)
        {
            if (!traceenabled) return;
            try
            {
                Console.WriteLine(message);
                if (logFile == "") return;
                File.AppendAllText(logFile, String.Format("{0:yyyyMMdd HHmmss}\t{1}\r\n", DateTime.Now, message));
            }
            catch (Exception)
            {
            }

        }

        public void logtidy()
        {
            if (logPath == "") return;
            DirectoryInfo info = new DirectoryInfo(logPath);

            // The pattern matches any file in the folder named log*.txt, not only the files this
            // class creates.
            FileInfo[] files = info.GetFiles("log*.txt");
            DateTime oldestlog = DateTime.Now.AddDays(-14);
            foreach (FileInfo file in files)
            {
                if (file.LastWriteTime < oldestlog)
                    file.Delete();
            }
        }
    }
}

//this logger class is a simple file logging mechanism with a daily file.
using System;
using System.IO;

namespace Zalrifen.CardManager.CMWebApp.Classes
{
	class logger
	{
		public String logFile;
		public bool traceenabled = false;
		public String logPath = "";

		public logger()
		{
			logPath = "";
			logFile = "";
		}

		public logger(String filePath)
		{
			try
			{
			if (filePath != null)
			{
				logPath = filePath;

				// Tidying runs before logFile is set, so if it throws (for example, when the
				// folder is missing), the catch leaves both fields empty and the logger writes
				// only to the console.
				logtidy();

				// The name is fixed at construction from that day's yyyyMMdd date, so a long-lived
				// instance keeps appending to the same file after midnight.
				logFile = Path.Combine(logPath, string.Format("log{0:yyyyMMdd}.txt", DateTime.Now));
			}
			else
			{
				logPath = "";
				logFile = "";
			}
		}catch(Exception){
			logPath = "";
			logFile = "";
		}
	}

		public void logmessage(String message) 
		{
			try{
				Console.WriteLine(message);
				if (logFile == "") return;
				File.AppendAllText(logFile, String.Format("{0:yyyyMMdd HHmmss}\t{1}\r\n", DateTime.Now, message));
			}catch(Exception){}
		}

		public void trace(String message)
		{
			// Trace output is dropped unless a caller sets traceenabled after construction.
			if (traceenabled == false) return;
			try
			{
				Console.WriteLine(message);
				if (logFile == "") return;
				File.AppendAllText(logFile, String.Format("{0:yyyyMMdd HHmmss}\t{1}\r\n", DateTime.Now, message));
			}
			catch (Exception) { }
		}

		public void logtidy(){
			if (logPath == "") return;

			DirectoryInfo info = new DirectoryInfo(logPath);
			FileInfo[] files = info.GetFiles("log*.txt");

			// Only log*.txt files last written more than 14 days ago are deleted.
			DateTime oldestlog = DateTime.Now.AddDays(-14);

			foreach (FileInfo file in files)
			{
				if (file.LastWriteTime < oldestlog)
				{
					file.Delete();
				}
			}
		}
	}
}

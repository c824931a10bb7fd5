/*
 * Calls one method from each business-layer library with a log folder argument, then checks the
 * daily log file, the console fallback and the removal of old log files. Both calls fail to load
 * their server component, and that failure is enough to make them write both "Calling" and
 * "Failed" lines. Each library logs through its own logger, so every check is run against both.
 */
using System;
using System.IO;
using Xunit;
using Zalrifen.CardManager.BL.CMInetService;
using Zalrifen.CardManager.BL.CMOrderProcessing;

namespace CMAutomation.Tests
{
    /// <summary>
    /// The two business-layer libraries, each through its own copy of the daily file logger.
    /// </summary>
    public class LoggerTests
    {
        static string Import(string logPath)
        {
            // The last constructor argument is the log folder, and the call returns the failure
            // message as its result.
            return new ImportValidated("", "AUTO", 1, "A", "", logPath).IS_ImportCredits();
        }

        static string Process(string logPath)
        {
            return new ProcessOrders("", "AUTO", 1, "A", "", logPath).OP_ProcessOrders(new[] { 0, 101 }, "B", "S1");
        }

        [Fact]
        public void CallsWriteToTheDailyFile()
        {
            string folder = Automation.NewFolder();
            Assert.StartsWith("!!!Could not load ActiveX Server DLL 'CMINS200.dll'", Import(folder));
            Assert.StartsWith("!!!Could not load ActiveX Server DLL 'CMORD200.dll'", Process(folder));

            // The daily file is named "log" followed by the current date as yyyyMMdd, and each
            // line begins with a tab.
            string log = File.ReadAllText(Path.Combine(folder, "log" + DateTime.Now.ToString("yyyyMMdd") + ".txt"));
            Assert.Contains("\tCalling CMInetServ200.CMInetServ.ImportCredits\r\n", log);
            Assert.Contains("\tFailed CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress", log);
        }

        [Fact]
        public void WithoutAFolderMessagesGoToTheConsoleOnly()
        {
            var console = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(console);
            try
            {
                // A null folder and a folder that does not exist both send the messages to
                // Console.Out only. Console.Out is restored in the finally block so later tests
                // write to the real console again.
                Import(null);
                Process(Path.Combine(Automation.NewFolder(), "missing"));
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Contains("Calling CMInetServ200.CMInetServ.ImportCredits", console.ToString());
            Assert.Contains("Calling CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress", console.ToString());
        }

        [Fact]
        public void OldLogFilesAreRemovedByLastWriteTime()
        {
            foreach (Func<string, string> call in new Func<string, string>[] { Import, Process })
            {
                string folder = Automation.NewFolder();
                // File names don't decide what is removed. log20990101 is 15 days old by write
                // time and is deleted. log20000101 is 13 days old and is kept. other.txt does not
                // match the log name and is kept at 30 days old.
                string old = Path.Combine(folder, "log20990101.txt");
                string recent = Path.Combine(folder, "log20000101.txt");
                string other = Path.Combine(folder, "other.txt");
                foreach (string file in new[] { old, recent, other })
                    File.WriteAllText(file, "");
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
                File.SetLastWriteTime(recent, DateTime.Now.AddDays(-13));
                File.SetLastWriteTime(other, DateTime.Now.AddDays(-30));

                call(folder);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
                Assert.True(File.Exists(other));
            }
        }
    }
}

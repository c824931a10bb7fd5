using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CMAutomation.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoActionIsReported()
        {
            var output = Automation.Run(null, "/d:A");
            Assert.Contains("Card Manager Automation", output);
            Assert.Contains("No action specified", output);
        }

        [Fact]
        public void BlankCompanyIsReported()
        {
            var output = Automation.Run(null, "\"/d: \"", "/a:is_importorders");
            Assert.Contains("No company letter specified", output);
            Assert.DoesNotContain("No action specified", output);
        }

        [Fact]
        public void TraceSwitchPrintsTraceLines()
        {
            var output = Automation.Run(null, "/a:x", "/trace");
            Assert.DoesNotContain("Exception", output);
            Assert.Contains("TRACE Trace True", output);
            Assert.Contains("TRACE Test False", output);
        }
    }

    /// <summary>
    /// Runs the built CMAutomation.exe under mono as a user would, with HOME (and so Mono's
    /// registry) pointed at the given folder, and returns what it printed.
    /// </summary>
    static class Automation
    {
        public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CMAutomation.exe");

        public static string Run(string home, params string[] args)
        {
            if (home == null)
            {
                home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(home);
            }
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }
    }
}

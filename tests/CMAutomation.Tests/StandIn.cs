/*
 * Starts programs from the solution's build output under mono, pointing HOME at a throwaway folder
 * so that each run gets its own Mono registry. Automation finds binaries by walking up to the
 * solution file and reusing the test build's configuration folder name. Its Run launches
 * CMAutomation.exe and returns stdout followed by stderr. StandIn picks a free loopback port,
 * launches SqlServer.exe with that port and with folders under its own HOME, and blocks until the
 * server prints a line containing "listening". Its helpers then query or empty catalogs over
 * SqlClient, and Dispose kills the process.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CMAutomation.Tests
{
    /// <summary>
    /// Runs the built CMAutomation.exe under mono as a user would, with HOME (and so Mono's
    /// registry) pointed at the given folder, and returns what it printed.
    /// </summary>
    static class Automation
    {
        /// <summary>
        /// Name of the folder above the test output folder, so the programs that get launched come
        /// from the same configuration as the tests.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

        public static string Built(string project, string file)
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "CardManager.sln"))) root = root.Parent;
            return Path.Combine(root.FullName, project, "bin", Configuration, "net48", file);
        }

        public static string NewFolder()
        {
            // The "N" format is 32 hex digits with no hyphens, so each call creates a new, empty
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "cmtest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Process Start(string home, string exe, string arguments)
        {
            // Only the exe path is quoted; arguments go through exactly as given.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["HOME"] = home;
            return Process.Start(info);
        }

        public static string Run(string home, params string[] args)
        {
            // A null home gets a fresh folder, so that run sees an empty registry. Arguments are
            // joined with single spaces and no quoting, so an argument containing a space splits
            // in two.
            using (var process = Start(home ?? NewFolder(), Built("CMAutomation", "CMAutomation.exe"), string.Join(" ", args)))
            {
                // Stderr is drained asynchronously while stdout is read. Reading both
                // synchronously could hang if the child fills the stderr pipe while this side
                // waits on stdout.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Stderr text always follows all stdout text, so the order of lines across the two
                // streams is lost.
                return output + error.Result;
            }
        }
    }

    /// <summary>
    /// The SQL Server stand-in, started with its own HOME (registry), port and catalogs.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so Home exists before the server
        /// starts.
        /// </summary>
        public readonly string Home = Automation.NewFolder();
        public readonly int Port;
        readonly Process process;

        public StandIn()
        {
            // Binding port 0 lets the OS choose a free port, and the listener is stopped so the
            // child process can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            process = Automation.Start(Home, Automation.Built("stubs/SqlServer", "SqlServer.exe"),
                Port + " \"" + Path.Combine(Home, "data") + "\" A \"" + Path.Combine(Home, "reports") + "\"");
            string line;
            // A null line means stdout closed before any line contained "listening".
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            if (line == null) throw new InvalidOperationException("The stand-in did not start: " + process.StandardError.ReadToEnd());
            // Both streams keep draining in the background after startup, so the server never
            // blocks on a full pipe.
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
        }

        public string ConnectionString(string catalog)
        {
            return "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + catalog + ";User ID=test;Password=test";
        }

        public string Run(params string[] args)
        {
            return Automation.Run(Home, args);
        }

        /// <summary>Runs statements on the company catalog and gives the first value they return.</summary>
        public object Company(string sql)
        {
            return Execute("CMCompanyA", sql);
        }

        public object Execute(string catalog, string sql)
        {
            using (var connection = new SqlConnection(ConnectionString(catalog)))
            {
                connection.Open();
                using (var command = new SqlCommand(sql, connection))
                {
                    // ExecuteScalar gives the first column of the first row, or null if no rows
                    // come back. Each call opens and closes its own connection.
                    return command.ExecuteScalar();
                }
            }
        }

        public int WebSessions()
        {
            return (int)Execute("CMSystem", "select count(*) from dbo.WebSession");
        }

        /// <summary>Empties every table of the company catalog and the web sessions.</summary>
        public void Reset()
        {
            // Each table is emptied with its own statement in CMCompanyA.
            foreach (string table in new[] { "COMPANY", "OOHEAD", "OODET", "qCustomer", "SEASHEAD", "PARTCODE", "ORDSHEAD", "BACKHEAD", "BILLHEAD", "INVHHEAD", "INDHHEAD" })
                Company("delete dbo." + table);
            Execute("CMSystem", "delete dbo.WebSession");
        }

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException once the process has already exited.
                // Swallowing it lets Dispose still reach process.Dispose.
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }
}

// Stand-in for SQL Server, for machines where none runs. It is not a database server: it serves
// the TDS protocol on 127.0.0.1 to SqlClient and runs the statements it is sent on SQLite files,
// one file per catalog, turning the T-SQL of this project into SQLite's. It also writes the data
// source set-up that Card Manager keeps in the registry, pointing at itself.
//
//   SqlServer.exe <port> <data folder> <company letter> <auto reports folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CardManager.CMConfiguration;
using Mono.Data.Sqlite;
using Zalrifen.Shared.Utility;

namespace SqlServerStandIn
{
    static class Program
    {
        public static string DataFolder;

        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: SqlServer.exe <port> <data folder> <company letter> <auto reports folder>");
                return 2;
            }

            int port = int.Parse(args[0]);
            DataFolder = Path.GetFullPath(args[1]);
            string company = args[2];
            string autoReports = Path.GetFullPath(args[3]);

            Directory.CreateDirectory(DataFolder);
            Directory.CreateDirectory(autoReports);
            CreateCatalog("CMSystem", "CMSystem.sql");
            CreateCatalog("CMCompany" + company, "CMCompany.sql");

            string server = "127.0.0.1," + port;
            var cx = new CMConnection();
            RegisterDataSource(cx, "Card Manager System Database", server, "CMSystem");
            RegisterDataSource(cx, "Card Manager Company Database " + company, server, "CMCompany" + company);
            cx.WriteRegistryString("Data Sources\\Automatic Reports Folder for Company " + company, "DS Local Path", autoReports);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on " + server + ", catalogs in " + DataFolder);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
            }
        }

        static void CreateCatalog(string catalog, string schemaFile)
        {
            string file = CatalogFile(catalog);
            if (File.Exists(file)) return;

            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", schemaFile));
            using (var db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                foreach (string statement in TSql.SplitStatements(schema))
                {
                    using (var cmd = new SqliteCommand(TSql.Translate(statement), db))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            Console.WriteLine("Created " + file);
        }

        public static string CatalogFile(string catalog)
        {
            return Path.Combine(DataFolder, catalog + ".db");
        }

        static void RegisterDataSource(CMConnection cx, string name, string server, string catalog)
        {
            string key = "Data Sources\\" + name;
            string connection = cx.EncodeADO(server, "", catalog, "", "", false, cx.getDefaultProvider(), "");
            cx.WriteRegistryBinary(key, "DS Connection", Crypto.StringEncrypt(connection));
            cx.WriteRegistryString(key, "DS Connection Type", "2");
            cx.WriteRegistryString(key, "DS Local Type", "0");
        }
    }
}

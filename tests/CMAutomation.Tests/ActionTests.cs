/*
 * Drives each CMAutomation action once through the StandIn fixture. A test seeds company tables
 * with SQL, runs the program with /d:, /a: and /p: switches, and checks the text the program
 * prints. Counts such as "found 3" show which seeded rows the action's query picked. The ActiveX
 * failure text shows the action went on to call its server component. The constructor resets the
 * shared fixture for every test, so rows from one test never reach the next, and Run also checks
 * that no web session is left open.
 */
using System;
using System.IO;
using Xunit;

namespace CMAutomation.Tests
{
    /// <summary>
    /// One run of each action through CMAutomation.exe and the stand-in, on rows put into the
    /// company catalog first.
    /// </summary>
    public class ActionTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// Message the program prints when it cannot load a server component. The tests append it
        /// to an action name to show that the action got as far as its server call instead of
        /// stopping earlier.
        /// </summary>
        const string ActiveXFailure = "!!!Could not load ActiveX Server DLL";
        readonly StandIn server;

        /// <summary>
        /// xUnit builds a new instance for each test while the class fixture is shared, so the
        /// reset below clears the data left by the previous test.
        /// </summary>
        public ActionTests(StandIn server)
        {
            this.server = server;
            server.Reset();
        }

        /// <summary>
        /// Builds today's date plus the given number of days, at midnight, in the text form the
        /// seeded datetime columns take. For example, Day(2) gives the date two days ahead with
        /// time 00:00:00.
        /// </summary>
        internal static string Day(int days)
        {
            return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");
        }

        string Run(params string[] args)
        {
            string output = server.Run(args);
            // The session check runs even when the action's server call has failed, so an action
            // that opens a web session must close it on its error path too.
            Assert.Equal(0, server.WebSessions());
            return output;
        }

        [Fact]
        public void ImportOrdersCountsDetailsOfValidHeadersWithPocketLineTickets()
        {
            // Headers 1 and 2 have 1 in their last column and header 3 has 0. Details 1 to 3
            // belong to headers 1 and 2, and detail 4 belongs to header 3, so the expected count
            // of 3 covers only details of headers marked 1.
            server.Company("insert into dbo.COMPANY values ('0328', 'XXL', 0);" +
                           "insert into dbo.OOHEAD values (1, 'L', 1); insert into dbo.OOHEAD values (2, 'T', 1); insert into dbo.OOHEAD values (3, 'R', 0);" +
                           "insert into dbo.OODET values (1, 1, ''); insert into dbo.OODET values (2, 1, ''); insert into dbo.OODET values (3, 2, ''); insert into dbo.OODET values (4, 3, '')");
            string output = Run("/d:A", "/a:is_importorders", "/u:JOE", "/trace");
            Assert.Contains("Pocket Line Order Status True", output);
            Assert.Contains("checkOrdersToImport found 3", output);
            // The logged connection string must show its password as five asterisks.
            Assert.Matches(@"CreateWebSession Completed JOE A .*Password=\*{5};", output);
            Assert.Contains("Is_ImportOrders " + ActiveXFailure, output);
        }

        [Fact]
        public void ImportOrdersWithNothingToImportOpensNoSession()
        {
            // With no rows seeded the count is 0, and the action returns before it opens a web
            // session.
            string output = Run("/d:A", "/a:is_importorders", "/trace");
            Assert.Contains("checkOrdersToImport found 0", output);
            Assert.Contains("Is_ImportOrders No order to import", output);
            Assert.DoesNotContain("CreateWebSession", output);
        }

        [Fact]
        public void ImportProfileImportsEachMatchingFile()
        {
            string folder = Automation.NewFolder();
            File.WriteAllText(Path.Combine(folder, "a.csv"), "");
            File.WriteAllText(Path.Combine(folder, "b.csv"), "");
            File.WriteAllText(Path.Combine(folder, "c.txt"), "");
            // The filename item is a wildcard over the folder, so a.csv and b.csv are imported one
            // by one and c.txt never appears in the output.
            string output = Run("/d:A", "/a:is_importprofile", "\"/p:profile=P1|filename=" + folder + "/*.csv\"");
            Assert.Contains("Is_ImportProfile " + Path.Combine(folder, "a.csv") + " " + ActiveXFailure, output);
            Assert.Contains("Is_ImportProfile " + Path.Combine(folder, "b.csv") + " " + ActiveXFailure, output);
            Assert.DoesNotContain("c.txt", output);
            Assert.Contains("Is_ImportProfile Completed", output);

            // Without a filename item the action reports that no profile or file was given.
            output = Run("/d:A", "/a:is_importprofile", "/p:profile=P1");
            Assert.Contains("No Profile or Spread Sheet File specified", output);
        }

        [Fact]
        public void ImportTicketsSkipsDeletedDetailsAndStopsForPocketLineOrders()
        {
            // Header 2 has three details: 'ok', 'DELETE' and null. Only the 'ok' detail is
            // counted, giving 1.
            server.Company("insert into dbo.COMPANY values ('0328', 'XXN', 0); insert into dbo.OOHEAD values (2, 'T', 1);" +
                           "insert into dbo.OODET values (3, 2, 'ok'); insert into dbo.OODET values (4, 2, 'DELETE'); insert into dbo.OODET values (5, 2, null)");
            string output = Run("/d:A", "/a:is_importtickets");
            Assert.Contains("Check Tickets to Import found 1", output);
            Assert.Contains("Is_ImportTickets " + ActiveXFailure, output);

            // After the COMPANY buffer changes to 'XXL' the action reports pocket line orders and
            // stops before its ticket check.
            server.Company("update dbo.COMPANY set SBUFFER = 'XXL'");
            output = Run("/d:A", "/a:is_importtickets");
            Assert.Contains("Pocket Line Orders in operation", output);
            Assert.DoesNotContain("Check Tickets", output);
        }

        [Fact]
        public void ImportCreditsCountsValidCreditHeaders()
        {
            // Three 'C' headers, one of them with 0 in its last column, plus one 'L' header. Only
            // the two 'C' rows marked 1 are counted.
            server.Company("insert into dbo.OOHEAD values (1, 'C', 1); insert into dbo.OOHEAD values (2, 'C', 1); insert into dbo.OOHEAD values (3, 'C', 0); insert into dbo.OOHEAD values (4, 'L', 1)");
            string output = Run("/d:A", "/a:is_importcredits");
            Assert.Contains("Check Credits to Import found 2", output);
            Assert.Contains("Is_ImportCredits " + ActiveXFailure, output);
        }

        [Fact]
        public void ImportBillOrdersAlwaysReachesTheServer()
        {
            // Nothing is seeded, yet the action still reaches its server call and completes.
            string output = Run("/d:A", "/a:is_importbillorders");
            Assert.Contains("Is_ImportBillOrders  " + ActiveXFailure, output);
            Assert.Contains("Running Action is_importbillorders Complete", output);
        }

        [Fact]
        public void ProcessOrdersRunsEverySeasonWhenNoneIsGiven()
        {
            // S2 is inserted before S1. Orders 101 to 104 in S1 vary the fourth, seventh, eighth
            // and last values. The default run counts 3 of them and processtype=P counts 2. Order
            // 105 is the only S2 order, and S2 reports nothing to process.
            server.Company("insert into dbo.SEASHEAD values ('S2'); insert into dbo.SEASHEAD values ('S1');" +
                           "insert into dbo.qCustomer values ('C1', 'G1', 0, 1, 0); insert into dbo.PARTCODE values ('B1', 3);" +
                           "insert into dbo.ORDSHEAD values (101, 'C1', 'S1', null, 'D', 1, 'O', '" + Day(0) + "', 0, null, 'N');" +
                           "insert into dbo.ORDSHEAD values (102, 'C1', 'S1', 'B1', 'D', 1, 'O', '" + Day(0) + "', 0, null, 'N');" +
                           "insert into dbo.ORDSHEAD values (103, 'C1', 'S1', null, 'D', 1, 'A', '" + Day(0) + "', 0, null, 'N');" +
                           "insert into dbo.ORDSHEAD values (104, 'C1', 'S1', null, 'D', 1, 'O', '" + Day(1) + "', 0, null, 'P');" +
                           "insert into dbo.ORDSHEAD values (105, 'C1', 'S2', null, 'D', 1, 'O', '" + Day(2) + "', 0, null, 'N')");
            string output = Run("/d:A", "/a:op_processorders");
            // The seasons are taken in order, not in insert order, so S1's line must print before
            // S2's.
            Assert.True(output.IndexOf("running for S1") < output.IndexOf("running for S2"));
            Assert.Contains("OP_ReadLineOrdersToProcess 3", output);
            Assert.Contains("Op_ProcessOrders " + ActiveXFailure, output);
            Assert.Contains("Op_ProcessOrders Nothing to Process S2", output);

            output = Run("/d:A", "/a:op_processorders", "\"/p:season=S1|processtype=P\"");
            Assert.Contains("OP_ReadLineOrdersToProcess 2", output);
            Assert.DoesNotContain("Op_ProcessOrders Failed", output);
        }

        [Fact]
        public void ServiceTicketsReadsShippableTickets()
        {
            // Both tickets are status 'S' in season S1, one dated today and one tomorrow, and both
            // are read.
            server.Company("insert into dbo.qCustomer values ('C1', 'G1', 0, 1, 0);" +
                           "insert into dbo.BACKHEAD values (201, 'C1', 'S', 'S1', '" + Day(0) + "', null, 5);" +
                           "insert into dbo.BACKHEAD values (202, 'C1', 'S', 'S1', '" + Day(1) + "', null, 5)");
            string output = Run("/d:A", "/a:ts_servicetickets", "/p:season=S1");
            Assert.Contains("TS_ReadTicketsToService 2", output);
            Assert.Contains("Ts_ServiceTickets " + ActiveXFailure, output);
        }

        [Fact]
        public void CreateInvoiceProcessesConfirmedInvoiceOrders()
        {
            // With no BILLHEAD rows the action stops early with nothing to process.
            string output = Run("/d:A", "/a:op_createinvoice");
            Assert.Contains("Op_CreateInvoice Nothing to Process", output);

            server.Company("insert into dbo.qCustomer values ('C1', 'G1', 0, 1, 0);" +
                           "insert into dbo.BILLHEAD values (301, 'C1', 5001, 'S1', 1, 'I', '" + Day(0) + "', 0, null, 'D', 0, 1)");
            // The seeded row is dated today, and invoicedate=today lets the action reach its
            // server call.
            output = Run("/d:A", "/a:op_createinvoice", "/p:invoicedate=today");
            Assert.Contains("Op_CreateInvoice " + ActiveXFailure, output);
        }

        [Fact]
        public void PrintInvoicePrintsUnprintedInvoices()
        {
            server.Company("insert into dbo.qCustomer values ('C1', 'G1', 0, 1, 0); insert into dbo.INVHHEAD values (401, 'C1', 9001, 'I', 'S1', 'D', 0)");
            // Under the default options the seeded invoice is not printed.
            string output = Run("/d:A", "/a:op_printinvoice");
            Assert.Contains("Op_PrintInvoice Nothing to Print", output);

            // printtype=A selects the same invoice, so the action calls its server component.
            output = Run("/d:A", "/a:op_printinvoice", "/p:printtype=A");
            Assert.Contains("Op_PrintInvoice " + ActiveXFailure, output);
        }

        [Fact]
        public void ExportInvoiceExportsPrintedUnexportedInvoices()
        {
            // Invoice 401 has one detail with 0,0. Invoice 402 has one detail with 1,0 and one
            // with 1,1. Only one invoice is exported.
            server.Company("insert into dbo.qCustomer values ('C1', 'G1', 0, 1, 0);" +
                           "insert into dbo.INVHHEAD values (401, 'C1', 9001, 'I', 'S1', 'D', 0); insert into dbo.INVHHEAD values (402, 'C1', 9002, 'I', 'S1', 'D', 0);" +
                           "insert into dbo.INDHHEAD values (501, 401, 0, 0); insert into dbo.INDHHEAD values (502, 402, 1, 0); insert into dbo.INDHHEAD values (503, 402, 1, 1)");
            string output = Run("/d:A", "/a:ex_exportinvoice");
            Assert.Contains("EX_ExportInvoices 1", output);
            Assert.Contains("ex_exportinvoice " + ActiveXFailure, output);
        }

        [Fact]
        public void ExportOrdersExportsOrdersNotInUse()
        {
            // The two bill headers differ only in their eleventh value, 0 for 301 and 1 for 302,
            // and only one of them is exported.
            server.Company("insert into dbo.BILLHEAD values (301, 'C1', 5001, 'S1', 1, 'I', null, 0, null, 'D', 0, 1);" +
                           "insert into dbo.BILLHEAD values (302, 'C1', 5002, 'S1', 1, 'I', null, 0, null, 'D', 1, 1)");
            string output = Run("/d:A", "/a:ex_exportorders");
            Assert.Contains("EX_ExportOrders 1", output);
            Assert.Contains("ex_exportorders " + ActiveXFailure, output);
        }
    }
}

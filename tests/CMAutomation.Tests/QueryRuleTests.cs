/*
 * Seeds rows through the StandIn fixture and runs one action per case, reading the count it logs
 * to show how a parameter changes the rows its query reads. Order builds an ORDSHEAD insert in
 * season S1 for a given account, despatch day offset and warehouse. The fixture is reset for each
 * test instance.
 */
using Xunit;

namespace CMAutomation.Tests
{
    /// <summary>
    /// The query branches that change which rows an action reads, seen in the counts it logs.
    /// </summary>
    public class QueryRuleTests : IClassFixture<StandIn>
    {
        readonly StandIn server;

        public QueryRuleTests(StandIn server)
        {
            this.server = server;
            server.Reset();
        }

        static string Order(int uid, string account, int despatchDay, int warehouse)
        {
            // Uses ActionTests.Day so that despatch dates share one text form.
            return "insert into dbo.ORDSHEAD values (" + uid + ", '" + account + "', 'S1', null, 'D', 1, 'O', '" + ActionTests.Day(despatchDay) + "', " + warehouse + ", null, 'N');";
        }

        [Fact]
        public void ServiceGroupTildeAndWarehouseMinusOneDropTheirFilters()
        {
            // Two customers in groups G1 and G2, and orders in warehouses 0 and 1. The plain,
            // servicegroup=G1 and warehouse=-1 runs log different counts.
            server.Company("insert into dbo.qCustomer values ('C1', 'G1', 0, 1, 0); insert into dbo.qCustomer values ('C2', 'G2', 0, 1, 0);" +
                           Order(101, "C1", 0, 0) + Order(102, "C2", 0, 0) + Order(103, "C1", 0, 1));
            Assert.Contains("OP_ReadLineOrdersToProcess 3", server.Run("/a:op_processorders", "/p:season=S1"));
            Assert.Contains("OP_ReadLineOrdersToProcess 2", server.Run("/a:op_processorders", "\"/p:season=S1|servicegroup=G1\""));
            Assert.Contains("OP_ReadLineOrdersToProcess 4", server.Run("/a:op_processorders", "\"/p:season=S1|warehouse=-1\""));
        }

        [Fact]
        public void PassThroughAdmitsLaterOrders()
        {
            // C0, CM and C5 carry 0, -1 and 5 in their third value, and their orders are dated 20,
            // 10, 40, 6 and 3 days ahead. With buffer 'N N' nothing is processed; once the buffer
            // is 'Y Y', four orders qualify.
            server.Company("insert into dbo.COMPANY values ('0105', 'N N', 14);" +
                           "insert into dbo.qCustomer values ('C0', 'G1', 0, 1, 0); insert into dbo.qCustomer values ('CM', 'G1', -1, 1, 0); insert into dbo.qCustomer values ('C5', 'G1', 5, 1, 0);" +
                           Order(601, "C0", 20, 0) + Order(602, "C0", 10, 0) + Order(603, "CM", 40, 0) + Order(604, "C5", 6, 0) + Order(605, "C5", 3, 0));
            Assert.Contains("Nothing to Process S1", server.Run("/a:op_processorders", "/p:season=S1"));

            server.Company("update dbo.COMPANY set SBUFFER = 'Y Y'");
            Assert.Contains("OP_ReadLineOrdersToProcess 4", server.Run("/a:op_processorders", "/p:season=S1"));
        }

        [Fact]
        public void BacklogAndMinimumTicketsSelectTickets()
        {
            server.Company("insert into dbo.qCustomer values ('C1', 'G1', 0, 1, 0);" +
                           "insert into dbo.BACKHEAD values (201, 'C1', 'S', 'S1', null, null, 5); insert into dbo.BACKHEAD values (202, 'C1', 'B', 'S1', null, null, 5);" +
                           "insert into dbo.BACKHEAD values (203, 'C1', 'S', 'S1', null, null, 1); insert into dbo.BACKHEAD values (204, 'C1', 'B', 'S1', null, null, 1)");
            // Two 'S' and two 'B' tickets, with 5 or 1 in the last value. Against the base count
            // of 3, incbacklog=y raises the count to 5 and mintickets=2 lowers it to 2.
            Assert.Contains("TS_ReadTicketsToService 3", server.Run("/a:ts_servicetickets", "\"/p:season=S1|despatchdate=x\""));
            Assert.Contains("TS_ReadTicketsToService 5", server.Run("/a:ts_servicetickets", "\"/p:season=S1|despatchdate=x|incbacklog=y\""));
            Assert.Contains("TS_ReadTicketsToService 2", server.Run("/a:ts_servicetickets", "\"/p:season=S1|despatchdate=x|mintickets=2\""));
        }

        [Fact]
        public void ConsignmentAndReleasedFilterOnlyOnYOrN()
        {
            server.Company("insert into dbo.BILLHEAD values (301, 'C1', 5001, 'S1', 1, 'I', null, 0, null, 'I', 0, 1);" +
                           "insert into dbo.BILLHEAD values (302, 'C1', 5002, 'S1', 1, 'I', null, 0, null, 'D', 0, 1);" +
                           "insert into dbo.BILLHEAD values (303, 'C1', 5003, 'S1', 1, 'I', null, 0, null, 'D', 0, 0)");
            // Any value other than Y or N leaves both filters off, so all three rows count. The
            // rows differ by 'I' or 'D' in the tenth value and by 1 or 0 in the last.
            Assert.Contains("EX_ExportOrders 3", server.Run("/a:ex_exportorders", "\"/p:consigninv=x|released=x\""));
            Assert.Contains("EX_ExportOrders 1", server.Run("/a:ex_exportorders", "/p:released=N"));
            Assert.Contains("EX_ExportOrders 1", server.Run("/a:ex_exportorders", "/p:consigninv=Y"));
            Assert.Contains("EX_ExportOrders 2", server.Run("/a:ex_exportorders", "/p:released=Y"));
            Assert.Contains("EX_ExportOrders 2", server.Run("/a:ex_exportorders", "/p:consigninv=N"));
        }

        [Fact]
        public void InvoiceNumberReplacesEveryOtherExportFilter()
        {
            server.Company("insert into dbo.qCustomer values ('C1', 'G1', 0, 1, 0);" +
                           "insert into dbo.INVHHEAD values (401, 'C1', 9001, 'I', 'S1', 'D', 0); insert into dbo.INVHHEAD values (402, 'C1', 9002, 'I', 'S1', 'D', 0);" +
                           "insert into dbo.INDHHEAD values (501, 401, 0, 0); insert into dbo.INDHHEAD values (502, 402, 1, 0); insert into dbo.INDHHEAD values (503, 402, 1, 1)");
            // incnonprinted widens the export and an unknown service group empties it. invoicenum
            // then brings back a row despite that same G9 filter.
            Assert.Contains("EX_ExportInvoices 2", server.Run("/a:ex_exportinvoice", "/p:incnonprinted=y"));
            Assert.Contains("EX_ExportInvoices 0", server.Run("/a:ex_exportinvoice", "/p:servicegroup=G9"));
            Assert.Contains("EX_ExportInvoices 2", server.Run("/a:ex_exportinvoice", "\"/p:invoicenum=9002|servicegroup=G9\""));
        }

        [Fact]
        public void TestModeReadsThreeRows()
        {
            for (int uid = 1; uid <= 5; uid++)
                server.Company("insert into dbo.BILLHEAD values (" + uid + ", 'C1', " + uid + ", 'S1', 1, 'I', null, 0, null, 'D', 0, 1)");
            // Five rows are seeded, and /t limits the read to three.
            Assert.Contains("EX_ExportOrders 3", server.Run("/a:ex_exportorders", "/t"));
        }

        [Fact]
        public void ParameterNamesMatchCaseInsensitivelyAndTheFirstWins()
        {
            // Only the first '=' separates a name from its value, so the value keeps 'A=B'. The
            // later loadby item loses to the first, and 'junk' is dropped.
            string output = server.Run("/a:ex_exportorders", "\"/p:LoadBy=A=B|junk|loadby=C\"");
            Assert.Contains("LoadBy=A=B", output);
        }
    }
}

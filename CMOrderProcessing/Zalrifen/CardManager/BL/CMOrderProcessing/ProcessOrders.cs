/*
 * Provides one entry point per batch job on three late-bound COM automation servers: order
 * processing, ticket processing, and import/export. Each job receives an array of record numbers.
 * Every public method follows the same sequence. It resolves a ProgID to a type, creates the
 * object, and copies the company, operator and report folder from this instance onto it. It then
 * calls BlindPrepare, invokes one batch method by name, and returns that method's string result.
 * Exceptions from any of these steps are caught, logged and turned into a returned string starting
 * with "!!!". The COM object is released in each finally block, so no server instance outlives a
 * call.
 */
using System;
using System.Runtime.InteropServices;
using Zalrifen.CardManager.CMWebApp.Classes;
using System.Reflection;

namespace Zalrifen.CardManager.BL.CMOrderProcessing
{
    /// <summary>
    /// Holds one operator's session context. Each public method builds and releases its own COM
    /// object, so the only state carried from call to call is in the fields set here and in
    /// ReportFolder.
    /// </summary>
    public class ProcessOrders
    {
        private string SystemDSN;
        private string CompanyDSN;
        /// <summary>
        /// Sent to the order and ticket servers as CompanyCode and to the import server as
        /// CurrentCompany. It also appears in each method's log lines.
        /// </summary>
        private readonly string CompanyLetter;
        /// <summary>
        /// Passed as CurrentOperator to the order and ticket servers and as OperatorName to the
        /// import server.
        /// </summary>
        private readonly string OperatorID;
        private long SessionID;
        /// <summary>
        /// Built once in the constructor and shared by every method. Its logmessage catches its own
        /// errors, so the logging calls inside the catch blocks below do not raise a second
        /// exception.
        /// </summary>
        private readonly logger l;
        /// <summary>
        /// Sent to every server as autoPrintFolder. The constructor leaves it empty, so a caller
        /// that wants output in a folder assigns it before calling a method. It is read at call
        /// time, so a later assignment affects the next call.
        /// </summary>
        public string ReportFolder;

        /// <summary>
        /// Creates the logger before storing the other arguments. A null logPath gives a logger
        /// that writes to the console only. No COM object is created here.
        /// </summary>
        public ProcessOrders(string systemDSN, string operatorID, long sessionID, string companyLetter, string companyDSN, string logPath)
        {
            // The logger constructor deletes old log files in logPath, so creating this class can
            // remove files from that folder.
            l = new logger(logPath);

            ReportFolder = "";
            this.SystemDSN = systemDSN;
            this.CompanyDSN = companyDSN;
            this.CompanyLetter = companyLetter;
            this.OperatorID = operatorID;
            this.SessionID = sessionID;
        }

        /// <summary>
        /// Runs the line-order batch for the given season and record numbers. ProcMode becomes a
        /// single flag: only the exact string "B" gives true, so "b", " B" or null give false. The
        /// other arguments to the COM call are the fixed values 0, false, "D" and false.
        /// </summary>
        public string OP_ProcessOrders(int[] numbers, string ProcMode, string season)
        {
            // Declared outside the try so the finally block can reach it. It stays null if type
            // lookup or creation fails, and the finally then skips the release.
            object cmOrderProcessing = null;
            try
            {
                l.logmessage("Calling CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress");
                // GetTypeFromProgID returns null for an unregistered ProgID. CreateInstance then
                // throws an ArgumentNullException, which the catch below reports.
                Type objectType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
                cmOrderProcessing = Activator.CreateInstance(objectType);

                // The company and folder are logged before any property is set, so a failure later
                // in setup can be matched against these values in the log.
                l.logmessage("OP_ProcessOrders Company " + CompanyLetter);
                l.logmessage("OP_ProcessOrders Report Folder " + ReportFolder);

                // Properties are set by name through IDispatch. A misspelt name or an unsupported
                // property throws here, and the batch method is not reached.
                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { "Card Manager" });
                objectType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { CompanyLetter });
                // The create, amend and delete flags are always sent as true; they are not taken
                // from the operator passed to the constructor.
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { OperatorID });
                // ReportFolder is read here, not captured at construction, so the current field
                // value is what the server receives.
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { ReportFolder });
                // BlindPrepare takes no arguments. Every method here calls it after all properties
                // are set and before the batch method.
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmOrderProcessing, null);

                // Logs the call's arguments in order, with the array replaced by its length.
                // Reading numbers.Length also makes a null array fail at this point, after setup
                // but before the batch call, and the catch reports it.
                l.logmessage(String.Format("Invoke CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress {0}, 0, false, {1}, D, false, {2}", season, ProcMode == "B", numbers.Length));

                // Arguments are positional and must match the COM method's parameter order. For
                // example, season "S1", ProcMode "B" and three numbers send {"S1", 0, false, true,
                // "D", false, numbers}. A null return casts to null and is returned as is. A
                // non-string return throws InvalidCastException, which the catch reports.
                string r = (string)objectType.InvokeMember("ProcessLineOrdersProgress", BindingFlags.InvokeMethod, null, cmOrderProcessing, new object[] { season, 0, false, ProcMode == "B", "D", false, numbers });

                // The result is logged before it is returned, so the log holds the same text the
                // caller gets.
                l.logmessage("Ended CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                // Formatting ex this way calls its ToString, so the log gets the type, message,
                // inner exceptions and stack trace, not only the message.
                l.logmessage(String.Format("Failed CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress {0}", ex));
                // InvokeMember wraps an exception raised inside the server call in a
                // TargetInvocationException, whose own message is generic. The line below appends
                // the inner message after a colon, so the server's text reaches the caller. The
                // same prefix is used whichever step failed.
                string res = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                return res;
            }
            finally
            {
                // Runs on success and on failure. FinalReleaseComObject drops the runtime
                // wrapper's reference count to zero, so the server object is released now rather
                // than at garbage collection.
                if (cmOrderProcessing != null) Marshal.FinalReleaseComObject(cmOrderProcessing);
            }
        }

        /// <summary>
        /// Creates invoices for the given record numbers on the order-processing server, using the
        /// same property setup as OP_ProcessOrders. The batch call takes the array as its only
        /// argument.
        /// </summary>
        public string OP_CreateInvoices(int[] numbers)
        {
            object cmOrderProcessing = null;
            try
            {
                l.logmessage("Calling CMOrderProc200.CMOrderProcessing.CreateInvoicesProgress");
                Type objectType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
                // A fresh server object per call means settings from an earlier call, such as a
                // different folder, never carry over.
                cmOrderProcessing = Activator.CreateInstance(objectType);

                l.logmessage("OP_CreateInvoices Company " + CompanyLetter);
                l.logmessage("OP_CreateInvoices Report Folder " + ReportFolder);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { "Card Manager" });
                objectType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { OperatorID });
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { ReportFolder });
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmOrderProcessing, null);


                // Only the array length is logged, so individual record numbers do not appear in
                // the log.
                l.logmessage(String.Format("Invoke CMOrderProc200.CMOrderProcessing.CreateInvoicesProgress {0}", numbers.Length));
                // The array is passed as is; an empty array reaches the server unchanged, and
                // whatever the server returns for it is returned.
                string r = (string)objectType.InvokeMember("CreateInvoicesProgress", BindingFlags.InvokeMethod, null, cmOrderProcessing, new object[] { numbers });
                l.logmessage("Ended CMOrderProc200.CMOrderProcessing.CreateInvoicesProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                l.logmessage(String.Format("Failed CMOrderProc200.CMOrderProcessing.CreateInvoicesProgress {0}", ex));
                // Builds the same kind of error text as the other order-server methods, so callers
                // can treat every failure alike by its "!!!" prefix.
                string res = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                return res;
            }
            finally
            {
                // Releases the order-processing object whether or not invoice creation succeeded.
                if (cmOrderProcessing != null) Marshal.FinalReleaseComObject(cmOrderProcessing);
            }
        }

        /// <summary>
        /// Runs the consignment-transfer batch on the order-processing server. Only the company is
        /// logged before setup, but ReportFolder is still sent as autoPrintFolder below.
        /// </summary>
        public string OP_CreateConsignmentTransfer(int[] numbers)
        {
            object cmOrderProcessing = null;
            try
            {
                l.logmessage("Calling CMOrderProc200.CMOrderProcessing.CreateConsignmentTransferProgress");
                Type objectType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
                cmOrderProcessing = Activator.CreateInstance(objectType);

                l.logmessage("CreateConsignmentTransferProgress Company " + CompanyLetter);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { "Card Manager" });
                objectType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { OperatorID });
                // autoPrintFolder is set here as in the other methods, even though no folder is
                // logged for this job.
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { ReportFolder });
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmOrderProcessing, null);

                l.logmessage(String.Format("Invoke CMOrderProc200.CMOrderProcessing.CreateConsignmentTransferProgress {0}", numbers.Length));
                // Takes the array as its only argument, like the invoice-creation call.
                string r = (string)objectType.InvokeMember("CreateConsignmentTransferProgress", BindingFlags.InvokeMethod, null, cmOrderProcessing, new object[] { numbers });
                l.logmessage("Ended CMOrderProc200.CMOrderProcessing.CreateConsignmentTransferProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                // The full exception is logged, while the caller receives only the messages
                // through the string built below.
                l.logmessage(String.Format("Failed CMOrderProc200.CMOrderProcessing.CreateConsignmentTransferProgress {0}", ex));
                string res = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                return res;
            }
            finally
            {
                // Releases the object in the same way as the other order-server methods.
                if (cmOrderProcessing != null) Marshal.FinalReleaseComObject(cmOrderProcessing);
            }
        }

        /// <summary>
        /// Services ticket orders through the ticket-processing server, a different ProgID from the
        /// order methods, with the same property setup. warehouse and minTickets are Int16, so they
        /// reach the server as 16-bit integers. DespDate is passed as a DateTime and incBackLog as
        /// a boolean.
        /// </summary>
        public string TS_ServiceTickets(int[] numbers, string season, Int16 warehouse, Int16 minTickets, string serviceGroup, bool incBackLog, DateTime DespDate)
        {
            object cmTicketProcessing = null;
            try
            {
                l.logmessage("Calling CMOrderProc200.CMOrderProcessing.ProcessTicketOrdersProgress");
                // If this ProgID is not registered, the error text returned below names the ticket
                // DLL rather than the order one.
                Type objectType = Type.GetTypeFromProgID("CMTickProc200.CMTicketProcessing");
                // Held in its own variable so the finally block releases this ticket object.
                cmTicketProcessing = Activator.CreateInstance(objectType);

                l.logmessage("TS_ServiceTickets Company " + CompanyLetter);
                l.logmessage("TS_ServiceTickets Report Folder " + ReportFolder);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { "Card Manager" });
                objectType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { true });
                objectType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { OperatorID });
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { ReportFolder });
                // BlindPrepare again follows all property sets, as on the order server.
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmTicketProcessing, null);


                // The log lists the six scalar arguments in the order they are sent, followed by
                // the array length.
                l.logmessage(String.Format("Invoke CMOrderProc200.CMOrderProcessing.ProcessTicketOrdersProgress {0}, {1}, {2}, {3}, {4}, {5}, {6}", season, warehouse, minTickets, serviceGroup, incBackLog, DespDate, numbers.Length));
                // Seven positional arguments: the six values in parameter order, then the array
                // last.
                string r = (string)objectType.InvokeMember("ProcessTicketOrdersProgress", BindingFlags.InvokeMethod, null, cmTicketProcessing, new object[] { season, warehouse, minTickets, serviceGroup, incBackLog, DespDate, numbers });

                l.logmessage("Ended CMOrderProc200.CMOrderProcessing.ProcessTicketOrdersProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                l.logmessage(String.Format("Failed CMOrderProc200.CMOrderProcessing.ProcessTicketOrdersProgress {0}", ex));
                string res = "!!!Could not load ActiveX Server DLL 'CMTCK200.dll';\r\n\r\n " + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                // Failures on the ticket server are returned in the same "!!!" form as the other
                // methods.
                return res;
            }
            finally
            {
                if (cmTicketProcessing != null) Marshal.FinalReleaseComObject(cmTicketProcessing);
            }
        }

        /// <summary>
        /// Prints tickets on the ticket server. Twelve arguments go to PrintTicketsProgress in this
        /// method's parameter order, with numbers last. warehouse and TktStyle are shorts, and
        /// SortOrder and SortDetail are strings here.
        /// </summary>
        public string TS_PrintTickets(int[] numbers, string season, short warehouse, string ReportName, string SortOrder, string SortDetail, bool Reverse, string PrintType, string PrintOption, string PlanType, short TktStyle, string LoadedBy)
        {
            object cmTicketProcessing = null;
            try
            {
                l.logmessage("Calling CMOrderProc200.CMOrderProcessing.PrintTicketsProgress");
                Type objectType = Type.GetTypeFromProgID("CMTickProc200.CMTicketProcessing");
                cmTicketProcessing = Activator.CreateInstance(objectType);

                l.logmessage("TS_PrintTickets Company " + CompanyLetter);
                l.logmessage("TS_PrintTickets Report Folder " + ReportFolder);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { "Card Manager" });
                objectType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { true });
                objectType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { OperatorID });
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmTicketProcessing, new object[] { ReportFolder });
                // Setup matches TS_ServiceTickets; only the batch method and its arguments differ.
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmTicketProcessing, null);


                // Twelve placeholders: eleven values in call order, then the array length in place
                // of the array.
                l.logmessage(String.Format("Invoke CMOrderProc200.CMOrderProcessing.PrintTicketsProgress {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}", season, warehouse, ReportName, SortOrder, SortDetail, Reverse, PrintType, PrintOption, PlanType, TktStyle, LoadedBy, numbers.Length));
                // Position matters. For example, Reverse true is sent sixth as a boolean and
                // TktStyle 2 is sent tenth as a 16-bit integer; swapping parameters here would
                // misplace them on the server side.
                string r = (string)objectType.InvokeMember("PrintTicketsProgress", BindingFlags.InvokeMethod, null, cmTicketProcessing, new object[] { season, warehouse, ReportName, SortOrder, SortDetail, Reverse, PrintType, PrintOption, PlanType, TktStyle, LoadedBy, numbers });

                l.logmessage("Ended CMOrderProc200.CMOrderProcessing.PrintTicketsProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                l.logmessage(String.Format("Failed CMOrderProc200.CMOrderProcessing.PrintTicketsProgress {0}", ex));
                string res = "!!!Could not load ActiveX Server DLL 'CMTCK200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                // The returned text begins with "!!!", so a caller can tell failure from a normal
                // result only by inspecting the string.
                return res;
            }
            finally
            {
                // Releases the ticket object on every path.
                if (cmTicketProcessing != null) Marshal.FinalReleaseComObject(cmTicketProcessing);
            }
        }

        /// <summary>
        /// Prints shipping documents on the order-processing server. SortOrder is an Int16 here,
        /// while TS_PrintTickets takes it as a string. Changing the C# type changes the variant
        /// type the server receives.
        /// </summary>
        public string OP_PrintShippingDocs(int[] numbers, string season, Int16 warehouse, string ReportName, Int16 SortOrder, bool KeepCut, bool BackOrder, bool IncludeDesignDetails, string PrintType, string LoadedBy)
        {
            object cmOrderProcessing = null;
            try
            {
                l.logmessage("Calling CMOrderProc200.CMOrderProcessing.PrintShippingDocProgress");
                Type objectType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
                cmOrderProcessing = Activator.CreateInstance(objectType);

                l.logmessage("OP_PrintShippingDocs Company " + CompanyLetter);
                l.logmessage("OP_PrintShippingDocs Report Folder " + ReportFolder);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { "Card Manager" });
                objectType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { OperatorID });
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { ReportFolder });
                // BlindPrepare runs before the print call, as in every method here.
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmOrderProcessing, null);

                // Ten placeholders: nine values in call order plus the array length.
                l.logmessage(String.Format("Invoke CMOrderProc200.CMOrderProcessing.PrintShippingDocProgress {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}", season, warehouse, ReportName, SortOrder, KeepCut, BackOrder, IncludeDesignDetails, PrintType, LoadedBy, numbers.Length));
                // Ten positional arguments with numbers last. The booleans KeepCut, BackOrder and
                // IncludeDesignDetails sit at positions five to seven.
                string r = (string)objectType.InvokeMember("PrintShippingDocProgress", BindingFlags.InvokeMethod, null, cmOrderProcessing, new object[] { season, warehouse, ReportName, SortOrder, KeepCut, BackOrder, IncludeDesignDetails, PrintType, LoadedBy, numbers });
                l.logmessage("Ended CMOrderProc200.CMOrderProcessing.PrintShippingDocProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                l.logmessage(String.Format("Failed CMOrderProc200.CMOrderProcessing.PrintShippingDocProgress {0}", ex));
                string res = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                return res;
            }
            finally
            {
                if (cmOrderProcessing != null) Marshal.FinalReleaseComObject(cmOrderProcessing);
            }
        }

        /// <summary>
        /// Prints picking lists on the order-processing server. SortOrder and SortDetails are both
        /// Int16 and are sent as 16-bit integers. Eight positional arguments go to
        /// PrintPickingListProgress, with numbers last.
        /// </summary>
        public string OP_PrintPickingList(int[] numbers, string season, Int16 warehouse, string ReportName, Int16 SortOrder, Int16 SortDetails, string PrintType, string LoadedBy)
        {
            object cmOrderProcessing = null;
            try
            {
                l.logmessage("Calling CMOrderProc200.CMOrderProcessing.PrintPickingListProgress");
                Type objectType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
                cmOrderProcessing = Activator.CreateInstance(objectType);

                l.logmessage("OP_PrintPickingList Company " + CompanyLetter);
                l.logmessage("OP_PrintPickingList Report Folder " + ReportFolder);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { "Card Manager" });
                objectType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { OperatorID });
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { ReportFolder });
                // Setup is identical to OP_PrintShippingDocs.
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmOrderProcessing, null);

                l.logmessage(String.Format("Invoke CMOrderProc200.CMOrderProcessing.PrintPickingListProgress {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}", season, warehouse, ReportName, SortOrder, SortDetails, PrintType, LoadedBy, numbers.Length));
                // The order here is season, warehouse, ReportName, SortOrder, SortDetails,
                // PrintType, LoadedBy, numbers, which differs from the shipping-document call,
                // which places three booleans after SortOrder.
                string r = (string)objectType.InvokeMember("PrintPickingListProgress", BindingFlags.InvokeMethod, null, cmOrderProcessing, new object[] { season, warehouse, ReportName, SortOrder, SortDetails, PrintType, LoadedBy, numbers });
                l.logmessage("Ended CMOrderProc200.CMOrderProcessing.PrintPickingListProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                l.logmessage(String.Format("Failed CMOrderProc200.CMOrderProcessing.PrintPickingListProgress {0}", ex));
                string res = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                return res;
            }
            finally
            {
                // Releases the order-processing object after printing or failure.
                if (cmOrderProcessing != null) Marshal.FinalReleaseComObject(cmOrderProcessing);
            }
        }

        /// <summary>
        /// Prints invoices on the order-processing server. The second argument to
        /// PrintInvoiceProgress is the literal 0, boxed as a 32-bit integer, where the other print
        /// methods send a warehouse value as a 16-bit integer.
        /// </summary>
        public string OP_PrintInvoices(int[] numbers, string season, string ReportName, string TranType, bool OldPrint)
        {
            object cmOrderProcessing = null;
            try
            {
                l.logmessage("Calling CMOrderProc200.CMOrderProcessing.PrintInvoiceProgress");
                Type objectType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
                cmOrderProcessing = Activator.CreateInstance(objectType);

                l.logmessage("OP_PrintInvoices Company " + CompanyLetter);
                l.logmessage("OP_PrintInvoices Report Folder " + ReportFolder);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { "Card Manager" });
                objectType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { true });
                objectType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { OperatorID });
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmOrderProcessing, new object[] { ReportFolder });
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmOrderProcessing, null);

                // The fixed 0 is written into the log text directly so the logged line mirrors the
                // arguments sent.
                l.logmessage(String.Format("Invoke CMOrderProc200.CMOrderProcessing.PrintInvoiceProgress {0}, 0, {1}, {2}, {3}, {4}", season, ReportName, TranType, OldPrint, numbers.Length));

                // Six positional arguments: season, 0, ReportName, TranType, OldPrint and the
                // array.
                string r = (string)objectType.InvokeMember("PrintInvoiceProgress", BindingFlags.InvokeMethod, null, cmOrderProcessing, new object[] { season, 0, ReportName, TranType, OldPrint, numbers });

                l.logmessage("Ended CMOrderProc200.CMOrderProcessing.PrintInvoiceProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                l.logmessage(String.Format("Failed CMOrderProc200.CMOrderProcessing.PrintInvoiceProgress{0}", ex));
                string res = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                return res;
            }
            finally
            {
                // Releases the object in the same way as the other order-server methods.
                if (cmOrderProcessing != null) Marshal.FinalReleaseComObject(cmOrderProcessing);
            }
        }

        /// <summary>
        /// Exports invoices through the import server. callSQL chooses the method name, and
        /// TranType, the array and IgnoreZero are sent in that order to either method.
        /// </summary>
        public string EX_ExportInvoices(int[] numbers, string TranType, bool callSQL, bool IgnoreZero)
        {
            object cmImport = null;
            try
            {
                l.logmessage("Calling CMImport200.CMImport.ExportInvoiceProgress" + (callSQL ? "SQL" : ""));
                // For example, callSQL true gives "ExportInvoiceProgressSQL" and false gives
                // "ExportInvoiceProgress"; the name is resolved by the server only at the
                // InvokeMember call below.
                string functionName = "ExportInvoiceProgress" + (callSQL ? "SQL" : "");
                // A third server, separate from the order and ticket servers; its error text names
                // the import DLL.
                Type objectType = Type.GetTypeFromProgID("CMImport200.CMImport");
                cmImport = Activator.CreateInstance(objectType);

                l.logmessage("EX_ExportInvoices Company " + CompanyLetter);
                l.logmessage("EX_ExportInvoices Report Folder " + ReportFolder);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmImport, new object[] { "Card Manager" });
                // The import server takes the company as CurrentCompany and, below, the operator
                // as OperatorName. The order and ticket servers use CompanyCode and
                // CurrentOperator instead.
                objectType.InvokeMember("CurrentCompany", BindingFlags.SetProperty, null, cmImport, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmImport, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmImport, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmImport, new object[] { true });
                objectType.InvokeMember("OperatorName", BindingFlags.SetProperty, null, cmImport, new object[] { OperatorID });
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmImport, new object[] { ReportFolder });
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmImport, null);

                l.logmessage(String.Format("Invoke CMImport200.CMImport.ExportInvoiceProgress{0} {1}, {2}, {3}", (callSQL ? "SQL" : ""), TranType, numbers.Length, IgnoreZero));
                // Here the array is the middle argument rather than the last, and IgnoreZero
                // follows it.
                string r = (string)objectType.InvokeMember(functionName, BindingFlags.InvokeMethod, null, cmImport, new object[] { TranType, numbers, IgnoreZero });

                l.logmessage("Ended CMImport200.CMImport.ExportInvoiceProgressSQL " + r);
                return r;
            }
            catch (Exception ex)
            {
                l.logmessage(String.Format("Failed CMImport200.CMImport.ExportInvoiceProgressSQL{0}", ex));
                string res = "!!!Could not load ActiveX Server DLL 'CMIMP200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                // Returns the "!!!" error text instead of throwing, like every other method.
                return res;
            }
            finally
            {
                // Releases the import server object whether or not the export succeeded.
                if (cmImport != null) Marshal.FinalReleaseComObject(cmImport);
            }
        }

        /// <summary>
        /// Exports orders through the import server using the same import property setup as
        /// EX_ExportInvoices. Only the array is passed to the batch call.
        /// </summary>
        public string EX_ExportOrders(int[] numbers)
        {
            object cmImport = null;
            try
            {
                l.logmessage("Calling CMImport200.CMImport.ExportOrdersProgress");
                Type objectType = Type.GetTypeFromProgID("CMImport200.CMImport");
                cmImport = Activator.CreateInstance(objectType);

                l.logmessage("EX_ExportOrders Company " + CompanyLetter);
                l.logmessage("EX_ExportOrders Report Folder " + ReportFolder);

                objectType.InvokeMember("AppNameKey", BindingFlags.SetProperty, null, cmImport, new object[] { "Card Manager" });
                // Uses the import server's property names for company and operator, as in
                // EX_ExportInvoices.
                objectType.InvokeMember("CurrentCompany", BindingFlags.SetProperty, null, cmImport, new object[] { CompanyLetter });
                objectType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, cmImport, new object[] { true });
                objectType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, cmImport, new object[] { true });
                objectType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, cmImport, new object[] { true });
                objectType.InvokeMember("OperatorName", BindingFlags.SetProperty, null, cmImport, new object[] { OperatorID });
                objectType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, cmImport, new object[] { ReportFolder });
                objectType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, cmImport, null);

                l.logmessage(String.Format("Invoke CMImport200.CMImport.ExportOrdersProgress {0}", numbers.Length));
                // The array is the only argument, as in the order server's invoice and consignment
                // calls.
                string r = (string)objectType.InvokeMember("ExportOrdersProgress", BindingFlags.InvokeMethod, null, cmImport, new object[] { numbers });

                l.logmessage("Ended CMImport200.CMImport.ExportOrdersProgress " + r);
                return r;

            }
            catch (Exception ex)
            {
                l.logmessage(String.Format("Failed CMImport200.CMImport.ExportOrdersProgress {0}", ex));
                string res = "!!!Could not load ActiveX Server DLL 'CMIMP200.dll';\r\n\r\n" + ex.Message;
                if (ex.InnerException != null) res += ": " + ex.InnerException.Message;
                return res;
            }
            finally
            {
                // Releases the import server object on every path.
                if (cmImport != null) Marshal.FinalReleaseComObject(cmImport);
            }
        }
    }
}

/*
 * Runs operations in out-of-process COM automation servers through late binding, one public method
 * per operation. Each method creates a fresh server object from a ProgID and sets the same set of
 * properties on it: application key, company, full create, amend and delete rights, operator, and
 * the current ReportFolder. It then calls BlindPrepare, invokes a single long-running member with
 * the caller's arguments and number array, and returns that member's string. Errors are never
 * thrown to the caller: they are logged as fatal and returned as a message beginning with "!!!".
 * The object is released in finally. The constructor's values are only read, but ReportFolder can
 * be changed between calls.
 */
using System;

using NLog;


namespace Zalrifen.CMAutomation
{
	/// <summary>
	/// Order Processing class.
	/// Interops with CMOrderProc200.CMOrderProccessing.
	/// </summary>
	public class ProcessOrders
	{
		/// <summary>
		/// logger.
		/// </summary>
		public static Logger logger = LogManager.GetCurrentClassLogger();

		private string SystemDSN;
		private string CompanyDSN;

		private readonly string CompanyLetter;
		private readonly string OperatorID;

		private Int64 SessionID;

		/// <summary>
		/// Public and initialised to an empty string; every method logs it and passes its current
		/// value to autoPrintFolder, so callers assign it after construction and before the call
		/// that should use it.
		/// </summary>
		public string ReportFolder;


		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="systemDSN">System (ar00) dsn.</param>
		/// <param name="operatorID">Operator ID.</param>
		/// <param name="sessionID">Session ID.</param>
		/// <param name="companyLetter">Company letter for current operator.</param>
		/// <param name="companyDSN">Company dsn.</param>
		public ProcessOrders(string systemDSN, string operatorID, Int64 sessionID, string companyLetter, string companyDSN)
		{
			// Starts as an empty string rather than null, so autoPrintFolder gets a string even
			// when the caller never sets a folder.
			ReportFolder = "";
			SystemDSN = systemDSN;
			CompanyDSN = companyDSN;
			CompanyLetter = companyLetter;
			OperatorID = operatorID;
			SessionID = sessionID;
		} 


		#region Orders
		/// <summary>
		/// Called from USP_Orders_Process.
		/// </summary>
		/// <param name="numbers">OLNOs for line operator.</param>
		/// <param name="ProcMode">N = Normal, B = Back Order Allocation.</param>
		/// <param name="season">Not used in CMS.</param>
		public string OP_ProcessOrders(int[] numbers, string ProcMode, string season)
		{
			Type objType;
			// Starts as null because finally reads it; it stays null if the ProgID lookup or
			// CreateInstance fails, and the null check there then skips the release.
			object obj = null;
			string result;

			try
			{
				logger.Trace("Calling CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress");

				//loads the ActiveX .dll (OrderProcessing.CMOrderProccessing) for the numbers passed.

				objType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
				// GetTypeFromProgID returns null for a ProgID that is not registered, so
				// CreateInstance then throws ArgumentNullException; the catch turns that into the
				// returned "Could not load" message.
				obj = Activator.CreateInstance(objType);

				logger.Trace("OP_ProcessOrders Company " + CompanyLetter);
				logger.Trace("OP_ProcessOrders Report Folder " + ReportFolder);

				// Each SetProperty is a separate late-bound call; a missing member or a rejected
				// value throws here and stops the method before BlindPrepare or the main call
				// runs. The permission flags are hard-coded true, whatever rights the operator
				// has.
				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				// Logs only the array length, not the numbers themselves, and shows the back-order
				// flag as True or False.
				logger.Trace(string.Format("Invoke CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress {0}, 0, false, {1}, D, false, {2}", season, (ProcMode == "B"),   numbers.Length));
				// Arguments are passed by position, so their order must match the server's
				// signature: season, literal 0, false, back-order flag, "D", false, then the
				// numbers. The flag is an exact, case-sensitive test: "B" gives true, while "N",
				// "b" or null give false. A non-string return makes the cast throw into the catch;
				// a null return is passed back as null.
				result = (string)objType.InvokeMember("ProcessLineOrdersProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { season, 0, false, (ProcMode == "B"), "D", false, numbers });

				logger.Trace("Ended CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress " + result);

				return result;
			}
			catch (System.Exception ex)
			{
				// Reflection wraps an error raised inside the invoked member in an outer
				// exception, so the inner message is added to the returned text. Every failure in
				// this method gets the "!!!Could not load" prefix, including ones that happen
				// after the DLL loaded, so callers detect failure by that prefix rather than by an
				// exception.
				logger.Fatal(ex, "Failed CMOrderProc200.CMOrderProcessing.ProcessLineOrdersProgress");
				string message = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				// The finally still runs after this return. FinalReleaseComObject takes the
				// wrapper's reference count to zero, so the server object is freed now rather than
				// at garbage collection.
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}


		/// <summary>
		/// Start POP ActiveX module for Invoice.
		/// </summary>
		/// <param name="numbers">Order numbers.</param>
		public string OP_CreateInvoices(int[] numbers)
		{
			// Follows the same create, configure, BlindPrepare, invoke and release sequence as
			// OP_ProcessOrders, on the same ProgID.
			Type objType;
			object obj = null;
			string result;

			try
			{
				logger.Trace("Calling CMOrderProc200.CMOrderProcessing.CreateInvoicesProgress");

				//loads the ActiveX .dll (OrderProcessing.CMOrderProccessing) for the numbers passed.

				objType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
				// A new server object is created on every call, so no state set by an earlier call
				// carries over.
				obj = Activator.CreateInstance(objType);

				logger.Trace("OP_CreateInvoices Company " + CompanyLetter);
				logger.Trace("OP_CreateInvoices Report Folder " + ReportFolder);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				// Only the count of numbers is traced.
				logger.Trace(string.Format("Invoke CMOrderProc200.CMOrderProcessing.CreateInvoicesProgress {0}",   numbers.Length));
				// The numbers array is the only argument, passed as a single element of the
				// argument array so that it arrives as one array parameter.
				result = (string)objType.InvokeMember("CreateInvoicesProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { numbers });

				logger.Trace("Ended CMOrderProc200.CMOrderProcessing.CreateInvoicesProgress " + result);

				return result;
			} //try
			catch (System.Exception ex)
			{
				// Failure text uses the CMORD200.dll name and the "!!!" prefix, like the other
				// order-processing methods.
				logger.Fatal(ex, "Failed CMOrderProc200.CMOrderProcessing.CreateInvoicesProgress");
				string message = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}


		/// <summary>
		/// Start POP ActiveX module for CT.
		/// </summary>
		/// <param name="numbers">Order numbers.</param>
		public string OP_CreateConsignmentTransfer(int[] numbers)
		{
			Type objType;
			object obj = null;
			string result;

			try
			{
				logger.Trace("Calling CMOrderProc200.CMOrderProcessing.CreateConsignmentTransferProgress");

				//loads the ActiveX .dll (OrderProcessing.CMOrderProccessing) for the numbers passed.

				objType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
				// The same order-processing ProgID as invoicing; only the member invoked at the
				// end differs.
				obj = Activator.CreateInstance(objType);

				// Only the company is traced here, but ReportFolder is still passed to
				// autoPrintFolder below.
				logger.Trace("CreateConsignmentTransferProgress Company " + CompanyLetter);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				logger.Trace(string.Format("Invoke CMOrderProc200.CMOrderProcessing.CreateConsignmentTransferProgress {0}",   numbers.Length));
				// Takes only the numbers array and returns the server's string unchanged.
				result = (string)objType.InvokeMember("CreateConsignmentTransferProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { numbers });

				logger.Trace("Ended CMOrderProc200.CMOrderProcessing.CreateConsignmentTransferProgress " + result);

				return result;
			} //try
			catch (System.Exception ex)
			{
				// An error raised inside the server reaches this catch like a load failure and is
				// returned as "!!!" text.
				logger.Fatal(ex, "Failed CMOrderProc200.CMOrderProcessing.CreateConsignmentTransferProgress");
				string message = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}
		#endregion



		#region Tickets
		/// <summary>
		/// Called from USP_Tickets_Service.
		/// </summary>
		/// <param name="numbers">OLNOs for line operator.</param>
		public string TS_ServiceTickets(int[] numbers, string season, short warehouse, short minTickets, string serviceGroup, bool incBackLog, DateTime DespDate)
		{
			Type objType;
			object obj = null;
			string result;

			try
			{
				logger.Trace("Calling CMOrderProc200.CMOrderProcessing.ProcessTicketOrdersProgress");

				//loads the ActiveX .dll (CMTickProc200.CMTicketProcessing) for the numbers passed.

				objType = Type.GetTypeFromProgID("CMTickProc200.CMTicketProcessing");
				// Uses the ticket-processing ProgID, not the order one, although the trace and
				// fatal texts in this method name CMOrderProc200; log searches for this call
				// should use those texts.
				obj = Activator.CreateInstance(objType);

				logger.Trace("TS_ServiceTickets Company " + CompanyLetter);
				logger.Trace("TS_ServiceTickets Report Folder " + ReportFolder);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				logger.Trace(string.Format("Invoke CMOrderProc200.CMOrderProcessing.ProcessTicketOrdersProgress {0}, {1}, {2}, {3}, {4}, {5}, {6}", season, warehouse, minTickets, serviceGroup, incBackLog, DespDate, numbers.Length));
				// Seven arguments in fixed order: season, warehouse, minTickets, serviceGroup,
				// incBackLog, DespDate, then the numbers. The short parameters are boxed as Int16
				// and DespDate as a DateTime, which COM interop passes as a date.
				result = (string)objType.InvokeMember("ProcessTicketOrdersProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { season, warehouse, minTickets, serviceGroup, incBackLog, DespDate, numbers });

				logger.Trace("Ended CMOrderProc200.CMOrderProcessing.ProcessTicketOrdersProgress " + result);

				return result;
			}
			catch (Exception ex)
			{
				logger.Fatal(ex, "Failed CMOrderProc200.CMOrderProcessing.ProcessTicketOrdersProgress");
				// Failure text names CMTCK200.dll, and here the exception message after the two
				// line breaks starts with a space.
				string message = "!!!Could not load ActiveX Server DLL 'CMTCK200.dll';\r\n\r\n " + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}


		/// <summary>
		/// Prints tickets through the ticket-processing server, using the same create, configure,
		/// BlindPrepare, invoke, release and error-to-string sequence as the other methods.
		/// </summary>
		public string TS_PrintTickets(int[] numbers, string season, short warehouse, string ReportName, string SortOrder, string SortDetail, bool Reverse, string PrintType, string PrintOption, string PlanType, short TktStyle, string LoadedBy)
		{
			Type objType;
			object obj = null;
			string result;

			try
			{
				logger.Trace("Calling CMOrderProc200.CMOrderProcessing.PrintTicketsProgress");

				//loads the ActiveX .dll (CMTickProc200.CMTicketProcessing) for the numbers passed.

				objType = Type.GetTypeFromProgID("CMTickProc200.CMTicketProcessing");
				obj = Activator.CreateInstance(objType);

				logger.Trace("TS_PrintTickets Company " + CompanyLetter);
				logger.Trace("TS_PrintTickets Report Folder " + ReportFolder);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				logger.Trace(string.Format("Invoke CMOrderProc200.CMOrderProcessing.PrintTicketsProgress {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}", season, warehouse, ReportName, SortOrder, SortDetail, Reverse, PrintType, PrintOption, PlanType, TktStyle, LoadedBy, numbers.Length));
				// Twelve positional arguments with the numbers last; SortOrder and SortDetail are
				// strings here, unlike the short sort values of the shipping and picking methods.
				// TktStyle is boxed as Int16.
				result = (string)objType.InvokeMember("PrintTicketsProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { season, warehouse, ReportName, SortOrder, SortDetail, Reverse, PrintType, PrintOption, PlanType, TktStyle, LoadedBy, numbers });

				logger.Trace("Ended CMOrderProc200.CMOrderProcessing.PrintTicketsProgress " + result);

				return result;
			}
			catch (Exception ex)
			{
				logger.Fatal(ex, "Failed CMOrderProc200.CMOrderProcessing.PrintTicketsProgress");
				// Same CMTCK200.dll failure text as ticket servicing, without the leading space.
				string message = "!!!Could not load ActiveX Server DLL 'CMTCK200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}
		#endregion

		#region Documents
		/// <summary>
		/// Start POP ActiveX module for Shipping Docs POP module in CMS.
		/// </summary>
		/// <param name="numbers">Order numbers.</param>
		public string OP_PrintShippingDocs(int[] numbers, string season, short warehouse, string ReportName, short SortOrder, bool KeepCut, bool BackOrder, bool IncludeDesignDetails, string PrintType, string LoadedBy)
		{
			Type objType;
			object obj = null;
			string result;

			try
			{
				logger.Trace("Calling CMOrderProc200.CMOrderProcessing.PrintShippingDocProgress");

				//loads the ActiveX .dll (OrderProcessing.CMOrderProccessing) for the numbers passed.

				objType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
				// Shipping documents use the order-processing server, so failures report
				// CMORD200.dll.
				obj = Activator.CreateInstance(objType);

				logger.Trace("OP_PrintShippingDocs Company " + CompanyLetter);
				logger.Trace("OP_PrintShippingDocs Report Folder " + ReportFolder);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter});
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				logger.Trace(string.Format("Invoke CMOrderProc200.CMOrderProcessing.PrintShippingDocProgress {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}", season, warehouse, ReportName, SortOrder, KeepCut, BackOrder, IncludeDesignDetails, PrintType, LoadedBy,   numbers.Length));
				// Ten positional arguments: season, warehouse, ReportName, short SortOrder, three
				// booleans (KeepCut, BackOrder, IncludeDesignDetails), PrintType, LoadedBy, then
				// the numbers.
				result = (string)objType.InvokeMember("PrintShippingDocProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { season, warehouse, ReportName, SortOrder, KeepCut, BackOrder, IncludeDesignDetails, PrintType, LoadedBy, numbers });

				logger.Trace("Ended CMOrderProc200.CMOrderProcessing.PrintShippingDocProgress " + result);

				return result;
			} //try
			catch (System.Exception ex)
			{
				logger.Fatal(ex, "Failed CMOrderProc200.CMOrderProcessing.PrintShippingDocProgress");
				string message = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}


		/// <summary>
		/// Start POP ActiveX module for Picking List POP module in CMS.
		/// </summary>
		/// <param name="numbers">OLNOs for line operator.</param>
		public string OP_PrintPickingList(int[] numbers, string season, short warehouse, string ReportName, short SortOrder, short SortDetails, string PrintType, string LoadedBy)
		{
			Type objType;
			object obj = null;
			string result;

			try
			{
				logger.Trace("Calling CMOrderProc200.CMOrderProcessing.PrintPickingListProgress");

				//loads the ActiveX .dll (OrderProcessing.CMOrderProccessing) for the numbers passed.

				objType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
				// Picking lists also go through the order-processing server, on a fresh object of
				// their own.
				obj = Activator.CreateInstance(objType);

				logger.Trace("OP_PrintPickingList Company " + CompanyLetter);
				logger.Trace("OP_PrintPickingList Report Folder " + ReportFolder);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				logger.Trace(string.Format("Invoke CMOrderProc200.CMOrderProcessing.PrintPickingListProgress {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}", season, warehouse, ReportName, SortOrder, SortDetails, PrintType, LoadedBy,   numbers.Length));
				// Eight positional arguments ending with the numbers; SortOrder and SortDetails
				// are both boxed as Int16.
				result = (string)objType.InvokeMember("PrintPickingListProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { season, warehouse, ReportName, SortOrder, SortDetails, PrintType, LoadedBy, numbers });

				logger.Trace("Ended CMOrderProc200.CMOrderProcessing.PrintPickingListProgress " + result);

				return result;
			} //try
			catch (System.Exception ex)
			{
				logger.Fatal(ex, "Failed CMOrderProc200.CMOrderProcessing.PrintPickingListProgress");
				string message = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}


		/// <summary>
		/// Prints invoices through the order-processing server, using the same configure,
		/// BlindPrepare, invoke, release and error-to-string sequence as the other methods.
		/// </summary>
		public string OP_PrintInvoices(int[] numbers, string season,  string ReportName, string TranType, bool OldPrint)
		{
			Type objType;
			object obj = null;
			string result;

			try
			{
				logger.Trace("Calling CMOrderProc200.CMOrderProcessing.PrintInvoiceProgress");

				//loads the ActiveX .dll (OrderProcessing.CMOrderProccessing) for the numbers passed.

				objType = Type.GetTypeFromProgID("CMOrderProc200.CMOrderProcessing");
				obj = Activator.CreateInstance(objType);

				logger.Trace("OP_PrintInvoices Company " + CompanyLetter);
				logger.Trace("OP_PrintInvoices Report Folder " + ReportFolder);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				logger.Trace(string.Format("Invoke CMOrderProc200.CMOrderProcessing.PrintInvoiceProgress {0}, 0, {1}, {2}, {3}, {4}", season, ReportName, TranType, OldPrint,   numbers.Length));
				// The second argument is the literal 0, boxed as Int32. No warehouse is passed,
				// unlike the other print methods.
				result = (string)objType.InvokeMember("PrintInvoiceProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] {season, 0, ReportName, TranType, OldPrint, numbers });

				logger.Trace("Ended CMOrderProc200.CMOrderProcessing.PrintInvoiceProgress " + result);

				return result;
			}
			catch (System.Exception ex)
			{
				logger.Fatal(ex, "Failed CMOrderProc200.CMOrderProcessing.PrintInvoiceProgress");
				string message = "!!!Could not load ActiveX Server DLL 'CMORD200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}
		#endregion




		#region Exports
		/// <summary>
		/// Call ActiveX DLL 'CMIMP200.CMImportCtrl'.
		/// 
		/// Exports all Orders marked for export in current department
		/// </summary>
		/// <param name="numbers">Invoice numbers.</param>
		public string EX_ExportInvoices(int[] numbers, string TranType, bool callSQL, bool IgnoreZero)
		{
			Type objType;
			object obj = null;

			string result;
			string method;

			try
			{
				logger.Trace("Calling CMImport200.CMImport.ExportInvoiceProgress" + (callSQL ? "SQL" : ""));

				// The member name depends on callSQL: true calls ExportInvoiceProgressSQL and
				// false calls ExportInvoiceProgress, with the same arguments in either case.
				method = "ExportInvoiceProgress" + (callSQL ? "SQL" : "");

				//loads the ActiveX .dll (CMImport.CMImport) for the numbers passed.
				objType = Type.GetTypeFromProgID("CMImport200.CMImport");
				// Exports use the import server, so failures report CMIMP200.dll instead of
				// CMORD200.dll.
				obj = Activator.CreateInstance(objType);

				logger.Trace("EX_ExportInvoices Company " + CompanyLetter);
				logger.Trace("EX_ExportInvoices Report Folder " + ReportFolder);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				// This server takes the company as CurrentCompany and the operator as
				// OperatorName, not CompanyCode and CurrentOperator. Each name must match the
				// server's member, or the SetProperty call throws.
				objType.InvokeMember("CurrentCompany", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorName", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				logger.Trace(string.Format("Invoke CMImport200.CMImport.ExportInvoiceProgress{0} {1}, {2}, {3}",   callSQL ? "SQL" : "", TranType, numbers.Length, IgnoreZero));
				// Arguments are TranType, the numbers, then IgnoreZero; the numbers are not last
				// here, unlike every other call in the class.
				result = (string)objType.InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { TranType, numbers, IgnoreZero });

				// The end and failure texts always name the SQL variant; the start trace above
				// shows which member was actually invoked.
				logger.Trace("Ended CMImport200.CMImport.ExportInvoiceProgressSQL " + result);

				return result;
			} //try
			catch (System.Exception ex)
			{
				logger.Fatal(ex, "Failed CMImport200.CMImport.ExportInvoiceProgressSQL");
				string message = "!!!Could not load ActiveX Server DLL 'CMIMP200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}


		/// <summary>
		/// Call ActiveX DLL 'CMIMP200.CMImportCtrl'.
		/// 
		/// Exports all Orders marked for export in current department
		/// </summary>
		/// <param name="numbers">Order numbers.</param>
		public string EX_ExportOrders(int[] numbers)
		{
			Type objType;
			object obj = null;

			string result;

			try
			{
				logger.Trace("Calling CMImport200.CMImport.ExportOrdersProgress");

				//loads the ActiveX .dll (CMImport.CMImport) for the numbers passed.
				objType = Type.GetTypeFromProgID("CMImport200.CMImport");
				// Order export uses the same import server and the same property names as invoice
				// export.
				obj = Activator.CreateInstance(objType);

				logger.Trace("EX_ExportOrders Company " + CompanyLetter);
				logger.Trace("EX_ExportOrders Report Folder " + ReportFolder);

				objType.InvokeMember("AppNameKey", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "Card Manager" });
				objType.InvokeMember("CurrentCompany", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { CompanyLetter });
				objType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
				objType.InvokeMember("OperatorName", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { OperatorID });
				objType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { ReportFolder });

				/*
				* This is a call to setup the server environment prior to XFH20 being called
				*/
				objType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, obj, null);

				logger.Trace(string.Format("Invoke CMImport200.CMImport.ExportOrdersProgress {0}", numbers.Length));
				// Takes only the numbers array and returns the server's string as is.
				result = (string)objType.InvokeMember("ExportOrdersProgress", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { numbers });

				logger.Trace("Ended CMImport200.CMImport.ExportOrdersProgress " + result);

				return result;
			} //try
			catch (System.Exception ex)
			{
				// Failure text names CMIMP200.dll and keeps the "!!!" prefix used across the
				// class.
				logger.Fatal(ex, "Failed CMImport200.CMImport.ExportOrdersProgress");
				string message = "!!!Could not load ActiveX Server DLL 'CMIMP200.dll';\r\n\r\n" + ex.Message;
				if (ex.InnerException != null)
				{
					message += ": " + ex.InnerException.Message;
				}
				return message;
			} //try
			finally
			{
				//frees (may leave open)
				if (obj != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
			}
		}
		#endregion
	} //class

} //namespace

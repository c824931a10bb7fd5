/*
 * Runs import jobs on a late-bound COM server created from the ProgID CMInetServ200.CMInetServ and
 * returns the server's string reply. Each public method follows the same sequence. It creates a
 * fresh instance and sets the company code, the three operator permission flags, the operator ID
 * and the auto-print folder. It then calls BlindPrepare, invokes one import method and casts the
 * result to string. No instance is shared between calls, and failures are logged and returned as
 * text instead of being thrown.
 */
using System;
using System.Reflection;
using Zalrifen.CardManager.CMWebApp.Classes;

namespace Zalrifen.CardManager.BL.CMInetService
{
	public class ImportValidated
	{
		/// <summary>
		/// Read by every import method and passed to the server as autoPrintFolder. The constructor
		/// leaves it empty, so a caller wanting a folder must set it before calling an import
		/// method.
		/// </summary>
		public string ReportFolder;

		private string SystemDSN;
		private string CompanyDSN;
		private readonly string CompanyLetter;
		private readonly string OperatorID;
		private long SessionID;

		public int status { get; set; }

		private readonly logger l;

		/// <summary>
		/// Only stores its arguments and opens the logger; no COM object exists until an import
		/// method runs.
		/// </summary>
		public ImportValidated(string systemDSN, string operatorID, long sessionID, string companyLetter,  string companyDSN, string logPath)
		{
			l = new logger(logPath);
			this.ReportFolder = "";
			this.SystemDSN = systemDSN;
			this.CompanyDSN = companyDSN;
			this.CompanyLetter = companyLetter;
			this.OperatorID = operatorID;
			this.SessionID = sessionID;

			this.status = 0;
		}

		#region Imports

		/// <summary>
		/// Runs the server's parameterless ImportLineOrders after the shared setup. Returns the
		/// server's string, or a message starting with '!!!' on any failure inside the try.
		/// </summary>
		public string IS_ImportLineOrders()
		{
			object _objServer = null;
			try {
				l.logmessage("Calling CMInetServ200.CMInetServ.ImportLineOrders");
				// GetTypeFromProgID returns null when the ProgID is not registered.
				// Activator.CreateInstance then throws ArgumentNullException, which the catch
				// turns into the returned message.
				Type _wsoType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
				_objServer = Activator.CreateInstance(_wsoType);
				l.logmessage("ImportLineOrders Company " + CompanyLetter);
				l.logmessage("ImportLineOrders Report Folder " + this.ReportFolder);
				// Properties are set by name through late binding, so a misspelled name fails only
				// at run time. All three permission flags are forced to true, and the operator
				// comes from the constructor.
				_wsoType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, _objServer, new object[] { CompanyLetter });
				_wsoType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, _objServer, new object[] { this.OperatorID});
				_wsoType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, _objServer, new object[] { this.ReportFolder });
				// BlindPrepare runs after all properties are set and before the import call; every
				// import method here keeps that order.
				_wsoType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage("Invoke CMInetServ200.CMInetServ.ImportLineOrders");

				// With a direct cast, a null reply is returned as null, while a non-string reply
				// throws InvalidCastException and ends in the catch.
				string _result = (string)_wsoType.InvokeMember("ImportLineOrders", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage("Ended CMInetServ200.CMInetServ.ImportLineOrders " + _result);

				return _result;
			}
			catch (Exception _e) {
				l.logmessage(string.Format("Failed CMInetServ200.CMInetServ.ImportLineOrders {0}", _e));
				// Every failure gets the same opening wording whatever its cause; the exception's
				// own message follows it, and the full exception text goes to the log.
				string _Msg = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
				// Errors raised inside a COM member invoked through reflection arrive wrapped in
				// TargetInvocationException, so the inner message is where the server's own error
				// text appears.
				if (_e.InnerException != null) {
					_Msg = _Msg + ": " + _e.InnerException.Message;
				}
				return _Msg;
			}
			finally {
				// Drops the runtime callable wrapper's reference count to zero so the server
				// object is released now rather than at garbage collection. The null check covers
				// failures before CreateInstance returned.
				if (_objServer != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_objServer);
			}

		}

		/// <summary>
		/// Same setup as IS_ImportLineOrders, but forwards four arguments to
		/// ImportLineOrdersByProfile. They are logged before the call, so a failing call can be
		/// matched to its inputs.
		/// </summary>
		public string IS_ImportLineOrdersByProfile(string Profile, string FileName, bool SplitBySeason, string HeadOffice)
		{
			object _objServer = null;
			try {
				l.logmessage("Calling CMInetServ200.CMInetServ.ImportLineOrdersByProfile");
				Type _wsoType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
				_objServer = Activator.CreateInstance(_wsoType);
				l.logmessage("ImportLineOrders Company " + CompanyLetter);
				l.logmessage("ImportLineOrders Report Folder " + this.ReportFolder);
				_wsoType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, _objServer, new object[] { CompanyLetter });
				_wsoType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, _objServer, new object[] { this.OperatorID });
				_wsoType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, _objServer, new object[] { this.ReportFolder });
				_wsoType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage(string.Format("Invoke CMInetServ200.CMInetServ.ImportLineOrdersByProfile {0}, {1}, {2}, {3}", Profile, FileName, SplitBySeason, HeadOffice));

				// The argument array is passed positionally, so its order must match the server
				// method's parameter order: profile, file name, season flag, head office.
				string _result = (string)_wsoType.InvokeMember("ImportLineOrdersByProfile", BindingFlags.InvokeMethod, null, _objServer, new object[] { Profile, FileName, SplitBySeason, HeadOffice });
				l.logmessage("Ended CMInetServ200.CMInetServ.ImportLineOrdersByProfile " + _result);
				return _result;
			}
			catch (Exception _e) {
				l.logmessage(string.Format("Failed CMInetServ200.CMInetServ.ImportLineOrdersByProfile {0}", _e));
				string _Msg = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
				if (_e.InnerException != null) {
					_Msg = _Msg + ": " + _e.InnerException.Message;
				}
				return _Msg;
			}
			finally {
				if (_objServer != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_objServer);
			}
		}

		/// <summary>
		/// Same sequence as IS_ImportLineOrders, invoking the server's parameterless
		/// dlgImportBillOrders.
		/// </summary>
		public string IS_ImportBillOrders()
		{
			object _objServer = null;
			try {
				l.logmessage("Calling CMInetServ200.CMInetServ.dlgImportBillOrders");
				Type _wsoType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
				_objServer = Activator.CreateInstance(_wsoType);
				l.logmessage("ImportBillOrders Company " + CompanyLetter);
				l.logmessage("ImportBillOrders Report Folder " + this.ReportFolder);
				_wsoType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, _objServer, new object[] { CompanyLetter });
				_wsoType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, _objServer, new object[] { this.OperatorID });
				_wsoType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, _objServer, new object[] { this.ReportFolder });
				_wsoType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage("Invoke CMInetServ200.CMInetServ.dlgImportBillOrders");

				string _result = (string)_wsoType.InvokeMember("dlgImportBillOrders", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage("Ended CMInetServ200.CMInetServ.dlgImportBillOrders " + _result);

				return _result;
			}
			catch (Exception _e) {
				l.logmessage(string.Format("Failed CMInetServ200.CMInetServ.dlgImportBillOrders {0}", _e));
				string _Msg = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
				if (_e.InnerException != null) {
					_Msg = _Msg + ": " + _e.InnerException.Message;
				}
				return _Msg;
			}
			finally {
				if (_objServer != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_objServer);
			}
		}

		/// <summary>
		/// Same sequence as IS_ImportLineOrders, invoking the server's parameterless ImportTickets.
		/// </summary>
		public string IS_ImportTickets()
		{
			object _objServer = null;
			try {
				l.logmessage("Calling CMInetServ200.CMInetServ.ImportTickets..");
				Type _wsoType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
				_objServer = Activator.CreateInstance(_wsoType);
				l.logmessage("ImportTickets Company " + CompanyLetter);
				l.logmessage("ImportTickets Report Folder " + this.ReportFolder);
				_wsoType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, _objServer, new object[] {CompanyLetter});
				_wsoType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, _objServer, new object[] { this.OperatorID });
				_wsoType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, _objServer, new object[] { this.ReportFolder });
				_wsoType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage("Invoke CMInetServ200.CMInetServ.ImportTickets");

				string _result = (string)_wsoType.InvokeMember("ImportTickets", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage("Ended CMInetServ200.CMInetServ.ImportTickets " + _result);

				return _result;
			}
			catch (Exception _e) {
				l.logmessage(string.Format("Failed CMInetServ200.CMInetServ.ImportTickets {0}", _e));
				string _Msg = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
				if (_e.InnerException != null) {
					_Msg = _Msg + ": " + _e.InnerException.Message;
				}
				return _Msg;
			}
			finally {
				if (_objServer != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_objServer);
			}
		}

		/// <summary>
		/// Same sequence as IS_ImportLineOrders, invoking the server's parameterless ImportCredits;
		/// errors inside the try come back as text, not exceptions.
		/// </summary>
		public string IS_ImportCredits()
		{
			object _objServer = null;
			try
			{
				l.logmessage("Calling CMInetServ200.CMInetServ.ImportCredits");
				Type _wsoType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
				_objServer = Activator.CreateInstance(_wsoType);
				l.logmessage("ImportCredits Company " + CompanyLetter);
				l.logmessage("ImportCredits Report Folder " + this.ReportFolder);
				_wsoType.InvokeMember("CompanyCode", BindingFlags.SetProperty, null, _objServer, new object[] { CompanyLetter });
				_wsoType.InvokeMember("OperatorCanCreate", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanAmend", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("OperatorCanDelete", BindingFlags.SetProperty, null, _objServer, new object[] { true });
				_wsoType.InvokeMember("CurrentOperator", BindingFlags.SetProperty, null, _objServer, new object[] { this.OperatorID });
				_wsoType.InvokeMember("autoPrintFolder", BindingFlags.SetProperty, null, _objServer, new object[] { this.ReportFolder });
				_wsoType.InvokeMember("BlindPrepare", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage("Invoke CMInetServ200.CMInetServ.ImportCredits");

				string _result = (string)_wsoType.InvokeMember("ImportCredits", BindingFlags.InvokeMethod, null, _objServer, null);
				l.logmessage("Ended CMInetServ200.CMInetServ.ImportCredits " + _result);
				return _result;
			}
			catch (Exception _e) {
				l.logmessage(string.Format("Failed CMInetServ200.CMInetServ.ImportCredits {0}", _e));
				string _Msg = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
				if (_e.InnerException != null) {
					_Msg = _Msg + ": " + _e.InnerException.Message;
				}
				return _Msg;
			}
			finally
			{
				// Runs on success and failure alike, after the return value is already fixed.
				if (_objServer != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_objServer);
			}
		}
		#endregion
	}
}

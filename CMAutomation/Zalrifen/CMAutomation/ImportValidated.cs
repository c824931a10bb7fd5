/*
 * Runs import jobs on a COM server created late-bound from the ProgID CMInetServ200.CMInetServ,
 * with a fresh server instance for every call. Each of the five public methods follows the same
 * sequence: create the instance, then set CompanyCode, the three operator permission flags,
 * CurrentOperator and autoPrintFolder through reflection, then call BlindPrepare, then invoke one
 * import method and return the string it gives back. The company letter and operator ID come from
 * the constructor and stay fixed. ReportFolder is a public field read at each call, so it must be
 * set before a call for it to take effect. Failures never escape: they are logged and turned into
 * a returned message, and the COM instance is released in every case.
 */
using System;

namespace Zalrifen.CMAutomation
{
    /// <summary>
    /// One instance can run any number of imports, because each method call builds and releases its
    /// own COM object, so no COM state is kept between calls.
    /// </summary>
    public class ImportValidated
    {
        #region Private Variables
        /// <summary>
        /// Folder passed to the COM server as autoPrintFolder; it starts as an empty string from
        /// the constructor and is read afresh by each import method, so a change between calls
        /// applies to the next call.
        /// </summary>
        public string ReportFolder;
        private string SystemDSN;
        private string CompanyDSN;
        private readonly string CompanyLetter;
        private readonly string OperatorID;
        private long SessionID;

        /// <summary>
        /// Shared NLog logger for all instances; the import methods write Trace entries around each
        /// COM step and a Fatal entry carrying the exception when a call fails.
        /// </summary>
        public static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion Private Variables

        public int status { get; set; }

        #region Constructor
        /// <summary>
        /// Only stores its arguments; no COM object is created here, so an unregistered ProgID or a
        /// failing server only shows up when an import method runs.
        /// </summary>
        public ImportValidated(string systemDSN, string operatorID, long sessionID, string companyLetter, string companyDSN)
        {
            ReportFolder = "";
            SystemDSN = systemDSN;
            CompanyDSN = companyDSN;
            CompanyLetter = companyLetter;
            OperatorID = operatorID;
            SessionID = sessionID;
            status = 0;
        }

        #endregion

        /// <summary>
        /// Returns the string produced by the server's ImportLineOrders method, or on any exception
        /// a message beginning with '!!!'; the caller gets text in both cases and has to inspect it
        /// to tell them apart.
        /// </summary>
        public string IS_ImportLineOrders()
        {
            // Declared outside the try so the finally block can release the instance even when a
            // later step throws.
            object oObject = null;
            try
            {
                logger.Trace("Calling CMInetServ200.CMInetServ.ImportLineOrders");

                // GetTypeFromProgID returns null when the ProgID is not registered; CreateInstance
                // then throws ArgumentNullException, which lands in the catch below.
                Type oType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
                oObject = Activator.CreateInstance(oType);
                logger.Trace("ImportLineOrders Company " + CompanyLetter);
                logger.Trace("ImportLineOrders Report Folder " + ReportFolder);
                // Set Properties
                oType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { CompanyLetter });
                // The three permission flags are set to true on every call, whatever the operator
                // ID is.
                oType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { OperatorID });
                // ReportFolder is passed as is, so an empty string reaches the server when the
                // caller never set the field.
                oType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { ReportFolder});
                // BlindPrepare takes no arguments and is called only after all six properties are
                // set; every method in this class keeps that order before its import call.
                oType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                logger.Trace("Invoke CMInetServ200.CMInetServ.ImportLineOrders");
                // Call Method
                String result = (String)oType.InvokeMember("ImportLineOrders", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                // The String cast on the previous line throws InvalidCastException if the server
                // returns another type; a null return passes the cast and is logged and returned
                // as null.
                logger.Trace("Ended CMInetServ200.CMInetServ.ImportLineOrders " + result);
                return result;
            }
            catch (Exception _e)
            {
                // Every failure is handled here, whether it came from locating the ProgID,
                // creating the object, setting a property or the import call itself.
                logger.Fatal(_e, "Failed CMInetServ200.CMInetServ.ImportLineOrders");
                // The text starts with '!!!' and the same DLL wording whatever step failed,
                // followed by the exception message; an exception with message X and inner message
                // Y yields the prefix, two CRLF pairs, then 'X: Y'.
                String result = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
                // Reflection calls wrap exceptions raised by the invoked member in a
                // TargetInvocationException, so the appended inner message carries the error
                // raised by the server.
                if (_e.InnerException != null)
                {
                    result += ": " + _e.InnerException.Message;
                }
                return result;
            }
            finally
            {
                // FinalReleaseComObject drops every runtime reference to the object at once, so
                // oObject must not be used afterwards; it stays null, and the release is skipped,
                // when creation failed.
                if (oObject != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oObject);
            }
        }

        /// <summary>
        /// Same sequence as IS_ImportLineOrders, but the final call passes Profile, FileName,
        /// SplitBySeason and HeadOffice positionally, so their order must match the server method's
        /// parameter order.
        /// </summary>
        public string IS_ImportLineOrdersByProfile(String Profile, String FileName, bool SplitBySeason, String HeadOffice)
        {
            object oObject = null;
            try
            {
                logger.Trace("Calling CMInetServ200.CMInetServ.ImportLineOrdersByProfile");

                Type oType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
                oObject = Activator.CreateInstance(oType);
                logger.Trace("ImportLineOrders Company " + CompanyLetter);
                logger.Trace("ImportLineOrders Report Folder " + ReportFolder);
                // Set Properties
                oType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { CompanyLetter });
                oType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { OperatorID });
                oType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { ReportFolder});
                oType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                // The four arguments are logged before the call so that a failing import can be
                // matched to its inputs in the trace log.
                logger.Trace($"Invoke CMInetServ200.CMInetServ.ImportLineOrdersByProfile {Profile}, {FileName}, {SplitBySeason}, {HeadOffice}");
                // Call Method
                String result = (String)oType.InvokeMember("ImportLineOrdersByProfile", System.Reflection.BindingFlags.InvokeMethod, null, oObject, new object[] { Profile, FileName, SplitBySeason, HeadOffice });
                logger.Trace("Ended CMInetServ200.CMInetServ.ImportLineOrdersByProfile " + result);
                return result;
            }
            catch (Exception _e)
            {
                // Builds the same '!!!' message shape as the other methods from the exception and
                // its inner exception.
                logger.Fatal(_e, "Failed CMInetServ200.CMInetServ.ImportLineOrdersByProfile");
                String result = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
                if (_e.InnerException != null)
                {
                    result += ": " + _e.InnerException.Message;
                }
                return result;
            }
            finally
            {
                if (oObject != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oObject);
            }
        }

        /// <summary>
        /// Calls the server method dlgImportBillOrders rather than a method named after this one;
        /// the call and result log lines use that server name, while the company and folder lines
        /// say ImportBillOrders.
        /// </summary>
        public string IS_ImportBillOrders()
        {
            object oObject = null;
            try
            {
                logger.Trace("Calling CMInetServ200.CMInetServ.dlgImportBillOrders");

                Type oType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
                oObject = Activator.CreateInstance(oType);
                logger.Trace("ImportBillOrders Company " + CompanyLetter);
                logger.Trace("ImportBillOrders Report Folder " + ReportFolder);
                // Set Properties
                oType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { CompanyLetter });
                oType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { OperatorID });
                oType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { ReportFolder});
                oType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                logger.Trace("Invoke CMInetServ200.CMInetServ.dlgImportBillOrders");
                // Call Method
                String result = (String)oType.InvokeMember("dlgImportBillOrders", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                logger.Trace("Ended CMInetServ200.CMInetServ.dlgImportBillOrders " + result);
                return result;
            }
            catch (Exception _e)
            {
                logger.Fatal(_e, "Failed CMInetServ200.CMInetServ.dlgImportBillOrders");
                String result = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
                if (_e.InnerException != null)
                {
                    result += ": " + _e.InnerException.Message;
                }
                return result;
            }
            finally
            {
                if (oObject != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oObject);
            }
        }

        /// <summary>
        /// Identical to the other no-argument imports except for the server method name,
        /// ImportTickets.
        /// </summary>
        public string IS_ImportTickets()
        {
            object oObject = null;
            try
            {
                logger.Trace("Calling CMInetServ200.CMInetServ.ImportTickets..");

                Type oType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
                oObject = Activator.CreateInstance(oType);
                logger.Trace("ImportTickets Company " + CompanyLetter);
                logger.Trace("ImportTickets Report Folder " + ReportFolder);
                // Set Properties
                oType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { CompanyLetter });
                oType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { OperatorID });
                oType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { ReportFolder});
                oType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                logger.Trace("Invoke CMInetServ200.CMInetServ.ImportTickets");
                // Call Method
                String result = (String)oType.InvokeMember("ImportTickets", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                logger.Trace($"Ended CMInetServ200.CMInetServ.ImportTickets {result}");
                return result;
            }
            catch (Exception _e)
            {
                logger.Fatal(_e, "Failed CMInetServ200.CMInetServ.ImportTickets");
                String result = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
                if (_e.InnerException != null)
                {
                    result += ": " + _e.InnerException.Message;
                }
                return result;
            }
            finally
            {
                if (oObject != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oObject);
            }
        }

        /// <summary>
        /// Identical to IS_ImportTickets apart from invoking ImportCredits; any change to the
        /// shared property setup has to be repeated in each of the five methods.
        /// </summary>
        public string IS_ImportCredits()
        {
            object oObject = null;
            try
            {
                logger.Trace("Calling CMInetServ200.CMInetServ.ImportCredits");

                Type oType = Type.GetTypeFromProgID("CMInetServ200.CMInetServ");
                oObject = Activator.CreateInstance(oType);
                logger.Trace("ImportCredits Company " + CompanyLetter);
                logger.Trace("ImportCredits Report Folder " + ReportFolder);
                // Set Properties
                oType.InvokeMember("CompanyCode", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { CompanyLetter });
                oType.InvokeMember("OperatorCanCreate", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanAmend", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("OperatorCanDelete", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { true });
                oType.InvokeMember("CurrentOperator", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { OperatorID });
                oType.InvokeMember("autoPrintFolder", System.Reflection.BindingFlags.SetProperty, null, oObject, new object[] { ReportFolder});
                oType.InvokeMember("BlindPrepare", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                logger.Trace("Invoke CMInetServ200.CMInetServ.ImportCredits");
                // Call Method
                String result = (String)oType.InvokeMember("ImportCredits", System.Reflection.BindingFlags.InvokeMethod, null, oObject, null);
                logger.Trace("Ended CMInetServ200.CMInetServ.ImportCredits " + result);
                return result;
            }
            catch (Exception _e)
            {
                logger.Fatal(_e, "Failed CMInetServ200.CMInetServ.ImportCredits");
                String result = "!!!Could not load ActiveX Server DLL 'CMINS200.dll';\r\n\r\n" + _e.Message;
                if (_e.InnerException != null)
                {
                    result += ": " + _e.InnerException.Message;
                }
                return result;
            }
            finally
            {
                if (oObject != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oObject);
            }
        }
    }
}

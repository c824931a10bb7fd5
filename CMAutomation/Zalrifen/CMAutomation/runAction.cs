/*
 * Runs one named automation action for one company. The constructor parses a pipe-separated
 * parameter string into name/value items. Run loads the system and company connection strings and
 * the company's auto-report folder, then dispatches on the lower-cased action name. The action
 * methods read their parameters by name, find the rows to work on through their own SQL queries,
 * open a web session, hand the IDs to ImportValidated or ProcessOrders, then mark the session
 * inactive and delete it. The web session object ws and SessionID are shared fields:
 * CreateWebSession replaces ws, and each action's catch block uses a non-zero SessionID to close
 * the session after a failure. LoadConnections must run first, because every SqlConnection here is
 * built from _connection and the web session from _system.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using CardManager.CMConfiguration;
using Zalrifen.Web;
using NLog;

namespace Zalrifen.CMAutomation
{
    /// <summary>
    /// Holds one company's automation run: an instance is built with its action and parameters,
    /// then driven by Run, which executes exactly one action method.
    /// </summary>
    class runAction
    {
        /// <summary>
        /// Shared NLog logger named after this class. Connection and session detail goes to Trace,
        /// progress to Info, bad settings to Error and caught exceptions to Fatal.
        /// </summary>
        public static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initial session object. CreateWebSession replaces it with one built on the system
        /// connection, and each action then reads SystemKey, Operator, UID, CompanyLetter and
        /// CompanyKey from it to build its processing object.
        /// </summary>
        webSession ws = new webSession();      //object

        private readonly string _company;        //name of company store key to connect
        private readonly string _action;         //action to run
        /// <summary>
        /// Public, but only the value given to the constructor is parsed, so assigning it later
        /// does not change _parameteritems.
        /// </summary>
        public string _parameters;       //parameter to pass to action string format fieldnname1:value1|fieldname2:value2

        /// <summary>
        /// When true, every UID-reading query prefixes its select with top 3, so at most three rows
        /// are returned.
        /// </summary>
        private readonly bool _testmode;         //if yes used for testing and limit reads

        /// <summary>
        /// Filled by LoadConnections. Run stops with a logged error when this or _connection is an
        /// empty string.
        /// </summary>
        private string _system;           //system connection string
        private string _connection;       //company connection string
        /// <summary>
        /// Filled by LoadConnections. Run stops before logging anything else when it is an empty
        /// string.
        /// </summary>
        private string _autoReports;      //autoreport folder of company
        /// <summary>
        /// When true, most actions give their processing object an empty ReportFolder instead of
        /// _autoReports.
        /// </summary>
        private readonly bool _ToPrinter;        //send to printer
        /// <summary>
        /// Operator code passed to CreateWebSession by every action.
        /// </summary>
        private readonly string _UserName;       //username
        /// <summary>
        /// Cache for CheckForPocketLineOrders: null until the first check, then the stored answer
        /// is reused. CheckOrdersToImport reads it directly and treats null as false.
        /// </summary>
        private bool? _bUsePocketLineOrders;     //is company using Pocket Line Orders

        /// <summary>
        /// Set by ReadPassThrough from the COMPANY row and used to widen the despatch-date test in
        /// OP_ReadLineOrdersToProcess. If the row is missing, the values from an earlier read are
        /// kept; on a new instance they are false and 0.
        /// </summary>
        private bool PassThrough;               //read neccessary derived maintenance parameter
        private int PassThroughDays;            //read neccessary derived maintenance parameter
        private bool CustPassThrough;           //read neccessary derived maintenance parameter

        /// <summary>
        /// Name/value pairs parsed in the constructor and searched by GetParameterIndex, where the
        /// first match by name wins.
        /// </summary>
        private readonly List<parameteritem> _parameteritems;     //parsed list of parameters

        /// <summary>
        /// Receives the out value of CreateWebSession for the current action.
        /// </summary>
        private Guid guid;
        /// <summary>
        /// UID returned by CreateWebSession, where 0 means no session. Each action's catch block
        /// tests it before marking the session inactive and deleting it.
        /// </summary>
        private long SessionID;

        /// <summary>
        /// Builds a new webSession on the system connection, replacing ws, and asks it to create a
        /// session for the operator and company under the label "CM Automation". On success it
        /// activates the session and returns ws.UID; on refusal it returns 0. Exceptions are logged
        /// and also give 0, so callers only test for 0. guid is set to Guid.Empty first, so it has
        /// a value on every return path.
        /// </summary>
        public long CreateWebSession(string operatorCode, string password, string companyLetter, string companyKey, string host, string parameters, out Guid guid) //create web session
        {
            // Callers pass the company connection string as companyKey, so it goes through
            // MaskPassword and any password in it is logged as *****.
            logger.Trace("CreateWebSession Starting " + operatorCode + " " + companyLetter + " " + MaskPassword(companyKey));

            guid = Guid.Empty;

            try
            {
                // The webSession is created on _system, which is empty until LoadConnections has
                // run.
                ws = new webSession(_system);

                if (ws.createSession(operatorCode, companyLetter, companyKey, "CM Automation", "", out guid))
                {
                    // The session is marked active right after creation. Each action marks it
                    // inactive with activeSession(false) before deleting it, on both the normal
                    // and the failure path.
                    ws.activeSession(true);

                    logger.Trace($@"CreateWebSession Completed {operatorCode} {companyLetter} {MaskPassword(companyKey)} {ws.UID} {guid}");

                    return ws.UID;
                }

                logger.Trace("CreateWebSession Failed " + operatorCode + " " + companyLetter + " " + MaskPassword(companyKey));

                return 0;
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, @"Create Web Session Failed");

                return 0;
            }
        }

        /// <summary>
        /// Deletes the session held in ws and returns the result. An exception is logged and
        /// reported as false, so an error during cleanup does not leave this method.
        /// </summary>
        private bool DeleteWebSession()//delete web session
        {
            try
            {
                logger.Trace("DeleteWebSession");

                return ws.deleteSession();
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, @"Delete Web Session Failed");

                return false;
            }
        }

        /// <summary>
        /// Stores the run settings and parses the parameter string. The string is split on '|', and
        /// each piece is split on its first ':' or '='. For example, "season:AB|warehouse=2|junk"
        /// yields season=AB and warehouse=2, and "junk" has no separator and is dropped.
        /// </summary>
        public runAction(string company, string action, bool testmode, string parameters, bool ToPrinter, string username) //constructor
        {
            try
            {
                _company = company;
                _action = action;
                _testmode = testmode;
                _parameters = parameters;
                _ToPrinter = ToPrinter;
                _UserName = username;

                // The list is created before any parsing, so it exists even if the split below
                // throws.
                _parameteritems = new List<parameteritem>();

                // An empty string leaves the list empty. A null string passes this test and throws
                // at Split; the catch below logs it and the list stays empty.
                if (_parameters == "") return;

                foreach (string s1 in _parameters.Split('|'))
                {
                    // The limit of two parts lets a value hold ':' or '=' itself: "a:b:c" gives
                    // name a and value "b:c".
                    string[] items = s1.Split(new[] { ':', '=' }, 2);

                    // A piece with no separator gives one element and is skipped. A repeated name
                    // is added again, but GetParameterIndex only ever finds the first one.
                    if (items.Length > 1) _parameteritems.Add(new parameteritem(items[0], items[1]));
                }
            }
            catch (Exception e)
            {
                // Parse errors are logged at Trace and swallowed. The instance is still usable
                // with the items added before the failure.
                logger.Trace(e, @"runAction constructor");
            }
        }

        /// <summary>
        /// Reads the system connection and then the company one through CMConnection, which is set
        /// to use the registry and not app settings. It stores the .NET connection strings and the
        /// company's auto-report folder. Any exception is logged and returns false, and Run then
        /// stops before any action.
        /// </summary>
        private bool LoadConnections() //connection objects and strings
        {
            try
            {
                CMConnection cx = new CMConnection
                {
                    UpdateAppSettingsFromRegistry = false,
                    AllowAppSettings = false,
                    AllowRegistry = true
                };

                // The system connection is built before the company is loaded.
                cx.LoadSystemConnection();

                _system = cx.BuilddotNetSystemConnection();

                cx.LoadConnection(_company);

                _connection = cx.BuilddotNet();

                // Run treats an empty folder as fatal for the run, even when the action would
                // print rather than write reports.
                _autoReports = cx.LoadAutoReports(_company);

                return true;
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, @"loadConnections");

                return false;
            }
        }

        /// <summary>
        /// Parses the value as a SQL Server connection string and replaces a non-empty Password
        /// with *****, returning the rebuilt string. For example, "Server=x;User ID=u;Password=p"
        /// comes back as "Data Source=x;User ID=u;Password=*****". Null is treated as empty. A
        /// value the builder rejects returns "", so logging never fails on it.
        /// </summary>
        private static string MaskPassword(string connection) //hide password before logging
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connection ?? "");

                if (!string.IsNullOrEmpty(builder.Password)) builder.Password = "*****";

                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Case-insensitive linear search of the parsed items by name, returning the index of the
        /// first match or -1. Callers test for -1 to choose their own default, so "Season" and
        /// "season" are the same parameter. If a name appears twice, the first value is used.
        /// </summary>
        public int GetParameterIndex(string name)
        {
            try
            {
                for (int i = 0; i < _parameteritems.Count; i++)
                    if (string.Equals(name, _parameteritems[i].name, StringComparison.InvariantCultureIgnoreCase))
                        return i;
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, @"getParameterIndex");
            }

            // Reached when no item matches, when the name is null, or after a logged exception.
            return -1;
        }

        /// <summary>
        /// Entry point for one run: loads connections, checks that the auto-report folder and both
        /// connection strings are non-empty, logs them with passwords masked, then runs one action
        /// method. Each action catches its own exceptions, so the outer catch mainly sees failures
        /// outside them, such as a null action name throwing at ToLower.
        /// </summary>
        public void Run(bool trace) // control function
        {
            try
            {
                if (!LoadConnections()) return;

                // This check comes before the connection strings are logged and writes to the
                // console rather than the log. A null folder is not equal to "" and passes.
                if (_autoReports == "")
                {
                    Console.WriteLine("No auto reports folder loaded");

                    return;
                }

                logger.Trace(@"SDB " + MaskPassword(_system));
                logger.Trace(@"CDB " + MaskPassword(_connection));
                logger.Trace(@"AR " + _autoReports);

                // Checked after logging, so the masked (possibly empty) values are already in the
                // trace before the run stops.
                if (_system == "")
                {
                    logger.Error("No system connection loaded");

                    return;
                }

                if (_connection == "")
                {
                    logger.Error("No company connection loaded");

                    return;
                }

                logger.Info(@"Running Action " + _action);

                // Matching uses the lower-cased name, so "IS_ImportOrders" and "is_importorders"
                // run the same method. Any other name is logged as an error, and the Complete line
                // below is still written.
                switch (_action.ToLower())
                {
                    case "is_importorders":
                        Is_ImportOrders();
                        break;

                    case "is_importprofile":
                        Is_ImportProfile();
                        break;

                    case "is_importtickets":
                        Is_ImportTickets();
                        break;

                    case "is_importcredits":
                        Is_ImportCredits();
                        break;

                    case "is_importbillorders":
                        Is_ImportBillOrders();
                        break;

                    case "op_processorders":
                        Op_ProcessOrders();
                        break;

                    case "ts_servicetickets":
                        Ts_ServiceTickets();
                        break;

                    case "op_createinvoice":
                        Op_CreateInvoice();
                        break;

                    case "op_printinvoice":
                        Op_PrintInvoice();
                        break;

                    case "ex_exportinvoice":
                        Ex_ExportInvoice();
                        break;

                    case "ex_exportorders":
                        Ex_ExportOrder();
                        break;

                    default:
                        logger.Error(@"Invalid Action " + _action);
                        break;
                }

                // Written after every action that returns normally, including one that stopped
                // early because it had nothing to do or could not open a session.
                logger.Info(@"Running Action " + _action + @" Complete");
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, @"runAction");
            }
        }

        /// <summary>
        /// Reads the COMPANY row with the key literal below once, and caches whether the third
        /// character of its SBUFFER is "L". The cache is set to false before the query, so a failed
        /// read or a missing row leaves the answer false for later calls too, with no retry.
        /// </summary>
        public bool CheckForPocketLineOrders()
        {
            try
            {
                logger.Trace("checkForPocketLineOrders Starting");

                // A cached answer returns before any database access and skips the Info log at the
                // end.
                if (_bUsePocketLineOrders != null)
                    return _bUsePocketLineOrders.GetValueOrDefault();

                _bUsePocketLineOrders = false;

                using (SqlConnection sqlConnection = new SqlConnection(_connection))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = new SqlCommand("select SBUFFER from dbo.COMPANY where KEYFIELD = @keyField", sqlConnection))
                    {
                        // The key is sent as a parameter, so it is compared as a string value.
                        sqlCommand.Parameters.AddWithValue("@keyField", "0328");

                        using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                        {
                            if (sqlReader.Read())
                            {
                                // PadRight(4) makes the string at least four characters long, so
                                // Substring(2, 1) stays in range. "AB" becomes "AB  " and gives
                                // false, and "ABLX" gives true. A NULL SBUFFER makes GetString
                                // throw, which lands in the catch.
                                string sbuffer = sqlReader.GetString(0).PadRight(4);

                                _bUsePocketLineOrders = sbuffer.Substring(2, 1) == "L";
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Returns false without logging the status line. The cached false set above stays
                // in place.
                logger.Fatal(e, @"checkForPocketLineOrders Error");

                return false;
            }

            logger.Info(@"Pocket Line Order Status " + _bUsePocketLineOrders.GetValueOrDefault());

            return _bUsePocketLineOrders.GetValueOrDefault();
        }

        /// <summary>
        /// Counts OODET detail rows joined to valid OOHEAD headers of type L, R or F, and adds type
        /// T only when _bUsePocketLineOrders is true. That field must already be set by
        /// CheckForPocketLineOrders, because null counts as false here. The count is of detail
        /// rows, so one header with three details counts 3. Errors are logged and give 0, which the
        /// caller treats as nothing to import.
        /// </summary>
        public int CheckOrdersToImport()
        {
            int count = 0;

            try
            {
                logger.Trace("checkOrdersToImport Starting");

                using (SqlConnection sqlConnection = new SqlConnection(_connection))
                {
                    sqlConnection.Open();

                    // The optional type T test is joined into the parenthesised OR group, so it
                    // shares the DETAILSVALID condition with the other types.
                    using (SqlCommand sqlCommand = new SqlCommand("SELECT Count(OODET.DETID) AS CountOfDETID " +
                                                                   "FROM dbo.OOHEAD INNER JOIN dbo.OODET ON OOHEAD.HEADID = OODET.HEADID " +
                                                                   " WHERE (OOHEAD.DETAILSVALID = 1) AND (OOHEAD.TYPE = 'L' OR OOHEAD.TYPE = 'R' OR OOHEAD.TYPE = 'F'" +
                                                                   (_bUsePocketLineOrders.GetValueOrDefault() ? " OR OOHEAD.TYPE = 'T'" : "") +
                                                                   ")", sqlConnection))
                    {
                        using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                        {
                            if (sqlReader.Read())
                                count = sqlReader.GetInt32(0);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"checkOrdersToImport Error");
                return 0;
            }

            logger.Info($@"CMAutomate checkOrdersToImport found {count}");

            return count;
        }

        /// <summary>
        /// Imports pending line orders when any are counted, inside one web session.
        /// </summary>
        private void Is_ImportOrders()
        {
            try
            {
                logger.Info(@"CMAutomate Is_ImportOrders Called");

                // Called only for its side effect on _bUsePocketLineOrders, which decides whether
                // type T rows are counted on the next line.
                CheckForPocketLineOrders();

                if (CheckOrdersToImport() > 0)
                {
                    // The company name is passed as the company letter and the company connection
                    // string as the key. The password and parameters arguments are empty literals.
                    SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                    // A failed session has already been logged in CreateWebSession, so the action
                    // just stops.
                    if (SessionID == 0) return;

                    // With _ToPrinter set, the report folder is empty; otherwise reports go to the
                    // company's auto-report folder.
                    ImportValidated importValidated = new ImportValidated(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey) { ReportFolder = _ToPrinter ? "" : _autoReports };

                    var _message = importValidated.IS_ImportLineOrders();

                    // The session is marked inactive before it is deleted, the same order used by
                    // every action and every catch block.
                    ws.activeSession(false);

                    DeleteWebSession();

                    logger.Info(@"CMAutomate Is_ImportOrders " + _message + @" Completed");
                }
                else
                {
                    logger.Info("CMAutomate Is_ImportOrders No order to import");
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CMAutomate Is_ImportOrders Failed");

                // A non-zero SessionID means a session was opened, so it is closed here after the
                // failure. A failure during counting or session creation leaves it 0 on a new
                // instance.
                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Imports every file matching the filename parameter, using the given profile. filename is
        /// required. profile and headoffice default to "", and splitbyseason defaults to true when
        /// absent.
        /// </summary>
        private void Is_ImportProfile()//import order using a profile
        {
            try
            {
                logger.Info(@"CMAutomate Is_ImportProfile Called");

                int i = GetParameterIndex("profile");
                string strProfile = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("filename");
                string strFileName = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("splitbyseason");
                // i == -1 short-circuits, so a missing splitbyseason means true. When it is
                // present, its getBool value decides.
                bool bSplitBySeason = i == -1 || _parameteritems[i].getBool();

                i = GetParameterIndex("headoffice");
                string headoffice = i != -1 ? _parameteritems[i].getString() : "";

                // Only the file name is checked. An empty profile is passed on unchanged.
                if (!string.IsNullOrEmpty(strFileName))
                {
                    SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                    if (SessionID == 0) return;

                    // The file part of filename is used as a search pattern within its directory,
                    // so "in\orders*.csv" imports each matching file in turn under one session. A
                    // bare name with no directory gives an empty directory path, which GetFiles
                    // rejects with an exception that the catch logs. No match means no imports,
                    // and the session is still closed.
                    foreach (string file in Directory.GetFiles(Path.GetDirectoryName(strFileName), Path.GetFileName(strFileName)))
                    {
                        if (!File.Exists(file))
                        {
                            logger.Info(@"CMAutomate Is_ImportProfile Import File not found");
                        }
                        else
                        {
                            // A new ImportValidated is built for each file from the shared
                            // session's values.
                            ImportValidated importValidated = new ImportValidated(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey)
                            {
                                ReportFolder = _ToPrinter ? "" : _autoReports
                            };

                            Console.WriteLine(@"CMAutomate Is_ImportProfile Importing " + file);
                            logger.Info(@"CMAutomate Is_ImportProfile Importing " + file);

                            // Each file gets its own result message in the log. An exception on
                            // one file ends the loop, and the remaining files are not imported.
                            string _message = importValidated.IS_ImportLineOrdersByProfile(strProfile, file, bSplitBySeason, headoffice);
                            logger.Info(@"CMAutomate Is_ImportProfile " + file + " " + _message + @" Completed");
                        }
                    }

                    ws.activeSession(false);
                    DeleteWebSession();

                    logger.Info(@"CMAutomate Is_ImportProfile Completed");
                }
                else
                {
                    logger.Info(@"CMAutomate Is_ImportProfile No Profile or Spread Sheet File specified");
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CMAutomate Is_ImportProfile Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Counts detail rows of valid TYPE 'T' OOHEAD headers, leaving out details whose ERRORMESS
        /// is 'DELETE'. Under standard SQL null handling, a NULL ERRORMESS also fails the &lt;&gt;
        /// test and is not counted. Errors are logged and give 0.
        /// </summary>
        public int CheckTicketsToImport()
        {
            int count = 0;

            try
            {
                logger.Trace("CheckTicketsToImport Starting");

                using (SqlConnection sqlConnection = new SqlConnection(_connection))
                {
                    sqlConnection.Open();

                    const string query = @"SELECT count(*) " +
                                         "FROM dbo.OOHEAD INNER JOIN dbo.OODET ON OOHEAD.HEADID = OODET.HEADID " +
                                         "WHERE (((OOHEAD.TYPE)='T') AND ((OOHEAD.DETAILSVALID)=1)) AND OODET.ERRORMESS <> 'DELETE'";

                    using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                    {
                        using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                        {
                            if (sqlReader.Read())
                                count = sqlReader.GetInt32(0);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CheckTicketsToImport Error");

                return 0;
            }

            logger.Info($@"Check Tickets to Import found {count}");

            return count;
        }

        /// <summary>
        /// Imports service tickets in one web session, unless Pocket Line Orders is on or nothing
        /// is pending.
        /// </summary>
        private void Is_ImportTickets()
        {
            try
            {
                logger.Info(@"CMAutomate Is_ImportTickets Called");

                // When Pocket Line Orders is on, CheckOrdersToImport counts TYPE 'T' rows for the
                // order import, so this action returns without opening a session.
                if (CheckForPocketLineOrders())
                {
                    logger.Info(@"CMAutomate Is_ImportTickets Pocket Line Orders in operation");

                    return;
                }

                if(CheckTicketsToImport()>0)
                {
                    SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                    if (SessionID == 0) return;

                    // This action passes _autoReports whatever _ToPrinter is set to, unlike the
                    // other actions.
                    ImportValidated importValidated =
                        new ImportValidated(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey) { ReportFolder = _autoReports };

                    var _message = importValidated.IS_ImportTickets();

                    ws.activeSession(false);
                    DeleteWebSession();

                    logger.Info(@"CMAutomate Is_ImportTickets " + _message + @" Completed");
                }
                else
                {
                    logger.Info(@"CMAutomate Is_ImportTickets Nothing to import");
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CMAutomate Is_ImportTickets Failed ");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Counts OOHEAD header rows, not details, that are valid and of TYPE 'C'. Errors are
        /// logged and give 0.
        /// </summary>
        public int CheckCreditsToImport()
        {
            int count = 0;

            try
            {
                logger.Trace("CheckCreditsToImport Called");

                using (SqlConnection sqlConnection = new SqlConnection(_connection))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = new SqlCommand(@"Select count(*) from dbo.OOHEAD where DETAILSVALID = 1 and TYPE = 'C'", sqlConnection))
                    {
                        using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                        {
                            if (sqlReader.Read())
                                count = sqlReader.GetInt32(0);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"|checkCreditsToImport error");
                return 0;
            }

            logger.Info(@"Check Credits to Import found " + count);

            return count;
        }

        /// <summary>
        /// Imports credits in one web session when CheckCreditsToImport finds any, following the
        /// same open, import, deactivate and delete order as Is_ImportOrders.
        /// </summary>
        private void Is_ImportCredits()
        {
            try
            {
                logger.Info(@"CMAutomate Is_ImportCredits Called");

                if (CheckCreditsToImport() > 0)
                {
                    SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                    if (SessionID == 0) return;

                    ImportValidated importValidated =
                        new ImportValidated(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey) { ReportFolder = _ToPrinter ? "" : _autoReports };

                    var _message = importValidated.IS_ImportCredits();

                    ws.activeSession(false);

                    DeleteWebSession();

                    logger.Info(@"CMAutomate Is_ImportCredits " + _message + @" Completed");
                }
                else
                {
                    logger.Info(@"CMAutomate Is_ImportCredits Nothing to import");
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CMAutomate Is_ImportCredits Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Makes no pending-row check, so it opens a session whenever creation succeeds and leaves
        /// the work entirely to IS_ImportBillOrders.
        /// </summary>
        private void Is_ImportBillOrders()
        {
            try
            {
                logger.Info(@"CMAutomate Is_ImportBillOrders Called");

                SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                if (SessionID == 0) return;

                ImportValidated importValidated =
                    new ImportValidated(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey) { ReportFolder = _ToPrinter ? "" : _autoReports };

                var _message = importValidated.IS_ImportBillOrders();

                ws.activeSession(false);

                DeleteWebSession();

                logger.Info(@"CMAutomate Is_ImportBillOrders  " + _message + @" Completed");
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CMAutomate Is_ImportBillOrders Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Loads pass-through settings, then returns the UIDs of complete ORDSHEAD orders with
        /// ORD_TYPE D. Orders with status A or W are excluded, as are orders whose broker's SERVICE
        /// is 3; an order with no broker counts as 1 and is kept. The optional arguments narrow the
        /// result further. Exceptions are not caught here and reach the calling action's catch.
        /// </summary>
        public List<int> OP_ReadLineOrdersToProcess(string Season, string ServiceGroup, DateTime DespDate, short? Warehouse, string LoadBy, int? ExportSystem, string proctype)
        {
            // Runs on every call, so the settings are read again for each season in
            // Op_ProcessOrders.
            ReadPassThrough();

            // The list starts with a 0 entry, so a Count of 1 means no order matched;
            // Op_ProcessOrders therefore tests Count > 1. The 0 is passed on to OP_ProcessOrders
            // together with the real UIDs.
            var arr = new List<int> {0};

            using (SqlConnection sqlConnection = new SqlConnection(_connection))
            {
                sqlConnection.Open();

                // Test mode adds top 3 here. The selected UID column is read as an int.
                var query = "select " + (_testmode ? "top 3 " : "") + "oh.UID \r\n" +
                            "from dbo.ORDSHEAD oh \r\n" +
                            "INNER JOIN dbo.qCustomer c on oh.ACCOUNT = c.ACCOUNT \r\n" +
                            "LEFT OUTER JOIN dbo.SEASHEAD s on oh.SEASON = s.SEASON \r\n" +
                            "LEFT OUTER JOIN dbo.PARTCODE p on oh.BROKER = p.PARTCODE \r\n" +
                            "WHERE oh.ORD_TYPE = 'D' AND oh.COMPLETE = 1 AND isnull(p.SERVICE,1) <> 3 AND oh.STATUS <> 'A' AND oh.STATUS <> 'W' ";

                if (!string.IsNullOrEmpty(Season))
                    query += " and oh.SEASON = @Season";

                // "~" is the service-group default used by the actions and means no filter, like
                // null.
                if (ServiceGroup != null && ServiceGroup != "~")
                    query += " and c.SERVICEGROUP = @ServiceGroup";

                // The despatch test is always applied. An order qualifies on this branch when its
                // despatch date, without time, is no later than DespDate plus one day. For a
                // DespDate D, orders dated D+1 or earlier are taken.
                query += "\r\n    and (cast(oh.DESPDATE as Date) <= dateadd(d,1,@DespDate) ";

                // Customer pass-through widens the window. PASSDAYS -1 takes every order of that
                // customer regardless of date. PASSDAYS n > 0 takes orders dated today plus n days
                // or later; for example, PASSDAYS 3 adds orders from three days after the run date
                // onward.
                if (CustPassThrough)
                {
                    query += "\r\n    OR c.PASSDAYS = -1 ";
                    query += "\r\n    OR (c.PASSDAYS > 0 AND cast(oh.DESPDATE as Date) >= cast(DATEADD(d,c.PASSDAYS,getdate()) as Date))";
                }

                // Company pass-through applies only to customers with PASSDAYS 0. It adds orders
                // dated at least PassThroughDays after DespDate; with 14, that is D+14 onward. The
                // day count is written into the SQL text as an integer, not sent as a parameter.
                if (PassThrough)
                {
                    query += $"\r\n    OR (cast(oh.DESPDATE as Date) >= cast(DATEADD(d,{PassThroughDays},@DespDate) as Date) and c.PASSDAYS = 0)";
                }

                // Closes the OR group opened by the despatch test, so every filter added below
                // applies to all branches of it.
                query += ")";

                // Null and -1 both mean no warehouse filter. 0 is a real filter value here, and
                // Op_ProcessOrders passes 0 when no warehouse parameter is given.
                if (Warehouse != null && Warehouse != -1)
                    query += " and oh.WAREHSE = @Warehouse";

                if (!string.IsNullOrEmpty(LoadBy))
                    query += " and oh.LOAD_BY = @LoadBy";

                if (ExportSystem != null && ExportSystem != -1)
                    query += " and c.EXPORTSYS = @ExportSystem";
                if (!string.IsNullOrEmpty(proctype))
                    query += " and oh.PROCTYPE = @ProcType";

                // Each parameter is added under the same condition that put its placeholder into
                // the SQL, so the text and the parameter list stay in step. Change both together.
                using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                {
                    if (!string.IsNullOrEmpty(Season))
                        sqlCommand.Parameters.AddWithValue("@Season", Season);

                    if (ServiceGroup != null && ServiceGroup != "~")
                        sqlCommand.Parameters.AddWithValue("@ServiceGroup", ServiceGroup);

                    // Added unconditionally, because the despatch test above always refers to
                    // @DespDate.
                    sqlCommand.Parameters.AddWithValue("@DespDate", DespDate);

                    if (Warehouse != null && Warehouse != -1)
                        sqlCommand.Parameters.AddWithValue("@Warehouse", Warehouse);

                    if (!string.IsNullOrEmpty(LoadBy))
                        sqlCommand.Parameters.AddWithValue("@LoadBy", LoadBy);

                    if (ExportSystem != null && ExportSystem != -1)
                        sqlCommand.Parameters.AddWithValue("@ExportSystem", ExportSystem);

                    if (!string.IsNullOrEmpty(proctype))
                        sqlCommand.Parameters.AddWithValue("@ProcType", proctype);

                    using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            arr.Add(sqlReader.GetInt32(0));
                        }
                    }
                }
            }

            // The logged count includes the leading 0 entry.
            logger.Info($@"OP_ReadLineOrdersToProcess {arr.Count}");

            return arr;
        }


        /// <summary>
        /// Simpler reader that returns the same 0-seeded list, with no pass-through, broker or
        /// status filters. It joins qCustomer as cu. The despatch test is added only when
        /// DespDate's year is after 1905, so a date in year 1900 disables it. Its log line uses the
        /// same text as OP_ReadLineOrdersToProcess.
        /// </summary>
        public List<int> OP_ReadLineOrdersToProcessOld(string Season, string ServiceGroup, DateTime DespDate, short? Warehouse, string LoadBy)
        {
            var arr = new List<int> { 0 };

            using (SqlConnection sqlConnection = new SqlConnection(_connection))
            {
                sqlConnection.Open();

                var query = "select " + (_testmode ? "top 3 " : "") + "oh.UID";

                query += " from dbo.ORDSHEAD oh inner join dbo.qCustomer cu on oh.ACCOUNT = cu.ACCOUNT ";

                query += "where oh.ORD_TYPE = 'D' and oh.COMPLETE = 1";

                if (!string.IsNullOrEmpty(Season))
                    query += " and oh.SEASON = @Season";

                if (ServiceGroup != null && ServiceGroup != "~")
                    query += " and cu.SERVICEGROUP = @ServiceGroup";

                // The year test here and the one that adds @DespDate below must match, or the
                // query would refer to a parameter that was never supplied.
                if (DespDate.Year > 1905)
                    query += " and oh.DESPDATE <= dateadd(d,1,@DespDate)";

                if (Warehouse != null && Warehouse != -1)
                    query += " and oh.WAREHSE = @Warehouse";

                if (!string.IsNullOrEmpty(LoadBy))
                    query += " and oh.LOAD_BY = @LoadBy";

                using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                {
                    if (!string.IsNullOrEmpty(Season))
                        sqlCommand.Parameters.AddWithValue("@Season", Season);

                    if (ServiceGroup != null && ServiceGroup != "~")
                        sqlCommand.Parameters.AddWithValue("@ServiceGroup", ServiceGroup);

                    if (DespDate.Year > 1905)
                        sqlCommand.Parameters.AddWithValue("@DespDate", DespDate);

                    if (Warehouse != null && Warehouse != -1)
                        sqlCommand.Parameters.AddWithValue("@Warehouse", Warehouse);

                    if (!string.IsNullOrEmpty(LoadBy))
                        sqlCommand.Parameters.AddWithValue("@LoadBy", LoadBy);

                    using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            arr.Add(sqlReader.GetInt32(0));
                        }
                    }
                }
            }

            logger.Info($@"OP_ReadLineOrdersToProcess {arr.Count}");

            return arr;
        }

        /// <summary>
        /// Reads the filters, opens one session, then processes line orders season by season. A
        /// season parameter limits the run to that season; otherwise every season in SEASHEAD is
        /// run, in sort order. Defaults are no season, service group "~" (no filter), today's date,
        /// warehouse 0, no load-by, process mode "B", and no export system or process type.
        /// </summary>
        private void Op_ProcessOrders()
        {
            try
            {
                logger.Info(@"CMAutomate Op_ProcessOrders Called");

                int i = GetParameterIndex("season");
                string season = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("servicegroup");
                string serviceGroup = i != -1 ? _parameteritems[i].getString() : "~";

                i = GetParameterIndex("despatchdate");
                DateTime despatchDate = i != -1 ? _parameteritems[i].getDateTime() : DateTime.Today;

                i = GetParameterIndex("warehouse");
                // A missing warehouse gives 0, which the reader treats as a filter on warehouse 0.
                // Only null or -1 leave warehouses unfiltered.
                short? warehouse = i != -1 ? _parameteritems[i].getInt16() : 0;

                i = GetParameterIndex("loadby");
                string loadby = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("processmode");
                string processmode = i != -1 ? _parameteritems[i].getString() : "B";

                i = GetParameterIndex("exportsys");
                // A missing exportsys is null, which leaves the export-system filter out of the
                // query.
                int? exportsys = i != -1 ? _parameteritems[i].getint() : null;

                i = GetParameterIndex("processtype");
                string processtype = i != -1 ? _parameteritems[i].getString() : null;

                // The session is opened before any order is read, so it is created and deleted
                // even when no season has work.
                SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                if (SessionID == 0) return;

                List<string> seasons;

                if (!string.IsNullOrEmpty(season))
                {
                    seasons = new List<string>();

                    seasons.Add(season);
                }
                else
                {
                    // An empty season table gives an empty list, and the loop below then does
                    // nothing before the session is closed.
                    seasons = Readseasons();
                }

                foreach (var seas in seasons)
                {
                    logger.Info(@"CMAutomate Op_ProcessOrders running for " + seas);

                    var LineOrdersToProcess = OP_ReadLineOrdersToProcess(seas, serviceGroup, despatchDate, warehouse, loadby, exportsys, processtype);

                    // Count > 1, not > 0, because the reader's list always holds the leading 0
                    // entry.
                    if (LineOrdersToProcess.Count > 1)
                    {
                        ProcessOrders processOrders = new ProcessOrders(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey)
                        {
                            ReportFolder = _ToPrinter ? "" : _autoReports
                        };

                        // processmode can only be null here if getString returned null for a
                        // parameter that was present; it then falls back to "B".
                        if (processmode == null) processmode = "B";

                        var message = processOrders.OP_ProcessOrders(LineOrdersToProcess.ToArray(), processmode, seas);

                        logger.Info(@"CMAutomate Op_ProcessOrders " + message);
                    }
                    else
                    {
                        logger.Info(@"CMAutomate Op_ProcessOrders Nothing to Process " + seas);
                    }
                }

                ws.activeSession(false);

                DeleteWebSession();

                logger.Info(@"CMAutomate Op_ProcessOrders Completed");
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CMAutomate Op_ProcessOrders Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Returns BACKHEAD DISPLAY values, not UIDs, in a list that starts with a 0 entry like the
        /// line-order reader. It takes status S and, unless incBackLog is exactly false, status B
        /// as well. The warehouse filter uses the customer's WAREHSE. The despatch test has no
        /// extra day and is skipped for years up to 1905. A minTickets of null or 0 skips the
        /// TICKETS threshold.
        /// </summary>
        public List<int> TS_ReadTicketsToService(string Season, string ServiceGroup, DateTime DespDate, short? Warehouse, bool? incBackLog, string LoadBy, int? minTickets)
        {
            var arr = new List<int> { 0 };

            using (SqlConnection sqlConnection = new SqlConnection(_connection))
            {
                sqlConnection.Open();

                var query = "select " + (_testmode ? "top 3 " : "") + "bh.DISPLAY";

                query += " from dbo.BACKHEAD bh inner join dbo.qCUSTOMER cu on bh.ACCOUNT = cu.ACCOUNT";

                // A null incBackLog takes the else branch and so includes backlog rows.
                // Ts_ServiceTickets always passes a value.
                if (incBackLog != null && incBackLog == false)
                    query += " where bh.STATUS = 'S'";
                else
                    query += " where bh.STATUS in ('S','B')";

                if (!string.IsNullOrEmpty(Season))
                    query += " and bh.SEASON = @Season";

                if (ServiceGroup != null && ServiceGroup != "~")
                    query += " and cu.SERVICEGROUP = @ServiceGroup";

                if (DespDate.Year > 1905)
                    query += " and bh.DESPDATE <= @DespDate";

                if (Warehouse != null && Warehouse != -1)
                    query += " and cu.WAREHSE = @Warehouse";

                if (!string.IsNullOrEmpty(LoadBy))
                    query += " and bh.LOAD_BY = @LoadBy";

                if (minTickets != null && minTickets != 0)
                    query += " and bh.TICKETS >= @minTickets";

                using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                {
                    if (!string.IsNullOrEmpty(Season))
                        sqlCommand.Parameters.AddWithValue("@Season", Season);

                    if (ServiceGroup != null && ServiceGroup != "~")
                        sqlCommand.Parameters.AddWithValue("@ServiceGroup", ServiceGroup);

                    if (DespDate.Year > 1905)
                        sqlCommand.Parameters.AddWithValue("@DespDate", DespDate);

                    if (Warehouse != null && Warehouse != -1)
                        sqlCommand.Parameters.AddWithValue("@Warehouse", Warehouse);

                    if (!string.IsNullOrEmpty(LoadBy))
                        sqlCommand.Parameters.AddWithValue("@LoadBy", LoadBy);

                    if (minTickets != null && minTickets != 0)
                        sqlCommand.Parameters.AddWithValue("@minTickets", minTickets);

                    using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            // DISPLAY is read as an int, so a non-integer column type would throw
                            // here and fail the whole action.
                            arr.Add(sqlReader.GetInt32(0));
                        }
                    }
                }
            }

            logger.Info($@"TS_ReadTicketsToService {arr.Count}");

            return arr;
        }

        /// <summary>
        /// Returns all SEASHEAD season codes in sort order. A NULL season makes GetString throw,
        /// and the exception reaches the calling action's catch.
        /// </summary>
        private List<string> Readseasons()
        {
            var arr = new List<string>();

            using (SqlConnection sqlConnection = new SqlConnection(_connection))
            {
                sqlConnection.Open();

                var query = "select se.SEASON from dbo.SEASHEAD se order by se.SEASON";

                using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                {
                    using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            var season = sqlReader.GetString(0);

                            arr.Add(season);
                        }
                    }
                }
            }

            return arr;
        }

        /// <summary>
        /// Reads SBUFFER and DBUFFER from the COMPANY row with the key literal below. DBUFFER
        /// becomes PassThroughDays. A first SBUFFER character of "Y" turns PassThrough on, and a
        /// third character of "Y" turns CustPassThrough on.
        /// </summary>
        private void ReadPassThrough()
        {
            using (SqlConnection sqlConnection = new SqlConnection(_connection))
            {
                sqlConnection.Open();

                var query = "select SBUFFER, DBUFFER from dbo.COMPANY where KEYFIELD = '0105'";

                using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                {
                    using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            var pth = sqlReader.GetString(0);

                            // Read before the SBUFFER checks. A NULL DBUFFER makes GetInt32 throw,
                            // and OP_ReadLineOrdersToProcess does not catch it.
                            PassThroughDays = sqlReader.GetInt32(1);

                            // The length checks keep Substring in range. "Y" sets only PassThrough
                            // and leaves CustPassThrough at its earlier value, while "YNY" turns
                            // both on.
                            if (pth.Length > 0) PassThrough = pth.Substring(0, 1) == "Y";
                            if (pth.Length > 2) CustPassThrough = pth.Substring(2, 1) == "Y";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same season loop as Op_ProcessOrders, but it reads tickets with TS_ReadTicketsToService
        /// and passes the filter values on to TS_ServiceTickets as well. Defaults are no season,
        /// service group "~", today's date, warehouse 0, no load-by, no backlog and no minimum
        /// ticket count.
        /// </summary>
        private void Ts_ServiceTickets()
        {
            try
            {
                logger.Info(@"CMAutomate Ts_ServiceTickets Called");

                int i = GetParameterIndex("season");
                string season = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("servicegroup");
                string serviceGroup = i != -1 ? _parameteritems[i].getString() : "~";

                i = GetParameterIndex("despatchdate");
                DateTime despatchDate = i != -1 ? _parameteritems[i].getDateTime() : DateTime.Today;

                i = GetParameterIndex("warehouse");
                short? warehouse = i != -1 ? _parameteritems[i].getInt16() : 0;

                i = GetParameterIndex("loadby");
                string loadby = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("incbacklog");
                // With the default false, only status S tickets are read unless incbacklog is
                // given. Both branches give a value, so incBackLog.Value below has one.
                bool? incBackLog = i != -1 ? _parameteritems[i].getBool() : false;

                i = GetParameterIndex("mintickets");
                // 0 means no TICKETS threshold in the reader.
                int? minTickets = i != -1 ? _parameteritems[i].getint() : 0;

                SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                if (SessionID == 0) return;

                List<string> seasons;

                if (!string.IsNullOrEmpty(season))
                {
                    seasons = new List<string>();

                    seasons.Add(season);
                }
                else
                {
                    seasons = Readseasons();
                }

                foreach (var seas in seasons)
                {
                    logger.Info(@"CMAutomate Ts_ServiceTickets running for " + seas);

                    var OrdersToService = TS_ReadTicketsToService(seas, serviceGroup, despatchDate, warehouse, incBackLog, loadby, minTickets);

                    // Count > 1 for the same reason as in Op_ProcessOrders: the list starts with
                    // 0.
                    if (OrdersToService.Count > 1)
                    {
                        ProcessOrders processOrders = new ProcessOrders(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey)
                        {
                            ReportFolder = _ToPrinter ? "" : _autoReports
                        };

                        // A null service group becomes "". A null warehouse or minTickets becomes
                        // 0, and minTickets is narrowed to short for the call.
                        var message = processOrders.TS_ServiceTickets(OrdersToService.ToArray(), seas, warehouse.GetValueOrDefault(), 
                                                                      (short)minTickets.GetValueOrDefault(), serviceGroup ?? "", incBackLog.Value, 
                                                                      despatchDate);

                        logger.Info(@"CMAutomate Ts_ServiceTickets " + message);
                    }
                    else
                    {
                        logger.Info(@"CMAutomate Ts_ServiceTickets Nothing to Process " + seas);
                    }
                }

                ws.activeSession(false);

                DeleteWebSession();

                logger.Info(@"CMAutomate Ts_ServiceTickets Completed");
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CMAutomate Ts_ServiceTickets Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Returns UIDs of confirmed BILLHEAD rows with PROCTYPE 'I'. Unlike the line-order
        /// readers, the list has no leading 0, so the caller tests Count &gt; 0. An OrderNum of 0
        /// or null skips the order filter. coninv "Y" keeps only ORD_TYPE 'I', "N" excludes it, and
        /// any other value, null included, applies neither. Exceptions reach the calling action.
        /// </summary>
        public List<int> OP_ReadOrdersToInvoice(string Season, string ServiceGroup, DateTime InvDate, short? Warehouse, string LoadBy, int? OrderNum, int? ExportSystem, string coninv)
        {
            var arr = new List<int>();

            using (SqlConnection sqlConnection = new SqlConnection(_connection))
            {
                sqlConnection.Open();

                var query = "select " + (_testmode ? "top 3 " : "") + "oh.UID";

                query += " from dbo.BILLHEAD oh inner join dbo.qCustomer cu on oh.ACCOUNT = cu.ACCOUNT";
                query += " where oh.ISCONF = 1";
                query += " and oh.PROCTYPE = 'I'";

                if (OrderNum != null && OrderNum != 0)
                    query += " and oh.OrderNum = @OrderNum";

                if (!string.IsNullOrEmpty(Season))
                    query += " and oh.SEASON = @Season";

                if (ServiceGroup != null && ServiceGroup != "~")
                    query += " and cu.SERVICEGROUP = @ServiceGroup";

                // Takes invoice dates up to one day after InvDate. A year of 1905 or earlier skips
                // the test, and with it the @InvDate parameter below.
                if (InvDate.Year > 1905)
                    query += " and oh.INVOICEDATE <= dateadd(d,1,@InvDate)";

                if (Warehouse != null && Warehouse != -1)
                    query += " and oh.WAREHSE = @Warehouse";

                if (!string.IsNullOrEmpty(LoadBy))
                    query += " and oh.LOAD_BY = @LoadBy";

                if (ExportSystem != null && ExportSystem != -1)
                    query += " and cu.EXPORTSYS = @ExportSystem";

                // The ORD_TYPE tests use literals, so no parameter is added for coninv.
                if (coninv == "Y")
                    query += " and oh.ORD_TYPE = 'I'";

                if (coninv == "N")
                    query += " and oh.ORD_TYPE <> 'I'";

                using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                {
                    if (OrderNum != null && OrderNum != 0)
                        sqlCommand.Parameters.AddWithValue("@OrderNum", OrderNum);

                    if (!string.IsNullOrEmpty(Season))
                        sqlCommand.Parameters.AddWithValue("@Season", Season);

                    if (ServiceGroup != null && ServiceGroup != "~")
                        sqlCommand.Parameters.AddWithValue("@ServiceGroup", ServiceGroup);

                    if (InvDate.Year > 1905)
                        sqlCommand.Parameters.AddWithValue("@InvDate", InvDate);

                    if (Warehouse != null && Warehouse != -1)
                        sqlCommand.Parameters.AddWithValue("@Warehouse", Warehouse);

                    if (!string.IsNullOrEmpty(LoadBy))
                        sqlCommand.Parameters.AddWithValue("@LoadBy", LoadBy);

                    if (ExportSystem != null && ExportSystem != -1)
                        sqlCommand.Parameters.AddWithValue("@ExportSystem", ExportSystem);

                    using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            arr.Add(sqlReader.GetInt32(0));
                        }
                    }
                }
            }

            return arr;
        }

        /// <summary>
        /// Opens one session and creates invoices for every BILLHEAD row the reader returns, with
        /// no season loop. Defaults are no season, service group "~", warehouse 0, no load-by,
        /// order number 0 (all orders), and no export system or consigninv filter.
        /// </summary>
        private void Op_CreateInvoice()
        {
            try
            {
                logger.Info(@"CMAutomate Op_CreateInvoice Called");

                int i = GetParameterIndex("season");
                string season = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("servicegroup");
                string serviceGroup = i != -1 ? _parameteritems[i].getString() : "~";

                i = GetParameterIndex("invoicedate");
                // Without an invoicedate parameter the date falls in year 1900, which is not after
                // 1905, so no invoice-date filter is applied.
                DateTime invoicedate = i != -1 ? _parameteritems[i].getDateTime() : new DateTime(1900, 1, 1);

                i = GetParameterIndex("warehouse");
                // As in the other actions, a missing warehouse gives 0, which the reader treats as
                // a filter value.
                short? warehouse = i != -1 ? _parameteritems[i].getInt16() : 0;

                i = GetParameterIndex("loadby");
                string loadby = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("ordernum");
                int? ordernum = i != -1 ? _parameteritems[i].getint() : 0;

                i = GetParameterIndex("exportsys");
                int? exportsys = i != -1 ? _parameteritems[i].getint() : null;

                i = GetParameterIndex("consigninv");
                string consigninv = i != -1 ? _parameteritems[i].getString() : null;

                SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                if (SessionID == 0) return;

                List<int> OrdersToInvoice = OP_ReadOrdersToInvoice(season, serviceGroup, invoicedate, warehouse, loadby, ordernum, exportsys, consigninv);

                if (OrdersToInvoice.Count > 0)
                {
                    ProcessOrders processOrders = new ProcessOrders(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey)
                    {
                        ReportFolder = _ToPrinter ? "" : _autoReports
                    };

                    var message = processOrders.OP_CreateInvoices(OrdersToInvoice.ToArray());

                    logger.Info(@"CMAutomate Op_CreateInvoice " + message);
                }
                else
                {
                    logger.Info(@"CMAutomate Op_CreateInvoice Nothing to Process");
                }

                // Reached whether or not there was anything to invoice, so the session is closed
                // in both cases.
                ws.activeSession(false);

                DeleteWebSession();

                logger.Info(@"CMAutomate Op_CreateInvoice Completed");
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"CMAutomate Op_CreateInvoice Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Returns invoice UIDs from INVHHEAD rows that are not in use and have the given TRANTYPE.
        /// Only the first column, ih.UID, goes into the list. An InvoiceNum of null becomes 0, and
        /// 0 means no invoice-number filter. Exceptions reach the calling action.
        /// </summary>
        public List<int> OP_ReadOrdersPrintInvoices(string Season, string ServiceGroup, string TranType, string PrintType, int? InvoiceNum, int? ExportSystem, string coninv)
        {
            var arr = new List<int>();

            using (SqlConnection sqlConnection = new SqlConnection(_connection))
            {
                sqlConnection.Open();

                var query = "select " + (_testmode ? "top 3 " : "") + "ih.UID, ihd.UID";

                // The outer join keeps invoices with no INDHHEAD row unless the PRINTED test below
                // is added.
                query += " from dbo.INVHHEAD ih inner join dbo.qCustomer cu on ih.ACCOUNT = cu.ACCOUNT left outer join dbo.INDHHEAD ihd on ih.uid = ihd.invuid ";

                if (InvoiceNum == null)
                    InvoiceNum = 0;

                query += " where ih.TRANTYPE = @TranType and ih.IN_USE = 0";

                // PrintType "N" keeps only rows whose INDHHEAD PRINTED is 0. An invoice with no
                // INDHHEAD row has PRINTED NULL and fails that test. Any other PrintType skips the
                // test.
                if (PrintType == "N")
                    query += " and ihd.PRINTED = 0";

                if (InvoiceNum != 0)
                    query += " and ih.INVNUMBR = @InvoiceNum";

                if (!string.IsNullOrEmpty(Season))
                    query += " and ih.SEASON = @Season";

                if (ServiceGroup != null && ServiceGroup != "~")
                    query += " and cu.SERVICEGROUP = @ServiceGroup";

                if (ExportSystem != null && ExportSystem != -1)
                    query += " and cu.EXPORTSYS = @ExportSystem";

                if (coninv == "Y")
                    query += " and ih.ORD_TYPE = 'I'";

                if (coninv == "N")
                    query += " and ih.ORD_TYPE <> 'I'";

                using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                {
                    // Added unconditionally, because the WHERE clause always refers to @TranType.
                    sqlCommand.Parameters.AddWithValue("@TranType", TranType);

                    if (InvoiceNum != 0)
                        sqlCommand.Parameters.AddWithValue("@InvoiceNum", InvoiceNum);

                    if (!string.IsNullOrEmpty(Season))
                        sqlCommand.Parameters.AddWithValue("@Season", Season);

                    if (ServiceGroup != null && ServiceGroup != "~")
                        sqlCommand.Parameters.AddWithValue("@ServiceGroup", ServiceGroup);

                    if (ExportSystem != null && ExportSystem != -1)
                        sqlCommand.Parameters.AddWithValue("@ExportSystem", ExportSystem);

                    using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            arr.Add(sqlReader.GetInt32(0));
                        }
                    }
                }
            }

            return arr;
        }

        /// <summary>
        /// Opens one session and prints the invoices the reader returns, passing the season, report
        /// name, transaction type and true to OP_PrintInvoices. Defaults are trantype "I",
        /// printtype "N" (unprinted only), invoicenum 0 (any invoice), service group "~", and no
        /// season, export system or consigninv filter.
        /// </summary>
        private void Op_PrintInvoice()
        {
            try
            {
                logger.Info(@"CMAutomate Op_PrintInvoice Called");

                int i = GetParameterIndex("season");
                string season = i != -1 ? _parameteritems[i].getString() : "";

                i = GetParameterIndex("servicegroup");
                string serviceGroup = i != -1 ? _parameteritems[i].getString() : "~";

                i = GetParameterIndex("invoicenum");
                int? invoicenum = i != -1 ? _parameteritems[i].getint() : 0;

                i = GetParameterIndex("trantype");
                string trantype = i != -1 ? _parameteritems[i].getString() : "I";

                i = GetParameterIndex("printtype");
                string printtype = i != -1 ? _parameteritems[i].getString() : "N";

                i = GetParameterIndex("exportsys");
                int? exportsys = i != -1 ? _parameteritems[i].getint() : null;

                i = GetParameterIndex("reportname");
                string reportname = i != -1 ? _parameteritems[i].getString() : "";

                // A reportname that is present but null from getString is turned into "" before
                // being passed on.
                if (reportname == null) reportname = "";

                i = GetParameterIndex("consigninv");
                string consigninv = i != -1 ? _parameteritems[i].getString() : null;

                SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                if (SessionID == 0) return;

                List<int> OrdersToProcess = OP_ReadOrdersPrintInvoices(season, serviceGroup, trantype, printtype, invoicenum, exportsys, consigninv);

                if (OrdersToProcess.Count > 0)
                {
                    ProcessOrders processOrders = new ProcessOrders(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey)
                    {
                        ReportFolder = _ToPrinter ? "" : _autoReports
                    };

                    var message = processOrders.OP_PrintInvoices(OrdersToProcess.ToArray(), season, reportname, trantype, true);

                    logger.Info(@"CMAutomate Op_PrintInvoice " + message);
                }
                else
                {
                    logger.Info(@"CMAutomate Op_PrintInvoice Nothing to Print");
                }

                ws.activeSession(false);

                DeleteWebSession();

                logger.Info(@"CMAutomate Op_PrintInvoice Completed");
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, @"CMAutomate Op_PrintInvoice Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Unlike the print reader, this one uses an inner join, so only invoices with an INDHHEAD
        /// row are returned. A non-zero InvoiceNum selects that invoice alone and skips every other
        /// filter, EXPORTED included. Otherwise only unexported rows are taken, and only printed
        /// ones unless incnonprinted is set. Errors are logged and return null.
        /// </summary>
        public List<int> EX_ExportInvoices(string TranType, int? InvoiceNum, bool incnonprinted, string ServiceGroup, int? ExportSystem, string coninv)
        {
            try
            {
                var OrdersToProcess = new List<int>();

                using (SqlConnection sqlConnection = new SqlConnection(_connection))
                {
                    sqlConnection.Open();

                    var query = "select " + (_testmode ? "top 3 " : "") + "ih.UID, ihd.UID";

                    query += " from dbo.INVHHEAD ih inner join dbo.qCustomer cu on ih.ACCOUNT = cu.ACCOUNT inner join dbo.INDHHEAD ihd on ih.uid = ihd.invuid ";

                    // Null is turned into 0 so that the two != 0 tests below choose the same
                    // branch.
                    if (InvoiceNum == null) InvoiceNum = 0;

                    query += " where ih.TRANTYPE = @TranType and ih.IN_USE = 0";

                    if (InvoiceNum != 0)
                    {
                        query += " and ih.INVNUMBR = @InvoiceNum";
                    }
                    else
                    {
                        query += " and ihd.EXPORTED = 0";

                        if (!incnonprinted)
                            query += " and ihd.PRINTED = 1";

                        if (ServiceGroup != null && ServiceGroup != "~")
                            query += " and cu.SERVICEGROUP = @ServiceGroup";

                        if (ExportSystem != null && ExportSystem != -1)
                            query += " and cu.EXPORTSYS = @ExportSystem";

                        if (coninv == "Y")
                            query += " and ih.ORD_TYPE = 'I'";

                        if (coninv == "N")
                            query += " and ih.ORD_TYPE <> 'I'";
                    }

                    using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                    {
                        sqlCommand.Parameters.AddWithValue("@TranType", TranType);

                        // Parameters are added on the same branches that put their placeholders
                        // into the query, so with an invoice number set, the service-group and
                        // export-system values are not sent.
                        if (InvoiceNum != 0)
                        {
                            sqlCommand.Parameters.AddWithValue("@InvoiceNum", InvoiceNum);
                        }
                        else
                        {
                            if (ServiceGroup != null && ServiceGroup != "~")
                                sqlCommand.Parameters.AddWithValue("@ServiceGroup", ServiceGroup);

                            if (ExportSystem != null && ExportSystem != -1)
                                sqlCommand.Parameters.AddWithValue("@ExportSystem", ExportSystem);
                        }

                        using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                        {
                            while (sqlReader.Read())
                            {
                                OrdersToProcess.Add(sqlReader.GetInt32(0));
                            }
                        }
                    }
                }

                logger.Info($@"EX_ExportInvoices {OrdersToProcess.Count}");

                return OrdersToProcess;
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"EX_ExportInvoices Error");

                return null;
            }
        }

        /// <summary>
        /// sql, ignorezero and incnonprinted are false unless given. The chosen values are echoed
        /// to the console before a session is opened. callSQL and ignorezero are only passed
        /// through to ProcessOrders.EX_ExportInvoices.
        /// </summary>
        private void Ex_ExportInvoice()
        {
            try
            {
                logger.Info(@"CMAutomate ex_exportinvoice Called");

                int i = GetParameterIndex("invoicenum");
                int? invoicenum = i != -1 ? _parameteritems[i].getint() : 0;

                i = GetParameterIndex("trantype");
                string trantype = i != -1 ? _parameteritems[i].getString() : "I";

                i = GetParameterIndex("sql");
                bool callSQL = i != -1 && _parameteritems[i].getBool();

                i = GetParameterIndex("ignorezero");
                bool ignorezero = i != -1 && _parameteritems[i].getBool();

                i = GetParameterIndex("incnonprinted");
                bool incnonprinted = i != -1 && _parameteritems[i].getBool();

                i = GetParameterIndex("servicegroup");
                string serviceGroup = i != -1 ? _parameteritems[i].getString() : "~";

                i = GetParameterIndex("exportsys");
                int? exportsys = i != -1 ? _parameteritems[i].getint() : null;

                i = GetParameterIndex("consigninv");
                string consigninv = i != -1 ? _parameteritems[i].getString() : null;

                Console.WriteLine($@"Export Invoice: InvNo={invoicenum} TranType={trantype} callSQL={callSQL} ignorezero={ignorezero} ExportSystem={exportsys} ServiceGroup={serviceGroup} consigninv={consigninv}");

                SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                if (SessionID == 0) return;

                List<int> OrdersToProcess = EX_ExportInvoices(trantype, invoicenum, incnonprinted, serviceGroup, exportsys, consigninv);

                // A null list from a failed read makes ?.Count null, and null > 0 is false, so
                // that case is logged as nothing to export and the session is still closed.
                if (OrdersToProcess?.Count > 0)
                {
                    logger.Info(@"CMAutomate ex_exportinvoice Exporting");

                    ProcessOrders processOrders = new ProcessOrders(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey)
                    {
                        ReportFolder = _ToPrinter ? "" : _autoReports
                    };

                    var message = processOrders.EX_ExportInvoices(OrdersToProcess.ToArray(), trantype, callSQL, ignorezero);

                    logger.Info(@"CMAutomate ex_exportinvoice " + message);
                }
                else
                {
                    logger.Info(@"CMAutomate ex_exportinvoice Nothing to Export");
                }

                ws.activeSession(false);

                DeleteWebSession();

                logger.Info(@"CMAutomate ex_exportinvoice Completed");
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, @"CMAutomate ex_exportinvoice Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }

        /// <summary>
        /// Returns BILLHEAD UIDs of rows not in use, ordered by ORDERNUM. qCustomer is joined only
        /// when a service-group or export-system filter needs its columns. released "Y" and "N"
        /// select RELEASED 1 and 0; any other value, null included, leaves the test out. A null or
        /// 0 OrderNum skips the order filter. Errors are logged and return null.
        /// </summary>
        public List<int> EX_ExportOrders(int? OrderNum, string ServiceGroup, int? ExportSystem, string coninv, short? Warehouse, string released, string proctype, string LoadBy)
        {
            try
            {
                var OrdersToProcess = new List<int>();

                using (SqlConnection sqlConnection = new SqlConnection(_connection))
                {
                    sqlConnection.Open();

                    var query = "select " + (_testmode ? "top 3 " : "") + "bh.UID";

                    query += " from dbo.BILLHEAD bh";

                    // This condition must cover every filter that uses cu, or the query would
                    // refer to an alias that was never joined.
                    if ((ServiceGroup != null && ServiceGroup != "~") || (ExportSystem != null && ExportSystem != -1))
                        query += " inner join dbo.qCustomer cu on bh.ACCOUNT = cu.ACCOUNT";

                    query += " where bh.IN_USE = 0";

                    if (ServiceGroup != null && ServiceGroup != "~")
                        query += " and cu.SERVICEGROUP = @ServiceGroup";

                    if (OrderNum == null)
                        OrderNum = 0;

                    if (OrderNum != 0)
                        query += " and bh.ORDERNUM = @OrderNum";

                    if (ExportSystem != null && ExportSystem != -1)
                        query += " and cu.EXPORTSYS = @ExportSystem";

                    if (Warehouse != null && Warehouse != -1)
                        query += " and bh.WAREHSE = @Warehouse";

                    if (coninv == "Y")
                        query += " and bh.ORD_TYPE = 'I'";

                    if (coninv == "N")
                        query += " and bh.ORD_TYPE <> 'I'";

                    if (released == "Y")
                        query += " and bh.RELEASED = 1";

                    if (released == "N")
                        query += " and bh.RELEASED = 0";

                    if (!string.IsNullOrEmpty(proctype))
                        query += " and bh.PROCTYPE = @ProcType";

                    if (!string.IsNullOrEmpty(LoadBy))
                        query += " and bh.LOAD_BY = @LoadBy";

                    // The ORDER BY is appended last, after every WHERE condition.
                    query += " order by bh.ORDERNUM";

                    using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                    {
                        if (OrderNum != 0)
                            sqlCommand.Parameters.AddWithValue("@OrderNum", OrderNum);

                        if (ServiceGroup != null && ServiceGroup != "~")
                            sqlCommand.Parameters.AddWithValue("@ServiceGroup", ServiceGroup);

                        if (ExportSystem != null && ExportSystem != -1)
                            sqlCommand.Parameters.AddWithValue("@ExportSystem", ExportSystem);

                        if (Warehouse != null && Warehouse != -1)
                            sqlCommand.Parameters.AddWithValue("@Warehouse", Warehouse);

                        if (!string.IsNullOrEmpty(proctype))
                            sqlCommand.Parameters.AddWithValue("@ProcType", proctype);

                        if (!string.IsNullOrEmpty(LoadBy))
                            sqlCommand.Parameters.AddWithValue("@LoadBy", LoadBy);

                        using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                        {
                            while (sqlReader.Read())
                            {
                                OrdersToProcess.Add(sqlReader.GetInt32(0));
                            }
                        }
                    }
                }

                logger.Info($@"EX_ExportOrders {OrdersToProcess.Count}");

                return OrdersToProcess;
            }
            catch (Exception e)
            {
                logger.Fatal(e, @"EX_ExportOrders Error");

                return null;
            }
        }

        /// <summary>
        /// Opens one session and exports the BILLHEAD rows the reader returns. Unlike the other
        /// actions, a missing warehouse gives null here, so no warehouse filter is applied by
        /// default. Defaults are order number 0 (all), service group "~", no load-by, and no export
        /// system, consigninv, process type or released filter.
        /// </summary>
        private void Ex_ExportOrder()
        {
            try
            {
                logger.Info(@"CMAutomate ex_exportorders Called");

                int i = GetParameterIndex("ordernum");
                int? ordernum = i != -1 ? _parameteritems[i].getint() : 0;

                i = GetParameterIndex("servicegroup");
                string serviceGroup = i != -1 ? _parameteritems[i].getString() : "~";

                i = GetParameterIndex("exportsys");
                int? exportsys = i != -1 ? _parameteritems[i].getint() : null;

                i = GetParameterIndex("consigninv");
                string consigninv = i != -1 ? _parameteritems[i].getString() : null;

                i = GetParameterIndex("processtype");
                string processtype = i != -1 ? _parameteritems[i].getString() : null;

                i = GetParameterIndex("warehouse");
                short? warehouse = i != -1 ? _parameteritems[i].getInt16() : null;

                i = GetParameterIndex("released");
                string released = i != -1 ? _parameteritems[i].getString() : null;

                i = GetParameterIndex("loadby");
                string loadby = i != -1 ? _parameteritems[i].getString() : "";

                // All chosen filter values are logged at Info before the session is opened, so a
                // run that later fails can be matched to its settings.
                logger.Info($@"Export Orders: OrderNo={ordernum} ServiceGroup={serviceGroup}, ExportSystem={exportsys}, coninv={consigninv}, "
                            + $@"Warehouse={warehouse}, released={released}, proctype={processtype}, LoadBy={loadby}");

                SessionID = CreateWebSession(_UserName, "", _company, _connection, "CMAutomate", "", out guid);

                if (SessionID == 0) return;

                List<int> OrdersToProcess = EX_ExportOrders(ordernum, serviceGroup, exportsys, consigninv, warehouse, released, processtype, loadby);

                // As in Ex_ExportInvoice, a null list from a failed read counts as nothing to
                // export, and the session is still closed below.
                if (OrdersToProcess?.Count > 0)
                {
                    ProcessOrders processOrders = new ProcessOrders(ws.SystemKey, ws.Operator, ws.UID, ws.CompanyLetter, ws.CompanyKey)
                    {
                        ReportFolder = _ToPrinter ? "" : _autoReports
                    };

                    var message = processOrders.EX_ExportOrders(OrdersToProcess.ToArray());

                    logger.Info(@"CMAutomate ex_exportorders " + message);
                }
                else
                {
                    logger.Info(@"CMAutomate ex_exportorders Nothing to Export");
                }

                ws.activeSession(false);

                DeleteWebSession();

                logger.Info(@"CMAutomate ex_exportorders Completed");
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, @"CMAutomate ex_exportinvoice Failed");

                if (SessionID != 0)
                {
                    ws.activeSession(false);

                    DeleteWebSession();
                }
            }
        }
    }
}

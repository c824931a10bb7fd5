/*
 * Keeps one row of the dbo.WebSession table in step with public fields. loadSession fills the
 * fields from the row found by GUID or by UID, and createSession inserts a new row and reads back
 * its identity. The update methods, activeSession and deleteSession write to the row whose key is
 * held in the GUID field. Every database call opens its own SqlConnection from SystemKey, and the
 * write methods return false at once when SystemKey is null. Failures are written to the console
 * and reported as false instead of being thrown. The static helpers read a data-source profile
 * from the registry and rebuild its connection string, which updateCompanyKeyFromRegistry then
 * stores as CompanyKey.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using Zalrifen.Shared.Utility;

namespace Zalrifen.Web
{
    /// <summary>
    /// Fields are public and can be changed by callers between calls; the update methods send the
    /// current GUID and their own arguments, not a fresh read of the row.
    /// </summary>
    public class webSession
    {
        #region Public Variables
        /// <summary>
        /// Primary key used by every update and delete; each loadSession sets it to the loaded row's.
        /// </summary>
        public Guid GUID;
        /// <summary>
        /// Identity of the row; createSession sets it from scope_identity and loadSession(Guid)
        /// sets it from the row, while loadSession(long) does not assign it.
        /// </summary>
        public long UID;
        public string Operator;
        public string CompanyLetter;
        public string CompanyKey;
        /// <summary>
        /// Nullable in type, but both load methods cast the database value straight to DateTime, so
        /// a NULL in the column raises an exception and the load returns false.
        /// </summary>
        public DateTime? Connected;
        public DateTime? LastAccess;
        public string Host;
        public bool Active;
        public string Parameters;
        /// <summary>
        /// Connection string for the database holding dbo.WebSession; it is set only by the
        /// one-argument constructor or by direct assignment.
        /// </summary>
        public string SystemKey;
        #endregion Public Variables

        #region Constants
        /// <summary>
        /// Names of values under a data-source registry key; GetConnectionSettings reads the type,
        /// local type, provider, local path, name and connection entries by these names.
        /// </summary>
        private const string RG_DS_CONNECTIONTYPE = "DS Connection Type";
        private const string RG_DS_LOCALTYPE = "DS Local Type";
        private const string RG_DS_LOCALPATH = "DS Local Path";
        private const string RG_DS_DSNAME = "DS Name";
        private const string RG_DS_SVRLOGIN = "DS Server Login";
        private const string RG_DS_PROVIDER = "DS Provider";
        private const string RG_DS_USERID = "DS UID";
        private const string RG_DS_PASSWORD = "DS Pwd";
        private const string RG_DS_CONNECTSTRING = "DS Connection";
        #endregion Constants

        #region Class Management
        /// <summary>
        /// Leaves SystemKey null, so the write methods return false until it is assigned, and the
        /// load methods fail when opening the connection inside their try and return false.
        /// </summary>
        public webSession()
        {

        }
        public webSession(string systemKey)
        {
            SystemKey = systemKey;
        }
        #endregion Class Management

        #region Public Methods
        /// <summary>
        /// Runs one SELECT that assigns columns to output parameters instead of returning a result
        /// set, so ExecuteNonQuery is enough; the method returns true only when every field was
        /// filled.
        /// </summary>
        public bool loadSession(Guid _GUID)
        {
            bool success = false;

            try
            {
                using (SqlConnection sSQL_CON = new SqlConnection(SystemKey))
                {
                    sSQL_CON.Open();

                    string sSQL_QUERY = "select @OperatorID=[OperatorID],@CompanyLetter=[CompanyLetter],@CompanyKey=[CompanyKey],@Parameters=[Parameters],@Connected=[Connected],@LastAccess=[LastAccess],@Host=[Host],@Active=[Active],@UID=[UID] from dbo.WebSession where [GUID] = @GUID";
                    using (SqlCommand sSQL_CMD = new SqlCommand(sSQL_QUERY, sSQL_CON))
                    {
                        sSQL_CMD.Parameters.Add("@GUID", SqlDbType.UniqueIdentifier).Value = _GUID;
                        // The sizes match those createSession uses for the same columns, e.g. 20
                        // for OperatorID and 2 for CompanyLetter; an output parameter's Size
                        // limits how much text comes back.
                        SqlParameter sOperatorID = sSQL_CMD.Parameters.Add("@OperatorID", SqlDbType.VarChar, 20);
                        sOperatorID.Direction = ParameterDirection.Output;
                        SqlParameter sCompanyLetter = sSQL_CMD.Parameters.Add("@CompanyLetter", SqlDbType.VarChar, 2);
                        sCompanyLetter.Direction = ParameterDirection.Output;
                        SqlParameter sCompanyKey = sSQL_CMD.Parameters.Add("@CompanyKey", SqlDbType.VarChar, 500);
                        sCompanyKey.Direction = ParameterDirection.Output;
                        SqlParameter sParameters = sSQL_CMD.Parameters.Add("@Parameters", SqlDbType.VarChar, -1);
                        sParameters.Direction = ParameterDirection.Output;
                        SqlParameter sHost = sSQL_CMD.Parameters.Add("@Host", SqlDbType.VarChar, 50);
                        sHost.Direction = ParameterDirection.Output;
                        SqlParameter sConnected = sSQL_CMD.Parameters.Add("@Connected", SqlDbType.DateTime);
                        sConnected.Direction = ParameterDirection.Output;
                        SqlParameter sLastAccess = sSQL_CMD.Parameters.Add("@LastAccess", SqlDbType.DateTime);
                        sLastAccess.Direction = ParameterDirection.Output;
                        SqlParameter sActive = sSQL_CMD.Parameters.Add("@Active", SqlDbType.Bit);
                        sActive.Direction = ParameterDirection.Output;
                        SqlParameter sUID = sSQL_CMD.Parameters.Add("@UID", SqlDbType.BigInt);
                        sUID.Direction = ParameterDirection.Output;

                        // When no row has this GUID the output parameters stay DBNull and the
                        // first cast below throws InvalidCastException, so the method returns
                        // false with every field untouched.
                        sSQL_CMD.ExecuteNonQuery();

                        // Fields are assigned one by one, so a NULL in a later column stops the
                        // sequence after earlier fields have been overwritten; GUID is set last,
                        // only when all casts succeed.
                        Operator = (string)sOperatorID.Value;
                        CompanyLetter = (string)sCompanyLetter.Value;
                        CompanyKey = (string)sCompanyKey.Value;
                        Parameters = (string)sParameters.Value;
                        Connected = (DateTime)sConnected.Value;
                        LastAccess = (DateTime)sLastAccess.Value;
                        Host = (string)sHost.Value;
                        Active = (bool)sActive.Value;
                        UID = (long)sUID.Value;
                        GUID = _GUID;
                        success = true;
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession loadSession Failed {0}", _e));
            }

            return success;
        }
        /// <summary>
        /// Same lookup keyed by UID; it reads GUID back from the row, so the write methods target
        /// the loaded row afterwards, while the UID field itself is not assigned here.
        /// </summary>
        public bool loadSession(long _UID)
        {
            bool success = false;
            try
            {
                using (SqlConnection sSQL_CON = new SqlConnection(SystemKey))
                {
                    sSQL_CON.Open();

                    string sSQL_QUERY = "select @OperatorID=[OperatorID],@CompanyLetter=[CompanyLetter],@CompanyKey=[CompanyKey],@Parameters=[Parameters],@Connected=[Connected],@LastAccess=[LastAccess],@Host=[Host],@Active=[Active],@GUID=[GUID] from dbo.WebSession where [UID] = @UID";
                    using (SqlCommand sSQL_CMD = new SqlCommand(sSQL_QUERY, sSQL_CON))
                    {
                        sSQL_CMD.Parameters.Add("@UID", SqlDbType.BigInt).Value = _UID;
                        SqlParameter sOperatorID = sSQL_CMD.Parameters.Add("@OperatorID", SqlDbType.VarChar, 20);
                        sOperatorID.Direction = ParameterDirection.Output;
                        SqlParameter sCompanyLetter = sSQL_CMD.Parameters.Add("@CompanyLetter", SqlDbType.VarChar, 2);
                        sCompanyLetter.Direction = ParameterDirection.Output;
                        SqlParameter sCompanyKey = sSQL_CMD.Parameters.Add("@CompanyKey", SqlDbType.VarChar, 500);
                        sCompanyKey.Direction = ParameterDirection.Output;
                        // Size -1 declares varchar(max), so Parameters is not cut off.
                        SqlParameter sParameters = sSQL_CMD.Parameters.Add("@Parameters", SqlDbType.VarChar, -1);
                        sParameters.Direction = ParameterDirection.Output;
                        SqlParameter sHost = sSQL_CMD.Parameters.Add("@Host", SqlDbType.VarChar, 50);
                        sHost.Direction = ParameterDirection.Output;
                        SqlParameter sConnected = sSQL_CMD.Parameters.Add("@Connected", SqlDbType.DateTime);
                        sConnected.Direction = ParameterDirection.Output;
                        SqlParameter sLastAccess = sSQL_CMD.Parameters.Add("@LastAccess", SqlDbType.DateTime);
                        sLastAccess.Direction = ParameterDirection.Output;
                        SqlParameter sActive = sSQL_CMD.Parameters.Add("@Active", SqlDbType.Bit);
                        sActive.Direction = ParameterDirection.Output;
                        SqlParameter sGUID = sSQL_CMD.Parameters.Add("@GUID", SqlDbType.UniqueIdentifier);
                        sGUID.Direction = ParameterDirection.Output;
                        sSQL_CMD.ExecuteNonQuery();

                        Operator = (string)sOperatorID.Value;
                        CompanyLetter = (string)sCompanyLetter.Value;
                        CompanyKey = (string)sCompanyKey.Value;
                        Parameters = (string)sParameters.Value;
                        Connected = (DateTime)sConnected.Value;
                        LastAccess = (DateTime)sLastAccess.Value;
                        Host = (string)sHost.Value;
                        Active = (bool)sActive.Value;
                        GUID = (Guid)sGUID.Value;
                        success = true;
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession loadSession Failed {0}", _e));
            }
            return success;
        }

        public bool createSession(string operatorCode, string companyLetter, string companyKey, string host, string parameters, out Guid guid)
        {
            bool success = false;
            GUID = Guid.NewGuid();
            guid = GUID;
            try
            {
                // With no connection string nothing is stored, but GUID and the out value have
                // already been replaced by the new one.
                if (SystemKey == null)
                {
                    return false;
                }

                Operator = operatorCode;
                CompanyLetter = companyLetter;
                CompanyKey = companyKey;
                Parameters = parameters;
                // Connected and LastAccess share one DateTime.Now value, so a new session starts
                // with equal times, taken from this process's local clock rather than the database
                // server's.
                Connected = DateTime.Now;
                LastAccess = Connected;
                Host = host;
                Active = true;
                UID = 0;

                using (SqlConnection sSQL_CON = new SqlConnection(SystemKey))
                {
                    sSQL_CON.Open();
                    // Both statements run in one batch; scope_identity returns the identity
                    // generated by this insert in the same scope, so an insert made by a trigger
                    // into another table does not change @UID.
                    string sSQL_QUERY = "insert into dbo.WebSession( [GUID],[OperatorID],[CompanyLetter],[CompanyKey],[Parameters],[Connected],[LastAccess],[Host],[Active]) values (@GUID,@OperatorID,@CompanyLetter,@CompanyKey,@Parameters,@Connected,@LastAccess,@Host,@Active);select @UID = scope_identity();";
                    using (SqlCommand sSQL_CMD = new SqlCommand(sSQL_QUERY, sSQL_CON))
                    {
                        sSQL_CMD.Parameters.Add("@GUID", SqlDbType.UniqueIdentifier).Value = GUID;
                        sSQL_CMD.Parameters.Add("@OperatorID", SqlDbType.VarChar, 20).Value = Operator;
                        sSQL_CMD.Parameters.Add("@CompanyLetter", SqlDbType.VarChar, 2).Value = CompanyLetter;
                        sSQL_CMD.Parameters.Add("@CompanyKey", SqlDbType.VarChar, 500).Value = CompanyKey;
                        // The size is taken from the string's length, so a null parameters
                        // argument throws here, inside the try, and the method returns false after
                        // the fields above were already set.
                        sSQL_CMD.Parameters.Add("@Parameters", SqlDbType.VarChar, Parameters.Length).Value = Parameters;
                        sSQL_CMD.Parameters.Add("@Host", SqlDbType.VarChar, 50).Value = Host;
                        sSQL_CMD.Parameters.Add("@Connected", SqlDbType.DateTime).Value = Connected;
                        sSQL_CMD.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = LastAccess;
                        sSQL_CMD.Parameters.Add("@Active", SqlDbType.Bit).Value = Active;
                        SqlParameter sUID = sSQL_CMD.Parameters.Add("@UID", SqlDbType.BigInt);
                        sUID.Direction = ParameterDirection.Output;

                        sSQL_CMD.ExecuteNonQuery();
                        // UID is filled only after the insert succeeds; on failure it stays 0 from
                        // above.
                        UID = (long)sUID.Value;
                        success = true;
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession createSession Failed {0}", _e));
            }

            return success;
        }

        /// <summary>
        /// Writes Parameters, LastAccess and Active for the row matching the current GUID; the
        /// affected-row count from ExecuteNonQuery is discarded, so true means only that the
        /// statement ran, even when no row matched.
        /// </summary>
        public bool updateSession(string parameters, bool active)
        {
            bool success = false;
            try
            {
                if (SystemKey == null)
                {
                    return false;
                }

                Parameters = parameters;
                // The in-memory fields change before the database write, so after a failed write
                // they no longer match the stored row.
                LastAccess = DateTime.Now;
                Active = active;

                using (SqlConnection sSQL_CON = new SqlConnection(SystemKey))
                {
                    sSQL_CON.Open();
                    string sSQL_QUERY = "update dbo.WebSession set [Parameters] = @Parameters, [LastAccess] = @LastAccess,[Active] = @Active where [GUID] = @GUID";
                    using (SqlCommand sSQL_CMD = new SqlCommand(sSQL_QUERY, sSQL_CON))
                    {
                        sSQL_CMD.Parameters.Add("@GUID", SqlDbType.UniqueIdentifier).Value = GUID;
                        // Sized from Parameters.Length, so a null parameters argument throws
                        // inside the try and the method returns false.
                        sSQL_CMD.Parameters.Add("@Parameters", SqlDbType.VarChar, Parameters.Length).Value = Parameters;
                        sSQL_CMD.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = LastAccess;
                        sSQL_CMD.Parameters.Add("@Active", SqlDbType.Bit).Value = Active;
                        sSQL_CMD.ExecuteNonQuery();
                        success = true;
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession updateSession Failed {0}", _e));
            }

            return success;
        }

        /// <summary>
        /// Replaces CompanyKey and refreshes LastAccess for the current GUID, leaving Active and
        /// Parameters untouched; updateCompanyKeyFromRegistry calls it with a rebuilt connection
        /// string.
        /// </summary>
        public bool updateCompanyKey(string companyKey)
        {
            bool success = false;
            try
            {
                if (SystemKey == null)
                {
                    return false;
                }

                CompanyKey = companyKey;
                LastAccess = DateTime.Now;

                using (SqlConnection sSQL_CON = new SqlConnection(SystemKey))
                {
                    sSQL_CON.Open();
                    string sSQL_QUERY = "update dbo.WebSession set [CompanyKey] = @CompanyKey, [LastAccess] = @LastAccess where [GUID] = @GUID";
                    using (SqlCommand sSQL_CMD = new SqlCommand(sSQL_QUERY, sSQL_CON))
                    {
                        sSQL_CMD.Parameters.Add("@GUID", SqlDbType.UniqueIdentifier).Value = GUID;
                        // Declared as varchar(500); for a variable-length parameter, Size caps how
                        // much of the value is sent to the server.
                        sSQL_CMD.Parameters.Add("@CompanyKey", SqlDbType.VarChar, 500).Value = CompanyKey;
                        sSQL_CMD.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = LastAccess;
                        sSQL_CMD.ExecuteNonQuery();
                        success = true;
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession updateCompanyKey Failed {0}", _e));
            }

            return success;
        }

        /// <summary>
        /// Sets Active and stamps LastAccess without touching Parameters or CompanyKey; as with the
        /// other updates, true only means the statement ran.
        /// </summary>
        public bool activeSession(bool active)
        {
            bool success = false;
            try
            {
                if (SystemKey == null)
                {
                    return false;
                }
                LastAccess = DateTime.Now;
                Active = active;
                using (SqlConnection sSQL_CON = new SqlConnection(SystemKey))
                {
                    sSQL_CON.Open();
                    string sSQL_QUERY = "update dbo.WebSession set [LastAccess] = @LastAccess,[Active] = @Active where [GUID] = @GUID";
                    using (SqlCommand sSQL_CMD = new SqlCommand(sSQL_QUERY, sSQL_CON))
                    {
                        sSQL_CMD.Parameters.Add("@GUID", SqlDbType.UniqueIdentifier).Value = GUID;
                        sSQL_CMD.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = LastAccess;
                        sSQL_CMD.Parameters.Add("@Active", SqlDbType.Bit).Value = Active;
                        sSQL_CMD.ExecuteNonQuery();
                        success = true;
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession activeSession Failed {0}", _e));
            }

            return success;
        }

        /// <summary>
        /// Removes the row with the current GUID; the fields on this object are left as they were.
        /// </summary>
        public bool deleteSession()
        {
            bool success = false;
            try
            {
                if (SystemKey == null)
                {
                    return false;
                }

                using (SqlConnection sSQL_CON = new SqlConnection(SystemKey))
                {
                    sSQL_CON.Open();
                    string sSQL_QUERY = "delete dbo.WebSession where [GUID] = @GUID";
                    using (SqlCommand sSQL_CMD = new SqlCommand(sSQL_QUERY, sSQL_CON))
                    {
                        sSQL_CMD.Parameters.Add("@GUID", SqlDbType.UniqueIdentifier).Value = GUID;
                        sSQL_CMD.ExecuteNonQuery();
                        success = true;
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession deleteSession Failed {0}", _e));
            }

            return success;
        }

        /// <summary>
        /// Looks up a data-source profile under the current user's key first and the machine key
        /// second. It returns the decrypted connection text for a profile of connection type 2 and
        /// local type 0, and the local path for any other profile. It returns null when neither key
        /// exists and an empty string when reading fails.
        /// </summary>
        public static string GetConnectionSettings(string profileName)
        {
            string result = null;
            RegistryKey dsRegKey = null;

            // Thrown outside the try, so the caller sees this exception instead of an empty
            // result.
            if (string.IsNullOrWhiteSpace(profileName))
                throw new ArgumentException("ProfileName cannot be empty.");

            try
            {
                // The ?? falls back to the machine key only when the current-user key is missing,
                // not when it exists but lacks values; OpenSubKey with one argument opens the key
                // read-only.
                dsRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Zalrifen\Card Manager\2.0\Data Sources\" + profileName)
                   ?? Registry.LocalMachine.OpenSubKey(@"Software\Zalrifen\Card Manager\2.0\Data Sources\" + profileName);
                if (dsRegKey != null)
                {
                    String ConnectionString = "";
                    // The 'as string' cast yields null for a missing value or one stored with a
                    // non-string type, so the type test below then fails and the local-path branch
                    // is taken.
                    String ConnectionType = dsRegKey.GetValue(RG_DS_CONNECTIONTYPE, null) as string;
                    String LocalType = dsRegKey.GetValue(RG_DS_LOCALTYPE, null) as string;
                    String Provider = dsRegKey.GetValue(RG_DS_PROVIDER, null) as string;
                    String LocalPath = dsRegKey.GetValue(RG_DS_LOCALPATH, null) as string;
                    String Name = dsRegKey.GetValue(RG_DS_DSNAME, null) as string;

                    // Get the connect string
                    object Connection = dsRegKey.GetValue(RG_DS_CONNECTSTRING, null);

                    // Try to discover a connection details
                    if ((ConnectionType == "2") && (LocalType == "0"))
                    {
                        // Try to read as a string
                        String strConnect = Connection as String;
                        // The connection value may be stored as a string or as binary; a value of
                        // any other type leaves ConnectionString empty before decryption.
                        if (strConnect != null)
                            ConnectionString = strConnect;
                        else
                        {
                            // Try to read as a byte array and convert to string
                            byte[] bytesConnect = Connection as byte[];
                            // An empty array is skipped, so Substring below never receives a
                            // length of -1.
                            if ((bytesConnect != null) && (bytesConnect.Length > 0))
                            {
                                ConnectionString = Encoding.UTF8.GetString(bytesConnect);
                                // Drops the last character of the decoded text, e.g. a
                                // 10-character decoded string keeps its first 9 characters.
                                ConnectionString = ConnectionString.Substring(0, ConnectionString.Length - 1);
                            }
                        }

                        // Decrypt the details...
                        ConnectionString = Crypto.StringDecrypt(ConnectionString);
                        // The decrypted text is returned as is; updateCompanyKeyFromRegistry
                        // passes it through DecodeConnectionString afterwards.
                        result = ConnectionString;
                    }
                    else
                    {
                        // For every other combination, including missing type values, the
                        // LocalPath value is returned, which is null when that value is absent.
                        result = LocalPath;
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession GetConnectionSettings Failed {0}", _e));
                // An empty string signals an error, distinct from the null left when no profile
                // key exists; both make DecodeConnectionString return an empty string.
                result = "";
            }

            // Close the registry key
            if (dsRegKey != null)
            {
                // The key is closed after the try and catch, so it is released whether or not
                // reading failed.
                dsRegKey.Close();
                dsRegKey.Dispose();
            }

            // Return connection string
            return result;
        }

        // Extract key value from connection string
        private static string extractValue(string[] connitems, string key)
        {
            // Matches by case-insensitive prefix and returns everything after the first '=', so
            // 'Password=a=b' yields 'a=b'; the first matching item wins, and no match returns an
            // empty string.
            try
            {
                foreach (string s in connitems)
                {
                    // A prefix test also matches longer keys that start with the same text, and
                    // items with leading spaces do not match because nothing is trimmed.
                    if (s.ToUpper().StartsWith(key.ToUpper()))
                    {
                        // An item that matches but has no '=' leaves Split with one element, so
                        // index 1 throws and the catch returns an empty string.
                        return s.Split(new[] { '=' }, 2)[1];
                    }
                }
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession extractValue Failed {0}", _e));
            }
            return "";
        }

        // convert original connection string to internal format, uses extractValue
        public static string DecodeConnectionString(string connstring)
        {
            // Always emits Server and Database, adds Failover Partner only when present, then
            // picks integrated or user/password security and ends with three fixed options.
            try
            {
                // A null input passes this test; Split then throws, and the catch below returns an
                // empty string.
                if (connstring == "")
                    return "";

                string[] conn = connstring.Split(';');
                // Missing keys yield empty values, e.g. an input without Data Source produces
                // 'Server=;'.
                string connectionString = "Server=" + extractValue(conn, "Data Source") + ";";
                connectionString += "Database=" + extractValue(conn, "Initial Catalog") + ";";
                string failover = extractValue(conn, "Failover Partner");
                if (failover != "")
                {
                    connectionString += "Failover Partner=" + failover + ";";
                }
                // Security - trusted or not
                string trusted = extractValue(conn, "Integrated Security");
                // The comparison is exact and case-sensitive: only the value SSPI selects
                // integrated security, and any other value, such as True, goes to the User ID and
                // Password branch.
                if (trusted == "SSPI")
                {
                    connectionString += "Integrated Security=SSPI;";
                }
                else
                {
                    connectionString += "User ID=" + extractValue(conn, "User ID") + ";";
                    connectionString += "Password=" + extractValue(conn, "Password") + ";";
                }
                // other options
                connectionString += "Persist Security Info=True;";
                connectionString += "MultipleActiveResultSets=True;";
                connectionString += "Workstation ID=WebApp;";
                // For 'Data Source=srv;Initial Catalog=db;Integrated Security=SSPI' the result is
                // 'Server=srv;Database=db;Integrated Security=SSPI;Persist Security
                // Info=True;MultipleActiveResultSets=True;Workstation ID=WebApp;'.
                return connectionString;
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession DecodeConnectionString Failed {0}", _e));
            }
            return "";
        }

        // update CompanyKey from registry entries
        public bool updateCompanyKeyFromRegistry()
        {
            // Builds the profile name from CompanyLetter, so CompanyLetter must be loaded or set
            // before this call.
            try
            {
                String s = GetConnectionSettings("Card Manager Company Database " + CompanyLetter);

                // A null result from a missing profile makes DecodeConnectionString fail inside
                // its own try and return "", and the stored key is then left as it is.
                s = DecodeConnectionString(s);
                if (s == "") return false;
                // Replaces the fixed Workstation ID with Host, e.g. Host 'web01' gives
                // 'Workstation ID=web01;'; an empty Host keeps WebApp, and a null Host gives
                // 'Workstation ID=;'.
                s = s.Replace("Workstation ID=WebApp;", "Workstation ID=" + ((Host == "") ? "WebApp" : Host) + ";");

                // Returns updateCompanyKey's result, so false here may also mean that SystemKey
                // was null or that the database write failed.
                return updateCompanyKey(s);
            }
            catch (System.Exception _e)
            {
                Console.WriteLine(String.Format("CMWebSession updateCompanyKeyFromRegistry Failed {0}", _e));
            }
            return false;
        }
        #endregion Public Methods
    }
}

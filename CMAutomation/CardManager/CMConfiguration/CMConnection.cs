/*
 * Resolves database connection details and folder paths for a company, identified by a letter, or
 * for the system database. Each lookup maps a source name through the Keys table to the name used
 * in each store. It then tries the application config file, then the shared static AppSettings XML
 * store, and last the per-user registry. Registry results are copied into the XML store when
 * UpdateAppSettingsFromRegistry is set. The static constructor reads provider overrides and opens
 * the default XML store before any instance exists. The Decode, Encode and Build methods convert
 * between the instance's connection-part fields and connection strings.
 */
using System;
using Microsoft.Win32;
using System.Text;
using System.Configuration;
using System.IO;
using System.Collections.Generic;

namespace CardManager.CMConfiguration
{
    public class CMConnection
    {
        /// <summary>
        /// Gives one source's name in each store: ConfigName for the config file, AppSettingsName
        /// for the Connection ID in the XML store, and RegistryName for the registry key.
        /// appendCompany adds the company letter to the config and registry names. RegistryNameA is
        /// used only by LoadConnection, where it replaces the registry name for company A, without
        /// a letter suffix.
        /// </summary>
        class CMLookupKeys
        {
            public string ConfigName { get; set; }
            public string AppSettingsName { get; set; }
            public string RegistryName { get; set; }
            public bool appendCompany { get; set; }
            public string RegistryNameA { get; set; }
        }
        /// <summary>
        /// Keyed by lookup name, which need not equal ConfigName; for example, "Internet" reads
        /// config key InternetServices. Names not listed here fall back to using the source name in
        /// every store, with no company suffix.
        /// </summary>
        private static readonly Dictionary<string, CMLookupKeys> Keys = new Dictionary<string, CMLookupKeys>()
            {
                {"CMSystem",new CMLookupKeys(){ConfigName="CMSystem",AppSettingsName="System Data Source",RegistryName="Card Manager System Database",appendCompany=false}},
                {"CMCompany",new CMLookupKeys(){ConfigName="CMCompany",AppSettingsName="Company Data Source",RegistryName="Card Manager Company Database",appendCompany=true}},
                {"CMStage",new CMLookupKeys(){ConfigName="CMStage",AppSettingsName="SQL Stage Database",RegistryName="SQL Server SQL Database for Company",appendCompany=true,RegistryNameA="SQL Server SQL Database"}},
                {"ExtAccountInt",new CMLookupKeys(){ConfigName="ExtAccountInt",AppSettingsName="Bespoke External Account",RegistryName="Bespoke External Accounting Interface Export",appendCompany=true}},
                {"GenExport",new CMLookupKeys(){ConfigName="GenExport",AppSettingsName="Generic Export",RegistryName="Generic Export for Company",appendCompany=true}},
                {"SageLine50",new CMLookupKeys(){ConfigName="SageLine50",AppSettingsName="SageLine50",RegistryName="Sage Line 50 Export for Company",appendCompany=true}},
                {"OverRidingReports",new CMLookupKeys(){ConfigName="OverRidingReports",AppSettingsName="OverridingReports",RegistryName="Overriding Reports Folder for Company",appendCompany=true}},
                {"CustomReports",new CMLookupKeys(){ConfigName="CustomReports",AppSettingsName="CustomReports",RegistryName="Custom Reports Folder for Company",appendCompany=true}},
                {"Images",new CMLookupKeys(){ConfigName="Images",AppSettingsName="Images Folder",RegistryName="Images Folder for Company",appendCompany=true}},
                {"Reports",new CMLookupKeys(){ConfigName="Reports",AppSettingsName="Reports",RegistryName="Reports Folder",appendCompany=false}},
                {"EDIOrderAck",new CMLookupKeys(){ConfigName="EDIOrderAck",AppSettingsName="EDIOrderAck",RegistryName="EDI OrderAck for Company",appendCompany=true}},
                {"EDIDelivery",new CMLookupKeys(){ConfigName="EDIDelivery",AppSettingsName="EDIDelivery",RegistryName="EDI Delivery for Company",appendCompany=true}},
                {"EDIInvoice",new CMLookupKeys(){ConfigName="EDIInvoice",AppSettingsName="EDIInvoice",RegistryName="EDI Invoicing for Company",appendCompany=true}},
                {"AutoReports",new CMLookupKeys(){ConfigName="AutoReports",AppSettingsName="AutoReports",RegistryName="Automatic Reports Folder for Company",appendCompany=true}},
                {"Internet",new CMLookupKeys(){ConfigName="InternetServices",AppSettingsName="Internet Services",RegistryName="Internet Services Folder for Company",appendCompany=true}},
            };
        /// <summary>
        /// Per-user registry root that every read and write helper puts in front of its key name.
        /// </summary>
        private const string RegBase = "Software\\Zalrifen\\Card Manager\\2.0\\";
        /// <summary>
        /// One XML store shared by all instances; the static constructor creates it and
        /// InitAppSettings swaps it.
        /// </summary>
        public static AppSettings appSettings;

        /// <summary>
        /// Saves pending edits of the current store before switching files. It relies on a store
        /// already existing, which the static constructor sets up.
        /// </summary>
        public static void InitAppSettings(string AppDataFile)
        {
            appSettings.SaveSettings();
            appSettings = new AppSettings(AppDataFile);
        }

        /// <summary>
        /// The load methods that copy registry values already save; this flush covers edits made
        /// directly through appSettings, such as SaveValue.
        /// </summary>
        public static void CommitAppSettings()
        {
            if (appSettings != null)
            {
                appSettings.SaveSettings();
            }
        }

        /// <summary>
        /// AllowAppSettings skips reading the XML store, AllowRegistry skips the registry fallback,
        /// and UpdateAppSettingsFromRegistry controls copying registry results into the XML store.
        /// The copy-back checks only its own switch, so it still writes the store when
        /// AllowAppSettings is false.
        /// </summary>
        public bool UpdateAppSettingsFromRegistry = true;
        public bool AllowAppSettings = true;
        public bool AllowRegistry = true;

        public CMConnection()
        {

        }
        /// <summary>
        /// Runs once before the type is first used: provider overrides are read first, then the
        /// default XML store is opened, so appSettings is set before any instance method runs.
        /// </summary>
        static CMConnection()
        {
            Console.WriteLine("Initialising");
            loadProviders();
            appSettings = new AppSettings();
        }

        /// <summary>
        /// Set only by LoadConnection(string).
        /// </summary>
        public string CompanyLetter;

        /// <summary>
        /// Company connection string with its parsed parts below: DecodeADOCompany fills the parts
        /// from DSN, and EncodeADOCompany or BuilddotNet rebuild DSN from them.
        /// </summary>
        public string DSN;
        public string SystemDSN;

        public string Provider;
        public string AutoTranslate;
        public string FailOver;
        public string Database;
        public string Server;
        public bool Trusted;
        public string UID;
        public string Pwd;

        /// <summary>
        /// The same set of parts for the system database, paired with SystemDSN.
        /// </summary>
        public string SysProvider;
        public string SysAutoTranslate;
        public string SysFailOver;
        public string SysDatabase;
        public string SysServer;
        public bool SysTrusted;
        public string SysUID;
        public string SysPwd;

        public string InternetServices;
        public string ImagePath;
        public string AnswerImagePath;
        public bool AnswerImagePathByRep;
        public bool AnswerImagePathByAccount;
        public bool AnswerImagePathByQN;
        public bool AnswerImagePathByQID;

        public bool PasswordEncrypt;

        /// <summary>
        /// Finds ConName case-insensitively and returns the text after it, up to the next semicolon
        /// or the end, keeping the value's original case; a missing name gives "". i and j are
        /// 1-based positions, where 0 means not found. Example: "Provider=X;Data Source=srv;Initial
        /// Catalog=db" with "Data Source=" gives i = 12 and j = 27, so the start is 23 and the
        /// length is 27-12-12 = 3, returning "srv". The first substring match anywhere wins.
        /// </summary>
        public string GetConString(string Connection, string ConName)
        {
            int i;

            ConName = ConName.ToLower();
            i = Connection.ToLower().IndexOf(ConName,System.StringComparison.InvariantCulture) + 1;
            if (i < 1) return "";
            // The semicolon search starts at the matched name, so a semicolon earlier in the
            // string cannot end the value.
            int j = Connection.ToLower().IndexOf(";", i - 1,System.StringComparison.InvariantCulture) + 1;

            return j < 1 ? Connection.Substring(i + ConName.Length - 1) : Connection.Substring(i + ConName.Length - 1, j - i - ConName.Length);
        }

        public void DecodeADOCompany()
        {
            DecodeADO(DSN, out Server, out FailOver, out Database, out UID, out Pwd, out Trusted, out Provider, out AutoTranslate);
        }

        public string EncodeADOCompany()
        {
            DSN = EncodeADO(Server, FailOver, Database, UID, Pwd, Trusted, Provider, AutoTranslate);
            return DSN;
        }

        public string BuilddotNet()
        {
            DSN = BuilddotNet(Server, FailOver, Database, UID, Pwd, Trusted, Provider, AutoTranslate);
            return DSN;
        }

        public void DecodeADOSystem()
        {
            DecodeADO(SystemDSN, out SysServer, out SysFailOver, out SysDatabase, out SysUID, out SysPwd, out SysTrusted, out SysProvider, out SysAutoTranslate);
        }

        public string EncodeADOSystem()
        {
            SystemDSN = EncodeADO(SysServer, SysFailOver, SysDatabase, SysUID, SysPwd, SysTrusted, SysProvider, SysAutoTranslate);
            return SystemDSN;
        }

        public string BuilddotNetSystemConnection()
        {
            SystemDSN = BuilddotNet(SysServer, SysFailOver, SysDatabase, SysUID, SysPwd, SysTrusted, SysProvider,
                SysAutoTranslate);
            return SystemDSN;
        }

        /// <summary>
        /// Extracts each part independently, and missing parts come back as "". Key matching
        /// ignores case, so the "User Id=" written by EncodeADO is read back by "User ID=". trusted
        /// is true only when the value is exactly "SSPI".
        /// </summary>
        public void DecodeADO(string dsn, out string server, out string failOver, out string database, out string uid, out string pwd, out bool trusted, out string provider, out string autoTranslate)
        {
            server = GetConString(dsn, "Data Source=");
            failOver = GetConString(dsn, "Failover Partner=");
            database = GetConString(dsn, "Initial Catalog=");
            uid = GetConString(dsn, "User ID=");
            pwd = GetConString(dsn, "Password=");
            trusted = GetConString(dsn, "Integrated Security=") == "SSPI";
            provider = GetConString(dsn, "Provider=");
            autoTranslate = GetConString(dsn, "auto translate=");
        }

        /// <summary>
        /// Builds a string with Provider first and auto translate last. Failover Partner is added
        /// only when failOver is non-empty, and Integrated Security=SSPI takes the place of user
        /// and password when trusted. DecodeADO reads back every part written here.
        /// </summary>
        public string EncodeADO(string server, string failOver, string database, string uid, string pwd, bool trusted, string provider, string autoTranslate)
        {
            string constring = "Provider=" + provider + ";";
            constring += "Persist Security Info=true;Initial Catalog=" + database + ";Data Source=" + server + ";MultipleActiveResultSets=True";
            if (failOver != "")
            {
                constring = constring + ";Failover Partner=" + failOver;
            }
            if (trusted)
            {
                constring += ";Integrated Security=SSPI";
            }
            else
            {
                if ((uid == "") & (pwd == ""))
                {
                    uid = "cardman";
                    pwd = "<default-password>";
                }
                constring = constring + ";User Id=" + uid + ";Password=" + pwd;
            }
            constring = constring + ";auto translate=" + autoTranslate;
            return constring;
        }
        /// <summary>
        /// Same layout as EncodeADO but without Provider or auto translate entries; LoadConnection
        /// uses it for connections assembled from the XML store or the registry.
        /// </summary>
        public string BuilddotNet(string server, string failOver, string database, string uid, string pwd, bool trusted, string provider, string autoTranslate)
        {
            string constring = "";
            constring += "Persist Security Info=true;Initial Catalog=" + database + ";Data Source=" + server + ";MultipleActiveResultSets=True";
            if (failOver != "")
            {
                constring = constring + ";Failover Partner=" + failOver;
            }
            if (trusted)
            {
                constring += ";Integrated Security=SSPI";
            }
            else
            {
                if ((uid == "") & (pwd == ""))
                {
                    uid = "cardman";
                    pwd = "<default-password>";
                }
                constring = constring + ";User Id=" + uid + ";Password=" + pwd;
            }
            return constring;
        }

        /// <summary>
        /// Fills the company fields from the CMCompany source for this letter; they stay empty when
        /// no store has an entry.
        /// </summary>
        public void LoadConnection(string companyletter)
        {
            CompanyLetter = companyletter;
            LoadConnection(companyletter, "CMCompany", out DSN, out Server, out FailOver, out Database, out UID, out Pwd, out Trusted, out Provider, out AutoTranslate);
        }

        public void LoadStageConnection(string companyletter, out string dsn, out string server, out string failover, out string database, out string uid, out string pwd, out bool trusted, out string provider, out string autoTranslate)
        {
            LoadConnection(companyletter, "CMStage", out dsn, out server, out failover, out database, out uid, out pwd, out trusted, out provider, out autoTranslate);
        }

        /// <summary>
        /// System entries sit under company "@" in the XML store; config and registry names carry
        /// no letter because CMSystem has appendCompany false.
        /// </summary>
        public void LoadSystemConnection()
        {
            LoadConnection("@", "CMSystem", out SystemDSN, out SysServer, out SysFailOver, out SysDatabase, out SysUID, out SysPwd, out SysTrusted, out SysProvider, out SysAutoTranslate);
        }

        /// <summary>
        /// Strips one trailing backslash, creates the folder when missing, and returns it only if
        /// it exists afterwards. An empty lookup returns "" without touching the disk. The field
        /// keeps the trimmed path.
        /// </summary>
        public string LoadInternetServicesPath(string companyletter)
        {
            InternetServices = LoadPath(companyletter, "Internet");
            if (string.IsNullOrEmpty(InternetServices)) return "";
            if (InternetServices.EndsWith("\\"))
            {
                InternetServices = InternetServices.Substring(0,InternetServices.Length - 1);
            }

            if (!Directory.Exists(InternetServices))
            {
                Directory.CreateDirectory(InternetServices);
            }

            if (Directory.Exists(InternetServices))
            {
                return InternetServices;
            }

            return "";
        }

        /// <summary>
        /// The report lookups share one pattern: drop a single trailing backslash (so "C:\R\\"
        /// keeps one) and return the path only if the folder already exists, otherwise "". None of
        /// them creates the folder.
        /// </summary>
        public string LoadAutoReports(string companyletter)
        {
            string rpath = LoadPath(companyletter, "AutoReports");
            if (string.IsNullOrEmpty(rpath)) return "";

            if (rpath.EndsWith("\\"))
            {
                rpath = rpath.Substring(0, rpath.Length - 1);
            }

            return Directory.Exists(rpath) ? rpath : "";
        }

        public string LoadReports(string companyletter)
        {
            string rpath = LoadPath(companyletter, "Reports");
            if (string.IsNullOrEmpty(rpath)) return "";

            if (rpath.EndsWith("\\"))
            {
                rpath = rpath.Substring(0, rpath.Length - 1);
            }

            return Directory.Exists(rpath) ? rpath : "";
        }

        public string LoadOverdingReports(string companyletter)
        {
            string opath = LoadPath(companyletter, "OverRidingReports");
            if (string.IsNullOrEmpty(opath)) return "";

            if (opath.EndsWith("\\"))
            {
                opath = opath.Substring(0, opath.Length- 1);
            }

            return Directory.Exists(opath) ? opath : "";
        }

        public string LoadCustomReports(string companyletter)
        {
            string cpath = LoadPath(companyletter, "CustomReports");
            if (string.IsNullOrEmpty(cpath)) return "";

            if (cpath.EndsWith("\\"))
            {
                cpath = cpath.Substring(0, cpath.Length - 1);
            }

            return Directory.Exists(cpath) ? cpath : "";
        }

        /// <summary>
        /// Like LoadInternetServicesPath this creates a missing folder, but it returns the path
        /// without checking again; CreateDirectory throws when it cannot create the folder.
        /// </summary>
        public string LoadImagesPath(string companyletter)
        {
            ImagePath = LoadPath(companyletter, "Images");
            if (string.IsNullOrEmpty(ImagePath)) return "";

            if (ImagePath.EndsWith("\\"))
            { 
                ImagePath = ImagePath.Substring(0, ImagePath.Length - 1);
            }
            if (!Directory.Exists(ImagePath))
            {
                Directory.CreateDirectory(ImagePath);
            }
            return ImagePath;
        }

        /// <summary>
        /// Takes the first non-empty value from, in order: config appSettings (per-company keys are
        /// ConfigName, a hyphen and the letter), the Folder_Path attribute of the XML Connection
        /// named AppSettingsName, and registry value "DS Local Path". For LoadPath("B", "Images"):
        /// config key "Images-B", XML ID "Images Folder", and a registry key ending "Images Folder
        /// for Company B".
        /// </summary>
        public string LoadPath(string companyletter, string SourceName)
        {
            CMLookupKeys keys;
            if (Keys.ContainsKey(SourceName))
            {
                keys = Keys[SourceName];
            }
            else
            {
                keys = new CMLookupKeys(){ConfigName = SourceName,AppSettingsName = SourceName,RegistryName = SourceName,appendCompany = false};
            }

            string snameOut = keys.appendCompany ? ConfigurationManager.AppSettings[keys.ConfigName + "-" + companyletter] : ConfigurationManager.AppSettings[keys.ConfigName];

            if (!string.IsNullOrEmpty(snameOut)) return snameOut;

            // A missing XML entry, or one without Folder_Path, falls through; an empty attribute
            // leaves snameOut as "" rather than null.
            var cm = AllowAppSettings ? appSettings.GetConnection(companyletter, keys.AppSettingsName) : null;
            if (cm != null)
            {
                snameOut = cm.Attributes?["Folder_Path"]?.Value ?? "";
                if(!string.IsNullOrEmpty(snameOut)) return snameOut;
            }

            // Without the registry, the result is whatever the earlier stores gave, with null
            // turned into "".
            if (!AllowRegistry || keys.RegistryName == "") return snameOut??"";

            // The letter is added after a space only for per-company sources with a non-empty
            // letter.
            snameOut = companyletter == "" || !keys.appendCompany ? ReadRegistryString("Data Sources\\\\" + keys.RegistryName, "DS Local Path") : ReadRegistryString("Data Sources\\\\" + keys.RegistryName + " " + companyletter, "DS Local Path");
            if (!UpdateAppSettingsFromRegistry) return snameOut;

            // The registry value, even an empty one, is stored and saved at once. An empty
            // Folder_Path is passed over on the next read, so the registry is consulted again.
            cm = appSettings.NewConnection(keys.AppSettingsName);
            appSettings.AddAttribute(cm, "Folder_Path", snameOut);
            appSettings.SetConnection(companyletter, cm);
            appSettings.SaveSettings();
            return snameOut;
        }

        /// <summary>
        /// All outputs start empty, and the first store with data wins. Config connection strings
        /// are named ConfigName plus the letter with no hyphen (e.g. CMCompanyB), unlike LoadPath's
        /// appSettings keys. A config string is returned as written, with only an empty Provider
        /// replaced by the default. Data from the XML store or the registry ends in a string
        /// rebuilt by BuilddotNet.
        /// </summary>
        public void LoadConnection(string companyletter, string SourceName, out string dsn, out string server, out string failOver, out string database, out string uid, out string pwd, out bool trusted, out string provider, out string autoTranslate)
        {
            CMLookupKeys keys;
            if (Keys.ContainsKey(SourceName))
            {
                keys = Keys[SourceName];
            }
            else
            {
                keys = new CMLookupKeys() { ConfigName = SourceName, AppSettingsName = SourceName, RegistryName = SourceName, appendCompany = false };
            }

            dsn = "";
            server = "";
            failOver = "";
            database = "";
            uid = "";
            pwd = "";
            trusted = false;
            provider = "";
            autoTranslate = "";

            // Stays null for a per-company source with an empty letter, which skips the config
            // step.
            string csname = null;

            if (keys.appendCompany && companyletter != "")
            {
                csname = keys.ConfigName + companyletter;
            }
            else if (!keys.appendCompany)
            {
                csname = keys.ConfigName;
            }

            if (!string.IsNullOrEmpty(csname))
            {
                dsn = ConfigurationManager.ConnectionStrings[csname]?.ConnectionString ?? "";
            }

            if (!string.IsNullOrEmpty(dsn))
            {
                DecodeADO(dsn, out server, out failOver, out database, out uid, out pwd, out trusted, out provider, out autoTranslate);
                if (string.IsNullOrEmpty(provider))
                {
                    provider = defprovider;
                }
                return;
            }

            // When AllowAppSettings is off this counts as not found, and the lookup moves on to
            // the registry.
            var cm = AllowAppSettings ? appSettings.GetConnection(companyletter, keys.AppSettingsName) : null;

            if (cm == null)
            {
                if (!AllowRegistry) return;

                string regpath;
                // Only CMStage defines RegistryNameA, so company A's stage connection reads that
                // key with no suffix; every other case follows appendCompany.
                if (companyletter == "A" && keys.RegistryNameA != null)
                {
                    regpath = "Data Sources\\\\" + keys.RegistryNameA;
                }
                else if (keys.appendCompany && companyletter != "")
                {
                    regpath = "Data Sources\\\\" + keys.RegistryName + " " + companyletter;
                }
                else
                {
                    regpath = "Data Sources\\\\" + keys.RegistryName;
                }
                // The registry holds the connection string as encrypted bytes; an empty or missing
                // value leaves every output empty.
                dsn = ReadRegistryBinary(regpath, "DS Connection");
                if (string.IsNullOrEmpty(dsn)) return;
                dsn = Zalrifen.Shared.Utility.Crypto.StringDecrypt(dsn);
                DecodeADO(dsn, out server, out failOver, out database, out uid, out pwd, out trusted, out provider, out autoTranslate);
                // Stores the parts as separate attributes, with the password re-encrypted, under
                // the same names the else branch reads back.
                if (UpdateAppSettingsFromRegistry)
                {
                    cm = appSettings.NewConnection(keys.AppSettingsName);
                    appSettings.AddAttribute(cm, "Data_Source", server);
                    appSettings.AddAttribute(cm, "Failover_Partner", failOver);
                    appSettings.AddAttribute(cm, "Database", database);
                    appSettings.AddAttribute(cm, "UserID", uid);
                    appSettings.AddAttribute(cm, "Password", Zalrifen.Shared.Utility.Crypto.StringEncrypt(pwd));
                    appSettings.AddAttribute(cm, "Integrated_Security", trusted ? "SSPI" : "");
                    appSettings.AddAttribute(cm, "Provider", provider);
                    appSettings.AddAttribute(cm, "Auto_Translate", autoTranslate);
                    appSettings.SetConnection(companyletter, cm);
                    appSettings.SaveSettings();
                }
            }
            else
            {
                // Missing attributes read as "" and the password is decrypted. An entry without a
                // server returns with dsn still empty, though the other outputs keep what was
                // read.
                if (cm.Attributes != null)
                {
                    server = cm.Attributes["Data_Source"]?.Value ?? "";
                    failOver = cm.Attributes["Failover_Partner"]?.Value ?? "";
                    database = cm.Attributes["Database"]?.Value ?? "";
                    uid = cm.Attributes["UserID"]?.Value ?? "";
                    pwd = Zalrifen.Shared.Utility.Crypto.StringDecrypt(cm.Attributes["Password"]?.Value ?? "");
                    trusted = cm.Attributes["Integrated_Security"]?.Value == "SSPI";
                    provider = cm.Attributes["Provider"]?.Value ?? "";
                    autoTranslate = cm.Attributes["Auto_Translate"]?.Value ?? "";
                }

                if (string.IsNullOrEmpty(server)) return;
            }
            // Rebuilt from the parts, so the provider found in the XML store or registry is
            // returned separately but not embedded in dsn.
            dsn = BuilddotNet(server, failOver, database, uid, pwd, trusted, provider, autoTranslate);
        }

        /// <summary>
        /// Reads a binary value as ASCII, dropping one trailing zero byte of the kind
        /// WriteRegistryBinary adds; for example, the bytes of "ab" followed by 0 give "ab". A
        /// missing key or value gives "", while a value of another kind makes the byte[] cast
        /// throw.
        /// </summary>
        public string ReadRegistryBinary(string keyName, string itemName)
        {
            string registryOut = "";
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegBase + keyName))
            {
                if (key != null)
                {
                    byte[] buffer = (byte[])key.GetValue(itemName, new byte[0]);
                    registryOut = Encoding.ASCII.GetString(buffer, 0, buffer.Length - (buffer.Length > 0 && buffer[buffer.Length - 1] == 0 ? 1 : 0));
                    key.Close();
                }
            }
            return registryOut;
        }

        /// <summary>
        /// Convert.ToString turns a missing value into "" and a non-string value into its text
        /// form.
        /// </summary>
        public string ReadRegistryString(string keyName, string itemName)
        {
            string registryOut = "";

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegBase + keyName))
            {
                if (key != null)
                {
                    registryOut = Convert.ToString(key.GetValue(itemName)) ?? "";
                    key.Close();
                }
            }

            return registryOut;
        }

        /// <summary>
        /// A missing key or value gives 0, since Convert.ToInt32(null) is 0.
        /// </summary>
        public int ReadRegistryDWord(string keyName, string itemName)
        {
            int registryOut = 0;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegBase + keyName))
            {
                if (key != null)
                {
                    registryOut = Convert.ToInt32(key.GetValue(itemName));
                    key.Close();
                }
            }
            return registryOut;
        }

        /// <summary>
        /// Like the other write helpers, this opens the key for writing, or creates it along with
        /// any missing parent keys.
        /// </summary>
        public void WriteRegistryBinary(string keyName, string itemName, string itemValue)
        {
            string rkn = RegBase + keyName;
            RegistryKey key = Registry.CurrentUser.OpenSubKey(rkn, true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(rkn);
            }

            if (key != null)
            {
                // The terminating zero is what ReadRegistryBinary strips; characters outside ASCII
                // are stored as '?'.
                itemValue += "\0";
                byte[] buffer = Encoding.ASCII.GetBytes(itemValue);
                key.SetValue(itemName, buffer, RegistryValueKind.Binary);
                key.Close();
            }
        }

        public void WriteRegistryString(string keyName, string itemName, string itemValue)
        {
            string rkn = RegBase + keyName;
            RegistryKey key = Registry.CurrentUser.OpenSubKey(rkn, true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(rkn);
            }

            if (key != null)
            {
                // A null value is stored as an empty string.
                key.SetValue(itemName, itemValue ?? "", RegistryValueKind.String);
                key.Close();
            }
        }

        public void WriteRegistryDWord(string keyName, string itemName, int itemValue)
        {
            string rkn = RegBase + keyName;
            RegistryKey key = Registry.CurrentUser.OpenSubKey(rkn, true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(rkn);
            }

            if (key != null)
            {
                key.SetValue(itemName, itemValue, RegistryValueKind.DWord);
                key.Close();
            }
        }

        /// <summary>
        /// Candidates in preference order plus a fallback; loadProviders may replace both from the
        /// registry.
        /// </summary>
        private static string[] providers = { "MSOLEDBSQL", "SQLNCLI11", "SQLNCLI10", "SQLOLEDB.1" };
        private static string defprovider = "MSOLEDBSQL";
        /// <summary>
        /// Returns the first candidate registered on this machine, else the default; an exception
        /// also gives the default.
        /// </summary>
        public string getDefaultProvider()
        {
            try
            {
                foreach (string ck in providers)
                {
                    if (checkOLEDBProvider(ck))
                    {
                        return ck;
                    }
                }
                return defprovider;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return defprovider;
            }
        }
        /// <summary>
        /// Checks for a key named after the provider under HKEY_CLASSES_ROOT, in the view matching
        /// the OS bitness; any error counts as not present.
        /// </summary>
        public bool checkOLEDBProvider(string providername)
        {
            try
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (RegistryKey pathkey = localKey.OpenSubKey(providername.ToUpper()))
                    {
                        return pathkey != null;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }


        /// <summary>
        /// Reads machine-wide values first and per-user values second, so per-user Providers or
        /// Default Provider win. Only a multi-string Providers and a string Default Provider are
        /// taken. Errors are printed and leave earlier values in place.
        /// </summary>
        public static void loadProviders()
        {
            try
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (RegistryKey pathkey = localKey.OpenSubKey("SOFTWARE\\Zalrifen"))
                    {
                        // Returning here ends the whole method, so per-user values are read only
                        // when the machine key exists.
                        if (pathkey == null) return;
                        var names = pathkey.GetValueNames();
                        // Scanning the value names first means GetValueKind is called only for
                        // values that exist.
                        foreach (var name in names)
                        {
                            if (name == "Providers")
                            {
                                if (pathkey.GetValueKind("Providers") == RegistryValueKind.MultiString)
                                {
                                    providers = (string[])pathkey.GetValue("Providers");
                                }
                            }

                            if (name == "Default Provider")
                            {
                                if (pathkey.GetValueKind("Default Provider") == RegistryValueKind.String)
                                {
                                    defprovider = (String)pathkey.GetValue("Default Provider");
                                }
                            }
                        }
                    }
                }

                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (RegistryKey pathkey = localKey.OpenSubKey("SOFTWARE\\Zalrifen"))
                    {
                        if (pathkey == null) return;
                        var names = pathkey.GetValueNames();
                        foreach (var name in names)
                        {
                            if (name == "Providers")
                            {
                                if (pathkey.GetValueKind("Providers") == RegistryValueKind.MultiString)
                                {
                                    providers = (string[])pathkey.GetValue("Providers");
                                }
                            }

                            if (name == "Default Provider")
                            {
                                if (pathkey.GetValueKind("Default Provider") == RegistryValueKind.String)
                                {
                                    defprovider = (String)pathkey.GetValue("Default Provider");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

    }

}

/*
 * Checks how CMConnection finds a company's connection and folders across app.config, a settings
 * file and the registry, and how AppSettings edits its XML file. Each CMConnectionTests instance
 * points CMConnection at its own settings file. Register writes encrypted registry values for a
 * company letter and Settings writes the same letter into the file, so a test can layer the
 * sources and see which one a look-up returns. Dispose deletes the registry keys for C, D and E
 * after every test.
 */
using System;
using System.IO;
using System.Xml;
using CardManager.CMConfiguration;
using Microsoft.Win32;
using Xunit;
using Zalrifen.Shared.Utility;

namespace CMAutomation.Tests
{
    /// <summary>
    /// CMConnection's look-ups through app.config, the settings file and the registry. Company
    /// letters C, D and E are kept for these tests; their registry keys are removed afterwards.
    /// </summary>
    public class CMConnectionTests : IDisposable
    {
        /// <summary>
        /// Registry path under the current user that Dispose joins to each key name and letter.
        /// </summary>
        const string DataSources = @"Software\Zalrifen\Card Manager\2.0\Data Sources\";
        readonly CMConnection cx = new CMConnection();
        readonly string settingsFile = Path.Combine(Automation.NewFolder(), "CMSettings.xml");

        public CMConnectionTests()
        {
            // CMConnection reads settings through static state, so each instance re-points it at
            // this test's file before any look-up.
            CMConnection.InitAppSettings(settingsFile);
        }

        void Register(string letter, string server)
        {
            // DS Connection holds the encrypted ADO string from EncodeADO, built with an empty
            // user and password and the SQLOLEDB.1 provider. The images folder is stored as plain
            // text.
            cx.WriteRegistryBinary("Data Sources\\Card Manager Company Database " + letter, "DS Connection",
                Crypto.StringEncrypt(cx.EncodeADO(server, "", "CMCompany" + letter, "", "", false, "SQLOLEDB.1", "")));
            cx.WriteRegistryString("Data Sources\\Images Folder for Company " + letter, "DS Local Path", "registryimages" + letter);
        }

        void Settings(string letter, string server)
        {
            var settings = new AppSettings(settingsFile);
            XmlNode connection = settings.NewConnection("Company Data Source");
            settings.AddAttribute(connection, "Data_Source", server);
            settings.AddAttribute(connection, "Database", "CMCompany" + letter);
            // Both nodes are saved under the same company letter: the connection first, then the
            // images folder.
            settings.SetConnection(letter, connection);
            XmlNode images = settings.NewConnection("Images Folder");
            settings.AddAttribute(images, "Folder_Path", "settingsimages" + letter);
            settings.SetConnection(letter, images);
            settings.SaveSettings();
            // Reloads CMConnection after the save so the next look-up reads the new file.
            CMConnection.InitAppSettings(settingsFile);
        }

        [Fact]
        public void ConfigWinsOverSettingsWhichWinOverRegistry()
        {
            foreach (string letter in new[] { "C", "D" })
            {
                Register(letter, "registryserver");
                Settings(letter, "settingsserver");
            }

            // C also exists in the registry and the settings file, yet its DSN, provider and
            // folder are expected from app.config.
            cx.LoadConnection("C");
            Assert.Equal("Data Source=configserver;Initial Catalog=CMCompanyC;User ID=u;Password=p", cx.DSN);
            Assert.Equal("MSOLEDBSQL", cx.Provider);
            Assert.Equal("configimages", cx.LoadPath("C", "Images"));

            // D has no app.config values in these expectations, so the settings file wins over the
            // registry.
            cx.LoadConnection("D");
            Assert.Equal("settingsserver", cx.Server);
            Assert.Contains("Data Source=settingsserver;", cx.DSN);
            Assert.Equal("settingsimagesD", cx.LoadPath("D", "Images"));
        }

        [Fact]
        public void RegistryValuesAreWrittenBackToTheSettingsFile()
        {
            // A connection key that holds only a type value gives an empty DSN.
            cx.WriteRegistryString("Data Sources\\Card Manager Company Database E", "DS Connection Type", "2");
            cx.LoadConnection("E");
            Assert.Equal("", cx.DSN);

            Register("E", "registryserver");
            cx.LoadConnection("E");
            Assert.Equal("registryserver", cx.Server);
            Assert.Equal("SQLOLEDB.1", cx.Provider);
            Assert.Equal("", cx.AutoTranslate);
            Assert.Equal("registryimagesE", cx.LoadPath("E", "Images"));

            cx.WriteRegistryString("Data Sources\\Images Folder for Company E", "DS Local Path", "changed");
            // AllowRegistry false makes this instance read only the settings file. Its matching
            // DSN and folder show that the earlier registry load was copied into the file, and the
            // registry's later "changed" path is not seen.
            var settingsOnly = new CMConnection { AllowRegistry = false };
            settingsOnly.LoadConnection("E");
            Assert.Equal(cx.DSN, settingsOnly.DSN);
            Assert.Equal("SQLOLEDB.1", settingsOnly.Provider);
            Assert.Equal("<default-password>", settingsOnly.Pwd);
            Assert.Equal("registryimagesE", settingsOnly.LoadPath("E", "Images"));
            // Reads the raw file to confirm that the images node was written.
            Assert.Contains("ID=\"Images Folder\" Folder_Path=\"registryimagesE\"", File.ReadAllText(settingsFile));
        }

        [Fact]
        public void FolderLookupsTrimTheSeparatorAndCheckTheFolder()
        {
            string folder = Automation.NewFolder();
            // The stored path ends in a backslash. The look-up trims it, and the folder exists
            // afterwards even though the test never creates it.
            cx.WriteRegistryString("Data Sources\\Images Folder for Company E", "DS Local Path", Path.Combine(folder, "images") + "\\");
            Assert.Equal(Path.Combine(folder, "images"), cx.LoadImagesPath("E"));
            Assert.True(Directory.Exists(Path.Combine(folder, "images")));

            cx.WriteRegistryString("Data Sources\\Custom Reports Folder for Company E", "DS Local Path", Path.Combine(folder, "missing"));
            // A custom reports path whose folder does not exist gives an empty string.
            Assert.Equal("", cx.LoadCustomReports("E"));
        }

        [Fact]
        public void ConnectionStringParts()
        {
            // Keys match regardless of case, so 'a=' finds A=1. A key that is absent gives an
            // empty string.
            Assert.Equal("1", cx.GetConString("A=1;B=2;C=3", "a="));
            Assert.Equal("2", cx.GetConString("A=1;B=2;C=3", "B="));
            Assert.Equal("3", cx.GetConString("A=1;B=2;C=3", "C="));
            Assert.Equal("", cx.GetConString("A=1;B=2;C=3", "D="));

            string ado = cx.EncodeADO("server", "mirror", "db", "", "", false, "MSOLEDBSQL", "True");
            cx.DSN = ado;
            cx.DecodeADOCompany();
            // An empty user given to EncodeADO decodes back as the user ID 'cardman'.
            Assert.Equal(new[] { "server", "mirror", "db", "cardman", "MSOLEDBSQL", "True" }, new[] { cx.Server, cx.FailOver, cx.Database, cx.UID, cx.Provider, cx.AutoTranslate });
            // With integrated security on, BuilddotNet writes SSPI instead of a user and password,
            // turns on MultipleActiveResultSets and adds the mirror as failover partner.
            Assert.Equal("Persist Security Info=true;Initial Catalog=db;Data Source=server;MultipleActiveResultSets=True;Failover Partner=mirror;Integrated Security=SSPI",
                cx.BuilddotNet("server", "mirror", "db", "", "", true, "", ""));
        }

        [Fact]
        public void CryptoRoundTrip()
        {
            string plain = "Data Source=127.0.0.1,1433;Password=secret";
            // Encryption must change the text, and decryption must restore it exactly.
            Assert.NotEqual(plain, Crypto.StringEncrypt(plain));
            Assert.Equal(plain, Crypto.StringDecrypt(Crypto.StringEncrypt(plain)));
        }

        /// <summary>
        /// Runs after each test. The false argument skips keys that a test never created instead of
        /// throwing.
        /// </summary>
        public void Dispose()
        {
            foreach (string letter in new[] { "C", "D", "E" })
            {
                foreach (string name in new[] { "Card Manager Company Database ", "Images Folder for Company ", "Custom Reports Folder for Company " })
                    Registry.CurrentUser.DeleteSubKeyTree(DataSources + name + letter, false);
            }
        }
    }

    /// <summary>
    /// AppSettings values and connection nodes saved, reloaded and replaced in a file of their own.
    /// </summary>
    public class AppSettingsTests
    {
        [Fact]
        public void ValuesAndConnectionsAreReplacedInPlaceAcrossReload()
        {
            string file = Path.Combine(Automation.NewFolder(), "CMSettings.xml");
            var settings = new AppSettings(file);
            // A value that was never saved reads as null.
            Assert.Null(settings.GetValue("A", "Printer"));
            settings.SaveValue("A", "Printer", "P1");
            foreach (string id in new[] { "First", "Second", "Third" })
                settings.SetConnection("A", settings.NewConnection(id));
            settings.SaveSettings();

            settings = new AppSettings(file);
            settings.SaveValue("A", "Printer", "P2");
            XmlNode second = settings.NewConnection("Second");
            settings.AddAttribute(second, "Folder_Path", "new");
            // Setting "Second" again replaces the existing node where it stands, so it stays
            // before "Third".
            settings.SetConnection("A", second);
            settings.SaveSettings();

            settings = new AppSettings(file);
            Assert.Equal("P2", settings.GetValue("A", "Printer"));
            Assert.Equal("new", settings.GetConnection("A", "Second").Attributes["Folder_Path"].Value);
            Assert.Equal("Third", settings.GetConnection("A", "Second").NextSibling.Attributes["ID"].Value);
            Assert.Null(settings.GetConnection("B", "Second"));
            // Two saves for company A still leave a single Setting element in the file.
            Assert.Equal(1, new XmlDocument { InnerXml = File.ReadAllText(file) }.SelectNodes("//Setting").Count);

            // A file with a comment before its root element still loads and accepts new values.
            File.WriteAllText(file, "<?xml version=\"1.0\"?><!-- settings --><Settings></Settings>");
            settings = new AppSettings(file);
            settings.SaveValue("A", "Printer", "P3");
            Assert.Equal("P3", settings.GetValue("A", "Printer"));
        }
    }
}

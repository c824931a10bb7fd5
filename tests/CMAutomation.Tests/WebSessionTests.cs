/*
 * Exercises webSession against the CMSystem catalog of a shared StandIn, and against connection
 * profiles written into the Mono registry through CMConnection. One test takes a session through
 * create, load by GUID, updates from two instances, load by UID, and delete. The other tests check
 * how a profile's stored connection is read back, and how connection strings are rewritten into a
 * session's company key. xUnit builds a new instance for each test, so Dispose removes the profile
 * subkey after every test.
 */
using System;
using System.Text;
using CardManager.CMConfiguration;
using Microsoft.Win32;
using Xunit;
using Zalrifen.Shared.Utility;
using Zalrifen.Web;

namespace CMAutomation.Tests
{
    public class WebSessionTests : IClassFixture<StandIn>, IDisposable
    {
        /// <summary>
        /// Registry subkey name under Data Sources. The company letter T in later calls selects
        /// this profile.
        /// </summary>
        const string Profile = "Card Manager Company Database T";
        readonly string system;

        public WebSessionTests(StandIn server)
        {
            system = server.ConnectionString("CMSystem");
        }

        [Fact]
        public void CreateLoadUpdateDeleteRoundTrip()
        {
            var session = new webSession(system);
            Guid guid;
            // The GUID comes back through the out parameter, and a saved row must get a nonzero
            // UID.
            Assert.True(session.createSession("OPERATOR1", "A", "company key", "HostNameOfTwentyFiveChars", "p=1", out guid));
            Assert.NotEqual(0, session.UID);

            var byGuid = new webSession(system);
            Assert.True(byGuid.loadSession(guid));
            // Host and parameters are passed in the opposite order to how they are compared here,
            // which catches swapped columns.
            Assert.Equal(new object[] { "OPERATOR1", "A", "company key", "p=1", "HostNameOfTwentyFiveChars", true, session.UID },
                new object[] { byGuid.Operator, byGuid.CompanyLetter, byGuid.CompanyKey, byGuid.Parameters, byGuid.Host, byGuid.Active, byGuid.UID });
            // Allows up to 4 ms between the in-memory and stored connection times.
            Assert.Equal(session.Connected.Value, byGuid.Connected.Value, TimeSpan.FromMilliseconds(4));

            Assert.True(session.updateSession(new string('x', 600), false));
            // This update comes from a second instance. The UID load below shows that both updates
            // reached the same row without overwriting each other.
            Assert.True(byGuid.updateCompanyKey("new key"));
            var byUid = new webSession(system);
            Assert.True(byUid.loadSession(session.UID));
            Assert.Equal(new object[] { guid, "HostNameOfTwentyFiveChars", 600, false, "new key" },
                new object[] { byUid.GUID, byUid.Host, byUid.Parameters.Length, byUid.Active, byUid.CompanyKey });
            // byGuid still held the old parameters until this reload.
            Assert.True(byGuid.loadSession(guid));
            Assert.Equal(600, byGuid.Parameters.Length);

            Assert.True(session.deleteSession());
            Assert.False(new webSession(system).loadSession(guid));
            // Without a connection string, createSession reports failure rather than throwing.
            Assert.False(new webSession().createSession("OPERATOR1", "A", "", "", "", out guid));
        }

        [Fact]
        public void ConnectionSettingsFromTheRegistry()
        {
            var cx = new CMConnection();
            string stored = "Provider=MSOLEDBSQL;Initial Catalog=CMCompanyT;Data Source=server;User Id=op;Password=pw;Failover Partner=mirror";
            // Connection type 2 with local type 0 returns the decrypted stored string unchanged.
            cx.WriteRegistryBinary("Data Sources\\" + Profile, "DS Connection", Crypto.StringEncrypt(stored));
            cx.WriteRegistryString("Data Sources\\" + Profile, "DS Connection Type", "2");
            cx.WriteRegistryString("Data Sources\\" + Profile, "DS Local Type", "0");
            Assert.Equal(stored, webSession.GetConnectionSettings(Profile));

            // Local type 1 makes the result the local path instead.
            cx.WriteRegistryString("Data Sources\\" + Profile, "DS Local Type", "1");
            cx.WriteRegistryString("Data Sources\\" + Profile, "DS Local Path", "/data/T");
            Assert.Equal("/data/T", webSession.GetConnectionSettings(Profile));
            // A missing profile gives null, but a blank name throws ArgumentException.
            Assert.Null(webSession.GetConnectionSettings("No Such Profile"));
            Assert.Throws<ArgumentException>(() => webSession.GetConnectionSettings(" "));
        }

        [Fact]
        public void DecodeConnectionStringAndCompanyKeyFromRegistry()
        {
            // Data Source becomes Server and Initial Catalog becomes Database. With SSPI and no
            // password, User ID is dropped. Fixed options and Workstation ID=WebApp are appended.
            Assert.Equal("Server=s;Database=d;Integrated Security=SSPI;Persist Security Info=True;MultipleActiveResultSets=True;Workstation ID=WebApp;",
                webSession.DecodeConnectionString("Data Source=s;Initial Catalog=d;Integrated Security=SSPI;User ID=u"));
            // When a password is present, the lowercase sspi setting is dropped and the
            // credentials are kept, with Failover Partner following Database.
            Assert.Equal("Server=s;Database=d;Failover Partner=m;User ID=u;Password=p;Persist Security Info=True;MultipleActiveResultSets=True;Workstation ID=WebApp;",
                webSession.DecodeConnectionString("Data Source=s;Initial Catalog=d;Failover Partner=m;Integrated Security=sspi;User ID=u;Password=p"));
            Assert.Equal("", webSession.DecodeConnectionString(""));

            var cx = new CMConnection();
            cx.WriteRegistryBinary("Data Sources\\" + Profile, "DS Connection", Crypto.StringEncrypt("Data Source=server;Initial Catalog=CMCompanyT;User Id=op;Password=pw"));
            cx.WriteRegistryString("Data Sources\\" + Profile, "DS Connection Type", "2");
            cx.WriteRegistryString("Data Sources\\" + Profile, "DS Local Type", "0");
            var session = new webSession(system);
            Guid guid;
            Assert.True(session.createSession("OPERATOR1", "T", "old key", "Host1", "", out guid));
            // Reads the profile for letter T and rewrites it. Workstation ID takes the session
            // host, Host1, instead of WebApp.
            Assert.True(session.updateCompanyKeyFromRegistry());
            var loaded = new webSession(system);
            Assert.True(loaded.loadSession(guid));
            Assert.Equal("Server=server;Database=CMCompanyT;User ID=op;Password=pw;Persist Security Info=True;MultipleActiveResultSets=True;Workstation ID=Host1;", loaded.CompanyKey);
            session.deleteSession();

            Assert.True(session.createSession("OPERATOR1", "Z", "old key", "Host1", "", out guid));
            // No profile exists for letter Z, so the update fails.
            Assert.False(session.updateCompanyKeyFromRegistry());
            session.deleteSession();
        }

        public void Dispose()
        {
            // Passing false avoids an error when a test wrote no profile.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Zalrifen\Card Manager\2.0\Data Sources\" + Profile, false);
        }
    }
}

/*
 * Runs CMAutomation.exe against a shared StandIn. The tests check that /trace logs the system
 * connection with its password masked, and that a company lacking an auto reports folder stops
 * before any action runs.
 */
using Xunit;

namespace CMAutomation.Tests
{
    public class ConnectionLoadingTests : IClassFixture<StandIn>
    {
        readonly StandIn server;

        public ConnectionLoadingTests(StandIn server)
        {
            this.server = server;
        }

        [Fact]
        public void UnknownActionIsLoggedAndCompleted()
        {
            var output = server.Run("/d:A", "/a:nosuchaction", "/trace");
            Assert.Contains("TRACE SDB Data Source=127.0.0.1," + server.Port + ";Initial Catalog=CMSystem", output);
            Assert.Contains("Password=*****", output);
            Assert.Contains("Invalid Action nosuchaction", output);
            // IndexOf returns -1 when text is absent, so this also fails if the completion line is
            // missing.
            Assert.True(output.IndexOf("Invalid Action nosuchaction") < output.IndexOf("Running Action nosuchaction Complete"));
        }

        [Fact]
        public void CompanyWithoutAutoReportsFolderStops()
        {
            var output = server.Run("/d:B", "/a:is_importcredits");
            Assert.Contains("No auto reports folder loaded", output);
            Assert.DoesNotContain("Running Action", output);
        }
    }
}

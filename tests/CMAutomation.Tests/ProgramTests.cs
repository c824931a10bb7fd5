/*
 * Runs the program without the StandIn fixture to check its start-up messages for a missing
 * action, a blank company letter and the trace switch.
 */
using Xunit;

namespace CMAutomation.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoActionIsReported()
        {
            var output = Automation.Run(null, "/d:A");
            Assert.Contains("Card Manager Automation", output);
            Assert.Contains("No action specified", output);
        }

        [Fact]
        public void BlankCompanyIsReported()
        {
            // The quotes keep the space as the company value, and a letter that is only blank is
            // reported.
            var output = Automation.Run(null, "\"/d: \"", "/a:is_importorders");
            Assert.Contains("No company letter specified", output);
            Assert.DoesNotContain("No action specified", output);
        }

        [Fact]
        public void TraceSwitchPrintsTraceLines()
        {
            // No company letter is given, yet the run must print its trace lines without an
            // exception.
            var output = Automation.Run(null, "/a:x", "/trace");
            Assert.DoesNotContain("Exception", output);
            Assert.Contains("TRACE Trace True", output);
            Assert.Contains("TRACE Test False", output);
        }
    }
}

/*
 * Checks how runAction splits its parameter string into named items, and how parameteritem turns
 * an item's text into bool, int, short and date values.
 */
using System;
using Xunit;
using Zalrifen.CMAutomation;

namespace CMAutomation.Tests
{
    public class ParameterTests
    {
        [Fact]
        public void ItemsWithoutSeparatorAreDropped()
        {
            // Items are split on |, and both ':' and '=' separate a name from its value. 'junk'
            // has neither, so it is dropped and B moves to index 1. The second 'a' sits at index
            // 2, but the look-up, which ignores case, returns the first one at index 0.
            var action = new runAction("A", "x", false, "a:1|junk|B=2|a=3", false, "AUTO");
            Assert.Equal(0, action.GetParameterIndex("A"));
            Assert.Equal(1, action.GetParameterIndex("b"));
            Assert.Equal(-1, action.GetParameterIndex("junk"));
            Assert.Equal(-1, new runAction("A", "x", false, "", false, "AUTO").GetParameterIndex("a"));
        }

        [Fact]
        public void BoolIntAndDateKeywords()
        {
            // Yes, t, 1 and -1 read as true. Any other text, including 2 and the empty string,
            // reads as false.
            foreach (string yes in new[] { "Yes", "t", "1", "-1" })
                Assert.True(new parameteritem("p", yes).getBool());
            foreach (string no in new[] { "no", "0", "2", "" })
                Assert.False(new parameteritem("p", no).getBool());

            Assert.Equal(12, new parameteritem("p", "12").getint());
            Assert.Null(new parameteritem("p", "x").getint());
            // Text that is not a number, or that is out of range for the type, gives null instead
            // of throwing.
            Assert.Null(new parameteritem("p", "99999999999").getint());
            Assert.Equal((short)-1, new parameteritem("p", "-1").getInt16());
            Assert.Null(new parameteritem("p", "70000").getInt16());

            Assert.Equal(DateTime.Today, new parameteritem("p", "Today").getDateTime());
            // 'today' followed by a number adds that many days. 'all' gives 31 Dec 2099, and text
            // that is not a date gives 1 Jan 1900.
            Assert.Equal(DateTime.Today.AddDays(3), new parameteritem("p", "today3").getDateTime());
            Assert.Equal(new DateTime(2099, 12, 31), new parameteritem("p", "all").getDateTime());
            Assert.Equal(new DateTime(2026, 1, 5), new parameteritem("p", "2026-01-05").getDateTime());
            Assert.Equal(new DateTime(1900, 1, 1), new parameteritem("p", "soon").getDateTime());
        }
    }
}

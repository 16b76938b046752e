/*
 * Checks that ParceTelnet indexes whitespace-separated fields from zero and keys parceDict only by
 * fields that parse as integers.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Monitor.Tests
{
    public class ParceTelnetTests
    {
        [Fact]
        public void Fields_are_counted_from_zero_and_only_integers_kept()
        {
            // The double space and tab act as single separators, so "10" is field 6 and "-5" is
            // field 7, while "val1" (0) and "x" (8) are skipped.
            var p = new ParceTelnet("val1 =  0 0 0 0\t10 -5 x");
            Assert.Equal(10, p.parceDict[6].iValue);
            Assert.Equal(-5, p.parceDict[7].iValue);
            Assert.False(p.parceDict.ContainsKey(0));
            Assert.False(p.parceDict.ContainsKey(8));
        }
    }
}

/*
 * Checks ModGraphic traces through their shared ModGraphGroup: the group's bounds over all samples
 * of its traces, its change event, and the value of one trace looked up by time; the group is
 * built with a null argument.
 */
using System.Drawing;
using Xunit;

namespace Monitor.Tests
{
    public class ModGraphicTests
    {
        [Fact]
        public void Traces_of_one_group_share_bounds_over_all_their_samples()
        {
            var g = new ModGraphGroup(null);
            int changes = 0;
            g.MinMaxChangedEvent += (s, e) => changes++;
            var a = new ModGraphic(1, Color.Red, "A", false, g);
            var b = new ModGraphic(2, Color.Blue, "B", false, g);
            a.vSetValue(0, 10);
            a.vSetValue(1, 50);
            b.vSetValue(0, 30);
            Assert.Equal(10, g.Min);
            Assert.Equal(50, g.Max);
            // Three samples give a single change notice; the later 30 lies inside 10..50.
            Assert.Equal(1, changes);
            b.vSetValue(1, 70);
            Assert.Equal(70, g.Max);
            // Only a value outside the bounds, here 70 above 50, raises another notice.
            Assert.Equal(2, changes);
        }

        [Fact]
        public void Value_at_time_is_exact_interpolated_or_held_at_the_ends()
        {
            var t = new ModGraphic(1, Color.Red, "A", false, new ModGraphGroup(null));
            // A trace with no samples gives 0.
            Assert.Equal(0, t.iGetValueAtTime(5));
            t.vSetValue(100, 10);
            t.vSetValue(200, 30);
            Assert.Equal(10, t.iGetValueAtTime(100));
            // 150 lies halfway from 100 to 200, so 10 + (30 − 10) × 50 / 100 = 20.
            Assert.Equal(20, t.iGetValueAtTime(150));
            // Before the first sample and after the last, the end value is held.
            Assert.Equal(10, t.iGetValueAtTime(50));
            Assert.Equal(30, t.iGetValueAtTime(250));
        }
    }
}

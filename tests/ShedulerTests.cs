/*
 * Checks that TaskSheduler calls its action repeatedly on a 20 ms interval and makes no further
 * calls once it is stopped.
 */
using System.Threading;
using Xunit;

namespace BL.Tests
{
    public class ShedulerTests
    {
        [Fact]
        public void RunsItsActionEveryIntervalUntilStopped()
        {
            int runs = 0;
            TaskSheduler sheduler = new TaskSheduler(() => Interlocked.Increment(ref runs), 20);
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref runs) >= 2, 5000));

            sheduler.Stop();
            // The pause lets any run already under way finish before the count is taken, so only
            // runs started later would fail the check.
            Thread.Sleep(100);
            int runs_after_stop = Volatile.Read(ref runs);
            Thread.Sleep(200);
            Assert.Equal(runs_after_stop, Volatile.Read(ref runs));
        }
    }
}

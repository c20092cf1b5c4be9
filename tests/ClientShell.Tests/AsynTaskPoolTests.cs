/*
 * Checks that an AsynTaskPool with one worker calls the DoWork of each AsyncWorkItem it is given,
 * even one that hides DoWork rather than overriding it, and that the items finish in the order
 * added.
 */
using System.Collections.Generic;
using System.Threading;
using GladCoreLib;
using Xunit;

namespace ClientShell.Tests
{
    public class AsynTaskPoolTests
    {
        // Declares DoWork as the client's work items do: its own method, not an override.
        class Step : AsyncWorkItem
        {
            readonly List<int> mDone;
            readonly int mN;

            public Step(List<int> done, int n) : base()
            {
                mDone = done;
                mN = n;
            }

            public void DoWork()
            {
                // Item 0 sleeps 100 ms, so a later item could only finish before it if items ran
                // side by side or out of order.
                Thread.Sleep(mN == 0 ? 100 : 0);
                lock (mDone) mDone.Add(mN);
            }
        }

        [Fact]
        public void APoolOfOneRunsEachItemsDoWorkInTheOrderAdded()
        {
            var pool = new AsynTaskPool(1);
            var done = new List<int>();
            for (int i = 0; i < 4; i++)
                pool.AddTaskItem(new Step(done, i));
            for (int i = 0; i < 50 && done.Count < 4; i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { 0, 1, 2, 3 }, done);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace GladCoreLib
{
    /// <summary>
    /// A piece of work for an AsynTaskPool. The work is the item's own public DoWork(), which the
    /// item types declare themselves (without override), so the pool looks it up on the item's
    /// type.
    /// </summary>
    public class AsyncWorkItem
    {
        public AsyncWorkItem()
        {
        }

        internal void Run()
        {
            MethodInfo m = GetType().GetMethod("DoWork", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            m.Invoke(this, null);
        }
    }

    /// <summary>
    /// A fixed number of worker threads taking queued items in the order they were added.
    /// </summary>
    public class AsynTaskPool
    {
        BlockingCollection<AsyncWorkItem> mQueue = new BlockingCollection<AsyncWorkItem>();

        public AsynTaskPool(int workers)
        {
            for (int i = 0; i < workers; i++)
                new Thread(Work) { IsBackground = true, Name = "AsynTaskPool" }.Start();
        }

        public void AddTaskItem(AsyncWorkItem item)
        {
            mQueue.Add(item);
        }

        void Work()
        {
            foreach (AsyncWorkItem item in mQueue.GetConsumingEnumerable())
            {
                try
                {
                    item.Run();
                }
                catch (Exception e)
                {
                    GTrace.TraceException("[AsynTaskPool][run]" + item.GetType().Name, e.InnerException ?? e);
                }
            }
        }
    }
}

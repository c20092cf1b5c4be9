using System;
using GladCoreLib;

namespace ClientShell
{
    /// <summary>
    /// Maps the shared counter block ("WOSSYSTRACECOUNTERS") for TraceCounter and keeps the trace
    /// level in it.
    /// </summary>
    public static class TraceCounterWin
    {
        private static MemoryMappedFile mMMF = null;

        /// <summary>
        /// The client sets the trace level in the block; any other process takes it from there.
        /// </summary>
        public static void Initialize(bool RunAsClient)
        {
            if (mMMF == null)
            {
                mMMF = new MemoryMappedFile("WOSSYSTRACECOUNTERS", TraceCounter.MaxCounters * sizeof(uint));
                if (mMMF.MemoryBlock == IntPtr.Zero)
                {
                    GTrace.TraceE("[TraceCounterWin][Initialize]no memory block");
                    return;
                }
                TraceCounter.Attach(mMMF.MemoryBlock);
            }
            if (RunAsClient)
                TraceCounter.SetCounter(TraceCounter.TRACE_LEVEL_ID, GTrace.Level);
            else if (TraceCounter.GetCounter(TraceCounter.TRACE_LEVEL_ID) != 0)
                GTrace.Level = TraceCounter.GetCounter(TraceCounter.TRACE_LEVEL_ID);
        }

        public static void SetTraceLevel(uint Level)
        {
            GTrace.Level = Level;
            TraceCounter.SetCounter(TraceCounter.TRACE_LEVEL_ID, Level);
        }
    }
}

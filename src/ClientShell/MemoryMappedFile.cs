using System;
using System.IO.MemoryMappedFiles;

namespace ClientShell
{
    /// <summary>
    /// A named block of shared memory of the given size, created by the first process that asks
    /// for the name and opened by the others. MemoryBlock is IntPtr.Zero when it can't be mapped.
    /// </summary>
    public class MemoryMappedFile : IDisposable
    {
        private System.IO.MemoryMappedFiles.MemoryMappedFile mMap;
        private MemoryMappedViewAccessor mView;

        public IntPtr MemoryBlock { get; private set; }

        public unsafe MemoryMappedFile(string Name, long Size)
        {
            try
            {
                mMap = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(Name, Size);
                mView = mMap.CreateViewAccessor(0, Size);
                byte* p = null;
                mView.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
                MemoryBlock = new IntPtr(p);
            }
            catch (Exception excep)
            {
                GladCoreLib.GTrace.TraceE("[MemoryMappedFile]" + Name + ":" + excep.Message);
                MemoryBlock = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            if (mView != null)
            {
                if (MemoryBlock != IntPtr.Zero) mView.SafeMemoryMappedViewHandle.ReleasePointer();
                mView.Dispose();
            }
            mMap?.Dispose();
            MemoryBlock = IntPtr.Zero;
        }
    }
}

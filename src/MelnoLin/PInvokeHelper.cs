/*
 * Provides two interop helpers. PinnedObject keeps a managed object pinned from construction until
 * Dispose. CFCallbackParameters wraps a pointer to a native callback parameter block and reads
 * each per-callback layout from it on demand. FetchPlaceholders is the one view that does more
 * than copy: it turns the native pattern pointer into a managed string and returns it in
 * CFFetchPlaceholdersPara.
 */
using System;
using System.Runtime.InteropServices;
using static System.Int16;

namespace MelnoLin
{
    /// <summary>
    /// PinnedObject转换类
    /// </summary>
    public class PinnedObject : IDisposable
    {
        /// <summary>
        /// True when the constructor received null, or after Dispose has freed the handle.
        /// </summary>
        public bool IsInvalid { get => !pinnedArray.IsAllocated; }
        private readonly int mOffset;
        private GCHandle pinnedArray;

        public PinnedObject(object obj, int offset = 0)
        {
            mOffset = offset;
            SetObject(obj);
        }

        public void Dispose()
        {
            // The check makes repeated Dispose calls harmless, because Free clears the handle and
            // IsAllocated then reads false.
            if (pinnedArray.IsAllocated)
                pinnedArray.Free();
        }

        protected void SetObject(object obj)
        {
            // A null object leaves the handle unallocated instead of throwing, so IsInvalid
            // reports true.
            if (obj != null)
                pinnedArray = GCHandle.Alloc(obj, GCHandleType.Pinned);
        }
    }

    public class CFCallbackParameters
    {
        /// <summary>
        /// Only the pointer is stored and no copy is taken. RawData must therefore stay valid for
        /// as long as any property is read, since each access dereferences it again.
        /// </summary>
        public CFCallbackParameters(System.IntPtr RawData)
        {
            mRawData = RawData;
        }

        /// <summary>
        /// Every property reads from 8 bytes past RawData, where the 8-byte-aligned union starts
        /// after the 32-bit ParamSize, and copies a new struct on each access.
        /// </summary>
        public CF_CANCEL Cancel => (CF_CANCEL)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(CF_CANCEL));
        public CF_CLOSECOMPLETION CloseCompletion => (CF_CLOSECOMPLETION)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(CF_CLOSECOMPLETION));
        public CF_DEHYDRATE Dehydrate => (CF_DEHYDRATE)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(CF_DEHYDRATE));
        public RAW_CF_DEHYDRATECOMPLETION DehydrateCompletion => (RAW_CF_DEHYDRATECOMPLETION)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(RAW_CF_DEHYDRATECOMPLETION));
        public RAW_CF_DELETE Delete => (RAW_CF_DELETE)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(RAW_CF_DELETE));
        public RAW_CF_DELETECOMPLETION DeleteCompletion => (RAW_CF_DELETECOMPLETION)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(RAW_CF_DELETECOMPLETION));
        public RAW_CF_FETCHDATA FetchData => (RAW_CF_FETCHDATA)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(RAW_CF_FETCHDATA));
        public CFFetchPlaceholdersPara FetchPlaceholders
        {
            get
            {

                CFFetchPlaceholdersPara fph = new CFFetchPlaceholdersPara();
                // Pattern comes back as a raw pointer here, so the string is copied out explicitly
                // below instead of by the marshaler.
                RAW_CF_FETCHPLACEHOLDERS raw = (RAW_CF_FETCHPLACEHOLDERS)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(RAW_CF_FETCHPLACEHOLDERS));


                fph.Flags = raw.Flags;
                // A null pattern pointer becomes an empty string, so callers always get a non-null
                // Pattern.
                if (raw.Pattern != IntPtr.Zero)
                    fph.Pattern = Marshal.PtrToStringUni(raw.Pattern);
                else
                    fph.Pattern = "";

                return fph;
            }
        }
        public CF_OPENCOMPLETION OpenCompletion => (CF_OPENCOMPLETION)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(CF_OPENCOMPLETION));
        public RAW_CF_RENAME Rename => (RAW_CF_RENAME)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(RAW_CF_RENAME));
        public RAW_CF_RENAMECOMPLETION RenameCompletion => (RAW_CF_RENAMECOMPLETION)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(RAW_CF_RENAMECOMPLETION));
        public RAW_CF_VALIDATEDATA ValidateData => (RAW_CF_VALIDATEDATA)Marshal.PtrToStructure(IntPtr.Add(mRawData, 8), typeof(RAW_CF_VALIDATEDATA));
        private IntPtr mRawData = IntPtr.Zero;
    }

    /// <summary>
    /// Managed snapshot of the placeholder enumeration parameters, no longer tied to the native
    /// memory once it is built.
    /// </summary>
    public class CFFetchPlaceholdersPara
    {
        public CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS Flags;
        public string Pattern;
    }
}

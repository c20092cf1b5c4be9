/*
 * Mirrors the native callback parameter block as a fixed 64-byte layout: a 32-bit size, 4 bytes of
 * padding, and a 56-byte buffer that holds one of several per-callback layouts sharing the same
 * storage. Each typed property calls GetParam, which pins the buffer, copies its bytes into a
 * fresh instance of the requested nested struct, and then releases the pin. The nested structs
 * only describe layouts, so reading one that does not match the callback received yields whatever
 * those bytes happen to contain. String fields in the nested structs are read by following native
 * pointers stored inside the buffer.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace MelnoLin
{
    /// <summary>
    /// 定义 CF_CALLBACK_PARAMETERS 结构体，该结构体包含传递给同步引擎定义的回调的参数。 
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_PARAMETERS
    {
        /// <summary>
        /// 指示结构的大小（以字节为单位）。
        /// </summary>
        public UInt32 ParamSize;
        /// <summary>
        /// Keeps the buffer at byte offset 8 rather than 4, so the 64-bit fields of the nested
        /// layouts line up with the 8-byte alignment of the union; removing it would shift every
        /// field that GetParam reads by 4 bytes.
        /// </summary>
        private readonly UInt32 pad;

        /// <summary>
        /// 包含此结构中包含的有关每个回调参数的信息。 此字段的类型基于回调类型; 例如，CF_CALLBACK_TYPE_FETCH_DATA回调使用FetchData字段，而CF_CALLBACK_TYPE_CANCEL_FETCH_DATA回调使用Cancel字段。
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 56)]
        public byte[] Content;

        /// <summary>
        /// Cancel
        /// </summary>
        public CANCEL Cancel => GetParam<CANCEL>();

        /// <summary>
        /// Each of these accessors reads the same 56 bytes as a different layout and returns a new
        /// copy, so changing the returned struct does not change Content. Choosing the accessor
        /// that matches the callback type is left to the caller.
        /// </summary>
        public FETCHDATA FetchData => GetParam<FETCHDATA>();

        public VALIDATEDATA ValidateData => GetParam<VALIDATEDATA>();

        public FETCHPLACEHOLDERS FetchPlaceholders => GetParam<FETCHPLACEHOLDERS>();

        public OPENCOMPLETION OpenCompletion => GetParam<OPENCOMPLETION>();

        public CLOSECOMPLETION CloseCompletion => GetParam<CLOSECOMPLETION>();

        public DEHYDRATE Dehydrate => GetParam<DEHYDRATE>();

        public DEHYDRATECOMPLETION DehydrateCompletion => GetParam<DEHYDRATECOMPLETION>();

        public DELETE Delete => GetParam<DELETE>();

        public DELETECOMPLETION DeleteCompletion => GetParam<DELETECOMPLETION>();

        public RENAME Rename => GetParam<RENAME>();

        public RENAMECOMPLETION RenameCompletion => GetParam<RENAMECOMPLETION>();

#pragma warning disable IDE0060 // 删除未使用的参数
        /// <summary>
        /// T must be a struct whose marshaled size fits within the 56 bytes of Content, because
        /// PtrToStructure reads the full size of T from the start of the pinned array without
        /// checking it against the array's length.
        /// </summary>
        public T GetParam<T>() where T : struct
#pragma warning restore IDE0060 // 删除未使用的参数
        {
            // Pinning stops the garbage collector from moving the array while its address is
            // passed to the marshaler; an unpinned address could point to stale memory partway
            // through the copy.
            var pinnedContent = GCHandle.Alloc(Content, GCHandleType.Pinned);
            try
            {
                // PtrToStructure builds a boxed T from the bytes. For fields marked LPWStr, it
                // follows the pointer stored in the buffer and copies the UTF-16 text into a
                // managed string. The unboxing cast then yields a value copy.
                return (T)Marshal.PtrToStructure(pinnedContent.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                // Runs even when PtrToStructure throws, so a failed read never leaves the array
                // permanently pinned.
                pinnedContent.Free();
            }

        }

        /// <summary>
        /// CF_CALLBACK_PARAMETERS结构的取消字段包含有关要取消的I / O操作的参数。
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct CANCEL
        {
            /// <summary>
            /// Flags
            /// </summary>
            public CF_CALLBACK_CANCEL_FLAGS Flags;

            /// <summary>
            /// CANCELFETCHDATA
            /// </summary>
            public CANCELFETCHDATA FetchData;

            /// <summary>
            /// 由CF_CALLBACK_PARAMETERS结构的Cancel字段使用，以包含有关要取消的取回请求的参数。
            /// </summary>
            public struct CANCELFETCHDATA
            {
                /// <summary>
                /// 要取消的提货请求开始读取的文件中的字节偏移量。
                /// </summary>
                public Int64 FileOffset;

                /// <summary>
                /// 要取消的提取请求寻求读取的字节数。
                /// </summary>
                public Int64 Length;

            }

        }

        /// <summary>
        /// CF_CLOSECOMPLETION由CF_CALLBACK_PARAMETERS结构的CloseCompletion字段使用，以传递有关正在完成的关闭操作的信息。
        /// </summary>
        public struct CLOSECOMPLETION
        {
            /// <summary>
            /// F_CLOSE_COMPLETION_FLAG枚举值的组合，它定义在关闭操作完成时返回给同步引擎的信息。
            /// </summary>
            public CF_CALLBACK_CLOSE_COMPLETION_FLAGS Flags;

        }

        /// <summary>
        /// DEHYDRATE由CF_CALLBACK_PARAMETERS结构的Dehydrate字段使用，以包含有关脱水操作的信息。
        /// </summary>
        public struct DEHYDRATE
        {
            /// <summary>
            /// Describes the dehydration request and comes first, matching the native field order
            /// that PtrToStructure reads sequentially.
            /// </summary>
            public CF_CALLBACK_DEHYDRATE_FLAGS Flags;
            /// <summary>
            /// Read from the bytes directly after Flags, giving the reason the placeholder's data
            /// is being dropped.
            /// </summary>
            public CF_CALLBACK_DEHYDRATION_REASON Reason;
        }

        /// <summary>
        /// DEHYDRATECOMPLETION由CF_CALLBACK_PARAMETERS结构的DehydrateCompletion字段使用，以包含有关已完成的脱水（Dehydration）操作的信息。
        /// </summary>
        public struct DEHYDRATECOMPLETION
        {
            /// <summary>
            /// CF_DEHYDRATE_COMPLETION_FLAGS枚举值的组合，它定义在脱水(Dehydration)操作完成时返回给同步引擎的信息。
            /// </summary>
            public CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS Flags;

            /// <summary>
            /// 脱水(Dehydration)原因 CF_CALLBACK_DEHYDRATION_REASON值之一，它指示脱水(Dehydration)操作的原因。
            /// </summary>
            public CF_CALLBACK_DEHYDRATION_REASON Reason;

        }

        /// <summary>
        /// DELETE 由CF_CALLBACK_PARAMETERS结构的Delete字段使用，以包含有关要删除文件或目录的信息。
        /// </summary>
        public struct DELETE
        {
            /// <summary>
            /// CF_CALLBACK_DELETE_FLAGS枚举值的组合，它定义了为相关的CF_CALLBACK_TYPE_DELETE回调提供更多信息。
            /// </summary>
            public CF_CALLBACK_DELETE_FLAGS Flags;

        }

        /// <summary>
        /// 由CF_CALLBACK_PARAMETERS结构的DeleteCompletion字段使用，以包含有关正在完成的删除操作的信息。
        /// </summary>
        public struct DELETECOMPLETION
        {
            /// <summary>
            /// CF_CALLBACK_DELETE_COMPLETION_FLAGS枚举值的组合，它定义在删除相关操作完成时返回给同步引擎的信息。
            /// </summary>
            public CF_CALLBACK_DELETE_COMPLETION_FLAGS Flags;

        }

        /// <summary>
        /// 由CF_CALLBACK_PARAMETERS结构的FetchData字段使用，以包含有关要检索的数据的信息。
        /// </summary>
        public struct FETCHDATA
        {
            /// <summary>
            /// fetch数据请求信息
            /// </summary>
            public CF_CALLBACK_FETCH_DATA_FLAGS Flags;

            /// <summary>
            /// 必要数据偏移
            /// </summary>
            public Int64 RequiredFileOffset;

            /// <summary>
            /// 必要数据长度
            /// </summary>
            public Int64 RequiredLength;

            /// <summary>
            /// 可选数据偏移
            /// </summary>
            public Int64 OptionalFileOffset;

            /// <summary>
            /// 可选数据长度
            /// </summary>
            public Int64 OptionalLength;

            /// <summary>
            /// 上次脱水(Dehydration)发生的时间（如果正在取回文件的数据）。
            /// </summary>
            public Int64 LastDehydrationTime;

            /// <summary>
            /// 脱水(Dehydration)原因
            /// </summary>
            public CF_CALLBACK_DEHYDRATION_REASON LastDehydrationReason;

        }

        /// <summary>
        /// FETCHPLACEHOLDERS由CF_CALLBACK_PARAMETERS结构的FetchPlaceholders字段使用，以传递枚举的参数
        /// </summary>
        public struct FETCHPLACEHOLDERS
        {
            /// <summary>
            /// Flags for the enumeration request, read from the start of the buffer; Pattern
            /// follows as a pointer-sized field that is converted to a string during marshaling.
            /// </summary>
            public CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS Flags;

            /// <summary>
            /// 正在枚举的占位符包含的静态路径元素的通配符匹配模式。 这是一个输入字段，该字段是动态的(dynamic)，并由同步引擎在FETCH_PLACEHOLDERS回调的第一次调用中设置为NULL 。 模式匹配是确定性模式，并且支持Microsoft平台SDK中记录的通配符的子集
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Pattern;

        }

        /// <summary>
        /// OPENCOMPLETION 由CF_CALLBACK_PARAMETERS结构的OpenCompletion字段使用，以包含有关已完成的打开操作的信息
        /// </summary>
        public struct OPENCOMPLETION
        {
            /// <summary>
            /// CF_OPEN_COMPLETION_FLAGS枚举值的组合，它定义了在打开文件操作完成时返回给同步引擎的信息。
            /// </summary>
            public CF_CALLBACK_OPEN_COMPLETION_FLAGS Flags;

        }

        /// <summary>
        /// RENAME由CF_CALLBACK_PARAMETERS结构的Rename字段使用，以包含有关重命名或移动操作的信息。
        /// </summary>
        public struct RENAME
        {
            /// <summary>
            /// CF_CALLBACK_RENAME_FLAGS枚举值，它定义了为相关的CF_CALLBACK_TYPE_RENAME回调提供更多信息。
            /// </summary>
            public CF_CALLBACK_RENAME_FLAGS Flags;

            /// <summary>
            /// 包含重命名或移动操作结束的完整路径的目标文件路径和名称。
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string TargetPath;

        }

        /// <summary>
        /// 由CF_CALLBACK_PARAMETERS结构的RenameCompletion字段使用，以包含有关已完成的重命名操作的信息。
        /// </summary>
        public struct RENAMECOMPLETION
        {
            /// <summary>
            /// CF_CALLBACK_RENAME_COMPLETION_FLAGS枚举值的组合，它定义在操作完成时返回给同步引擎的信息。
            /// </summary>
            public CF_CALLBACK_RENAME_COMPLETION_FLAGS Flags;

            /// <summary>
            /// 包含重命名或移动操作开始的完整路径和文件名的源文件的路径
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string SourcePath;

        }

        /// <summary>
        /// 由CF_CALLBACK_PARAMETERS结构的Validate Data字段使用，以包含有关要验证的数据的信息。
        /// </summary>
        public struct VALIDATEDATA
        {
            /// <summary>
            /// fetch数据请求信息
            /// </summary>
            public CF_CALLBACK_VALIDATE_DATA_FLAGS Flags;

            /// <summary>
            /// 必要文件偏移
            /// </summary>
            public Int64 RequiredFileOffset;

            /// <summary>
            /// 必要数据长度
            /// </summary>
            public Int64 RequiredLength;

        }
    }

}

// Stand-in for the Windows Runtime types Windows.Storage.StorageFolder and
// Windows.Storage.Provider.StorageProviderSyncRootManager/Info, which exist only on Windows:
// the members that SyncEngine.RegisterSyncProviderEx calls, working on the real folders of this
// machine. The registered sync roots are kept for the life of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }
}

namespace Windows.Storage
{
    public interface IStorageFolder
    {
        string Path { get; }
    }

    public sealed class StorageFolder : IStorageFolder
    {
        public string Path { get; private set; }

        /// <summary>
        /// Fails with FileNotFoundException when no folder is at the path.
        /// </summary>
        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            // Only checks that a directory exists and returns a plain Task. The Windows method
            // returns an IAsyncOperation, and its folder also carries a name, attributes and file
            // access.
            return Task.Run(() =>
            {
                if (!Directory.Exists(path))
                    throw new FileNotFoundException("The system cannot find the folder specified.", path);
                return new StorageFolder { Path = path };
            });
        }
    }
}

namespace Windows.Storage.Provider
{
    using Windows.Storage.Streams;

    public enum StorageProviderHardlinkPolicy { None = 0 }

    /// <summary>
    /// Only Full is declared here, while the Windows enum also has Partial, Progressive and
    /// AlwaysFull.
    /// </summary>
    public enum StorageProviderHydrationPolicy { Full = 2 }

    [Flags]
    public enum StorageProviderHydrationPolicyModifier { None = 0 }

    [Flags]
    public enum StorageProviderInSyncPolicy { FileCreationTime = 0x1, DirectoryCreationTime = 0x10 }

    public enum StorageProviderPopulationPolicy { Full = 1 }

    public enum StorageProviderProtectionMode { Unknown = 0 }

    public sealed class StorageProviderSyncRootInfo
    {
        public string Id { get; set; }
        public string DisplayNameResource { get; set; }
        public string IconResource { get; set; }
        public string Version { get; set; }
        public Guid ProviderId { get; set; }
        public IStorageFolder Path { get; set; }
        public IBuffer Context { get; set; }
        public bool AllowPinning { get; set; }
        public bool ShowSiblingsAsGroup { get; set; }
        public Uri RecycleBinUri { get; set; }
        public StorageProviderHardlinkPolicy HardlinkPolicy { get; set; }
        public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
        public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
        public StorageProviderInSyncPolicy InSyncPolicy { get; set; }
        public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
        public StorageProviderProtectionMode ProtectionMode { get; set; }
    }

    public static class StorageProviderSyncRootManager
    {
        static readonly List<StorageProviderSyncRootInfo> mRoots = new List<StorageProviderSyncRootInfo>();

        /// <summary>
        /// A root registered again under the same Id replaces the earlier registration.
        /// </summary>
        public static void Register(StorageProviderSyncRootInfo syncRootInformation)
        {
            if (syncRootInformation == null || string.IsNullOrEmpty(syncRootInformation.Id) || syncRootInformation.Path == null)
                throw new ArgumentException("A sync root needs an Id and a Path.");
            lock (mRoots)
            {
                mRoots.RemoveAll(r => r.Id == syncRootInformation.Id);
                mRoots.Add(syncRootInformation);
            }
        }

        public static IReadOnlyList<StorageProviderSyncRootInfo> GetCurrentSyncRoots()
        {
            lock (mRoots)
                return mRoots.ToArray();
        }
    }
}

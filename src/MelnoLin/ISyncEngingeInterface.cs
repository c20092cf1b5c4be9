namespace MelnoLin
{
    using System;

    /// <summary>
    /// ISyncEngingeInterface is the interface for the sync engine that manages placeholders and sync providers.
    /// </summary>
    public interface ISyncEngingeInterface
    {
        /// <summary>
        /// Returns false on failure instead of throwing, so callers must check the result.
        /// </summary>
        bool ConvertToPlaceHolder(String LocalPath, String CloudPath, CF_CONVERT_FLAGS ConvertFlags);



        /// <summary>
        /// An unreadable path can come back as CF_PLACEHOLDER_STATE_INVALID, so test for that
        /// before checking any single bit.
        /// </summary>
        CF_PLACEHOLDER_STATE GetPlaceholderState(string LocalPath);

        bool SetInSyncState(String LocalPath, CF_IN_SYNC_STATE InSyncState);

        bool UpdatePlaceHolder(String LocalPath, String CloudPath, CF_UPDATE_FLAGS UpdateFlags);


        /// <summary>
        /// Registration must happen before the provider can be connected; connecting sets the
        /// provider's ConnKey.
        /// </summary>
        bool RegisterSyncProvider(ISyncProviderInterface iProvider);
        bool ConnectSyncProvider(ISyncProviderInterface iProvider);
    }   // ISyncEngingeInterface
}

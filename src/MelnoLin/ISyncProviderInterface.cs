namespace MelnoLin
{
    using System;
    using System.Runtime.InteropServices;

    public interface ISyncProviderInterface
    {
        string SyncRoot { get; }

        string ProviderName { get; } // The display name for the sync provider.

        string ProviderVersion { get; }  // The version of the sync provider.
        Guid ProviderId { get; }  // The GUID which identifies the sync provider.

        /// <summary>
        /// Its StructSize must be set before the value is passed to registration.
        /// </summary>
        CF_SYNC_POLICIES SyncPolicy { get; }  // Optional hydration policies default to CF_HYDRATION_POLICY_FULL
        CF_SYNC_REGISTRATION ProviderInfo { get; }  // Sync Provider Info Structure definition
        CF_CALLBACK_REGISTRATION[] CallbackTable { get; }

        /// <summary>
        /// Set once the provider connects; it is a default key until then.
        /// </summary>
        CF_CONNECTION_KEY ConnKey { get; set; }

        /// <summary>
        /// Builds the local path from the callback info, whose paths are relative to the sync root.
        /// </summary>
        String GetCallbackNormalizedPath(CF_CALLBACK_INFO CallbackInfo);



    }   // ISyncProviderInterface
}

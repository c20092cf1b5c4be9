using System;

namespace GladCoreLib
{
    /// <summary>
    /// The client's control and session state (MelnoLin.WindowsClientControl builds on it).
    /// </summary>
    public class ClientCtrl
    {
        public static string mUserName = null;

        /// <summary>
        /// This installation's id, kept in the settings as DropFolderLocalId.
        /// </summary>
        public static string InstanceId { get; set; }

        public static string SessionUserName
        {
            get { return mUserName; }
        }
    }
}

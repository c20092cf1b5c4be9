using System;
using ClientShell;

namespace GladCoreLib
{
    /// <summary>
    /// The brand the client shows: set from the cloud's branding values (ClientShell.BrandingMgrWin).
    /// </summary>
    public class BrandingMgrBase
    {
        public const string DefaultProductName = "Tallanor Cloud";

        public static string ProductName { get; set; } = DefaultProductName;

        /// <summary>
        /// The link of the product icon (a path on the access point or a full URL).
        /// </summary>
        public static string ProductIcon { get; set; }

        public static string ProductColodCode { get; set; }

        /// <summary>
        /// The link of the client drive's icon.
        /// </summary>
        public static string DriveIcon { get; set; }

        /// <summary>
        /// The Windows language id of the brand's UI strings (Brand_WinLang).
        /// </summary>
        public static string mLangId = null;

        /// <summary>
        /// The client drive is labelled with the product's name.
        /// </summary>
        public static string DriveLabel
        {
            get { return ProductName; }
        }

        /// <summary>
        /// The icon file the tray shows.
        /// </summary>
        public static string SysTrayIconLoc
        {
            get { return WOSSystemInfo.ProfileAppIconFilePath; }
        }
    }
}

/*
 * Builds and creates the client's profile, cache and per-user folder paths. ProfilePathRoot picks
 * the base folder from the static flags, the cache and user roots sit below it, and the icon and
 * script paths sit below the cache. Each getter recomputes its path and creates missing folders on
 * every read. Creation failures are ignored, so a returned path may not exist.
 */
using System;
using System.IO;
using System.Reflection;
using GladCoreLib;

namespace ClientShell
{
    public class WOSSystemInfo
    {
        public static String InstallPath
        {
            get
            {
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// These three settings are read on every call to ProfilePathRoot, so a change takes effect
        /// on the next path read.
        /// </summary>
        public static bool IsServer {set; get;}
        public static bool RoamingProfile { set; get; }
        public static string ProfilePathName { set; get; }
        /// <summary>
        /// When non-empty, ProfilePathRoot returns this value as is, without adding ProfilePathName
        /// or creating the folder.
        /// </summary>
        public static  String mClientProfileRoot = null;

        public static String ProfilePathRoot
        {
            get
            {
                if (!String.IsNullOrEmpty(mClientProfileRoot)) return mClientProfileRoot;

                String lastpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);//On vista, not RoamingAppData
                // IsServer wins over RoamingProfile. A server uses the all-users data folder, a
                // roaming profile uses the roaming data folder, and anything else uses the local
                // one.
                if (IsServer)
                    lastpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                else if (RoamingProfile)
                    lastpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);//but this will be on server

                String ret = lastpath + "\\" + ProfilePathName;
                try
                {
                    if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
                }
                catch (Exception)
                {
                }
                return ret;  
            }
        }

        public static String ProfileCachePathRoot
        {
            get
            {
                String ret = ProfilePathRoot + "\\cache";

                try
                {
                    if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
                }
                catch (Exception)
                {
                }

                return ret;
            }
        }

        public static String ProfileDriveIconFilePath
        {
            get
            {
                String NewPath = ProfileCachePathRoot + "\\drive.ico";
                // A cached drive.ico in the profile takes over from brand.ico in the install
                // folder; the app icon below follows the same fallback.
                if (File.Exists(NewPath)) return NewPath;
                return InstallPath + "\\brand.ico";
            }
        }

        public static String ProfileAppIconFilePath
        {
            get
            {
                String NewPath = ProfileCachePathRoot + "\\app_default.ico";
                if (File.Exists(NewPath)) return NewPath;
                return InstallPath + "\\brand.ico";
            }
        }

        public static String ProfileUserPathRoot
        {
            get
            {
                String ret = ProfilePathRoot + "\\" + ClientCtrl.SessionUserName.Replace("\\", "_").Replace("/", "_");
                try
                {
                    if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
                }
                catch (Exception)
                {
                }

                return ret;
            }
        }

        public static String ProfileStartupScriptPath
        {
            get
            {
                // Only the cache root is created here; the Startup and Shutdown subfolders are
                // not.
                return ProfileCachePathRoot + @"\Startup\winss.cmd";
            }
        }

        public static String ProfileShutdownScriptPath
        {
            get
            {
                return ProfileCachePathRoot + @"\Shutdown\winsd.cmd";
            }
        }

        /// <summary>
        /// RelPath is appended under the user root. With IsDir true the whole path is created,
        /// otherwise only its parent; for example, docs\a.txt creates docs.
        /// </summary>
        public static String GetLocalUserHomePath(String RelPath, bool IsDir)
        {
            String ret = ProfileUserPathRoot + "\\" + RelPath;

            try
            {
                if (IsDir)
                {
                    if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
                }
                else
                {
                    if (!Directory.Exists(Path.GetDirectoryName(ret))) Directory.CreateDirectory(Path.GetDirectoryName(ret));
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }
    }

    /// <summary>
    /// Plain holder for a session's user name, token and access point, with no validation.
    /// </summary>
    public class CurrentSessionInfo
    {
        public String UserName;
        public String Token;
        public String AccessPoint;
    }
}

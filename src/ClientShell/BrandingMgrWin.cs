/*
 * Handles Windows branding for the client. It fetches branding metadata and a UI string table from
 * a server and stores them as numbered values in the current user's registry. It also downloads
 * app and drive icons, and puts a label and icon on a mounted drive through Explorer's per-drive
 * registry keys. LoadBrandingSettinsFromCoud drives the flow: LoadBrandingSetting parses settings
 * into AddGladBrandingSetting, then LoadClientUIStrings parses strings into
 * AddGladBrandingUIString. Writers store every value in both the 64-bit and 32-bit registry views,
 * and readers query one or both. mLangId, set while settings are parsed, is sent as a header when
 * strings are fetched, so the settings must load first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GladCoreLib;
using Microsoft.Win32;

namespace ClientShell
{
	/// <summary>
	/// Static helpers that read and write static branding state such as DriveLabel, ProductIcon,
	/// DriveIcon, ProductName, ProductColodCode and mLangId alongside the registry and network work
	/// below.
	/// </summary>
	public class BrandingMgrWin : BrandingMgrBase
	{
        /// <summary>
        /// Product icon image bytes; null until some caller assigns them.
        /// </summary>
        public static byte[] ProductIconImageData = null;
        /// <summary>
        /// Cleared by SetDriveIconUrl whenever a new drive icon URL is recorded, so code that
        /// checks it treats the drive icon as not yet loaded.
        /// </summary>
        protected static bool mDriveIconLoaded = false;
        /// <summary>
        /// Cleared by SetProductIcon whenever a new product icon URL is recorded, so code that
        /// checks it treats the product icon as not yet loaded.
        /// </summary>
        protected static bool mIconLoaded = false;

        /// <summary>
        /// Builds brand.ico inside the executing assembly's folder; for a folder of C:\App the
        /// result is C:\App\brand.ico.
        /// </summary>
        public static string DefaultIconPath
        {
            get
            {
                string dir = AssemblyDirectory;
                // GetDirectoryName leaves out the trailing separator except for a drive root such
                // as C:\, so one is appended only when it is missing, which avoids a doubled
                // backslash.
                if (!dir.EndsWith("\\"))
                    dir = dir + "\\";

                return dir + "brand.ico";
            }
        }

        /// <summary>
        /// Applies the label first and then the icon, both for the drive letter reported by
        /// TraceCounter.GetDriveLetter.
        /// </summary>
        public static void BrandMountedDrive() {
            SetDriveLabel();
            SetDriveIcon();
        }

        /// <summary>
        /// Reverses BrandMountedDrive for the same letter; each step catches its own exceptions, so
        /// the icon step still runs if the label step fails.
        /// </summary>
        public static void RemoveDriveBranding() {
            RemoveDriveLabel();
            RemoveDriveIcon();
        }

        /// <summary>
        /// Points the DefaultIcon key for the current drive letter in the current user hive at
        /// WOSSystemInfo.ProfileDriveIconFilePath; all exceptions are swallowed.
        /// </summary>
        public static void SetDriveIcon()
        {
            try
            {
                // For drive letter W the path is
                // SoftWare\Classes\Applications\explorer.exe\Drives\W\DefaultIcon; registry key
                // names are case-insensitive, so the SoftWare spelling matches Software.
                string RegPath = @"SoftWare\Classes\Applications\explorer.exe\Drives\" + TraceCounter.GetDriveLetter() + @"\DefaultIcon";
                using (RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    if (CurrentUser != null)
                    {
                        // Opened writable because SetValue needs write access; when the key is
                        // absent CreateSubKey makes it along with any missing parent keys.
                        RegistryKey IconKey = CurrentUser.OpenSubKey(RegPath, true);
                        if (IconKey == null)
                            IconKey = CurrentUser.CreateSubKey(RegPath);

                        // The using disposes the key whether it was opened or created, and the
                        // null check covers CreateSubKey returning null.
                        using (IconKey)
                        {
                            if (IconKey != null)
                            {
                                // A null value name targets the key's unnamed default value.
                                IconKey.SetValue(null, WOSSystemInfo.ProfileDriveIconFilePath);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Same steps as the parameterless overload, but for a caller-supplied letter instead of
        /// the one from TraceCounter.
        /// </summary>
        public static void SetDriveIcon(string DrvLetter)
        {
            try
            {
                string RegPath = @"SoftWare\Classes\Applications\explorer.exe\Drives\" + DrvLetter + @"\DefaultIcon";
                using (RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    if (CurrentUser != null)
                    {
                        RegistryKey IconKey = CurrentUser.OpenSubKey(RegPath, true);
                        if (IconKey == null)
                            IconKey = CurrentUser.CreateSubKey(RegPath);

                        using (IconKey)
                        {
                            if (IconKey != null)
                            {
                                IconKey.SetValue(null, WOSSystemInfo.ProfileDriveIconFilePath);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Deletes both label values from the current drive's MountPoints2 key, creating the key
        /// first if it is absent.
        /// </summary>
        public static void RemoveDriveLabel() {
            try
            {
                using (RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    if (CurrentUser != null)
                    {
                        string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\" + TraceCounter.GetDriveLetter();
                        RegistryKey DriveKey = CurrentUser.OpenSubKey(RegPath, true);
                        if (DriveKey == null)
                            DriveKey = CurrentUser.CreateSubKey(RegPath);

                        using (DriveKey)
                        {
                            if (DriveKey != null) {
                                // DeleteValue throws when the named value does not exist; the
                                // outer catch takes the exception, so the second value is deleted
                                // only if the first was present.
                                DriveKey.DeleteValue("_LabelFromReg");
                                DriveKey.DeleteValue("_LabelFromDesktopINI");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Clears the drive icon by writing an empty string to the DefaultIcon default value
        /// instead of deleting the key, so the key stays in place for a later SetDriveIcon.
        /// </summary>
        public static void RemoveDriveIcon()
        {
            try
            {
                string RegPath = @"SoftWare\Classes\Applications\explorer.exe\Drives\" + TraceCounter.GetDriveLetter() + @"\DefaultIcon";
                using (RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    if (CurrentUser != null)
                    {
                        RegistryKey IconKey = CurrentUser.OpenSubKey(RegPath, true);
                        if (IconKey == null)
                            IconKey = CurrentUser.CreateSubKey(RegPath);

                        using (IconKey)
                        {
                            if (IconKey != null)
                            {  
                                IconKey.SetValue(null, "");
                            }
                        }
                    }
                }
            }
            catch(Exception e){
            }
        }

        /// <summary>
        /// Writes DriveLabel to both _LabelFromReg and _LabelFromDesktopINI under the current
        /// drive's MountPoints2 key; RemoveDriveLabel deletes the same two values.
        /// </summary>
        public static void SetDriveLabel()
        {
            try            {
                using (RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    if (CurrentUser != null)
                    {
                        string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\" + TraceCounter.GetDriveLetter();
                        RegistryKey DriveKey = CurrentUser.OpenSubKey(RegPath, true);
                        if (DriveKey == null)
                            DriveKey = CurrentUser.CreateSubKey(RegPath);

                        using (DriveKey)
                        {
                            if (DriveKey != null)
                            {
                                DriveKey.SetValue("_LabelFromReg", DriveLabel);
                                DriveKey.SetValue("_LabelFromDesktopINI", DriveLabel);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
            }
        }

        /// <summary>
        /// Overload with an explicit drive letter and label; the key path and the two value names
        /// match the parameterless version.
        /// </summary>
        public static void SetDriveLabel(string DrvLetter, string Label)
        {
            try
            {
                using (RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    if (CurrentUser != null)
                    {
                        string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\" + DrvLetter;
                        RegistryKey DriveKey = CurrentUser.OpenSubKey(RegPath, true);
                        if (DriveKey == null)
                            DriveKey = CurrentUser.CreateSubKey(RegPath);

                        using (DriveKey)
                        {
                            if (DriveKey != null)
                            {
                                DriveKey.SetValue("_LabelFromReg", Label);
                                DriveKey.SetValue("_LabelFromDesktopINI", Label);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Deletes each file directly inside Container whose full path ends with Pattern;
        /// subdirectories are not searched.
        /// </summary>
        private static void DeleteOldLinks(String Container, string Pattern)
        {
            string[] filePaths = Directory.GetFiles(Container);
            if (filePaths == null)
                return;
            foreach (string filePath in filePaths)
            {
                // Skips entries that disappeared between the listing and the delete, so
                // File.Delete is tried only on files that are still present.
                if (File.Exists(filePath) == false)
                    continue;
                // EndsWith here is case-sensitive, so a pattern of .lnk does not match a file
                // ending in .LNK.
                if (filePath.EndsWith(Pattern) == false)
                    continue;

                File.Delete(filePath);
            }
        }
        /// <summary>
        /// Records the new product icon URL and clears mIconLoaded so the icon counts as not yet
        /// loaded.
        /// </summary>
        public static void SetProductIcon(string IconUrl) 
        {
            try
            {
                ProductIcon = IconUrl;
                mIconLoaded = false;
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Records the new drive icon URL and clears mDriveIconLoaded so the drive icon counts as
        /// not yet loaded.
        /// </summary>
        public static void SetDriveIconUrl(string IconUrl)
        {
            try
            {
                DriveIcon = IconUrl;
                mDriveIconLoaded = false;
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Returns the stored UI string for index, or def when nothing is stored, the stored value
        /// is empty, or it is not a string; the as cast turns a non-string value such as a DWORD
        /// into null.
        /// </summary>
        public static string GetUIString(string def, int index)
        {
            string ret = GetGladUIStringValue(index) as string;
            if (String.IsNullOrEmpty(ret))
                return def;
            return ret;
        }

        /// <summary>
        /// Looks up index in the UIStrings subkey, first in the 64-bit registry view and then in
        /// the 32-bit view only when the first finds nothing or throws; returns null if neither has
        /// the value.
        /// </summary>
        public static Object GetGladUIStringValue(int index)
        {
            // Value names are the decimal index, so index 42 is read from the value named 42.
            string indexString = index + "";

            try
            {
                // Get an object to a database in HKEY_CURRENT_USER
                GladCoreLib.GTrace.TraceI("[GladDatabaseMgr]GetUserDatabase, get reg db");
                using (RegistryKey regDatabase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
                {
                    if (regDatabase != null)
                    {
                        using (var regKey = regDatabase.OpenSubKey(@"Tallanor\UIStrings"))
                        {
                            if (regKey != null)
                            {
                                object ret = regKey.GetValue(indexString);
                                // Only a non-null hit returns early; a missing value falls through
                                // to the 32-bit attempt.
                                if (ret != null)
                                    return ret;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            try
            {
                // Get an object to a database in HKEY_CURRENT_USER
                using (RegistryKey regDatabase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32))
                {
                    if (regDatabase != null)
                    {
                        using (var regKey = regDatabase.OpenSubKey(@"Tallanor\UIStrings"))
                        {
                            if (regKey != null)
                            {
                                // Whatever the 32-bit view yields, including null, becomes the
                                // result.
                                return regKey.GetValue(indexString);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return null;
        }

        /// <summary>
        /// Stores Value under the decimal index in the UIStrings subkey of both the 64-bit and
        /// 32-bit views, creating the subkey if needed; a null Value deletes that entry instead.
        /// </summary>
        public static void AddGladBrandingUIString(int index, String Value)
        {
            string indexString = index + "";
            try
            {
                // Get an object to a database in HKEY_CURRENT_USER
                using (RegistryKey regDatabase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
                {
                    if (regDatabase != null)
                    {
                        RegistryKey regKey = regDatabase.OpenSubKey(@"Tallanor\UIStrings", true);
                        if (regKey == null)
                            regKey = regDatabase.CreateSubKey(@"Tallanor\UIStrings");
                        using (regKey)
                        {
                            // Deleting a value that is not present throws; the catch below traces
                            // it. ParseUIStrings takes this path when it passes null for index 0.
                            if (Value == null)
                                regKey.DeleteValue(indexString);
                            else
                                regKey.SetValue(indexString, Value);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                // The failure is traced with the index and value, and the 32-bit view is still
                // written afterwards.
                GTrace.TraceI("[branding][add]excep:" + indexString + ","+ Value + "," + E.ToString());
            }
            // Repeats the same write or delete in the 32-bit view, whatever happened in the 64-bit
            // attempt.
            try
            {
                // Get an object to a database in HKEY_CURRENT_USER
                using (RegistryKey regDatabase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32))
                {
                    if (regDatabase != null)
                    {
                        RegistryKey regKey = regDatabase.OpenSubKey(@"Tallanor\UIStrings", true);
                        if (regKey == null)
                            regKey = regDatabase.CreateSubKey(@"Tallanor\UIStrings");
                        using (regKey)
                        {
                            if (Value == null)
                                regKey.DeleteValue(indexString);
                            else
                                regKey.SetValue(indexString, Value);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                GTrace.TraceI("[branding][add]excep:" + indexString + "," + Value + "," + E.ToString());
            }
        }
        /// <summary>
        /// Like AddGladBrandingUIString, but the values are stored directly under Tallanor. A null
        /// Value deletes the entry, and exceptions are swallowed silently.
        /// </summary>
        public static void AddGladBrandingSetting(int index, Object Value)
        {
            // SetValue chooses the registry type from Value's runtime type, so strings become
            // string values and the byte arrays from LoadAppIcon and LoadDriveIcon become binary
            // values.
            string indexString = index + "";

            try
            {
                // Get an object to a database in HKEY_CURRENT_USER
                using (RegistryKey regDatabase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
                {
                    if (regDatabase != null)
                    {
                        RegistryKey regKey = regDatabase.OpenSubKey(@"Tallanor", true);
                        if (regKey == null)
                            regKey = regDatabase.CreateSubKey(@"Tallanor");
                        using (regKey)
                        {
                            if (Value == null)
                                regKey.DeleteValue(indexString);
                            else
                                regKey.SetValue(indexString, Value);
                        }
                    }
                }
            }
            catch (Exception E)
            {
            }
            // The 32-bit write runs even when the 64-bit attempt threw.
            try
            {
                // Get an object to a database in HKEY_CURRENT_USER
                using (RegistryKey regDatabase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32))
                {
                    if (regDatabase != null)
                    {
                        RegistryKey regKey = regDatabase.OpenSubKey(@"Tallanor", true);
                        if (regKey == null)
                            regKey = regDatabase.CreateSubKey(@"Tallanor");
                        using (regKey)
                        {
                            if (Value == null)
                                regKey.DeleteValue(indexString);
                            else
                                regKey.SetValue(indexString, Value);
                        }
                    }
                }
            }
            catch (Exception E)
            {
            }
        }

        /// <summary>
        /// Reads a setting by decimal index from the settings root key, using only the process's
        /// default registry view. Returns null when the key or value is absent or access throws.
        /// </summary>
        public static object GetGladBrandingSetting(int index)
        {
            string indexString = index + "";

            // Get an object to a database in HKEY_CURRENT_USER
            try
            {
                using (RegistryKey regDatabase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default))
                {
                    if (regDatabase != null)
                    {
                        using (RegistryKey regKey = regDatabase.OpenSubKey(@"Tallanor"))
                        {
                            if (regKey != null)
                            {
                                return regKey.GetValue(indexString);
                            }
                        }
                    }
                }
            }
            catch (Exception E)
            {
            }
            return null;
        }

        /// <summary>
        /// Loads settings before UI strings because a Brand_WinLang entry from the first call sets
        /// mLangId, which the second call sends as a request header.
        /// </summary>
        public static void LoadBrandingSettinsFromCoud(string AP, string BrId)
        {
            BrandingMgrWin.LoadBrandingSetting(AP, BrId);
            BrandingMgrWin.LoadClientUIStrings(AP);
        }

        public static void LoadBrandingSetting(string AP, string BrId)
        {
            // On a null or unsuccessful result the method traces and returns, leaving previously
            // stored settings as they were.
            user.MetaResult Result = NamespaceAPIBase.GetBrandingSettings(AP, BrId);
            if (Result == null)
            {
                GladCoreLib.GTrace.TraceI("[Branding]null");
                return;
            }            
            if(Result.Success == false)
            {
                GladCoreLib.GTrace.TraceI("[Branding]failed:" + Result.Reason);
                return;
            }
            // AP is passed on so icon links that start with a slash can be made absolute.
            ParseBrandingSetting(AP, Result.MetaList);            
        }

        /// <summary>
        /// Fetches the UI string table with a GET to AP plus /portal/strings_win.aspx and hands the
        /// body to ParseUIStrings; a null or empty response leaves stored strings unchanged.
        /// </summary>
        public static void LoadClientUIStrings(string AP)
        {
            Stream receiveStream = null;

            try
            {
                System.Net.WebRequest request = System.Net.WebRequest.Create(AP + "/portal/strings_win.aspx");
                request.Method = "GET";

                System.Net.WebResponse response = null;

                // The language header is added only when mLangId has a value.
                if (!String.IsNullOrEmpty(mLangId))
                    request.Headers.Add("x-glad_strid", mLangId);

                // A bearer token is attached only when NamespaceAPIBase.AppProxyToken is set.
                if (!String.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                {
                    request.Headers["Authorization"] = String.Format("Bearer {0}", NamespaceAPIBase.AppProxyToken);
                }

                // GetResponse throws WebException on HTTP and connection errors, which the catch
                // below traces; exceptions of other types are not caught here and reach the
                // caller.
                using (response = request.GetResponse())
                {
                    if (response == null) {
                        GladCoreLib.GTrace.TraceI("[UISTR]null");
                        return;
                    }

                    receiveStream = response.GetResponseStream();
                    if (receiveStream == null)
                    {
                        GladCoreLib.GTrace.TraceI("[UISTR]null stream");
                        return;
                    }

                    StreamReader sr = new StreamReader(receiveStream);
                    String result = sr.ReadToEnd();
                    if (String.IsNullOrEmpty(result))
                    {
                        GladCoreLib.GTrace.TraceI("[UISTR]null result");
                        return;
                    }
                    ParseUIStrings(result);
                }
            }
            catch (System.Net.WebException e)
            {
                GladCoreLib.GTrace.TraceI("failed : " + e.Message);
            }
        }

        /// <summary>
        /// Parses lines of the form str_&lt;index&gt;=&lt;value&gt; and stores each value through
        /// AddGladBrandingUIString.
        /// </summary>
        private static void ParseUIStrings(String s)
        {
            // Removing carriage returns first means both CRLF and LF bodies split into clean
            // lines.
            String[] SLines = s.Replace("\r", "").Split(new char[] { '\n'});

            // Deletes the entry at index 0 before parsing; other stored indexes change only when a
            // line carries them.
            AddGladBrandingUIString(0, null);

            foreach (string line in SLines)
            {
                // Lines without the str_ prefix, blank lines included, are ignored.
                if (line.StartsWith("str_") == false)
                    continue;

                string LineR = line.Substring(4);
                // Only the first equals sign splits the line, so a value may itself contain =.
                int indexOfEquals = LineR.IndexOf('=');
                if (indexOfEquals == -1)
                    continue;

                string indexString = LineR.Substring(0, indexOfEquals);
                // For the line str_12 = "Hello"; the index text is 12 with a trailing space, and
                // the value is trimmed, stripped of the closing quote and semicolon, then of the
                // remaining quotes, leaving Hello.
                string valueString = LineR.Substring(indexOfEquals + 1).Trim().Replace("\";", "").Trim(new char[] { '"' });
                
                try
                {
                    // int.Parse accepts surrounding spaces, so 12 with a space parses to 12; a
                    // non-numeric index throws FormatException and only that line is skipped.
                    AddGladBrandingUIString(int.Parse(indexString), valueString);
                }
                catch (Exception e) {
                }
            }
        }

        /// <summary>
        /// Stores the colour string exactly as given, without checking it.
        /// </summary>
        public static void SetMainColor(string s) {
            ProductColodCode = s;
        }

        /// <summary>
        /// Maps each named metadata entry onto numbered settings. Names are compared
        /// case-sensitively, and names that are not recognised are only traced.
        /// </summary>
        private static void ParseBrandingSetting(String AP, List<user.NamedValue> MetaList)
        {
            bool HasDrv = false;
            bool HasApp = false;

            // A null list returns before any clearing, so stored settings stay as they were.
            if (MetaList == null)
                return;

            GTrace.TraceI("[Branding]Total:" + MetaList.Count);            
            // These four indexes are cleared first so a response without the product name or SSO
            // entries leaves no stale values; matching entries in the loop write them again.
            AddGladBrandingSetting(102, null);
            AddGladBrandingSetting(197, null);
            AddGladBrandingSetting(219, null);
            AddGladBrandingSetting(220, null);
            for (int i = 0; i < MetaList.Count; i++)
            {
                user.NamedValue NV = MetaList[i];
                GTrace.TraceI("[Branding][" + NV.Name + "]" + NV.Value);
                if (String.Compare(NV.Name, "Brand_ProductName") == 0)
                {
                    // The product name goes to both 102 and 197, sets 205 to Yes, and is also kept
                    // in ProductName.
                    AddGladBrandingSetting(102, NV.Value);
                    AddGladBrandingSetting(197, NV.Value);                    
                    AddGladBrandingSetting(205, "Yes");
                    ProductName = NV.Value;
                } else if( String.Compare(NV.Name, "Brand_HomePage") == 0)  {
                    AddGladBrandingSetting(121, NV.Value);
                } else if (String.Compare(NV.Name, "Brand_ContactLink") == 0) {
                    AddGladBrandingSetting(122, NV.Value);
                }                 
                else if (String.Compare(NV.Name, "Brand_WinLang") == 0)
                {
                    // Held only in memory, for the header sent by LoadClientUIStrings.
                    mLangId = NV.Value;
                }
                else if (String.Compare(NV.Name, "Brand_CopyRight") == 0)  {
                    AddGladBrandingSetting(123, NV.Value);
                }
                else if (String.Compare(NV.Name, "Brand_SSOName") == 0)
                {
                    AddGladBrandingSetting(219, NV.Value);
                } else if (String.Compare(NV.Name, "Brand_SSODefaultBrowser") == 0) {
                    AddGladBrandingSetting(224, NV.Value);
                }
                else if (String.Compare(NV.Name, "Brand_SSOLink") == 0) {
                    AddGladBrandingSetting(220, NV.Value);
                }
                else if (String.Compare(NV.Name, "Brand_CustomColor") == 0){
                    // The colour is stored at 222 and also applied through SetMainColor.
                    AddGladBrandingSetting(222, NV.Value);
                    SetMainColor(NV.Value);
                }
                else if (String.Compare(NV.Name, "Brand_AppIcon") == 0) {
                    // The flag is set before the download, so a failed download still counts as
                    // having an app icon and skips the clearing below.
                    HasApp = true;
                    LoadAppIcon(AP, NV.Value);
                }
                else if (String.Compare(NV.Name, "Brand_WDriveIcon") == 0)
                {
                    HasDrv = true;
                    // The flag is set before the download, so a failed download still skips the
                    // drive-icon clearing below.
                    LoadDriveIcon(AP, NV.Value);
                }                
            }

            // Without a drive icon entry, 813, where LoadDriveIcon puts downloaded bytes, and 213
            // are deleted.
            if (!HasDrv) {
                AddGladBrandingSetting(213, null);
                AddGladBrandingSetting(813, null);
            }

            // Without an app icon entry, 119, where LoadAppIcon puts downloaded bytes, and 214 are
            // deleted.
            if (!HasApp) {
                AddGladBrandingSetting(214, null);
                AddGladBrandingSetting(119, null); 
            }
        }

        /// <summary>
        /// Resolves Link against AP when it starts with a slash, so AP X and Link /i/a.ico give
        /// X/i/a.ico; any other link is used unchanged.
        /// </summary>
        private static void LoadAppIcon(string AP, string Link) {
            string iconUrl = Link;
            if (Link.StartsWith("/"))
                iconUrl = AP + Link;
            GTrace.TraceI("[appicon]" + iconUrl);
            ProductIcon = iconUrl;
            // SetProductIcon assigns the same URL again and also clears mIconLoaded.
            SetProductIcon(iconUrl);

            // The unresolved Link is stored at 221, not the absolute URL.
            AddGladBrandingSetting(221, Link);   


            try
            {
                System.Net.WebClient WC = new System.Net.WebClient();
                if (!String.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                {
                    GTrace.TraceI("[appicon][data]has token");
                    WC.Headers.Add("Authorization", String.Format("Bearer {0}", NamespaceAPIBase.AppProxyToken));
                }
                else {
                    GTrace.TraceI("[appicon][data]no token");
                }
                // DownloadData reads the whole response into memory; any failure is swallowed and
                // leaves 119 at its earlier value.
                byte[] data = WC.DownloadData(iconUrl);
                GTrace.TraceI("[appicon][data]" + data.Length);
                AddGladBrandingSetting(119, data);                    
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Follows the same steps as LoadAppIcon: the raw link is stored at 223, the resolved URL
        /// goes to SetDriveIconUrl, and the downloaded bytes go to 813.
        /// </summary>
        private static void LoadDriveIcon(string AP, string Link)
        {
            string iconUrl = Link;
            if (Link.StartsWith("/"))
                iconUrl = AP + Link;

            GTrace.TraceI("[driveicon]" + iconUrl);
            AddGladBrandingSetting(223, Link);

            SetDriveIconUrl(iconUrl);

            try
            {
                System.Net.WebClient WC = new System.Net.WebClient();
                if (!String.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken)) {
                    WC.Headers.Add("Authorization", String.Format("Bearer {0}", NamespaceAPIBase.AppProxyToken));
                    GTrace.TraceI("[driveicon][data]has token");
                }else{
                    GTrace.TraceI("[driveicon][data]no proxy token");
                }
                byte[] data = WC.DownloadData(iconUrl);
                GTrace.TraceI("[driveicon][data]" + data.Length);
                // A failed download skips this, leaving 813 at its earlier value.
                AddGladBrandingSetting(813, data);
            }
            catch (Exception e)
            {
            }
        }
        private void BrandProgramsShortCuts()
        {            
        }

        /// <summary>
        /// Folder of the executing assembly as a local path; for an assembly at C:\My App\app.dll
        /// the result is C:\My App.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI string, so characters such as spaces arrive escaped as %20.
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                // Unescaping restores the spaces, giving C:/My App/app.dll in the example;
                // GetDirectoryName then trims the file name and normalises the separators.
                String path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }
    }
}

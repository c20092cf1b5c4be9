/*
 * Checks that branding fetched from a test cloud is stored as settings that can be read back by
 * numeric id, that later loads replace those settings or keep them depending on the cloud's
 * answer, and that a drive letter gets an Explorer label and icon in the current user's registry
 * and loses them again. Each test starts from a fresh profile through TestProfile.New. The Value
 * helper reads raw registry values and is shared with the program tests.
 */
using System;
using System.IO;
using GladCoreLib;
using Microsoft.Win32;
using Xunit;

namespace ClientShell.Tests
{
    public class BrandingTests
    {
        /// <summary>
        /// The domain id for which the test cloud returns a full brand, including an icon.
        /// </summary>
        const string Domain = "0c7e5a2b-8d44-4f1a-b2c6-5e9d3a7b4c10";

        [Fact]
        public void BrandingFromTheCloudIsWrittenToTheRegistry()
        {
            TestProfile.New();
            using (var cloud = new Cloud())
            {
                BrandingMgrWin.LoadBrandingSettinsFromCoud(cloud.AccessPoint, Domain);

                Assert.Equal("Harbor Drive", BrandingMgrWin.GetGladBrandingSetting(102));
                Assert.Equal("Yes", BrandingMgrWin.GetGladBrandingSetting(205));
                Assert.Equal("#1f4a7a", BrandingMgrWin.GetGladBrandingSetting(222));
                Assert.Equal("/portal/icons/brand.ico", BrandingMgrWin.GetGladBrandingSetting(221));
                // The icon file in the cloud's data directory is the reference. Both icon settings
                // must equal it byte for byte, so they hold binary data rather than a path.
                byte[] icon = File.ReadAllBytes(Path.Combine(cloud.DataDir, "icons", "brand.ico"));
                Assert.Equal(icon, (byte[])BrandingMgrWin.GetGladBrandingSetting(119));
                Assert.Equal(icon, (byte[])BrandingMgrWin.GetGladBrandingSetting(813));
                Assert.Equal("Harbor Drive", BrandingMgrBase.ProductName);
                // ProductIcon is the access point joined with the relative path that setting 221
                // holds.
                Assert.Equal(cloud.AccessPoint + "/portal/icons/brand.ico", BrandingMgrBase.ProductIcon);

                // The strings come in the brand's language (1031), which the settings set first.
                Assert.Equal("Abgleich läuft (%d Elemente)", BrandingMgrWin.GetUIString("Syncing (%d items)", 32));
                Assert.Equal("Alle Daten sind mit Tallanor Cloud abgeglichen.", BrandingMgrWin.GetUIString("x", 25));
                // An id with no translated string gives back the text that was passed in.
                Assert.Equal("default", BrandingMgrWin.GetUIString("default", 77));
            }
        }

        [Fact]
        public void ABrandWithoutIconsClearsTheOldOnesAndAFailedCallKeepsThem()
        {
            TestProfile.New();
            using (var cloud = new Cloud())
            {
                // The first load fills in the icon, so the later steps have something to keep or
                // clear.
                BrandingMgrWin.LoadBrandingSetting(cloud.AccessPoint, Domain);
                Assert.NotNull(BrandingMgrWin.GetGladBrandingSetting(119));

                // An unknown brand counts as a failed call, so the name and the icon from the
                // first load stay in place.
                BrandingMgrWin.LoadBrandingSetting(cloud.AccessPoint, "no-such-brand");
                Assert.Equal("Harbor Drive", BrandingMgrWin.GetGladBrandingSetting(102));
                Assert.NotNull(BrandingMgrWin.GetGladBrandingSetting(119));

                // A brand that answers but has no icons replaces the name and clears both icon
                // settings instead of keeping the old ones.
                BrandingMgrWin.LoadBrandingSetting(cloud.AccessPoint, "plain");
                Assert.Equal("Plain Files", BrandingMgrWin.GetGladBrandingSetting(102));
                Assert.Null(BrandingMgrWin.GetGladBrandingSetting(119));
                Assert.Null(BrandingMgrWin.GetGladBrandingSetting(214));
            }
        }

        [Fact]
        public void DriveLabelAndIconAreWrittenForTheDriveAndRemoved()
        {
            TestProfile.New();
            // The drive letter set here is the one that BrandMountedDrive and RemoveDriveBranding
            // act on. It is reset at the end so later tests do not see it.
            TraceCounter.SetDriveLetter("Q");
            BrandingMgrBase.ProductName = "Harbor Drive";
            BrandingMgrWin.BrandMountedDrive();
            Assert.Equal("Harbor Drive", Value(@"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\Q", "_LabelFromReg"));
            Assert.Equal("Harbor Drive", Value(@"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\Q", "_LabelFromDesktopINI"));
            Assert.Equal(WOSSystemInfo.ProfileDriveIconFilePath, Value(@"SoftWare\Classes\Applications\explorer.exe\Drives\Q\DefaultIcon", null));

            BrandingMgrWin.RemoveDriveBranding();
            Assert.Null(Value(@"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\Q", "_LabelFromReg"));
            Assert.Null(Value(@"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\Q", "_LabelFromDesktopINI"));
            // After removal the label values are deleted, but the DefaultIcon key remains with an
            // empty default value rather than being removed.
            Assert.Equal("", Value(@"SoftWare\Classes\Applications\explorer.exe\Drives\Q\DefaultIcon", null));
            TraceCounter.SetDriveLetter(null);
        }

        internal static object Value(string path, string name)
        {
            // Reads through the 32-bit view of HKCU. The result is null when the key is absent or
            // the value name does not exist, and a null name reads the key's default value.
            using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            using (var key = hkcu.OpenSubKey(path))
                return key == null ? null : key.GetValue(name);
        }
    }
}

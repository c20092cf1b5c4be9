/*
 * Tests AttachedFolders over the LocalFoldersEx and ExcludedFolderList strings in WOSSettings of a
 * fresh profile. It covers which records count as attached, how paths map between a local folder
 * and its cloud folder, how Detach and StopTwoWaySync rewrite records, and how excluded folders
 * are added, listed and removed.
 */
using System;
using System.Linq;
using GladCoreLib;
using Xunit;

namespace ClientShell.Tests
{
    public class AttachedFoldersTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from its own profile and
        /// freshly initialized settings.
        /// </summary>
        public AttachedFoldersTests()
        {
            TestProfile.New();
            WOSSettings.Initialize();
        }

        [Fact]
        public void ListsOnlyAttachedRecordsOfFourFields()
        {
            // Records are separated by newlines and hold tab-separated local folder, cloud folder,
            // attached flag and two-way flag. Old has its attached flag at 0 and Three lacks a
            // field, so only Docs is listed.
            WOSSettings.SetString("LocalFoldersEx", "/home/ann/Docs\t/Docs\t1\t1\n/home/ann/Old\t/Old\t0\t1\n/home/ann/Three\t/Three\t1\n\n");
            var folders = AttachedFolders.GetAttachedFolders();
            Assert.Single(folders);
            Assert.Equal("/home/ann/Docs", folders[0].LocalFolder);
            Assert.Equal("/Docs", folders[0].CloudFolder);
        }

        [Fact]
        public void ExcludedFoldersAddListAndRemoveByPrefix()
        {
            AttachedFolders.AddExcludFolder(@"C:\A");
            Assert.Equal(new[] { @"C:\A" }, AttachedFolders.GetExcludedFolders(@"D:\"));
            AttachedFolders.AddExcludFolder(@"C:\AB\x");
            AttachedFolders.AddExcludFolder(@"D:\y");
            AttachedFolders.AddExcludFolder(@"c:\a");
            Assert.Equal(new[] { @"C:\A", @"C:\AB\x", @"c:\a" }, AttachedFolders.GetExcludedFolders(@"c:\a"));
            // Removal takes out C:\A and c:\a alike, case aside, but keeps C:\AB\x, which shares
            // letters with C:\a without lying inside it.
            AttachedFolders.RemoveExcludedFolder(@"C:\a");
            Assert.Equal(@"C:\AB\x" + "\n" + @"D:\y", WOSSettings.GetString("ExcludedFolderList"));
        }

        [Fact]
        public void ConvertsPathsAndDetachesThroughTheNativeEngine()
        {
            WOSSettings.SetString("LocalFoldersEx", "/home/ann/Docs\t/Docs\t1\t1\n/home/ann/Pics\t/Pics\t1\t1");
            // The local folder matches without regard to case, so docs finds Docs.
            Assert.Equal("/Docs/a/b.txt", AttachedFolders.GetCloudPath("/home/ann/docs/a/b.txt"));
            Assert.Equal("/home/ann/Pics/x.png", AttachedFolders.GetLocalPath("/Pics/x.png"));
            Assert.Null(AttachedFolders.GetCloudPath("/home/ann/Docsx/a"));
            Assert.Null(AttachedFolders.GetLocalPath("/Music/a"));

            // StopTwoWaySync clears the fourth field of Pics and Detach clears the third field of
            // Docs, each giving IntPtr.Zero. Afterwards Docs no longer counts as attached, while
            // Pics still does.
            Assert.Equal(IntPtr.Zero, AttachedFolders.StopTwoWaySync("/Pics"));
            Assert.Equal(IntPtr.Zero, AttachedFolders.Detach("/home/ann/Docs"));
            Assert.Equal("/home/ann/Docs\t/Docs\t0\t1\n/home/ann/Pics\t/Pics\t1\t0\n", WOSSettings.GetString("LocalFoldersEx"));
            Assert.Equal("/Pics", AttachedFolders.GetAttachedFolders().Single().CloudFolder);
            Assert.Null(AttachedFolders.GetCloudPath("/home/ann/Docs/a"));
            // A folder that no record names gives a nonzero result.
            Assert.NotEqual(IntPtr.Zero, AttachedFolders.Detach("/home/ann/Nothing"));

            // A folder attached at the cloud root: one separator between the parts either way.
            WOSSettings.SetString("LocalFoldersEx", "/home/ann/Cloud\t/\t1\t1");
            Assert.Equal("/Projects/plan.txt", AttachedFolders.GetCloudPath("/home/ann/Cloud/Projects/plan.txt"));
            Assert.Equal("/home/ann/Cloud/Projects/q3", AttachedFolders.GetLocalPath("/Projects/q3"));
        }
    }
}

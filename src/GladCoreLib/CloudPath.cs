using System;

namespace GladCoreLib
{
    /// <summary>
    /// Cloud paths: "/" separated, from the root "/" ("/Documents/a.txt").
    /// </summary>
    public static class CloudPath
    {
        /// <summary>
        /// The folder that holds the item: "/Documents" for "/Documents/a.txt", and "" for an item
        /// of the root.
        /// </summary>
        public static string GetContainer(string path)
        {
            path = path.Replace('\\', '/').TrimEnd('/');
            int i = path.LastIndexOf('/');
            return i <= 0 ? "" : path.Substring(0, i);
        }

        /// <summary>
        /// The one spelling of a path: "/" separated, one leading "/", none at the end ("/" for the
        /// root).
        /// </summary>
        internal static string Normalize(string path)
        {
            return "/" + (path ?? "").Replace('\\', '/').Trim('/');
        }
    }

    /// <summary>
    /// Names of files that applications keep only while they work (office owner files, lock and
    /// temp files, editor backups); they are not shown from the cloud.
    /// </summary>
    public static class FileFilters
    {
        public static bool IsTempFile(string name, bool isFolder)
        {
            if (isFolder || string.IsNullOrEmpty(name))
                return false;
            return name.StartsWith("~$") || name.StartsWith(".~lock.") || name.EndsWith("~")
                || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }
    }
}

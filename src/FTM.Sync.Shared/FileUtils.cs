namespace FTM.Sync.Shared
{
    using System.IO;

    /// <summary>
    /// Where the open tree keeps its files.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// The open tree's file.
        /// </summary>
        public static string FtmTreeDataFilePath { get; set; }

        /// <summary>
        /// The tree's media folder, beside the tree file.
        /// </summary>
        public static string GetMediaDirectory(string treeFilePath)
        {
            return Path.Combine(Path.GetDirectoryName(treeFilePath),
                Path.GetFileNameWithoutExtension(treeFilePath) + " Media");
        }
    }
}

/*
 * Runs a media download from the command line. It derives a project id from the tree file's path,
 * opens the tree's sync database through a sync manager and signs in. It then queues each URL and
 * file name pair and waits up to 60 seconds for the all-media-completed event before listing the
 * failed media. The handlers only print progress, except the completion handler, which sets the
 * event the main thread waits on.
 */
namespace MediaSyncExample
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using FTM.Services;
    using FTM.Shared;
    using FTM.Sync.Composite;
    using WebServiceProxies;

    /// <summary>
    /// Plays the host program's part: opens a tree's sync database, signs in, downloads the
    /// media it is given and lists the media that failed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The arguments must be the tree file followed by whole URL and file name pairs, so
            // their count is odd: three arguments pass, while two print the usage and return 2.
            if (args.Length < 1 || args.Length % 2 == 0)
            {
                Console.Error.WriteLine("usage: MediaSyncExample.exe TREE_FILE [URL FILE_NAME]...");
                return 2;
            }

            var treeFilePath = Path.GetFullPath(args[0]);
            var treeDirectory = Path.GetDirectoryName(treeFilePath);
            Directory.CreateDirectory(treeDirectory);
            // MD5 gives 16 bytes, exactly the size of a Guid, so the same full path yields the
            // same project id on every run.
            var projectId = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(treeFilePath)));
            var completed = new ManualResetEventSlim();

            using (var syncManager = new SyncManager(new AmtTransferService(Path.Combine(treeDirectory, "AMT store")), null))
            {
                syncManager.SyncMediaUploadProgress += (sender, e) => Console.WriteLine("queued: {0} of {1}", e.Data.Item1, e.Data.Item2);
                syncManager.SyncMediaDownloadProgress += (sender, e) => Console.WriteLine("left: {0} of {1}", e.Data.Item1, e.Data.Item2);
                syncManager.SyncMediaItemDownloaded += (sender, e) => Console.WriteLine("downloaded: {0} media {1} to {2}", e.Data.Item1, e.Data.Item2, e.Data.Item3);
                syncManager.AllSyncMediaCompleted += (sender, e) =>
                {
                    Console.WriteLine("all media completed");
                    completed.Set();
                };

                syncManager.Initialize(treeFilePath, projectId);
                FTMSecurity.IsLoggedIn = true;
                syncManager.OnTreeChanged(new FtmSyncState { TreeName = Path.GetFileNameWithoutExtension(treeFilePath), LastSync = DateTime.UtcNow });

                var downloads = new List<MediaDownloadInfo>();
                // Pairs start at index 1, and FtmMediaId numbers them from 1: i = 1 gives 1 and i
                // = 3 gives 2.
                for (int i = 1; i < args.Length; i += 2)
                    downloads.Add(new MediaDownloadInfo { DownloadUrl = args[i], LocalFilePath = args[i + 1], FtmMediaId = (i + 1) / 2 });
                syncManager.AddMediaToDownload(downloads);
                // With no pairs the wait is skipped. A timeout only prints a note, and the failed
                // media are still listed below.
                if (downloads.Count > 0 && !completed.Wait(TimeSpan.FromSeconds(60)))
                    Console.WriteLine("not completed within 60 s");

                foreach (var media in syncManager.GetFailedMedia())
                    Console.WriteLine("failed: {0} {1} {2}", media.Id, media.Status, media.DownloadUrl);
            }

            return 0;
        }
    }
}

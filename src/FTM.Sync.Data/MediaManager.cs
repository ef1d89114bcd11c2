/*
 * Stores and queries media transfer rows in the sync database's Media table through the data
 * provider, which runs each statement under its lock. Inserts add rows as Pending and return them
 * with their new ids. The transfer commands then write the status and AMT id back with UpdateMedia
 * and hand the item to the optional finalize callback. Queries select rows by status, ordered by
 * Id, and map each row back to a MediaEntity; AMT ids are stored as Guid text and attempt dates as
 * UTC ticks.
 */
namespace FTM.Sync.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using FTM.Data.DF.Sync;
    using FTM.Data.DF.Sync.DataObjects;
    using Mono.Data.Sqlite;

    /// <summary>
    /// Keeps the state of each media item in the tree's sync database.
    /// </summary>
    public class MediaManager
    {
        /// <summary>
        /// The column order here must match the indexes 0 to 6 that Read uses.
        /// </summary>
        private const string SelectMedia =
            "SELECT Id, FtmMediaId, AMTId, Status, Path, DownloadUrl, LastAttemptDate FROM Media WHERE ";

        private readonly DataProvider dataProvider;
        /// <summary>
        /// Null when built with the one-argument constructor, and then FinalizeMediaItem does
        /// nothing.
        /// </summary>
        private readonly Action<MediaEntity, string> finalize;

        public MediaManager(DataProvider dataProvider) : this(dataProvider, null)
        {
        }

        /// <param name="finalize">Called with the item and the database path when its transfer ends.</param>
        public MediaManager(DataProvider dataProvider, Action<MediaEntity, string> finalize)
        {
            this.dataProvider = dataProvider;
            this.finalize = finalize;
        }

        public List<MediaEntity> BulkInsertMediaToDownload(List<LiteDownloadEntity> items)
        {
            // An AMT id of Guid.Empty is stored as NULL, so such an item counts as having no AMT
            // id.
            return Insert(items.Select(item => new MediaEntity
            {
                FtmMediaId = item.FtmMediaId,
                AMTId = GivenAmtId(item.AmtId),
                Path = item.Path,
                DownloadUrl = item.DownloadUrl
            }));
        }

        public List<MediaEntity> BulkInsertMediaToUpload(List<LiteUploadEntity> items, bool isIncrementalSync)
        {
            return Insert(items.Select(item => new MediaEntity
            {
                FtmMediaId = item.FtmMediaId,
                AMTId = GivenAmtId(item.AmtId),
                Path = item.Path
            }));
        }

        /// <summary>
        /// The stored item, or null when it is no longer stored.
        /// </summary>
        public MediaEntity GetMediaItemsToRetry(long id)
        {
            return Select("Id = @p0", id).FirstOrDefault();
        }

        /// <summary>
        /// The items a retry pass handles: failed transfers and unfinished copies.
        /// </summary>
        public List<MediaEntity> GetMediaItemsToRetry(bool includeNotFound)
        {
            // NotFound rows are included only when asked for, while Copying rows always are.
            return includeNotFound
                ? WithStatus(MediaStatus.DownloadError, MediaStatus.UploadError, MediaStatus.Copying, MediaStatus.NotFound)
                : WithStatus(MediaStatus.DownloadError, MediaStatus.UploadError, MediaStatus.Copying);
        }

        public List<MediaEntity> GetMediaItemsWithErrors()
        {
            return WithStatus(MediaStatus.DownloadError, MediaStatus.UploadError, MediaStatus.NotFound);
        }

        /// <summary>
        /// Downloaded items whose entry is still stored.
        /// </summary>
        public List<MediaEntity> GetMediaItemsToFinalize()
        {
            return WithStatus(MediaStatus.Synchronized);
        }

        /// <summary>
        /// Uploaded items: they have their AMT id and wait to be filed.
        /// </summary>
        public List<MediaEntity> GetMediaItemsThatAreUploaded()
        {
            // Uploading rows with an AMT id are uploads that succeeded, and rows without one are
            // still in flight. CountUploadingMediaWithoutAMTId and ClearMediaStates use the same
            // split.
            return Select("Status = @p0 AND AMTId IS NOT NULL", (int)MediaStatus.Uploading);
        }

        public long CountDownloadingMedia()
        {
            return Count("Status = @p0", (int)MediaStatus.Downloading);
        }

        public long CountUploadingMedia()
        {
            return Count("Status = @p0", (int)MediaStatus.Uploading);
        }

        /// <summary>
        /// Uploads not yet filed: they have no AMT id yet.
        /// </summary>
        public long CountUploadingMediaWithoutAMTId()
        {
            return Count("Status = @p0 AND AMTId IS NULL", (int)MediaStatus.Uploading);
        }

        /// <summary>
        /// Writes the item's status, AMT id and last attempt.
        /// </summary>
        public void UpdateMedia(MediaEntity entity)
        {
            // The date is converted to UTC before its ticks are taken, so Read, which rebuilds it
            // with DateTimeKind.Utc, gets the same instant back. A null AMT id or date is written
            // as NULL by the provider.
            Run("UPDATE Media SET Status = @p0, AMTId = @p1, LastAttemptDate = @p2 WHERE Id = @p3",
                (int)entity.Status, entity.AMTId?.ToString(), entity.LastAttemptDate?.ToUniversalTime().Ticks, entity.Id);
        }

        public void RemoveMediaItem(MediaEntity entity)
        {
            Run("DELETE FROM Media WHERE Id = @p0", entity.Id);
        }

        /// <summary>
        /// Removes the items of the tree's media id.
        /// </summary>
        public void RemoveMediaItem(int ftmId)
        {
            Run("DELETE FROM Media WHERE FtmMediaId = @p0", (long)ftmId);
        }

        /// <summary>
        /// Makes transfers that a closed or broken session left in flight retryable.
        /// </summary>
        public void ClearMediaStates()
        {
            // Rows left Downloading become DownloadError. Uploading rows become UploadError only
            // when they have no AMT id, since those that have one already finished uploading and
            // wait to be filed.
            Run("UPDATE Media SET Status = @p0 WHERE Status = @p1",
                (int)MediaStatus.DownloadError, (int)MediaStatus.Downloading);
            Run("UPDATE Media SET Status = @p0 WHERE Status = @p1 AND AMTId IS NULL",
                (int)MediaStatus.UploadError, (int)MediaStatus.Uploading);
        }

        /// <summary>
        /// Hands the item whose transfer ended to the finalize callback.
        /// </summary>
        public void FinalizeMediaItem(MediaEntity entity)
        {
            finalize?.Invoke(entity, dataProvider.DatabasePath);
        }

        private static Guid? GivenAmtId(Guid amtId)
        {
            // Guid.Empty marks an item that has no AMT id.
            return amtId == Guid.Empty ? (Guid?)null : amtId;
        }

        private List<MediaEntity> Insert(IEnumerable<MediaEntity> entities)
        {
            // The sequence is materialized first so that the Status and Id set below stay on the
            // objects that are returned. Enumerating the lazy Select again would build new
            // entities without them.
            var inserted = entities.ToList();
            foreach (var entity in inserted)
            {
                // Every inserted row starts as Pending, whatever the caller set.
                entity.Status = MediaStatus.Pending;
                // The insert and last_insert_rowid run as one command under the provider's lock,
                // so the id read back belongs to this row. Each item is its own statement, so a
                // failure partway through leaves the earlier rows inserted.
                entity.Id = dataProvider.Execute(
                    "INSERT INTO Media (FtmMediaId, AMTId, Status, Path, DownloadUrl) VALUES (@p0, @p1, @p2, @p3, @p4); " +
                    "SELECT last_insert_rowid()",
                    command => Convert.ToInt64(command.ExecuteScalar()),
                    entity.FtmMediaId, entity.AMTId?.ToString(), (int)entity.Status, entity.Path, entity.DownloadUrl);
            }

            return inserted;
        }

        private List<MediaEntity> WithStatus(params MediaStatus[] statuses)
        {
            // Builds one placeholder per status: three statuses give @p0, @p1, @p2, which are
            // bound to their int values in the same order.
            var names = string.Join(", ", statuses.Select((status, i) => "@p" + i));
            return Select("Status IN (" + names + ")", statuses.Select(status => (object)(int)status).ToArray());
        }

        private List<MediaEntity> Select(string condition, params object[] values)
        {
            // Ordering by Id returns rows in the order they were inserted.
            return dataProvider.Execute(SelectMedia + condition + " ORDER BY Id", command =>
            {
                var entities = new List<MediaEntity>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        entities.Add(Read(reader));
                }

                return entities;
            }, values);
        }

        private long Count(string condition, params object[] values)
        {
            return dataProvider.Execute("SELECT COUNT(*) FROM Media WHERE " + condition,
                command => Convert.ToInt64(command.ExecuteScalar()), values);
        }

        private void Run(string sql, params object[] values)
        {
            dataProvider.Execute(sql, command => command.ExecuteNonQuery(), values);
        }

        private static MediaEntity Read(SqliteDataReader reader)
        {
            // Nullable columns map to null, AMTId is parsed from its Guid text, and
            // LastAttemptDate is rebuilt from UTC ticks.
            return new MediaEntity
            {
                Id = reader.GetInt64(0),
                FtmMediaId = reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1),
                AMTId = reader.IsDBNull(2) ? (Guid?)null : Guid.Parse(reader.GetString(2)),
                Status = (MediaStatus)reader.GetInt32(3),
                Path = reader.IsDBNull(4) ? null : reader.GetString(4),
                DownloadUrl = reader.IsDBNull(5) ? null : reader.GetString(5),
                LastAttemptDate = reader.IsDBNull(6) ? (DateTime?)null : new DateTime(reader.GetInt64(6), DateTimeKind.Utc)
            };
        }
    }
}

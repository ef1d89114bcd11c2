namespace FTM.Shared
{
    /// <summary>
    /// A media record of the tree.
    /// </summary>
    public class MediaItem
    {
        /// <summary>
        /// The media's id in the tree.
        /// </summary>
        public long ID { get; set; }
    }
}

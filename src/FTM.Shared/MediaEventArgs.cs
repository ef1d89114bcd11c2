namespace FTM.Shared
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The tree's media records that an event is about.
    /// </summary>
    public class MediaEventArgs : EventArgs
    {
        public MediaEventArgs(IEnumerable<MediaItem> media)
        {
            Media = media;
        }

        public IEnumerable<MediaItem> Media { get; private set; }
    }
}

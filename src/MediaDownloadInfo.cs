namespace FTM.Sync.Composite
{
    using System;
    using Endpoint = FTM.Services.Endpoint;

    /// <summary>
    /// Medya indirme bilgilerini tutan sınıf
    /// </summary>
    public sealed class MediaDownloadInfo
    {
        /// <summary>  
        ///Medyanın yerel bilgisayardaki path'i
        /// </summary>
        public String LocalFilePath
        {
            // No check is made on set, so a null or relative path is stored as given and is null
            // until assigned.
            get;
            set;
        }

        /// <summary>
        /// İndirme işlemi yapılan  sunucu
        /// </summary>
        public Endpoint Endpoint
        {
            get;
            set;
        }

        /// <summary>
        /// İndirilen media'nın url bilgisi
        /// </summary>
        public String DownloadUrl
        {
            // Kept apart from Endpoint as a plain string; nothing here ties the two together or
            // checks the format.
            get;
            set;
        }

        /// <summary>
        /// AMT cihaz id
        /// </summary>
        public Guid AmtId
        {
            get;
            set;
        }

        /// <summary>
        /// İndirilen media'nın FTM id'si
        /// </summary>
        public Int64 FtmMediaId
        {
            // Being a value type, this reads zero until set rather than null.
            get;
            set;
        }
    }
}

namespace FTM.Sync.Composite
{
    using System;

    /// <summary>
    /// Medya yükleme bilgilerini tutan sınıf
    /// </summary>
    public sealed class MediaUploadInfo
    {
        /// <summary>
        /// Upload edilecek yerel path
        /// </summary>
        public String LocalFilePath
        {
            // Stored unchecked; the class never opens or tests the file itself.
            get;
            set;
        }

        /// <summary>
        /// Upload edilen medyanın ftm veritabanındaki GUID
        /// </summary>
        public Guid FtmMediaGuid
        {
            get;
            set;
        }

        /// <summary>
        /// Upload sonrası medyanın ftm veritabanı ID'si
        /// </summary>
        public Int64 FtmMediaId
        {
            // Stays zero until assigned, since nothing here sets it.
            get;
            set;
        }


        /// <summary>
        /// Upload edilen medyanın amt sunucusundaki Device id'si 
        /// </summary>
        public Guid AmtId
        {
            // A Guid never holds null, so an unassigned id cannot be told apart by a null check.
            get;
            set;
        }

        /// <summary>
        /// AMT ye bagli edilen media'ni icin watermark ayarlarinin tutuldugu class
        /// </summary>
        public FTM.Shared.IWatermarkOptions WatermarkOptions { set; get; }
    }
}

using System.Collections.Generic;

namespace ListMetadataCollator
{
    /// <summary>
    /// One unit of work of the export: the list being walked, or one folder, file or file version
    /// of it, with where its rows come from and go to. Each stage copies what the next one needs
    /// into a new instance.
    /// </summary>
    public class EnumerateFileInfo
    {
        public EnumerateFileInfo()
        {
            MetadataFileVersionCollection = new List<FileMetadata>();
            downloadedVersions = new Dictionary<string, string>();
        }

        #region List and site

        /// <summary>
        /// The address requested next: the list's item feed while the list is walked (then its
        /// next page), the site URL for a folder, file or version.
        /// </summary>
        public string URL { get; set; }

        public string SiteURL { get; set; }

        public string ListName { get; set; }

        public string ListID { get; set; }

        public string WebId { get; set; }

        public string ListServerRelativeUrl { get; set; }

        /// <summary>
        /// Internal names of the exported columns, in column order.
        /// </summary>
        public List<string> fields { get; set; }

        /// <summary>
        /// Display names of the exported columns, index by index with fields.
        /// </summary>
        public List<string> DisplayFields { get; set; }

        /// <summary>
        /// With IsSearch, only the items of these ids are exported.
        /// </summary>
        public List<string> ListItemIds { get; set; }

        public bool IsSearch { get; set; }

        /// <summary>
        /// Set once every page of the list has been walked.
        /// </summary>
        public bool CanListDeleteorReadOnly { get; set; }

        #endregion

        #region Item

        /// <summary>
        /// The item id.
        /// </summary>
        public string Splititemid { get; set; }

        public bool IsFolder { get; set; }

        /// <summary>
        /// The item's file or folder name; for a version, the last segment of its URL.
        /// </summary>
        public string Name { get; set; }

        public string serverRelativeURL { get; set; }

        public string ContentType { get; set; }

        public string TimeCreated { get; set; }

        public string TimeLastModified { get; set; }

        /// <summary>
        /// The file's size in bytes.
        /// </summary>
        public long size { get; set; }

        /// <summary>
        /// The absolute URL written as the item's location.
        /// </summary>
        public string SourcePath { get; set; }

        /// <summary>
        /// Identifies one metadata fetch.
        /// </summary>
        public string guid { get; set; }

        #endregion

        #region Versions

        public string Version { get; set; }

        /// <summary>
        /// The version label the rows of this version are keyed by.
        /// </summary>
        public string VersionLabel { get; set; }

        public string UIVersion { get; set; }

        /// <summary>
        /// The version's UI version string, e.g. "2.0".
        /// </summary>
        public string VersionHistory { get; set; }

        public string LatestFileVersionLabel { get; set; }

        /// <summary>
        /// The version's URL, as the version entry gives it.
        /// </summary>
        public string urlProperty { get; set; }

        public int versionCount { get; set; }

        public bool isLatestVersionDownloaded { get; set; }

        /// <summary>
        /// The versions read for the file: UI version string to version label.
        /// </summary>
        public Dictionary<string, string> downloadedVersions { get; private set; }

        /// <summary>
        /// Location rows gathered per version.
        /// </summary>
        public List<FileMetadata> MetadataFileVersionCollection { get; private set; }

        #endregion

        #region Output

        /// <summary>
        /// The export's root folder on disk.
        /// </summary>
        public string path { get; set; }

        public string originalMetadataPath { get; set; }

        public string metaDataFilePath { get; set; }

        public CsvFileWriter csvFileWriter { get; set; }

        internal XlsxFileWriter xlsxFileWriter { get; set; }

        #endregion
    }
}

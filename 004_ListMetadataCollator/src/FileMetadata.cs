using System.Collections.Generic;

namespace ListMetadataCollator
{
    /// <summary>
    /// One field value of one version of a file: the field, its value, and the version label and
    /// Modified time that tie it to its version.
    /// </summary>
    public class FileMetadata
    {
        public string _FieldName { get; set; }

        public string _FieldValue { get; set; }

        public string _ModifiedValue { get; set; }

        public string _UIVersionLabel { get; set; }
    }

    /// <summary>
    /// The field values gathered for the versions of one file.
    /// </summary>
    public class FileMetadataCollection
    {
        private readonly bool _allVersions;

        private readonly string _sourcePath;

        private FileMetadataCollection(bool allVersions, string sourcePath)
        {
            _allVersions = allVersions;
            _sourcePath = sourcePath;
            MetadataCollection = new List<FileMetadata>();
        }

        /// <summary>
        /// An empty collection.
        /// </summary>
        /// <param name="allVersions">whether it gathers every version rather than the latest</param>
        /// <param name="sourcePath">the file the values belong to; empty when not known yet</param>
        public static FileMetadataCollection CreateInstance(bool allVersions, string sourcePath)
        {
            return new FileMetadataCollection(allVersions, sourcePath);
        }

        public List<FileMetadata> MetadataCollection { get; private set; }
    }
}

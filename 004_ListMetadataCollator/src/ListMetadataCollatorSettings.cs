using System.Collections.Generic;
using Pelvera.SharePoint.Core;

namespace ListMetadataCollator
{
    /// <summary>
    /// What one export run needs to know: the list and the user it runs for, where the metadata
    /// file goes and in which form, which folders and which versions are walked.
    /// </summary>
    public class ListMetadataCollatorSettings
    {
        public ListMetadataCollatorSettings()
        {
            profileManager = new ProfileSettings();
            listdetails = new ListDetails();
            MetadataFile = new MetadataFileSettings();
            ExportFile = new ExportFileSettings();
            FolderOptions = new FolderSettings();
            VersionOption = new VersionSettings();
        }

        public string ListURL { get; set; }

        public SPAuthenticationMode Authentication { get; set; }

        public string UserName { get; set; }

        public string SiteName { get; set; }

        /// <summary>
        /// When set, the folders of each file's version paths are created on disk.
        /// </summary>
        public bool SupportLongPath { get; set; }

        public ProfileSettings profileManager { get; private set; }

        public ListDetails listdetails { get; private set; }

        public MetadataFileSettings MetadataFile { get; private set; }

        public ExportFileSettings ExportFile { get; private set; }

        public FolderSettings FolderOptions { get; private set; }

        public VersionSettings VersionOption { get; private set; }

        /// <summary>
        /// The saved connection profile the run signs in with.
        /// </summary>
        public class ProfileSettings
        {
            public string ProfileName { get; set; }
        }

        /// <summary>
        /// The exported list: its id and title.
        /// </summary>
        public class ListDetails
        {
            public string listid { get; set; }

            public string listname { get; set; }
        }

        /// <summary>
        /// The metadata file written: its folder, name (without extension), type and sheet, and
        /// the columns it carries with their column types, index by index.
        /// </summary>
        public class MetadataFileSettings
        {
            public List<string> SelectedColumns { get; set; }

            public List<string> SelectedColumnTypes { get; set; }

            public string FilePath { get; set; }

            public string FileName { get; set; }

            public string SheetName { get; set; }

            public FileTypeOption FileType { get; set; }
        }

        /// <summary>
        /// Where the export writes and how file locations are written: absolute URLs, or the
        /// parent folder's URL when ExportAbsolute is off.
        /// </summary>
        public class ExportFileSettings
        {
            public bool OpenExcel { get; set; }

            public string MetadatafilePath { get; set; }

            public bool ExportAbsolute { get; set; }
        }

        /// <summary>
        /// Which folders and files are walked, and whether a top-level folder is created.
        /// </summary>
        public class FolderSettings
        {
            public FolderTraversalOption TraversalOption { get; set; }

            public bool CreateTopLevelFolder { get; set; }
        }
    }

    /// <summary>
    /// Which versions of each file are exported.
    /// </summary>
    public class VersionSettings
    {
        public VersionType VersionOption { get; set; }
    }

    /// <summary>
    /// The versions exported; the numbers are the job settings' version option: "0" the latest
    /// version only, "1" every version.
    /// </summary>
    public enum VersionType
    {
        LatestVersion = 0,
        Allversions = 1
    }

    /// <summary>
    /// The form of the metadata file; the name is the file's extension.
    /// </summary>
    public enum FileTypeOption
    {
        XLSX,
        CSV
    }

    /// <summary>
    /// Which items of the list are walked.
    /// </summary>
    public enum FolderTraversalOption
    {
        AllFilesAndFolders,
        AllFoldersButNoFiles,
        FilesOnly,
        FoldersOnly,
        TopLevelFoldersAndFilesOnly
    }
}

/*
 * Collects the GUI's constant texts in regions: names exchanged with the job runner, button and
 * tree tags, status and notification lines, and log method names. Several tags are built at
 * compile time from a verb prefix and a node kind. Editing a kind string therefore changes every
 * tag built from it. The icons and the default title brush are static readonly WPF objects, made
 * once when the class is first used and frozen by the two helpers at its end, so pages and threads
 * can share them.
 */
using System.Windows.Media;

namespace Metadata_Manager.Resources
{
    /// <summary>
    /// The GUI's texts, tags and icons. The action names, job-file names and choice values are the
    /// ones the job runner (Core.exe) reads, so both sides must keep them alike.
    /// </summary>
    public partial class GenericResources
    {
        #region Runner hand-off

        /// <summary>
        /// ActionNameGranular and ActionNameItemExport differ only in word order, Metadata Export
        /// against Export Metadata, so neither can stand in for the other.
        /// </summary>
        public const string ActionNameList = "List Settings Update";
        public const string ActionNameGranularItem = "Item Metadata Update";
        public const string ActionNameGranular = "Metadata Export";
        public const string ActionNameItemExport = "Export Metadata";
        public const string ActionNameBulkList = "Bulk Metadata Update";
        public const string NavigationList = "NavigationList";
        public const string NavigationItem = "NavigationItem";
        public const string URL = "URL";
        public const string itemType = "itemType";
        public const string ListID = "ListID";
        public const string Title = "Title";
        public const string ItemID = "ItemID";
        public const string ItemList = "ItemList";
        public const string Item = "Item";
        public const string File = "File";
        public const string latestVersionOnly = "latestVersionOnly";
        /// <summary>
        /// The version choice is passed as the text "0" or "1", not as a number.
        /// </summary>
        public const string LatestFileStr = "0";
        public const string AllVersionFileStr = "1";
        /// <summary>
        /// These are the version and encoding values of an XML declaration, 1.0 and utf-8.
        /// </summary>
        public const string XMLV1 = "1.0";
        public const string UTF = "utf-8";
        /// <summary>
        /// The runner, beside the GUI: Application.StartupPath + this.
        /// </summary>
        public const string TaskRunnerChecker = "\\Core.exe";
        public const string YesValueFromChoice = "Yes";
        public const string NoValueFromChoice = "No";
        /// <summary>
        /// The field type whose rows the item update page shows as a check box.
        /// </summary>
        public const string Choice = "Boolean";

        #endregion

        #region Buttons, headers and tags

        public const string ButtonNext = "Next";
        public const string ButtonUpdate = "Update";
        public const string ButtonExport = "Export";
        public const string Create = "Create";
        public const string Copy = "Copy";
        public const string Move = "Move";
        public const string Import = "Import";

        // Tree node kinds (TreeViewItem.Type); a create, copy or move tag is its prefix + a kind.
        public const string TermStoreString = "Store";
        /// <summary>
        /// SPServerType.Type reuses these four, so nodes of both trees compare alike; TermSetString
        /// and TermString must stay equal to the separate literals Strings.TREE_LEVEL_TERMSET and
        /// TREE_LEVEL_TERM.
        /// </summary>
        public const string TermGroupString = "Group";
        public const string TermSetString = "Set";
        public const string TermString = "Term";
        public const string ContentTypeString = "Content Type";
        /// <summary>
        /// The root's label differs from ContentTypeString only by its final s, so an equality test
        /// tells the root from a content type node.
        /// </summary>
        public const string ContentTypesRoot = "Content Types";

        /// <summary>
        /// The trailing space joins prefix and kind: CreateStore + TermGroupString gives "Create
        /// Group", and CTypesNew gives "Create Content Type".
        /// </summary>
        public const string CreateStore = "Create ";
        public const string CreateTermGroup = CreateStore + TermGroupString;
        public const string CreateTermTSet = CreateStore + TermSetString;
        /// <summary>
        /// The tag of creating a term; also the header prefix of creating a term set.
        /// </summary>
        public const string CreateTermSet = CreateStore + TermString;
        public const string CTypesNew = CreateStore + ContentTypeString;
        /// <summary>
        /// It is not built from the prefix; it uses underscores and shares no text with CTypesNew.
        /// </summary>
        public const string EditModeCreateContentType = "New_Content_Type";

        public const string CopyStore = "Copy ";
        public const string MoveStore = "Move ";
        /// <summary>
        /// Same pattern: TermSetCopy is "Copy Set" and TermGroupMove is "Move Group".
        /// </summary>
        public const string TermStoreCopy = CopyStore + TermStoreString;
        public const string TermGroupCopy = CopyStore + TermGroupString;
        public const string TermSetCopy = CopyStore + TermSetString;
        public const string TermStoreMove = MoveStore + TermStoreString;
        public const string TermGroupMove = MoveStore + TermGroupString;
        public const string TermSetMove = MoveStore + TermSetString;
        /// <summary>
        /// Every copy tag starts with this; a move tag does not.
        /// </summary>
        public const string MessageCopy = "Copy";
        /// <summary>
        /// These longer texts differ from TermSetCopy and TermSetMove ("Copy Set", "Move Set"), so
        /// an equality test against one never matches the other.
        /// </summary>
        public const string CopyTermSet = "Copy Term Set";
        public const string MoveTermSet = "Move Term Set";

        public const string TaxStoreSettings = "Term Store Settings";
        public const string TaxGroupSettings = "Term Group Settings";
        public const string TaxTermSet = "Term Set Settings";
        public const string TaxTermSettings = "Term Settings";
        public const string CTypesSettings = "Content Type Settings";
        public const string ImportTaxonomy = "Import Taxonomy";
        /// <summary>
        /// Both export texts are the same, so a comparison against either also accepts the other.
        /// </summary>
        public const string ExportTaxonomy = "Export Taxonomy";
        public const string ActionExportTaxonomy = "Export Taxonomy";

        #endregion

        #region Status and notification texts

        public const string ActionListStarted = "List settings update started...";
        public const string MessageBulkUpdateStarted = "Metadata update started...";
        public const string ActionExportStarted = "Metadata export started...";
        public const string MessageFileName = "Please choose a file name.";
        public const string NoAvailableList = "No list is selected. Select one or more lists and try again.";

        public const string CreatingMessage = "...";
        /// <summary>
        /// The progress prefixes end in a space so a node title can follow directly:
        /// CopyingOfTermSet + "Colors" gives "Copying term set Colors", and CreatingMessage can
        /// close such a line.
        /// </summary>
        public const string TermMessage = "Creating term ";
        public const string TermGroupMessage = "Creating term group ";
        public const string termSetMessage = "Creating term set ";
        /// <summary>
        /// Despite its name, the text is about a content type.
        /// </summary>
        public const string CreatingTermMessage = "Creating content type ";
        public const string CopyingOfTermStore = "Copying term store ";
        public const string CopyingOfTermGroup = "Copying term group ";
        public const string CopyingOfTermSet = "Copying term set ";
        public const string MovingOfTermStore = "Moving term store ";
        public const string MovingOfTermGroup = "Moving term group ";
        public const string MovingOfTermSet = "Moving term set ";
        public const string importing = "Importing into ";
        public const string Exporting = "Exporting ";
        public const string UpdatingStoreSetting = "Updating term store ";
        public const string UpdatingGroupSetting = "Updating term group ";
        public const string UpdatingTermMessage = "Updating ";

        /// <summary>
        /// These are full labels with spaces and differ from the one-word kinds above, such as
        /// TermGroupString "Group", so they are not node Type values.
        /// </summary>
        public const string TermStore = "Term Store";
        public const string TermGroup = "Term Group";
        public const string TermSet = "Term Set";
        public const string TermNode = "Term";
        public const string UpdateStoreSettingMessage = "The term store settings were updated.";
        public const string UpdateMessageGroupSetting = "The term group was updated.";
        public const string UpdateMessageTermSet = "The term set was updated.";
        public const string UpdateTermSetting = "The term was updated.";

        #endregion

        #region Log category and methods

        public const string MetadataManager = "Metadata Manager";
        public const string MessageCreateJobFolder = "CreateJobFolder";
        public const string MessageSignalRStart = "StartServer";
        public const string MessageRemoveCompletedTask = "RemoveCompletedTask";
        public const string MessageUpdateStatus = "UpdateStatus";
        public const string MessageRunListSettingsUpdate = "RunListSettingsUpdate";
        public const string MessageRunListItemUpdate = "RunListItemUpdate";
        public const string MessageMetadataExport = "MetadataExport";
        public const string MessageRunBulkListItemUpdate = "RunBulkListItemUpdate";
        public const string MessageTaxStoreSettingsPage = "TaxStoreSettingsPage";
        public const string MessageCTypesSettingpage = "CTypesSettingpage";
        public const string MessageTaxGroupSettingpage = "TaxGroupSettingpage";
        public const string MessageTaxTermSetpage = "TaxTermSetpage";
        public const string MessageTaxTermSettingpage = "TaxTermSettingpage";
        public const string MessageOnTaskRunnerProcessExited = "OnTaskRunnerProcessExited";
        public const string MessagePath_MouseLeftButtonDown = "Path_MouseLeftButtonDown";
        public const string MessagedispatcherTimer_Tick = "dispatcherTimer_Tick";
        public const string MessageClosePath_MouseLeftButtonDown = "ClosePath_MouseLeftButtonDown";
        /// <summary>
        /// Unlike its neighbours, this is a sentence rather than a method name.
        /// </summary>
        public const string MessageEndMultiExe = "Terminate requested for the running job.";
        public const string MessageUpdateButton_Click = "UpdateButton_Click";
        /// <summary>
        /// Its text, Create, is the same as the Create button constant.
        /// </summary>
        public const string MessageCreateJobErrorMoreClose = "Create";
        public const string MessageCopyORMoveJobError = "CopyOrMove";
        /// <summary>
        /// These two share their texts with Log_Strings.ADC_METHOD_NAME_CreateContentType and
        /// ADC_METHOD_NAME_UpdateContentType.
        /// </summary>
        public const string MessageContentType = "CreateContentType";
        public const string UpdateContentTypes = "UpdateContentType";
        public const string MessageLoadTermAndSubTerms = "LoadTermAndSubTerms";

        #endregion

        #region Icons and brushes

        /// <summary>
        /// Each shape is WPF path markup in a 16 by 16 box: M moves, L draws a line, A draws an
        /// elliptical arc and Z closes; the store icon joins two half-ellipse arcs with straight
        /// sides.
        /// </summary>
        public static readonly ImageSource termStoreIcon = Glyph("M2,4 A6,2 0 1 1 14,4 L14,12 A6,2 0 1 1 2,12 Z", Colors.SteelBlue);
        public static readonly ImageSource termSetGroup = Glyph("M1,4 L6,4 L7,2 L15,2 L15,14 L1,14 Z", Colors.Goldenrod);
        public static readonly ImageSource termSetIcon = Glyph("M2,2 L14,2 L14,14 L2,14 Z", Colors.SeaGreen);
        public static readonly ImageSource subTermIcon = Glyph("M3,8 A5,5 0 1 1 13,8 A5,5 0 1 1 3,8 Z", Colors.MediumPurple);
        /// <summary>
        /// Same square as termSetIcon, only light grey.
        /// </summary>
        public static readonly ImageSource watermarkfontIcon = Glyph("M2,2 L14,2 L14,14 L2,14 Z", Colors.LightGray);
        public static readonly ImageSource WarningImageBitmap = Glyph("M8,1 L15,15 L1,15 Z", Colors.Orange);
        public static readonly ImageSource successImageBitmap = Glyph("M1,8 A7,7 0 1 1 15,8 A7,7 0 1 1 1,8 Z", Colors.ForestGreen);
        /// <summary>
        /// Frozen when it is created, like the icons, so it can be shared.
        /// </summary>
        public static readonly Brush BMTblDefaultForeground = Frozen(new SolidColorBrush(Colors.Black));

        /// <summary>
        /// A 16 x 16 icon of one filled shape; frozen, so pages that build tree nodes off the UI
        /// thread can use it.
        /// </summary>
        private static ImageSource Glyph(string geometry, Color color)
        {
            // Geometry.Parse throws on malformed path text. The icon fields call this from static
            // initializers, so the first read of any icon or brush field then fails with a
            // TypeInitializationException. The const texts are compiled into their callers and
            // stay readable.
            var drawing = new GeometryDrawing(new SolidColorBrush(color), new Pen(Brushes.DimGray, 0.5), Geometry.Parse(geometry));
            return Frozen(new DrawingImage(drawing));
        }

        private static T Frozen<T>(T freezable) where T : System.Windows.Freezable
        {
            // Freeze makes the object and its brushes, pen and geometry read-only and usable from
            // any thread; setting a property on it afterwards throws InvalidOperationException.
            freezable.Freeze();
            // Returns the same instance, so a constructor call can be wrapped inline, as in the
            // brush field above.
            return freezable;
        }

        #endregion
    }
}

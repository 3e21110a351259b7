/*
 * Holds the tool's options as bindable properties: general save, sync and error settings, purge
 * switches, pin, link and CAD switches, and duplicate handling. Each property wraps a private
 * field and calls OnPropertyChanged with its own name on every set. The constructor sets the
 * defaults through those same setters, so each default also raises a notification. PinElements is
 * not stored; it is worked out from the six pin flags each time it is read.
 */
using RvDeepClean.DataModels;
using RvUtils.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace RvDeepClean.ViewModels
{
    /// <summary>
    /// OnPropertyChanged comes from ViewModelBase; every setter below relies on it, and OnRevit2019
    /// is the only settable property that does not call it.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// Fields here are read and written only through their matching properties, including
        /// inside the constructor.
        /// </summary>
        private bool _saveFile;
        private bool _saveAs;
        private string _newFileName;
        private bool _syncFile;
        private bool _dismissWarnings;
        private bool _dismissErrors;
        private bool _allowDeletion;
        private int _maxErrorCount;

        /// <summary>
        /// Capitalised after the underscore, unlike its neighbours; it backs LogAllIds and stays
        /// false by default.
        /// </summary>
        private bool _LogAllIds;
        
        private bool _purgeUnplacedRooms;
        private bool _purgeUnplacedSpaces;
        private bool _purgeUnplacedAreas;
        private bool _purgeRoomBoundaries;
        private bool _purgeSpaceBoundaries;
        private bool _purgeAreaBoundaries;
        private bool _purgeHiddenElems;
        private bool _deleteSecondaryOptions;
        private bool _purgeScopeboxes;
        private bool _clearHiddenWorksets;
        private bool _purgeViewTemplates;
        private bool _purgeViewFilters;
        private bool _purgeEmptyDraftingViews;
        private bool _purgeDraftingViews;
        private bool _purgeSectionViews;
        private bool _purgeCopiedViews;
        private bool _purge3dViews;
        private bool _purgeWipViews;
        /// <summary>
        /// Both names get the same default string, so they are equal until one is edited.
        /// </summary>
        private string _levelWorksetName;
        private string _gridWorksetName;
        private string _viewNamesToKeep;

        
        /// <summary>
        /// In this block the pin flags and _purgeInvisibleCad are switched on by the constructor,
        /// while every delete flag stays false.
        /// </summary>
        private bool _pinPointClouds;
        private bool _deletePointClouds;
        private bool _deleteCadLinks;
        private bool _deleteCadImports;
        private bool _delete2dCad;
        private bool _pinCadFiles;
        private bool _pinRvtLinks;
        private bool _deleteRvtLinks;
        private bool _purgeInvisibleCad;
        private string _rvtWorksetName;
        private string _cadWorksetName;
        private bool _commonCadWorkset;
        private bool _ensureRvtLinkTypeWorkset;
        /// <summary>
        /// Enum fields hold their zero value until the constructor assigns NoChange.
        /// </summary>
        private RvtRefType _rvtLinkType;
        private RvtLinkWorkset _rvtLinkWorkset;
        private bool _deleteNavisLinks;
        private bool _explodeArrays;
        private bool _explodeModelGroups;
        private bool _explodeDetailGroups;

        
        /// <summary>
        /// _pinGrids, _pinScopeBoxes and _pinLevels default to true; the common-workset, image,
        /// PDF, dimension and tag fields below them stay false.
        /// </summary>
        private bool _pinGrids;
        private bool _pinScopeBoxes;
        private bool _pinLevels;
        private bool _levelsToCommonWorkset;
        private bool _gridsToCommonWorkset;
        private bool _purgeImages;
        private bool _purgePdfs;
        private bool _deleteDimLocks;
        private bool _deleteOrphanDims;
        private bool _deleteOrphanTags;
        private bool _deleteEmptyTags;
        private bool _purgeModel;
        /// <summary>
        /// Backs the DeleteViews property despite the different name.
        /// </summary>
        private bool _deleteNonSheetViews;
        /// <summary>
        /// Keep flags are separate fields from the delete flags; both pairs default to true, and
        /// nothing in this class ties a keep flag to its delete flag.
        /// </summary>
        private bool _keepViewsOnSheets;
        private bool _deleteSheets;
        private bool _keepSheetsWithViews;

        private bool _purgeLineStyles;
        private bool _purgeLinePatterns;
        private bool _purgeFillPatterns;
        private bool _purgeDuplicateElements;
        /// <summary>
        /// Left at its zero value until the constructor sets Oldest.
        /// </summary>
        private DuplicateElemToKeep _duplicateToKeep;
        /// <summary>
        /// The one field in this block that keeps its false default.
        /// </summary>
        private bool _purgeParameters;
        #endregion

        #region Properties
        #region General
        /// <summary>
        /// Setters assign and notify with no equality check, so assigning the current value still
        /// calls OnPropertyChanged.
        /// </summary>
        public bool SaveFile { get => _saveFile; set { _saveFile = value; OnPropertyChanged(nameof(SaveFile)); } }
        /// <summary>
        /// Properties whose names start with an underscore are notified under those exact names, so
        /// a rename changes the name every binding must use.
        /// </summary>
        public bool _SaveAs { get => _saveAs; set { _saveAs = value; OnPropertyChanged(nameof(_SaveAs)); } }
        /// <summary>
        /// Any string, including null or empty, is stored without checks.
        /// </summary>
        public string NewFileName { get => _newFileName; set { _newFileName = value; OnPropertyChanged(nameof(NewFileName)); } }
        public bool SyncFile { get => _syncFile; set { _syncFile = value; OnPropertyChanged(nameof(SyncFile)); } }
        public bool _DismissWarnings { get => _dismissWarnings; set { _dismissWarnings = value; OnPropertyChanged(nameof(_DismissWarnings)); } }
        public bool _DismissErrors { get => _dismissErrors; set { _dismissErrors = value; OnPropertyChanged(nameof(_DismissErrors)); } }
        public bool _AllowDeletion { get => _allowDeletion; set { _allowDeletion = value; OnPropertyChanged(nameof(_AllowDeletion)); } }
        /// <summary>
        /// Any int is accepted, including zero or negative; the constructor sets 10 in place of the
        /// field's zero.
        /// </summary>
        public int MaxErrorCount { get => _maxErrorCount; set { _maxErrorCount = value; OnPropertyChanged(nameof(MaxErrorCount)); } }
        public bool LogAllIds { get => _LogAllIds; set { _LogAllIds = value; OnPropertyChanged(nameof(LogAllIds)); } }
        
        #endregion

        #region Purge
        /// <summary>
        /// Every purge switch here defaults to true except DeleteSecondaryOptions and
        /// ClearHiddenWorksets, which stay false.
        /// </summary>
        public bool PurgeUnplacedRooms { get => _purgeUnplacedRooms; set { _purgeUnplacedRooms = value; OnPropertyChanged(nameof(PurgeUnplacedRooms)); } }
        public bool PurgeUnplacedSpaces { get => _purgeUnplacedSpaces; set { _purgeUnplacedSpaces = value; OnPropertyChanged(nameof(PurgeUnplacedSpaces)); } }
        public bool PurgeUnplacedAreas { get => _purgeUnplacedAreas; set { _purgeUnplacedAreas = value; OnPropertyChanged(nameof(PurgeUnplacedAreas)); } }
        public bool PurgeRoomBoundaries { get => _purgeRoomBoundaries; set { _purgeRoomBoundaries = value; OnPropertyChanged(nameof(PurgeRoomBoundaries)); } }
        public bool PurgeSpaceBoundaries { get => _purgeSpaceBoundaries; set { _purgeSpaceBoundaries = value; OnPropertyChanged(nameof(PurgeSpaceBoundaries)); } }
        public bool PurgeAreaBoundaries { get => _purgeAreaBoundaries; set { _purgeAreaBoundaries = value; OnPropertyChanged(nameof(PurgeAreaBoundaries)); } }
        public bool PurgeHiddenElems { get => _purgeHiddenElems; set { _purgeHiddenElems = value; OnPropertyChanged(nameof(PurgeHiddenElems)); } }
        public bool DeleteSecondaryOptions { get => _deleteSecondaryOptions; set { _deleteSecondaryOptions = value; OnPropertyChanged(nameof(DeleteSecondaryOptions)); } }
        public bool PurgeScopeboxes { get => _purgeScopeboxes; set { _purgeScopeboxes = value; OnPropertyChanged(nameof(PurgeScopeboxes)); } }
        public bool ClearHiddenWorksets { get => _clearHiddenWorksets; set { _clearHiddenWorksets = value; OnPropertyChanged(nameof(ClearHiddenWorksets)); } }
        public bool PurgeViewTemplates { get => _purgeViewTemplates; set { _purgeViewTemplates = value; OnPropertyChanged(nameof(PurgeViewTemplates)); } }
        public bool PurgeViewFilters { get => _purgeViewFilters; set { _purgeViewFilters = value; OnPropertyChanged(nameof(PurgeViewFilters)); } }
        /// <summary>
        /// PurgeEmptyDraftingViews and PurgeDraftingViews are independent flags and both start
        /// true.
        /// </summary>
        public bool PurgeEmptyDraftingViews { get => _purgeEmptyDraftingViews; set { _purgeEmptyDraftingViews = value; OnPropertyChanged(nameof(PurgeEmptyDraftingViews)); } }
        public bool PurgeDraftingViews { get => _purgeDraftingViews; set { _purgeDraftingViews = value; OnPropertyChanged(nameof(PurgeDraftingViews)); } }
        public bool PurgeSectionViews { get => _purgeSectionViews; set { _purgeSectionViews = value; OnPropertyChanged(nameof(PurgeSectionViews)); } }
        public bool PurgeCopiedViews { get => _purgeCopiedViews; set { _purgeCopiedViews = value; OnPropertyChanged(nameof(PurgeCopiedViews)); } }
        public bool Purge3dViews { get => _purge3dViews; set { _purge3dViews = value; OnPropertyChanged(nameof(Purge3dViews)); } }
        public bool PurgeWipViews { get => _purgeWipViews; set { _purgeWipViews = value; OnPropertyChanged(nameof(PurgeWipViews)); } }
        public string LevelWorksetName { get => _levelWorksetName; set { _levelWorksetName = value; OnPropertyChanged(nameof(LevelWorksetName)); } }
        public string GridWorksetName { get => _gridWorksetName; set { _gridWorksetName = value; OnPropertyChanged(nameof(GridWorksetName)); } }
        /// <summary>
        /// No default is given, so this is null until assigned; it is one string rather than a
        /// list.
        /// </summary>
        public string ViewNamesToKeep { get => _viewNamesToKeep; set { _viewNamesToKeep = value; OnPropertyChanged(nameof(ViewNamesToKeep)); } }
        #endregion

        #region Pin
        /// <summary>
        /// Pin and delete options for the same item are separate flags, and this class lets both be
        /// true at once.
        /// </summary>
        public bool PinPointClouds { get => _pinPointClouds; set { _pinPointClouds = value; OnPropertyChanged(nameof(PinPointClouds)); } }
        public bool DeletePointClouds { get => _deletePointClouds; set { _deletePointClouds = value; OnPropertyChanged(nameof(DeletePointClouds)); } }
        /// <summary>
        /// DeleteCadLinks, DeleteCadImports and Delete2dCad are separate switches, all false by
        /// default.
        /// </summary>
        public bool DeleteCadLinks { get => _deleteCadLinks; set { _deleteCadLinks = value; OnPropertyChanged(nameof(DeleteCadLinks)); } }
        public bool DeleteCadImports { get => _deleteCadImports; set { _deleteCadImports = value; OnPropertyChanged(nameof(DeleteCadImports)); } }
        public bool Delete2dCad { get => _delete2dCad; set { _delete2dCad = value; OnPropertyChanged(nameof(Delete2dCad)); } }
        public bool PinCadFiles { get => _pinCadFiles; set { _pinCadFiles = value; OnPropertyChanged(nameof(PinCadFiles)); } }
        public bool PinRvtLinks { get => _pinRvtLinks; set { _pinRvtLinks = value; OnPropertyChanged(nameof(PinRvtLinks)); } }
        public bool DeleteRvtLinks { get => _deleteRvtLinks; set { _deleteRvtLinks = value; OnPropertyChanged(nameof(DeleteRvtLinks)); } }
        public bool PurgeInvisibleCad { get => _purgeInvisibleCad; set { _purgeInvisibleCad = value; OnPropertyChanged(nameof(PurgeInvisibleCad)); } }
        /// <summary>
        /// Workset names are plain strings; no check against existing worksets is made here.
        /// </summary>
        public string RvtWorksetName { get => _rvtWorksetName; set { _rvtWorksetName = value; OnPropertyChanged(nameof(RvtWorksetName)); } }
        public string CadWorksetName { get => _cadWorksetName; set { _cadWorksetName = value; OnPropertyChanged(nameof(CadWorksetName)); } }
        public bool CommonCadWorkset { get => _commonCadWorkset; set { _commonCadWorkset = value; OnPropertyChanged(nameof(CommonCadWorkset)); } }
        public bool EnsureRvtLinkTypeWorkset { get => _ensureRvtLinkTypeWorkset; set { _ensureRvtLinkTypeWorkset = value; OnPropertyChanged(nameof(EnsureRvtLinkTypeWorkset)); } }
        /// <summary>
        /// Both enum options are set to NoChange by the constructor.
        /// </summary>
        public RvtRefType RvtLinkType { get => _rvtLinkType; set { _rvtLinkType = value; OnPropertyChanged(nameof(RvtLinkType)); } }
        public RvtLinkWorkset RvtLinkWorkset { get => _rvtLinkWorkset; set { _rvtLinkWorkset = value; OnPropertyChanged(nameof(RvtLinkWorkset)); } }
        public bool DeleteNavisLinks { get => _deleteNavisLinks; set { _deleteNavisLinks = value; OnPropertyChanged(nameof(DeleteNavisLinks)); } }
        /// <summary>
        /// ExplodeArrays starts true; ExplodeModelGroups and ExplodeDetailGroups start false.
        /// </summary>
        public bool ExplodeArrays { get => _explodeArrays; set { _explodeArrays = value; OnPropertyChanged(nameof(ExplodeArrays)); } }
        public bool ExplodeModelGroups { get => _explodeModelGroups; set { _explodeModelGroups = value; OnPropertyChanged(nameof(ExplodeModelGroups)); } }
        public bool ExplodeDetailGroups { get => _explodeDetailGroups; set { _explodeDetailGroups = value; OnPropertyChanged(nameof(ExplodeDetailGroups)); } }
        /// <summary>
        /// These three pin flags feed PinElements together with PinCadFiles, PinPointClouds and
        /// PinRvtLinks.
        /// </summary>
        public bool PinGrids { get => _pinGrids; set { _pinGrids = value; OnPropertyChanged(nameof(PinGrids)); } }
        public bool PinScopeBoxes { get => _pinScopeBoxes; set { _pinScopeBoxes = value; OnPropertyChanged(nameof(PinScopeBoxes)); } }
        public bool PinLevels { get => _pinLevels; set { _pinLevels = value; OnPropertyChanged(nameof(PinLevels)); } }
        /// <summary>
        /// Both common-workset switches default to false.
        /// </summary>
        public bool LevelsToCommonWorkset { get => _levelsToCommonWorkset; set { _levelsToCommonWorkset = value; OnPropertyChanged(nameof(LevelsToCommonWorkset)); } }
        public bool GridsToCommonWorkset { get => _gridsToCommonWorkset; set { _gridsToCommonWorkset = value; OnPropertyChanged(nameof(GridsToCommonWorkset)); } }
        public bool PurgeImages { get => _purgeImages; set { _purgeImages = value; OnPropertyChanged(nameof(PurgeImages)); } }
        public bool PurgePdfs { get => _purgePdfs; set { _purgePdfs = value; OnPropertyChanged(nameof(PurgePdfs)); } }
        /// <summary>
        /// DeleteDimLocks, DeleteOrphanDims, DeleteOrphanTags and DeleteEmptyTags all default to
        /// false.
        /// </summary>
        public bool DeleteDimLocks { get => _deleteDimLocks; set { _deleteDimLocks = value; OnPropertyChanged(nameof(DeleteDimLocks)); } }
        public bool DeleteOrphanDims { get => _deleteOrphanDims; set { _deleteOrphanDims = value; OnPropertyChanged(nameof(DeleteOrphanDims)); } }
        public bool DeleteOrphanTags { get => _deleteOrphanTags; set { _deleteOrphanTags = value; OnPropertyChanged(nameof(DeleteOrphanTags)); } }
        public bool DeleteEmptyTags { get => _deleteEmptyTags; set { _deleteEmptyTags = value; OnPropertyChanged(nameof(DeleteEmptyTags)); } }
        public bool PurgeModel { get => _purgeModel; set { _purgeModel = value; OnPropertyChanged(nameof(PurgeModel)); } }
        /// <summary>
        /// Exposed as DeleteViews but stored in _deleteNonSheetViews; notification uses the name
        /// DeleteViews.
        /// </summary>
        public bool DeleteViews { get => _deleteNonSheetViews; set { _deleteNonSheetViews = value; OnPropertyChanged(nameof(DeleteViews)); } }
        public bool _KeepViewsOnSheets { get => _keepViewsOnSheets; set { _keepViewsOnSheets = value; OnPropertyChanged(nameof(_KeepViewsOnSheets)); } }
        public bool DeleteSheets { get => _deleteSheets; set { _deleteSheets = value; OnPropertyChanged(nameof(DeleteSheets)); } }
        public bool _KeepSheetsWithViews { get => _keepSheetsWithViews; set { _keepSheetsWithViews = value; OnPropertyChanged(nameof(_KeepSheetsWithViews)); } }
        #endregion

        //Duplicates
        public bool PurgeLineStyles { get => _purgeLineStyles; set { _purgeLineStyles = value; OnPropertyChanged(nameof(PurgeLineStyles)); } }
        public bool PurgeLinePatterns { get => _purgeLinePatterns; set { _purgeLinePatterns = value; OnPropertyChanged(nameof(PurgeLinePatterns)); } }
        public bool PurgeFillPatterns { get => _purgeFillPatterns; set { _purgeFillPatterns = value; OnPropertyChanged(nameof(PurgeFillPatterns)); } }
        public bool PurgeDuplicateElements { get => _purgeDuplicateElements; set { _purgeDuplicateElements = value; OnPropertyChanged(nameof(PurgeDuplicateElements)); } }
        /// <summary>
        /// Set to Oldest by the constructor and stored whether or not PurgeDuplicateElements is on.
        /// </summary>
        public DuplicateElemToKeep DuplicateToKeep { get => _duplicateToKeep; set { _duplicateToKeep = value; OnPropertyChanged(nameof(DuplicateToKeep)); } }
        /// <summary>
        /// The only option in the duplicates group that defaults to false.
        /// </summary>
        public bool PurgeParameters { get => _purgeParameters; set { _purgeParameters = value; OnPropertyChanged(nameof(PurgeParameters)); } }
        /// <summary>
        /// Plain auto-property with no notification; nothing in this class sets it, so it stays
        /// false until a caller assigns it.
        /// </summary>
        public bool OnRevit2019 { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Every default goes through a public setter and so calls OnPropertyChanged; options not
        /// named here keep their field defaults of false, zero or null.
        /// </summary>
        public MainViewModel()
        {
            _DismissWarnings = true;
            MaxErrorCount = 10;
            LevelWorksetName = "Shared Levels and Grids";
            GridWorksetName = "Shared Levels and Grids";
            RvtWorksetName = "Revit Links";
            CadWorksetName = "CAD Files";
            NewFileName = "DeepClean_Test";

            // Enum options are set explicitly rather than left at their zero value.
            RvtLinkType = RvtRefType.NoChange;
            RvtLinkWorkset = RvtLinkWorkset.NoChange;

            // Views and sheets are marked for deletion by default, with both keep flags on.
            DeleteViews = true;
            _KeepViewsOnSheets = true;
            DeleteSheets = true;
            _KeepSheetsWithViews = true;

            ExplodeArrays = true;

            // With all six pin flags on, PinElements reads true after construction.
            PinCadFiles = true;
            PinGrids = true;
            PinLevels = true;
            PinScopeBoxes = true;
            PinPointClouds = true;
            PinRvtLinks = true;

            PurgeModel = true;
            PurgeHiddenElems = true;
            PurgeInvisibleCad = true;
            PurgeScopeboxes = true;
            PurgeLineStyles = true;
            PurgeLinePatterns = true;
            PurgeFillPatterns = true;
            PurgeDuplicateElements = true;
            DuplicateToKeep = DuplicateElemToKeep.Oldest;

            PurgeUnplacedAreas = true;
            PurgeUnplacedRooms = true;
            PurgeUnplacedSpaces = true;
            PurgeAreaBoundaries = true;
            PurgeRoomBoundaries = true;
            PurgeSpaceBoundaries = true;
            PurgeViewFilters = true;
            PurgeViewTemplates = true;
            PurgeCopiedViews = true;
            PurgeDraftingViews = true;
            PurgeEmptyDraftingViews = true;
            PurgeSectionViews = true;
            PurgeWipViews = true;
            Purge3dViews = true;
            // EnsureRvtLinkTypeWorkset starts true, while CommonCadWorkset keeps its false
            // default.
            EnsureRvtLinkTypeWorkset = true;
        }
        #endregion

        #region Methods      
        /// <summary>
        /// Recomputed on each read, and no change notification is raised for it when a pin flag
        /// changes.
        /// </summary>
        public bool PinElements => HasElementsToPin();
        /// <summary>
        /// Returns true if any of the six pin flags is set; for example, PinGrids alone gives true
        /// and all six false gives false.
        /// </summary>
        private bool HasElementsToPin() => 
            new List<bool> { PinCadFiles, PinGrids, PinLevels, PinPointClouds, PinRvtLinks, PinScopeBoxes }
            .Any(x => x);
        #endregion
    }
}

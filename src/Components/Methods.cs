/*
 * Runs a configurable batch clean-up of the open Revit model and reports what changed. DeepClean
 * attaches a failure handler and a dialog handler, shows a progress window on its own STA thread,
 * then calls StartProcessing, which counts the enabled tasks and hands over to CleanFile.
 * CleanFile runs fixed stages in order: most Get... helpers only collect element ids, which are
 * pooled per stage and removed in one SafeDelete transaction, while the workset, pinning, group
 * and save helpers change the model in their own transactions and return ResultItem records.
 * Shared state lives in static fields: doc and config are set by DeepClean, logItems gathers every
 * ResultItem for the results form, taskCount and doneTaskCount drive IncrementBar, and
 * GetMaterialIdIntsInUse fills the in-use lists that PurgeMaterials reads. Terminated is polled
 * after each step, so a cancel in the progress window stops CleanFile before its next stage.
 */
using RvUtils.DataModels;
using RvDeepClean.DataModels;
using RvDeepClean.Engine;
using RvDeepClean.ViewModels;
using RvUtils;
using RvUtils.Components;
using RvUtils.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Convert = RvUtils.Engine.Convert;
using Group = Autodesk.Revit.DB.Group;

namespace RvDeepClean.Components
{
    class Methods
    {
        #region private fields

        private static string documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        private static string loggedCrashFilePath = Path.Combine(documentsFolder, "RvCrashLog.dmp");
        /// <summary>
        /// Run-wide list of every ResultItem from the stages: StartProcessing clears it, CleanFile
        /// appends each stage's results, and DeepClean hands it to the results form. Several
        /// methods declare a local with the same name, which hides this field inside them, and
        /// CleanFile adds those locals' contents back here.
        /// </summary>
        private static List<ResultItem> logItems = new List<ResultItem>();

        // Deep clean elements on these view types only
        private static List<ViewType> vTypes = new List<ViewType>
        {
            ViewType.Elevation,
            ViewType.FloorPlan,
            ViewType.ThreeD,
            ViewType.Section,
            ViewType.CeilingPlan,
            ViewType.EngineeringPlan,
            ViewType.AreaPlan,
            ViewType.Detail
        };

        // Don't check elements on these view types
        private static List<ViewType> invalidViewTypes = new List<ViewType>
        {
            ViewType.Internal,
            ViewType.Undefined,
            ViewType.ProjectBrowser,
            ViewType.SystemBrowser,
            ViewType.CostReport,
            ViewType.LoadsReport,
            ViewType.PresureLossReport,
            ViewType.Report,
            ViewType.PanelSchedule,
            ViewType.ColumnSchedule
        };

        // The invalid category types
        private static List<CategoryType> invalidCatTypes = new List<CategoryType>
        {
            CategoryType.Invalid,
            CategoryType.Internal,
            CategoryType.AnalyticalModel
        };

        /// <summary>
        /// For each category and subcategory, GetCatObjectStylePatternIds reads one line pattern id
        /// per entry here, one for projection and one for cut.
        /// </summary>
        private static List<GraphicsStyleType> graphicsTypes = new List<GraphicsStyleType>
        {
            GraphicsStyleType.Projection,
            GraphicsStyleType.Cut
        };

        /// <summary>
        /// Default geometry options, shared by every get_Geometry call in
        /// GetUnusedSpatialBoundariesIds.
        /// </summary>
        private static Options geoOptions = new Options();

        #endregion


        #region internal fields

        // The active model
        public static Document doc = null;

        // Project settings
        public static MainViewModel config;

        // Identifies if there are any warnings
        public static FailureHandler fHandler;
        /// <summary>
        /// Set by ShowProgWindow once the progress window is shown. DeepClean blocks on it, so no
        /// step can call IncrementBar before the window exists.
        /// </summary>
        public static EventWaitHandle _progressWindowWaitHandle;
        /// <summary>
        /// Total progress steps. StartProcessing sets it to the number of enabled bool settings
        /// whose names don't start with an underscore.
        /// </summary>
        private static int taskCount = 0;
        /// <summary>
        /// Steps reported so far. IncrementBar adds to it and passes it to the progress window
        /// together with taskCount.
        /// </summary>
        private static int doneTaskCount = 0;

        // Material options
        private static List<int> matIdIntsInUse = new List<int>();
        /// <summary>
        /// Integer ids of the appearance assets of materials in use. GetMaterialIdIntsInUse fills
        /// this list and PurgeMaterials reads it.
        /// </summary>
        private static List<int> apperanceAssetIdIntsInUse = new List<int>();
        /// <summary>
        /// Integer ids of the structural property sets of materials in use. PurgeMaterials keeps
        /// any property set listed here or in the thermal list.
        /// </summary>
        private static List<int> structuralAssetIdIntsInUse = new List<int>();
        /// <summary>
        /// Integer ids of the thermal property sets of materials in use, filled alongside the
        /// structural list.
        /// </summary>
        private static List<int> thermalAssetIdIntsInUse = new List<int>();

        // Worksharing sync option
        private static TransactWithCentralOptions transacOption;
        /// <summary>
        /// Like transacOption, this is built in StartProcessing only when syncing is enabled.
        /// Relinquishing is then done separately after the sync, with relinqOptions.
        /// </summary>
        private static SynchronizeWithCentralOptions syncOption;
        /// <summary>
        /// Covers checked-out elements and family, user and view worksets. It is used after a sync
        /// and after a workshared Save As.
        /// </summary>
        private static RelinquishOptions relinqOptions;
        /// <summary>
        /// Options passed to GetBoundarySegments. StartProcessing sets them to take boundaries at
        /// the finish face.
        /// </summary>
        private static SpatialElementBoundaryOptions spatialOptions;
        #endregion

        /// <summary>
        /// Attached to DialogBoxShowing for the length of a DeepClean run. Only task dialogs are
        /// looked at. A message containing 'print settings' is answered with OK, so a save can
        /// continue without the user; every other dialog is left to show normally.
        /// </summary>
        public static void ShowDialogBoxHandler(Object sender, DialogBoxShowingEventArgs args)
        {
            // The as-cast yields null for message boxes and other dialog kinds, so those skip the
            // check below.
            TaskDialogShowingEventArgs eventArgs = args as TaskDialogShowingEventArgs; 
            if (eventArgs != null)
            {
                // Dismiss the 'print settings' question on doc save
                if (eventArgs.Message.Contains("print settings"))
                {
                    // OverrideResult takes an int, so the WPF MessageBoxResult value is cast to
                    // its integer.
                    eventArgs.OverrideResult((int)System.Windows.MessageBoxResult.OK);
                }
            }

            return;
        }

        #region internal methods

        /// <summary>
        /// Entry point for one run, and the order of its steps matters. The static doc and config
        /// are set first because every later method reads them. The handlers are attached before
        /// any transaction. The progress window must be up before StartProcessing calls
        /// IncrementBar. The handlers are detached in a finally block, so they come off even if
        /// processing throws. Afterwards, failures are shown and logItems is presented sorted by
        /// category.
        /// </summary>
        public static void DeepClean(Document _doc, Autodesk.Revit.ApplicationServices.Application app, UIApplication uiApp)
        {
            // Prepare to start
            doc = _doc;
            // The same view model object that StartProcessing later reads by reflection to count
            // tasks.
            config = App.aData.MainVM;
            // Built from the current settings: the two dismissal flags, the maximum error count
            // and the deletion flag. Its hasFailures flag is checked once processing ends.
            fHandler = new FailureHandler(
                config._DismissWarnings, config._DismissErrors,
                config.MaxErrorCount, config._AllowDeletion);

            // The failure handler is attached before any transaction and detached only after
            // StartProcessing returns or throws. Every commit in between is routed through it,
            // including the sync.
            app.FailuresProcessing += fHandler.DismissFailures;
            // Attached to the controlled application, so the print-settings prompt raised while
            // saving is answered automatically.
            App.rUtils.uiControlledApp.DialogBoxShowing += ShowDialogBoxHandler;

            // An AutoResetEvent starts unsignalled, so the WaitOne below blocks until
            // ShowProgWindow calls Set.
            _progressWindowWaitHandle = new AutoResetEvent(false);

            // The using disposes the handle as soon as WaitOne returns. By then ShowProgWindow has
            // already called Set and doesn't touch the handle again.
            using (_progressWindowWaitHandle)
            {
                // The window gets its own thread and dispatcher, so it can repaint and take a
                // cancel click while this thread is busy with model work.
                Thread newWindowThread = new Thread(new ParameterizedThreadStart(ShowProgWindow));
                // WPF windows must be created on a single-threaded apartment thread.
                newWindowThread.SetApartmentState(ApartmentState.STA);
                // A background thread doesn't keep the process alive if its dispatcher is still
                // running when Revit exits.
                newWindowThread.IsBackground = true;
                // Revit's main window handle is passed as the thread argument, so the progress
                // window can be owned by it.
                newWindowThread.Start(App.rUtils.uiApp.MainWindowHandle);
                // Returns only after the window has been created and shown.
                _progressWindowWaitHandle.WaitOne();
            }

            // Modify model
            App.rUtils.resultState = ResultState.Processing;
            // An exception from StartProcessing propagates after the finally block, so in that
            // case the failure log and results form below are skipped.
            try
            {
                StartProcessing();
            }
            finally
            {
                // Stop dismissing errors and warnings
                app.FailuresProcessing -= fHandler.DismissFailures;
                // Removed together with the failure handler, so dialogs raised after this run are
                // no longer answered automatically.
                App.rUtils.uiControlledApp.DialogBoxShowing -= ShowDialogBoxHandler;
            }

            // Show errors and warnings
            if (fHandler.hasFailures || config.LogAllIds)
            {
                // Shown when failures were logged, or when LogAllIds is set, because every logged
                // id then goes through LogFailure as well.
                fHandler.ShowLogIfHasFailure();
            }

            // Report results
            App.rUtils.result = logItems;
            // The results grid is sorted ascending on the Category of each ResultItem.
            var Params = new List<SortDescription>
            {
                new SortDescription("Category", ListSortDirection.Ascending)
            };
            // The caption depends only on whether any ResultItem was gathered, not on whether
            // anything failed.
            var caption = logItems.Any() ? "Modified elements:" : "No elements were modified.";
            // The form receives App.rUtils, whose result has just been set to logItems, along with
            // the sort order and caption.
            var r = new FormResult(App.rUtils, Params, caption);
            App.rUtils.PresentForm(r, false);
        }

        /// <summary>
        /// Thread body for the progress window. It installs a dispatcher-based synchronisation
        /// context, creates the window, makes Revit its owner and shows it, then signals the wait
        /// handle and runs the dispatcher loop. The loop ends when the window's Closed event shuts
        /// the dispatcher down.
        /// </summary>
        private static void ShowProgWindow(Object revitWindowHandle)
        {
            // Create our own SynchronizationContext, and install it: This fixes cross-threading issues on Data binding
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherSynchronizationContext(
                    Dispatcher.CurrentDispatcher));

            // Create the progress form
            App.rUtils.CreateProgressForm(null, null);

            // Closing the window shuts this thread's dispatcher down at background priority, which
            // ends Dispatcher.Run and so finishes the thread.
            RvbUtils.progressWindow.Closed += (object s, EventArgs e) =>
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);

            // Show revit progress window as non-modal
            WindowInteropHelper x = new WindowInteropHelper(RvbUtils.progressWindow);
            // The owner is set through WindowInteropHelper because Revit's window is a Win32
            // handle, not a WPF window. The handle arrives boxed as the thread parameter.
            x.Owner = (IntPtr)revitWindowHandle;
            // Show rather than ShowDialog, so this thread goes on to signal the handle and start
            // the message loop.
            RvbUtils.progressWindow.Show();

            // Set the wait handle
            _progressWindowWaitHandle.Set();

            // Blocks here, pumping messages for the window, until the dispatcher is shut down.
            Dispatcher.Run();
        }

        /// <summary>
        /// Adds step to doneTaskCount and sends taskName with both counts to the progress window. A
        /// step of 0 only changes the text, which LogMessageAndIncrement uses for per-id messages.
        /// GetTempViewIds passes its command count so that each enabled name-based view option
        /// still moves the bar by one. For example, with taskCount 10 and doneTaskCount 3, a call
        /// with step 2 shows 5 of 10.
        /// </summary>
        public static void IncrementBar(string taskName, int step = 1)
        {
            // Increment the progress bar
            doneTaskCount += step;
            RvUtils.RvbUtils.progressWindow.UpdateStatus(taskName, doneTaskCount, taskName, taskCount);
        }

        /// <summary>
        /// Resets the counters, works out taskCount from the settings, builds the option objects
        /// that the sync, Save As and boundary queries need later, clears logItems, then runs
        /// CleanFile. It relies on DeepClean having already set doc and config.
        /// </summary>
        public static void StartProcessing()
        {
            // Reset so that a second run in the same session starts counting from zero.
            taskCount = 0;
            doneTaskCount = 0;

            // Get the number of tasks
            var itemToCheck = App.aData.MainVM;
            // Every public property of the view model is read by reflection; only bool values
            // equal to true are counted.
            var properties = itemToCheck.GetType().GetProperties();

            foreach (var prop in properties)
            {
                // The as-cast gives null for non-bool properties, and null == true is false, so
                // those properties are never counted.
                var item = prop.GetValue(itemToCheck) as bool?;

                if (item == true)
                {
                    // Ignore the checkboxes that aren't nested under category headings
                    if (!prop.Name.StartsWith("_"))
                    {
                        // Example: with DeleteSheets, PurgeModel and _SaveAs all true, taskCount
                        // ends at 2, because _SaveAs starts with an underscore.
                        taskCount++;
                    }
                }
            }

            // Initialise options
            spatialOptions = new SpatialElementBoundaryOptions();
            spatialOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;

            // The transaction and sync options are built only when syncing is enabled.
            if (config.SyncFile)
            {
                transacOption = new TransactWithCentralOptions();
                syncOption = new SynchronizeWithCentralOptions();
                syncOption.SetRelinquishOptions(null);
            }

            // The constructor's true argument is followed by setting each relinquish flag
            // explicitly. These options are used both after a sync and after a workshared Save As.
            relinqOptions = new RelinquishOptions(true);
            relinqOptions.CheckedOutElements = true;
            relinqOptions.FamilyWorksets = true;
            relinqOptions.UserWorksets = true;
            relinqOptions.ViewWorksets = true;

            // Cleared here so each run reports only its own results.
            logItems.Clear();
            CleanFile(config, doc);
        }

        /// <summary>
        /// Polled between steps so that a run can be cancelled. DoEvents lets queued messages run
        /// first, then the window's ProcessAborted flag is read. When it is set, the run is marked
        /// Terminated, the window's buttons are updated, 'Process aborted.' is logged and true is
        /// returned, so CleanFile stops at once. Transactions already committed stay in the model.
        /// </summary>
        public static bool Terminated()
        {
            // Check if the user has clicked cancel on the progress window
            Utils.DoEvents();

            // Cancel if blocked by a modal window
            if (RvbUtils.progressWindow.ProcessAborted)
            {
                App.rUtils.resultState = ResultState.Terminated;
                RvbUtils.progressWindow.UpdateButtons();
                fHandler.LogFailure("Process aborted.", null, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs each enabled stage in a fixed order and checks Terminated after every step. Within
        /// a stage, the Get... helpers only gather id lists; these are flattened and passed to one
        /// DeleteObsolete call, so all of a stage's deletions share one transaction. Sheets go
        /// before views, links before workset moves, and the purge and annotation clean-ups come
        /// before pinning, saving and syncing. The save and sync at the end therefore carry every
        /// earlier change.
        /// </summary>
        public static void CleanFile(MainViewModel config, Document doc)
        {
            #region Cat 1: revit items

            // Sheets are deleted in their own transaction before any view ids are gathered, so the
            // view checks below see the model without them.
            if (config.DeleteSheets) logItems.AddRange(DeleteSheets(config, doc));
            if (Terminated()) return;

            // Holds one id list per view option; their union is deleted in a single transaction
            // below.
            var bundleListOfLists = new List<List<ElementId>>();

            if (config.DeleteViews) bundleListOfLists.Add(GetObsoleteViewIds(config, doc));
            if (Terminated()) return;

            if (config.PurgeEmptyDraftingViews) bundleListOfLists.Add(GetEmptyDraftingViewIds(doc));
            if (Terminated()) return;

            var list = new List<bool>
            {
                config.PurgeWipViews, config.PurgeCopiedViews, config.Purge3dViews,
                config.PurgeDraftingViews, config.PurgeSectionViews
            };

            // Counts how many of the five name-based view options are on. GetTempViewIds handles
            // all of them in one pass but moves the bar by this count; for example, with WIP and
            // 3D views enabled, cmdCount is 2.
            var cmdCount = list.Where(x => x).Count();

            if (cmdCount > 0)
            {
                // Called only when at least one name-based option is on, so the bar isn't moved by
                // zero steps.
                bundleListOfLists.Add(GetTempViewIds(doc, config, cmdCount));
            }

            if (Terminated()) return;

            // SelectMany flattens the lists. An id found by two options appears twice, and
            // SafeDelete skips the second copy because GetElement returns null once the element is
            // gone.
            if (bundleListOfLists.Count > 0) logItems.AddRange(DeleteObsolete(doc, bundleListOfLists
                .SelectMany(x => x).ToList(), "Deleting views", config));
            if (Terminated()) return;

            // Array groups are exploded before other model groups, so the array check sees them
            // with their type names intact.
            if (config.ExplodeArrays) logItems.AddRange(ExplodeArrays(doc));
            if (Terminated()) return;

            // Model groups and detail groups go through the same helper, each with its own
            // category and label.
            if (config.ExplodeModelGroups) logItems.AddRange(ExplodeGroupOfCategory(
                doc, BuiltInCategory.OST_IOSModelGroups, "model groups"));
            if (Terminated()) return;

            if (config.ExplodeDetailGroups) logItems.AddRange(ExplodeGroupOfCategory(
                doc, BuiltInCategory.OST_IOSDetailGroups, "detail groups"));
            if (Terminated()) return;

            #endregion

            #region Cat 2: cad links, revit links, images

            // Stage 2 mixes kinds of id. View-specific CAD, invisible CAD and point clouds are
            // instance ids. CAD links, CAD imports and Revit links are type ids, and deleting a
            // type also removes its instances.
            var catStep2Ids = new List<List<ElementId>>();

            if (config.Delete2dCad) catStep2Ids.Add(Get2dCadIds(doc));
            if (Terminated()) return;

            if (config.DeleteRvtLinks) catStep2Ids.Add(GetRvtLinkIds(doc));
            if (Terminated()) return;

            if (config.DeleteCadLinks) catStep2Ids.Add(GetCadLinkIds(doc));
            if (Terminated()) return;

            if (config.DeleteCadImports) catStep2Ids.Add(GetCadImportIds(doc));
            if (Terminated()) return;

            if (config.DeletePointClouds) catStep2Ids.Add(GetPointCloudIds(doc));
            if (Terminated()) return;

            if (config.PurgeInvisibleCad) catStep2Ids.Add(GetInvisibleCadIds(doc));
            if (Terminated()) return;

            // All link-related ids are removed in one transaction, named 'Delete obsolete links'
            // after the caption.
            if (catStep2Ids.Count > 0) logItems.AddRange(DeleteObsolete(doc, catStep2Ids
                .SelectMany(x => x).ToList(), "Deleting obsolete links", config));
            if (Terminated()) return;

            #endregion

            #region Cat 3: unused elements, imports, various

            // Stage 3 pools unplaced spatial elements, unused boundary lines, hidden or duplicate
            // elements, secondary options, scope boxes, and unused templates and filters.
            var catStep3Ids = new List<List<ElementId>>();

            if (config.PurgeUnplacedRooms) catStep3Ids.Add(GetUnplacedRoomIds(doc));
            if (Terminated()) return;

            if (config.PurgeUnplacedAreas) catStep3Ids.Add(GetUnplacedAreaIds(doc));
            if (Terminated()) return;

            if (config.PurgeUnplacedSpaces) catStep3Ids.Add(GetUnplacedSpaceIds(doc));
            if (Terminated()) return;

            // All three boundary checks use one helper. Each pairs a spatial category with the
            // category of its own separation lines.
            if (config.PurgeRoomBoundaries)
            {
                catStep3Ids.Add(GetUnusedSpatialBoundariesIds(
                    doc, BuiltInCategory.OST_Rooms,
                    BuiltInCategory.OST_RoomSeparationLines,
                    "Detecting unused room separation lines"));
            }

            if (Terminated()) return;

            if (config.PurgeAreaBoundaries)
            {
                catStep3Ids.Add(GetUnusedSpatialBoundariesIds(
                    doc, BuiltInCategory.OST_Areas,
                    BuiltInCategory.OST_AreaSchemeLines,
                    "Detecting unused area boundary lines"));
            }

            if (Terminated()) return;

            if (config.PurgeSpaceBoundaries)
            {
                catStep3Ids.Add(GetUnusedSpatialBoundariesIds(
                    doc, BuiltInCategory.OST_MEPSpaces,
                    BuiltInCategory.OST_MEPSpaceSeparationLines,
                    "Detecting unused space boundary lines"));
            }

            if (Terminated()) return;

            // Checks every view-specific element against every eligible view, so it is usually the
            // slowest step in this stage.
            if (config.PurgeHiddenElems) catStep3Ids.Add(GetHiddenElemIds(doc));
            if (Terminated()) return;

            if (config.DeleteSecondaryOptions) catStep3Ids.Add(GetSecondaryOptionIds(doc));
            if (Terminated()) return;

            if (config.PurgeScopeboxes) catStep3Ids.Add(GetUnusedScopeboxIds(doc));
            if (Terminated()) return;

            // Elements on worksets that aren't visible by default are removed in this stage's
            // pooled delete, with no further check.
            if (config.ClearHiddenWorksets) catStep3Ids.Add(GetIdsOnHiddenWorksets(doc));
            if (Terminated()) return;

            // Duplicates are read from the model's current warnings, so they reflect the model
            // after stages 1 and 2.
            if (config.PurgeDuplicateElements) catStep3Ids.Add(GetDuplicateElemIds(doc));
            if (Terminated()) return;

            // Templates and filters share one call because both are found in the same pass over
            // the views.
            if (config.PurgeViewTemplates || config.PurgeViewFilters)
            {
                catStep3Ids.Add(GetUnusedViewTemplateAndFilterIds(
                    doc, config.PurgeViewTemplates, config.PurgeViewFilters));
            }

            if (Terminated()) return;

            if (catStep3Ids.Count > 0) logItems.AddRange(DeleteObsolete(doc, catStep3Ids
                .SelectMany(x => x).ToList(), "Deleting elements", config));
            if (Terminated()) return;

            #endregion

            #region Cat 4: worksets

            // CAD instances are moved to the chosen workset first. Then each CAD link type is
            // moved to its instance's workset, so the types follow the instances.
            if (config.CommonCadWorkset)
            {
                logItems.AddRange(PlaceCadFilesOnCommonWorkset(doc));
                logItems.AddRange(MatchCadLinkTypeWorkset(doc));
            }

            if (Terminated()) return;

            // Moves each Revit link type onto the workset of its instances.
            if (config.EnsureRvtLinkTypeWorkset) logItems.AddRange(MatchRvtLinkTypeWorkset(doc));
            if (Terminated()) return;

            // Always called; ForceRvtLinkWorkset returns straight away when the setting is
            // NoChange.
            logItems.AddRange(ForceRvtLinkWorkset(doc, config.RvtLinkWorkset));
            if (Terminated()) return;

            // Also always called; ForceRvtLinkType moves the bar once and then returns when the
            // setting is NoChange.
            logItems.AddRange(ForceRvtLinkType(doc, config.RvtLinkType));
            if (Terminated()) return;

            if (config.LevelsToCommonWorkset) logItems.AddRange(LevelsToCommonWorkset(doc));
            if (Terminated()) return;

            if (config.GridsToCommonWorkset) logItems.AddRange(GridsToCommonWorkset(doc));
            if (Terminated()) return;

            #endregion

            #region Cat 5: purge unused

            // The purge runs after the deletions above, so elements that those deletions left
            // unused can be picked up.
            if (config.PurgeModel) PurgeUnused(doc, config);
            if (Terminated()) return;

            #endregion

            #region Cat 5: misc annotation

            // Stage 5 pools annotation styles, tags, dimensions, constraints and parameters into
            // one delete.
            var catStep5Ids = new List<List<ElementId>>();

            if (config.PurgeFillPatterns) catStep5Ids.Add(GetFillPatternIds(doc));
            if (Terminated()) return;

            if (config.DeleteEmptyTags) catStep5Ids.Add(GetEmptyTagIds(doc));
            if (Terminated()) return;

            if (config.DeleteOrphanTags) catStep5Ids.Add(GetOrphanTagIds(doc));
            if (Terminated()) return;

            if (config.DeleteOrphanDims) catStep5Ids.Add(GetOrphanDimIds(doc));
            if (Terminated()) return;

            if (config.PurgeLineStyles) catStep5Ids.Add(GetLineStyleIds(doc));
            if (Terminated()) return;

            if (config.PurgeLinePatterns) catStep5Ids.Add(GetLinePatternIds(doc));
            if (Terminated()) return;

            if (config.DeleteDimLocks) catStep5Ids.Add(GetDimLockIds(doc));
            if (Terminated()) return;

            if (config.PurgeParameters) catStep5Ids.Add(GetUnusedParameterIds(doc));
            if (Terminated()) return;

            // The annotation clean-up ids are removed in one transaction named 'Cleaning
            // annotation styles'.
            if (catStep5Ids.Count > 0) logItems.AddRange(DeleteObsolete(
                doc, catStep5Ids.SelectMany(x => x).ToList(),
                "Cleaning annotation styles", config));
            if (Terminated()) return;

            #endregion

            #region Cat 6: pin elements

            // Pinning comes after every deletion and workset move, so only surviving elements are
            // pinned.
            if (config.PinElements) logItems.AddRange(PinElements(doc, config));
            if (Terminated()) return;

            #endregion

            #region Cat 7: save file

            // Saving comes after every model change and before the sync below.
            if (config.SaveFile) SaveModel(doc);
            if (Terminated()) return;

            #endregion

            #region Cat 8: sync and relinquish the file

            // Syncing requires a workshared model as well as the setting; the bar moves one step
            // before the sync call.
            if (doc.IsWorkshared && config.SyncFile)
            {
                IncrementBar("Syncing to central", 1);
                doc.SynchronizeWithCentral(transacOption, syncOption);
                WorksharingUtils.RelinquishOwnership(doc, relinqOptions, transacOption);
            }

            #endregion

            // Report the results
            RvbUtils.progressWindow.JobCompleted();
            // Reached only when no cancel was seen. A cancelled run keeps the Terminated state
            // that Terminated set.
            App.rUtils.resultState = ResultState.Modified;
            fHandler.LogFailure("Process completed.", null, false);
        }

        /// <summary>
        /// Returns the ids of bound parameters that no element in their bound categories gives a
        /// value. For each binding it scans the whole collector until it finds an element of a
        /// bound category carrying the parameter with a non-ElementId, non-blank value; only when
        /// none is found is the definition id added. Bindings whose definition isn't an
        /// InternalDefinition, or whose category set is empty, are never returned.
        /// </summary>
        private static List<ElementId> GetUnusedParameterIds(Document doc)
        {
            IncrementBar("Detecting unused parameters", 1);
            // Excluding the invalid id turns the collector into one over every element, types
            // included. The collector is reused for every binding, so each parameter rescans the
            // whole model.
            List<ElementId> idsToKeep = new List<ElementId> { ElementId.InvalidElementId };
            FilteredElementCollector c = new FilteredElementCollector(doc).Excluding(idsToKeep);
            List<ElementId> unusedBoundParamIds = new List<ElementId>();
            BindingMap map = doc.ParameterBindings;
            // Each step of the iterator pairs a definition (Key) with its binding (Current).
            DefinitionBindingMapIterator iter = map.ForwardIterator();

            while (iter.MoveNext())
            {
                if (!(iter.Key is InternalDefinition parDef))
                {
                    continue;
                }

                // Instance and type bindings both derive from ElementBinding, so either passes
                // this cast.
                ElementBinding binding = iter.Current as ElementBinding;
                CategorySet paramCatSet = binding.Categories;

                // An empty category set can't match any element, so such a parameter is neither
                // kept nor listed.
                if (paramCatSet.Size == 0)
                {
                    continue;
                }

                // Get the category ids of the param
                List<ElementId> bIds = new List<ElementId>();
                foreach (Category cat in paramCatSet)
                {
                    bIds.Add(cat.Id);
                }

                // Find the number of revit elems (from the list of filtered elements)
                // that use the same cat as the param
                bool isSupportPar = false;

                foreach (Element elem in c)
                {
                    if (elem.Category == null)
                    {
                        continue;
                    }

                    if (!bIds.Contains(elem.Category.Id))
                    {
                        continue;
                    }

                    // Looking up by definition returns null when this element doesn't carry the
                    // parameter.
                    Parameter p = elem.get_Parameter(parDef);

                    if (p == null)
                    {
                        continue;
                    }

                    // ElementId values never count as use, so a parameter whose only values are
                    // element ids is listed as unused.
                    if (p.StorageType == StorageType.ElementId)
                    {
                        continue;
                    }

                    if (!p.HasValue)
                    {
                        continue;
                    }

                    // We need to make sure the par is given a value
                    string val = p.AsString();
                    // AsString only serves text storage; numeric values fall back to their
                    // formatted display string, which counts as a value whenever it isn't blank.
                    if (val == null) val = p.AsValueString();

                    if (val == null)
                    {
                        continue;
                    }

                    // Whitespace-only text counts as having no value.
                    if (val.Trim().Length == 0)
                    {
                        continue;
                    }

                    // It's a supporting parameter, so don't include in list
                    isSupportPar = true;
                    break;
                }

                // One supporting element is enough to keep the parameter.
                if (isSupportPar) continue;

                // Found a bound parameter with no elements to support it
                unusedBoundParamIds.Add(parDef.Id);
            }

            return unusedBoundParamIds;
        }

        /// <summary>
        /// Finds duplicates through the model's warnings rather than its geometry. A warning of
        /// Warning severity qualifies if its text contains the identical-instances sentence or,
        /// once lowercased and trimmed, matches the overlap pattern. From each qualifying warning,
        /// all failing elements but one are returned, keeping the lowest or highest id according to
        /// config.DuplicateToKeep.
        /// </summary>
        private static List<ElementId> GetDuplicateElemIds(Document doc)
        {
            IncrementBar("Detecting duplicated elements", 1);
            List<ElementId> duplicateIds = new List<ElementId>();
            var warnings = doc.GetWarnings();

            foreach (var warn in warnings)
            {
                if (warn.GetSeverity() != FailureSeverity.Warning) continue;

                string warnText = warn.GetDescriptionText();
                const string warnTextA = "There are identical instances in the same place";
                bool hasWarningA = warnText.Contains(warnTextA);
                // [a-z]+ stands for a single word, so for example 'highlighted walls overlap'
                // matches, but a phrase with a space or a digit in that position doesn't.
                const string warnPattern = "highlighted [a-z]+ overlap";
                bool hasWarningB = Regex.IsMatch(warnText.ToLower().Trim(), warnPattern);
                if (!hasWarningA && !hasWarningB) continue;

                // The failing ids are sorted so that "oldest" and "newest" mean lowest and highest
                // element id. For example, with ids 10, 12 and 15 and Oldest selected, 10 is kept
                // and 12 and 15 are deleted.
                var failElemIds = warn.GetFailingElements().OrderBy(x => x.IntegerValue).ToList();
                // A warning naming fewer than two elements leaves nothing to remove.
                if (failElemIds.Count < 2) continue;

                // Any setting other than Oldest keeps the last, highest id.
                int indexToKeep = config.DuplicateToKeep == DuplicateElemToKeep.Oldest ? 0 : (failElemIds.Count - 1);
                failElemIds.RemoveAt(indexToKeep);
                // An element named in several warnings can be added more than once; SafeDelete
                // skips the later copies.
                duplicateIds.AddRange(failElemIds);
            }

            return duplicateIds;
        }

        /// <summary>
        /// Collects every fill pattern id referenced by filled region types, materials and view
        /// graphic overrides, then returns the fill pattern elements outside that set. Patterns
        /// whose name contains 'earth' in any case, and solid fills, are never returned.
        /// </summary>
        private static List<ElementId> GetFillPatternIds(Document doc)
        {
            IncrementBar("Detecting unused fill patterns", 1);
            List<ElementId> usedFillPatIds = new List<ElementId>();

            // Get the instance elem ids
            foreach (FilledRegionType frt in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)))
            {
                ElementId fillPatId = frt.BackgroundPatternId;

                // Invalid ids are filtered here. The material and override loops below add theirs
                // unfiltered, but the invalid id matches no FillPatternElement, so the result is
                // the same.
                if (fillPatId != null && fillPatId != ElementId.InvalidElementId)
                    usedFillPatIds.Add(fillPatId);

                fillPatId = frt.ForegroundPatternId;

                if (fillPatId != null && fillPatId != ElementId.InvalidElementId)
                    usedFillPatIds.Add(fillPatId);
            }

            // Check for any materials
            foreach (Material m in new FilteredElementCollector(doc).OfClass(typeof(Material)))
            {
                usedFillPatIds.Add(m.CutBackgroundPatternId);
                usedFillPatIds.Add(m.CutForegroundPatternId);
                usedFillPatIds.Add(m.SurfaceBackgroundPatternId);
                usedFillPatIds.Add(m.SurfaceForegroundPatternId);
            }

            // Check for any overrides in views (filters or otherwise)
            var viewOverrides = GetGraphicOverridesInViews(doc);

            // Overrides from every view are included: category, filter and per-element overrides,
            // the last taken from an element scan of each view.
            foreach (var v in viewOverrides)
            {
                usedFillPatIds.Add(v.CutBackgroundPatternId);
                usedFillPatIds.Add(v.CutForegroundPatternId);
                usedFillPatIds.Add(v.SurfaceBackgroundPatternId);
                usedFillPatIds.Add(v.SurfaceForegroundPatternId);
            }

            // Distinct shrinks the list before the Contains lookups below.
            usedFillPatIds = usedFillPatIds.Distinct().ToList();

            // Find matches
            List<ElementId> bundleFillPatIds = new List<ElementId>();

            foreach (FillPatternElement fpe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)))
            {
                if (usedFillPatIds.Contains(fpe.Id))
                {
                    continue;
                }

                // The name check is case-insensitive, so 'Earth' and any name containing 'earth'
                // are both kept.
                if (fpe.Name.ToLower().Contains("earth"))
                {
                    continue;
                }

                FillPattern fp = fpe.GetFillPattern();

                // Solid fill patterns are kept even when nothing references them.
                if (fp.IsSolidFill)
                {
                    continue;
                }

                bundleFillPatIds.Add(fpe.Id);
            }

            return bundleFillPatIds;
        }

        /// <summary>
        /// Returns line pattern elements not referenced by any category or subcategory object
        /// style, by any ElementId parameter of an element type, or by a cut or projection line
        /// pattern in a view override.
        /// </summary>
        private static List<ElementId> GetLinePatternIds(Document doc)
        {
            IncrementBar("Detecting unused line patterns", 1);
            List<ElementId> usedIds = new List<ElementId>();
            Categories cats = doc.Settings.Categories;

            foreach (Category cat in cats)
            {
                // Projection and cut patterns of the category and all its subcategories are added.
                usedIds.AddRange(GetCatObjectStylePatternIds(cat));
            }

            // Every element type is scanned. Each ElementId parameter that resolves to a
            // LinePatternElement counts as a use.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsElementType())
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (p.StorageType != StorageType.ElementId)
                    {
                        continue;
                    }

                    var pId = p.AsElementId();

                    if (pId == null || pId == ElementId.InvalidElementId)
                    {
                        continue;
                    }

                    Element docP = doc.GetElement(pId);

                    if (docP == null)
                    {
                        continue;
                    }

                    // An exact type match: the resolved element must itself be a
                    // LinePatternElement.
                    if (docP.GetType() != typeof(LinePatternElement))
                    {
                        continue;
                    }

                    usedIds.Add(pId);
                }
            }

            // Check for any overrides in views (filters or otherwise)
            var viewOverrides = GetGraphicOverridesInViews(doc);

            // Only cut and projection line patterns are read from the overrides.
            foreach (var v in viewOverrides)
            {
                usedIds.Add(v.CutLinePatternId);
                usedIds.Add(v.ProjectionLinePatternId);
            }

            usedIds = usedIds.Distinct().ToList();

            // Find matches
            List<ElementId> bundleLinePatIds = new List<ElementId>();

            foreach (ElementId id in new FilteredElementCollector(doc)
                         .OfClass(typeof(LinePatternElement)).ToElementIds())
            {
                if (usedIds.Contains(id))
                {
                    continue;
                }

                bundleLinePatIds.Add(id);
            }

            return bundleLinePatIds;
        }

        /// <summary>
        /// Collects OverrideGraphicSettings from every non-type view that allows overrides. That
        /// means one for each category and subcategory that allows visibility control, one per
        /// applied filter, and for non-template views one per element the view collects. Unchanged,
        /// default overrides are included too, so callers use the result only as a pool of
        /// referenced ids.
        /// </summary>
        private static List<OverrideGraphicSettings> GetGraphicOverridesInViews(Document doc)
        {
            List<OverrideGraphicSettings> overrideList = new List<OverrideGraphicSettings>();

            // Find all explicit overrides
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType())
            {
                if (!v.AreGraphicsOverridesAllowed())
                {
                    continue;
                }

                // Overrides by category only
                foreach (Category cat in doc.Settings.Categories)
                {
                    // Only the parent category is checked for visibility control; when it passes,
                    // GetCatOverrides also reads every nested subcategory.
                    if (cat.get_AllowsVisibilityControl(v))
                    {
                        overrideList.AddRange(GetCatOverrides(cat, v));
                    }
                }

                // Overrides by filter
                foreach (ElementId id in v.GetFilters())
                {
                    overrideList.Add(v.GetFilterOverrides(id));
                }

                // Overrides by element
                if (!v.IsTemplate)
                {
                    foreach (var elem in new FilteredElementCollector(doc, v.Id))
                    {
                        overrideList.Add(v.GetElementOverrides(elem.Id));
                    }
                }
            }

            return overrideList;
        }

        /// <summary>
        /// Appends the projection and cut line pattern ids of cat, then recursively of each
        /// subcategory, to one shared list created on the first call. For example, a category with
        /// two subcategories adds six ids.
        /// </summary>
        private static List<ElementId> GetCatObjectStylePatternIds(
            Category cat, List<ElementId> ids = null)
        {
            if (ids == null) ids = new List<ElementId>();

            foreach (var t in graphicsTypes)
                ids.Add(cat.GetLinePatternId(t));

            foreach (Category c in cat.SubCategories)
                GetCatObjectStylePatternIds(c, ids);

            return ids;
        }

        /// <summary>
        /// The same recursion for a view's category overrides: one entry for cat and one for each
        /// nested subcategory, all added to the list passed down.
        /// </summary>
        private static List<OverrideGraphicSettings> GetCatOverrides(
            Category cat, View view,
            List<OverrideGraphicSettings> catOverrides = null)
        {
            if (catOverrides == null) catOverrides =
                new List<OverrideGraphicSettings>();

            catOverrides.Add(view.GetCategoryOverrides(cat.Id));

            foreach (Category c in cat.SubCategories)
            {
                GetCatOverrides(c, view, catOverrides);
            }

            return catOverrides;
        }

        /// <summary>
        /// Returns line styles that no CurveElement in the model uses. The available styles are
        /// read from an existing curve or, when the model has none, from a model line created in a
        /// transaction that is rolled back, which leaves the model unchanged. Styles whose names
        /// start with '&lt;' are never returned.
        /// </summary>
        private static List<ElementId> GetLineStyleIds(Document doc)
        {
            IncrementBar("Detecting unused line styles", 1);
            List<int> styleIdInts = new List<int>();

            // Find line styles used by model lines
            IList<Element> lines = new FilteredElementCollector(doc)
                .OfClass(typeof(CurveElement)).ToElements();

            foreach (CurveElement c in lines)
            {
                // Integer ids are stored so the comparison below is by number.
                styleIdInts.Add(c.LineStyle.Id.IntegerValue);
            }

            styleIdInts = styleIdInts.Distinct().ToList();

            // Get the available line styles from an existing curve, or from a temporary one
            var availLineStyleIds = new List<ElementId>();
            // Any curve element will do here; its GetLineStyleIds gives the list of styles to
            // test.
            var basicCurveElem = lines.FirstOrDefault();

            if (basicCurveElem != null)
            {
                var crv = basicCurveElem as CurveElement;
                availLineStyleIds = crv.GetLineStyleIds().ToList();
            }
            else
            {
                // The temporary line needs a sketch plane, which is taken from the first level
                // found in the model.
                var level = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).FirstElement();
                // A one-unit line along X from the origin. Its position doesn't matter, because it
                // is never kept.
                Line l = Line.CreateBound(XYZ.Zero, XYZ.BasisX);

                using (Transaction t = new Transaction(doc, "Find first curve"))
                {
                    t.Start();

                    var sketchPlane = SketchPlane.Create(doc, level.Id);
                    basicCurveElem = doc.Create.NewModelCurve(l, sketchPlane);
                    var crv = basicCurveElem as ModelCurve;
                    availLineStyleIds = crv.GetLineStyleIds().ToList();

                    // The rollback removes both the sketch plane and the temporary curve; the
                    // style ids were copied into a list before it.
                    t.RollBack();
                }
            }

            // Keep any named graphics styles not in use
            List<ElementId> candidates = new List<ElementId>();

            foreach (var id in availLineStyleIds)
            {
                var gs = doc.GetElement(id) as GraphicsStyle;
                if (gs == null) continue;

                if (gs.Name.StartsWith("<")) continue; // Skip subcats
                if (styleIdInts.Contains(id.IntegerValue)) continue;
                candidates.Add(id);
            }

            // Distinct guards against repeated ids in the style list.
            return candidates.Distinct().ToList();
        }

        /// <summary>
        /// Saves in place unless _SaveAs is set. For Save As, the new path keeps the current folder
        /// and extension and takes its file name from config.NewFileName; for example,
        /// folder\Tower.rvt with NewFileName 'Tower_clean' becomes folder\Tower_clean.rvt. A
        /// workshared model is saved as a central file, overwriting any file already at that path,
        /// and ownership is then relinquished.
        /// </summary>
        private static void SaveModel(Document doc)
        {
            IncrementBar("Saving the model", 1);

            if (!config._SaveAs)
            {
                doc.Save();
                return;
            }

            string origFilePath = doc.PathName;
            string origFilePathDirectory = Path.GetDirectoryName(origFilePath);
            string origFilePathExtension = Path.GetExtension(origFilePath);

            // Build the new file path
            origFilePath = Path.Combine(
                origFilePathDirectory,
                config.NewFileName + origFilePathExtension);

            // Workshared files
            if (doc.IsWorkshared)
            {
                WorksharingSaveAsOptions wso = new WorksharingSaveAsOptions();
                // The saved copy becomes the central model at the new path.
                wso.SaveAsCentral = true;

                SaveAsOptions so = new SaveAsOptions();
                so.SetWorksharingOptions(wso);
                // An existing file with the new name is replaced rather than raising an error.
                so.OverwriteExistingFile = true;

                doc.SaveAs(origFilePath, so);
                // Relinquishes after the central save, using the shared relinquish options.
                WorksharingUtils.RelinquishOwnership(doc, relinqOptions, transacOption);
                return;
            }

            // Non-workshared files
            doc.SaveAs(origFilePath);
        }

        /// <summary>
        /// Returns the distinct type ids of import instances that are imported, not linked.
        /// Deleting a type removes every instance of it, and instances of one import share a type,
        /// which is why Distinct is applied.
        /// </summary>
        private static List<ElementId> GetCadImportIds(Document doc)
        {
            IncrementBar("Detecting CAD links", 1);
            var bundleIds = new List<ElementId>();

            foreach (ImportInstance i in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
            {
                if (!i.IsLinked)
                {
                    // It's a CAD import
                    bundleIds.Add(i.GetTypeId());
                }
            }

            return bundleIds.Distinct().ToList();
        }

        /// <summary>
        /// Returns every element in the constraints category for deletion.
        /// </summary>
        private static List<ElementId> GetDimLockIds(Document doc)
        {
            IncrementBar("Detecting model constraints", 1);
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Constraints).ToElementIds().ToList();
        }

        /// <summary>
        /// A space counts as unplaced when it has no location and its area parameter reads exactly
        /// 0.
        /// </summary>
        private static List<ElementId> GetUnplacedSpaceIds(Document doc)
        {
            IncrementBar("Detecting unplaced spaces", 1);
            var bundleIds = new List<ElementId>(); // Container for elements to delete

            foreach (Space s in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType())
            {
                // Both tests must hold, so a space that has a location is kept whatever its area.
                if (s.Location == null && s.get_Parameter(BuiltInParameter.ROOM_AREA).AsDouble() == 0)
                {
                    bundleIds.Add(s.Id); // Add to find and replace removal list
                }
            }

            return bundleIds;
        }

        /// <summary>
        /// Returns tags whose text is empty. Tags are grouped by owner view. Text is read directly
        /// from independent and spatial element tags. Tags whose text can't be read are passed, per
        /// view and with that view's scale, to Query.ExistingTagsFromContext, and its results count
        /// as empty when the text reduces to '?' or is empty while bounding points exist. Tags of
        /// unloaded links are skipped.
        /// </summary>
        private static List<ElementId> GetEmptyTagIds(Document doc)
        {
            var bundleEmptyTagIds = new List<ElementId>();

            IncrementBar("Detecting empty tags", 1);

            // Filter by tag/annotation cats
            ElementClassFilter f1 = new ElementClassFilter(typeof(IndependentTag));
            ElementCategoryFilter f2 = new ElementCategoryFilter(BuiltInCategory.OST_RoomTags);
            ElementCategoryFilter f4 = new ElementCategoryFilter(BuiltInCategory.OST_AreaTags);
            ElementCategoryFilter f5 = new ElementCategoryFilter(BuiltInCategory.OST_MEPSpaceTags);

            // Combine the above using a logical OR
            var filters = new List<ElementFilter>
            {
                f1, f2, f4, f5
            };

            // Independent tags are matched by class, room, area and space tags by category, and an
            // element passing any one filter is collected.
            LogicalOrFilter tagFilter = new LogicalOrFilter(filters);

            // Sort tags by their owner views to minimise View switching
            Dictionary<ElementId, List<Element>> viewDictWithTags
                = new Dictionary<ElementId, List<Element>>();

            foreach (Element e in new FilteredElementCollector(doc)
                         .WhereElementIsNotElementType().WherePasses(tagFilter))
            {
                // Tags are view-specific, so each one's owner view id serves as the grouping key.
                ElementId viewId = e.OwnerViewId;

                if (!viewDictWithTags.ContainsKey(viewId))
                {
                    viewDictWithTags[viewId] = new List<Element>();
                }

                viewDictWithTags[viewId].Add(e);
            }

            // Find the tags with no content
            foreach (var kvp in viewDictWithTags)
            {
                // The view is used only for its scale, in the fallback below.
                View v = doc.GetElement(kvp.Key) as View;
                List<ElementId> invalidTagIds = new List<ElementId>();

                foreach (var tag in kvp.Value)
                {
                    // Skip any tags from unloaded links
                    if (Query.TagsUnloadedLink(tag)) continue;

                    string tagText = "";
                    bool cantGetTagText = false;

                    try
                    {
                        switch (tag)
                        {
                            // Type patterns choose where the text comes from; anything else falls
                            // to the default case.
                            case IndependentTag independentTag:
                                tagText = independentTag.TagText;
                                break;
                            case SpatialElementTag spatialTag:
                                tagText = spatialTag.TagText;
                                break;
                            // Elements matching neither tag type have no text to read here and go
                            // to the fallback.
                            default:
                                cantGetTagText = true;
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // A throw from TagText also sends the tag to the fallback instead of
                        // stopping the scan.
                        cantGetTagText = true;
                    }

                    if (cantGetTagText)
                    {
                        invalidTagIds.Add(tag.Id);
                        continue;
                    }

                    // Null or empty text marks the tag for deletion; whitespace-only text doesn't.
                    if (string.IsNullOrEmpty(tagText))
                    {
                        bundleEmptyTagIds.Add(tag.Id);
                    }
                }

                if (invalidTagIds.Any())
                {
                    TagViewInfo tvi = new TagViewInfo();
                    tvi.ViewScale = v.Scale;

                    var invalidExistingTags
                        = Query.ExistingTagsFromContext(invalidTagIds, doc, tvi);

                    // Fallback results qualify when the processed text equals '?', or when the
                    // text is empty but text bounding points exist.
                    var idsWithUnknownText = invalidExistingTags.Values
                        .Where(x =>
                            Convert.RemoveDuplicates(x.Text) == "?" ||
                            (string.IsNullOrEmpty(x.Text) && x.TextBoundingPoints.Any()))
                        .Select(x => x.TagId);

                    bundleEmptyTagIds.AddRange(idsWithUnknownText);
                }
            }

            return bundleEmptyTagIds;
        }

        /// <summary>
        /// Returns independent tags whose IsOrphaned flag is set.
        /// </summary>
        private static List<ElementId> GetOrphanTagIds(Document doc)
        {
            IncrementBar("Detecting orphaned tags", 1);
            List<ElementId> ids = new List<ElementId>();

            foreach (IndependentTag e in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)))
            {
                if (e.IsOrphaned) ids.Add(e.Id); // Deletion list
            }

            return ids;
        }

        /// <summary>
        /// Returns dimensions whose references are no longer available.
        /// </summary>
        private static List<ElementId> GetOrphanDimIds(Document doc)
        {
            IncrementBar("Detecting orphaned dimensions", 1);
            List<ElementId> ids = new List<ElementId>();

            foreach (Dimension d in new FilteredElementCollector(doc).OfClass(typeof(Dimension)))
            {
                if (!d.AreReferencesAvailable) ids.Add(d.Id); // Deletion list
            }

            return ids;
        }

        #endregion

        #region WORKSETS-RELATED METHODS

        /// <summary>
        /// Moves grids onto the workset named config.GridWorksetName, creating it when missing; a
        /// multi-segment grid counts as one element and its segments are skipped. Non-workshared
        /// models only move the bar. Grids already on that workset are skipped, and grids inside a
        /// group are logged as failures and left in place. All moves share one transaction.
        /// </summary>
        private static List<ResultItem> GridsToCommonWorkset(Document doc)
        {
            // A local list that hides the static logItems; CleanFile adds its contents to the
            // field.
            List<ResultItem> logItems = new List<ResultItem>();

            if (!doc.IsWorkshared)
            {
                IncrementBar("Workset fix ignored as the model isn't workshared", 1);
                return logItems;
            }

            IncrementBar("Placing grids on the specified workset", 1);
            // Resolved before the move transaction starts, because GetWorksetIdInt may open its
            // own transaction to create the workset.
            var worksetIdInt = GetWorksetIdInt(doc, config.GridWorksetName);

            using (Transaction t1 = new Transaction(doc, "Place grids on the specified workset"))
            {
                t1.Start();

                foreach (var id in GetParentGridsOnly(doc))
                {
                    Element e = doc.GetElement(id);

                    // Grids already on the target workset are neither changed nor logged.
                    if (e.WorksetId.IntegerValue == worksetIdInt) continue;

                    // Ignore if it's a grid nested in a group
                    var parentId = e.GroupId;

                    // GroupId is InvalidElementId for elements that aren't in a group.
                    if (parentId != null && parentId != ElementId.InvalidElementId)
                    {
                        fHandler.LogFailure($"Can't change workset of grid {e.Id} because it's inside a group", null, true);
                        continue;
                    }

                    // With LogAllIds set, each id is logged and the bar text refreshed with a step
                    // of 0.
                    if (config.LogAllIds)
                        LogMessageAndIncrement($"Setting workset for grid ID {id}.");

                    // Move to specified workset
                    e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM).Set(worksetIdInt);

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = e.Name,
                        Id = e.Id.IntegerValue,
                        Result = "Grid line placed on the specified workset",
                        Category = Utils.PascalToSentenceCase(e.Category?.Name)
                    });
                }

                // One commit covers every grid moved.
                t1.Commit();
            }


            return logItems;
        }

        /// <summary>
        /// Ungroups each top-level group instance of cat, each in its own transaction, inside a
        /// transaction group that is assimilated at the end. Groups nested in another group are
        /// skipped here and dissolved by UngroupRecursively when their parent is ungrouped.
        /// </summary>
        private static List<ResultItem> ExplodeGroupOfCategory(Document doc, BuiltInCategory cat, string groupType)
        {
            IncrementBar($"Exploding {groupType}", 1);
            List<ResultItem> logItems = new List<ResultItem>();

            using (TransactionGroup tg = new TransactionGroup(doc, $"Explode {groupType}"))
            {
                tg.Start();

                foreach (var id in new FilteredElementCollector(doc)
                             .OfCategory(cat).WhereElementIsNotElementType().ToElementIds())
                {
                    // The cast skips anything in the category that isn't a Group instance.
                    if (!(doc.GetElement(id) is Group instance)) continue;

                    // The Revit API cannot ungroup a nested group - so avoid doing it
                    if (doc.GetElement(instance.GroupId) != null) continue;

                    string cName = instance.Category?.Name;
                    // The type name is read before ungrouping, because the group element is gone
                    // afterwards.
                    string pName = instance.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).AsValueString();

                    using (Transaction t1 = new Transaction(doc, "Explode group"))
                    {
                        t1.Start();

                        // Ungroup group and its nested element groups
                        if (config.LogAllIds)
                            LogMessageAndIncrement($"Ungrouping group ID {id}.");
                        // Dissolves the group and any groups nested inside it.
                        UngroupRecursively(doc, instance);

                        t1.Commit();
                    }

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = pName,
                        Id = id.IntegerValue,
                        Result = "Group exploded",
                        Category = Utils.PascalToSentenceCase(groupType)
                    });
                }

                // Assimilate merges the committed inner transactions into a single undo step.
                tg.Assimilate();
            }

            return logItems;
        }

        /// <summary>
        /// Ungroups group, then ungroups every member that is itself a group, depth first, until no
        /// nested group is left. For example, a group holding two elements and a nested group of
        /// three ends up as five loose elements.
        /// </summary>
        private static void UngroupRecursively(Document doc, Group group, int tabCount = 0)
        {
            ICollection<ElementId> memberIds = group.UngroupMembers();

            foreach (ElementId memberId in memberIds)
            {
                Element e = doc.GetElement(memberId);
                if (e == null) continue;

                // An exact type match decides which members recurse.
                if (e.GetType() == typeof(Group))
                {
                    UngroupRecursively(doc, (Group)e, tabCount);
                }
            }
        }

        /// <summary>
        /// Returns the separation lines of separatorCat that bound no placed element of elemCat. A
        /// line is kept if its id appears as a boundary segment element of a placed room, area or
        /// space, or if one of its geometry curves equals a boundary curve that has no element of
        /// its own. Unplaced elements, with no location and zero area, contribute nothing.
        /// </summary>
        private static List<ElementId> GetUnusedSpatialBoundariesIds(
            Document doc, BuiltInCategory elemCat,
            BuiltInCategory separatorCat, string caption)
        {
            IncrementBar(caption, 1);
            // Integer ids, so the Contains test below compares numbers.
            var bundleUsedIds = new List<int>();
            var boundingCurves = new List<Curve>();

            // All rooms/areas/spaces (placed and unplaced)
            ElementCategoryFilter elemFilter = new ElementCategoryFilter(elemCat);

            foreach (SpatialElement elem in new FilteredElementCollector(doc)
                         .WherePasses(elemFilter))
            {
                // Skip the ones that are unplaced
                if (elem.Location == null && elem.get_Parameter(BuiltInParameter.ROOM_AREA).AsDouble() == 0)
                {
                    continue;
                }

                // boundingCurves is passed by ref and built up across all the spatial elements.
                bundleUsedIds.AddRange(GetUsedBoundaryIdInts(doc, elem, ref boundingCurves));
            }

            // All model lines (e.g. room, area, space separation lines)
            List<ElementId> bundleUnused = new List<ElementId>();
            ElementCategoryFilter lineFilter = new ElementCategoryFilter(separatorCat);

            foreach (ModelCurve lineElem in new FilteredElementCollector(doc)
                         .WherePasses(lineFilter))
            {
                // Lines named directly by a boundary segment are kept without a geometry check.
                if (bundleUsedIds.Contains(lineElem.Id.IntegerValue))
                {
                    continue;
                }

                // Keep it if it matches one of the boundary curves
                if (boundingCurves.Count > 0)
                {
                    bool isInSpace = false;

                    foreach (var geo in lineElem.get_Geometry(geoOptions))
                    {
                        if (isInSpace) break;
                        if (!(geo is Curve c)) continue;

                        foreach (var bc in boundingCurves)
                        {
                            // Equal means the two curves coincide; a crossing or partial overlap
                            // doesn't keep the line.
                            if (c.Intersect(bc) == SetComparisonResult.Equal)
                            {
                                isInSpace = true;
                                break;
                            }
                        }
                    }

                    if (isInSpace) continue;
                }

                // Reached when the line is neither a segment element nor equal to any element-less
                // boundary curve.
                bundleUnused.Add(lineElem.Id);
            }

            return bundleUnused;
        }

        /// <summary>
        /// Reads the boundary loops of one spatial element with spatialOptions. A segment whose
        /// element resolves to a ModelCurve subclass gives that id. A segment with no element adds
        /// its curve to bCurves instead, for the caller's geometric match.
        /// </summary>
        private static List<int> GetUsedBoundaryIdInts(Document doc, SpatialElement spatialElem,
            ref List<Curve> bCurves)
        {
            List<int> eleIds = new List<int>();

            foreach (IList<BoundarySegment> segList in
                     spatialElem.GetBoundarySegments(spatialOptions))
            {
                foreach (BoundarySegment segment in segList)
                {
                    ElementId id = segment.ElementId;

                    if (id == ElementId.InvalidElementId)
                    {
                        bCurves.Add(segment.GetCurve());
                    }
                    else
                    {
                        Element e = doc.GetElement(id);
                        if (e == null) continue;

                        // IsSubclassOf is false for ModelCurve itself, so only derived curve
                        // classes are recorded.
                        if (e.GetType().IsSubclassOf(typeof(ModelCurve)))
                        {
                            eleIds.Add(id.IntegerValue);
                        }
                    }
                }
            }

            return eleIds;
        }

        /// <summary>
        /// Deletes the candidates reported by the performance adviser's purge rule in one
        /// transaction, then runs PurgeMaterials twice.
        /// </summary>
        public static void PurgeUnused(Document doc, MainViewModel config)
        {
            IncrementBar("Purging Unused", 1);

            ICollection<ElementId> bundlePurgables = GetPurgableElements(doc);

            // With no candidates, SafeDelete isn't called and no transaction is opened.
            if (bundlePurgables.Count > 0)
            {
                SafeDelete(doc, bundlePurgables.ToList(), "Purge Unused", config);
            }

            // Run twice in case new candidates are shown
            PurgeMaterials(doc, config);
            PurgeMaterials(doc, config);
        }

        /// <summary>
        /// Returns the instance ids of all view-specific import instances, linked or imported, so
        /// CAD placed in a single view is removed while model-wide CAD stays.
        /// </summary>
        public static List<ElementId> Get2dCadIds(Document doc)
        {
            IncrementBar("Detecting 2D CAD files", 1);
            List<ElementId> bundleIds = new List<ElementId>(); //bundle to delete

            foreach (ImportInstance instance in new FilteredElementCollector(doc)
                         .OfClass(typeof(ImportInstance)))
            {
                if (instance.ViewSpecific)
                {
                    bundleIds.Add(instance.Id);
                }
            }

            return bundleIds;
        }

        /// <summary>
        /// Looks up the performance adviser rule whose Guid text equals purgeId, runs only that
        /// rule on the document, and returns the failing elements of its first failure message.
        /// </summary>
        public static ICollection<ElementId> GetPurgableElements(Document doc)
        {
            string purgeId = "e8c63650-70b7-435a-9010-ec97660c1bda";
            PerformanceAdviserRuleId purgeIdObj = null;

            // Get the list of all available rules
            var ruleIds = PerformanceAdviser.GetPerformanceAdviser().GetAllRuleIds();

            foreach (var id in ruleIds)
            {
                // Guid.ToString gives lowercase, hyphenated text, the same form as purgeId.
                if (id.Guid.ToString() == purgeId)
                {
                    purgeIdObj = id;
                    break;
                }
            }

            if (purgeIdObj != null)
            {
                var rules = new List<PerformanceAdviserRuleId> { purgeIdObj };
                var fails = PerformanceAdviser.GetPerformanceAdviser().ExecuteRules(doc, rules);

                // Find purgeable elements that use this performance adivisor
                if (fails.Count > 0)
                {
                    // Only the first failure message is read; its failing elements are the purge
                    // candidates.
                    return fails[0].GetFailingElements();
                }
            }

            // Returned when the rule isn't found or reports nothing.
            return new List<ElementId>();
        }

        /// <summary>
        /// Deletes ids one at a time inside a single transaction named taskName. Each success is
        /// logged as a ResultItem and each exception through fHandler, so one failing element
        /// doesn't stop the rest. Ids whose element no longer exists are skipped without a log
        /// entry. If the active view is among the ids, another open view outside the list is
        /// activated first.
        /// </summary>
        public static List<ResultItem> SafeDelete(Document doc, List<ElementId> ids, string taskName, MainViewModel config)
        {
            List<ResultItem> logItems = new List<ResultItem>();

            // The active view can't be deleted, which is why the switch below is attempted.
            var activeDocActiveViewId = doc.ActiveView.Id;

            if (ids.Contains(activeDocActiveViewId))
            {
                bool viewFix = false;

                foreach (UIView v in App.rUtils.uiDoc.GetOpenUIViews())
                {
                    if (!ids.Contains(v.ViewId))
                    {
                        // The first open view outside ids becomes active, before the transaction
                        // opens.
                        App.rUtils.uiDoc.ActiveView = (Autodesk.Revit.DB.View)doc.GetElement(v.ViewId);
                        viewFix = true;
                        break;
                    }
                }

                // With no other view available, a failure is logged but deletion of the remaining
                // ids still goes ahead.
                if (!viewFix)
                    fHandler.LogFailure($"Can't delete view ID {activeDocActiveViewId} because it's currently the active view.", null, true);
            }

            using (Transaction t1 = new Transaction(doc, taskName))
            {
                t1.Start();

                foreach (ElementId id in ids)
                {
                    // Ids already gone, such as repeats in the list or dependents removed along
                    // with an earlier element, return null here.
                    Element e = doc.GetElement(id);

                    // Ignore id if element doesn't exist
                    if (e == null) continue;

                    string cName;

                    if (e.Category != null)
                    {
                        cName = e.Category.Name;
                    }
                    else
                    {
                        // Elements without a category are logged under their .NET type name.
                        cName = e.GetType().Name;
                    }

                    string eName = "N/A";

                    // Reading Name can throw for some elements, in which case 'N/A' is logged
                    // instead.
                    try
                    {
                        eName = e.Name;
                    }
                    catch (Exception)
                    {
                        // Skip
                    }

                    // Delete
                    try
                    {
                        if (config.LogAllIds)
                            LogMessageAndIncrement($"Deleting element ID {id.IntegerValue}.");
                        // Dependent elements removed along with this one are not logged; only the
                        // requested id is.
                        doc.Delete(id);

                        // Log the fix
                        logItems.Add(new ResultItem
                        {
                            Name = eName,
                            Id = id.IntegerValue,
                            Result = "Item removed",
                            Category = Utils.PascalToSentenceCase(cName)
                        });
                    }
                    catch (Exception)
                    {
                        // Log failure
                        var message = $"Failed to delete element ID {id}";
                        // The failure message gives the id and, when available, the element's .NET
                        // type name.
                        Type t = e.GetType();

                        if (t != null)
                            message += $" of type {t.Name}";

                        fHandler.LogFailure(message, null, true);
                    }
                }

                // Committed even if some deletes failed; the failure handler attached in DeepClean
                // processes any warnings raised here.
                t1.Commit();
            }

            return logItems;
        }

        /// <summary>
        /// Writes the message through fHandler.LogFailure and shows it on the bar with a step of 0,
        /// so detailed logging never changes the progress count.
        /// </summary>
        private static void LogMessageAndIncrement(string message)
        {
            fHandler.LogFailure(message, null, false);
            IncrementBar(message, 0);
        }

        /// <summary>
        /// Refreshes the in-use lists and builds one deletion list from three parts: materials not
        /// in use (except one named exactly 'Earth'), appearance assets not used by an in-use
        /// material, and property sets used as neither a structural nor a thermal asset. All of
        /// them go through SafeDelete in one transaction.
        /// </summary>
        public static void PurgeMaterials(Document doc, MainViewModel config)
        {
            GetMaterialIdIntsInUse(doc);

            var materialsToDelete = new List<ElementId>();

            // Find materials to delete and send to list
            FilteredElementCollector c1 = new FilteredElementCollector(doc).OfClass(typeof(Material));

            foreach (Material mat in c1)
            {
                // Cannot delete any model 'earth' material
                if (mat.Name == "Earth")
                {
                    continue;
                }

                // Send to list if not in use
                if (!matIdIntsInUse.Contains(mat.Id.IntegerValue))
                {
                    materialsToDelete.Add(mat.Id);
                }
            }

            // Each collector is disposed once its loop ends, since none of them is in a using
            // block.
            c1.Dispose();

            var appearanceAssetsToDelete = new List<ElementId>();
            FilteredElementCollector c2 = new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement));

            foreach (var elem in c2)
            {
                if (!apperanceAssetIdIntsInUse.Contains(elem.Id.IntegerValue))
                {
                    appearanceAssetsToDelete.Add(elem.Id);
                }
            }

            c2.Dispose();

            var structPropSetsToDelete = new List<ElementId>();

            FilteredElementCollector c3 = new FilteredElementCollector(doc)
                .OfClass(typeof(PropertySetElement));

            // A property set is listed for deletion only when it is used neither as a structural
            // asset nor as a thermal asset.
            foreach (var elem in c3)
            {
                var idInt = elem.Id.IntegerValue;

                if (!structuralAssetIdIntsInUse.Contains(idInt) && !thermalAssetIdIntsInUse.Contains(idInt))
                {
                    structPropSetsToDelete.Add(elem.Id);
                }
            }

            c3.Dispose();

            materialsToDelete.AddRange(appearanceAssetsToDelete);
            materialsToDelete.AddRange(structPropSetsToDelete);
            // Materials are listed ahead of assets in the same transaction.
            SafeDelete(doc, materialsToDelete, "Purge Materials", config);
        }

        /// <summary>
        /// Rebuilds the four static in-use lists from scratch. Every non-type element contributes
        /// the ids from GetMaterialIds(true) and GetMaterialIds(false), plus its material if it is
        /// a topography surface. Each id that resolves to a Material also contributes that
        /// material's appearance, structural and thermal asset ids, and duplicates are removed at
        /// the end.
        /// </summary>
        public static void GetMaterialIdIntsInUse(Document doc)
        {
            matIdIntsInUse.Clear();
            apperanceAssetIdIntsInUse.Clear();
            structuralAssetIdIntsInUse.Clear();
            thermalAssetIdIntsInUse.Clear();

            FilteredElementCollector c1 = new FilteredElementCollector(doc).WhereElementIsNotElementType();

            foreach (Element elem in c1)
            {
                List<ElementId> matIds = new List<ElementId>();

                // Find those with materials
                var checkSurface = new List<bool> { true, false };

                // The true argument returns paint materials and false the others, so both kinds
                // count as in use.
                foreach (var t in checkSurface)
                {
                    foreach (ElementId id in elem.GetMaterialIds(t)) matIds.Add(id);
                }

                // Find topo surfaces
                if (elem is TopographySurface topElem)
                {
                    // A topography surface's material is read separately and added to the same
                    // list.
                    matIds.Add(topElem.MaterialId);
                }

                foreach (ElementId id in matIds)
                {
                    // Every id is recorded as a material in use, even one that doesn't resolve to
                    // a Material.
                    matIdIntsInUse.Add(id.IntegerValue);

                    if (!(doc.GetElement(id) is Material e)) continue;

                    apperanceAssetIdIntsInUse.Add(e.AppearanceAssetId.IntegerValue);
                    structuralAssetIdIntsInUse.Add(e.StructuralAssetId.IntegerValue);
                    thermalAssetIdIntsInUse.Add(e.ThermalAssetId.IntegerValue);
                    e.Dispose();
                }
            }

            c1.Dispose();

            // Remove collisions
            matIdIntsInUse = matIdIntsInUse.Distinct().ToList();
            apperanceAssetIdIntsInUse = apperanceAssetIdIntsInUse.Distinct().ToList();
            structuralAssetIdIntsInUse = structuralAssetIdIntsInUse.Distinct().ToList();
            thermalAssetIdIntsInUse = thermalAssetIdIntsInUse.Distinct().ToList();
        }

        /// <summary>
        /// Moves each import instance with a writable workset parameter onto the workset named
        /// config.CadWorksetName, creating it when missing, in one transaction. Unlike the grid and
        /// level helpers, instances already on that workset aren't skipped, so every writable
        /// instance produces a ResultItem.
        /// </summary>
        public static List<ResultItem> PlaceCadFilesOnCommonWorkset(Document doc)
        {
            List<ResultItem> logItems = new List<ResultItem>();

            if (!doc.IsWorkshared)
            {
                IncrementBar("Workset fix ignored as the model isn't workshared", 1);
                return logItems;
            }

            IncrementBar("Placing CAD files on the specified workset", 1);

            var worksetIdInt = GetWorksetIdInt(doc, config.CadWorksetName);

            using (Transaction t1 = new Transaction(doc, "Place CAD files on the specified workset"))
            {
                t1.Start();

                foreach (ImportInstance e in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
                {
                    Parameter p = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);

                    // Instances whose workset parameter is read-only are skipped without a log
                    // entry.
                    if (p.IsReadOnly) continue;

                    if (config.LogAllIds)
                        LogMessageAndIncrement($"Setting workset for CAD import instance ID {e.Id.IntegerValue}.");

                    // Move to the specified workset
                    p.Set(worksetIdInt);

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = e.Name,
                        Id = e.Id.IntegerValue,
                        Result = "CAD file placed on the specified workset",
                        Category = Utils.PascalToSentenceCase(e.Category?.Name)
                    });
                }

                t1.Commit();
            }

            return logItems;
        }

        #endregion

        #region VIEW-RELATED METHODS

        /// <summary>
        /// Splits config.ViewNamesToKeep into lines, trims and lowercases each one and drops
        /// blanks; callers compare lowercase view or sheet names against the result. Example: '
        /// Level 1 \r\n\r\nSite' gives 'level 1' and 'site'. A null setting gives an empty list.
        /// </summary>
        private static List<string> GetViewNamesToKeep()
        {
            List<string> formatted = new List<string>();
            var origViewNamesString = config.ViewNamesToKeep;

            if (origViewNamesString != null)
            {
                // The two-character separator is listed first, so a Windows line ending splits
                // once rather than twice.
                var sepStrings = new[] { "\r\n", "\r", "\n" };
                var orig = origViewNamesString.Split(sepStrings, StringSplitOptions.None).ToList();

                foreach (string s in orig)
                {
                    string viewStr = s.Trim().ToLower();

                    if (viewStr.Length > 0)
                    {
                        formatted.Add(viewStr);
                    }
                }
            }

            return formatted;
        }

        /// <summary>
        /// Returns every view except browser views and views whose lowercase name is on the
        /// whitelist. With _KeepViewsOnSheets it also keeps views on sheets, views with a dependent
        /// view on a sheet, schedules placed on sheets and legends placed on sheets. Any other view
        /// is a candidate, templates included.
        /// </summary>
        public static List<ElementId> GetObsoleteViewIds(MainViewModel config, Document doc)
        {
            IncrementBar("Detecting obsolete views", 1);

            // Get view name overrides
            List<int> vIdIntsToKeep = new List<int>();

            if (config._KeepViewsOnSheets)
            {
                // Get views on sheets
                foreach (ScheduleSheetInstance ss in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                {
                    // Schedules on sheets are found through their ScheduleSheetInstance, because
                    // the sheet-parameter test in IsViewOnSheet doesn't apply to them.
                    vIdIntsToKeep.Add(ss.ScheduleId.IntegerValue);
                }
            }

            // Get view name whitelist
            List<string> origViewNames = GetViewNamesToKeep();

            // Get views
            List<ElementId> obsViewIds = new List<ElementId>();
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                // Avoid browser views
                var viewType = v.ViewType;

                if (viewType == ViewType.ProjectBrowser) continue;
                if (viewType == ViewType.SystemBrowser) continue;

                // Keep views on sheets and views that protect their dependent views (e.g. including cropped views)
                if (config._KeepViewsOnSheets)
                {
                    // Keep legend views placed on sheets
                    if (v.ViewType == ViewType.DrawingSheet)
                    {
                        ViewSheet vSheet = v as ViewSheet;
                        ICollection<ElementId> placedLegendIds = vSheet.GetAllPlacedViews();

                        foreach (ElementId id in placedLegendIds)
                        {
                            View placedView = doc.GetElement(id) as View;
                            // Only legends are recorded from a sheet's placed views; other placed
                            // views are kept by the IsViewOnSheet test.
                            if (placedView.ViewType != ViewType.Legend) continue;
                            vIdIntsToKeep.Add(id.IntegerValue);
                        }
                    }

                    // Ignore if it's placed on a sheet
                    if (IsViewOnSheet(v))
                    {
                        continue;
                    }

                    // Ignore if it has a view dependent that's placed on a sheet
                    bool dependencyIsOnSheet = false;
                    List<ElementId> viewDependents = new List<ElementId>();
                    // Dependents come both from dependent-view ids and from View elements that
                    // depend on this view.
                    viewDependents.AddRange(v.GetDependentViewIds());
                    viewDependents.AddRange(v.GetDependentElements(
                        new ElementClassFilter(typeof(View))));

                    foreach (ElementId dependentId in viewDependents)
                    {
                        View dependentView = doc.GetElement(dependentId) as View;
                        if (dependentView == null) continue;
                        if (!IsViewOnSheet(dependentView)) continue;
                        dependencyIsOnSheet = true;
                        break;
                    }

                    if (dependencyIsOnSheet)
                    {
                        continue;
                    }
                }

                // Ignore if present in view title whitelist
                string vName = v.Name.ToLower();

                // The view name is lowercased but not trimmed, so only an exact lowercase match
                // keeps it.
                if (origViewNames.Contains(vName))
                {
                    continue;
                }

                obsViewIds.Add(v.Id);
            }

            // Return only the view ids with exception to the ones to be placed on sheets
            List<ElementId> resultIds = obsViewIds
                .Where(x => !vIdIntsToKeep.Contains(x.IntegerValue))
                .ToList();

            return resultIds;
        }

        /// <summary>
        /// The test relies only on the view's sheet parameters; viewports aren't inspected.
        /// </summary>
        public static bool IsViewOnSheet(View v)
        {
            // A view placed on a sheet has a sheet number or a sheet name
            Parameter sheetPar = v.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER);
            Parameter namePar = v.get_Parameter(BuiltInParameter.VIEWER_SHEET_NAME);

            // Either the sheet number or the sheet name being set counts as placed. Views without
            // these parameters (schedules, legends) don't count.
            return sheetPar?.AsString() != null || namePar?.AsString() != null;
        }

        /// <summary>
        /// Deletes every sheet whose trimmed, lowercase name isn't on the whitelist. With
        /// _KeepSheetsWithViews, sheets that hold placed views or schedule instances are kept as
        /// well. Schedule instances are counted per owner sheet, skipping those whose schedule name
        /// starts with '&lt;'. The view-name whitelist also serves as the sheet whitelist.
        /// </summary>
        public static List<ResultItem> DeleteSheets(MainViewModel config, Document doc)
        {
            IncrementBar("Deleting sheets", 1);

            // Get sheet name whitelist
            List<string> origSheetNames = GetViewNamesToKeep();

            // Get view names of sheets with views placed
            List<int> sIdIntsToKeep = new List<int>();
            if (config._KeepSheetsWithViews)
            {
                FilteredElementCollector c1 = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance));

                foreach (ScheduleSheetInstance vp in c1)
                {
                    // Each schedule instance is resolved to its schedule so the '<' name test can
                    // be applied.
                    ViewSchedule vs = doc.GetElement(vp.ScheduleId) as ViewSchedule;

                    if (vs.Name.StartsWith("<")) //Ignore legends by irrelevant schedule view instances
                    {
                        continue;
                    }

                    // A schedule instance's owner view is the sheet it sits on.
                    sIdIntsToKeep.Add(vp.OwnerViewId.IntegerValue);
                }

                c1.Dispose();
            }

            // Add non-whitelisted sheets to removal list
            List<ElementId> obsSheetIds = new List<ElementId>();
            FilteredElementCollector c = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet));

            foreach (ViewSheet s in c)
            {
                // Ignore if sheet name is present in sheet title whitelist
                string sName = s.Name.Trim().ToLower();

                if (origSheetNames.Contains(sName))
                {
                    continue;
                }

                // Ignore if a view placed on sheet
                if (config._KeepSheetsWithViews)
                {
                    int sIdInt = s.Id.IntegerValue;

                    // Check for views
                    int viewCount = s.GetAllPlacedViews().Count;

                    // Check for schedule views
                    viewCount += sIdIntsToKeep.Where(x => x == sIdInt).Count();

                    // Example: a sheet with no viewports but two schedule instances gets a count
                    // of 2 and is kept.
                    if (viewCount > 0)
                    {
                        continue;
                    }
                }

                obsSheetIds.Add(s.Id);
            }

            c.Dispose();

            // Deleted here in its own transaction, instead of being pooled with the views.
            return SafeDelete(doc, obsSheetIds, "Delete sheets", config);
        }

        #endregion

        #region OTHER PURGE METHODS

        /// <summary>
        /// Pins unpinned elements of the chosen kinds: import instances, levels, point clouds,
        /// Revit link instances and scope boxes through the filter, and grids through
        /// GetParentGridsOnly. Already pinned elements are skipped, so a second run logs nothing
        /// new. All changes share one transaction.
        /// </summary>
        public static List<ResultItem> PinElements(Document doc, MainViewModel config)
        {
            IncrementBar("Pinning required elements", 1);

            // Create filter for cats of interest
            List<ElementFilter> filterList = new List<ElementFilter>();
            if (config.PinCadFiles) filterList.Add(new ElementClassFilter(typeof(ImportInstance)));
            if (config.PinLevels) filterList.Add(new ElementClassFilter(typeof(Level)));
            if (config.PinPointClouds) filterList.Add(new ElementClassFilter(typeof(PointCloudInstance)));
            if (config.PinRvtLinks) filterList.Add(new ElementClassFilter(typeof(RevitLinkInstance)));
            if (config.PinScopeBoxes) filterList.Add(new ElementCategoryFilter(BuiltInCategory.OST_VolumeOfInterest));

            LogicalOrFilter catFilter = null;

            // The OR filter is built only when at least one kind is chosen; otherwise the
            // collector below is skipped entirely.
            if (filterList.Count > 0)
                catFilter = new LogicalOrFilter(filterList);

            // Find matching ids
            List<ElementId> ids = new List<ElementId>();

            if (catFilter != null)
            {
                FilteredElementCollector c = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType().WherePasses(catFilter);

                ids.AddRange(c.ToElementIds().ToList());
            }

            if (config.PinGrids)
            {
                // A multi-segment grid is pinned as a single element rather than segment by
                // segment.
                ids.AddRange(GetParentGridsOnly(doc));
            }

            // Pin elements
            List<ResultItem> logItems = new List<ResultItem>();

            using (Transaction tx = new Transaction(doc, "Pin required elements"))
            {
                tx.Start();

                // A grid that also passes the filter would appear twice; the second visit finds it
                // already pinned.
                foreach (var id in ids)
                {
                    Element e = doc.GetElement(id);

                    // Pass if already pinned
                    if (e.Pinned) continue;

                    if (config.LogAllIds)
                        LogMessageAndIncrement($"Pinning element ID {id}.");

                    // Pin
                    e.Pinned = true;

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = e.Name,
                        Id = e.Id.IntegerValue,
                        Result = "Pinned element",
                        Category = Utils.PascalToSentenceCase(e.Category?.Name)
                    });
                }

                tx.Commit();
            }

            return logItems;
        }

        /// <summary>
        /// Returns every multi-segment grid, plus every grid that isn't a segment of one. Example:
        /// a multi-segment grid with segments 21 and 22 and a plain grid 30 give the multi-segment
        /// grid's id and 30.
        /// </summary>
        public static List<ElementId> GetParentGridsOnly(Document doc)
        {
            List<ElementId> idsToKeep = new List<ElementId>();
            List<ElementId> childIds = new List<ElementId>();

            // Keep multi-segment grids and note their segments
            foreach (MultiSegmentGrid g in new FilteredElementCollector(doc)
                         .OfClass(typeof(MultiSegmentGrid)).WhereElementIsNotElementType())
            {
                idsToKeep.Add(g.Id);

                foreach (ElementId id in g.GetGridIds())
                {
                    childIds.Add(id);
                }
            }

            // Find normal grids and pick those not in multi-segment grids
            foreach (ElementId id in new FilteredElementCollector(doc)
                         .OfClass(typeof(Grid)).WhereElementIsNotElementType().ToElementIds())
            {
                // The segment ids collected above are excluded here.
                if (!childIds.Contains(id))
                {
                    idsToKeep.Add(id);
                }
            }

            return idsToKeep;
        }

        /// <summary>
        /// Ungroups groups whose type name, lowercased and trimmed, ends in 'array group' followed
        /// by one whitespace character and a number. Each is done in its own transaction, merged by
        /// the assimilated transaction group. Unlike ExplodeGroupOfCategory, groups nested in other
        /// groups are not skipped.
        /// </summary>
        public static List<ResultItem> ExplodeArrays(Document doc)
        {
            IncrementBar("Exploding array groups", 1);

            List<ResultItem> logItems = new List<ResultItem>();

            using (TransactionGroup tg = new TransactionGroup(doc, "Explode array groups"))
            {
                tg.Start();

                foreach (var id in new FilteredElementCollector(doc)
                             .OfClass(typeof(Group)).ToElementIds())
                {
                    if (!(doc.GetElement(id) is Group instance)) continue;
                    string cName = instance.Category?.Name;
                    // Example: the type name 'Array group 3' becomes 'array group 3' and matches;
                    // 'array group' on its own, or 'Array group 3a', doesn't.
                    string pName = instance.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).AsValueString();

                    // Only perform on groups contain the term 'array group'
                    if (!Regex.IsMatch(pName.ToLower().Trim(), @"\barray group\b\s\d+$")) continue;

                    using (Transaction t1 = new Transaction(doc, "Explode array group"))
                    {
                        t1.Start();

                        // Ungroup group and its nested element groups
                        if (config.LogAllIds)
                            LogMessageAndIncrement($"Ungrouping group ID {id}.");

                        // Nested groups are dissolved too.
                        UngroupRecursively(doc, instance);

                        t1.Commit();
                    }

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = pName,
                        Id = id.IntegerValue,
                        Result = "Array exploded",
                        Category = Utils.PascalToSentenceCase(cName)
                    });
                }

                // The group transactions are merged into one undo step.
                tg.Assimilate();
            }

            return logItems;
        }

        #endregion

        #region NON-REVIT ITEMS METHODS

        /// <summary>
        /// Finds a user workset by name, ignoring case and surrounding spaces, and returns its id
        /// as an int. When none matches, it creates one named wsName in its own transaction, so
        /// callers must not have a transaction open.
        /// </summary>
        private static int GetWorksetIdInt(Document doc, string wsName)
        {
            // -1 marks that no workset has been found yet.
            int wsIdInt = -1;
            FilteredWorksetCollector worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset);

            foreach (Workset w in worksets)
            {
                if (w.Name.Trim().ToLower() == wsName.Trim().ToLower())
                {
                    wsIdInt = w.Id.IntegerValue;
                    break;
                }
            }

            // A new workset is created only when the search found nothing.
            if (wsIdInt == -1)
            {
                // If worksets do not exist in the model, create them
                using (Transaction t = new Transaction(doc, "Create the required workset"))
                {
                    t.Start();
                    // The new workset takes wsName exactly as given, without trimming.
                    wsIdInt = Workset.Create(doc, wsName).Id.IntegerValue;
                    t.Commit();
                }
            }

            return wsIdInt;
        }

        /// <summary>
        /// Follows GridsToCommonWorkset, applied to every level instance with
        /// config.LevelWorksetName.
        /// </summary>
        public static List<ResultItem> LevelsToCommonWorkset(Document doc)
        {
            List<ResultItem> logItems = new List<ResultItem>();

            if (!doc.IsWorkshared)
            {
                IncrementBar("Workset fix ignored as the model isn't workshared", 1);
                return logItems;
            }

            IncrementBar("Placing levels on the specified workset", 1);

            // Resolved before the transaction below, since creating the workset needs a
            // transaction of its own.
            var worksetIdInt = GetWorksetIdInt(doc, config.LevelWorksetName);

            using (Transaction t1 = new Transaction(doc, "Place levels on the specified workset"))
            {
                t1.Start();

                foreach (var e in new FilteredElementCollector(doc)
                             .OfClass(typeof(Level)).WhereElementIsNotElementType())
                {
                    // Levels already on the target workset are left alone.
                    if (e.WorksetId.IntegerValue == worksetIdInt) continue;

                    // Ignore if it's a level nested in a group
                    var parentId = e.GroupId;

                    if (parentId != null && parentId != ElementId.InvalidElementId)
                    {
                        fHandler.LogFailure($"Can't change workset of level {e.Id} because it's inside a group", null, true);
                        continue;
                    }

                    if (config.LogAllIds)
                        LogMessageAndIncrement($"Setting workset for level ID {e.Id.IntegerValue}.");

                    // Move to the specified workset
                    e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM).Set(worksetIdInt);

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = e.Name,
                        Id = e.Id.IntegerValue,
                        Result = "Level placed on the specified workset",
                        Category = Utils.PascalToSentenceCase(e.Category?.Name)
                    });
                }

                t1.Commit();
            }


            return logItems;
        }

        /// <summary>
        /// The linked counterpart of GetCadImportIds: distinct type ids of linked import instances,
        /// whose deletion also removes their instances.
        /// </summary>
        public static List<ElementId> GetCadLinkIds(Document doc)
        {
            IncrementBar("Detecting CAD links", 1);
            var bundleIds = new List<ElementId>();

            foreach (ImportInstance i in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
            {
                if (i.IsLinked)
                {
                    bundleIds.Add(i.GetTypeId());
                }
            }

            return bundleIds.Distinct().ToList();
        }

        /// <summary>
        /// Returns point cloud instance ids, not their types.
        /// </summary>
        public static List<ElementId> GetPointCloudIds(Document doc)
        {
            IncrementBar("Detecting point clouds", 1);
            return new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).ToElementIds().ToList();
        }

        /// <summary>
        /// Returns every Revit link type except the types of link instances that are checked in the
        /// links dialog.
        /// </summary>
        public static List<ElementId> GetRvtLinkIds(Document doc)
        {
            IncrementBar("Detecting Revit links", 1);

            /* The RevitLinkInstance elements and their RevitLinkType elements do not have a 1 to 1
             * relation - this is the case when the user displays nested links. Thus, must check if
             * unused RevitLinkTypes might actually be used by another instance that's been unchecked
             * in the dialog - we run the checks against their ids, not instances */

            IEnumerable<ElementId> idsToKeep = App.aData.RvtLinksVM.LinkCollection
                .Where(x => x.IsChecked)
                .Select(x => doc.GetElement(new ElementId(x.IdInt)).GetTypeId());

            // idsToKeep is a lazy query, so it is evaluated again for each type id tested.
            return new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).ToElementIds()
                .Where(x => !idsToKeep.Contains(x)).ToList();
        }

        /// <summary>
        /// Returns every design option that isn't primary.
        /// </summary>
        internal static List<ElementId> GetSecondaryOptionIds(Document doc)
        {
            IncrementBar("Detecting secondary design options", 1);
            List<ElementId> bundleIds = new List<ElementId>();

            foreach (DesignOption d in new FilteredElementCollector(doc).OfClass(typeof(DesignOption)))
            {
                if (!d.IsPrimary) bundleIds.Add(d.Id);
            }

            return bundleIds;
        }

        /// <summary>
        /// For each user workset that isn't visible by default, adds the ids of all its non-type
        /// elements except levels.
        /// </summary>
        public static List<ElementId> GetIdsOnHiddenWorksets(Document doc)
        {
            IncrementBar("Detecting elements on worksets not 'Visible in all views'", 1);

            List<ElementId> bundleHiddenIds = new List<ElementId>();
            FilteredWorksetCollector worksetCollector = new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset);

            foreach (Workset wksp in worksetCollector)
            {
                // Pass if workset is not to be deleted
                if (wksp.IsVisibleByDefault) continue;

                // Find elems on hidden worksets, except levels
                ElementWorksetFilter filterByWorkset = new ElementWorksetFilter(wksp.Id);
                // The true argument inverts the filter, so levels are excluded.
                ElementCategoryFilter catFilter = new ElementCategoryFilter(
                    BuiltInCategory.OST_Levels, true);
                var elemsInWorkset = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(filterByWorkset)
                    .WherePasses(catFilter)
                    .ToElementIds().ToList();
                bundleHiddenIds.AddRange(elemsInWorkset);
            }

            return bundleHiddenIds;
        }

        /// <summary>
        /// Sets the path type of each Revit link type loaded from a local path to Relative or
        /// Absolute, according to linkType, in one transaction. NoChange returns after the progress
        /// step, and types that already match are skipped.
        /// </summary>
        public static List<ResultItem> ForceRvtLinkType(Document doc, RvtRefType linkType)
        {
            List<ResultItem> logItems = new List<ResultItem>();
            IncrementBar("Checking Revit links' path types", 1);

            if (linkType == RvtRefType.NoChange)
                return logItems;

            // Any value other than Relative maps to Absolute; NoChange has already returned above.
            PathType pathTypeToMatch = linkType == RvtRefType.Relative ?
                PathType.Relative : PathType.Absolute;

            using (Transaction t1 = new Transaction(doc, "Check Revit links' path types"))
            {
                t1.Start();

                foreach (RevitLinkType t in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)))
                {
                    // Pass if it's not from a local path
                    if (!t.IsFromLocalPath()) continue;

                    // Switch link type to desired path type if needed
                    if (t.PathType == pathTypeToMatch) continue;

                    if (config.LogAllIds)
                        LogMessageAndIncrement($"Setting path type for Revit link type ID {t.Id.IntegerValue}.");

                    t.PathType = pathTypeToMatch;

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = t.Name,
                        Id = t.Id.IntegerValue,
                        Result = "Path type for Revit link type",
                        Category = Utils.PascalToSentenceCase(t.Category?.Name)
                    });
                }

                t1.Commit();
            }

            return logItems;
        }

        /// <summary>
        /// Passes to the common or the separate workset helper. NoChange and any other value return
        /// an empty list without moving the bar.
        /// </summary>
        public static List<ResultItem> ForceRvtLinkWorkset(Document doc, RvtLinkWorkset linkWorkset)
        {
            List<ResultItem> logItems = new List<ResultItem>();

            if (linkWorkset == RvtLinkWorkset.NoChange)
                return logItems;

            if (linkWorkset == RvtLinkWorkset.Common)
            {
                return PlaceRvtLinksOnCommonWorkset(doc);
            }

            if (linkWorkset == RvtLinkWorkset.Separate)
            {
                return PlaceRvtLinksOnSeparateWorksets(doc);
            }

            return logItems;
        }

        /// <summary>
        /// Follows PlaceCadFilesOnCommonWorkset, applied to Revit link instances with
        /// config.RvtWorksetName.
        /// </summary>
        public static List<ResultItem> PlaceRvtLinksOnCommonWorkset(Document doc)
        {
            List<ResultItem> logItems = new List<ResultItem>();

            if (!doc.IsWorkshared)
            {
                IncrementBar("Workset fix ignored as the model isn't workshared", 1);
                return logItems;
            }

            IncrementBar("Placing Revit links on the specified workset", 1);

            var worksetIdInt = GetWorksetIdInt(doc, config.RvtWorksetName);

            using (Transaction t1 = new Transaction(doc, "Place Revit links on the specified workset"))
            {
                t1.Start();

                foreach (RevitLinkInstance e in new FilteredElementCollector(doc)
                             .OfClass(typeof(RevitLinkInstance)))
                {
                    var param = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);

                    // Instances with a read-only workset parameter are skipped without logging.
                    if (param.IsReadOnly) continue;
                    if (config.LogAllIds)
                        LogMessageAndIncrement($"Setting workset for Revit link ID {e.Id.IntegerValue}.");

                    // Move to specified workset
                    param.Set(worksetIdInt);

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = e.Name,
                        Id = e.Id.IntegerValue,
                        Result = "Revit link placed on the specified workset",
                        Category = Utils.PascalToSentenceCase(e.Category?.Name)
                    });
                }

                t1.Commit();
            }


            return logItems;
        }

        /// <summary>
        /// Puts each top-level Revit link instance on a workset named after its link: the type name
        /// without its last four characters. Existing user worksets are indexed by lowercase name.
        /// A missing one is created inside this same transaction and added to the index, so several
        /// instances of one link share it. Instances whose current workset name already equals that
        /// name are skipped.
        /// </summary>
        public static List<ResultItem> PlaceRvtLinksOnSeparateWorksets(Document doc)
        {
            List<ResultItem> logItems = new List<ResultItem>();
            if (!doc.IsWorkshared)
            {
                IncrementBar("Workset fix ignored as the model isn't workshared", 1);
                return logItems;
            }

            IncrementBar("Placing Revit links on individual worksets", 1);

            WorksetTable wsTable = doc.GetWorksetTable();
            Dictionary<string, WorksetId> wsIds = new Dictionary<string, WorksetId>();

            FilteredWorksetCollector worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset);

            foreach (Workset w in worksets)
            {
                // A later workset whose name differs only in case overwrites an earlier entry.
                wsIds[w.Name.ToLower()] = w.Id;
            }

            using (Transaction t1 = new Transaction(doc, "Place Revit links on individual worksets"))
            {
                t1.Start();

                // Check all the currently loaded Revit links
                foreach (RevitLinkInstance e in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
                {
                    var linkType = doc.GetElement(e.GetTypeId()) as RevitLinkType;

                    // Skip nested links
                    if (linkType.IsNestedLink) continue;

                    // Get the Revit name of the RevitLinkInstance
                    string pName = GetRevitLinkName(e);

                    // Separate only those that aren't on their own workset
                    string wsName = wsTable.GetWorkset(e.WorksetId).Name;

                    // This comparison is case-sensitive, while the lookup below isn't.
                    if (pName == wsName) continue;

                    WorksetId wsId;
                    // TryGetValue leaves wsId null when no workset matches.
                    wsIds.TryGetValue(pName.ToLower(), out wsId);

                    // If no matching workset, create one
                    if (wsId == null)
                    {
                        // Created inside the open transaction; GetWorksetIdInt isn't used here
                        // because it starts its own transaction.
                        wsId = Workset.Create(doc, pName).Id;
                        wsIds[pName.ToLower()] = wsId;
                    }

                    // Move to new workset
                    Parameter p = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);

                    if (config.LogAllIds)
                        LogMessageAndIncrement($"Setting workset for Revit link ID {e.Id.IntegerValue}.");

                    // The workset parameter takes the id's integer value.
                    p.Set(wsId.IntegerValue);

                    // Log the fix
                    logItems.Add(new ResultItem
                    {
                        Name = e.Name,
                        Id = e.Id.IntegerValue,
                        Result = "Revit link placed on its own workset",
                        Category = Utils.PascalToSentenceCase(e.Category?.Name)
                    });
                }

                t1.Commit();
            }

            return logItems;
        }

        /// <summary>
        /// Takes the type name from the instance's type parameter and removes its last four
        /// characters; for 'Site.rvt' the result is 'Site'.
        /// </summary>
        public static string GetRevitLinkName(RevitLinkInstance rvLink)
        {
            string revitName = rvLink.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).AsValueString();

            // Drop the RVT extension from the revit link instance
            revitName = revitName.Substring(0, revitName.Length - 4);
            return revitName;
        }

        /// <summary>
        /// For each Revit link instance whose type sits on a different workset, moves the type onto
        /// the instance's workset in one transaction. When one type has instances on several
        /// worksets, the last instance visited decides, and each move is logged under the instance.
        /// </summary>
        public static List<ResultItem> MatchRvtLinkTypeWorkset(Document doc)
        {
            List<ResultItem> logItems = new List<ResultItem>();

            using (Transaction t1 = new Transaction(doc, "Match RVT link type's and RVT link instance's worksets"))
            {
                t1.Start();

                foreach (RevitLinkInstance e in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
                {
                    RevitLinkType rlt = doc.GetElement(e.GetTypeId()) as RevitLinkType;

                    // Find which link instances don't match their link type's worksets
                    int typeWorksetIdInt = e.WorksetId.IntegerValue;

                    // The variable holds the instance's workset, which the type is moved to.
                    if (rlt.WorksetId.IntegerValue != typeWorksetIdInt)
                    {
                        // Move link type to link instance workset
                        Parameter p = rlt.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);

                        if (config.LogAllIds)
                            LogMessageAndIncrement($"Setting workset for Revit import type ID {rlt.Id.IntegerValue}.");

                        p.Set(typeWorksetIdInt);

                        // Log the fix
                        logItems.Add(new ResultItem
                        {
                            Name = e.Name,
                            Id = e.Id.IntegerValue,
                            Result = "Match RVT link type to RVT link instance's workset",
                            Category = Utils.PascalToSentenceCase(e.Category?.Name)
                        });
                    }
                }

                t1.Commit();
            }

            return logItems;
        }

        /// <summary>
        /// The CAD version of MatchRvtLinkTypeWorkset. Only instances whose type is a CADLinkType
        /// are handled, which leaves imports out, and each log entry names the type rather than the
        /// instance.
        /// </summary>
        public static List<ResultItem> MatchCadLinkTypeWorkset(Document doc)
        {
            List<ResultItem> logItems = new List<ResultItem>();

            using (Transaction t1 = new Transaction(doc, "Match CAD file type's and CAD instance's worksets"))
            {
                t1.Start();

                foreach (ImportInstance e in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
                {
                    // Exclude CAD imports
                    if (!(doc.GetElement(e.GetTypeId()) is CADLinkType cadLinkType)) continue;

                    // Find which link instances don't match their link type's worksets
                    int typeWorksetIdInt = e.WorksetId.IntegerValue;

                    // The type's workset is compared with its instance's.
                    if (cadLinkType.WorksetId.IntegerValue != typeWorksetIdInt)
                    {
                        // Move link type to link instance workset
                        Parameter p = cadLinkType.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);

                        if (config.LogAllIds)
                            LogMessageAndIncrement($"Setting workset for CAD import type ID {cadLinkType.Id.IntegerValue}.");

                        p.Set(typeWorksetIdInt);

                        // Log the fix
                        logItems.Add(new ResultItem
                        {
                            Name = cadLinkType.Name,
                            Id = cadLinkType.Id.IntegerValue,
                            Result = "Match CAD file type to CAD instance's workset",
                            Category = Utils.PascalToSentenceCase(cadLinkType.Category?.Name)
                        });
                    }
                }

                t1.Commit();
            }

            return logItems;
        }

        /// <summary>
        /// One pass over the non-template views serves all five name-based options, testing
        /// lowercase, trimmed names that aren't on the whitelist. 'wip' anywhere in the name wins
        /// and ends the checks for that view. The other patterns can each add the same view again,
        /// so an id may repeat.
        /// </summary>
        public static List<ElementId> GetTempViewIds(Document doc, MainViewModel config, int commandCount)
        {
            IncrementBar("Detecting views with default copied names", commandCount);

            // Get view name whitelist
            List<string> origViewNames = GetViewNamesToKeep();

            List<ElementId> viewIds = new List<ElementId>();
            FilteredElementCollector c = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType();

            foreach (View v in c)
            {
                if (v.IsTemplate) continue;

                string vName = v.Name.ToLower().Trim();

                // Ignore if present in view title whitelist
                if (origViewNames.Contains(vName))
                {
                    continue;
                }

                // Example: 'level 1 wip' and 'wipe test' both contain 'wip' and are taken.
                if (config.PurgeWipViews && vName.Contains("wip"))
                {
                    viewIds.Add(v.Id);
                    continue;
                }

                if (config.PurgeCopiedViews)
                {
                    // Matches names ending in the word 'copy', one whitespace and digits, such as
                    // 'level 1 copy 2'; 'copy of level 1' doesn't match.
                    if (Regex.IsMatch(vName, @"\bcopy\b\s\d+$"))
                    {
                        viewIds.Add(v.Id);
                    }
                }

                if (config.Purge3dViews)
                {
                    // Anchored at both ends and limited to 3D views: '3d view 4' matches, 'my 3d
                    // view 4' doesn't.
                    if (v.ViewType == ViewType.ThreeD && Regex.IsMatch(vName, @"^\b3d view\b\s\d+$"))
                    {
                        viewIds.Add(v.Id);
                    }
                }

                if (config.PurgeDraftingViews)
                {
                    // Only drafting views named exactly 'drafting' plus a number, such as
                    // 'drafting 7', match.
                    if (v.ViewType == ViewType.DraftingView && Regex.IsMatch(vName, @"^\bdrafting\b\s\d+$"))
                    {
                        viewIds.Add(v.Id);
                    }
                }

                if (config.PurgeSectionViews)
                {
                    // Only section views named exactly 'section' plus a number, such as 'section
                    // 12', match.
                    if (v.ViewType == ViewType.Section && Regex.IsMatch(vName, @"^\bsection\b\s\d+$"))
                    {
                        viewIds.Add(v.Id);
                    }
                }
            }

            return viewIds;
        }

        /// <summary>
        /// One pass over all views gathers, as strings, the ids of filters in use, the ids of all
        /// templates and the ids of templates assigned to views. It then returns the templates
        /// assigned to no non-template view and the ParameterFilterElements applied in no view.
        /// </summary>
        public static List<ElementId> GetUnusedViewTemplateAndFilterIds(
            Document doc, bool purgeTemplates, bool purgeFilters)
        {
            var bundleIds = new List<ElementId>();

            // Get view template elements and filters
            List<string> viewTemplateIds = new List<string>();
            List<string> usedTemplateIds = new List<string>();

            // Check for any unused filters
            List<string> usedFilterIds = new List<string>();

            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                // Check for used filters
                if (purgeFilters && v.AreGraphicsOverridesAllowed())
                {
                    foreach (ElementId id in v.GetFilters())
                    {
                        // ElementId.ToString gives the integer text, which Int32.Parse turns back
                        // into an id below.
                        if (!usedFilterIds.Contains(id.ToString()))
                        {
                            usedFilterIds.Add(id.ToString());
                        }
                    }
                }

                // Check for view templates
                if (purgeTemplates)
                {
                    if (v.IsTemplate)
                    {
                        if (!viewTemplateIds.Contains(v.Id.ToString()))
                        {
                            viewTemplateIds.Add(v.Id.ToString());
                        }
                    }
                    else
                    {
                        // A view without a template carries InvalidElementId. It is stored too,
                        // but matches no template.
                        ElementId id = v.ViewTemplateId;

                        // Ignore if id is not used as a view or view template
                        if (id == null)
                        {
                            continue;
                        }

                        if (!usedTemplateIds.Contains(id.ToString()))
                        {
                            usedTemplateIds.Add(id.ToString());
                        }
                    }
                }
            }

            // Complete the list of view template ids
            if (purgeTemplates)
            {
                // The bar moves only for the parts that are enabled.
                IncrementBar("Detecting unused view templates", 1);

                foreach (string idStr in viewTemplateIds)
                {
                    if (!usedTemplateIds.Contains(idStr))
                    {
                        // Not used view template - delete list
                        bundleIds.Add(new ElementId(Int32.Parse(idStr)));
                    }
                }
            }

            // Complete the list of view filter ids
            if (purgeFilters)
            {
                // Filters are compared against every view that allows overrides, templates
                // included.
                IncrementBar("Detecting unused view filters", 1);

                // Find any unused filters
                FilteredElementCollector c = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement));

                foreach (Element e in c)
                {
                    if (!usedFilterIds.Contains(e.Id.ToString()))
                    {
                        bundleIds.Add(e.Id);
                    }
                }
            }

            return bundleIds;
        }

        /// <summary>
        /// Decides whether a view-specific import is effectively invisible in its view. It returns
        /// true for templates, for views without a detail level other than sheets, for views that
        /// hide import categories, for instances the view doesn't collect, and for instances whose
        /// subcategories are all hidden. Without an active crop box it then relies on IsHidden and
        /// the category chain. With one, it returns true only when the element's box, mapped into
        /// crop coordinates, lies wholly outside the crop box in X or Y.
        /// </summary>
        public static bool IsImportInstanceHiddenInView(ImportInstance e, View v, Document doc)
        {
            // Only check import instances in views that have a detail level, or on sheets
            if (v.IsTemplate || (!v.HasDetailLevel() && !(v.ViewType == ViewType.DrawingSheet)))
            {
                // Treating these views as hidden means their imports are marked for deletion.
                return true;
            }

            if (v.AreImportCategoriesHidden)
                return true;

            ICollection<ElementId> curViewComponents
                = new FilteredElementCollector(doc, v.Id).ToElementIds();

            // Early exit if it's not present in the current view
            if (!curViewComponents.Contains(e.Id))
            {
                return true;
            }

            // Early exit if all its categories are hidden
            bool allCatsHidden = true;

            // Check visibility on sublevel cats for model, annotation and analytic cats
            foreach (Category cat in e.Category.SubCategories)
            {
#pragma warning disable IDISP004
                bool hidden = v.GetCategoryHidden(cat.Id);
#pragma warning restore IDISP004

                if (!hidden)
                {
                    allCatsHidden = false;
                    break;
                }
            }

            // If the category has no subcategories the loop never runs, and the instance counts as
            // hidden.
            if (allCatsHidden)
                return true;

            // Without a crop box, check the element and its parent categories
            if (!v.CropBoxActive)
            {
                bool isHidden = e.IsHidden(v);

                if (!isHidden)
                {
                    // Walks up the parent categories and stops at the first one hidden in the
                    // view.
                    for (Category cat = e.Category; cat != null && !isHidden; cat = cat.Parent)
                    {
                        if (cat.get_AllowsVisibilityControl(v))
                            isHidden = !cat.get_Visible(v);
                    }
                }

                return isHidden;
            }

            // Check if 2d plans have been cropped
            if (v.CropBoxActive)
            {
                BoundingBoxXYZ cBox = v.CropBox;
                BoundingBoxXYZ eBox = e.get_BoundingBox(v);
                // The inverse crop transform maps model points into the crop box's own
                // coordinates, in which its Min and Max are given.
                Transform t = v.CropBox.Transform.Inverse;

                // Bring the element's box into the crop box coordinates
                eBox.Max = t.OfPoint(eBox.Max);
                eBox.Min = t.OfPoint(eBox.Min);

                // Reorder the box corners if they are flipped
                if (eBox.Min.X > eBox.Max.X)
                {
                    XYZ min = eBox.Min;
                    // Example: transformed X values of Min 5 and Max 2 become Min 2 and Max 5. Z
                    // is set to 0 because only X and Y are compared.
                    eBox.Min = new XYZ(eBox.Max.X, eBox.Min.Y, 0);
                    eBox.Max = new XYZ(min.X, eBox.Max.Y, 0);
                }

                if (eBox.Min.Y > eBox.Max.Y)
                {
                    XYZ min = eBox.Min;
                    eBox.Min = new XYZ(eBox.Min.X, eBox.Max.Y, 0);
                    eBox.Max = new XYZ(eBox.Max.X, min.Y, 0);
                }

                // Hidden if it's completely outside the crop box
                if (eBox.Min.X > cBox.Max.X || eBox.Max.X < cBox.Min.X ||
                    eBox.Min.Y > cBox.Max.Y || eBox.Max.Y < cBox.Min.Y)
                {
                    // Any overlap with the crop box, even partial, counts as visible.
                    return true;
                }
            }

            // All other cases
            return false;
        }

        /// <summary>
        /// Checks every view-specific element of a valid category against every non-template view
        /// outside the invalid types, and collects those IsHidden reports as hidden in any view.
        /// The work grows as views times elements, so after 30 minutes no new views are started and
        /// a failure is logged; ids found so far are still returned.
        /// </summary>
        public static List<ElementId> GetHiddenElemIds(Document doc)
        {
            IncrementBar("Detecting view-specific elements no longer visible in view", 1);
            List<ElementId> catIds = new List<ElementId>();
            List<ElementId> ids = new List<ElementId>();

            foreach (Category cat in doc.Settings.Categories)
            {
                if (invalidCatTypes.Contains(cat.CategoryType)) continue;
                catIds.Add(cat.Id);
            }

            // Only check elements of the valid categories
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(catIds);
            IEnumerable<View> viewsByType = new FilteredElementCollector(doc).OfClass(typeof(View))
                .WhereElementIsNotElementType().Cast<View>().Where(x => !x.IsTemplate &&
                !invalidViewTypes.Contains(x.ViewType));
            // This collector is enumerated again for each view.
            FilteredElementCollector elems = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType().WherePasses(filter);

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // 1,800,000 ms is the 30 minutes named in the log message.
            const int maxMilisec = 1800000;

            foreach (View v in viewsByType)
            {
                // Don't check once it's passed 30 mins
                if (sw.ElapsedMilliseconds > maxMilisec)
                {
                    fHandler.LogFailure("Aborted the 'Detecting view-specific elements " +
                        "no longer visible in view' process as it has taken over 30 minutes. " +
                        "Please reduce the number of views and/or elements in the model and try again.", null, true);
                    break;
                }

                // Check each view-specific element if it's hidden in the current view
                foreach (Element e in elems)
                {
                    // Only view-specific elements are tested, though the collector holds all
                    // elements of the valid categories.
                    if (!e.ViewSpecific) continue;
                    if (e.IsHidden(v)) ids.Add(e.Id);
                }
            }

            // Remove dupes
            ids = ids.Distinct().ToList();
            return ids;
        }

        /// <summary>
        /// Checks each view-specific import instance in its owner view. In the view types listed in
        /// vTypes, it counts as hidden when it has no bounding box there or when
        /// IsImportInstanceHiddenInView says so. In other views it counts as hidden when IsHidden
        /// is true or its category, or one of its parents, isn't visible. The ids of hidden
        /// instances are returned.
        /// </summary>
        public static List<ElementId> GetInvisibleCadIds(Document localDoc)
        {
            IncrementBar("Detecting 2D CAD files not visible in views", 1);
            List<ElementId> ids = new List<ElementId>();
            FilteredElementCollector c = new FilteredElementCollector(localDoc)
                .OfClass(typeof(ImportInstance)).WhereElementIsNotElementType();

            foreach (ImportInstance e in c)
            {
                // Early exit if it's not a v. specific CAD import
                if (!e.ViewSpecific) continue;

                bool isHidden;

                // Find out if it's really hidden in its owner view
                View ownerV = localDoc.GetElement(e.OwnerViewId) as View;

                // vTypes decides which path is taken: detailed visibility tests here, the simpler
                // category walk otherwise.
                if (vTypes.Contains(ownerV.ViewType))
                {
                    // A null bounding box in the owner view sends the instance straight to
                    // deletion.
                    if (e.get_BoundingBox(ownerV) != null)
                    {
                        isHidden = IsImportInstanceHiddenInView(e, ownerV, localDoc);
                    }
                    else
                    {
                        // Delete if it's too small to show as a border (which also means it's
                        // not visible in revit shaded mode)
                        isHidden = true;
                    }
                }
                else
                {
                    // Catch the imports in other view types, e.g. drafting views
                    isHidden = e.IsHidden(ownerV);

                    if (!isHidden)
                    {
                        Category cat = e.Category;
                        int catCount = 0;

                        // catCount limits the walk to five categories. A get_Visible call that
                        // throws leaves isHidden unchanged, and the walk moves on to the parent.
                        while (cat != null && !isHidden && catCount < 5)
                        {
                            try
                            {
                                isHidden = !cat.get_Visible(ownerV);
                            }
                            catch (Exception)
                            {
                                // Skip
                            }

                            cat = cat.Parent;
                            catCount++;
                        }
                    }
                }

                if (isHidden)
                {
                    ids.Add(e.Id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Returns non-template drafting views, not on the whitelist, that collect no element with
        /// a category. Elements without a category are ignored, so a view holding only such
        /// elements counts as empty.
        /// </summary>
        public static List<ElementId> GetEmptyDraftingViewIds(Document doc)
        {
            IncrementBar("Detecting empty drafting views", 1);

            // Get view name whitelist
            List<string> origViewNames = GetViewNamesToKeep();

            List<ElementId> viewIds = new List<ElementId>();

            foreach (View v in new FilteredElementCollector(doc)
                         .OfClass(typeof(ViewDrafting)).WhereElementIsNotElementType())
            {
                if (v.IsTemplate) continue;

                string vName = v.Name.ToLower().Trim();

                // Ignore if present in view title whitelist
                if (origViewNames.Contains(vName))
                {
                    continue;
                }

                // The view-scoped collector counts only elements that have a category.
                int elemcount = (from Element dElem
                    in new FilteredElementCollector(doc, v.Id)
                    where dElem.Category != null
                    select dElem).Count();

                if (elemcount == 0)
                {
                    viewIds.Add(v.Id);
                }
            }

            return viewIds;
        }

        /// <summary>
        /// Collects the scope box ids referenced by each view's crop scope box parameter and by the
        /// datum scope box parameter of grids, levels and viewers, then returns the scope boxes
        /// outside that set.
        /// </summary>
        public static List<ElementId> GetUnusedScopeboxIds(Document doc)
        {
            IncrementBar("Detecting unused scope boxes.", 1);
            var idIntsInUse = new List<int>();

            // Find the scopeboxes used for cropping views
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View))
                         .WhereElementIsNotElementType())
            {
                Parameter p = v.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                if (p == null) continue;

                ElementId id = p.AsElementId();
                // A parameter set to none holds InvalidElementId and is skipped.
                if (id == ElementId.InvalidElementId) continue;
                idIntsInUse.Add(id.IntegerValue);
            }

            // Find the usage of any scopebox in the grids/levels/sections
            var filterList = new List<ElementFilter>
            {
                new ElementCategoryFilter(BuiltInCategory.OST_Grids),
                new ElementCategoryFilter(BuiltInCategory.OST_Levels),
                new ElementCategoryFilter(BuiltInCategory.OST_Viewers)
            };
            // Grids, levels and viewers are collected through one OR filter, and elements without
            // the parameter are skipped.
            LogicalOrFilter catFilter = new LogicalOrFilter(filterList);

            foreach (Element e in new FilteredElementCollector(doc)
                         .WherePasses(catFilter))
            {
                Parameter p = e.get_Parameter(BuiltInParameter.DATUM_VOLUME_OF_INTEREST);
                if (p == null) continue;

                ElementId id = p.AsElementId();
                if (id == ElementId.InvalidElementId) continue;
                idIntsInUse.Add(id.IntegerValue);
            }

            // Return the unused Scopeboxes
            var idsToRemove = new List<ElementId>();

            foreach (Element e in new FilteredElementCollector(doc).OfCategory(
                         BuiltInCategory.OST_VolumeOfInterest).WhereElementIsNotElementType())
            {
                if (!idIntsInUse.Contains(e.Id.IntegerValue))
                {
                    idsToRemove.Add(e.Id);
                }
            }

            return idsToRemove;
        }

        /// <summary>
        /// Moves the bar once for the stage, then deletes through SafeDelete with a transaction
        /// named from the caption by replacing 'Deleting' with 'Delete'; for example 'Deleting
        /// views' becomes 'Delete views'.
        /// </summary>
        public static List<ResultItem> DeleteObsolete(Document doc, List<ElementId> ids, string caption, MainViewModel config)
        {
            IncrementBar(caption, 1);
            return SafeDelete(doc, ids, caption.Replace("Deleting", "Delete"), config);
        }

        /// <summary>
        /// Uses the same unplaced test as the space version: no location and an area of exactly 0.
        /// </summary>
        public static List<ElementId> GetUnplacedRoomIds(Document localDoc)
        {
            IncrementBar("Detecting unplaced rooms", 1);
            var bundleIds = new List<ElementId>(); // Container for elements to delete

            foreach (Room r in new FilteredElementCollector(localDoc).OfCategory(
                         BuiltInCategory.OST_Rooms))
            {
                if (r.Location == null && r.get_Parameter(BuiltInParameter.ROOM_AREA).AsDouble() == 0)
                {
                    bundleIds.Add(r.Id); // Add to find and replace removal list
                }
            }

            return bundleIds;
        }

        /// <summary>
        /// The area version of the unplaced test, limited to non-type elements of the areas
        /// category.
        /// </summary>
        public static List<ElementId> GetUnplacedAreaIds(Document localDoc)
        {
            IncrementBar("Detecting unplaced areas", 1);
            var bundleIds = new List<ElementId>(); // Container for elements to delete

            foreach (Area a in new FilteredElementCollector(localDoc).OfCategory(
                         BuiltInCategory.OST_Areas).WhereElementIsNotElementType())
            {
                if (a.Location == null && a.get_Parameter(BuiltInParameter.ROOM_AREA).AsDouble() == 0)
                {
                    bundleIds.Add(a.Id); // Add to find and replace removal list
                }
            }

            return bundleIds;
        }

        #endregion
    }
}

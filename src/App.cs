/*
 * Registers a Revit ribbon button whose command, EntryCommand, opens the add-in's main window, and
 * keeps the state that all windows share in static fields. OnStartup must run first: it builds
 * rUtils, the utility object that every other member reads, and creates the string event handler.
 * Each time the button is pressed, Execute records the current application and document in rUtils,
 * rejects a Revit version the add-in was not built for, and runs the licence flow when the status
 * is neither Ok nor Free. Only then does ShowForm open MainWindow. GrantAccess opens the window
 * through the same path after a licence is borrowed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RvDeepClean.Components;
using RvDeepClean.DataModels;
using RvDeepClean.Windows;
using RvUtils;
using RvUtils.Components;

namespace RvDeepClean
{
    class App : IExternalApplication
    {
        /// <summary>
        /// Created lazily by ShowForm the first time the window opens, so settings persist between
        /// openings in a session; importing settings replaces the whole object.
        /// </summary>
        public static AppData aData;

        /// <summary>
        /// The value -1 means no tab has been remembered yet; MainWindow stores the selected tab on
        /// closing and restores it when it loads.
        /// </summary>
        public static int uiTabIndex = -1;

        public static MainWindow _mMyForm = null;

        /// <summary>
        /// This is true only while MainWindow is importing a settings file.
        /// </summary>
        public static bool LoadingSettings = false;

        /// <summary>
        /// This stays null until OnStartup has run, and every other member dereferences it.
        /// </summary>
        public static RvbUtils rUtils;

        /// <summary>
        /// MainWindow raises this with the argument "Purge", so the purge runs outside the window's
        /// click handler.
        /// </summary>
        public static EventHandlerWithStringArg stringEventHandler;


        public Result OnStartup(UIControlledApplication uiControlledApp)
        {
            string rvtAddInPath = Assembly.GetExecutingAssembly().Location;
            string executingAssemblyName = Path.GetFileNameWithoutExtension(rvtAddInPath);
            // Execute compares this string exactly with Revit's trimmed VersionNumber.
            string intendedVersion = Utils.GetIntendedRevitVersion(Assembly.GetExecutingAssembly());
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            const string SUBS_URL = "https://vendor.example/rv-deepclean-buy-now/";
            const string STORE_URL = "https://vendor.example/rv-deepclean-download-now/";
            rUtils = new RvbUtils(intendedVersion, executingAssemblyName, v, SUBS_URL, STORE_URL);
            rUtils.uiControlledApp = uiControlledApp;
            rUtils.controlledApp = uiControlledApp.ControlledApplication;
            // The handle is cached so MainWindow's Window_Closed can bring Revit back to the
            // foreground.
            rUtils.revitWindowHandle = rUtils.Utils.GetRevitHandle();
            rUtils.Utils.OnStartUp();

            stringEventHandler = new EventHandlerWithStringArg();

            RibbonPanel panel = rUtils.Utils.GetRibbonPanel(uiControlledApp);
            // The last argument must be the namespace-qualified name of EntryCommand; if that
            // class is renamed or moved, the button no longer runs it.
            PushButtonData button = new PushButtonData("RV DeepClean", "RV DeepClean", rvtAddInPath, "RvDeepClean.EntryCommand");
            PushButton pb = panel.AddItem(button) as PushButton;
            pb.ToolTip = "Purge Unused families in this model, including their nested components at any nesting level.";
            // These pack URIs point to images embedded in the RvDeepClean assembly: the 32 px
            // image becomes LargeImage and the 16 px image becomes Image.
            Uri uriImage = new Uri("pack://application:,,,/RvDeepClean;component/Images/RvDeepClean32.png");
            pb.LargeImage = new BitmapImage(uriImage);
            uriImage = new Uri("pack://application:,,,/RvDeepClean;component/Images/RvDeepClean16.png");
            pb.Image = new BitmapImage(uriImage);
            ContextualHelp ch = new ContextualHelp(ContextualHelpType.Url, "https://vendor.example/revit-plugins/");
            pb.SetContextualHelp(ch);

            return Result.Succeeded;
        }
        public Result OnShutdown(UIControlledApplication application)
        {
            rUtils.Utils.OnShutdown();

            return Result.Succeeded;
        }
        /// <summary>
        /// Document references are refreshed from the UIApplication passed in on every call,
        /// because the active document can change between openings. The link list is reloaded so
        /// the links dialog shows the current model's links.
        /// </summary>
        public static void ShowForm(UIApplication uiapp)
        {
            rUtils.doc = uiapp.ActiveUIDocument.Document;
            rUtils.app = uiapp.Application;

            if (App.aData == null) App.aData = new AppData();
            App.aData.RvtLinksVM.UpdateLinks();

            rUtils.PresentForm(new MainWindow(), false);
        }
        /// <summary>
        /// Marks the licence as borrowed and logs the subscription id, then opens the window. Any
        /// exception is shown with its message in a box instead of propagating to the caller.
        /// </summary>
        public static void GrantAccess(string subscr_id)
        {
            App.rUtils.licBorrowed = true;
            App.rUtils.subscrId = subscr_id;
            App.rUtils.Utils.LogSubscrId(subscr_id);
            App.rUtils.Utils.LogBorrowedLicence();

            try
            {
                // This relies on rUtils.uiApp having been stored by a previous
                // EntryCommand.Execute.
                ShowForm(App.rUtils.uiApp);
            }
            catch (Exception e)
            {
                MessageBox.Show($"An error occurred. Please try again now. " +
                $"If the problem persists,  please contact support@vendor.example" +
                $"{Environment.NewLine}{Environment.NewLine}Error Detail:{(Environment.NewLine + e.Message)}" );
            }
        }
    }

    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any model change must
    /// start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EntryCommand : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            // These are stored before any check so that GrantAccess and ShowForm can reach the
            // current application and document later.
            App.rUtils.uiApp = uiApp;
            App.rUtils.app = uiApp.Application;
            App.rUtils.doc = uiApp.ActiveUIDocument.Document;
            App.rUtils.uiDoc = new UIDocument(App.rUtils.doc);

            // An add-in built for a different Revit year fails this comparison, and the command
            // returns Cancelled without showing the window.
            if (App.rUtils.intendedVersion != App.rUtils.app.VersionNumber.Trim())
            {
                TaskDialog.Show("Wrong Version", "Please make sure this add-in version matches your Revit version.");
                return Result.Cancelled;
            }

            // The licence flow may change licStatus, so the next check reads it again instead of
            // using an else.
            if (App.rUtils.licStatus != LicCheckResult.Ok && App.rUtils.licStatus != LicCheckResult.Free)
            {
                App.rUtils.EntryCommand();
            }

            if (App.rUtils.licStatus == LicCheckResult.Ok || App.rUtils.licStatus == LicCheckResult.Free)
            {
                App.ShowForm(uiApp);
            }

            // Succeeded is returned even when the licence status kept the window from opening.
            return Result.Succeeded;
        }
    }
}

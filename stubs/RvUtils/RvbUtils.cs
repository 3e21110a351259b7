// Stand-in for the maker's shared library RvUtils, which no registry here serves. Written from
// the add-in's calls; the licence server is not rebuilt: EntryCommand always refuses.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RvUtils.Components;
using RvUtils.DataModels;
using RvUtils.Windows;

namespace RvUtils
{
    public enum LicCheckResult { NotChecked, Ok, Free, Refused }

    public enum ResultState { Processing, Terminated, Modified }

    /// <summary>The state that one add-in shares between its command, windows and run.</summary>
    public class RvbUtils
    {
        private static readonly Dictionary<string, Rect> placements = new Dictionary<string, Rect>();

        public static ProgressWindow progressWindow;

        public RvbUtils(string intendedVersion, string productFamily, Version version, string subsUrl, string storeUrl)
        {
            this.intendedVersion = intendedVersion;
            this.productFamily = productFamily;
            this.version = version;
            this.subsUrl = subsUrl;
            rvAppsUrl = new Uri(storeUrl).GetLeftPart(UriPartial.Authority);
            Utils = new Utils(productFamily);
        }

        public readonly string intendedVersion;
        public readonly string productFamily;
        public readonly Version version;
        public readonly string subsUrl;
        public readonly string rvAppsUrl;
        public Utils Utils { get; }
        public LicCheckResult licStatus = LicCheckResult.NotChecked;
        public bool licBorrowed;
        public string subscrId;
        public UIControlledApplication uiControlledApp;
        public Autodesk.Revit.ApplicationServices.ControlledApplication controlledApp;
        public IntPtr revitWindowHandle;
        public UIApplication uiApp;
        public UIDocument uiDoc;
        public Autodesk.Revit.ApplicationServices.Application app;
        public Document doc;
        public ResultState resultState;
        public List<ResultItem> result = new List<ResultItem>();

        /// <summary>Stands in for the licence server, which can't be reached: it always refuses.</summary>
        public void EntryCommand()
        {
            licStatus = LicCheckResult.Refused;
            TaskDialog.Show(productFamily, $"No licence could be confirmed for this computer. Subscribe at {subsUrl}");
        }

        /// <summary>Shows the window above Revit's, as a dialog when modal.</summary>
        public void PresentForm(Window form, bool modal)
        {
            new WindowInteropHelper(form).Owner = revitWindowHandle;
            if (modal) form.ShowDialog();
            else form.Show();
        }

        public void CreateProgressForm(string caption, string status)
        {
            progressWindow = new ProgressWindow(caption ?? productFamily, status ?? "Starting...");
        }

        public void SaveWindow(Window w) => placements[w.GetType().FullName] = new Rect(w.Left, w.Top, w.Width, w.Height);

        public void LoadWindow(Window w)
        {
            if (!placements.TryGetValue(w.GetType().FullName, out Rect r)) return;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = r.Left;
            w.Top = r.Top;
            w.Width = r.Width;
            w.Height = r.Height;
        }
    }
}

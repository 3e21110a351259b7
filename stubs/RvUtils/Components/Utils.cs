// Stand-in for the maker's shared library RvUtils (see RvbUtils.cs).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RvUtils.Components
{
    public class Utils
    {
        private readonly string productFamily;
        private readonly string logFile;

        public Utils(string productFamily)
        {
            this.productFamily = productFamily;
            logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), productFamily, "usage.log");
        }

        /// <summary>The major version of the Revit API that the add-in was built against.</summary>
        public static string GetIntendedRevitVersion(Assembly addIn) =>
            addIn.GetReferencedAssemblies().First(a => a.Name == "RevitAPI").Version.Major.ToString();

        /// <summary>"ModelGroups" and "model groups" both become "Model groups".</summary>
        public static string PascalToSentenceCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            string words = Regex.Replace(text.Trim(), "(?<=[a-z0-9])(?=[A-Z])", " ").ToLower();
            return char.ToUpper(words[0]) + words.Substring(1);
        }

        /// <summary>A link is named by its type, which is the linked file's name.</summary>
        public static string LinkName(RevitLinkInstance link) => link.Document.GetElement(link.GetTypeId())?.Name ?? link.Name;

        /// <summary>Lets the dispatcher of this thread handle the input waiting for it.</summary>
        public static void DoEvents() =>
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));

        public IntPtr GetRevitHandle() => Process.GetCurrentProcess().MainWindowHandle;

        public RibbonPanel GetRibbonPanel(UIControlledApplication uiControlledApp) =>
            uiControlledApp.GetRibbonPanels().FirstOrDefault(p => p.Name == productFamily) ??
            uiControlledApp.CreateRibbonPanel(productFamily);

        public void OnStartUp() => Log("Started");

        public void OnShutdown() => Log("Shut down");

        public void LogSubscrId(string subscrId) => Log($"Subscription {subscrId}");

        public void LogBorrowedLicence() => Log("Licence borrowed");

        private void Log(string line)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            File.AppendAllText(logFile, $"{DateTime.Now:s} {line}{Environment.NewLine}");
        }
    }
}

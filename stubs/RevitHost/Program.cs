// A short host example that does Revit's part, on the Revit stand-in: it reads an add-in
// manifest, loads and starts the add-in, clicks the button that the add-in put on its ribbon
// panel on a small document, runs the external events raised meanwhile and shuts the add-in down.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                Run(args.Length > 0 ? args[0] : "RvDeepClean.addin");
                return 0;
            }
            catch (Exception e)
            {
                Exception cause = e is TargetInvocationException ? e.InnerException : e;
                Console.WriteLine($"Stopped: {cause.GetType().Name}: {cause.Message}");
                return 1;
            }
        }

        private static void Step(string text) => Console.WriteLine($"[host] {text}");

        // Each stage is a method of its own, so a stage that can't load stops only there.
        private static void Run(string manifestPath)
        {
            string manifest = Path.GetFullPath(manifestPath);
            Step($"Reading the manifest {manifest}");
            XElement addIn = XDocument.Load(manifest).Root.Elements("AddIn").First(a => (string)a.Attribute("Type") == "Application");
            string assemblyPath = Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly"));
            string className = (string)addIn.Element("FullClassName");

            Step($"Loading {assemblyPath} and creating {className}");
            var addInApp = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance(className);
            var uiControlledApp = new UIControlledApplication();
            Step("Calling OnStartup");
            Step($"OnStartup returned {addInApp.OnStartup(uiControlledApp)}");

            var uiApp = new UIApplication(new Application());
            ClickButton(uiControlledApp, uiApp);

            Step("Running the raised external events");
            foreach (string name in ExternalEvent.RunRaised(uiApp)) Step($"Ran {name}");
            uiApp.ActiveUIDocument.Document.Recorded.ForEach(r => Step($"Document: {r}"));

            Step("Calling OnShutdown");
            Step($"OnShutdown returned {addInApp.OnShutdown(uiControlledApp)}");
        }

        private static void ClickButton(UIControlledApplication uiControlledApp, UIApplication uiApp)
        {
            PushButton button = uiControlledApp.GetRibbonPanels().SelectMany(p => p.GetItems()).OfType<PushButton>().First();
            Step($"Clicking the ribbon button {button.Name}: creating {button.ClassName} from {button.AssemblyName}");
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);

            Document doc = BuildDocument(uiApp.Application);
            uiApp.ActiveUIDocument = new UIDocument(doc);
            string message = "";
            Step($"Execute returned {command.Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet())}");
        }

        /// <summary>A few views, a sheet holding one of them, and a Revit link.</summary>
        private static Document BuildDocument(Application app)
        {
            var doc = new Document(app) { PathName = Path.Combine(Path.GetTempPath(), "Sample.rvt") };
            View plan = doc.Add(new View(ViewType.FloorPlan) { Name = "Level 1" });
            doc.Add(new View(ViewType.Section) { Name = "Section 1" });
            doc.Add(new View(ViewType.ThreeD) { Name = "3D View 1" });
            doc.Add(new ViewSheet { Name = "Plans", SheetNumber = "A101" }).PlaceView(plan);
            RevitLinkType linkType = doc.Add(new RevitLinkType { Name = "Structure.rvt" });
            doc.Add(new RevitLinkInstance()).SetParameter(BuiltInParameter.ELEM_TYPE_PARAM, linkType.Id);
            doc.ActiveView = plan;
            Step($"Built {doc.PathName}: {new FilteredElementCollector(doc).ToElements().Count} elements");
            return doc;
        }
    }
}

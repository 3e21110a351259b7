/*
 * Maps a string command to an action against the active Revit document, passing that document, its
 * application and the UI application on to Methods.DeepClean.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RvUtils.Components;


namespace RvDeepClean.Components
{
    public class EventHandlerWithStringArg : RevitEventWrapper<string>
    {
        public override void Execute(UIApplication uiApp, string args)
        {
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;

            // The match is exact and case-sensitive, so any other string, or null, does nothing.
            if (args == "Purge")
                Methods.DeepClean(doc, app, uiApp);

        }
    }
}

// Stand-in for Revit's user interface API (RevitAPIUI.dll), part of the host program that no
// registry here serves. The ribbon only records what the add-in puts on it, a task dialog is
// written to the console, and raised external events wait until the host runs them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// This is always zero here; Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
    }

    public class UIDocument
    {
        private readonly List<ElementId> openViewIds = new List<ElementId>();

        public UIDocument(Document document)
        {
            Document = document;
            if (document.ActiveView != null) openViewIds.Add(document.ActiveView.Id);
        }

        public Document Document { get; }

        /// <summary>Activating a view opens it.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                Document.ActiveView = value;
                if (!openViewIds.Contains(value.Id)) openViewIds.Add(value.Id);
            }
        }

        public IList<UIView> GetOpenUIViews() => openViewIds.Select(id => new UIView(id)).ToList();
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        /// <summary>
        /// Nothing in this stub raises this event; Revit raises it before it shows a dialog box.
        /// </summary>
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => panels.ToList();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Any item data other than PushButtonData throws InvalidCastException here, where
            // Revit also adds other kinds of item; the data's Text is not carried over to the
            // button.
            var data = (PushButtonData)itemData;
            var button = new PushButton(data.Name, data.AssemblyName, data.ClassName);
            items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        private ContextualHelp help;

        internal PushButton(string name, string assemblyName, string className) : base(name)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => help = contextualHelp;
    }

    public enum ContextualHelpType { Url }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public enum TaskDialogResult { None, Ok, Close }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            // This always returns Close without waiting; Revit returns the button the user chose.
            return TaskDialogResult.Close;
        }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// Revit's enum also has Denied and TimedOut, which this stub never gives.
    /// </summary>
    public enum ExternalEventRequest { Accepted, Pending }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (raised.Contains(this)) return ExternalEventRequest.Pending;
            raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>Stand-in for the host's idle loop: runs each raised event's handler once and
        /// returns their names.</summary>
        public static IList<string> RunRaised(UIApplication app)
        {
            var names = new List<string>();
            while (raised.Any())
            {
                ExternalEvent e = raised[0];
                raised.RemoveAt(0);
                names.Add(e.handler.GetName());
                e.handler.Execute(app);
            }
            return names;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        /// <summary>Stand-in: the result a handler gave in place of the user's answer.</summary>
        public int? OverriddenResult { get; private set; }

        public bool OverrideResult(int resultCode)
        {
            OverriddenResult = resultCode;
            return true;
        }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string message) { Message = message; }
        public string Message { get; }
    }
}

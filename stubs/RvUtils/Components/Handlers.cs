// Stand-in for the maker's shared library RvUtils (see RvbUtils.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace RvUtils.Components
{
    /// <summary>Acts on the failures of each commit during a run and keeps a log of them.</summary>
    public class FailureHandler
    {
        private readonly bool dismissWarnings;
        private readonly bool dismissErrors;
        private readonly int maxErrorCount;
        private readonly bool allowDeletion;
        private readonly List<string> log = new List<string>();
        private int errorCount;

        public FailureHandler(bool dismissWarnings, bool dismissErrors, int maxErrorCount, bool allowDeletion)
        {
            this.dismissWarnings = dismissWarnings;
            this.dismissErrors = dismissErrors;
            this.maxErrorCount = maxErrorCount;
            this.allowDeletion = allowDeletion;
        }

        public bool hasFailures { get; private set; }

        /// <summary>Warnings are dismissed when asked; errors only when asked and while no more
        /// than maxErrorCount have been, deleting their elements where deletion is allowed.</summary>
        public void DismissFailures(object sender, FailuresProcessingEventArgs e)
        {
            FailuresAccessor accessor = e.GetFailuresAccessor();
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                LogFailure(failure.GetDescriptionText(), failure.GetFailingElementIds(), true);
                if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    if (dismissWarnings) accessor.DeleteWarning(failure);
                }
                else if (dismissErrors && ++errorCount <= maxErrorCount)
                {
                    if (allowDeletion) accessor.DeleteElements(failure.GetFailingElementIds().ToList());
                    accessor.ResolveFailure(failure);
                }
            }
        }

        public void LogFailure(string message, ICollection<ElementId> elementIds, bool isFailure)
        {
            log.Add(elementIds == null || !elementIds.Any() ? message : $"{message} (IDs {string.Join(", ", elementIds)})");
            if (isFailure) hasFailures = true;
        }

        public void ShowLogIfHasFailure()
        {
            if (log.Any()) TaskDialog.Show("Warnings and errors", string.Join(Environment.NewLine, log));
        }
    }

    /// <summary>Runs Execute with the argument given to Raise, in Revit's API context.</summary>
    public abstract class RevitEventWrapper<T> : IExternalEventHandler
    {
        private readonly ExternalEvent revitEvent;
        private T args;

        protected RevitEventWrapper()
        {
            revitEvent = ExternalEvent.Create(this);
        }

        public void Raise(T arg)
        {
            args = arg;
            revitEvent.Raise();
        }

        public void Execute(UIApplication app) => Execute(app, args);

        public string GetName() => GetType().Name;

        public abstract void Execute(UIApplication app, T args);
    }

    public static class XmlHandler
    {
        public static void Save(string file, object data)
        {
            using (var writer = new StreamWriter(file)) new XmlSerializer(data.GetType()).Serialize(writer, data);
        }

        /// <summary>Null when the file isn't settings whose AppName is the product family.</summary>
        public static T Load<T>(string file, string productFamily) where T : class
        {
            try
            {
                if (XDocument.Load(file).Root?.Element("AppName")?.Value != productFamily) return null;
                using (var reader = new StreamReader(file)) return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (Exception e) when (e is XmlException || e is InvalidOperationException)
            {
                return null;
            }
        }
    }

    public static class Cloning
    {
        public static T DeepClone<T>(this T source)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }

    public static class LibUser32
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}

namespace RvUtils.DataModels
{
    public class ResultItem
    {
        public string Category { get; set; }
        public string Name { get; set; }
        public int Id { get; set; }
        public string Result { get; set; }
    }
}

namespace RvUtils.Engine
{
    public static class Convert
    {
        /// <summary>Each run of one repeated character becomes one: "???" becomes "?".</summary>
        public static string RemoveDuplicates(string text) =>
            text == null ? null : System.Text.RegularExpressions.Regex.Replace(text, "(.)\\1+", "$1",
                System.Text.RegularExpressions.RegexOptions.Singleline);
    }
}

namespace RvUtils.ViewModels
{
    public abstract class ViewModelBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}

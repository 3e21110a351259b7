// Stand-in for Revit's API: failures, their processing and the Performance Adviser (see Document.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's enum also has DocumentCorruption, which this stub leaves out.
    /// </summary>
    public enum FailureSeverity { None, Warning, Error }

    public class FailureMessage
    {
        private readonly FailureSeverity severity;
        private readonly string description;
        private readonly List<ElementId> failingIds = new List<ElementId>();

        public FailureMessage(FailureSeverity severity, string description)
        {
            this.severity = severity;
            this.description = description;
        }

        public FailureSeverity GetSeverity() => severity;
        public string GetDescriptionText() => description;
        public ICollection<ElementId> GetFailingElements() => failingIds.ToList();

        public FailureMessage SetFailingElements(ICollection<ElementId> idsToReport)
        {
            failingIds.AddRange(idsToReport);
            return this;
        }
    }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }
        internal FailureMessage Message { get; }
        public FailureSeverity GetSeverity() => Message.GetSeverity();
        public string GetDescriptionText() => Message.GetDescriptionText();
        public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
    }

    /// <summary>The pending failures of a transaction being committed.</summary>
    public class FailuresAccessor
    {
        private readonly Document document;
        internal readonly List<FailureMessage> handled = new List<FailureMessage>();

        internal FailuresAccessor(Document document) { this.document = document; }

        public IList<FailureMessageAccessor> GetFailureMessages() =>
            document.pending.Except(handled).Select(m => new FailureMessageAccessor(m)).ToList();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new InvalidOperationException("Only a warning can be deleted.");
            handled.Add(failure.Message);
        }

        /// <summary>
        /// This only marks the failure as handled; Revit also applies the failure's current
        /// resolution to the document.
        /// </summary>
        public void ResolveFailure(FailureMessageAccessor failure) => handled.Add(failure.Message);

        public void DeleteElements(IList<ElementId> idsToDelete)
        {
            foreach (ElementId id in idsToDelete.Where(id => document.GetElement(id) != null)) document.Delete(id);
        }
    }

    public class PerformanceAdviserRuleId
    {
        public PerformanceAdviserRuleId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    /// <summary>Runs the rules added to it; what a rule finds in a document is what was put into
    /// that document's RuleFailures.</summary>
    public class PerformanceAdviser
    {
        private static readonly PerformanceAdviser adviser = new PerformanceAdviser();
        private readonly List<PerformanceAdviserRuleId> rules = new List<PerformanceAdviserRuleId>();

        public static PerformanceAdviser GetPerformanceAdviser() => adviser;

        public void AddRule(PerformanceAdviserRuleId id)
        {
            // A rule id that was already added is ignored here, and no rule object is taken;
            // Revit's AddRule also takes the rule and throws for an id that is already registered.
            if (!rules.Any(r => r.Guid == id.Guid)) rules.Add(id);
        }

        public IList<PerformanceAdviserRuleId> GetAllRuleIds() => rules.ToList();

        /// <summary>
        /// Each message's text here is the rule's GUID string, not a description that a rule would
        /// post in Revit.
        /// </summary>
        public IList<FailureMessage> ExecuteRules(Document document, IList<PerformanceAdviserRuleId> rulesToExecute) =>
            rulesToExecute
                .Where(r => document.RuleFailures.TryGetValue(r.Guid, out var ids) && ids.Any())
                .Select(r => new FailureMessage(FailureSeverity.Warning, r.Guid.ToString())
                    .SetFailingElements(document.RuleFailures[r.Guid]))
                .ToList();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor accessor;
        internal FailuresProcessingEventArgs(FailuresAccessor accessor) { this.accessor = accessor; }
        public FailuresAccessor GetFailuresAccessor() => accessor;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        public DB.ModelCurve NewModelCurve(DB.Curve geometryCurve, DB.SketchPlane sketchPlane)
        {
            // The sketchPlane argument is ignored here; Revit puts the curve on that plane and
            // throws when the curve does not lie in it.
            document.CheckModifiable();
            var curve = geometryCurve is DB.Line ? new DB.ModelLine() : new DB.ModelCurve();
            curve.Geometry.Add(geometryCurve);
            return document.Add(curve);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>The major version of this API, as Revit gives it.</summary>
        public string VersionNumber { get; set; } = typeof(Application).Assembly.GetName().Version.Major.ToString();

        public event EventHandler<DB.Events.FailuresProcessingEventArgs> FailuresProcessing;

        internal void OnFailuresProcessing(DB.Events.FailuresProcessingEventArgs e) => FailuresProcessing?.Invoke(this, e);
    }

    public class ControlledApplication { }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }

    public class RoomTag : SpatialElementTag
    {
        public LinkElementId TaggedRoomId { get; set; }
    }

    public class TopographySurface : Element
    {
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement { }
    public class SpaceTag : SpatialElementTag
    {
        /// <summary>Stand-in: null when the space is in a link that isn't loaded.</summary>
        public Space Space { get; set; }
    }
}

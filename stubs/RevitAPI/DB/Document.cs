// Stand-in for Revit's API (RevitAPI.dll), the host CAD program that no registry here serves.
// A document holds its elements in memory and the add-in's calls work on them plainly; Revit's
// own analyses are not rebuilt: what the host would compute is what was put into the document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private SortedDictionary<int, Element> elements = new SortedDictionary<int, Element>();
        private int nextId = 1;
        internal Transaction openTransaction;
        internal readonly List<FailureMessage> pending = new List<FailureMessage>();
        internal readonly List<FailureMessage> warnings = new List<FailureMessage>();
        internal readonly List<Workset> worksets = new List<Workset>();

        /// <summary>
        /// Revit's Document has no public constructor; documents come from the application's open
        /// and new calls.
        /// </summary>
        public Document(Application application = null)
        {
            Application = application ?? new Application();
            Settings = new Settings(this);
            Create = new Creation.Document(this);
        }

        public Application Application { get; }
        public Settings Settings { get; }
        public Creation.Document Create { get; }
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public string PathName { get; set; } = "";
        public bool IsWorkshared { get; set; }
        public View ActiveView { get; set; }

        /// <summary>Stand-in: the saves and syncs made on this document, in order.</summary>
        public List<string> Recorded { get; } = new List<string>();

        /// <summary>Stand-in: the elements that each Performance Adviser rule finds here.</summary>
        public Dictionary<Guid, ICollection<ElementId>> RuleFailures { get; } = new Dictionary<Guid, ICollection<ElementId>>();

        /// <summary>Stand-in: puts an element into the document and gives it the next id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = NewId();
            element.Document = this;
            elements[element.Id.IntegerValue] = element;
            return element;
        }

        internal ElementId NewId() => new ElementId(nextId++);

        internal IEnumerable<Element> Elements => elements.Values;

        public Element GetElement(ElementId id) =>
            id != null && elements.TryGetValue(id.IntegerValue, out Element e) ? e : null;

        /// <summary>Deletes the element and those that depend on it: its instances, the elements
        /// that its view owns and its dependent views.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            CheckModifiable();
            if (GetElement(elementId) == null) throw new ArgumentException($"Element {elementId} is not in the document.");
            if (elementId == ActiveView?.Id) throw new InvalidOperationException("The active view can't be deleted.");
            var deleted = new List<ElementId>();
            Remove(elementId, deleted);
            return deleted;
        }

        private void Remove(ElementId id, List<ElementId> deleted)
        {
            if (!elements.Remove(id.IntegerValue)) return;
            deleted.Add(id);
            foreach (Element d in DependentsOf(id).ToList()) Remove(d.Id, deleted);
        }

        internal IEnumerable<Element> DependentsOf(ElementId id) => elements.Values.Where(e =>
            e.OwnerViewId == id || e.GetTypeId() == id || (e is View v && v.PrimaryViewId == id));

        public void PostFailure(FailureMessage message)
        {
            CheckModifiable();
            pending.Add(message);
        }

        public IList<FailureMessage> GetWarnings() => warnings.ToList();

        public WorksetTable GetWorksetTable() => new WorksetTable(this);

        /// <summary>
        /// This stub only records the call and writes nothing, unlike Revit, which saves the model
        /// to its file.
        /// </summary>
        public void Save() => Recorded.Add($"Save {PathName}");

        public void SaveAs(string filepath) => SaveAs(filepath, new SaveAsOptions());

        /// <summary>
        /// This stub writes no file and reads only the save-as-central option, unlike Revit, which
        /// saves the model and throws when the file already exists unless OverwriteExistingFile is
        /// set.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            PathName = filepath;
            Recorded.Add($"SaveAs {filepath}" + (options.WorksharingOptions?.SaveAsCentral == true ? " as central" : ""));
        }

        /// <summary>
        /// Both option sets are ignored and the call is only recorded, unlike Revit, which saves to
        /// the central model and relinquishes as the options say.
        /// </summary>
        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions syncOptions)
        {
            if (!IsWorkshared) throw new InvalidOperationException("The document is not workshared.");
            Recorded.Add("Synchronize with central");
        }

        internal void CheckModifiable()
        {
            if (openTransaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
        }

        internal SortedDictionary<int, Element> Snapshot() => new SortedDictionary<int, Element>(elements);

        internal void Restore(SortedDictionary<int, Element> snapshot) => elements = snapshot;
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

    public class Transaction : IDisposable
    {
        private readonly Document doc;
        private SortedDictionary<int, Element> snapshot;

        public Transaction(Document document, string name)
        {
            doc = document;
        }

        public TransactionStatus Start()
        {
            if (doc.openTransaction != null) throw new InvalidOperationException("A transaction is already open.");
            doc.openTransaction = this;
            snapshot = doc.Snapshot();
            return TransactionStatus.Started;
        }

        /// <summary>Raises FailuresProcessing with the pending failures. The warnings left are
        /// kept in the document; an error left rolls the transaction back.</summary>
        public TransactionStatus Commit()
        {
            var accessor = new FailuresAccessor(doc);
            if (doc.pending.Any()) doc.Application.OnFailuresProcessing(new FailuresProcessingEventArgs(accessor));
            List<FailureMessage> left = doc.pending.Except(accessor.handled).ToList();
            if (left.Any(f => f.GetSeverity() == FailureSeverity.Error)) return RollBack();
            doc.warnings.AddRange(left);
            doc.pending.Clear();
            doc.openTransaction = null;
            return TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            doc.Restore(snapshot);
            doc.pending.Clear();
            doc.openTransaction = null;
            return TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (doc.openTransaction == this) RollBack();
        }
    }

    /// <summary>
    /// Every member is empty here, so the group tracks no transactions and Assimilate merges
    /// nothing. In Revit, Assimilate joins the group's transactions into one undo step, and
    /// disposing a group that is still open rolls it back.
    /// </summary>
    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name) { }

        public TransactionStatus Start() => TransactionStatus.Started;

        public TransactionStatus Assimilate() => TransactionStatus.Committed;

        public void Dispose() { }
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> items;

        public FilteredElementCollector(Document document)
        {
            items = document.Elements;
        }

        /// <summary>A view's elements: those it owns and, if it shows the model, the model elements.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // Visibility is not checked here: hidden elements, hidden categories, the crop and
            // filters are all ignored. Revit gives only what is visible in the view.
            bool showsModel = (document.GetElement(viewId) as View)?.ShowsModel == true;
            items = document.Elements.Where(e => e.OwnerViewId == viewId ||
                (showsModel && !e.ViewSpecific && e.Category?.CategoryType == CategoryType.Model));
        }

        private FilteredElementCollector Where(Func<Element, bool> test)
        {
            items = items.Where(test);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) => Where(e => !ids.Contains(e.Id));
        public ICollection<ElementId> ToElementIds() => items.Select(e => e.Id).ToList();
        public IList<Element> ToElements() => items.ToList();
        public Element FirstElement() => items.FirstOrDefault();
        public IEnumerator<Element> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        public override bool PassesFilter(Element element) => type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly int categoryId;
        private readonly bool inverted;

        public ElementCategoryFilter(BuiltInCategory category, bool inverted = false)
        {
            categoryId = (int)category;
            this.inverted = inverted;
        }

        public override bool PassesFilter(Element element) => (element.Category?.Id.IntegerValue == categoryId) != inverted;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly ICollection<ElementId> categoryIds;
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { this.categoryIds = categoryIds; }
        public override bool PassesFilter(Element element) => element.Category != null && categoryIds.Contains(element.Category.Id);
    }

    public class ElementWorksetFilter : ElementFilter
    {
        private readonly WorksetId worksetId;
        public ElementWorksetFilter(WorksetId worksetId) { this.worksetId = worksetId; }
        public override bool PassesFilter(Element element) => element.WorksetId.IntegerValue == worksetId.IntegerValue;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly IList<ElementFilter> filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters; }
        public override bool PassesFilter(Element element) => filters.Any(f => f.PassesFilter(element));
    }

    public class ElementId : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public ElementId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public bool Equals(ElementId other) => other is object && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) : this(ElementId.InvalidElementId, hostElementId) { }

        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId)
        {
            LinkInstanceId = linkInstanceId;
            LinkedElementId = linkedElementId;
        }

        public ElementId LinkInstanceId { get; }
        public ElementId LinkedElementId { get; }
    }

    /// <summary>
    /// This class is empty here, while Revit's ElementSet holds elements and can be added to and
    /// iterated.
    /// </summary>
    public class ElementSet { }
}

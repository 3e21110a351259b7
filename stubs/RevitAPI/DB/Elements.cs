// Stand-in for Revit's API: the kinds of element that the add-in reads (see Document.cs).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementType : Element { }
    public class Instance : Element { }
    public class Level : Element { }
    public class Grid : Element { }
    public class GraphicsStyle : Element { }
    public class LinePatternElement : Element { }
    public class ParameterFilterElement : Element { }
    public class PropertySetElement : Element { }
    public class AppearanceAssetElement : Element { }
    public class PointCloudInstance : Instance { }
    public class CADLinkType : ElementType { }

    public class MultiSegmentGrid : Element
    {
        public HashSet<ElementId> GridIds { get; } = new HashSet<ElementId>();
        public ISet<ElementId> GetGridIds() => new HashSet<ElementId>(GridIds);
    }

    public class Group : Element
    {
        public List<ElementId> MemberIds { get; } = new List<ElementId>();

        public ICollection<ElementId> UngroupMembers()
        {
            foreach (ElementId id in MemberIds) Document.GetElement(id).GroupId = ElementId.InvalidElementId;
            Document.Delete(Id);
            return MemberIds.ToList();
        }
    }

    public class DesignOption : Element
    {
        public bool IsPrimary { get; set; }
    }

    public class Material : Element
    {
        public ElementId CutBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ThermalAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class FilledRegionType : ElementType
    {
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    }

    public class FillPattern
    {
        public bool IsSolidFill { get; set; }
    }

    public class FillPatternElement : Element
    {
        public FillPattern FillPattern { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => FillPattern;
    }

    public class ImportInstance : Instance
    {
        public bool IsLinked { get; set; }
    }

    public enum PathType { Relative, Absolute }

    public class RevitLinkType : ElementType
    {
        private PathType pathType;
        public bool IsNestedLink { get; set; }
        /// <summary>Stand-in: whether the link comes from a local path rather than a server.</summary>
        public bool LocalPath { get; set; } = true;
        public bool IsFromLocalPath() => LocalPath;
        public PathType PathType { get => pathType; set { Document?.CheckModifiable(); pathType = value; } }
    }

    public class RevitLinkInstance : Instance
    {
        /// <summary>Stand-in: the linked model, or null while the link is unloaded.</summary>
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
    }

    public class Dimension : Element
    {
        public bool AreReferencesAvailable { get; set; } = true;
    }

    public class IndependentTag : Element
    {
        public bool IsOrphaned { get; set; }
        public string TagText { get; set; } = "";
        public List<LinkElementId> TaggedIds { get; } = new List<LinkElementId>();
        public ISet<LinkElementId> GetTaggedElementIds() => new HashSet<LinkElementId>(TaggedIds);
    }

    public class SpatialElementTag : Element
    {
        public string TagText { get; set; } = "";
        public bool IsTaggingLink { get; set; }
    }

    public class AreaTag : SpatialElementTag
    {
        /// <summary>Stand-in: null when the area is in a link that isn't loaded.</summary>
        public Area Area { get; set; }
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }

    public class BoundarySegment
    {
        public BoundarySegment(ElementId elementId, Curve curve)
        {
            ElementId = elementId;
            this.curve = curve;
        }

        private readonly Curve curve;
        public ElementId ElementId { get; }
        public Curve GetCurve() => curve;
    }

    public class SpatialElement : Element
    {
        public SpatialElement()
        {
            SetParameter(BuiltInParameter.ROOM_AREA, 0.0);
        }

        /// <summary>Stand-in: the boundary loops that the host would compute.</summary>
        public List<IList<BoundarySegment>> BoundarySegments { get; } = new List<IList<BoundarySegment>>();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => BoundarySegments.ToList();
    }

    public class Area : SpatialElement { }

    public class SketchPlane : Element
    {
        /// <summary>
        /// The level is ignored and the plane has no geometry, unlike Revit, which makes the plane
        /// at that level's elevation.
        /// </summary>
        public static SketchPlane Create(Document document, ElementId levelId)
        {
            document.CheckModifiable();
            return document.Add(new SketchPlane());
        }
    }

    public class CurveElement : Element
    {
        public Element LineStyle { get; set; }
        /// <summary>Every line style of the document.</summary>
        public ICollection<ElementId> GetLineStyleIds() =>
            new FilteredElementCollector(Document).OfClass(typeof(GraphicsStyle)).ToElementIds();
    }

    public class ModelCurve : CurveElement { }

    /// <summary>A straight model curve, such as a room, area or space separation line.</summary>
    public class ModelLine : ModelCurve { }

    public class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
    }

    public enum WorksetKind { UserWorkset }

    public class Workset
    {
        private Workset(WorksetId id, string name)
        {
            Id = id;
            Name = name;
        }

        public WorksetId Id { get; }
        public string Name { get; }
        /// <summary>
        /// Kind is always UserWorkset here, while Revit also has family, standard and view workset
        /// kinds.
        /// </summary>
        public WorksetKind Kind => WorksetKind.UserWorkset;
        public bool IsVisibleByDefault { get; set; } = true;

        /// <summary>
        /// Nothing here checks that the document is workshared or that the name is unique, unlike
        /// Revit, which throws in either case.
        /// </summary>
        public static Workset Create(Document document, string name)
        {
            document.CheckModifiable();
            var ws = new Workset(new WorksetId(document.worksets.Count + 1), name);
            document.worksets.Add(ws);
            return ws;
        }
    }

    public class WorksetTable
    {
        private readonly Document document;
        internal WorksetTable(Document document) { this.document = document; }
        public Workset GetWorkset(WorksetId id) => document.worksets.FirstOrDefault(w => w.Id.IntegerValue == id.IntegerValue);
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private readonly Document document;
        private WorksetKind kind;
        public FilteredWorksetCollector(Document document) { this.document = document; }
        public FilteredWorksetCollector OfKind(WorksetKind worksetKind) { kind = worksetKind; return this; }
        public IEnumerator<Workset> GetEnumerator() => document.worksets.Where(w => w.Kind == kind).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TransactWithCentralOptions { }

    public class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything)
        {
            CheckedOutElements = FamilyWorksets = UserWorksets = ViewWorksets = relinquishEverything;
        }

        public bool CheckedOutElements { get; set; }
        public bool FamilyWorksets { get; set; }
        public bool UserWorksets { get; set; }
        public bool ViewWorksets { get; set; }
    }

    public class SynchronizeWithCentralOptions
    {
        /// <summary>
        /// The options are ignored here, while in Revit they set what the sync relinquishes.
        /// </summary>
        public void SetRelinquishOptions(RelinquishOptions options) { }
    }

    public static class WorksharingUtils
    {
        /// <summary>
        /// The call is only recorded here, unlike Revit, which gives up the ownership that the
        /// options name and returns what it relinquished.
        /// </summary>
        public static void RelinquishOwnership(Document document, RelinquishOptions generalCategories, TransactWithCentralOptions options) =>
            document.Recorded.Add("Relinquish ownership");
    }

    public class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
    }

    public class SaveAsOptions
    {
        internal WorksharingSaveAsOptions WorksharingOptions { get; private set; }
        public bool OverwriteExistingFile { get; set; }
        public void SetWorksharingOptions(WorksharingSaveAsOptions options) => WorksharingOptions = options;
    }
}

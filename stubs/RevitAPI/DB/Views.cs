// Stand-in for Revit's API: views, sheets and the 2D export of a view (see Document.cs).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser,
        Report, DraftingView, Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail,
        CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Internal
    }

    public class OverrideGraphicSettings
    {
        public ElementId CutBackgroundPatternId { get; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; } = ElementId.InvalidElementId;
        public ElementId ProjectionLinePatternId { get; } = ElementId.InvalidElementId;
    }

    public class View : Element
    {
        internal readonly HashSet<ElementId> hiddenIds = new HashSet<ElementId>();
        private readonly HashSet<ElementId> hiddenCategoryIds = new HashSet<ElementId>();

        /// <summary>
        /// Revit's View has no public constructor; views there come from the static Create methods
        /// of subclasses such as ViewPlan.
        /// </summary>
        public View(ViewType viewType)
        {
            ViewType = viewType;
            // Schedules and legends, which may stand on many sheets, have no sheet number or name.
            if (viewType == ViewType.Schedule || viewType == ViewType.Legend) return;
            SetParameter(BuiltInParameter.VIEWER_SHEET_NUMBER, null);
            SetParameter(BuiltInParameter.VIEWER_SHEET_NAME, null);
        }

        public ViewType ViewType { get; }
        /// <summary>Stand-in: whether the view shows model elements (not drafting views, sheets, legends or schedules).</summary>
        internal bool ShowsModel => new[] { ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.Elevation, ViewType.ThreeD,
            ViewType.EngineeringPlan, ViewType.AreaPlan, ViewType.Section, ViewType.Detail }.Contains(ViewType);
        public bool IsTemplate { get; set; }
        public int Scale { get; set; } = 100;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Stand-in: the view that this one depends on, if any.</summary>
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
        public bool AreImportCategoriesHidden { get; set; }
        public bool CropBoxActive { get; set; }
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();

        public bool AreGraphicsOverridesAllowed() => true;
        public bool HasDetailLevel() => !(this is ViewSheet || this is ViewSchedule);
        /// <summary>
        /// This is always an empty list here, because filters can't be added to this stub's views;
        /// Revit returns the filters applied to the view.
        /// </summary>
        public ICollection<ElementId> GetFilters() => new List<ElementId>();
        /// <summary>
        /// Each of these ignores its argument and gives new default settings here, where Revit
        /// returns the overrides set in the view.
        /// </summary>
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) => new OverrideGraphicSettings();
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => new OverrideGraphicSettings();
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => new OverrideGraphicSettings();

        public ICollection<ElementId> GetDependentViewIds() =>
            Document.Elements.OfType<View>().Where(v => v.PrimaryViewId == Id).Select(v => v.Id).ToList();

        public void HideElements(ICollection<ElementId> elementIdSet) => hiddenIds.UnionWith(elementIdSet);

        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategoryIds.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) hiddenCategoryIds.Add(categoryId);
            else hiddenCategoryIds.Remove(categoryId);
        }
    }

    public class ViewDrafting : View
    {
        public ViewDrafting() : base(ViewType.DraftingView) { }
    }

    public class ViewSchedule : View
    {
        public ViewSchedule() : base(ViewType.Schedule) { }
    }

    public class ViewSheet : View
    {
        private readonly List<ElementId> placedViewIds = new List<ElementId>();

        private string sheetNumber;

        public ViewSheet() : base(ViewType.DrawingSheet) { SheetNumber = ""; }

        /// <summary>Also the sheet's own VIEWER_SHEET_NUMBER, as in Revit.</summary>
        public string SheetNumber
        {
            get => sheetNumber;
            set => SetParameter(BuiltInParameter.VIEWER_SHEET_NUMBER, sheetNumber = value);
        }

        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(placedViewIds);

        /// <summary>Stand-in: places the view on this sheet, as a viewport does.</summary>
        public void PlaceView(View view)
        {
            // This doesn't check whether the view is already on a sheet; Revit refuses a viewport
            // for a view that is already placed, except a legend.
            placedViewIds.Add(view.Id);
            if (view.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER) == null) return;
            view.SetParameter(BuiltInParameter.VIEWER_SHEET_NUMBER, SheetNumber);
            view.SetParameter(BuiltInParameter.VIEWER_SHEET_NAME, Name);
        }
    }

    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
    }

    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }
    public enum RenderNodeAction { Proceed, Skip }

    public class ElementNode
    {
        internal ElementNode(ElementId elementId) { ElementId = elementId; }
        public ElementId ElementId { get; }
    }

    public class TextNode
    {
        public string Text { get; set; } = "";
        public XYZ Position { get; set; } = XYZ.Zero;
        public XYZ Direction { get; set; } = XYZ.BasisX;
        public XYZ Up { get; set; } = XYZ.BasisY;
        public double FontHeight { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
    }

    public interface IExportContext2D : IExportContext
    {
        RenderNodeAction OnElementBegin2D(ElementNode node);
        void OnElementEnd2D(ElementNode node);
        void OnText(TextNode node);
    }

    /// <summary>Hands the context each element of the exported views; with 2D annotation
    /// included, a 2D context gets the text nodes that were put on each element.</summary>
    public class CustomExporter
    {
        private readonly Document document;
        private readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            this.context = context;
        }

        public bool ShouldStopOnError { get; set; } = true;
        public bool IncludeGeometricObjects { get; set; }
        public bool Export2DIncludingAnnotationObjects { get; set; }

        public void Export(IList<ElementId> viewIds)
        {
            if (!context.Start()) return;
            // Any other context, or a 2D one without annotation, gets only Start and Finish here;
            // IncludeGeometricObjects and ShouldStopOnError are never read, and none of the
            // geometry callbacks that Revit's exporter makes are called.
            if (context is IExportContext2D ctx && Export2DIncludingAnnotationObjects)
            {
                foreach (Element e in viewIds.SelectMany(id => new FilteredElementCollector(document, id)))
                {
                    if (ctx.IsCanceled()) break;
                    var node = new ElementNode(e.Id);
                    if (ctx.OnElementBegin2D(node) == RenderNodeAction.Proceed)
                        e.TextNodes.ForEach(ctx.OnText);
                    ctx.OnElementEnd2D(node);
                }
            }
            context.Finish();
        }
    }
}

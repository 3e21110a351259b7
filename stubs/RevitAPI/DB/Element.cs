// Stand-in for Revit's API: elements, parameters and categories (see Document.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        private readonly Dictionary<object, Parameter> parameters = new Dictionary<object, Parameter>();
        private bool pinned;

        public Element()
        {
            SetParameter(BuiltInParameter.ELEM_PARTITION_PARAM, 0);
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public WorksetId WorksetId => new WorksetId(get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM).AsInteger());
        public IEnumerable<Parameter> Parameters => parameters.Values;

        public bool Pinned
        {
            get => pinned;
            set { Document?.CheckModifiable(); pinned = value; }
        }

        /// <summary>Stand-in: the box that the host would compute in a view.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        /// <summary>Stand-in: the element's geometry.</summary>
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        /// <summary>Stand-in: the materials of its geometry and those painted on it.</summary>
        public List<ElementId> MaterialIds { get; } = new List<ElementId>();
        public List<ElementId> PaintMaterialIds { get; } = new List<ElementId>();
        /// <summary>Stand-in: the text that a 2D export of its view hands the context.</summary>
        public List<TextNode> TextNodes { get; } = new List<TextNode>();

        public Parameter get_Parameter(BuiltInParameter parameterId) => Lookup(parameterId);
        public Parameter get_Parameter(Definition definition) => Lookup(definition);

        private Parameter Lookup(object key) => parameters.TryGetValue(key, out Parameter p) ? p : null;

        /// <summary>Stand-in: gives the element a parameter (keyed by a BuiltInParameter or a
        /// Definition) holding the value.</summary>
        public Parameter SetParameter(object key, object value) => parameters[key] = new Parameter(this, value);

        public ElementId GetTypeId() => get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;

        public bool IsHidden(View view) => view.hiddenIds.Contains(Id);

        /// <summary>
        /// The view is ignored, so the same stored box comes back for any view. Revit computes the
        /// box for the view given.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox == null ? null :
            new BoundingBoxXYZ { Min = BoundingBox.Min, Max = BoundingBox.Max, Transform = BoundingBox.Transform };

        /// <summary>
        /// The options are ignored here, unlike Revit, whose geometry depends on them, such as the
        /// detail level and view.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => new GeometryElement(Geometry);

        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            (returnPaintMaterials ? PaintMaterialIds : MaterialIds).ToList();

        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.DependentsOf(Id).Where(e => filter == null || filter.PassesFilter(e)).Select(e => e.Id).ToList();

        public void Dispose() { }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Parameter
    {
        private object value;

        internal Parameter(Element element, object value)
        {
            Element = element;
            this.value = value;
            StorageType = value is int ? StorageType.Integer : value is double ? StorageType.Double :
                value is ElementId ? StorageType.ElementId : StorageType.String;
        }

        public Element Element { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => value != null;

        public string AsString() => value as string;
        public int AsInteger() => value is int i ? i : 0;
        public double AsDouble() => value is double d ? d : 0;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString() => value is ElementId id ? Element.Document?.GetElement(id)?.Name : value?.ToString();

        public bool Set(int newValue)
        {
            if (IsReadOnly) return false;
            Element.Document?.CheckModifiable();
            value = newValue;
            return true;
        }
    }

    public class Definition
    {
        public string Name { get; set; }
    }

    public class InternalDefinition : Definition
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
    }

    public class ElementBinding
    {
        public ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }

    public class CategorySet : List<Category>
    {
        public int Size => Count;
        public bool Insert(Category category) { Add(category); return true; }
    }

    public class BindingMap
    {
        private readonly List<KeyValuePair<Definition, ElementBinding>> bindings = new List<KeyValuePair<Definition, ElementBinding>>();

        /// <summary>
        /// This always adds the binding and returns true, so one definition can be bound twice.
        /// Revit returns false when the definition is already bound.
        /// </summary>
        public bool Insert(Definition key, ElementBinding item)
        {
            bindings.Add(new KeyValuePair<Definition, ElementBinding>(key, item));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(bindings.GetEnumerator());
    }

    public class DefinitionBindingMapIterator
    {
        private IEnumerator<KeyValuePair<Definition, ElementBinding>> items;
        internal DefinitionBindingMapIterator(IEnumerator<KeyValuePair<Definition, ElementBinding>> items) { this.items = items; }
        public bool MoveNext() => items.MoveNext();
        public Definition Key => items.Current.Key;
        public ElementBinding Current => items.Current.Value;
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        private readonly Dictionary<GraphicsStyleType, ElementId> linePatternIds = new Dictionary<GraphicsStyleType, ElementId>();

        internal Category(ElementId id, string name, CategoryType type)
        {
            Id = id;
            Name = name;
            CategoryType = type;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; set; }
        public Category Parent { get; private set; }
        public List<Category> SubCategories { get; } = new List<Category>();

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            Categories all = document.Settings.Categories;
            Category cat = all.FirstOrDefault(c => c.Id.IntegerValue == (int)categoryId);
            // A category that the document lacks is created here as a model category, unlike
            // Revit, which returns null for it.
            if (cat == null) all.Add(cat = new Category(new ElementId((int)categoryId), categoryId.ToString().Substring(4), CategoryType.Model));
            return cat;
        }

        /// <summary>
        /// This is always true here, while in Revit it depends on the category.
        /// </summary>
        public bool get_AllowsVisibilityControl(View view) => true;
        public bool get_Visible(View view) => !view.GetCategoryHidden(Id);

        public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) =>
            linePatternIds.TryGetValue(graphicsStyleType, out ElementId id) ? id : ElementId.InvalidElementId;

        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) =>
            linePatternIds[graphicsStyleType] = linePatternId;

        internal Category NewChild(Document document, string name) 
        {
            var sub = new Category(document.NewId(), name, CategoryType) { Parent = this };
            SubCategories.Add(sub);
            return sub;
        }
    }

    public class Categories : List<Category>
    {
        private readonly Document document;
        internal Categories(Document document) { this.document = document; }
        /// <summary>
        /// No transaction or duplicate-name check is made here, unlike Revit, which requires an
        /// open transaction and throws on a name already used.
        /// </summary>
        public Category NewSubcategory(Category parentCategory, string name) => parentCategory.NewChild(document, name);
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public enum GraphicsStyleType { Projection, Cut }

    public enum BuiltInParameter
    {
        ELEM_PARTITION_PARAM, ELEM_TYPE_PARAM, ROOM_AREA, VIEWER_SHEET_NUMBER, VIEWER_SHEET_NAME,
        VIEWER_VOLUME_OF_INTEREST_CROP, DATUM_VOLUME_OF_INTEREST
    }

    public enum BuiltInCategory
    {
        OST_Rooms = -2000160, OST_Areas, OST_MEPSpaces, OST_RoomSeparationLines, OST_AreaSchemeLines,
        OST_MEPSpaceSeparationLines, OST_RoomTags, OST_AreaTags, OST_MEPSpaceTags, OST_IOSModelGroups,
        OST_IOSDetailGroups, OST_Constraints, OST_VolumeOfInterest, OST_Levels, OST_Grids, OST_Viewers,
        OST_ImportObjectStyles
    }
}

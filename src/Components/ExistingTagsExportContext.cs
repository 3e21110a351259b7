using Autodesk.Revit.DB;
using BH.oM.Geometry;
using RvDeepClean.DataModels;
using RvDeepClean.Engine;
using System.Collections.Generic;
using Point = BH.oM.Geometry.Point;

namespace RvDeepClean.Components
{
    /// <summary>
    /// 2D export context that collects the text of the listed tags, and the bounding points of
    /// that text, from the elements that an export of the view reaches.
    /// </summary>
    public class ExistingTagsExportContext : IExportContext2D
    {
        private readonly HashSet<ElementId> tagIds;
        private readonly TagViewInfo viewInfo;
        private readonly Dictionary<ElementId, ExistingTag> existingTags = new Dictionary<ElementId, ExistingTag>();
        private ExistingTag currentTag;

        public ExistingTagsExportContext(List<ElementId> tagIds, Document doc, TagViewInfo viewInfo)
        {
            this.tagIds = new HashSet<ElementId>(tagIds);
            this.viewInfo = viewInfo;
        }

        public Dictionary<ElementId, ExistingTag> ExistingTagsById() => existingTags;

        public bool Start() => true;

        public void Finish() { }

        public bool IsCanceled() => false;

        /// <summary>
        /// Only the listed tags are entered; every other element is skipped.
        /// </summary>
        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            if (!tagIds.Contains(node.ElementId)) return RenderNodeAction.Skip;
            currentTag = new ExistingTag { TagId = node.ElementId };
            existingTags[node.ElementId] = currentTag;
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd2D(ElementNode node)
        {
            currentTag = null;
        }

        /// <summary>
        /// Each character is taken as a square of the font height, and the sizes are scaled from
        /// paper to the view.
        /// </summary>
        public void OnText(TextNode node)
        {
            if (currentTag == null) return;
            currentTag.Text += node.Text;
            double height = node.FontHeight * viewInfo.ViewScale;
            double width = node.Text.Length * height;
            currentTag.TextBoundingPoints.AddRange(Query.TextNoteBoundingPoints(
                ToVector(node.Direction), ToVector(node.Up), width, height,
                new Point { X = node.Position.X, Y = node.Position.Y, Z = node.Position.Z }, node));
        }

        private static Vector ToVector(XYZ v) => new Vector { X = v.X, Y = v.Y, Z = v.Z };
    }
}

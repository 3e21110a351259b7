/*
 * Extension methods over Revit tags. ExistingTagsFromContext runs a CustomExporter over the active
 * view, handing the tag ids to an ExistingTagsExportContext, and returns what that context
 * gathered, keyed by element id. TagsUnloadedLink and its helper decide whether a tag points into
 * a link whose document is not loaded. TextNoteBoundingPoints turns a text node's size, axis
 * directions, anchor position and alignment into the four corners of its box.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BH.oM.Geometry;
using RvDeepClean.Components;
using RvDeepClean.DataModels;
using System.Collections.Generic;
using System.Linq;
using Point = BH.oM.Geometry.Point;

namespace RvDeepClean.Engine
{
    public static class Query
    {
        public static Dictionary<ElementId, ExistingTag> ExistingTagsFromContext(this List<ElementId> tagIds, Document doc, TagViewInfo viewInfo)
        {
            ExistingTagsExportContext ctx = new ExistingTagsExportContext(tagIds, doc, viewInfo);
            // Errors do not stop the export, and annotation objects are included so that 2D tags
            // reach the context.
            CustomExporter exporter = new CustomExporter(doc, ctx)
            {
                ShouldStopOnError = false,
                IncludeGeometricObjects = true,
                Export2DIncludingAnnotationObjects = true
            };
            // Only the active view is exported, whatever views the given ids belong to.
            exporter.Export(new List<ElementId> { doc.ActiveView.Id });

            return ctx.ExistingTagsById();
        }

        public static bool TagsUnloadedLink(this Element tag)
        {
            Document doc = tag.Document;
            if (tag is IndependentTag indyTag)
            {
                List<LinkElementId> taggedIds = indyTag.GetTaggedElementIds().ToList();
                // Returns true as soon as any tagged element lies in an unloaded link; a tag with
                // no tagged ids gives false.
                foreach (LinkElementId tId in taggedIds)
                { if (tId.IsFromUnloadedLink(doc)) return true; }
            }
            else if(tag is SpatialElementTag spTag)
            {
                if(!spTag.IsTaggingLink) return false;
                if (spTag is RoomTag roomTag) return roomTag.TaggedRoomId.IsFromUnloadedLink(doc);
                // A space or area tag into a link finds no space or area while that link is unloaded.
                else if (spTag is Autodesk.Revit.DB.Mechanical.SpaceTag spaceTag) { return spaceTag.Space == null; }
                else if (spTag is AreaTag areaTag) { return areaTag.Area == null; }
            }
            // Other tag kinds, and spatial tags of other subtypes, count as not tagging an
            // unloaded link.
            return false;
        }

        private static bool IsFromUnloadedLink(this LinkElementId id, Document doc)
        {
            // Host-model ids carry an invalid link instance id and never count as unloaded.
            if (id.LinkInstanceId == ElementId.InvalidElementId) return false;
            var linkInstance = doc.GetElement(id.LinkInstanceId) as RevitLinkInstance;
            return linkInstance.GetLinkDocument() == null;
        }

        #region AddTagOverride 
        public static List<Point> TextNoteBoundingPoints(Vector xShiftVect, Vector yShiftVect, double width, double height, Point position, TextNode node)
        {
            // The shift vectors are scaled to half the width and half the height, so the box comes
            // out at the given size only when they have unit length.
            xShiftVect *= width / 2;
            yShiftVect *= height / 2;

            Point bottom = position - xShiftVect - yShiftVect;
            Point top = bottom + 2 * xShiftVect + 2 * yShiftVect;

            // Left moves both corners half a width along x, making position the left edge; Right
            // moves them back, making it the right edge; any other alignment keeps position
            // centred.
            if (node.HorizontalAlignment == HorizontalTextAlignment.Left)
            {
                bottom += xShiftVect;
                top += xShiftVect;
            }
            else if (node.HorizontalAlignment == HorizontalTextAlignment.Right)
            {
                bottom -= xShiftVect;
                top -= xShiftVect;
            }

            // Top moves both corners half a height down, making position the top edge; Bottom
            // moves them up.
            if (node.VerticalAlignment == VerticalTextAlignment.Top)
            {
                bottom -= yShiftVect;
                top -= yShiftVect;
            }
            else if (node.VerticalAlignment == VerticalTextAlignment.Bottom)
            {
                bottom += yShiftVect;
                top += yShiftVect;
            }

            // Example: x shift (1,0), y shift (0,1), width 4, height 2, position (10,10), no
            // alignment shift gives bottom (8,9), left (8,11), top (12,11), right (12,9), so the
            // list runs around the box.
            Point left = bottom + 2 * yShiftVect;
            Point right = top - 2 * yShiftVect;
            return new List<Point> { bottom, left, top, right };
        }
        #endregion
    }

}

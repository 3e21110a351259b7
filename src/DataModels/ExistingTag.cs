/*
 * Holds one tag already placed in a view: its text, its element id, and corner points of each text
 * element's bounding box, all virtual and given defaults.
 */
using Autodesk.Revit.DB;
using BH.oM.Geometry;
using System.Collections.Generic;
using System.ComponentModel;
using Point = BH.oM.Geometry.Point;

namespace RvDeepClean.DataModels
{
    public class ExistingTag
    {
        [Description("View-oriented min and max points of each text element's bounding box.")]
        public virtual List<Point> TextBoundingPoints { get; set; } = new List<Point>();
        public virtual string Text { get; set; } = "";
        public virtual ElementId TagId { get; set; } = null;
    }
}

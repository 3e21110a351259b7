// Stand-in for Revit's API: points, curves and boxes (see Document.cs).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
        public bool IsAlmostEqualTo(XYZ v) => (this - v).DotProduct(this - v) < 1e-18;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
    }

    public class Transform
    {
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public XYZ OfPoint(XYZ p) => Origin + BasisX * p.X + BasisY * p.Y + BasisZ * p.Z;

        public Transform Inverse
        {
            get
            {
                // The rows of the inverse basis are the cross products of the columns over the
                // determinant.
                XYZ yz = BasisY.CrossProduct(BasisZ);
                double det = BasisX.DotProduct(yz);
                // A zero determinant gives infinite or NaN parts here, because double division by
                // zero does not throw; Revit's Inverse throws for a transform that can't be
                // inverted.
                XYZ r0 = yz * (1 / det);
                XYZ r1 = BasisZ.CrossProduct(BasisX) * (1 / det);
                XYZ r2 = BasisX.CrossProduct(BasisY) * (1 / det);
                return new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
                    Origin = new XYZ(-r0.DotProduct(Origin), -r1.DotProduct(Origin), -r2.DotProduct(Origin))
                };
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Location { }

    public class Options { }

    public abstract class GeometryObject { }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = new List<GeometryObject>(objects); }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Revit's enum also has Overlap, Subset, Superset and empty-set results, which this stub
    /// leaves out.
    /// </summary>
    public enum SetComparisonResult { Disjoint, Equal }

    public abstract class Curve : GeometryObject
    {
        public abstract SetComparisonResult Intersect(Curve curve);
    }

    public class Line : Curve
    {
        private readonly XYZ start, end;

        private Line(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// The ends are not checked here; Revit throws when they are too close together to make a
        /// line.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);

        /// <summary>Equal when both lines have the same two ends; any other pair is taken as
        /// disjoint.</summary>
        public override SetComparisonResult Intersect(Curve curve) =>
            curve is Line l && ((start.IsAlmostEqualTo(l.start) && end.IsAlmostEqualTo(l.end)) ||
                                (start.IsAlmostEqualTo(l.end) && end.IsAlmostEqualTo(l.start)))
                ? SetComparisonResult.Equal : SetComparisonResult.Disjoint;
    }
}

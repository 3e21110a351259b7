// Stand-in for BHoM's geometry object model (BH.oM.Geometry), which no registry here serves.
// It holds only the Point and Vector members that RvDeepClean's Query and ExistingTag use.
namespace BH.oM.Geometry
{
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point operator +(Point p, Vector v) => new Point { X = p.X + v.X, Y = p.Y + v.Y, Z = p.Z + v.Z };
        public static Point operator -(Point p, Vector v) => p + v * -1;
    }

    public class Vector
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector operator *(Vector v, double d) => new Vector { X = v.X * d, Y = v.Y * d, Z = v.Z * d };
        public static Vector operator *(double d, Vector v) => v * d;
    }
}

// Stand-in for AutoCAD Map 3D (the host program): the geometry types the plug-in calls. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DistanceTo(Point3d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    }

    /// <summary>Only uniform scaling about a point is needed.</summary>
    public struct Matrix3d
    {
        private double factor;
        private Point3d origin;

        public static Matrix3d Scaling(double scaleAll, Point3d center) => new Matrix3d { factor = scaleAll, origin = center };

        internal Point3d Apply(Point3d p) => new Point3d(
            origin.X + (p.X - origin.X) * factor, origin.Y + (p.Y - origin.Y) * factor, origin.Z + (p.Z - origin.Z) * factor);
    }

    public class Point3dCollection : IEnumerable
    {
        private readonly List<Point3d> points = new List<Point3d>();
        public int Count => points.Count;
        public Point3d this[int index] => points[index];
        public int Add(Point3d value) { points.Add(value); return points.Count - 1; }
        public IEnumerator GetEnumerator() => points.GetEnumerator();
    }
}

// Replacement for the library Nameless.Libraries.HoukagoTeaTime, which no registry serves: points, 2D geometry and
// selection filters, written from the plug-in's calls on top of the host stand-in (stubs/AutoCAD).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Shapes;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Structures;

namespace Nameless.Libraries.HoukagoTeaTime.Ritsu.Structures
{
    public enum ExtendBy { Start, End }

    public enum EntityType { Polyline, Hatch }

    public enum ClockwiseDirection { Clockwise, CounterClockwise }
}

namespace Nameless.Libraries.HoukagoTeaTime.Ritsu.Shapes
{
    public class Segment2D
    {
        public Segment2D(Point2d start, Point2d end) { StartPoint = start; EndPoint = end; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
    }

    /// <summary>A polygon in the plane.</summary>
    public class Region2D
    {
        private readonly List<Point2d> vertices;

        public Region2D(List<Point2d> points)
        {
            vertices = points;
            Min = new Point2d(points.Min(p => p.X), points.Min(p => p.Y));
            Max = new Point2d(points.Max(p => p.X), points.Max(p => p.Y));
        }

        public IList<Point2d> Vertices => vertices;
        public Point2d Min { get; }
        public Point2d Max { get; }

        /// <summary>The centroid of its area; the mean of its vertices when it has none.</summary>
        public Point2d Centroid
        {
            get
            {
                double a = 0, cx = 0, cy = 0;
                for (int i = 0, n = vertices.Count; i < n; i++)
                {
                    Point2d p = vertices[i], q = vertices[(i + 1) % n];
                    var cross = p.X * q.Y - q.X * p.Y;
                    a += cross;
                    cx += (p.X + q.X) * cross;
                    cy += (p.Y + q.Y) * cross;
                }
                if (Math.Abs(a) < 1e-12) return new Point2d(vertices.Average(p => p.X), vertices.Average(p => p.Y));
                return new Point2d(cx / (3 * a), cy / (3 * a));
            }
        }

        /// <summary>Ray casting: true when the point lies inside.</summary>
        public bool ContainsPoint(Point2d pt)
        {
            bool inside = false;
            for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
            {
                Point2d a = vertices[i], b = vertices[j];
                if ((a.Y > pt.Y) != (b.Y > pt.Y) && pt.X < (b.X - a.X) * (pt.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }
    }
}

namespace Nameless.Libraries.HoukagoTeaTime.Ritsu.Utility
{
    public static class PointTools
    {
        public static Point3d GetMidPoint(Point3d a, Point3d b) => new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);

        public static Point2d Point3Dto2D(Point3d pt) => new Point2d(pt.X, pt.Y);

        public static Point3d Point2Dto3D(Point2d pt, double z) => new Point3d(pt.X, pt.Y, z);

        public static List<Point2d> Pts3Dto2D(Point3dCollection pts) => pts.Cast<Point3d>().Select(Point3Dto2D).ToList();

        public static Point3dCollection ExtractPolylineVertices(Polyline pl)
        {
            var pts = new Point3dCollection();
            for (int i = 0; i < pl.NumberOfVertices; i++) pts.Add(pl.GetPoint3dAt(i));
            return pts;
        }
    }

    public static class Tools2D
    {
        /// <summary>The segment from start through end, made length long at the end given.</summary>
        public static Segment2D ExtendLineSegment(Point2d start, Point2d end, double length, ExtendBy extendBy)
        {
            var d = start.GetDistanceTo(end);
            double ux = (end.X - start.X) / d, uy = (end.Y - start.Y) / d;
            return extendBy == ExtendBy.End
                ? new Segment2D(start, new Point2d(start.X + ux * length, start.Y + uy * length))
                : new Segment2D(new Point2d(end.X - ux * length, end.Y - uy * length), end);
        }
    }

    public static class EntityFilter
    {
        private static readonly Dictionary<EntityType, Type> Types = new Dictionary<EntityType, Type>
        {
            { EntityType.Polyline, typeof(Polyline) }, { EntityType.Hatch, typeof(Hatch) },
        };

        /// <summary>(any of the types) and (any of the layers); false when a list is empty.</summary>
        public static bool TryFilterCreation(List<EntityType> types, List<string> layers, out SelectionFilter filter)
        {
            filter = null;
            if (types.Count == 0 || layers.Count == 0) return false;
            var values = new List<TypedValue> { new TypedValue((int)DxfCode.Operator, "<and"), new TypedValue((int)DxfCode.Operator, "<or") };
            values.AddRange(types.Select(t => new TypedValue((int)DxfCode.Start, RXObject.GetClass(Types[t]).DxfName)));
            values.Add(new TypedValue((int)DxfCode.Operator, "or>"));
            values.Add(new TypedValue((int)DxfCode.Operator, "<or"));
            values.AddRange(layers.Select(l => new TypedValue((int)DxfCode.LayerName, l)));
            values.Add(new TypedValue((int)DxfCode.Operator, "or>"));
            values.Add(new TypedValue((int)DxfCode.Operator, "and>"));
            filter = new SelectionFilter(values.ToArray());
            return true;
        }

        /// <summary>T's DXF name; any entity when T is Entity itself.</summary>
        public static SelectionFilter CreateFilter<T>() where T : Entity
        {
            var name = RXObject.GetClass(typeof(T)).DxfName;
            return new SelectionFilter(name.Length == 0 ? new TypedValue[0] : new[] { new TypedValue((int)DxfCode.Start, name) });
        }
    }
}

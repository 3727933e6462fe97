// Replacement for the library Nameless.Libraries.HoukagoTeaTime, which no registry serves: prompts, drawing helpers,
// zoom and the progress window, written from the plug-in's calls on top of the host stand-in (stubs/AutoCAD).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Nameless.Libraries.HoukagoTeaTime.Mio;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Shapes;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Utility;
using Nameless.Libraries.HoukagoTeaTime.Yui.Structures;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Nameless.Libraries.HoukagoTeaTime.Yui.Structures
{
    public enum SelectionType { ClickCount }

    public struct ZoomWindow
    {
        public ZoomWindow(Point2d min, Point2d max) { Min = min; Max = max; }
        public Point2d Min { get; }
        public Point2d Max { get; }
    }
}

namespace Nameless.Libraries.HoukagoTeaTime.Yui.Dialogs
{
    /// <summary>A small window with a progress bar.</summary>
    public class WorkingDialog : Form
    {
        private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };

        public WorkingDialog()
        {
            Text = "Procesando...";
            Width = 300;
            Height = 80;
            Controls.Add(bar);
        }

        public void SetBar(int value)
        {
            bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, value));
            System.Windows.Forms.Application.DoEvents();
        }
    }
}

namespace Nameless.Libraries.HoukagoTeaTime.Yui
{
    /// <summary>Prompts through the Editor; each returns true when the answer gave at least one object or point.</summary>
    public static class Selector
    {
        private static Editor Ed => Application.DocumentManager.MdiActiveDocument.Editor;

        public static bool Entity<T>(string msg, out T entity) where T : Entity
        {
            var result = Ed.GetEntity(new PromptEntityOptions(msg));
            entity = result.Status == PromptStatus.OK ? result.ObjectId.Entity<T>() : null;
            return entity != null;
        }

        /// <summary>With ClickCount the entities keep the order in which they were picked.</summary>
        public static bool Entities<T>(string msgAdding, string msgRemoval, SelectionType type, out List<T> entities) where T : Entity
        {
            var result = Ed.GetSelection(new PromptSelectionOptions { MessageForAdding = msgAdding, MessageForRemoval = msgRemoval }, EntityFilter.CreateFilter<T>());
            entities = Open(result).Cast<T>().ToList();
            return entities.Count > 0;
        }

        public static bool Entities(string msg, SelectionFilter filter, out List<Entity> entities)
        {
            entities = Open(Ed.GetSelection(new PromptSelectionOptions { MessageForAdding = msg }, filter));
            return entities.Count > 0;
        }

        public static bool Entities(SelectionFilter filter, out List<Entity> entities)
        {
            entities = Open(Ed.GetSelection(filter));
            return entities.Count > 0;
        }

        public static bool Point(string msg, out Point3d pt)
        {
            var result = Ed.GetPoint(new PromptPointOptions(msg));
            pt = result.Value;
            return result.Status == PromptStatus.OK;
        }

        /// <summary>Points up to an empty answer; closed repeats the first point at the end.</summary>
        public static bool Points(string msg, out Point3dCollection pts, bool closed)
        {
            pts = new Point3dCollection();
            while (Point(msg, out Point3d pt)) pts.Add(pt);
            if (closed && pts.Count > 0) pts.Add(pts[0]);
            return pts.Count > 0;
        }

        public static bool SelectByCrossingPolygon<T>(Point3dCollection pts, out ObjectIdCollection ids, out PromptSelectionResult psr) where T : Entity =>
            SelectByCrossingPolygon(pts, EntityFilter.CreateFilter<T>(), out ids, out psr);

        public static bool SelectByCrossingPolygon(Point3dCollection pts, SelectionFilter filter, out ObjectIdCollection ids, out PromptSelectionResult psr) =>
            Ids(psr = Ed.SelectCrossingPolygon(pts, filter), out ids);

        public static bool SelectByWindowPolygon(Point3dCollection pts, SelectionFilter filter, out ObjectIdCollection ids, out PromptSelectionResult psr) =>
            Ids(psr = Ed.SelectWindowPolygon(pts, filter), out ids);

        public static bool SelectByWindowPolygon(Point3dCollection pts, SelectionFilter filter, out ObjectIdCollection ids) =>
            SelectByWindowPolygon(pts, filter, out ids, out PromptSelectionResult psr);

        public static bool SelectByCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter, out ObjectIdCollection ids) =>
            Ids(Ed.SelectCrossingWindow(pt1, pt2, filter), out ids);

        private static bool Ids(PromptSelectionResult psr, out ObjectIdCollection ids)
        {
            ids = psr.Status == PromptStatus.OK ? new ObjectIdCollection(psr.Value.GetObjectIds()) : new ObjectIdCollection();
            return ids.Count > 0;
        }

        private static List<Entity> Open(PromptSelectionResult psr) =>
            Ids(psr, out ObjectIdCollection ids) ? ids.Entities() : new List<Entity>();
    }

    /// <summary>Adds entities to model space, on the current layer, in the colour given, and returns their ids.</summary>
    public static class Drawer
    {
        public static ObjectId SolidHatch(double scale, Vector3d normal, Color color, string layer, ObjectId[] boundary) =>
            DManager.Run((tr) =>
            {
                var hatch = new Hatch { PatternScale = scale, Normal = normal };
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                var id = Add(tr, hatch, color);
                if (layer.Length > 0) hatch.Layer = layer;
                hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection(boundary));
                return id;
            }, "Error al crear el hatch");

        public static ObjectId Entity(Entity entity, Color color) => DManager.Run((tr) => Add(tr, entity, color), "Error al dibujar la entidad");

        public static ObjectIdCollection Entities(DBObjectCollection entities, Color color) =>
            DManager.Run((tr) => new ObjectIdCollection(entities.Cast<Entity>().Select(e => Add(tr, e, color)).ToArray()), "Error al dibujar las entidades");

        /// <summary>Two lines over the diagonals of the entity's extents.</summary>
        public static ObjectIdCollection Cross(Entity entity, Color color)
        {
            var e = entity.GeometricExtents;
            var lines = new DBObjectCollection();
            lines.Add(new Line(e.MinPoint, e.MaxPoint));
            lines.Add(new Line(new Point3d(e.MinPoint.X, e.MaxPoint.Y, 0), new Point3d(e.MaxPoint.X, e.MinPoint.Y, 0)));
            return Entities(lines, color);
        }

        /// <summary>The region's outline, closed.</summary>
        public static ObjectId Geometry2D(Region2D region, Color color)
        {
            var outline = new Polyline { Closed = true };
            foreach (var v in region.Vertices) outline.AddVertexAt(outline.NumberOfVertices, v, 0, 0, 0);
            return Entity(outline, color);
        }

        /// <summary>A circle of that radius at each vertex of the region.</summary>
        public static ObjectIdCollection GeometryVertices(Region2D region, double size, Color color)
        {
            var circles = new DBObjectCollection();
            foreach (var v in region.Vertices) circles.Add(new Circle(PointTools.Point2Dto3D(v, 0), Vector3d.ZAxis, size));
            return Entities(circles, color);
        }

        private static ObjectId Add(Transaction tr, Entity entity, Color color)
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            entity.Layer = ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name;
            entity.Color = color;
            var id = space.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            return id;
        }
    }

    public static class Zoom
    {
        /// <summary>The view centred on the window, its size times the factor.</summary>
        public static void ByWindow(ZoomWindow window, double factor)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var view = ed.GetCurrentView();
            view.CenterPoint = new Point2d((window.Min.X + window.Max.X) / 2, (window.Min.Y + window.Max.Y) / 2);
            view.Width = Math.Abs(window.Max.X - window.Min.X) * factor;
            view.Height = Math.Abs(window.Max.Y - window.Min.Y) * factor;
            ed.SetCurrentView(view);
        }
    }
}

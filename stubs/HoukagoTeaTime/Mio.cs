// Replacement for the library Nameless.Libraries.HoukagoTeaTime, which no registry serves: transactions, dictionaries,
// layers and polyline tools, written from the plug-in's calls on top of the host stand-in (stubs/AutoCAD).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Nameless.Libraries.HoukagoTeaTime.Exceptions;
using Nameless.Libraries.HoukagoTeaTime.Mio.Structures;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Structures;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Utility;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Nameless.Libraries.HoukagoTeaTime.Exceptions
{
    public class RomioException : Exception
    {
        public RomioException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Nameless.Libraries.HoukagoTeaTime.Mio
{
    public delegate TOut TransactionHandler<TIn, TOut>(Document doc, Transaction tr, params TIn[] input);

    /// <summary>An empty result, for handlers that return nothing.</summary>
    public class EmptyMio { }

    /// <summary>Runs a handler in a transaction on the active drawing: committed when it returns, rolled back when it throws.</summary>
    public class TransactionMoment<TIn, TOut>
    {
        private readonly TransactionHandler<TIn, TOut> handler;
        private readonly string error;

        public TransactionMoment(TransactionHandler<TIn, TOut> handler, string error)
        {
            this.handler = handler;
            this.error = error;
        }

        public TOut Run(params TIn[] input)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var result = handler(doc, tr, input);
                    tr.Commit();
                    return result;
                }
                catch (Exception ex)
                {
                    throw new RomioException(error, ex);
                }
            }
        }
    }

    /// <summary>Dictionaries and xrecords of the drawing.</summary>
    public static class DManager
    {
        public static ObjectId AutoCADNOD => Application.DocumentManager.MdiActiveDocument.Database.NamedObjectsDictionaryId;

        public static bool DictionaryExist(string name, ObjectId dictId) =>
            Run((tr) => ((DBDictionary)tr.GetObject(dictId, OpenMode.ForRead)).Contains(name), "Error al leer el diccionario");

        public static ObjectId AddXRecord(string name, ObjectId dictId) =>
            Run((tr) => ((DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite)).SetAt(name, new Xrecord()), "Error al crear el xrecord " + name);

        public static ObjectId ExtractXRecord(string name, ObjectId dictId) =>
            Run((tr) => ((DBDictionary)tr.GetObject(dictId, OpenMode.ForRead)).GetAt(name), "Error al leer el xrecord " + name);

        public static List<string> ExtractTextTypedValues(ObjectId xrecId) =>
            Run((tr) => ((Xrecord)tr.GetObject(xrecId, OpenMode.ForRead)).Data.AsArray()
                .Where(v => v.TypeCode == (int)DxfCode.Text).Select(v => (string)v.Value).ToList(), "Error al leer el xrecord");

        /// <summary>The record holds these texts, replacing what it held.</summary>
        public static void AddTextTypedValue(ObjectId xrecId, string[] values) =>
            Run((tr) => ((Xrecord)tr.GetObject(xrecId, OpenMode.ForWrite)).Data =
                new ResultBuffer(values.Select(v => new TypedValue((int)DxfCode.Text, v)).ToArray()), "Error al escribir el xrecord");

        public static ObjectId CreateExtensionDictionary(ObjectId entityId) =>
            Run((tr) =>
            {
                var obj = tr.GetObject(entityId, OpenMode.ForWrite);
                obj.CreateExtensionDictionary();
                return obj.ExtensionDictionary;
            }, "Error al crear el diccionario de extensión");

        internal static T Run<T>(Func<Transaction, T> work, string error) =>
            new TransactionMoment<object, T>((doc, tr, data) => work(tr), error).Run();
    }

    public static class Extensions
    {
        public static Point3dCollection ExtractPolylineVertices(this Polyline pl) => PointTools.ExtractPolylineVertices(pl);

        public static T Entity<T>(this ObjectId id) where T : Entity =>
            DManager.Run((tr) => tr.GetObject(id, OpenMode.ForRead) as T, "Error al abrir la entidad");

        public static T Cast<T>(this Entity entity) where T : Entity => (T)entity;

        public static List<Entity> Entities(this ObjectIdCollection ids) =>
            DManager.Run((tr) => ids.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList(), "Error al abrir las entidades");

        public static void Erase(this ObjectIdCollection ids) =>
            DManager.Run((tr) =>
            {
                foreach (ObjectId id in ids) tr.GetObject(id, OpenMode.ForWrite).Erase();
                return ids.Count;
            }, "Error al borrar las entidades");

        /// <summary>Closes the polyline when asked, rounds its vertices to the decimals and drops a vertex nearer than the tolerance to the one before.</summary>
        public static void EditPolyline(this Polyline pl, bool close, double tolerance, int decimals) =>
            Edit(pl, (p) =>
            {
                if (close) p.Closed = true;
                for (int i = 0; i < p.NumberOfVertices; i++)
                {
                    var v = p.GetPoint2dAt(i);
                    p.SetPointAt(i, new Point2d(Math.Round(v.X, decimals), Math.Round(v.Y, decimals)));
                }
                for (int i = p.NumberOfVertices - 1; i > 0; i--)
                {
                    if (p.GetPoint2dAt(i).GetDistanceTo(p.GetPoint2dAt(i - 1)) < tolerance) p.RemoveVertexAt(i);
                }
            });

        /// <summary>By the sign of the polyline's area: negative is clockwise.</summary>
        public static ClockwiseDirection CheckClockwiseDirection(this Polyline pl)
        {
            double area = 0;
            for (int i = 0, n = pl.NumberOfVertices; i < n; i++)
            {
                Point2d a = pl.GetPoint2dAt(i), b = pl.GetPoint2dAt((i + 1) % n);
                area += a.X * b.Y - b.X * a.Y;
            }
            return area < 0 ? ClockwiseDirection.Clockwise : ClockwiseDirection.CounterClockwise;
        }

        /// <summary>The vertices in reverse order; the polyline is closed or opened as asked.</summary>
        public static void FlipPolyline(this Polyline pl, bool closed) =>
            Edit(pl, (p) =>
            {
                var vertices = Enumerable.Range(0, p.NumberOfVertices).Select(p.GetPoint2dAt).Reverse().ToList();
                for (int i = 0; i < vertices.Count; i++) p.SetPointAt(i, vertices[i]);
                p.Closed = closed;
            });

        public static Point3d GetMidPoint(this Polyline pl) =>
            PointTools.GetMidPoint(pl.GeometricExtents.MinPoint, pl.GeometricExtents.MaxPoint);

        public static string PrintPoints(this Point3dCollection pts, int decimals)
        {
            var text = new StringBuilder();
            foreach (Point3d p in pts)
            {
                text.AppendLine(Math.Round(p.X, decimals).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(p.Y, decimals).ToString(CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        private static void Edit(Polyline pl, Action<Polyline> change) =>
            DManager.Run((tr) =>
            {
                change((Polyline)tr.GetObject(pl.ObjectId, OpenMode.ForWrite));
                return pl;
            }, "Error al editar la polilínea");
    }
}

namespace Nameless.Libraries.HoukagoTeaTime.Mio.Structures
{
    public class LayerStatus
    {
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsLocked { get; set; }

        /// <summary>Thawed, on and unlocked.</summary>
        public static LayerStatus Functional() => new LayerStatus();
    }
}

namespace Nameless.Libraries.HoukagoTeaTime.Mio.Entities
{
    /// <summary>A layer of the active drawing. The static members pass over a name that is not a layer of the drawing.</summary>
    public class AutoCADLayer
    {
        /// <summary>That layer, made when missing.</summary>
        public AutoCADLayer(string name)
        {
            LayerName = name;
            DManager.Run((tr) =>
            {
                var table = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead);
                return table.Has(name) ? table[name] : table.Add(new LayerTableRecord { Name = name });
            }, "Error al crear la capa " + name);
        }

        public string LayerName { get; }

        private static Database Db => Application.DocumentManager.MdiActiveDocument.Database;

        public static AutoCADLayer GetCurrentLayer() =>
            new AutoCADLayer(DManager.Run((tr) => ((LayerTableRecord)tr.GetObject(Db.Clayer, OpenMode.ForRead)).Name, "Error al leer la capa actual"));

        public static void SetCurrentLayer(AutoCADLayer layer) =>
            DManager.Run((tr) => Db.Clayer = ((LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead))[layer.LayerName], "Error al cambiar la capa actual");

        public static List<string> ListLayers() =>
            DManager.Run((tr) => ((LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name).ToList(), "Error al listar las capas");

        public static LayerStatus GetLayerStatus(string name) =>
            DManager.Run((tr) =>
            {
                var layer = Record(tr, name, OpenMode.ForRead);
                return layer == null ? null : new LayerStatus { IsFrozen = layer.IsFrozen, IsOff = layer.IsOff, IsLocked = layer.IsLocked };
            }, "Error al leer el estado de la capa " + name);

        public static void SetLayerStatus(string name, LayerStatus status) => UpdateStatus(new List<string> { name }, status);

        public static void UpdateStatus(List<string> names, LayerStatus status) =>
            Update(names, (layer) =>
            {
                layer.IsFrozen = status.IsFrozen;
                layer.IsOff = status.IsOff;
                layer.IsLocked = status.IsLocked;
            });

        public static void UpdateFreezeStatus(List<string> names, bool freeze) => Update(names, (layer) => layer.IsFrozen = freeze);

        /// <summary>Moves the entities onto the layer; no layer, no move.</summary>
        public static void UpdateLayer(ObjectIdCollection ids, AutoCADLayer layer)
        {
            if (layer == null) return;
            DManager.Run((tr) =>
            {
                foreach (ObjectId id in ids) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Layer = layer.LayerName;
                return ids.Count;
            }, "Error al cambiar de capa");
        }

        private static LayerTableRecord Record(Transaction tr, string name, OpenMode mode)
        {
            var table = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead);
            return table.Has(name) ? (LayerTableRecord)tr.GetObject(table[name], mode) : null;
        }

        private static void Update(List<string> names, Action<LayerTableRecord> change) =>
            DManager.Run((tr) =>
            {
                foreach (var layer in names.Select(n => Record(tr, n, OpenMode.ForWrite)).Where(l => l != null)) change(layer);
                return names.Count;
            }, "Error al actualizar las capas");
    }
}

// Stand-in for AutoCAD Map 3D (the host program): the drawing database held in memory. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    /// <summary>
    /// Only four group codes are kept. AutoCAD's DxfCode has many more, and gives these four the
    /// same numbers.
    /// </summary>
    public enum DxfCode { Operator = -4, Start = 0, Text = 1, LayerName = 8 }

    public enum HatchLoopTypes { Outermost = 16 }

    public enum HatchPatternType { PreDefined = 1 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer
    {
        private readonly List<TypedValue> values;
        public ResultBuffer(params TypedValue[] values) { this.values = new List<TypedValue>(values); }
        public TypedValue[] AsArray() => values.ToArray();
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
        public static ObjectId Null => new ObjectId();
        public bool IsNull => Object == null;
        public bool IsErased => Object != null && Object.IsErased;
        public Handle Handle => Object == null ? new Handle(0) : Object.Handle;
        public Database Database => Object?.Database;

        /// <summary>Opens the object through the top transaction, as AutoCAD does.</summary>
        public DBObject GetObject(OpenMode mode)
        {
            var tr = Database?.TransactionManager.TopTransaction;
            if (tr == null) throw new Runtime.Exception("eNoActiveTransactions");
            return tr.GetObject(this, mode);
        }

        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Object, b.Object);
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object obj) => obj is ObjectId other && this == other;
        public override int GetHashCode() => Object == null ? 0 : Object.GetHashCode();
        public override string ToString() => "(" + Handle + ")";
    }

    public class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] values) { ids.AddRange(values); }
        public int Count => ids.Count;
        public ObjectId this[int index] => ids[index];
        public int Add(ObjectId value) { ids.Add(value); return ids.Count - 1; }
        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    public class DBObjectCollection : IEnumerable
    {
        private readonly List<DBObject> objects = new List<DBObject>();
        public int Count => objects.Count;
        public int Add(DBObject value) { objects.Add(value); return objects.Count - 1; }
        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public abstract class DBObject : RXObject
    {
        public Handle Handle { get; internal set; }
        public Database Database { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; private set; }
        public ObjectId ExtensionDictionary { get; private set; }

        /// <summary>
        /// Only the flag is set, whatever the open mode. AutoCAD throws eNotOpenForWrite when the
        /// object is not open for write.
        /// </summary>
        public void Erase() { IsErased = true; }

        public void CreateExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull) ExtensionDictionary = Database.Add(new DBDictionary());
        }

        /// <summary>The state a transaction puts back when it is not committed: every field, lists and dictionaries copied.</summary>
        internal object[] Snapshot() => Fields(GetType()).Select(f => CopyOf(f.GetValue(this))).ToArray();

        internal void Restore(object[] state)
        {
            var fields = Fields(GetType());
            for (int i = 0; i < fields.Count; i++) fields[i].SetValue(this, CopyOf(state[i]));
        }

        private static List<FieldInfo> Fields(Type type)
        {
            var fields = new List<FieldInfo>();
            for (var t = type; t != typeof(RXObject); t = t.BaseType)
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fields;
        }

        private static object CopyOf(object value)
        {
            if (value == null || !value.GetType().IsGenericType) return value;
            var type = value.GetType();
            if (type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type, value);
            if (type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return Activator.CreateInstance(type, value, type.GetProperty("Comparer").GetValue(value));
            return value;
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        /// <summary>The points that selection by geometry tests: vertices, an insertion point, extents corners.</summary>
        internal abstract IEnumerable<Point3d> DefiningPoints { get; }

        /// <summary>The edges that a crossing selection tests, as pairs of points.</summary>
        internal virtual IEnumerable<Point3d[]> Edges
        {
            get
            {
                var e = GeometricExtents;
                var c = new[] { e.MinPoint, new Point3d(e.MaxPoint.X, e.MinPoint.Y, 0), e.MaxPoint, new Point3d(e.MinPoint.X, e.MaxPoint.Y, 0) };
                for (int i = 0; i < 4; i++) yield return new[] { c[i], c[(i + 1) % 4] };
            }
        }

        public virtual Extents3d GeometricExtents => ExtentsOf(DefiningPoints);

        internal static Extents3d ExtentsOf(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new Runtime.Exception("eInvalidExtents");
            return new Extents3d(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                                 new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }

        /// <summary>The geometry as the drawing file and its print write it.</summary>
        internal abstract string Geometry { get; }
    }

    public class Polyline : Entity
    {
        private List<Point2d> vertices = new List<Point2d>();

        public bool Closed { get; set; }
        public int NumberOfVertices => vertices.Count;
        public Point2d GetPoint2dAt(int index) => vertices[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(vertices[index].X, vertices[index].Y, 0);
        /// <summary>
        /// Bulge and widths are ignored, so every segment stays straight. AutoCAD stores them, and
        /// there a bulge makes an arc.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => vertices.Insert(index, pt);
        public void RemoveVertexAt(int index) => vertices.RemoveAt(index);
        public void SetPointAt(int index, Point2d pt) => vertices[index] = pt;

        public void TransformBy(Matrix3d transform)
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                var p = transform.Apply(GetPoint3dAt(i));
                vertices[i] = new Point2d(p.X, p.Y);
            }
        }

        internal override IEnumerable<Point3d> DefiningPoints => vertices.Select(v => new Point3d(v.X, v.Y, 0));

        internal override IEnumerable<Point3d[]> Edges
        {
            get
            {
                int n = vertices.Count, last = Closed ? n : n - 1;
                for (int i = 0; i < last; i++) yield return new[] { GetPoint3dAt(i), GetPoint3dAt((i + 1) % n) };
            }
        }

        internal override string Geometry => string.Join(" ", vertices.Select(v => StandInHost.Format(v.X, v.Y))) + (Closed ? " CLOSED" : "");
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 1;
        internal override IEnumerable<Point3d> DefiningPoints { get { yield return Position; } }
        internal override IEnumerable<Point3d[]> Edges => Enumerable.Empty<Point3d[]>();

        /// <summary>A box as high as the text and 0.6 of its height wide for each character.</summary>
        public override Extents3d GeometricExtents => TextBox(Position, Height, TextString);

        /// <summary>
        /// A fixed estimate that ignores font, style, rotation and alignment. AutoCAD measures the
        /// text as drawn with its style.
        /// </summary>
        internal static Extents3d TextBox(Point3d at, double height, string text) =>
            new Extents3d(at, new Point3d(at.X + Math.Max(1, text.Length) * 0.6 * height, at.Y + height, at.Z));

        internal override string Geometry => StandInHost.Format(Position.X, Position.Y) + " " + TextString;
    }

    public class AttributeReference : DBText { }

    public class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        /// <summary>
        /// Gives Contents with any formatting codes left in. AutoCAD's MText.Text gives the text
        /// with them stripped.
        /// </summary>
        public string Text => Contents;
        public double TextHeight { get; set; } = 1;
        internal override IEnumerable<Point3d> DefiningPoints { get { yield return Location; } }
        internal override IEnumerable<Point3d[]> Edges => Enumerable.Empty<Point3d[]>();
        public override Extents3d GeometricExtents => DBText.TextBox(Location, TextHeight, Contents);
        internal override string Geometry => StandInHost.Format(Location.X, Location.Y) + " " + Contents;
    }

    public class AttributeCollection : IEnumerable
    {
        internal readonly List<ObjectId> Ids = new List<ObjectId>();
        public int Count => Ids.Count;
        public ObjectId this[int index] => Ids[index];
        public IEnumerator GetEnumerator() => Ids.GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public Point3d Position { get; set; }
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();
        internal override IEnumerable<Point3d> DefiningPoints { get { yield return Position; } }
        internal override IEnumerable<Point3d[]> Edges => Enumerable.Empty<Point3d[]>();

        /// <summary>
        /// A fixed one-unit square around the insertion point. AutoCAD computes the extents from
        /// the block's definition, scale and rotation.
        /// </summary>
        public override Extents3d GeometricExtents =>
            new Extents3d(new Point3d(Position.X - 0.5, Position.Y - 0.5, 0), new Point3d(Position.X + 0.5, Position.Y + 0.5, 0));

        internal override string Geometry => StandInHost.Format(Position.X, Position.Y) + " " +
            string.Join(" ", AttributeCollection.Ids.Select(id => ((AttributeReference)id.Object).TextString));
    }

    public class Line : Entity
    {
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        internal override IEnumerable<Point3d> DefiningPoints { get { yield return StartPoint; yield return EndPoint; } }
        internal override IEnumerable<Point3d[]> Edges { get { yield return new[] { StartPoint, EndPoint }; } }
        internal override string Geometry => StandInHost.Format(StartPoint.X, StartPoint.Y) + " " + StandInHost.Format(EndPoint.X, EndPoint.Y);
    }

    public class Circle : Entity
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; }
        public double Radius { get; set; }

        /// <summary>
        /// Only the corners of the bounding square are given. A crossing test through the inherited
        /// Edges therefore sees a square, while AutoCAD tests the circle itself.
        /// </summary>
        internal override IEnumerable<Point3d> DefiningPoints
        {
            get
            {
                yield return new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z);
                yield return new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z);
            }
        }

        internal override string Geometry => StandInHost.Format(Center.X, Center.Y) + " " + StandInHost.Format(Radius);
    }

    public class Hatch : Entity
    {
        private List<ObjectId> boundary = new List<ObjectId>();

        public double PatternScale { get; set; } = 1;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public string PatternName { get; private set; } = "";

        public void SetHatchPattern(HatchPatternType patternType, string patternName) { PatternName = patternName; }

        /// <summary>
        /// The loop type is ignored and only the boundary ids are stored, so the hatch follows
        /// later changes to those entities. AutoCAD computes the loop geometry from them when the
        /// loop is appended.
        /// </summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            foreach (ObjectId id in dbObjIds) boundary.Add(id);
        }

        internal override IEnumerable<Point3d> DefiningPoints
        {
            get
            {
                var e = ExtentsOf(boundary.Where(id => !id.IsNull).SelectMany(id => ((Entity)id.Object).DefiningPoints));
                return new[] { e.MinPoint, e.MaxPoint };
            }
        }

        internal override string Geometry => string.Join(" ", boundary.Select(id => id.Handle.ToString()));
    }

    public class ViewTableRecord : DBObject
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; } = new ResultBuffer();
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        private Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName) => entries.ContainsKey(entryName);

        public ObjectId GetAt(string entryName)
        {
            if (!entries.TryGetValue(entryName, out var id)) throw new Runtime.Exception("eKeyNotFound");
            return id;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            var id = newValue.Database == null ? Database.Add(newValue) : newValue.ObjectId;
            entries[searchKey] = id;
            return id;
        }

        public IEnumerator GetEnumerator() => entries.Select(e => new DBDictionaryEntry(e.Key, e.Value)).GetEnumerator();
    }

    public class LayerTableRecord : DBObject
    {
        public string Name { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsLocked { get; set; }
        public bool IsHidden { get; set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    }

    public class LayerTable : DBObject, IEnumerable
    {
        private Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string key) => records.ContainsKey(key);

        public ObjectId this[string key]
        {
            get
            {
                if (!records.TryGetValue(key, out var id)) throw new Runtime.Exception("eKeyNotFound");
                return id;
            }
        }

        public ObjectId Add(LayerTableRecord value)
        {
            if (Has(value.Name)) throw new Runtime.Exception("eDuplicateRecordName");
            var id = Database.Add(value);
            records.Add(value.Name, id);
            return id;
        }

        public IEnumerator GetEnumerator() => records.Values.GetEnumerator();
    }

    public class BlockTableRecord : DBObject, IEnumerable
    {
        private List<ObjectId> entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            // There is no check that the space is open for write or that the entity is not yet in
            // a database. AutoCAD throws eNotOpenForWrite or eAlreadyInDb in those cases.
            var id = Database.Add(entity);
            entities.Add(id);
            return id;
        }

        internal void Insert(Entity entity, long handle)
        {
            entities.Add(Database.Add(entity, handle));
        }

        public IEnumerator GetEnumerator() => entities.GetEnumerator();
    }

    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly Transaction outer;
        private readonly Dictionary<DBObject, object[]> saved = new Dictionary<DBObject, object[]>();
        private readonly List<DBObject> added = new List<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager, Transaction outer) { this.manager = manager; this.outer = outer; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new Runtime.Exception("eNullObjectId");
            if (id.IsErased) throw new Runtime.Exception("eWasErased");
            // Read and write give the same object, and nothing stops changes to one opened for
            // read; those changes are then not undone on abort. AutoCAD throws eNotOpenForWrite
            // for such changes.
            if (mode == OpenMode.ForWrite) Save(id.Object);
            return id.Object;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && !added.Contains(obj)) added.Add(obj);
        }

        internal void Save(DBObject obj)
        {
            if (!saved.ContainsKey(obj) && !added.Contains(obj)) saved.Add(obj, obj.Snapshot());
        }

        public void Commit()
        {
            if (outer != null)
            {
                foreach (var s in saved) if (!outer.saved.ContainsKey(s.Key)) outer.saved.Add(s.Key, s.Value);
                outer.added.AddRange(added);
            }
            End();
        }

        /// <summary>Without Commit, what was opened for write gets its earlier state back and what was added is dropped.</summary>
        public void Dispose()
        {
            if (ended) return;
            foreach (var s in saved) s.Key.Restore(s.Value);
            foreach (var obj in added) obj.Database?.Remove(obj);
            End();
        }

        private void End()
        {
            ended = true;
            manager.Pop(this);
        }
    }

    public class TransactionManager
    {
        private readonly Stack<Transaction> open = new Stack<Transaction>();
        public Transaction TopTransaction => open.Count > 0 ? open.Peek() : null;

        public Transaction StartTransaction()
        {
            var tr = new Transaction(this, TopTransaction);
            open.Push(tr);
            return tr;
        }

        internal void Pop(Transaction tr)
        {
            if (open.Count > 0 && open.Peek() == tr) open.Pop();
        }
    }

    public class Database
    {
        private readonly SortedDictionary<long, DBObject> objects = new SortedDictionary<long, DBObject>();
        private long nextHandle;

        internal Database(long firstFreeHandle)
        {
            nextHandle = firstFreeHandle;
            TransactionManager = new TransactionManager();
            LayerTableId = Add(new LayerTable());
            NamedObjectsDictionaryId = Add(new DBDictionary());
            CurrentSpaceId = Add(new BlockTableRecord());
            Clayer = ((LayerTable)LayerTableId.Object).Add(new LayerTableRecord { Name = "0" });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; }
        internal Autodesk.Gis.Map.ObjectData.Tables ODTables { get; } = new Autodesk.Gis.Map.ObjectData.Tables();

        public ObjectId Clayer { get; set; }

        internal LayerTable LayerTable => (LayerTable)LayerTableId.Object;

        internal LayerTableRecord Layer(string name) =>
            LayerTable.Has(name) ? (LayerTableRecord)LayerTable[name].Object : null;

        /// <summary>A layer that an entity names is made when first used, as when a drawing is read.</summary>
        internal LayerTableRecord LayerOrNew(string name) =>
            Layer(name) ?? (LayerTableRecord)LayerTable.Add(new LayerTableRecord { Name = name }).Object;

        /// <summary>The entities of model space that are not erased, in handle order.</summary>
        internal IEnumerable<Entity> Entities =>
            ((BlockTableRecord)CurrentSpaceId.Object).Cast<ObjectId>().Where(id => !id.IsErased).Select(id => (Entity)id.Object).OrderBy(e => e.Handle.Value);

        internal bool IsVisible(Entity e)
        {
            var layer = Layer(e.Layer);
            return layer == null || (!layer.IsFrozen && !layer.IsOff);
        }

        internal DBObject Find(long handle) => objects.TryGetValue(handle, out var obj) ? obj : null;

        internal ObjectId Add(DBObject obj, long handle = 0)
        {
            obj.Handle = new Handle(handle == 0 ? nextHandle++ : handle);
            obj.Database = this;
            objects[obj.Handle.Value] = obj;
            // Every new object joins the top transaction by itself, so a later call to
            // AddNewlyCreatedDBObject changes nothing here. In AutoCAD the object is tied to the
            // transaction only by that call.
            TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(obj, true);
            return obj.ObjectId;
        }

        internal void Remove(DBObject obj)
        {
            objects.Remove(obj.Handle.Value);
            obj.Erase();
        }
    }
}

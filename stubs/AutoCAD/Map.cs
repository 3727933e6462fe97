// Stand-in for AutoCAD Map 3D (the host program): the Map project and its object data tables. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Gis.Map.Constants;
using Autodesk.Gis.Map.Utilities;
using OpenMode = Autodesk.Gis.Map.Constants.OpenMode;

namespace Autodesk.Gis.Map
{
    public class ProjectCollection
    {
        public Project.ProjectModel GetProject(Document document) => new Project.ProjectModel(document.Database);
    }
}

namespace Autodesk.Gis.Map.HostMapApplicationServices
{
    public static class Application
    {
        public static ProjectCollection Projects { get; } = new ProjectCollection();
    }
}

namespace Autodesk.Gis.Map.Project
{
    public class ProjectModel
    {
        private readonly Database database;
        internal ProjectModel(Database database) { this.database = database; }
        public ObjectData.Tables ODTables => database.ODTables;
    }
}

namespace Autodesk.Gis.Map.Constants
{
    public enum DataType { UnknownType = 0, Integer = 1, Real = 2, Character = 3, Point = 4 }

    public enum OpenMode { OpenForRead = 0, OpenForWrite = 1 }
}

namespace Autodesk.Gis.Map.Utilities
{
    public class MapValue
    {
        internal MapValue(DataType type) { Type = type; StrValue = ""; }

        public DataType Type { get; }
        public int Int32Value { get; private set; }
        public string StrValue { get; private set; }
        public double DoubleValue { get; private set; }
        public Point3d Point { get; private set; }

        public MapValue Assign(int value) { Int32Value = value; return this; }
        public MapValue Assign(string value) { StrValue = value ?? ""; return this; }
        public MapValue Assign(double value) { DoubleValue = value; return this; }

        internal MapValue Copy() => new MapValue(Type) { Int32Value = Int32Value, StrValue = StrValue, DoubleValue = DoubleValue, Point = Point };

        internal void Parse(string text)
        {
            var c = CultureInfo.InvariantCulture;
            switch (Type)
            {
                case DataType.Integer: Int32Value = int.Parse(text, c); break;
                case DataType.Real: DoubleValue = double.Parse(text, c); break;
                case DataType.Point:
                    var xy = text.Split(',');
                    Point = new Point3d(double.Parse(xy[0], c), double.Parse(xy[1], c), 0);
                    break;
                default: StrValue = text; break;
            }
        }

        public override string ToString()
        {
            switch (Type)
            {
                case DataType.Integer: return Int32Value.ToString(CultureInfo.InvariantCulture);
                case DataType.Real: return DoubleValue.ToString(CultureInfo.InvariantCulture);
                case DataType.Point: return Point.X.ToString(CultureInfo.InvariantCulture) + "," + Point.Y.ToString(CultureInfo.InvariantCulture);
                default: return StrValue;
            }
        }
    }
}

namespace Autodesk.Gis.Map.ObjectData
{
    public class FieldDefinition
    {
        internal FieldDefinition(string name, DataType type) { Name = name; Type = type; }
        public string Name { get; }
        public DataType Type { get; }
    }

    public class FieldDefinitions : IEnumerable
    {
        private readonly List<FieldDefinition> fields;
        internal FieldDefinitions(IEnumerable<FieldDefinition> fields) { this.fields = fields.ToList(); }
        public int Count => fields.Count;
        public FieldDefinition this[int index] => fields[index];
        public IEnumerator GetEnumerator() => fields.GetEnumerator();
    }

    public class Record
    {
        private readonly List<MapValue> values;

        internal Record(Table table, long owner, int index, IEnumerable<MapValue> values)
        {
            Table = table; Owner = owner; Index = index; this.values = values.ToList();
        }

        internal Table Table { get; }
        internal long Owner { get; }
        internal int Index { get; }
        public string TableName => Table.Name;
        public int Count => values.Count;
        public MapValue this[int index] => values[index];

        internal Record Copy() => new Record(Table, Owner, Index, values.Select(v => v.Copy()));

        /// <summary>FIELD=value for each field, as the printed drawing writes it.</summary>
        public override string ToString() => string.Join(" ", values.Select((v, i) => Table.FieldDefinitions[i].Name + "=" + v));
    }

    /// <summary>Copies of the records of an object; only UpdateRecord stores a change.</summary>
    public class Records : IEnumerable, IDisposable
    {
        private readonly List<Record> records;
        internal Records(IEnumerable<Record> records) { this.records = records.Select(r => r.Copy()).ToList(); }
        public int Count => records.Count;
        public IEnumerator GetEnumerator() => records.GetEnumerator();
        public void UpdateRecord(Record record) => record.Table.Store(record);

        /// <summary>The copies hold no resource of the drawing.</summary>
        public void Dispose() => records.Clear();
    }

    public class Table
    {
        private readonly Dictionary<long, List<Record>> byObject = new Dictionary<long, List<Record>>();

        internal Table(string name, IEnumerable<FieldDefinition> fields)
        {
            Name = name;
            FieldDefinitions = new FieldDefinitions(fields);
        }

        public string Name { get; }
        public FieldDefinitions FieldDefinitions { get; }

        /// <summary>
        /// openOptions, openMode and returnErasedRecords are ignored in this stub, and UpdateRecord
        /// stores a change whatever mode was asked for; the Map API honors these arguments.
        /// </summary>
        public Records GetObjectTableRecords(uint openOptions, ObjectId id, OpenMode openMode, bool returnErasedRecords) =>
            new Records(RecordsOf(id.Handle.Value));

        internal List<Record> RecordsOf(long handle) => byObject.TryGetValue(handle, out var list) ? list : new List<Record>();

        /// <summary>A new record on the object: fields left out hold 0 or "".</summary>
        internal void Attach(ObjectId id, IDictionary<string, string> values)
        {
            var handle = id.Handle.Value;
            if (!byObject.ContainsKey(handle)) byObject[handle] = new List<Record>();
            var fields = FieldDefinitions.Cast<FieldDefinition>().Select(f =>
            {
                var value = new MapValue(f.Type);
                if (values.TryGetValue(f.Name, out var text)) value.Parse(text);
                return value;
            });
            byObject[handle].Add(new Record(this, handle, byObject[handle].Count, fields));
        }

        internal void Store(Record record) => byObject[record.Owner][record.Index] = record.Copy();
    }

    public class Tables
    {
        private readonly List<Table> tables = new List<Table>();

        public string[] GetTableNames() => tables.Select(t => t.Name).ToArray();

        public bool IsTableDefined(string name) => tables.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public Table this[string name] => tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new Autodesk.AutoCAD.Runtime.Exception("ErrorCode: TableNotFound " + name);

        /// <summary>The records of every table on the object.</summary>
        public Records GetObjectRecords(uint openOptions, ObjectId id, OpenMode openMode, bool returnErasedRecords) =>
            new Records(tables.SelectMany(t => t.RecordsOf(id.Handle.Value)));

        internal void Add(Table table) => tables.Add(table);
    }
}

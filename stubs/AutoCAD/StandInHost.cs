// Stand-in for AutoCAD Map 3D (the host program): opens the drawing file, loads a plug-in as NETLOAD does, runs the
// command line (the plug-in's commands and the built-ins ZOOM, REGEN and -BOUNDARY) and prints the drawing.
// ../shared/host.md describes it. Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Gis.Map.Constants;
using Autodesk.Gis.Map.ObjectData;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using OpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class StandInHost
    {
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly LinkedList<string> Sent = new LinkedList<string>();
        private static List<string> held;
        private static TextReader input = TextReader.Null;
        private static bool atLineStart = true;

        public static Document Open(string path) => Open(File.ReadAllText(path), Path.GetFileName(path));

        /// <summary>Reads a drawing file's text (host.md) and makes it the active document.</summary>
        public static Document Open(string drawing, string name)
        {
            var lines = drawing.Split('\n').Select(l => (l.Contains('#') ? l.Substring(0, l.IndexOf('#')) : l).Trim()).Where(l => l.Length > 0).ToList();
            var entityWords = new[] { "PLINE", "TEXT", "MTEXT", "INSERT" };
            var db = new Database(lines.Count(l => entityWords.Contains(FirstWord(l))) + 1);
            var space = (BlockTableRecord)db.CurrentSpaceId.Object;
            long handle = 0;
            Entity last = null;
            foreach (var line in lines)
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var rest = Regex.Match(line, @"^\S+\s+\S+\s+\S+\s?(.*)$").Groups[1].Value;
                switch (words[0].ToUpperInvariant())
                {
                    case "LAYER":
                        var layer = db.LayerOrNew(words[1]);
                        foreach (var flag in words.Skip(2).Select(w => w.ToUpperInvariant()))
                        {
                            if (flag == "FROZEN") layer.IsFrozen = true;
                            else if (flag == "OFF") layer.IsOff = true;
                            else if (flag == "LOCKED") layer.IsLocked = true;
                            else if (flag.StartsWith("COLOR=")) layer.Color = Color.Parse(flag.Substring(6));
                        }
                        continue;
                    case "TABLE":
                        db.ODTables.Add(new Table(words[1], words.Skip(2).Select(w => w.Split(':'))
                            .Select(f => new FieldDefinition(f[0], (DataType)Enum.Parse(typeof(DataType), f[1], true)))));
                        continue;
                    case "OD":
                        var table = db.ODTables[words[1]];
                        var values = words.Skip(2).Select(w => w.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0], kv => kv[1], StringComparer.OrdinalIgnoreCase);
                        table.Attach(last.ObjectId, values);
                        continue;
                    case "PLINE":
                        var pline = new Polyline { Closed = words.Last().ToUpperInvariant() == "CLOSED" };
                        foreach (var w in words.Skip(2).Where(w => w.Contains(','))) pline.AddVertexAt(pline.NumberOfVertices, ParsePoint2d(w), 0, 0, 0);
                        last = pline;
                        break;
                    case "TEXT":
                        last = new DBText { Position = ParsePoint(words[2]), TextString = rest };
                        break;
                    case "MTEXT":
                        last = new MText { Location = ParsePoint(words[2]), Contents = rest };
                        break;
                    case "INSERT":
                        last = new BlockReference { Position = ParsePoint(words[2]) };
                        break;
                    default:
                        throw new FormatException("Unknown drawing line: " + line);
                }
                last.Layer = db.LayerOrNew(words[1]).Name;
                space.Insert(last, ++handle);
                if (last is BlockReference block)
                {
                    block.AttributeCollection.Ids.Add(db.Add(new AttributeReference { Position = block.Position, TextString = rest, Layer = block.Layer }));
                }
            }

            var doc = new Document(db, name);
            Application.DocumentManager.MdiActiveDocument = doc;
            Sent.Clear();
            doc.Editor.ZoomExtents();
            return doc;
        }

        /// <summary>Registers every [CommandMethod] of the assembly, as NETLOAD does.</summary>
        public static void NetLoad(Assembly assembly)
        {
            foreach (var method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                var attribute = method.GetCustomAttribute<CommandMethodAttribute>();
                if (attribute != null) Commands[attribute.GlobalName] = method;
            }
        }

        /// <summary>Runs the command line until the input ends; then every prompt gets an empty answer.</summary>
        public static void Run(TextReader commandLine)
        {
            input = commandLine;
            string line;
            while ((line = Next()) != null)
            {
                if (line.Trim().Length > 0) Execute(line.Trim());
            }
            input = TextReader.Null;
        }

        private static void Execute(string name)
        {
            Write((atLineStart ? "" : "\n") + "Command: " + name + "\n");
            var doc = Application.DocumentManager.MdiActiveDocument;
            var global = name.TrimStart('_').ToUpperInvariant();
            if (global != "ZOOM" && global != "REGEN" && global != "-BOUNDARY" && !Commands.ContainsKey(global))
            {
                Write("Unknown command \"" + global + "\".  Press F1 for help.\n");
                return;
            }

            held = new List<string>();
            bool ended = true;
            try
            {
                if (global == "ZOOM") Zoom(doc);
                else if (global == "REGEN") Write("Regenerating model.\n");
                else if (global == "-BOUNDARY") Boundary(doc);
                else Invoke(doc, Commands[global]);
            }
            catch (System.Exception ex)
            {
                ended = false;
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Write("\n" + inner.GetType().Name + ": " + inner.Message + "\n");
            }
            foreach (var answer in held) Sent.AddLast(answer);
            held = null;
            if (ended) doc.OnCommandEnded(global);
        }

        private static void Invoke(Document doc, MethodInfo method)
        {
            object target = null;
            if (!method.IsStatic && !doc.CommandObjects.TryGetValue(method.DeclaringType, out target))
            {
                target = Activator.CreateInstance(method.DeclaringType);
                doc.CommandObjects.Add(method.DeclaringType, target);
            }
            method.Invoke(target, null);
        }

        private static void Zoom(Document doc)
        {
            var answer = Ask("Specify corner of window or [Extents/Previous]: ").Trim().ToUpperInvariant();
            if (answer.StartsWith("E")) doc.Editor.ZoomExtents();
            else if (answer.StartsWith("P")) doc.Editor.ZoomPrevious();
            else if (TryParsePoint(answer, out var corner) && TryParsePoint(Ask("Specify opposite corner: "), out var opposite)) doc.Editor.ZoomWindow(corner, opposite);
        }

        private static void Boundary(Document doc)
        {
            var space = (BlockTableRecord)doc.Database.CurrentSpaceId.Object;
            while (TryParsePoint(Ask("Pick internal point: "), out var point))
            {
                var found = doc.Editor.TraceBoundary(point, true);
                foreach (Polyline outline in found) space.AppendEntity(outline);
                Write(found.Count == 0 ? "Valid hatch boundary not found.\n" : "BOUNDARY created " + found.Count + " polyline\n");
            }
        }

        /// <summary>The drawing as host.md prints it, in place of saving it.</summary>
        public static string Print()
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var text = new StringBuilder();
            foreach (ObjectId id in db.LayerTable)
            {
                var layer = (LayerTableRecord)id.Object;
                text.Append("LAYER " + layer.Name + (layer.IsFrozen ? " FROZEN" : "") + (layer.IsOff ? " OFF" : "") + (layer.IsLocked ? " LOCKED" : "") + " COLOR=" + layer.Color + "\n");
            }
            text.Append("CURRENT " + ((LayerTableRecord)db.Clayer.Object).Name + "\n");
            var types = new Dictionary<string, string> { { "LWPOLYLINE", "PLINE" } };
            foreach (var entity in db.Entities)
            {
                var dxf = RXObject.GetClass(entity.GetType()).DxfName;
                text.Append(entity.Handle + " " + (types.ContainsKey(dxf) ? types[dxf] : dxf) + " " + entity.Layer + " COLOR=" + entity.Color + " " + entity.Geometry + "\n");
                using (var records = db.ODTables.GetObjectRecords(0, entity.ObjectId, Autodesk.Gis.Map.Constants.OpenMode.OpenForRead, false))
                {
                    foreach (Record record in records) text.Append("  OD " + record.TableName + " " + record + "\n");
                }
                if (!entity.ExtensionDictionary.IsNull) AppendXrecords(text, "  ", (DBDictionary)entity.ExtensionDictionary.Object);
            }
            AppendXrecords(text, "", (DBDictionary)db.NamedObjectsDictionaryId.Object);
            return text.ToString();
        }

        private static void AppendXrecords(StringBuilder text, string indent, DBDictionary dictionary)
        {
            foreach (DBDictionaryEntry entry in dictionary)
            {
                if (entry.Value.Object is Xrecord xrecord && !xrecord.IsErased)
                    text.Append(indent + "XRECORD " + entry.Key + string.Concat(xrecord.Data.AsArray().Select(v => " " + v.Value)) + "\n");
            }
        }

        internal static void Write(string text)
        {
            if (text.Length == 0) return;
            Console.Out.Write(text);
            atLineStart = text.EndsWith("\n");
        }

        /// <summary>The next answer: what was sent to the command line first, then the input; null when both are spent.</summary>
        private static string Next()
        {
            if (Sent.Count == 0) return input.ReadLine();
            var answer = Sent.First.Value;
            Sent.RemoveFirst();
            return answer;
        }

        internal static string Ask(string prompt)
        {
            var answer = Next() ?? "";
            Write((atLineStart ? "" : "\n") + prompt + answer + "\n");
            return answer;
        }

        /// <summary>A space, \r or \n ends an answer, as Enter does.</summary>
        internal static void Send(string command)
        {
            var answers = command.Split(' ', '\r', '\n').ToList();
            if (answers.Count > 0 && answers.Last().Length == 0) answers.RemoveAt(answers.Count - 1);
            if (held != null) held.AddRange(answers);
            else foreach (var answer in answers) Sent.AddLast(answer);
        }

        private static string FirstWord(string line) => line.Split(' ', '\t')[0].ToUpperInvariant();

        internal static string Format(params double[] values) => string.Join(",", values.Select(v => Math.Round(v, 6).ToString(CultureInfo.InvariantCulture)));

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            var parts = text.Split(',');
            point = new Point3d();
            if (parts.Length < 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return false;
            point = new Point3d(x, y, 0);
            return true;
        }

        private static Point3d ParsePoint(string text) => TryParsePoint(text, out var p) ? p : throw new FormatException("Not a point: " + text);

        private static Point2d ParsePoint2d(string text)
        {
            var p = ParsePoint(text);
            return new Point2d(p.X, p.Y);
        }
    }
}

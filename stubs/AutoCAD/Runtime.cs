// Stand-in for AutoCAD Map 3D (the host program): command registration and runtime classes. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, NoHistory = 0x40000, NoUndoMarker = 0x80000 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public class RXClass
    {
        internal RXClass(string dxfName) { DxfName = dxfName; }
        public string DxfName { get; }
    }

    public class RXObject
    {
        private static readonly Dictionary<Type, string> DxfNames = new Dictionary<Type, string>
        {
            { typeof(Polyline), "LWPOLYLINE" }, { typeof(DBText), "TEXT" }, { typeof(MText), "MTEXT" },
            { typeof(BlockReference), "INSERT" }, { typeof(Hatch), "HATCH" }, { typeof(Line), "LINE" },
            { typeof(Circle), "CIRCLE" }, { typeof(Entity), "" }, { typeof(AttributeReference), "ATTRIB" },
        };

        public static RXClass GetClass(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                if (DxfNames.TryGetValue(t, out var name)) return new RXClass(name);
            }
            return new RXClass("");
        }
    }
}

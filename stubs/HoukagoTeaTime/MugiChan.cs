// Replacement for the library Nameless.Libraries.HoukagoTeaTime, which no registry serves: opening and casting
// objects, written from the plug-in's calls on top of the host stand-in (stubs/AutoCAD).
using Autodesk.AutoCAD.DatabaseServices;
using Nameless.Libraries.HoukagoTeaTime.Mio;

namespace Nameless.Libraries.HoukagoTeaTime.MugiChan
{
    public static class Summoner
    {
        public static Entity Entity(ObjectId id) => id.Entity<Entity>();
    }

    public static class Caster
    {
        public static T CastDBObject<T>(DBObject obj) where T : DBObject => (T)obj;
    }

    public static class AutoCADBlockReference
    {
        /// <summary>The text of the block's first attribute.</summary>
        public static string ExtractFirstValue(ObjectId blockId) =>
            DManager.Run((tr) =>
            {
                var block = (BlockReference)tr.GetObject(blockId, OpenMode.ForRead);
                return ((AttributeReference)tr.GetObject(block.AttributeCollection[0], OpenMode.ForRead)).TextString;
            }, "Error al leer el atributo del bloque");
    }
}

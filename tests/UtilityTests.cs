/*
 * Tests Map.Utility on a drawing with two object data tables and two polylines, where only the
 * first polyline carries records. Table T has one field of each type and CNR_T one text field.
 * Entities are found by a tiny crossing window, and each test reopens the drawing so that one
 * test's updates never reach another.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanvoTro.LANTANIA.Map;
using Xunit;

namespace LanvoTro.LANTANIA.Tests
{
    /// <summary>Map.Utility: object data tables and records of an entity.</summary>
    public class UtilityTests
    {
        private const string Data = "TABLE T I:Integer R:Real C:Character P:Point\nTABLE CNR_T C:Character\n" +
            "PLINE L 0,0 1,0 1,1 CLOSED\nOD T I=3 R=2.5 C=x P=1,2\nOD CNR_T C=y\nPLINE L 5,5 6,5 6,6 CLOSED\n";

        [Fact]
        public void UtilityListsTheTablesAndReadsAndUpdatesTheRecordOfAnEntity()
        {
            Host.Open(Data);
            var map = new Utility(Host.Doc);
            // Tables are listed in the order they are defined.
            Assert.Equal(new[] { "T", "CNR_T" }, map.GetODTableNames());
            Assert.True(map.ODTableExists("T"));
            Assert.False(map.ODTableExists("X"));

            Assert.True(map.RetrieveODRecordFromEntity("T", Id(0, 0), out var data));
            // Values come back typed: an int, a double, a string, and the point as Point(x,y,z)
            // text with z 0.
            Assert.Equal(new Dictionary<string, object> { { "I", 3 }, { "R", 2.5 }, { "C", "x" }, { "P", "Point(1,2,0)" } }, data);
            Assert.True(map.RetrieveODRecordFromEntity("CNR_T", Id(0, 0), out data));
            Assert.Equal(new Dictionary<string, object> { { "C", "y" } }, data);

            // The string "7" and the int 1 are accepted for typed fields. C, which is absent from
            // the dictionary, keeps x, and the CNR_T record is untouched.
            Assert.True(map.UpdateODRecordToEntity("T", Id(0, 0), new Dictionary<string, object> { { "I", "7" }, { "R", 1 }, { "P", "0,0" } }));
            Assert.Contains("  OD T I=7 R=1 C=x P=1,2\n  OD CNR_T C=y\n", Host.Drawing);
        }

        [Fact]
        public void UtilityRefusesAnUndefinedTableACnrTableAndAnEntityWithoutRecord()
        {
            Host.Open(Data);
            var map = new Utility(Host.Doc);
            var values = new Dictionary<string, object> { { "C", "z" } };
            Assert.False(map.RetrieveODRecordFromEntity("X", Id(0, 0), out var data));
            Assert.Equal("Object Data Table is not defined: X.", map.ErrorMsg);
            // CNR_T can be read, yet updating it reports the table as not defined.
            Assert.False(map.UpdateODRecordToEntity("CNR_T", Id(0, 0), values));
            Assert.Equal("Object Data Table is not defined: CNR_T.", map.ErrorMsg);
            // The second polyline has no T record: updating fails with the not-attached error,
            // while retrieving succeeds with empty data.
            Assert.False(map.UpdateODRecordToEntity("T", Id(5, 5), values));
            Assert.Equal("Object Data Table is not attached to Element: T.", map.ErrorMsg);
            Assert.True(map.RetrieveODRecordFromEntity("T", Id(5, 5), out data));
            Assert.Empty(data);
            // None of the failed calls changed the first polyline's records.
            Assert.Contains("  OD T I=3 R=2.5 C=x P=1,2\n  OD CNR_T C=y\n", Host.Drawing);
        }

        /// <summary>
        /// A 0.1-wide crossing window at (x, y) takes the first entity hit; the polylines have
        /// corners at 0,0 and 5,5.
        /// </summary>
        private static ObjectId Id(double x, double y) =>
            Host.Doc.Editor.SelectCrossingWindow(new Point3d(x, y, 0), new Point3d(x + 0.1, y + 0.1, 0), null).Value[0].ObjectId;
    }
}

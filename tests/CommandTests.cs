/*
 * Covers the remaining typed commands and the public helpers of Commands against the sample
 * drawing Host.Block. Typed-command tests answer prompts after each command name and check the
 * echoed log and the printed drawing. Helper tests wrap calls in Host.Call so their console output
 * is captured. Entities are picked by handle, by ALL, or by a polygon built with Square.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Nameless.Libraries.HoukagoTeaTime.Exceptions;
using Nameless.Libraries.HoukagoTeaTime.Mio;
using Xunit;

namespace LanvoTro.LANTANIA.Tests
{
    /// <summary>The other commands typed in the host, and the public calls of Commands.</summary>
    public class CommandTests
    {
        /// <summary>
        /// Each row pairs a typed command with the 4 command that does the capture, plus the record
        /// and hatch it must leave. The Detecta rows type a Detecta name, which zooms to extents
        /// and then runs that 4 command.
        /// </summary>
        [Theory]
        [InlineData("4MANZANAS", "4MANZANAS", "1 PLINE SMB_MANZANAS COLOR=BYLAYER 0,0 40,0 40,20 0,20 CLOSED\n  OD SMB_MANZANAS NUM_MANZANA=M7", "HATCH SMB_MANZANAS_STATUS COLOR=1 1\n")]
        [InlineData("4LOTES", "4LOTES", "OD SMB_LOTES NUM_LOTE=2 NUM_MANZANA=\n", "HATCH SMB_LOTES_STATUS COLOR=3 4\n")]
        [InlineData("4CUVS", "4CUVS", "OD SMB_CONSTRUCCIONES CUV=CUV0002 NUM_LOTE= ", "HATCH SMB_CONSTRUCCIONES_STATUS COLOR=1 8\n")]
        [InlineData("DetectaMANZANAS", "4MANZANAS", "OD SMB_MANZANAS NUM_MANZANA=M7", "HATCH SMB_MANZANAS_STATUS COLOR=1 1\n")]
        [InlineData("DetectaLOTES", "4LOTES", "OD SMB_LOTES NUM_LOTE=2 NUM_MANZANA=\n", "HATCH SMB_LOTES_STATUS COLOR=3 4\n")]
        [InlineData("DetectaCUVS", "4CUVS", "OD SMB_CONSTRUCCIONES CUV=CUV0002 NUM_LOTE= ", "HATCH SMB_CONSTRUCCIONES_STATUS COLOR=1 8\n")]
        public void FourCommandsCaptureEveryPolygonThenZoomBackAndDetectaRunsThemOnceAfterZoomExtents(string typed, string four, string record, string hatch)
        {
            var output = Host.Open(Host.Block, typed + "\nALL\nZOOM\nE\n");
            Assert.Contains(record, Host.Drawing);
            Assert.Contains(hatch, Host.Drawing);
            // After capturing, the 4 command zooms back with Previous, echoed right after its ALL
            // selection.
            Assert.Contains("Command: " + four + "\nSelect objects: ALL\nCommand: ZOOM\nSpecify corner of window or [Extents/Previous]: P\n", output);
            // Exactly one echo shows the 4 command runs once per typed command.
            Assert.Equal(1, CaptureTests.Count(output, "Command: " + four + "\n"));
            // A Detecta log starts with its own name, then its ZOOM answered with lowercase e,
            // then the 4 command.
            if (typed != four) Assert.StartsWith("Command: " + typed + "\nCommand: ZOOM\nSpecify corner of window or [Extents/Previous]: e\nCommand: " + four, output);
        }

        [Fact]
        public void ActualizaLoteWritesTheNumberOfEachPickedLot()
        {
            // Lots 3 and 4 are picked by handle on one line; no block capture ran, so NUM_MANZANA
            // stays empty.
            Host.Open(Host.Block, "ACTUALIZA_LOTE\n3 4\n");
            Assert.Contains("OD SMB_LOTES NUM_LOTE=1 NUM_MANZANA=\n", Host.Drawing);
            Assert.Contains("OD SMB_LOTES NUM_LOTE=2 NUM_MANZANA=\n", Host.Drawing);
            Assert.Contains("HATCH SMB_LOTES_STATUS COLOR=3 3\n", Host.Drawing);
        }

        [Fact]
        public void ActualizaCuvWritesTheCuvInsideThePickedBuilding()
        {
            // Building 7 is picked by handle, and the CUV label inside it is echoed as the field
            // and value written.
            var output = Host.Open(Host.Block, "ACTUALIZA_CUV\n7\n");
            Assert.Contains("Campo: CUV -> Valor: CUV0001", output);
            Assert.Contains("OD SMB_CONSTRUCCIONES CUV=CUV0001 NUM_LOTE= NUM_MANZANA=\n", Host.Drawing);
            Assert.Contains("HATCH SMB_CONSTRUCCIONES_STATUS COLOR=1 7\n", Host.Drawing);
        }

        [Fact]
        public void ActualizaCuvManualWritesThePickedCuvAndLotNumberInEitherOrder()
        {
            // A 6 and 5 9 pick a CUV label and a lot label in opposite orders for buildings 8 and
            // 7, and both orders fill CUV and NUM_LOTE.
            Host.Open(Host.Block, "ACTUALIZA_CUV_MANUAL\n8\nA 6\nACTUALIZA_CUV_MANUAL\n7\n5 9\n");
            Assert.Contains("OD SMB_CONSTRUCCIONES CUV=CUV0002 NUM_LOTE=2 NUM_MANZANA=\n", Host.Drawing);
            Assert.Contains("OD SMB_CONSTRUCCIONES CUV=CUV0001 NUM_LOTE=1 NUM_MANZANA=\n", Host.Drawing);

            // A single pick is refused with an error, and Host.Open reloads the drawing, so the
            // building's record stays empty.
            Assert.Contains("Error: Selecciona el CUV y el Numero de Lote", Host.Open(Host.Block, "ACTUALIZA_CUV_MANUAL\n8\n6\n"));
            Assert.Contains("OD SMB_CONSTRUCCIONES CUV= NUM_LOTE= NUM_MANZANA=\n", Host.Drawing);
        }

        [Fact]
        public void ActualizaCuvCommandsRefuseAPolylineOfAnotherLayerOrWithoutObjectData()
        {
            // Adds a triangle (handle B) with no object data and a CUV label inside it. Picking
            // lot 3 fails the layer check for both commands, and picking B fails because no record
            // is attached.
            var output = Host.Open(Host.Block + "PLINE SMB_CONSTRUCCIONES 50,5 55,5 55,10 CLOSED\nTEXT SMB_CUV 54,6 CUV0003\n",
                "ACTUALIZA_CUV\n3\nACTUALIZA_CUV_MANUAL\n3\nACTUALIZA_CUV\nB\n");
            Assert.Equal(2, CaptureTests.Count(output, "Error: Esa polilinea no es de la capa SMB_CUV"));
            Assert.Contains("Error: Object Data Table is not attached to Element: SMB_CONSTRUCCIONES.", output);
            // None of the three attempts wrote a CUV anywhere.
            Assert.DoesNotContain("CUV=CUV", Host.Drawing);
        }

        [Fact]
        public void FlipPolylinePrintsTheDirectionAndVerticesBeforeAndAfterReversingThem()
        {
            // Lot 3 runs counter-clockwise at first; the command prints its vertices, reverses
            // them, and prints the clockwise order, which the drawing keeps.
            var output = Host.Open(Host.Block, "FlipPolyline\n3\n");
            Assert.Contains("Sentido: CounterClockwise, Puntos en orden inicial:\n0,0\n20,0\n20,20\n0,20\n", output);
            Assert.Contains("Sentido: Clockwise, Nuevo orden de puntos:\n0,20\n20,20\n20,0\n0,0\n", output);
            Assert.Contains("3 PLINE SMB_LOTES COLOR=BYLAYER 0,20 20,20 20,0 0,0 CLOSED", Host.Drawing);
        }

        [Fact]
        public void CrearLotesTracesEachLabelsLotMarksTheLabelOutsideAndSavesTheResults()
        {
            // Same lots and labels as the BoundaryPoly test; the two ALL answers serve the
            // command's two selection prompts.
            var output = Host.Open("PLINE SMB_LOTES 0,0 20,0 20,20 0,20 CLOSED\nPLINE SMB_LOTES 20,0 40,0 40,20 20,20 CLOSED\n" +
                "TEXT SMB_NUM_LOTE 10,10 1\nMTEXT SMB_NUM_LOTE 30,10 2\nINSERT SMB_NUM_LOTE 60,10 3\n", "CREAR_LOTES\nALL\nALL\n");
            var drawing = Host.Drawing;
            // The original lots end up on the developer layer with their handles unchanged.
            Assert.Contains("1 PLINE SMB_LOTES_DESARROLLADOR COLOR=BYLAYER 0,0 20,0", drawing);
            Assert.Contains("2 PLINE SMB_LOTES_DESARROLLADOR COLOR=BYLAYER 20,0 40,0", drawing);
            // The new colour 7 outline over lot 1 gets an unknown handle, so it is read from the
            // drawing. The label's POLY xrecord holds it in decimal, hence the hex parse, e.g. 1F
            // gives 31.
            var outline = Regex.Match(drawing, @"\n(\w+) PLINE SMB_LOTES COLOR=7 0,0 20,0 20,20 0,20 CLOSED\n").Groups[1].Value;
            Assert.Contains("3 TEXT SMB_NUM_LOTE COLOR=BYLAYER 10,10 1\n  XRECORD POLY " + System.Convert.ToInt64(outline, 16) + "\n", drawing);
            Assert.Matches(@"\n\w+ PLINE SMB_LOTES COLOR=7 20,0 40,0 40,20 20,20 CLOSED\n", drawing);
            // One stroke of the red cross at the outside insert, running 0.5 either side of 60,10.
            Assert.Contains("LINE SMB_LOTES_ERROR COLOR=255,0,0 59.5,9.5 60.5,10.5\n", drawing);
            // Each label handle is saved with 1 for a traced lot or 0 for a failure, followed by
            // the validation flag.
            Assert.Contains("XRECORD HandleDbTextLotes 3|1 4|1 5|0\nXRECORD Validation True\n", drawing);
            Assert.Contains("exitosamente : 2, de un total de 3.", output);
            // Layer 0 is set to colour 7 and is current when the command ends.
            Assert.StartsWith("LAYER 0 COLOR=7\n", drawing);
            Assert.Contains("\nCURRENT 0\n", drawing);
        }

        [Fact]
        public void MySelectByCrossingPolygonEchoesTheVerticesAndReturnsTheEntitiesOfTheTypeInside()
        {
            Host.Open(Host.Block);
            ObjectIdCollection ids = null;
            // The type argument keeps only texts inside the 20x20 square: M7, 1 and CUV0001.
            // Vertices are echoed from 0, so the fourth is Punto: 3.
            var output = Host.Call(() => Assert.True(Commands.MySelectByCrossingPolygon<DBText>(Square(0, 0, 20), out ids)));
            Assert.Contains("Punto: 3 -> Valor: 0,20", output);
            Assert.Equal(new[] { "M7", "1", "CUV0001" }, ids.Cast<ObjectId>().Select(id => id.Entity<DBText>().TextString));

            // A square away from every entity returns false with an empty collection rather than
            // null.
            Host.Call(() => Assert.False(Commands.MySelectByCrossingPolygon<DBText>(Square(100, 100, 5), out ids)));
            Assert.Equal(0, ids.Count);
        }

        [Fact]
        public void UpdateColorRecoloursAHatchAndRefusesAnythingElse()
        {
            Host.Open(Host.Block, "ACTUALIZA_LOTE\n3\n");
            ObjectIdCollection hatches = null, lots = null;
            Host.Call(() => Commands.MySelectByCrossingPolygon<Hatch>(Square(0, 0, 20), out hatches));
            // UpdateColor needs only the id and recolours the hatch to the given RGB.
            Commands.UpdateColor(hatches[0], Color.FromRgb(1, 2, 3));
            Assert.Contains("HATCH SMB_LOTES_STATUS COLOR=1,2,3 3\n", Host.Drawing);

            Host.Call(() => Commands.MySelectByCrossingPolygon<Polyline>(Square(-1, -1, 2), out lots));
            // The polyline near the origin is not a hatch, so UpdateColor throws RomioException.
            Assert.Throws<RomioException>(() => Commands.UpdateColor(lots[0], Color.FromRgb(1, 2, 3)));
        }

        /// <summary>
        /// Corners counter-clockwise from (x, y); Square(0, 0, 20) gives 0,0 20,0 20,20 0,20, lot
        /// 1's outline.
        /// </summary>
        internal static Point3dCollection Square(double x, double y, double size)
        {
            var pts = new Point3dCollection();
            pts.Add(new Point3d(x, y, 0));
            pts.Add(new Point3d(x + size, y, 0));
            pts.Add(new Point3d(x + size, y + size, 0));
            pts.Add(new Point3d(x, y + size, 0));
            return pts;
        }
    }
}

/*
 * Checks the capture commands end to end: each test opens a drawing, types CAPTURA commands
 * answered with ALL, and reads the printed drawing and the command output. A polygon's number
 * comes from the label lying inside it and is written into its object data. Block numbers then
 * flow into lots and lot numbers into buildings, so commands are typed in block, lot, building
 * order when a later one needs an earlier value. Each polygon also gets a status hatch whose
 * colour differs with the outcome.
 */
using Xunit;

namespace LanvoTro.LANTANIA.Tests
{
    /// <summary>The CAPTURA commands: numbers from the texts inside each polygon, handed down from block to lots to buildings.</summary>
    public class CaptureTests
    {
        /// <summary>
        /// Two levels of one building: the same outline on SMB_CONSTRUCCIONES_PB and _P1, each with
        /// a CUV label on its own level layer. Both lie inside a lot whose record already holds
        /// block M1 and whose label is 1.
        /// </summary>
        private const string Levels = @"
TABLE SMB_LOTES NUM_LOTE:Character NUM_MANZANA:Character
TABLE SMB_CONSTRUCCIONES CUV:Character NUM_LOTE:Character NUM_MANZANA:Character
PLINE SMB_LOTES 0,0 20,0 20,20 0,20 CLOSED
OD SMB_LOTES NUM_MANZANA=M1
TEXT SMB_NUM_LOTE 10,15 1
PLINE SMB_CONSTRUCCIONES_PB 5,5 15,5 15,12 5,12 CLOSED
OD SMB_CONSTRUCCIONES
PLINE SMB_CONSTRUCCIONES_P1 5,5 15,5 15,12 5,12 CLOSED
OD SMB_CONSTRUCCIONES
TEXT SMB_CUV_PB 7,8 CUV-PB
TEXT SMB_CUV_P1 8,9 CUV-P1
";

        [Fact]
        public void CapturaNumsManzanasWritesTheBlockNumberAndHandsItToItsLots()
        {
            // Host.Block holds block M7 with lots 1 and 2; the block's label supplies M7, and both
            // lot records receive it while NUM_LOTE stays empty.
            var output = Host.Open(Host.Block, "CAPTURA_NUMS_MANZANAS\nALL\n");
            var drawing = Host.Drawing;
            Assert.Contains("OD SMB_MANZANAS NUM_MANZANA=M7", drawing);
            // Exactly two matches: one record per lot.
            Assert.Equal(2, Count(drawing, "OD SMB_LOTES NUM_LOTE= NUM_MANZANA=M7"));
            Assert.Contains("HATCH SMB_MANZANAS_STATUS COLOR=1 1\n", drawing);
            Assert.Contains("exitosamente : 1, de un total de 1.", output);
        }

        [Fact]
        public void CapturaNumsLotesWritesEachLotNumberAndHandsItToItsBuildingsWithoutEnlargingTheLot()
        {
            // Blocks are captured first so that NUM_MANZANA is already M7 when lot numbers are
            // handed down to the buildings.
            var output = Host.Open(Host.Block, "CAPTURA_NUMS_MANZANAS\nALL\nCAPTURA_NUMS_LOTES\nALL\n");
            var drawing = Host.Drawing;
            // Lot 3 keeps its four original vertices, so capturing must not enlarge or reshape the
            // polygon.
            Assert.Contains("3 PLINE SMB_LOTES COLOR=BYLAYER 0,0 20,0 20,20 0,20 CLOSED\n  OD SMB_LOTES NUM_LOTE=1 NUM_MANZANA=M7\n", drawing);
            Assert.Contains("OD SMB_LOTES NUM_LOTE=2 NUM_MANZANA=M7", drawing);
            Assert.Contains("OD SMB_CONSTRUCCIONES CUV= NUM_LOTE=1 NUM_MANZANA=M7", drawing);
            Assert.Contains("OD SMB_CONSTRUCCIONES CUV= NUM_LOTE=2 NUM_MANZANA=M7", drawing);
            Assert.Equal(2, Count(drawing, "HATCH SMB_LOTES_STATUS COLOR=1"));
            Assert.Contains("exitosamente : 2, de un total de 2.", output);
        }

        [Fact]
        public void CapturaCuvsWritesEachBuildingsCuvAndKeepsItsLotNumber()
        {
            // Block numbers are not captured here, so NUM_MANZANA stays empty in the building
            // records.
            var output = Host.Open(Host.Block, "CAPTURA_NUMS_LOTES\nALL\nCAPTURA_CUVS\nALL\n");
            var drawing = Host.Drawing;
            Assert.Contains("OD SMB_CONSTRUCCIONES CUV=CUV0001 NUM_LOTE=1 NUM_MANZANA=", drawing);
            Assert.Contains("OD SMB_CONSTRUCCIONES CUV=CUV0002 NUM_LOTE=2 NUM_MANZANA=", drawing);
            Assert.Contains("HATCH SMB_CONSTRUCCIONES_STATUS COLOR=1 7\n", drawing);
            // Only the output after the CAPTURA_CUVS echo is searched, because the earlier lot
            // capture prints a summary with the same wording.
            Assert.Contains("exitosamente : 2, de un total de 2.", output.Substring(output.IndexOf("CAPTURA_CUVS")));
        }

        [Fact]
        public void CapturaNumsLotesVvHandsTheLotNumberToTheBuildingsOfEveryLevel()
        {
            // The added lot at 40,0 has label 2 but no object data record and no building; the
            // summary reports one success out of two.
            var output = Host.Open(Levels + "PLINE SMB_LOTES 40,0 60,0 60,20 40,20 CLOSED\nTEXT SMB_NUM_LOTE 50,15 2\n", "CAPTURA_NUMS_LOTES_VV\nALL\n");
            // Both level polygons lie inside lot 1, so each gets NUM_LOTE 1 and the lot's M1.
            Assert.Equal(2, Count(Host.Drawing, "OD SMB_CONSTRUCCIONES CUV= NUM_LOTE=1 NUM_MANZANA=M1"));
            Assert.Contains("exitosamente : 1, de un total de 2.", output);
        }

        [Fact]
        public void CapturaCuvsVvTakesTheCuvOfTheBuildingsOwnLevelAndHatchesItOnTheStatusLayer()
        {
            var output = Host.Open(Levels, "CAPTURA_CUVS_VV\nALL\n");
            var drawing = Host.Drawing;
            // Each level's record takes the CUV from its own level's label layer, even though the
            // outlines coincide and both labels lie inside each.
            Assert.Contains("SMB_CONSTRUCCIONES_PB COLOR=BYLAYER 5,5 15,5 15,12 5,12 CLOSED\n  OD SMB_CONSTRUCCIONES CUV=CUV-PB ", drawing);
            Assert.Contains("SMB_CONSTRUCCIONES_P1 COLOR=BYLAYER 5,5 15,5 15,12 5,12 CLOSED\n  OD SMB_CONSTRUCCIONES CUV=CUV-P1 ", drawing);
            Assert.Equal(2, Count(drawing, "HATCH SMB_CONSTRUCCIONES_STATUS COLOR=1"));
            Assert.Contains("exitosamente : 2, de un total de 2.", output);
        }

        [Fact]
        public void APolygonWithNoNumberOrTwoGetsNothingWrittenAHatchOf202AndNoSuccess()
        {
            // Lot 3 gets a second label, 9, and a new lot (handle C) has an empty record and no
            // label. Neither gets a number, both are hatched 202, and only lot 4 succeeds.
            var output = Host.Open(Host.Block + "TEXT SMB_NUM_LOTE 12,15 9\nPLINE SMB_LOTES 40,0 60,0 60,20 40,20 CLOSED\nOD SMB_LOTES\n",
                "CAPTURA_NUMS_LOTES\nALL\n");
            var drawing = Host.Drawing;
            Assert.Contains("3 PLINE SMB_LOTES COLOR=BYLAYER 0,0 20,0 20,20 0,20 CLOSED\n  OD SMB_LOTES NUM_LOTE= ", drawing);
            Assert.Contains("HATCH SMB_LOTES_STATUS COLOR=202 3\n", drawing);
            Assert.Contains("HATCH SMB_LOTES_STATUS COLOR=202 C\n", drawing);
            Assert.Contains("exitosamente : 1, de un total de 3.", output);
        }

        [Fact]
        public void ABuildingWithTwoCuvsOrNoneGetsNoCuvAndNoSuccess()
        {
            // Building 7 gets a second CUV, and a new triangle has an empty record and no CUV.
            // Building 7 is hatched 2 and the triangle 202, so only building 8 counts.
            var output = Host.Open(Host.Block + "TEXT SMB_CUV 8,9 CUV0009\nPLINE SMB_CONSTRUCCIONES 50,5 55,5 55,10 CLOSED\nOD SMB_CONSTRUCCIONES\n",
                "CAPTURA_CUVS\nALL\n");
            var drawing = Host.Drawing;
            Assert.Contains("7 PLINE SMB_CONSTRUCCIONES COLOR=BYLAYER 5,5 15,5 15,12 5,12 CLOSED\n  OD SMB_CONSTRUCCIONES CUV= ", drawing);
            Assert.Contains("HATCH SMB_CONSTRUCCIONES_STATUS COLOR=2 7\n", drawing);
            Assert.Contains("HATCH SMB_CONSTRUCCIONES_STATUS COLOR=202 C\n", drawing);
            Assert.Contains("exitosamente : 1, de un total de 3.", output);
        }

        [Fact]
        public void CaptureLeavesEveryOtherLayerTheCurrentLayerAndTheViewAsTheyWere()
        {
            Host.Open("LAYER OTRA FROZEN\nLAYER VIEJA OFF LOCKED COLOR=3\n" + Host.Block);
            // Everything printed before the first entity: the layer lines and the CURRENT marker.
            var layers = Host.Drawing.Substring(0, Host.Drawing.IndexOf("\n1 PLINE"));
            var view = Host.Doc.Editor.GetCurrentView();

            Host.Type("CAPTURA_NUMS_MANZANAS\nALL\nCAPTURA_NUMS_LOTES\nALL\nCAPTURA_CUVS\nALL\n");

            // With the CURRENT marker removed, the saved layer lines must still begin the drawing.
            // So OTRA stays frozen and VIEJA stays off, locked and colour 3, while the current
            // layer is checked on its own.
            Assert.StartsWith(layers.Replace("CURRENT 0", ""), Host.Drawing);
            Assert.Contains("CURRENT 0\n", Host.Drawing);
            var after = Host.Doc.Editor.GetCurrentView();
            // The view is compared by centre and size, so the three commands must leave the zoom
            // where it started.
            Assert.Equal((view.CenterPoint.X, view.CenterPoint.Y, view.Width, view.Height), (after.CenterPoint.X, after.CenterPoint.Y, after.Width, after.Height));
        }

        /// <summary>
        /// Counts non-overlapping occurrences: splitting yields one more piece than there are
        /// matches, e.g. "abab" split on "ab" gives three empty pieces, so 2.
        /// </summary>
        internal static int Count(string text, string part) => text.Split(new[] { part }, System.StringSplitOptions.None).Length - 1;
    }
}

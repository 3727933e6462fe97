/*
 * Exercises BoundaryPoly through the shared Host. Each test opens a drawing given as text lines
 * and runs one BoundaryPoly call, with the prompt answers queued through Host.Call. It then checks
 * the printed drawing or the call's console output.
 */
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using LanvoTro.LANTANIA.Libraries.AutoCAD;
using Xunit;

namespace LanvoTro.LANTANIA.Tests
{
    /// <summary>BoundaryPoly's public calls.</summary>
    public class BoundaryPolyTests
    {
        [Fact]
        public void BPolyCmdTestTracesEachLabelsLotInRedAndCrossesTheLabelOutsideEveryLot()
        {
            // Two adjoining 20x20 lots and three labels: a text at 10,10 in the first lot, an
            // mtext at 30,10 in the second, and a block insert at 60,10 that lies outside both.
            Host.Open("PLINE SMB_LOTES 0,0 20,0 20,20 0,20 CLOSED\nPLINE SMB_LOTES 20,0 40,0 40,20 20,20 CLOSED\n" +
                "TEXT SMB_NUM_LOTE 10,10 1\nMTEXT SMB_NUM_LOTE 30,10 2\nINSERT SMB_NUM_LOTE 60,10 3\n");
            var boundary = new BoundaryPoly();
            Host.Call(boundary.BPolyCMD_Test, "ALL");
            // Results come in label order, so the insert at 60,10, which no lot encloses, is the
            // one that fails.
            Assert.Equal("Succeed Succeed Failed", string.Join(" ", boundary.NuBPolyResult.Select(r => r.Status)));
            Assert.Contains("PLINE 0 COLOR=1 0,0 20,0 20,20 0,20 CLOSED\n", Host.Drawing);
            Assert.Contains("PLINE 0 COLOR=1 20,0 40,0 40,20 20,20 CLOSED\n", Host.Drawing);
            // The two red lines form the cross over the label found outside every lot.
            Assert.Equal(2, CaptureTests.Count(Host.Drawing, "LINE 0 COLOR=255,0,0 "));
        }

        [Fact]
        public void ChecarColisionDrawsTheZoneAndTellsWhetherItHoldsThePoint()
        {
            Host.Open("");
            // The answer gives the test point first and then the zone's vertices; 5,5 lies inside
            // the 10x10 square and 15,5 lies outside it.
            Assert.Contains("Si lo contiene.", Host.Call(new BoundaryPoly().ChecarColision, "5,5 0,0 10,0 10,10 0,10 "));
            Assert.Contains("PLINE 0 COLOR=0,255,0 0,0 10,0 10,10 0,10 CLOSED\n", Host.Drawing);
            Assert.Contains("No lo contiene.", Host.Call(new BoundaryPoly().ChecarColision, "15,5 0,0 10,0 10,10 0,10 "));
        }

        [Fact]
        public void AddFlagTurnsValidationOnAndTheDrawingKeepsIt()
        {
            Host.Open("");
            var boundary = new BoundaryPoly();
            Assert.False(boundary.EnableValidation);
            // Assigning the property, even to false, writes the Validation xrecord into the
            // drawing.
            boundary.EnableValidation = false;
            Assert.Contains("XRECORD Validation False\n", Host.Drawing);
            // AddFlag returns the new value as text. A fresh BoundaryPoly then reads True, so the
            // flag is kept in the drawing and not in the instance.
            Assert.Equal("True", Host.Call(boundary.AddFlag));
            Assert.True(new BoundaryPoly().EnableValidation);
        }

        [Fact]
        public void NewBPolyCmdSendsBoundaryWhichDrawsTheOutlineOnTheCurrentLayer()
        {
            Host.Open("PLINE SMB_LOTES 0,0 20,0 20,20 0,20 CLOSED\n");
            new BoundaryPoly().NewBPolyCMD(new Point3d(5, 5, 0));
            // NewBPolyCMD sends _-BOUNDARY with the picked point, and it runs on the next
            // Host.Type; the traced outline lands on layer 0 with BYLAYER colour.
            Assert.Contains("Command: _-BOUNDARY\nPick internal point: 5,5\n", Host.Type(""));
            Assert.Contains("PLINE 0 COLOR=BYLAYER 0,0 20,0 20,20 0,20 CLOSED\n", Host.Drawing);
        }
    }
}

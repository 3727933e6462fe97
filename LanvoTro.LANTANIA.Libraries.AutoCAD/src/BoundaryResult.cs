/*
 * Pairs a text entity's handle with a polyline handle and a status, and finds an entry in a list
 * by its text handle.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace LanvoTro.LANTANIA.Libraries.AutoCAD
{
    #region Public Structs

    public struct BoundaryResult
    {
        #region Public Fields

        public Handle TextHandle;
        public Handle PolylineHandle;
        public StatusPoly Status;

        #endregion Public Fields

        public static BoundaryResult GetValue(List<BoundaryResult> list, Handle key)
        {
            foreach (var b in list)
            {
                // Scans in list order, so the first entry with a matching handle value wins when
                // several share it.
                if (b.TextHandle.Value == key.Value)
                {
                    return b;
                }
            }
            // An empty list or no match yields a default struct.
            return new BoundaryResult();
        }

        public override string ToString()
        {
            // A text handle value of 42 with a status cast to 1 gives "42|1".
            return TextHandle.Value + "|" + (int)Status;
        }
    }

    #endregion Public Structs
}

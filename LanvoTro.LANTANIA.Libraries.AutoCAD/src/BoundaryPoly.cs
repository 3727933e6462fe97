/*
 * Traces a closed boundary polyline around each selected lot label in the active AutoCAD drawing
 * and records the outcome for each label. BPolyCMD loads the per-label status list saved in the
 * named object dictionary, saves every layer's state and freezes the others, then calls NewBPoly
 * for each label that has no status or a failed one. Afterwards it writes the statuses back and
 * restores the saved layer states. NewBPoly turns the Editor.TraceBoundary result into drawn
 * polylines on the boundary layer, or a red cross on the error layer, and appends a BoundaryResult
 * to NuBPolyResult for either traced outcome. The validation flag and the status list are stored
 * as XRecords in the drawing, and the static index and IsFinished fields carry progress to the
 * dialog loop in bg_DoWork.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Nameless.Libraries.HoukagoTeaTime.Mio;
using Nameless.Libraries.HoukagoTeaTime.Mio.Entities;
using Nameless.Libraries.HoukagoTeaTime.Mio.Structures;
using Nameless.Libraries.HoukagoTeaTime.MugiChan;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Shapes;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Structures;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Utility;
using Nameless.Libraries.HoukagoTeaTime.Yui;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanvoTro.LANTANIA.Libraries.AutoCAD
{
    /// <summary>
    /// Holds the state of one run: BPolyCMD fills the layer wrappers and the result list, and
    /// NewBPoly reads them.
    /// </summary>
    public class BoundaryPoly
    {
        #region CONSTANTES
        private const string CMD_BPOLY = "NUBPOLY";
        private const string SELECT_MSG = "Selecciona un punto interno de la polilínea a encontrar sus fronteras";
        /// <summary>
        /// Half-size of the zoom window around each label: a label midpoint at (1000, 500) gives a
        /// window from (950, 475) to (1050, 525), 100 by 50 drawing units, before Zoom.ByWindow
        /// applies its 1.5 factor.
        /// </summary>
        private const double RADIUS = 50;
        private const double ANGLE = 45;

        /// <summary>
        /// Layer that holds the lot-number labels; both text selection filters match only entities
        /// on it.
        /// </summary>
        private const string LOTE_NUM_LAYER = "SMB_NUM_LOTE";
        private const string ERROR_LAYER = "SMB_LOTES_ERROR";
        /// <summary>
        /// NewBPoly moves traced polylines to this layer, and FilterBoundingLayer selects the
        /// objects already on it that limit the trace.
        /// </summary>
        private const string BOUND_LAYER = "SMB_LOTES";
        /// <summary>
        /// After a run with at least one success, the objects that were on the boundary layer
        /// before the run are moved to this layer.
        /// </summary>
        private const string ORIGINAL_POLYLINE_LAYER = "SMB_LOTES_DESARROLLADOR";

        private const string VAL_FLAG = "Validation";         //Usada para controlar las validaciones
        private const string LOTES_HANDLE_LIST = "HandleDbTextLotes";     //Usada para tener acceso a los lote calculado y los no calculados
        #endregion

        #region PROPIEDADES
        public Autodesk.AutoCAD.EditorInput.SelectionFilter OldFilterDbTextLayer
        {
            get
            {
                // The operator codes are the AutoCAD grouping markers that build the filter as
                // (MText OR DBText) AND layer.
                TypedValue[] acTypValAr = new TypedValue[7];
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Operator, "<and"), 0);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Operator, "<or"), 1);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Start, MText.GetClass(typeof(MText)).DxfName), 2);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Start, DBText.GetClass(typeof(DBText)).DxfName), 3);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Operator, "or>"), 4);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.LayerName, LOTE_NUM_LAYER), 5);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Operator, "and>"), 6);
                return new SelectionFilter(acTypValAr);
            }
        }
        /// <summary>
        /// Matches MText, DBText or block references on the lot-number layer, so a label can be a
        /// block as well as text; it uses the same AND/OR grouping as the filter above with one
        /// more alternative, hence eight entries.
        /// </summary>
        public SelectionFilter CFilterTextLayer
        {
            get
            {
                TypedValue[] acTypValAr = new TypedValue[8];
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Operator, "<and"), 0);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Operator, "<or"), 1);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Start, MText.GetClass(typeof(MText)).DxfName), 2);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Start, DBText.GetClass(typeof(DBText)).DxfName), 3);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Start, BlockReference.GetClass(typeof(BlockReference)).DxfName), 4);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Operator, "or>"), 5);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.LayerName, LOTE_NUM_LAYER), 6);
                acTypValAr.SetValue(new TypedValue((int)DxfCode.Operator, "and>"), 7);
                return new SelectionFilter(acTypValAr);
            }
        }

        /// <summary>
        /// Single-condition filter: any entity type on the boundary layer.
        /// </summary>
        public SelectionFilter FilterBoundingLayer
        {
            get
            {
                TypedValue[] acTypValAr = new TypedValue[1];
                acTypValAr.SetValue(new TypedValue((int)DxfCode.LayerName, BOUND_LAYER), 0);
                return new SelectionFilter(acTypValAr);
            }
        }

        /// <summary>
        /// Red; used for the error crosses, and applied as the error layer's own color at the start
        /// of BPolyCMD.
        /// </summary>
        public Color CrossColor { get { return Color.FromRgb(255, 0, 0); } }
        public Color Color1 { get { return Color.FromRgb(0, 255, 0); } }
        public Color Color2 { get { return Color.FromRgb(0, 0, 255); } }
        /// <summary>
        /// ACI 5, used when the boundary layer's color can't be read.
        /// </summary>
        public Color BPolyColor { get { return Color.FromColorIndex(ColorMethod.ByAci, 5); } }
        /// <summary>
        /// Not cached: every get reads the XRecord in the drawing and every set writes it, so the
        /// value persists with the drawing.
        /// </summary>
        public bool EnableValidation { get { return GetFlag(); } set { SetFlag(value); } }

        #endregion

        #region VARIABLES
        /// <summary>
        /// Recreated at the start of each command; one label can get several success entries when
        /// its trace returns more than one polyline.
        /// </summary>
        public List<BoundaryResult> NuBPolyResult;
        /// <summary>
        /// Progress in percent, written by BPolyCMD's loop and read by bg_DoWork; it is static so
        /// the dialog loop sees it.
        /// </summary>
        public static int index;
        /// <summary>
        /// Set to false before the label loop and to true at the end of BPolyCMD; bg_DoWork spins
        /// until it becomes true.
        /// </summary>
        public static bool IsFinished;
        /// <summary>
        /// Assigned only in BPolyCMD; NewBPoly moves error crosses to errorLayer and traced
        /// polylines to boundLayer.
        /// </summary>
        private AutoCADLayer errorLayer;
        private AutoCADLayer boundLayer;
        private AutoCADLayer originalLayer;
        /// <summary>
        /// Only RayCastingMode reads this flag, to draw its debug geometry.
        /// </summary>
        private bool isTest;
        #endregion

        #region COMANDOS
        /// <summary>
        /// Test variant: isTest turns on the debug drawing in RayCastingMode.
        /// </summary>
        public void BPolyCMD_Test()
        {
            isTest = true;
            // Each selected label is traced from the midpoint of its extents in ACI 1, and no
            // status is read or saved.
            if (Selector.Entities("Selecciona una region de trabajo", CFilterTextLayer, out List<Entity> list))
            {
                NuBPolyResult = new List<BoundaryResult>();
                foreach (var item in list)
                {
                    var location = PointTools.GetMidPoint(item.GeometricExtents.MinPoint, item.GeometricExtents.MaxPoint);

                    NewBPoly(location, item, Color.FromColorIndex(ColorMethod.ByAci, 1));
                }
            }
        }

        /// <summary>
        /// Interactive check of Region2D.ContainsPoint: it takes a point and the polygon's
        /// vertices, draws debug geometry and reports whether the polygon contains the point.
        /// </summary>
        public void ChecarColision()
        {
            if (Selector.Point("Selecciona un punto", out Point3d pt))
            {
                if (Selector.Points("Selecciona los vertices de la zona", out Point3dCollection polyPoints, false))
                {
                    var poly = new Region2D(PointTools.Pts3Dto2D(polyPoints));

                    // A quarter of the polygon's bounding diagonal, used to scale the markers: a
                    // 40-by-30 box has a diagonal of 50, giving 12.5, so vertex markers of 12.5 /
                    // 3 and circles of radius 12.5 / 4.
                    var size = poly.Min.GetDistanceTo(poly.Max) / 4;
                    Drawer.Geometry2D(poly, Color1);
                    Drawer.GeometryVertices(poly, size / 3, Color1);
                    Drawer.Cross(new Circle(pt, Vector3d.ZAxis, size / 4), Color2);
                    Drawer.Entity(new Circle(PointTools.Point2Dto3D(poly.Centroid, 0), Vector3d.ZAxis, size / 4), CrossColor);

                    var difX = poly.Centroid.X - pt.X;
                    var difY = poly.Centroid.Y - pt.Y;
                    var disc = System.Math.Sqrt(difX * difX + difY * difY);
                    var polyD = poly.Min.GetDistanceTo(poly.Max);
                    var angle = System.Math.Atan(difY / difX);

                    // The line runs from the picked point through the centroid and is extended at
                    // its end by the point-to-centroid distance plus the polygon diagonal.
                    var newLine = Tools2D.ExtendLineSegment(PointTools.Point3Dto2D(pt), poly.Centroid, disc + polyD, ExtendBy.End);
                    var centerLine = new Line(PointTools.Point2Dto3D(newLine.StartPoint, 0), PointTools.Point2Dto3D(newLine.EndPoint, 0));
                    Drawer.Entity(centerLine, CrossColor);

                    var centerLine2 = new Line(pt, PointTools.Point2Dto3D(poly.Centroid, 0));
                    Drawer.Entity(centerLine2, CrossColor);

                    if (poly.ContainsPoint(PointTools.Point3Dto2D(pt)))
                    {
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Si lo contiene.");
                    }
                    else
                    {
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("No lo contiene.");
                    }
                }
            }
        }

        /// <summary>
        /// This only switches validation on; nothing here switches it off. The stored value is
        /// printed afterwards.
        /// </summary>
        public void AddFlag()
        {
            if (!EnableValidation)
            {
                EnableValidation = true;
            }
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(EnableValidation.ToString());
        }

        /// <summary>
        /// Order matters here: the status list is loaded before selection, layer states are saved
        /// before the freeze, and they are restored only after the user's current layer is made
        /// current again.
        /// </summary>
        public void BPolyCMD()
        {
            isTest = false;
            #region PROCESAMIENTO DEL HANDLE DE LAS ENTIDADES DE TEXTO SELECCIONADAS
            // Status of earlier runs, keyed by label handle; if the XRecord is missing it is
            // created empty, so the write after the loop has a record to extract.
            var handleItems = LoadDictionaryLotes();

            // Answering Yes empties the map, so every selected label is traced again; No keeps it,
            // so only new labels and failed ones are retried.
            if (handleItems.Count > 0 && MessageBox.Show(
                    "El proceso ya ha sido corrido una vez desea volverlo a correr. \nEl proceso anterior será eliminado",
                    "El proceso ya ha sido cargado",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation
                    ) == DialogResult.Yes)
            {
                handleItems = new Dictionary<string, StatusPoly>();
            }

            // Built from scratch on each run, so it holds entries only for labels in the current
            // selection.
            var newHandleItems = new List<string>();
            #endregion

            var totalProc = 0;
            var totalProcSuc = 0;

            if (Selector.Entities(CFilterTextLayer, out List<Entity> list))
            {
                errorLayer = new AutoCADLayer(ERROR_LAYER);
                // Runs ChangeLayerColor inside a transaction; the layer name and red are the
                // values it reads as trParameters[0] and [1].
                new TransactionMoment<object, bool>(ChangeLayerColor, "Error al cambiar de color la capa").Run(ERROR_LAYER, CrossColor);

                boundLayer = new AutoCADLayer(BOUND_LAYER);
                originalLayer = new AutoCADLayer(ORIGINAL_POLYLINE_LAYER);

                NuBPolyResult = new List<BoundaryResult>();

                var totalElements = list.Count;

                var currentLayer = AutoCADLayer.GetCurrentLayer();

                #region PROCESO DE OCULTAR Y RESTABLECER LAS CAPAS SEGUN LA CAPA EN LA QUE SE CREARA EL POLY.

                // Every layer's status is saved first, so the loop at the end can undo the freeze
                // below.
                var layers = AutoCADLayer.ListLayers();
                var layerStatusDic = new Dictionary<string, LayerStatus>();

                foreach (var layer in layers)
                {
                    layerStatusDic.Add(layer, AutoCADLayer.GetLayerStatus(layer));
                }

                // Removing these three from layers keeps them out of the freeze below; every other
                // layer, ORIGINAL_POLYLINE_LAYER included, stays in the list passed to
                // UpdateFreezeStatus.
                layers.Remove(ERROR_LAYER);
                layers.Remove(BOUND_LAYER);
                layers.Remove(LOTE_NUM_LAYER);

                AutoCADLayer.UpdateStatus(new List<string> { ERROR_LAYER, BOUND_LAYER, LOTE_NUM_LAYER, ORIGINAL_POLYLINE_LAYER }, LayerStatus.Functional());
                // The boundary layer is made current before the freeze, because AutoCAD does not
                // allow freezing the current layer.
                AutoCADLayer.SetCurrentLayer(new AutoCADLayer(BOUND_LAYER));
                AutoCADLayer.UpdateFreezeStatus(layers, true);
                Application.DocumentManager.MdiActiveDocument.Editor.Regen();

                #endregion

                IsFinished = false;

                #region CAPTURA Y CREACION DE UN CONJUNTO DE ENTIDADES LIMITANTES DEL POLY
                var boundingObjsId = new ObjectIdCollection();
                // Objects already on the boundary layer; their ids are kept for the move to
                // ORIGINAL_POLYLINE_LAYER after the loop.
                if (Selector.Entities(FilterBoundingLayer, out List<Entity> boundingObjs))
                {
                    foreach (var item in boundingObjs)
                    {
                        boundingObjsId.Add(item.ObjectId);
                    }
                }
                #endregion

                for (int i = 0; i < list.Count; i++)
                {
                    // Percent done before this label: with 8 labels, i = 3 gives 300 / 8 = 37.5,
                    // which Math.Round makes 38.
                    index = (int)System.Math.Round((double)i * 100 / totalElements);

                    // The handle's numeric value, as decimal text, is the key used in the saved
                    // status list.
                    var txtTagHandle = list[i].Handle.Value.ToString();

                    // Only labels that are new or whose last status is Failed are traced; the rest
                    // keep their saved status in the else branch.
                    if (handleItems.ContainsKey(txtTagHandle) == false || 
                        (
                        handleItems.ContainsKey(txtTagHandle) == true && handleItems[txtTagHandle] == StatusPoly.Failed)
                        )
                        {
                        ObjectIdCollection newPoly;

                        var location = PointTools.GetMidPoint(list[i].GeometricExtents.MinPoint, list[i].GeometricExtents.MaxPoint);
                        var pt1 = new Point2d(location.X - RADIUS, location.Y - RADIUS / 2);
                        var pt2 = new Point2d(location.X + RADIUS, location.Y + RADIUS / 2);

                        Zoom.ByWindow(new Nameless.Libraries.HoukagoTeaTime.Yui.Structures.ZoomWindow(pt1, pt2), 1.5);

                        // Traced polylines take the boundary layer's color; a missing or locked
                        // layer gives null, and BPolyColor is used instead.
                        var layerColor = new TransactionMoment<object, Color>(GetLayerColor, "Error al obtener el color de la capa").Run(BOUND_LAYER);

                        if (layerColor == null) { layerColor = BPolyColor; }
                        //Se crea el poly y se Hace el proceso de actualizar de acuerdo con el resultado.
                        newPoly = NewBPoly(location, list[i], layerColor);

                        // The status comes from the result NewBPoly just appended for this label's
                        // handle.
                        if (!handleItems.ContainsKey(txtTagHandle))
                        {
                            handleItems.Add(txtTagHandle, BoundaryResult.GetValue(NuBPolyResult, list[i].Handle).Status);
                        }
                        else
                        {
                            handleItems[txtTagHandle] = BoundaryResult.GetValue(NuBPolyResult, list[i].Handle).Status;
                        }

                        //Se actualiza el estado a la lista de entidades no fallidas en caso de que el proceso falle.
                        newHandleItems.Add(BoundaryResult.GetValue(NuBPolyResult, list[i].Handle).ToString());

                        // On success the label gets an extension dictionary with a "POLY" XRecord
                        // that holds the handle of the first drawn entity, linking the label to
                        // its boundary.
                        if (handleItems[txtTagHandle] == StatusPoly.Succeed && newPoly.Count > 0)
                        {
                            var poly = Summoner.Entity(newPoly[0]);
                            var xRecord = DManager.AddXRecord("POLY", DManager.CreateExtensionDictionary(list[i].ObjectId));
                            DManager.AddTextTypedValue(xRecord, new string[] { poly.Handle.Value.ToString() });
                        }

                        // totalProc counts only labels traced in this run; skipped labels count in
                        // neither total.
                        totalProc++;
                        if (handleItems[txtTagHandle] == StatusPoly.Succeed) totalProcSuc++;
                    }
                    else
                    {
                        // Skipped labels are carried over with their saved status as an integer,
                        // in the handle|status form that LoadDictionaryLotes parses.
                        if (handleItems.ContainsKey(txtTagHandle))
                        {
                            newHandleItems.Add(txtTagHandle + "|" + ((int)handleItems[txtTagHandle]));
                        }
                    }
                }

                // The user's current layer is made current again before the layer states are
                // restored, so the working layer can take back its own saved state.
                AutoCADLayer.SetCurrentLayer(currentLayer);

                // Nothing is written back when no label was traced. The boundary-layer objects
                // move to ORIGINAL_POLYLINE_LAYER only when at least one trace succeeded.
                if (totalProc > 0)
                {
                    DManager.AddTextTypedValue(DManager.ExtractXRecord(LOTES_HANDLE_LIST, DManager.AutoCADNOD), newHandleItems.ToArray());
                    if (totalProcSuc > 0)
                    {
                        AutoCADLayer.UpdateLayer(boundingObjsId, originalLayer);
                    }
                }

                #region RESTABLECIENDO LAS CAPAS
                // Every layer gets its saved state back, the current layer included: its state was
                // read while it was current, so it is never frozen.
                foreach (var item in layerStatusDic.Keys)
                {
                    AutoCADLayer.SetLayerStatus(item, layerStatusDic[item]);
                }
                #endregion

                // SendStringToExecute queues the REGEN, so it runs after this command returns.
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute("REGEN ", true, false, false);
            }

            // Set even when the selection was cancelled, so a waiting bg_DoWork loop ends.
            IsFinished = true;

            Application.ShowAlertDialog(
                    "Total de elementos procesados exitosamente : " + totalProcSuc + ", de un total de " + totalProc + "."
                );
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                    "Total de elementos procesados con exito : " + totalProcSuc + ", de un total de :" + totalProc + "."
                );
        }

        /// <summary>
        /// Transaction callback for TransactionMoment: returns the named layer's color, or null
        /// when the layer is missing or locked.
        /// </summary>
        private Color GetLayerColor(Document doc, Transaction tr, params object[] trParameters)
        {
            if (trParameters == null && trParameters.Length == 0 && !(trParameters[0] is string))
            {
                return null;
            }

            var layerName = (string)trParameters[0];

            var layerTable = tr.GetObject(Application.DocumentManager.MdiActiveDocument.Database.LayerTableId, OpenMode.ForRead) as LayerTable;

            if (layerTable.Has(layerName))
            {
                var ltr = tr.GetObject(layerTable[layerName], OpenMode.ForRead) as LayerTableRecord;
                if (!ltr.IsLocked)
                {
                    return ltr.Color;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the named layer's color only when the layer is thawed, visible and unlocked. It
        /// still returns true when the layer is missing or the color is left unchanged, and returns
        /// false when the second parameter is not a Color.
        /// </summary>
        private bool ChangeLayerColor(Document doc, Transaction tr, params object[] trParameters)
        {
            if (trParameters == null && trParameters.Length < 2 && !(trParameters[0] is string))
            {
                return false;
            }

            if (!(trParameters[1] is Color))
            {
                return false;
            }

            var layerName = (string)trParameters[0];
            var newColor = (Color)trParameters[1];

            var layerTable = tr.GetObject(Application.DocumentManager.MdiActiveDocument.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layerTable.Has(layerName))
            {
                var ltr = tr.GetObject(layerTable[layerName], OpenMode.ForWrite) as LayerTableRecord;
                if (!ltr.IsFrozen && !ltr.IsHidden && !ltr.IsLocked)
                {
                    ltr.Color = newColor;
                }
            }
            return true;
        }

        /// <summary>
        /// Progress loop: shows the working dialog and keeps pushing index into its bar until
        /// IsFinished turns true, then closes it. It polls without waiting, so it depends on
        /// BPolyCMD setting IsFinished at the end.
        /// </summary>
        private void bg_DoWork(object sender, DoWorkEventArgs e)
        {
            var workingDialog = new Nameless.Libraries.HoukagoTeaTime.Yui.Dialogs.WorkingDialog();
            workingDialog.Show();
            do
            {
                workingDialog.SetBar(index);
            } while (IsFinished == false);
            workingDialog.Close();
        }

        /// <summary>
        /// Parses each stored handle|status text into the map: a status that fails to parse becomes
        /// (StatusPoly)0, an entry with no '|' throws IndexOutOfRangeException, and a repeated
        /// handle throws on Add.
        /// </summary>
        private Dictionary<string, StatusPoly> LoadDictionaryLotes()
        {
            var dic = new Dictionary<string, StatusPoly>();
            if (DManager.DictionaryExist(LOTES_HANDLE_LIST, DManager.AutoCADNOD))
            {
                var textItems = DManager.ExtractTextTypedValues(DManager.ExtractXRecord(LOTES_HANDLE_LIST, DManager.AutoCADNOD));
                foreach (var item in textItems)
                {
                    var attTag = item.Split('|');
                    int.TryParse(attTag[1], out int value);
                    dic.Add(attTag[0], (StatusPoly)value);
                }
            }
            else
            {
                DManager.AddXRecord(LOTES_HANDLE_LIST, DManager.AutoCADNOD);
            }

            return dic;
        }

        /// <summary>
        /// Alternative to TraceBoundary that runs -BOUNDARY through the command line: the point is
        /// typed as X,Y and each carriage return acts as Enter. The command runs after the caller
        /// returns, so no result comes back here.
        /// </summary>
        public void NewBPolyCMD(Point3d pt)
        {
            #region METODO USANDO COMANDOS
            var polyColumn = "_-BOUNDARY\r" + pt.X + "," + pt.Y + "\r\r";
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(polyColumn, true, false, false);
            #endregion
        }

        //Retorna una colección de ids determinando el nuevo poly creado y añadido a la base de datos en caso de que este mismo exista.
        public ObjectIdCollection NewBPoly(Point3d pt, Entity txt, Color colorByLayer)
        {
            // Stays empty on failure or exception, so callers check Count before using element 0.
            var newEntIdCollection = new ObjectIdCollection();
            try
            {
                //Se captura la colección de entidades
                var boundCollection = Application.DocumentManager.MdiActiveDocument.Editor.TraceBoundary(pt, false);

                // TraceBoundary runs with island detection off; an empty collection means no
                // boundary was found around pt.
                if (boundCollection.Count > 0)
                {
                    bool flag = false;
                    foreach (DBObject item in boundCollection)
                    {
                        // Every Polyline in the trace adds its own success entry.
                        if (item is Polyline)
                        {
                            flag = true;
                            NuBPolyResult.Add(new BoundaryResult()
                            {
                                PolylineHandle = item.Handle,
                                TextHandle = txt.Handle,
                                Status = StatusPoly.Succeed,
                            });
                        }
                    }

                    if (flag == true)
                    {
                        //Si el objeto es dibujable se dibujan las entidades del comando TraceBoundary con el color indicado
                        //y se mueven a la capa de fronteras
                        if (IsDrawable())
                        {
                            // The parameterless IsDrawable always returns true, so traced objects
                            // are always drawn and the validation overloads are not reached from
                            // here; the ids of the added entities are moved to the boundary layer.
                            newEntIdCollection = Drawer.Entities(boundCollection, colorByLayer);
                            AutoCADLayer.UpdateLayer(newEntIdCollection, boundLayer);
                        }
                    }
                    else
                    {
                        // A trace with no Polyline counts as a failure: a red cross marks the
                        // label on the error layer, and a Failed entry with a zero handle is
                        // recorded.
                        AutoCADLayer.UpdateLayer(Drawer.Cross(txt, CrossColor), errorLayer);
                        NuBPolyResult.Add(new BoundaryResult()
                        {
                            PolylineHandle = new Handle(0),
                            TextHandle = txt.Handle,
                            Status = StatusPoly.Failed,
                        });
                    }
                }
                else
                {
                    AutoCADLayer.UpdateLayer(Drawer.Cross(txt, CrossColor), errorLayer);
                    NuBPolyResult.Add(new BoundaryResult()
                    {
                        PolylineHandle = new Handle(0),
                        TextHandle = txt.Handle,
                        Status = StatusPoly.Failed,
                    });
                }
            }
            catch (System.Exception ex)
            {
                // An exception adds no BoundaryResult and leaves the returned collection empty;
                // the message shows the label's text, or AutoCADBlockReference.ExtractFirstValue
                // for a block.
                if (txt is DBText)
                {
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                        "\nError en la entidad: {0}\nDetalles: {1}",
                        ((DBText)txt).TextString,
                        ex.Message);
                }
                else if (txt is MText)
                {
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                        "\nError en la entidad: {0}\nDetalles: {1}",
                        ((MText)txt).Text,
                        ex.Message);
                }
                else if (txt is BlockReference)
                {
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                        "\nError en la entidad: {0}\nDetalles: {1}",
                        AutoCADBlockReference.ExtractFirstValue(txt.ObjectId),
                        ex.Message);
                }
            }

            return newEntIdCollection;
        }
        #endregion

        #region METODOS QUE PERMITEN DETERMINAR QUE SON DIBUJABLES LAS ENTIDADES ADQUIRIDAS
        /// <summary>
        /// Each overload chooses a validation rule: with a text entity, the selection rule; with
        /// just a point, the ray-casting rule.
        /// </summary>
        private bool IsDrawable(DBObjectCollection objs, Point3d pt, DBText txt)
        {
            return SelFilterRule(objs, pt, txt);
        }

        private bool IsDrawable(DBObjectCollection objs, Point3d pt)
        {
            return RayCastingMode(objs, pt);
        }

        private bool IsDrawable()
        {
            return true;
        }

        /// <summary>
        /// Returns false only when validation is on and a window-polygon selection over some traced
        /// polyline's vertices finds txt first, provided boundary-layer objects cross that
        /// polyline's extents; otherwise it returns true. Each traced object is cast to Polyline.
        /// </summary>
        private bool SelFilterRule(DBObjectCollection objs, Point3d pt, DBText txt)
        {
            if (!EnableValidation)
            {
                return true;
            }

            bool flag = true;
            foreach (var item in objs)
            {
                var col = Caster.CastDBObject<Polyline>((DBObject)item);
                if (Selector.SelectByCrossingWindow(col.GeometricExtents.MinPoint, col.GeometricExtents.MaxPoint, FilterBoundingLayer, out ObjectIdCollection objIds))
                {
                    foreach (var item2 in objIds)
                    {
                        if (Selector.SelectByWindowPolygon(PointTools.ExtractPolylineVertices(col), CFilterTextLayer, out ObjectIdCollection attObjIds))
                        {
                            // Only the first selected label is compared, and the break leaves only
                            // the inner loop, so later traced objects are still checked but can't
                            // set flag back to true.
                            if (attObjIds.Count > 0 && attObjIds[0] == txt.ObjectId)
                            {
                                flag = false;
                                break;
                            }
                        }
                    }
                }
            }

            return flag;
        }

        /// <summary>
        /// With validation on, tests pt against each boundary-layer polyline that crosses a traced
        /// object's extents. A containing polyline sets found to false and ends that object's inner
        /// loop; a non-containing polyline, or no crossing objects, sets it to true. The last
        /// traced object decides the result: a containing polyline for the first object and none
        /// crossing for the second gives true.
        /// </summary>
        private bool RayCastingMode(DBObjectCollection objs, Point3d pt)
        {
            //Validación de los objetos seleccionados y sus precondiciones.
            if (!EnableValidation)
            {
                return true;
            }

            var found = false;

            foreach (var item in objs)
            {
                var col = Caster.CastDBObject<Entity>((DBObject)item);
                if (Selector.SelectByCrossingWindow(col.GeometricExtents.MinPoint, col.GeometricExtents.MaxPoint, FilterBoundingLayer, out ObjectIdCollection objIds))
                {
                    foreach (ObjectId item2 in objIds)
                    {
                        // Each crossing object is cast to Polyline to read its vertices, so a
                        // non-polyline on the boundary layer throws InvalidCastException.
                        var poly = new Region2D(PointTools.Pts3Dto2D(PointTools.ExtractPolylineVertices((Polyline)Summoner.Entity(item2))));

                        if (isTest)
                        {
                            var size = col.GeometricExtents.MinPoint.DistanceTo(col.GeometricExtents.MaxPoint) / 4;
                            Drawer.Geometry2D(poly, Color1);
                            Drawer.GeometryVertices(poly, size / 5, Color1);
                            Drawer.Cross(new Circle(pt, Vector3d.ZAxis, size), Color1);
                        }

                        if (poly.ContainsPoint(PointTools.Point3Dto2D(pt)))
                        {
                            found = false;
                            break;
                        }
                        else
                        {
                            if (found != true)
                            {
                                found = true;
                            }
                        }
                    }
                }
                else
                {
                    found = true;
                }
            }

            return found;
        }
        #endregion

        #region METODOS PARA CONTROLAR CONDICIONES
        /// <summary>
        /// Stores the flag as "True" or "False" text in the Validation XRecord, creating the record
        /// on first use.
        /// </summary>
        private void SetFlag(bool flag)
        {
            if (DManager.DictionaryExist(VAL_FLAG, DManager.AutoCADNOD))
            {
                DManager.AddTextTypedValue(DManager.ExtractXRecord(VAL_FLAG, DManager.AutoCADNOD), new string[] { flag.ToString() });
            }
            else
            {
                DManager.AddTextTypedValue(DManager.AddXRecord(VAL_FLAG, DManager.AutoCADNOD), new string[] { flag.ToString() });
            }
        }

        /// <summary>
        /// A missing record or empty value reads as false; any text that bool.Parse rejects throws
        /// FormatException.
        /// </summary>
        private bool GetFlag()
        {
            if (DManager.DictionaryExist(VAL_FLAG, DManager.AutoCADNOD))
            {
                var response = DManager.ExtractTextTypedValues(DManager.ExtractXRecord(VAL_FLAG, DManager.AutoCADNOD));
                return response.Count > 0 && bool.Parse(response[0]);
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}

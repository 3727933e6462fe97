using System;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Nameless.Libraries.HoukagoTeaTime.Yui;
using LanvoTro.LANTANIA.Libraries.AutoCAD;
using Autodesk.AutoCAD.Geometry;
using LanvoTro.LANTANIA.Map;
using Autodesk.AutoCAD.Colors;
using Nameless.Libraries.HoukagoTeaTime.Yui.Structures;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Utility;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Nameless.Libraries.HoukagoTeaTime.Mio;
using Nameless.Libraries.HoukagoTeaTime.Ritsu.Structures;
using Nameless.Libraries.HoukagoTeaTime.Mio.Structures;
using Nameless.Libraries.HoukagoTeaTime.Mio.Entities;
using Nameless.Libraries.HoukagoTeaTime.Exceptions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanvoTro.LANTANIA
{
  public partial class Commands
  {

    #region Definitions

    private const string CMD_NUBPOLY = "CREAR_LOTES";
    private const string CMD_ARCOS = "SIMPLIFICA_ARCOS";

    private const string CMD_DETECTOR_CUVS = "CAPTURA_CUVS";
    private const string CMD_DETECTOR_CUVS_VV = "CAPTURA_CUVS_VV";
    private const string CMD_DETECTOR_LOTES = "CAPTURA_NUMS_LOTES";
    private const string CMD_DETECTOR_LOTES_VV = "CAPTURA_NUMS_LOTES_VV";
    private const string CMD_DETECTOR_MANZANAS = "CAPTURA_NUMS_MANZANAS";

    private const string LAYER_CONSTRUCCIONES = "SMB_CONSTRUCCIONES";
    private const string LAYER_LOTES = "SMB_LOTES";
    private const string LAYER_MANZANAS = "SMB_MANZANAS";

    private const string LAYER_CUVS = "SMB_CUV";
    private const string LAYER_NUM_LOTES = "SMB_NUM_LOTE";
    private const string LAYER_NUM_MANZANAS = "SMB_NUM_MANZANA";

    private const string LAYER_RESULTADO_CONSTRUCCIONES = "SMB_CONSTRUCCIONES_STATUS";
    private const string LAYER_RESULTADO_LOTES = "SMB_LOTES_STATUS";
    private const string LAYER_RESULTADO_MANZANAS = "SMB_MANZANAS_STATUS";

    private BoundaryPoly BoundaryP;
    private AutoCADLayer layer;
    /// <summary>
    /// These are the level suffixes for per-level layer names. For example, "PB" produces
    /// "SMB_CONSTRUCCIONES_PB". The order here is also the order in which the layer names are built
    /// in the _VV commands.
    /// </summary>
    private static string[] Niveles = {"S3", "S2", "S1", "PB", "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9", "P10", "P11", "P12", "P13", "P14", "P15", "P16", "P17", "P18", "P19", "P20", "P21", "P22", "P23", "P24", "P25", "P26", "P27", "P28", "P29", "P30" };
    #endregion
    private SelectionFilter FilterConstrucciones
    {
      get
      {
        return new SelectionFilter(
          new TypedValue[] {
                    new TypedValue((int)DxfCode.Operator, "<and"),
                    new TypedValue((int)DxfCode.Start, RXObject.GetClass(typeof(Polyline)).DxfName),
                    new TypedValue((int)DxfCode.LayerName, LAYER_CONSTRUCCIONES),
          new TypedValue((int)DxfCode.Operator, "and>")
                }
        );
      }
    }
    private SelectionFilter FilterLotesPolylines
    {
      get
      {
        return new SelectionFilter(new TypedValue[]{
          new TypedValue((int)DxfCode.Operator, "<and"),
          new TypedValue((int)DxfCode.Start, RXObject.GetClass(typeof(Polyline)).DxfName),
          new TypedValue((int)DxfCode.LayerName, LAYER_LOTES),
          new TypedValue((int)DxfCode.Operator, "and>")
        });
      }
    }
    private SelectionFilter FilterManzanasPolylines
    {
      get
      {
        return new SelectionFilter(new TypedValue[]{
          new TypedValue((int)DxfCode.Operator, "<and"),
          new TypedValue((int)DxfCode.Start, RXObject.GetClass(typeof(Polyline)).DxfName),
          new TypedValue((int)DxfCode.LayerName, LAYER_MANZANAS),
          new TypedValue((int)DxfCode.Operator, "and>")
        });
      }
    }
    /// <summary>
    /// Reads the product serial through the _PKSER system variable. The "as string" cast yields
    /// null if the value is not a string.
    /// </summary>
    private string ACADSerial
    {
      get
      {
        return Application.GetSystemVariable("_PKSER") as string;
      }
    }
    private Document DWG
    {
      get { return Application.DocumentManager.MdiActiveDocument; }
    }

    [CommandMethod("ACTUALIZA_CUV_MANUAL")]
    public void ActualizaCUVManual()
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)
      ObjectId polyId;

      if (Selector.Entity("Selecciona un elemento de la capa SMB_CONSTRUCCIONES para actualizar su CUV", out Polyline polilinea))
      {
        if (polilinea.Layer != LAYER_CONSTRUCCIONES)
        {
          ed.WriteMessage("\nError: Esa polilinea no es de la capa SMB_CUV \n");
          return; // Selecciono un elemento de otra capa distinta a la que se le busca actualizar
        }
        
        polyId = polilinea.ObjectId; // Guardamos el id de la poli-linea para actualizar su area

        string _cuv = "";
        string _numLote = "";

        var filter = new SelectionFilter(new TypedValue[]{
            new TypedValue((int)DxfCode.Operator, "<and"), // la condicion a la que esta ligado este filtro
            new TypedValue((int)DxfCode.Start, RXObject.GetClass(typeof(DBText)).DxfName), // Seleccionar número que representa el CUV
            new TypedValue((int)DxfCode.Operator, "<or"),
            new TypedValue((int)DxfCode.LayerName, LAYER_CUVS),
            new TypedValue((int)DxfCode.LayerName, LAYER_NUM_LOTES), // Por si escogio el numero del lote 
            new TypedValue((int)DxfCode.Operator, "or>"),
            new TypedValue((int)DxfCode.Operator, "and>")
        });

        if (Selector.Entities("Selecciona la Clave Unica de Vivienda (CUV) seguida del Numero de Lote [CUV|NUM_LOTE]:", "", SelectionType.ClickCount, out List<DBText> textoDisponibles))
        {
          // The first picked text decides the order. If it is on the CUV layer, the second pick is
          // taken as the lot number; otherwise the roles are swapped. Both branches index [1], so
          // the command stops when fewer than two texts are picked.
          if (textoDisponibles.Count < 2)
          {
            ed.WriteMessage("\nError: Selecciona el CUV y el Numero de Lote \n");
            return;
          }
          if (textoDisponibles[0].Layer == LAYER_CUVS)
          {
            _cuv = textoDisponibles[0].TextString;
            _numLote = textoDisponibles[1].TextString;
          }
          else
          {
            _numLote = textoDisponibles[0].TextString;
            _cuv = textoDisponibles[1].TextString;
          }

          var odRecords = new Dictionary<string,object>();
          odRecords.Add("CUV", _cuv);
          odRecords.Add("NUM_LOTE", _numLote);

          var map = new Utility(DWG);

          // The object data is written against the SMB_CONSTRUCCIONES table for the chosen
          // polyline. On failure the error text comes from map.ErrorMsg and no values are echoed.
          if (!map.UpdateODRecordToEntity(LAYER_CONSTRUCCIONES, polyId, odRecords))
          {
            ed.WriteMessage("\nError: " + map.ErrorMsg);
            return;
          }
          else
          {
            foreach (KeyValuePair<string, object> record in odRecords)
            {
              ed.WriteMessage("\nCampo: {0} -> Valor: {1}", record.Key, record.Value);
            }
          }
        }
      }
    }

    [CommandMethod("ACTUALIZA_CUV")]
    public void ActualizaCUV()
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)
      ObjectId polyId;
      ObjectIdCollection hatches = new ObjectIdCollection();
      AutoCADLayer capaResultados = new AutoCADLayer(LAYER_RESULTADO_CONSTRUCCIONES); // OBtenemos la capa en donde se guardaran los resultados
      
      if (Selector.Entity("Selecciona un elemento de la capa SMB_CONSTRUCCIONES para actualizar su CUV", out Polyline polilinea))
      {
        if (polilinea.Layer != LAYER_CONSTRUCCIONES)
        {
          ed.WriteMessage("\nError: Esa polilinea no es de la capa SMB_CUV \n");
          return; // Selecciono un elemento de otra capa distinta a la que se le busca actualizar
        }

        polyId = polilinea.ObjectId; // Guardamos el id de la poli-linea para actualizar su area

        string _cuv = "";
        string _numLote = "";

        var filter = new SelectionFilter(new TypedValue[]{
            new TypedValue((int)DxfCode.Operator, "<and"), // la condicion a la que esta ligado este filtro
            new TypedValue((int)DxfCode.Start, RXObject.GetClass(typeof(DBText)).DxfName), // Seleccionar número que representa el CUV
            new TypedValue((int)DxfCode.Operator, "<or"),
            new TypedValue((int)DxfCode.LayerName, LAYER_CUVS),
            new TypedValue((int)DxfCode.LayerName, LAYER_NUM_LOTES), // Por si escogio el numero del lote 
            new TypedValue((int)DxfCode.Operator, "or>"),
            new TypedValue((int)DxfCode.Operator, "and>")
        });
        
        // Only texts whose geometry crosses or lies inside the building outline are taken into
        // account. If several texts share a layer, the last one read wins.
        if (Selector.SelectByCrossingPolygon<DBText>(polilinea.ExtractPolylineVertices(), out ObjectIdCollection idsSeleccionados, out PromptSelectionResult state))
        {
          short count=0;
          foreach (ObjectId _id in idsSeleccionados)
          {
            
            var nums = _id.Entity<DBText>();

            // Puede ser que alguna otra capa este dentro de la cobertura de la seleccion
            if (nums.Layer == LAYER_CUVS)
            {
              _cuv = nums.TextString;
              count++;
            }
            else if (nums.Layer == LAYER_NUM_LOTES)
            {
              _numLote = nums.TextString;
              count++;
            }
          }

          // Actualizar los atributos/campos
          hatches.Add(Drawer.SolidHatch(120, Vector3d.ZAxis, Color.FromColorIndex(ColorMethod.ByAci, count), String.Empty, new ObjectId[] { polilinea.ObjectId })); // Emite el elemento tipo hatch
          var odRecords = new Dictionary<string, object>();
          odRecords.Add("CUV", _cuv);
          odRecords.Add("NUM_LOTE", _numLote);

          var map = new Utility(DWG);

          if (!map.UpdateODRecordToEntity(LAYER_CONSTRUCCIONES, polyId, odRecords))
          {
            ed.WriteMessage("\nError: " + map.ErrorMsg);
            return;
          }
          else
          {
            foreach (KeyValuePair<string, object> record in odRecords)
            {
              ed.WriteMessage("\nCampo: {0} -> Valor: {1}", record.Key, record.Value);
            }
          }
        }
        else if(state.Status==PromptStatus.Error)
        {
          // When the selection itself fails, the building is marked with the fixed ACI colour 202
          // and no data is written.
          hatches.Add(Drawer.SolidHatch(120, Vector3d.ZAxis, Color.FromColorIndex(ColorMethod.ByAci, 202), String.Empty, new ObjectId[] { polilinea.ObjectId })); // Emite el elemento tipo hatch
        }
        // All hatches created by this run are moved onto the construction status layer.
        AutoCADLayer.UpdateLayer(hatches, capaResultados); // Guarda los elementos hatch[poly resultantes] en la capa correspondiente
      }
    }

    [CommandMethod(CMD_NUBPOLY, CommandFlags.NoUndoMarker)] //Seteo de Comando
    public void Boundary()
    {
      BoundaryP = new BoundaryPoly(); //Crea instancia de la Clase BoundaryPoly.       
      BoundaryP.BPolyCMD(); //Inicializa Comando.
      // Validation is switched back on after the boundary command runs, so the next run starts
      // with it enabled.
      if (!BoundaryP.EnableValidation) //Valida si se permite eliminar incompatibilidades.
      {
        BoundaryP.EnableValidation = true;
      }
    }

    [CommandMethod("DetectaMANZANAS")]
    public void DetectaMANZANAS()
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)

      // The handler runs after ZOOM Extents finishes, so the follow-up command sees the whole
      // drawing. The handler detaches itself inside the command it launches.
      DWG.CommandEnded += ActualizaMANZANASHandler;
      // The ZOOM command is chained as text, and each (char)13 acts as an Enter keypress. "e"
      // selects the Extents option.
      DWG.SendStringToExecute($"ZOOM{(char)13}e{(char)13}", true, false, true);
    }
    private void ActualizaMANZANASHandler(object sender, CommandEventArgs e)
    {
      if (e.GlobalCommandName == "ZOOM")
      {
        // The trailing space submits the command name, just as Enter would.
        Application.DocumentManager.MdiActiveDocument.SendStringToExecute("4MANZANAS ", true, false, true);
      }

    }

    [CommandMethod("DetectaLOTES")]
    public void DetectaLOTES()
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)

      DWG.CommandEnded += ActualizaLOTESHandler;
      DWG.SendStringToExecute($"ZOOM{(char)13}e{(char)13}", true, false, true);
    }
    private void ActualizaLOTESHandler(object sender, CommandEventArgs e)
    {
      if (e.GlobalCommandName == "ZOOM")
      {
        DWG.SendStringToExecute("4LOTES ", true, false, true);
      }
    }

    [CommandMethod("DetectaCUVS")]
    public void DetectaCUVS()
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)

      DWG.CommandEnded += ActualizaCUVSHandler;
      DWG.SendStringToExecute($"ZOOM{(char)13}e{(char)13}", true, false, true);
    }
    private void ActualizaCUVSHandler(object sender, CommandEventArgs e)
    {
      if (e.GlobalCommandName == "ZOOM")
      {
        DWG.SendStringToExecute("4CUVS ", true, false, true);
      }
    }

    [CommandMethod("4MANZANAS", CommandFlags.NoHistory | CommandFlags.Transparent)] //Seteo de Comando
    public void ActualizaMANZANASAnterior()
    {
      Document currentDoc = Application.DocumentManager.MdiActiveDocument;
      
      // The event is unhooked first, so later ZOOM commands do not relaunch this command.
      currentDoc.CommandEnded -= ActualizaMANZANASHandler;
      
      var ed = DWG.Editor; // Para UI (escribir mensajes)

      layer = new AutoCADLayer(LAYER_RESULTADO_MANZANAS);

      if (Selector.Entities(FilterManzanasPolylines, out List<Entity> mzas))
      {
        int count = 0; // contador de elementos
        foreach(var entity in mzas)
        {
          var Manzana = entity.Cast<Polyline>();

          var lCapaOrigen = LAYER_MANZANAS;
      var lCapaDestino = LAYER_NUM_MANZANAS;
      var lCampoEscribir = "NUM_MANZANA";

          ProcesaPolilineaSimple(Manzana, lCapaOrigen,lCapaDestino,lCampoEscribir, 1, true);
          count++;
        }
      }

      // "P" restores the view that was active before the extents zoom.
      DWG.SendStringToExecute($"ZOOM{(char)13}P{(char)13}", true, false, true);
    }
    [CommandMethod(CMD_DETECTOR_MANZANAS, CommandFlags.Modal)] //Seteo de Comando
    public void ActualizaMANZANAS()
    {
      Editor ed = DWG.Editor; // Para UI (escribir mensajes)

      layer = new AutoCADLayer(LAYER_RESULTADO_MANZANAS);

      var viewtableinitial = ed.GetCurrentView(); // Guarda la vista actual para al final restaurar
      long qtyTotalItems = 0; // Total de Manzanas Procesadas
      long qtyTotalItemsExitosos = 0; // Total de Manzanas Procesadas con exito - capturando el número que le corresponde
      
      if (Selector.Entities("Selecciona las Manzanas a las que se les capturara su número:", FilterManzanasPolylines, out List<Entity> mzas))
      {
        var capaActual = AutoCADLayer.GetCurrentLayer();

        List<string> freezeLayers;

        var statusCapasOriginales = new Dictionary<string, LayerStatus>{}; // Mantiene un registro [diccionario] de los estados originales de las capas involucradas

        ManejoCapas(LAYER_NUM_MANZANAS, LAYER_MANZANAS, statusCapasOriginales, out freezeLayers);

        ed.Regen();

        foreach (var _mza in mzas)
        {
          var Manzana = _mza.Cast<Polyline>(); // Eliges el elemento [Polilínea] a evaluar
          var lCapaOrigen = LAYER_MANZANAS;
          var lCapaDestino = LAYER_NUM_MANZANAS;
          var lCampoEscribir = "NUM_MANZANA";

          // EditPolyline runs before the direction test, so the winding check sees the edited
          // vertices.
          Manzana.EditPolyline(true, 0.05, 5);

          // Verifica la Dirección de las Polilíneas - Si es positivo (Clockwise o 1) deberá 
          // invertirse los vértices para obtener el punto correcto del área 0
          if (Manzana.CheckClockwiseDirection() == ClockwiseDirection.Clockwise)
          {
            Manzana.FlipPolyline(Manzana.Closed);
          }

          var _a = PointTools.Point3Dto2D(_mza.GeometricExtents.MinPoint);
          var _b = PointTools.Point3Dto2D(_mza.GeometricExtents.MaxPoint);
          // The view is zoomed to the block's extents with a factor of 2. The text is found
          // through an on-screen selection, so it has to be visible.
          Zoom.ByWindow(new ZoomWindow(_a, _b), 2);

          var nManzana = ProcesaPolilineaSimple(Manzana, lCapaOrigen,lCapaDestino,lCampoEscribir,1, true);
          qtyTotalItems += 1;

          // Actualizar los atributos/campos
          var odRecords = new Dictionary<string, object> { };
          var map = new Utility(DWG);

          // A block counts as a success only if a number was captured and the stored NUM_MANZANA
          // equals that number. Otherwise its lots are not updated.
          if ((nManzana != null) && map.RetrieveODRecordFromEntity(LAYER_MANZANAS, _mza.ObjectId, out odRecords) && (nManzana == (string)odRecords["NUM_MANZANA"]))
          {
            qtyTotalItemsExitosos++;
            
            // Obtiene y guarda los puntos que conforman la polilínea
            var puntosManzana = Manzana.ExtractPolylineVertices();
            
            // Both lot polylines and old lot status hatches are picked up by crossing the block
            // outline.
            if (EntityFilter.TryFilterCreation(new List<EntityType> {EntityType.Polyline,EntityType.Hatch}, new List<string> { LAYER_LOTES,LAYER_RESULTADO_LOTES }, out SelectionFilter selectorFiltro))
            {
              if (Selector.SelectByCrossingPolygon(puntosManzana, selectorFiltro, out ObjectIdCollection entidadesSeleccionadas, out PromptSelectionResult state))
              {
                short count=0;
                var lotesEhatches = new ObjectIdCollection();
                foreach (var _entity in entidadesSeleccionadas.Entities())
                {
                  switch (_entity)
                  {
                    case Polyline lote:
                      lCapaOrigen = LAYER_LOTES;
                      lCapaDestino = LAYER_NUM_LOTES;
                      lCampoEscribir = "NUM_MANZANA";

                      var odRecords2 = new Dictionary<string, object> { };
                      // Every lot crossing the block inherits the block's NUM_MANZANA.
                      odRecords2.Add(lCampoEscribir, (string)odRecords["NUM_MANZANA"]);
                      if (!map.UpdateODRecordToEntity(lCapaOrigen, lote.ObjectId, odRecords2))
                      {
                        ed.WriteMessage("\nError escribiendo el atributo " + lCampoEscribir + " : " + map.ErrorMsg);
                      }
                      break;
                    case Hatch ehatch:
                      lotesEhatches.Add(ehatch.ObjectId);
                      break;
                  }
                  count++;
                }

                // Hace la limpieza de elementos tipo hatch
                lotesEhatches.Erase();
              }
            }
          }
        }
        // Layers frozen for the run are restored to the statuses saved by ManejoCapas before the
        // current layer is reset.
        UpdateStatus(freezeLayers,statusCapasOriginales);

        AutoCADLayer.SetCurrentLayer(capaActual); // Coloca/establece la capa actual
        DWG.SendStringToExecute("REGEN ", true, false, false); // Actualiza la pantalla
      }

      // The view is restored even when nothing was selected, because it was saved before the
      // selection prompt.
      ed.SetCurrentView(viewtableinitial);

      #region Mensajes
      Application.ShowAlertDialog("Total de elementos procesados exitosamente : "+qtyTotalItemsExitosos+", de un total de "+qtyTotalItems+".");
      ed.WriteMessage("Total de elementos procesados con exito : " + qtyTotalItemsExitosos + ", de un total de :" + qtyTotalItems + ".");
      #endregion
    }

    [CommandMethod("4LOTES", CommandFlags.NoHistory | CommandFlags.Transparent)] //Seteo de Comando
    public void ActualizaLOTESAnterior()
    {
      Document currentDoc = Application.DocumentManager.MdiActiveDocument;
      
      currentDoc.CommandEnded -= ActualizaLOTESHandler;
      
      var ed = DWG.Editor; // Para UI (escribir mensajes)

      layer = new AutoCADLayer(LAYER_RESULTADO_LOTES);

      if (Selector.Entities(FilterLotesPolylines, out List<Entity> polylines))
      {
        int count = 0; // contador de elementos
        foreach (var _polyline in polylines)
        {
          var lote = _polyline.Cast<Polyline>();

          var lCapaOrigen = LAYER_LOTES;
          var lCapaDestino = LAYER_NUM_LOTES;
          var lCampoEscribir = "NUM_LOTE";

          ProcesaPolilineaSimple(lote, lCapaOrigen,lCapaDestino,lCampoEscribir,3, true);
          count++;
        }
      }

      DWG.SendStringToExecute($"ZOOM{(char)13}P{(char)13}", true, false, true);
    }
    [CommandMethod(CMD_DETECTOR_LOTES, CommandFlags.Modal)] //Seteo de Comando
    public void ActualizaLOTES()
    {
      Editor ed = DWG.Editor; // Para UI (escribir mensajes)

      layer = new AutoCADLayer(LAYER_RESULTADO_LOTES);

      var viewtableinitial = ed.GetCurrentView(); // Guarda la vista actual para al final restaurar
      long qtyTotalItems = 0; // Total de Lotes Procesados
      long qtyTotalItemsExitosos = 0; // Total de Lotes Procesados con exito - capturando el número que le corresponde

      if (Selector.Entities("Selecciona los Lotes a los que se les capturara su número:", FilterLotesPolylines, out List<Entity> lotes))
      {
        var capaActual = AutoCADLayer.GetCurrentLayer();

        List<string> freezeLayers;

        var statusCapasOriginales = new Dictionary<string, LayerStatus> { }; // Mantiene un registro [diccionario] de los estados originales de las capas involucradas

        ManejoCapas(LAYER_NUM_LOTES, LAYER_LOTES, statusCapasOriginales, out freezeLayers);

        ed.Regen();

        // Mientras no llegue a estar vacío
        foreach (var _lote in lotes)
        {
          // Convertir en poly-línea
          var lote = _lote.Cast<Polyline>(); // Eliges el elemento a evaluar
          var lCapaOrigen = LAYER_LOTES;
          var lCapaDestino = LAYER_NUM_LOTES; // Acá se están buscando los textos
          var lCampoEscribir = "NUM_LOTE";

          lote.EditPolyline(true, 0.05, 5);
                   

          // Verifica la Dirección de las Polilíneas - Si es positivo (Clockwise o 1) deberá 
          // invertirse los vértices para obtener el punto correcto del área 0
          if (lote.CheckClockwiseDirection() == ClockwiseDirection.Clockwise)
          {
            lote.FlipPolyline(lote.Closed);
          }

          // Extraigo las esquinas [x,y]?
          var _a = PointTools.Point3Dto2D(_lote.GeometricExtents.MinPoint);
          var _b = PointTools.Point3Dto2D(_lote.GeometricExtents.MaxPoint);
          Zoom.ByWindow(new ZoomWindow(_a, _b), 2.5);          

          var nLote = ProcesaPolilineaSimple(lote, lCapaOrigen, lCapaDestino, lCampoEscribir, 1, true);
          qtyTotalItems += 1;

          var odRecords = new Dictionary<string, object> { };
          var map = new Utility(DWG);

          // A lot counts as a success only when the captured number matches the NUM_LOTE now
          // stored in its object data.
          if ((nLote != null) && map.RetrieveODRecordFromEntity(LAYER_LOTES, _lote.ObjectId, out odRecords) && (nLote == (string)odRecords["NUM_LOTE"]))
          {
            qtyTotalItemsExitosos++;

            var puntosLote = lote.ExtractPolylineVertices();
            // The scaled outline is used with a window selection, which takes only entities lying
            // fully inside. The 8% margin lets buildings that touch the lot edge be included.
            var puntosLoteEscalado = ScalePl(lote, 1.08);

            if (EntityFilter.TryFilterCreation(new List<EntityType> { EntityType.Polyline, EntityType.Hatch }, new List<string> { LAYER_CONSTRUCCIONES, LAYER_RESULTADO_CONSTRUCCIONES }, out SelectionFilter selectorFiltro))
            {
              if (Selector.SelectByWindowPolygon(puntosLoteEscalado, selectorFiltro, out ObjectIdCollection entidadesSeleccionadas, out PromptSelectionResult state))
              {
                short count = 0;
                var construEhatches = new ObjectIdCollection();
                foreach (var _entity in entidadesSeleccionadas.Entities())
                {
                  switch (_entity)
                  {
                    case Polyline construccion:
                      lCapaOrigen = LAYER_CONSTRUCCIONES;
                      lCapaDestino = LAYER_CUVS;
                      lCampoEscribir = "NUM_LOTE";

                      var odRecords2 = new Dictionary<string, object> { };
                      // Each building fully inside the lot receives both the lot number and the
                      // block number that the lot already holds.
                      odRecords2.Add(lCampoEscribir, (string)odRecords["NUM_LOTE"]);
                      odRecords2.Add("NUM_MANZANA", (string)odRecords["NUM_MANZANA"]);
                      if (!map.UpdateODRecordToEntity(lCapaOrigen, construccion.ObjectId, odRecords2))
                      {
                        ed.WriteMessage("\nError escribiendo los atributos " + lCampoEscribir + " , NUM_MANZANA : " + map.ErrorMsg);
                      }
                      break;
                    case Hatch ehatch:
                      construEhatches.Add(ehatch.ObjectId);
                      break;
                  }
                  count++;
                }

                // Hace la limpieza
                construEhatches.Erase();
              }
            }
          }
        }
        UpdateStatus(freezeLayers,statusCapasOriginales);


        AutoCADLayer.SetCurrentLayer(capaActual); // Coloca/establece la capa actual
        DWG.SendStringToExecute("REGEN ", true, false, false); // Actualiza la pantalla
      }

      ed.SetCurrentView(viewtableinitial);

      #region Mensajes
      Application.ShowAlertDialog("Total de elementos procesados exitosamente : " + qtyTotalItemsExitosos + ", de un total de " + qtyTotalItems + ".");
      ed.WriteMessage("Total de elementos procesados con exito : " + qtyTotalItemsExitosos + ", de un total de :" + qtyTotalItems + ".");
      #endregion
    }
    /// <summary>
    /// Scales the lot's own polyline in place around its midpoint and returns the scaled vertices.
    /// For example, a factor of 1.08 moves a vertex that is 10 units from the midpoint out to 10.8
    /// units, so buildings lying on the lot edge still fall inside the window.
    /// </summary>
    private Point3dCollection ScalePl(Polyline lote, double factor)
    {
      var pIns = new Point3dCollection();
      using (var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
      {
        // The entity is opened ForWrite and transformed inside a transaction that is never
        // committed. Committing it would leave every lot permanently enlarged by the factor.
        Polyline lweMaster = lote.ObjectId.GetObject(OpenMode.ForWrite) as Polyline;
        // The scaling is done before the vertices are read, so the returned points are the
        // enlarged outline and not the stored one.
        lweMaster.TransformBy(Matrix3d.Scaling(factor, lote.GetMidPoint()));
        pIns = lweMaster.ExtractPolylineVertices();
      }
      return pIns;
    }
    [CommandMethod(CMD_DETECTOR_LOTES_VV, CommandFlags.Modal)] //Seteo de Comando
    public void ActualizaLOTES_VV()
    {
      Editor ed = DWG.Editor; // Para UI (escribir mensajes)

      layer = new AutoCADLayer(LAYER_RESULTADO_LOTES);

      var viewtableinitial = ed.GetCurrentView(); // Guarda la vista actual para al final restaurar
      long qtyTotalItems = 0; // Total de Lotes Procesados
      long qtyTotalItemsExitosos = 0; // Total de Lotes Procesados con exito - capturando el número que le corresponde

      if (Selector.Entities("Selecciona los Lotes a los que se les capturara su número:", FilterLotesPolylines, out List<Entity> lotes))
      {
        var capaActual = AutoCADLayer.GetCurrentLayer();

        List<string> freezeLayers;

        var statusCapasOriginales = new Dictionary<string, LayerStatus> { }; // Mantiene un registro [diccionario] de los estados originales de las capas involucradas

        ManejoCapas_VV(LAYER_NUM_LOTES, LAYER_LOTES, statusCapasOriginales, out freezeLayers);

        ed.Regen();

        // Mientras no llegue a estar vacío
        foreach (var _lote in lotes)
        {
          // Convertir en poly-línea
          var lote = _lote.Cast<Polyline>(); // Eliges el elemento a evaluar
          var lCapaOrigen = LAYER_LOTES;
          var lCapaDestino = LAYER_NUM_LOTES; // Acá se están buscando los textos
          var lCampoEscribir = "NUM_LOTE";

          lote.EditPolyline(true, 0.05, 5);

          // Verifica la Dirección de las Polilíneas - Si es positivo (Clockwise o 1) deberá 
          // invertirse los vértices para obtener el punto correcto del área 0
          if (lote.CheckClockwiseDirection() == ClockwiseDirection.Clockwise)
          {
            lote.FlipPolyline(lote.Closed);
          }

          // Extraigo las esquinas [x,y]?
          var _a = PointTools.Point3Dto2D(_lote.GeometricExtents.MinPoint);
          var _b = PointTools.Point3Dto2D(_lote.GeometricExtents.MaxPoint);
          Zoom.ByWindow(new ZoomWindow(_a, _b), 2.5);          

          var nLote = ProcesaPolilineaSimple(lote, lCapaOrigen, lCapaDestino, lCampoEscribir, 1, true);
          qtyTotalItems += 1;

          var odRecords = new Dictionary<string, object> { };
          var map = new Utility(DWG);

          // As in ActualizaLOTES, a lot counts as a success only if a number was captured and the
          // stored NUM_LOTE equals that number.
          if ((nLote != null) && map.RetrieveODRecordFromEntity(LAYER_LOTES, _lote.ObjectId, out odRecords) && (nLote == (string)odRecords["NUM_LOTE"]))
          {
            qtyTotalItemsExitosos++;

            var puntosLoteEscalado = ScalePl(lote, 1.08);

            var capasConstrucciones = new List<string>();
            // Candidate building layers are built as one layer per level suffix.
            for (int f = 0; f < Niveles.Length; f++)
            {
              capasConstrucciones.Add("SMB_CONSTRUCCIONES_" + Niveles[f]);
            }

            if (EntityFilter.TryFilterCreation(new List<EntityType> { EntityType.Polyline }, capasConstrucciones, out SelectionFilter selectorFiltro))
            {
              if (Selector.SelectByWindowPolygon(puntosLoteEscalado, selectorFiltro, out ObjectIdCollection entidadesSeleccionadas, out PromptSelectionResult state))
              {
                short count = 0;
                foreach (var _entity in entidadesSeleccionadas.Entities())
                {
                  switch (_entity)
                  {
                    case Polyline construccion:
                      lCapaOrigen = LAYER_CONSTRUCCIONES;
                      lCapaDestino = LAYER_CUVS;
                      lCampoEscribir = "NUM_LOTE";

                      var odRecords2 = new Dictionary<string, object> { };
                      odRecords2.Add(lCampoEscribir, (string)odRecords["NUM_LOTE"]);
                      odRecords2.Add("NUM_MANZANA", (string)odRecords["NUM_MANZANA"]);
                      if (!map.UpdateODRecordToEntity(lCapaOrigen, construccion.ObjectId, odRecords2))
                      {
                        ed.WriteMessage("\nError escribiendo los atributos " + lCampoEscribir + " , NUM_MANZANA : " + map.ErrorMsg);
                      }
                      break;
                  }
                  count++;
                }
              }
            }
          }
        }
        UpdateStatus(freezeLayers, statusCapasOriginales);


        AutoCADLayer.SetCurrentLayer(capaActual); // Coloca/establece la capa actual
        DWG.SendStringToExecute("REGEN ", true, false, false); // Actualiza la pantalla
      }

      ed.SetCurrentView(viewtableinitial);

      #region Mensajes
      Application.ShowAlertDialog("Total de elementos procesados exitosamente : " + qtyTotalItemsExitosos + ", de un total de " + qtyTotalItems + ".");
      ed.WriteMessage("Total de elementos procesados con exito : " + qtyTotalItemsExitosos + ", de un total de :" + qtyTotalItems + ".");
      #endregion
    }

    [CommandMethod("ACTUALIZA_LOTE")]
    public void ActualizaLOTE()
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)

      layer = new AutoCADLayer(LAYER_RESULTADO_LOTES);

      if (Selector.Entities("Selecciona los elementos de la capa " + LAYER_LOTES + " para actualizar sus datos", FilterLotesPolylines, out List<Entity> poligonos))
      {
        foreach (var poligono in poligonos)
        {
          var lote = poligono.Cast<Polyline>(); // Eliges el elemento a evaluar

          var lCapaOrigen = LAYER_LOTES;
          var lCapaDestino = LAYER_NUM_LOTES;
          var lCampoEscribir = "NUM_LOTE";

          ProcesaPolilineaSimple(lote, lCapaOrigen,lCapaDestino,lCampoEscribir,3, true);

        }
      }
    }
    [CommandMethod("4CUVS", CommandFlags.NoHistory | CommandFlags.Transparent)] //Seteo de Comando
    public void ActualizaCUVSAnterior()
    {
      Document currentDoc = Application.DocumentManager.MdiActiveDocument;
      
      currentDoc.CommandEnded -= ActualizaCUVSHandler;

      var ed = DWG.Editor; // Para UI (escribir mensajes)
      layer = new AutoCADLayer(LAYER_RESULTADO_CONSTRUCCIONES);
      
      if (Selector.Entities(FilterConstrucciones, out List<Entity> polylines))
      {
        foreach (var _polyline in polylines)
        {
          var polilinea = _polyline.Cast<Polyline>(); // Eliges el elemento [Polilínea] a evaluar
          ProcesaPolilinea(polilinea);
        }
      }

      DWG.SendStringToExecute($"ZOOM{(char)13}P{(char)13}", true, false, true);
    }
    [CommandMethod(CMD_DETECTOR_CUVS, CommandFlags.Modal)] //Seteo de Comando
    public void ActualizaCUVS()
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)
      
      layer = new AutoCADLayer(LAYER_RESULTADO_CONSTRUCCIONES);

      var viewtableinitial = ed.GetCurrentView(); // Guarda la vista actual para al final restaurar
      
      long qtyTotalItems = 0; // Total de polilíneas procesadas
      long qtyTotalItemsExitosos = 0; // Total de polilíneas procesadas con exito - capturando la CUV que le corresponde
      long qtyTotalItemsExitososErrorCaptura = 0; // Total de polilíneas procesadas sin capturar la CUV que le corresponde

      if (Selector.Entities("Selecciona las viviendas (construcciones) a las que se les capturara su CUV:", FilterConstrucciones , out List<Entity> polylines))
      {
        var capaActual = AutoCADLayer.GetCurrentLayer();

        List<string> freezeLayers;

        var statusCapasOriginales = new Dictionary<string, LayerStatus> { }; // Mantiene un registro [diccionario] de los estados originales de las capas involucradas

        ManejoCapas(LAYER_CUVS, LAYER_CONSTRUCCIONES, statusCapasOriginales, out freezeLayers);

        ed.Regen();

        // Mientras no llegue a estar vacío
        foreach (var _construccion in polylines)
        {
          qtyTotalItems++;
          var construccion = _construccion.Cast<Polyline>(); // Eliges el elemento a evaluar
          construccion.EditPolyline(true, 0.05, 5);
                   

          // Verifica la Dirección de las Polilíneas - Si es positivo (Clockwise o 1) deberá 
          // invertirse los vértices para obtener el punto correcto del área 0
          if (construccion.CheckClockwiseDirection() == ClockwiseDirection.Clockwise)
          {
            construccion.FlipPolyline(construccion.Closed);
          }

          // Extraigo las esquinas [x,y]?
          var _a = PointTools.Point3Dto2D(_construccion.GeometricExtents.MinPoint);
          var _b = PointTools.Point3Dto2D(_construccion.GeometricExtents.MaxPoint);
          Zoom.ByWindow(new ZoomWindow(_a, _b), 3);
          
          // ProcesaPolilinea reports whether a CUV was captured for the building, and that result
          // is used to split the success and failure counts.
          if(ProcesaPolilinea(construccion))
          {
            qtyTotalItemsExitosos++;
          }
          else
          {
            qtyTotalItemsExitososErrorCaptura++;
          }
        }
        UpdateStatus(freezeLayers, statusCapasOriginales);


        AutoCADLayer.SetCurrentLayer(capaActual); // Coloca/establece la capa actual
        DWG.SendStringToExecute("REGEN ", true, false, false); // Actualiza la pantalla
      }
      ed.SetCurrentView(viewtableinitial);

      #region Mensajes
      Application.ShowAlertDialog("Total de elementos procesados exitosamente : " + qtyTotalItemsExitosos + ", de un total de " + qtyTotalItems + ".");
      ed.WriteMessage("Total de elementos procesados con exito : " + qtyTotalItemsExitosos + ", de un total de :" + qtyTotalItems + ".");
      #endregion
    }

    [CommandMethod(CMD_DETECTOR_CUVS_VV, CommandFlags.Modal)] //Seteo de Comando
    public void ActualizaCUVS_VV()
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)
      layer = new AutoCADLayer(LAYER_RESULTADO_CONSTRUCCIONES);

      var viewtableinitial = ed.GetCurrentView(); // Guarda la vista actual para al final restaurar

      long qtyTotalItems = 0; // Total de polilíneas procesadas
      long qtyTotalItemsExitosos = 0; // Total de polilíneas procesadas con exito - capturando la CUV que le corresponde
      long qtyTotalItemsExitososErrorCaptura = 0; // Total de polilíneas procesadas sin capturar la CUV que le corresponde

      var capasConstrucciones = new List<string>();
      for (int f = 0; f < Niveles.Length; f++)
      {
        capasConstrucciones.Add("SMB_CONSTRUCCIONES_" + Niveles[f]);
      }

      // The filter has to be built before the prompt can restrict the selection to the per-level
      // building layers. If either step fails, nothing runs and the counts stay at zero.
      if (EntityFilter.TryFilterCreation(new List<EntityType> { EntityType.Polyline }, capasConstrucciones, out SelectionFilter selectorFiltro) &&
          Selector.Entities("Selecciona las viviendas (construcciones) a las que se les capturara su CUV:", selectorFiltro, out List<Entity> polylines))
      {
        var capaActual = AutoCADLayer.GetCurrentLayer();

        List<string> freezeLayers;

        var statusCapasOriginales = new Dictionary<string, LayerStatus> { }; // Mantiene un registro [diccionario] de los estados originales de las capas involucradas

        ManejoCapas_VV(LAYER_CUVS, LAYER_CONSTRUCCIONES, statusCapasOriginales, out freezeLayers);

        ed.Regen();

        // Mientras no llegue a estar vacío
        foreach (var _construccion in polylines)
        {
          qtyTotalItems++;
          var construccion = _construccion.Cast<Polyline>(); // Eliges el elemento a evaluar
          construccion.EditPolyline(true, 0.05, 5);


          // Verifica la Dirección de las Polilíneas - Si es positivo (Clockwise o 1) deberá 
          // invertirse los vértices para obtener el punto correcto del área 0
          if (construccion.CheckClockwiseDirection() == ClockwiseDirection.Clockwise)
          {
            construccion.FlipPolyline(construccion.Closed);
          }

          // Extraigo las esquinas [x,y]?
          var _a = PointTools.Point3Dto2D(_construccion.GeometricExtents.MinPoint);
          var _b = PointTools.Point3Dto2D(_construccion.GeometricExtents.MaxPoint);
          Zoom.ByWindow(new ZoomWindow(_a, _b), 3);

          if (ProcesaPolilinea(construccion))
          {
            qtyTotalItemsExitosos++;
          }
          else
          {
            qtyTotalItemsExitososErrorCaptura++;
          }
        }
        UpdateStatus(freezeLayers, statusCapasOriginales);


        AutoCADLayer.SetCurrentLayer(capaActual); // Coloca/establece la capa actual
        DWG.SendStringToExecute("REGEN ", true, false, false); // Actualiza la pantalla
      }
      ed.SetCurrentView(viewtableinitial);

      #region Mensajes
      Application.ShowAlertDialog("Total de elementos procesados exitosamente : " + qtyTotalItemsExitosos + ", de un total de " + qtyTotalItems + ".");
      ed.WriteMessage("Total de elementos procesados con exito : " + qtyTotalItemsExitosos + ", de un total de :" + qtyTotalItems + ".");
      #endregion
    }
    [CommandMethod("FlipPolyline")]
    public void FlipIt()
    {
      // Nos aseguramos de tener una polilinea
      if (Selector.Entity("Selecciona la poli-línea a invertir su geometría", out Polyline poligonoBase))
      {
        var ed = DWG.Editor; // Para UI (escribir mensajes)

        ed.WriteMessage(
          "\nSentido: {0}, Puntos en orden inicial:\n{1}",
          poligonoBase.CheckClockwiseDirection(),
          poligonoBase.ExtractPolylineVertices().PrintPoints(5));

        // Hace la volteada
        poligonoBase.FlipPolyline(true);

        ed.WriteMessage(
          "\nSentido: {0}, Nuevo orden de puntos:\n{1}",
          poligonoBase.CheckClockwiseDirection(),
          poligonoBase.ExtractPolylineVertices().PrintPoints(5));
      }
    }

    #region Funciones
    public static void ReadStatus(List<string> listOfLayerNames, Dictionary<string, LayerStatus> statusCapasOriginales)
    {
      try
      {
        // The layer names and the dictionary are passed as params data to
        // ReadLayerStatusTransaction, which fills statusCapasOriginales.
        new TransactionMoment<object, EmptyMio>(ReadLayerStatusTransaction, "Failed to Update Status").Run(listOfLayerNames, statusCapasOriginales);
      }
      catch (RomioException ex)
      {
        // Every failure is rethrown as RomioException. For an incoming RomioException, the inner
        // exception's message is reused, so it must have an InnerException.
        throw new RomioException(ex.InnerException.Message, ex);
      }
      catch (Autodesk.AutoCAD.Runtime.Exception ex)
      {
        throw new RomioException("Failed to Update Status", ex);
      }
      catch (System.Exception ex)
      {
        throw new RomioException("Failed to Update Status", ex);
      }
    }
    public static void UpdateStatus(List<string> listOfLayerNames, Dictionary<string, LayerStatus> statusCapasOriginales)
    {
      try
      {
        new TransactionMoment<object, EmptyMio>(UpdateLayerStatusTransaction, "Failed to Update Status").Run(listOfLayerNames, statusCapasOriginales);
      }
      catch (RomioException ex)
      {
        throw new RomioException(ex.InnerException.Message, ex);
      }
      catch (Autodesk.AutoCAD.Runtime.Exception ex)
      {
        throw new RomioException("Failed to Update Status", ex);
      }
      catch (System.Exception ex)
      {
        throw new RomioException("Failed to Update Status", ex);
      }
    }

    public static void UpdateColor(ObjectId ent, Color color)
    {
      try
      {
        new TransactionMoment<object, EmptyMio>(UpdateColorTransaction, "Failed to Update Status").Run(ent, color);
      }
      catch (RomioException ex)
      {
        throw new RomioException(ex.InnerException.Message, ex);
      }
      catch (Autodesk.AutoCAD.Runtime.Exception ex)
      {
        throw new RomioException("Failed to Update Status", ex);
      }
      catch (System.Exception ex)
      {
        throw new RomioException("Failed to Update Status", ex);
      }
    }
    private static EmptyMio UpdateColorTransaction(Document currentDoc, Transaction tr, params object[] data)
    {
      // data[0] must be the entity's ObjectId and data[1] its Color, in the order UpdateColor
      // passes them. The cast to Hatch yields null for any other entity type, so only hatch ids
      // may be passed here.
      var entId = (ObjectId)data[0];
      var col = (Color)data[1];

      (tr.GetObject(entId, OpenMode.ForWrite) as Hatch).Color = col;

      return new EmptyMio();
    }
    /// <summary>
    /// Prepares the layers for one detection run. The text and polygon layers, plus the child and
    /// status layers that match CapaPoligono, are made functional. All other layers are returned
    /// through freezeLayers, have their status saved in capasOriginales, and are then frozen.
    /// </summary>
    private static void ManejoCapas(string CapaTexto, string CapaPoligono, Dictionary<string, LayerStatus> capasOriginales, out List<string> freezeLayers)
    {
      var _freezeLayers = new List<string>();
      // Obtiene las capas y elementos en congelar
      freezeLayers = AutoCADLayer.ListLayers();
      freezeLayers.Remove(CapaTexto);
      _freezeLayers.Add(CapaTexto);
      freezeLayers.Remove(CapaPoligono);
      _freezeLayers.Add(CapaPoligono);


      var _freezeLayers2 = new List<string>(); // Lista de capas que se deben de congelar
      var statusCapasOriginales2 = new Dictionary<string, LayerStatus> { }; // Mantiene un registro [diccionario] de los estados originales de las capas involucradas

      // When blocks are processed, the lot layer and the block status layer stay visible. When
      // lots are processed, the building layer and the lot status layer stay visible. Any other
      // polygon layer keeps only the building status layer.
      if (CapaPoligono == LAYER_MANZANAS)
      {
        freezeLayers.Remove(LAYER_LOTES);
        freezeLayers.Remove(LAYER_RESULTADO_MANZANAS);
        _freezeLayers.Add(LAYER_LOTES);
        _freezeLayers.Add(LAYER_RESULTADO_MANZANAS);
      }
      else if (CapaPoligono == LAYER_LOTES)
      {
        freezeLayers.Remove(LAYER_CONSTRUCCIONES);
        freezeLayers.Remove(LAYER_RESULTADO_LOTES);
        _freezeLayers.Add(LAYER_CONSTRUCCIONES);
        _freezeLayers.Add(LAYER_RESULTADO_LOTES);
      }
      else
      {
        freezeLayers.Remove(LAYER_RESULTADO_CONSTRUCCIONES);
        _freezeLayers.Add(LAYER_RESULTADO_CONSTRUCCIONES);
      }

      AutoCADLayer.UpdateStatus(_freezeLayers, LayerStatus.Functional());
      // _freezeLayers2 and statusCapasOriginales2 are always empty here, so this call gets no
      // layers and no statuses.
      UpdateStatus(_freezeLayers2, statusCapasOriginales2);
      // The polygon layer is made current before freezing starts, because the current layer cannot
      // be frozen.
      AutoCADLayer.SetCurrentLayer(new AutoCADLayer(CapaPoligono));
      // Se obtiene el estado de las capas antes de hacer cualquier modificación
      // Para dejarlas como el usuario estaba trabajando
      ReadStatus(freezeLayers, capasOriginales);
      // Everything except the text layer, the polygon layer and the extra layers kept for the
      // chosen mode is frozen. Freezing these hides other geometry from the crossing and window
      // selections.
      AutoCADLayer.UpdateFreezeStatus(freezeLayers,true);

    }
    /// <summary>
    /// This is the per-level variant of ManejoCapas. Instead of one building layer, it keeps every
    /// layer built from a prefix and a level in Niveles, for example "SMB_CONSTRUCCIONES_P1".
    /// </summary>
    private static void ManejoCapas_VV(string CapaTexto, string CapaPoligono, Dictionary<string, LayerStatus> capasOriginales, out List<string> freezeLayers)
    {
      var _freezeLayers = new List<string>();
      // Obtiene las capas y elementos en congelar
      freezeLayers = AutoCADLayer.ListLayers();
      freezeLayers.Remove(CapaTexto);
      _freezeLayers.Add(CapaTexto);
      freezeLayers.Remove(CapaPoligono);
      _freezeLayers.Add(CapaPoligono);

      if (CapaPoligono == LAYER_MANZANAS)
      {
        freezeLayers.Remove(LAYER_LOTES);
        freezeLayers.Remove(LAYER_RESULTADO_MANZANAS);
        _freezeLayers.Add(LAYER_LOTES);
        _freezeLayers.Add(LAYER_RESULTADO_MANZANAS);
      }
      else if (CapaPoligono == LAYER_LOTES)
      {
        for (int f = 0; f < Niveles.Length; f++)
        {
          freezeLayers.Remove("SMB_CONSTRUCCIONES_" + Niveles[f]); // Remueve la capa en donde
          _freezeLayers.Add("SMB_CONSTRUCCIONES_" + Niveles[f]); // Se buscan los números y la capa en donde se encuentran las manzanas
        }
        freezeLayers.Remove(LAYER_RESULTADO_LOTES);

        _freezeLayers.Add(LAYER_RESULTADO_LOTES);
      }
      else
      {
        // This branch applies to any polygon layer other than blocks or lots. It keeps the
        // per-level building status layers and the per-level CUV text layers visible for each
        // level.
        for (int f = 0; f < Niveles.Length; f++)
        {
          freezeLayers.Remove("SMB_CONSTRUCCIONES_STATUS_" + Niveles[f]); // Remueve la capa en donde
          _freezeLayers.Add("SMB_CONSTRUCCIONES_STATUS_" + Niveles[f]); // Se buscan los números y la capa en donde se encuentran las manzanas

          freezeLayers.Remove("SMB_CUV_" + Niveles[f]); // Remueve la capa en donde
          _freezeLayers.Add("SMB_CUV_" + Niveles[f]); // Se buscan los números y la capa en donde se encuentran las manzanas
        }
      }

      AutoCADLayer.UpdateStatus(_freezeLayers, LayerStatus.Functional());
      AutoCADLayer.SetCurrentLayer(new AutoCADLayer(CapaPoligono));
      // Se obtiene el estado de las capas antes de hacer cualquier modificación
      // Para dejarlas como el usuario estaba trabajando
      ReadStatus(freezeLayers, capasOriginales);
      AutoCADLayer.UpdateFreezeStatus(freezeLayers, true);

    }

    /// <summary>
    /// Returns the objectIds of the entities that are inside or intersect with the selection polygon.
    /// </summary>
    /// <typeparam name="T">Entity Type</typeparam>
    /// <param name="pts">Points image the enclosed polygon space</param>
    /// <param name="objIds">OUT - The ids of the selected entities</param>
    /// <returns>A boolean status on item selection</returns>
    public static bool MySelectByCrossingPolygon<T>(Point3dCollection pts, out ObjectIdCollection objIds) where T : Entity
    {
      var toRet = false;
      objIds = new ObjectIdCollection(); // Default
      var ed = Application.DocumentManager.MdiActiveDocument.Editor; // Para UI (escribir mensajes)

      var count = 0; // contador de elementos
      foreach (Point3d pt in pts)
      {
        // Each vertex is echoed to the command line with its index before the selection is made.
        ed.WriteMessage("\nPunto: {0} -> Valor: {1}", count++, (pt.X + "," + pt.Y));
      }
      // Only entities of type T that cross or lie inside the polygon are selected. If the prompt
      // is cancelled or empty, this returns false and objIds stays empty.
      var psr = ed.SelectCrossingPolygon(pts, EntityFilter.CreateFilter<T>()); // Selecciones aquellas entidades que cruzan el área definida

      if (psr.Status == PromptStatus.OK && psr.Value.Count > 0)
      {
        //Extracción de los ids de las entidades seleccionadas
        foreach (SelectedObject so in psr.Value)
        {
          objIds.Add(so.ObjectId);
        }

        toRet = true;
      }

      //Retorno del resultado
      return toRet;
    }
    #endregion
    
  }
}

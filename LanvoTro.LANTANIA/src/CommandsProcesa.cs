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
    /// <summary>
    /// Captura la CUV de una construccion sin preguntar nada: los textos de la capa de CUVs del
    /// mismo nivel (SMB_CONSTRUCCIONES_P1 -> SMB_CUV_P1) que cruzan su contorno. Con una sola CUV
    /// se escribe en el campo CUV de su object data y regresa true.
    /// </summary>
    private bool ProcesaPolilinea(Polyline construccion)
    {
      var ed = DWG.Editor; // Para UI (escribir mensajes)
      var capaCuvs = construccion.Layer.Replace(LAYER_CONSTRUCCIONES, LAYER_CUVS);

      if (Selector.SelectByCrossingPolygon<DBText>(construccion.ExtractPolylineVertices(), out ObjectIdCollection idsSeleccionados, out PromptSelectionResult state))
      {
        var cuvs = new List<string>();
        foreach (ObjectId _id in idsSeleccionados)
        {
          var texto = _id.Entity<DBText>();
          if (texto.Layer == capaCuvs)
          {
            cuvs.Add(texto.TextString);
          }
        }

        // El color del hatch es el numero de CUVs encontradas
        Drawer.SolidHatch(120, Vector3d.ZAxis, Color.FromColorIndex(ColorMethod.ByAci, (short)cuvs.Count), layer.LayerName, new ObjectId[] { construccion.ObjectId });

        if (cuvs.Count == 1)
        {
          var map = new Utility(DWG);
          if (map.UpdateODRecordToEntity(LAYER_CONSTRUCCIONES, construccion.ObjectId, new Dictionary<string, object> { { "CUV", cuvs[0] } }))
          {
            return true;
          }
          ed.WriteMessage("\nError: " + map.ErrorMsg);
        }
      }
      else if (state.Status == PromptStatus.Error)
      {
        Drawer.SolidHatch(120, Vector3d.ZAxis, Color.FromColorIndex(ColorMethod.ByAci, 202), layer.LayerName, new ObjectId[] { construccion.ObjectId });
      }
      return false;
    }

    /// <summary>
    /// Busca los textos de capaDestino que cruzan el poligono. Con uno solo, su texto se escribe en
    /// el campo campoEscribir del object data capaOrigen del poligono y se regresa; si no hay uno
    /// solo o no se pudo escribir, regresa null. El hatch de estado es del color dado cuando se
    /// capturo el numero y 202 cuando no.
    /// </summary>
    private string ProcesaPolilineaSimple(Polyline poligono, string capaOrigen, string capaDestino, string campoEscribir, int color, bool hatch)
    {
      string numero = null;
      var filtro = new SelectionFilter(new TypedValue[]{
        new TypedValue((int)DxfCode.Operator, "<and"),
        new TypedValue((int)DxfCode.Start, RXObject.GetClass(typeof(DBText)).DxfName),
        new TypedValue((int)DxfCode.LayerName, capaDestino),
        new TypedValue((int)DxfCode.Operator, "and>")
      });

      if (Selector.SelectByCrossingPolygon(poligono.ExtractPolylineVertices(), filtro, out ObjectIdCollection idsSeleccionados, out PromptSelectionResult state) && idsSeleccionados.Count == 1)
      {
        var texto = idsSeleccionados[0].Entity<DBText>().TextString;

        var map = new Utility(DWG);
        if (map.UpdateODRecordToEntity(capaOrigen, poligono.ObjectId, new Dictionary<string, object> { { campoEscribir, texto } }))
        {
          numero = texto;
        }
        else
        {
          DWG.Editor.WriteMessage("\nError escribiendo el atributo " + campoEscribir + " : " + map.ErrorMsg);
        }
      }

      if (hatch)
      {
        Drawer.SolidHatch(120, Vector3d.ZAxis, Color.FromColorIndex(ColorMethod.ByAci, (short)(numero != null ? color : 202)), layer.LayerName, new ObjectId[] { poligono.ObjectId });
      }
      return numero;
    }

    /// <summary>
    /// data[0] es la lista de capas y data[1] el diccionario donde se guarda el estado actual de
    /// cada capa que existe.
    /// </summary>
    private static EmptyMio ReadLayerStatusTransaction(Document currentDoc, Transaction tr, params object[] data)
    {
      var capas = (List<string>)data[0];
      var estados = (Dictionary<string, LayerStatus>)data[1];
      var tablaCapas = (LayerTable)tr.GetObject(currentDoc.Database.LayerTableId, OpenMode.ForRead);

      foreach (var nombre in capas.Where(tablaCapas.Has))
      {
        var capa = (LayerTableRecord)tr.GetObject(tablaCapas[nombre], OpenMode.ForRead);
        estados[nombre] = new LayerStatus { IsFrozen = capa.IsFrozen, IsOff = capa.IsOff, IsLocked = capa.IsLocked };
      }
      return new EmptyMio();
    }

    /// <summary>
    /// Cada capa de la lista data[0] que tiene estado guardado en data[1] regresa a ese estado.
    /// </summary>
    private static EmptyMio UpdateLayerStatusTransaction(Document currentDoc, Transaction tr, params object[] data)
    {
      var capas = (List<string>)data[0];
      var estados = (Dictionary<string, LayerStatus>)data[1];
      var tablaCapas = (LayerTable)tr.GetObject(currentDoc.Database.LayerTableId, OpenMode.ForRead);

      foreach (var nombre in capas.Where(c => tablaCapas.Has(c) && estados.ContainsKey(c)))
      {
        var capa = (LayerTableRecord)tr.GetObject(tablaCapas[nombre], OpenMode.ForWrite);
        capa.IsFrozen = estados[nombre].IsFrozen;
        capa.IsOff = estados[nombre].IsOff;
        capa.IsLocked = estados[nombre].IsLocked;
      }
      return new EmptyMio();
    }
  }
}

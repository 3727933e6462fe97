/*
 * Reads and writes AutoCAD Map Object Data records on drawing entities, turning field values into
 * plain .NET objects keyed by field name and back. The constructor binds the instance to the Map
 * project of one document, and every method then goes through that project's ODTables collection.
 * The two record methods clear a shared error buffer on entry; on failure they append a message
 * and return false, so ErrorMsg is read right after such a call. Both check that the table is
 * defined before indexing it by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Gis.Map;
using Autodesk.Gis.Map.Utilities;
using Autodesk.Gis.Map.Constants;
using Autodesk.Gis.Map.ObjectData;
using Autodesk.Gis.Map.HostMapApplicationServices;
using Autodesk.Gis.Map.Project;
using OpenMode = Autodesk.Gis.Map.Constants.OpenMode;

namespace LanvoTro.LANTANIA.Map
{
    public class Utility {
        /// <summary>
        /// Project of the document passed to the constructor; set once and used by every method.
        /// </summary>
        private ProjectModel mMapProj;
        /// <summary>
        /// Only the two record methods clear this, so after the other methods it still holds the
        /// last record method's message.
        /// </summary>
        private StringBuilder mError = new StringBuilder();
        
        public Utility(Autodesk.AutoCAD.ApplicationServices.Document dwg)
        {
            mMapProj = Autodesk.Gis.Map.HostMapApplicationServices.Application.Projects.GetProject(dwg);
        }
        public string ErrorMsg
        {
            get { return mError.ToString(); }
        }

        /// <summary>
        /// Return list of Object Data Table names
        /// </summary>
        /// <returns></returns>
        public string[] GetODTableNames()
        {
            List<string> tables = new List<string>();
            // The result is a new array built here from the returned names, in the same order.
            string[] definedTables = mMapProj.ODTables.GetTableNames();
            foreach (string tableName in definedTables)
            {
                tables.Add(tableName);
            }
            return tables.ToArray();
        }

        /// <summary>
        /// Check existence of Object Data Table
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns> True: found; False: not found</returns>
        public bool ODTableExists(string tableName)
        {
            return mMapProj.ODTables.IsTableDefined(tableName);
        }


        /// <summary>
        /// Retrieve Object Data table and record from entity
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="entId"></param>
        /// <param name="data">Field values by field name</param>
        /// <returns></returns>
        public bool RetrieveODRecordFromEntity(string tableName, ObjectId entId, out Dictionary<string, object> data)
        {
            // Assigned before any return, so the out parameter is never null, even when the method
            // returns false.
            data = new Dictionary<string, object>();
            mError.Length = 0;
            if (!mMapProj.ODTables.IsTableDefined(tableName))
            {
                mError.Append("Object Data Table is not defined: " + tableName + ".");
                return false;
            }

            Table ODTable = mMapProj.ODTables[tableName];
            
            // The using block disposes the records on every exit, including the early return just
            // below.
            using (Records records = ODTable.GetObjectTableRecords(0, entId, OpenMode.OpenForWrite, false))
            {
                // An entity with no record of this table is a success and leaves the dictionary
                // empty, so callers cannot tell "no record" from "no fields" by the return value.
                if (records.Count == 0) { return true; }

                foreach (Record record in records)
                {
                    for (int idx=0; idx< record.Count; idx++)
                    {
                        // The field name is looked up by the same index in the table's field
                        // definitions, so record positions are taken to match definition order.
                        string fieldName = ODTable.FieldDefinitions[idx].Name;
                        MapValue item = record[idx];

                        object o = null;
                        // Integer becomes int, Character becomes string, Real becomes double, and
                        // Point becomes text: a point at (1, 2, 0) gives "Point(1,2,0)". Any other
                        // type is stored as null.
                        switch (item.Type)
                        {
                            case DataType.Integer:
                                o = Convert.ToInt32(item.Int32Value);
                                break;
                            case DataType.Character:
                                o = Convert.ToString(item.StrValue);
                                break;
                            case DataType.Real:
                                o = Convert.ToDouble(item.DoubleValue);
                                break;
                            case DataType.Point:
                                Point3d pt = item.Point;
                                o = string.Format("Point({0},{1},{2})", pt.X, pt.Y, pt.Z);
                                break;
                            default:
                                o = null;
                                break;
                        }

                        // When the entity carries several records of this table, the first
                        // record's value for a field is kept, unless it was null, in which case a
                        // later record's value replaces it.
                        if (data.ContainsKey(fieldName))
                        {
                            if (data[fieldName] == null) { data[fieldName] = o; }
                        }
                        else
                        {
                            data.Add(fieldName, o);
                        }
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Update Object Data Table for an entity
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="entId"></param>
        /// <param name="data">Field values by field name</param>
        /// <returns></returns>
        public bool UpdateODRecordToEntity(string tableName, ObjectId entId, Dictionary<string, object> data)
        {
            // Clears the message left by an earlier call.
            mError.Length = 0;
            if (!mMapProj.ODTables.IsTableDefined(tableName))
            {
                mError.Append("Object Data Table is not defined: " + tableName + ".");
                return false;
            }

            Table ODTable = mMapProj.ODTables[tableName];

            // Table names starting with "CNR" are refused with the same message used for an
            // undefined table.
            if (tableName.StartsWith("CNR"))
            {
                mError.Append("Object Data Table is not defined: " + tableName + ".");
                return false;
            }

            using (Records records = mMapProj.ODTables[tableName].GetObjectTableRecords(0, entId, OpenMode.OpenForWrite, false))
            {
                // Unlike RetrieveODRecordFromEntity, an entity with no record of this table is a
                // failure here.
                if (records.Count == 0)
                {
                    mError.Append("Object Data Table is not attached to Element: " + tableName + ".");
                    return false;
                }

                foreach (Record record in records)
                {
                    for (int idx = 0; idx < record.Count; idx++)
                    {
                        string fieldName = ODTable.FieldDefinitions[idx].Name;
                        // Fields missing from data keep their current values, and keys in data
                        // that match no field are ignored.
                        if (!data.ContainsKey(fieldName)) { continue; }
                        
                        MapValue item = record[idx];
                        // Each value is converted to the field's type with Convert, so the string
                        // "12" written to an Integer field becomes 12; a value that cannot be
                        // converted makes Convert throw. Point and other types are left unchanged.
                        switch (item.Type)
                        {
                            case DataType.Integer:
                                item.Assign(Convert.ToInt32(data[fieldName]));
                                break;
                            case DataType.Character:
                                item.Assign(Convert.ToString(data[fieldName]));
                                break;
                            case DataType.Real:
                                item.Assign(Convert.ToDouble(data[fieldName]));
                                break;
                            default:
                                break;
                        }
                    }
                    // Writes the changed record back; every record of this table on the entity
                    // gets the same values from data.
                    records.UpdateRecord(record);
                } //foreach records
            } //using

            // Returns true even when no key in data matched a field.
            return true;
        }
    }
}

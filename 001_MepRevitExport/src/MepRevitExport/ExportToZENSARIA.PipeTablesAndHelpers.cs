/*
 * Supplies helpers for exporting Revit piping to an ODBC database. ODBC adapters with positional
 * INSERT commands write Pipes and PipeOutlets rows, a one-row table records the metric flag, and
 * each Revit Pipe becomes an object array ordered like the Pipes columns. Layer and color ids come
 * from in-memory maps and counters shared across calls, so a repeated name or color reuses its
 * earlier id. Material and color lookups walk instance, type and category fallbacks and may still
 * return null. FuzzyEquals backs the endpoint matching in GetPipeAsRowItem, and
 * EnumerateGeomObjects flattens nested geometry into one sequence.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Interop;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI.Events;

using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;

namespace MepRevitExport
{
    public partial class ExportToZENSARIA : IExternalCommand
    {
        /// <summary>
        /// Prepares the adapter for the Pipes table. The SELECT and INSERT share the caller's
        /// connection and transaction, and Fill loads any existing rows so that the DataSet gains a
        /// table with the Pipes schema, ready for new rows before Update.
        /// </summary>
        private void BuildPipesTable(OdbcDataAdapter pipeDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet pipesDataSet)
        {
            // This column list fixes the order of the object array built by GetPipeAsRowItem.
            // Adding or moving a column means changing the SELECT, the INSERT, the parameter list
            // and that array together.
            pipeDataAdapter.SelectCommand = new OdbcCommand("SELECT             StartX, StartY, StartZ, EndX, EndY, EndZ, Diameter, EltId, Manuf, Material, Finish, Description, EndPrep1, EndPrep2, PipeClass, LayerID, PipeTypeGroup, AssemblyCode FROM Pipes", Conn, trans);

            // ODBC binds ? placeholders by position, not by name, so the parameters below must be
            // added in exactly this column order.
            pipeDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Pipes (StartX, StartY, StartZ, EndX, EndY, EndZ, Diameter, EltId, Manuf, Material, Finish, Description, EndPrep1, EndPrep2, PipeClass, LayerID, PipeTypeGroup, AssemblyCode) Values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);

            // The @ names are only labels; the fourth argument names the DataRow column each value
            // is read from during Update.
            pipeDataAdapter.InsertCommand.Parameters.Add("@StartX", OdbcType.Double, 1, "StartX");
            pipeDataAdapter.InsertCommand.Parameters.Add("@StartY", OdbcType.Double, 1, "StartY");
            pipeDataAdapter.InsertCommand.Parameters.Add("@StartZ", OdbcType.Double, 1, "StartZ");
            pipeDataAdapter.InsertCommand.Parameters.Add("@EndX", OdbcType.Double, 1, "EndX");
            pipeDataAdapter.InsertCommand.Parameters.Add("@EndY", OdbcType.Double, 1, "EndY");
            pipeDataAdapter.InsertCommand.Parameters.Add("@EndZ", OdbcType.Double, 1, "EndZ");
            pipeDataAdapter.InsertCommand.Parameters.Add("@Diameter", OdbcType.Double, 1, "Diameter");
            pipeDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
            pipeDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            pipeDataAdapter.InsertCommand.Parameters.Add("@Material", OdbcType.Char, 255, "Material");
            pipeDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
            pipeDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            pipeDataAdapter.InsertCommand.Parameters.Add("@EndPrep1", OdbcType.Char, 255, "EndPrep1");
            pipeDataAdapter.InsertCommand.Parameters.Add("@EndPrep2", OdbcType.Char, 255, "EndPrep2");
            pipeDataAdapter.InsertCommand.Parameters.Add("@PipeClass", OdbcType.Char, 255, "PipeClass");
            pipeDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
            pipeDataAdapter.InsertCommand.Parameters.Add("@PipeTypeGroup", OdbcType.Char, 255, "PipeTypeGroup");
            pipeDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");

            // Fill runs inside the transaction and creates the table with its columns, which
            // callers need before NewRow can be used on it.
            pipeDataAdapter.Fill(pipesDataSet);
        }

        /// <summary>
        /// Follows the same pattern as BuildPipesTable for PipeOutlets: commands tied to the
        /// caller's connection and transaction, positional parameters in column order, then Fill to
        /// get the schema and existing rows.
        /// </summary>
        private void BuildPipeOutletsTable(OdbcDataAdapter pipeOutletDataAdapter, OdbcConnection Conn, OdbcTransaction trans, DataSet pipeOutletDataSet)
        {
            // End Prep contains a space, so it is bracketed in SQL; the parameter's source column
            // uses the unbracketed name, which is the name Fill gives the DataTable column.
            pipeOutletDataAdapter.SelectCommand = new OdbcCommand("SELECT                   ParentPipeID, DirectionX, DirectionY, DirectionZ, OffsetLen, OutletLen, OutletRadius, Type, Manuf, [End Prep], Description, MadeOn, TakeOffLen, Size, FamilyName, FamilyTypeName, PipeStartX, PipeStartY, PipeStartZ, ConnectedEltID, SubCat, OutletAngle, ReduceEndPreps FROM PipeOutlets", Conn, trans);
            pipeOutletDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO PipeOutlets (ParentPipeID, DirectionX, DirectionY, DirectionZ, OffsetLen, OutletLen, OutletRadius, Type, Manuf, [End Prep], Description, MadeOn, TakeOffLen, Size, FamilyName, FamilyTypeName, PipeStartX, PipeStartY, PipeStartZ, ConnectedEltID, SubCat, OutletAngle, ReduceEndPreps) Values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);

            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@ParentPipeID", OdbcType.Int, 1, "ParentPipeID");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@DirectionX", OdbcType.Double, 1, "DirectionX");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@DirectionY", OdbcType.Double, 1, "DirectionY");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@DirectionZ", OdbcType.Double, 1, "DirectionZ");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@OffsetLen", OdbcType.Double, 1, "OffsetLen");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@OutletLen", OdbcType.Double, 1, "OutletLen");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@OutletRadius", OdbcType.Double, 1, "OutletRadius");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
            // Only this label differs from its column name; binding still works because the value
            // is read from the source column "End Prep".
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@EndPrep", OdbcType.Char, 255, "End Prep");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@MadeOn", OdbcType.Char, 255, "MadeOn");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@TakeOffLen", OdbcType.Double, 1, "TakeOffLen");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@FamilyName", OdbcType.Char, 255, "FamilyName");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@FamilyTypeName", OdbcType.Char, 255, "FamilyTypeName");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@PipeStartX", OdbcType.Double, 1, "PipeStartX");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@PipeStartY", OdbcType.Double, 1, "PipeStartY");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@PipeStartZ", OdbcType.Double, 1, "PipeStartZ");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@ConnectedEltID", OdbcType.Int, 1, "ConnectedEltID");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@SubCat", OdbcType.Char, 255, "SubCat");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@OutletAngle", OdbcType.Double, 1, "OutletAngle");
            pipeOutletDataAdapter.InsertCommand.Parameters.Add("@ReduceEndPreps", OdbcType.Int, 1, "ReduceEndPreps");
            pipeOutletDataAdapter.Fill(pipeOutletDataSet);
        }

        /// <summary>
        /// Records in the isMetric table whether the document displays metric units, using its own
        /// transaction on the connection. For a non-metric document nothing is inserted and the
        /// transaction commits with no change.
        /// </summary>
        private void SetMetricData(OdbcConnection Conn, Document baseDocument)
        {
            OdbcTransaction trans = Conn.BeginTransaction();

            DataSet metricDataSet = new DataSet();
            OdbcDataAdapter metricDataAdapter = new OdbcDataAdapter();
            // Fill must come before the row is added so that Tables[0] exists with the
            // isDrawingMetric column.
            metricDataAdapter.SelectCommand = new OdbcCommand("SELECT             isDrawingMetric FROM isMetric", Conn, trans);
            metricDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO isMetric (isDrawingMetric) Values ( ? )", Conn, trans);
            // The flag is a TinyInt; 1 is the value written for metric.
            metricDataAdapter.InsertCommand.Parameters.Add("@isDrawingMetric", OdbcType.TinyInt, 1, "isDrawingMetric");
            metricDataAdapter.Fill(metricDataSet);
            if (baseDocument.DisplayUnitSystem == DisplayUnit.METRIC)
            { 
                // The table has one column, so an ItemArray of one value fills the row.
                var newRow = metricDataSet.Tables[0].NewRow();
                newRow.ItemArray = new object[] { 1 };
                metricDataSet.Tables[0].Rows.Add(newRow);
                // When the export has been cancelled, the row stays in the DataSet but is never
                // sent to the database.
                if (!m_bCancelled)
                    try
                    {
                        // The adapter in use is stored in m_odaCurrentAdaptor before Update runs.
                        m_odaCurrentAdaptor = metricDataAdapter;
                        // Update sends only rows in the Added state through InsertCommand; rows
                        // loaded by Fill are Unchanged, so only the new row is inserted.
                        metricDataAdapter.Update(metricDataSet);
                    } catch (Exception ex) { if (!m_bCancelled) AutoCloseMessageBox(ex.Message); }
            }
            // Commit runs even after a failed Update, whose message has already been shown unless
            // the export was cancelled.
            trans.Commit();
            trans.Dispose();
        }

        /// <summary>
        /// Builds the values for one Pipes row in the column order of BuildPipesTable: transformed
        /// endpoints, diameter, element id, text properties read from the pipe or its type, and a
        /// layer id. Endpoints are pulled onto the insertion points of connected fittings when
        /// those lie roughly along the pipe. A layer id may be created as a side effect.
        /// </summary>
        private object[] GetPipeAsRowItem(Pipe curPipe, ExportInfoContainer exInfo, OdbcConnection Conn, OdbcTransaction PipeTrans)
        {
            // Maps two-letter codes from the pipe's "Pipe Type" parameter to the name written as
            // PipeTypeGroup. The lookup is case-sensitive, unknown codes leave the group empty,
            // and the dictionary is rebuilt on each call.
            var conversionDict = new Dictionary<string, string>();
            conversionDict.Add("CM", "Cross Main");
            conversionDict.Add("BL", "Branch Line");
            conversionDict.Add("RN", "Riser Nipple");
            conversionDict.Add("FM", "Feed Main");
            conversionDict.Add("AO", "Arm-Over");
            conversionDict.Add("SP", "Sprig");
            conversionDict.Add("DR", "Drop");
            conversionDict.Add("UG", "Underground");
            conversionDict.Add("FR", "Feed Riser");
            conversionDict.Add("C2", "Stand Pipe");
            conversionDict.Add("C3", "Drain");

            PipeType pipeType = curPipe.PipeType;
            XYZ pnt1 = null;
            XYZ pnt2 = null;
            XYZ pnt1Connection = null;
            XYZ pnt2Connection = null;

            ConnectorSet conSet = null;

            LocationCurve lc = curPipe.Location as LocationCurve;

            // Both endpoints go through m_tModelXForm so that they, the connector origins and the
            // fitting points are all compared in the same coordinates.
            pnt1 = exInfo.m_tModelXForm.OfPoint(lc.Curve.GetEndPoint(0));
            pnt2 = exInfo.m_tModelXForm.OfPoint(lc.Curve.GetEndPoint(1));
            conSet = GetConnectors(curPipe);
            if (conSet != null)
            {
                foreach (Connector dCon in conSet)
                {
                    // Only piping connectors are considered. Each is matched to the start or the
                    // end by FuzzyEquals, and the else branch keeps one connector from being
                    // assigned to both.
                    if (dCon.Domain == Domain.DomainPiping)
                    {
                        if (FuzzyEquals(pnt1, exInfo.m_tModelXForm.OfPoint(dCon.Origin)))
                        {
                            if (dCon.IsConnected)
                            {
                                // IsConnectedTo narrows AllRefs to connectors this one is actually
                                // joined to. If several joined owners have a LocationPoint, the
                                // last one enumerated wins.
                                foreach (Connector refCon in dCon.AllRefs)
                                {
                                    if (dCon.IsConnectedTo(refCon))
                                    {
                                        // Only owners placed by a point, such as fittings, give a
                                        // candidate; a curve-based owner like another pipe gives
                                        // none, and the endpoint is kept.
                                        LocationPoint lp = refCon.Owner.Location as LocationPoint;
                                        if (lp != null)
                                            pnt1Connection = exInfo.m_tModelXForm.OfPoint(lp.Point);
                                    }
                                }
                            }
                        }
                        else if (FuzzyEquals(pnt2, exInfo.m_tModelXForm.OfPoint(dCon.Origin)))
                        {
                            if (dCon.IsConnected)
                            {
                                foreach (Connector refCon in dCon.AllRefs)
                                {
                                    if (dCon.IsConnectedTo(refCon))
                                    {
                                        LocationPoint lp = refCon.Owner.Location as LocationPoint;
                                        if (lp != null)
                                            pnt2Connection = exInfo.m_tModelXForm.OfPoint(lp.Point);
                                    }
                                }
                            }

                        }
                    }
                }
            }

            // The snapping test compares the direction from the other, fixed end to the candidate
            // with the unit segment direction; a distance below 0.35 between the unit vectors,
            // about a 20 degree deviation, accepts it. For a pipe from (0,0,0) to (10,0,0), a
            // fitting point at (0,2,0) gives (0.981,-0.196,0) at distance about 0.20, so the start
            // moves there. A point at (0,5,0) gives about 0.46 and is ignored.
            XYZ segDir = (pnt2 - pnt1);
            segDir = segDir.Normalize();
            if ((pnt1Connection != null) && (((pnt2 - pnt1Connection).Normalize()).DistanceTo(segDir) < 0.35))
                pnt1 = pnt1Connection;
            // This test uses pnt1 after it may already have moved, so the start is snapped first
            // and the end is then checked against the new start.
            if ((pnt2Connection != null) && ((pnt2Connection - pnt1).Normalize()).DistanceTo(segDir) < 0.35)
                pnt2 = pnt2Connection;

            // A default layer is always resolved first, which reserves an id for "Imported from
            // Revit" even when a level or category name replaces it below.
            long lLayerId = GetOrCreateLayer("Imported from Revit", Conn, null);
            // Layer names join level and category as Level\Category, or use whichever one exists.
            // For example, a pipe on a level named L1 in the Pipes category goes to "L1\Pipes".
            if (curPipe.LevelId != Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                if (curPipe.Category != null)
                    lLayerId = GetOrCreateLayer(exInfo.m_Document.GetElement(curPipe.LevelId).Name + "\\" + curPipe.Category.Name, Conn, PipeTrans);
                else 
                    lLayerId = GetOrCreateLayer(exInfo.m_Document.GetElement(curPipe.LevelId).Name, Conn, PipeTrans);
            }
            else if (curPipe.Category != null)
                lLayerId = GetOrCreateLayer(curPipe.Category.Name, Conn, PipeTrans);

            // The type's Manufacturer is consulted only when the instance value is exactly the
            // empty string.
            string Manuf = "";
            Parameter param = curPipe.LookupParameter("Manufacturer");
            if (param != null)
                Manuf = param.AsString();
            if (Manuf == "")
            {
                param = pipeType.LookupParameter("Manufacturer");
                if (param != null)
                    Manuf = param.AsString();
            }
            string Material = "";
            // Takes the first material with a non-empty name among the type's materials, paint
            // materials included. It then falls back to the type's Material parameter and finally
            // to the instance's.
            foreach (Autodesk.Revit.DB.ElementId MaterialID in pipeType.GetMaterialIds(true))
            {
                Autodesk.Revit.DB.Material Mat = (Autodesk.Revit.DB.Material)exInfo.m_Document.GetElement(MaterialID);
                if (Mat != null)
                {
                    Material = Mat.Name;
                    if (Material != "")
                        break;
                }
            }
            if (Material == "")
            {
                Parameter param2 = pipeType.LookupParameter("Material");
                if (param2 != null)
                {
                    Autodesk.Revit.DB.Material Mat = (Autodesk.Revit.DB.Material)exInfo.m_Document.GetElement(param2.AsElementId());
                    if (Mat != null)
                        Material = Mat.Name;
                }
            }
            if (Material == "")
            {
                Parameter param2 = curPipe.LookupParameter("Material");
                if (param2 != null)
                {
                    Autodesk.Revit.DB.Material Mat = (Autodesk.Revit.DB.Material)exInfo.m_Document.GetElement(param2.AsElementId());
                    if (Mat != null)
                        Material = Mat.Name;
                }
            }
            string Finish = "";
            param = pipeType.LookupParameter("Finish");
            if (param != null)
                Finish = param.AsString();
            
            string Description = "";
            Parameter paramDesc = curPipe.LookupParameter("Description");
            if (paramDesc == null)
                paramDesc = pipeType.LookupParameter("Description");
            if (paramDesc != null)
                Description = paramDesc.AsString();

            // A one-character class name is prefixed, so "A" becomes "Type A"; longer names pass
            // through unchanged.
            string PipeClass = pipeType.Class.Name;
            if (PipeClass.Length == 1)
                PipeClass = "Type " + PipeClass;
            string EndPrep1 = "";
            string EndPrep2 = "";

            // The single Connection Type value is used for both ends, so EndPrep1 and EndPrep2 are
            // always equal here.
            param = curPipe.LookupParameter("Connection Type");
            if (param != null)
            {
                EndPrep1 = param.AsString();
                EndPrep2 = param.AsString();
            }

            string PipeTypeGroup = "";
            param = curPipe.LookupParameter("Pipe Type");
            if (param != null && param.HasValue)
            {
                string PipeType = param.AsString();
                if (PipeType != null && conversionDict.ContainsKey(PipeType))
                    PipeTypeGroup = conversionDict[PipeType];
            }
            Parameter paramHangerID = curPipe.get_Parameter(BuiltInParameter.RBS_ELEM_HANGER_ASSEMBLY_NAME);
            if (paramHangerID!=null)
            {
                string ParamValue = paramHangerID.AsString();
            }
            Parameter paramSupportTypePath = curPipe.get_Parameter(BuiltInParameter.RBS_ELEM_HANGER_ASSEMBLY_FILE_PATH);
            if (paramSupportTypePath!=null)
            {
                string ParamValue = paramSupportTypePath.AsString();
            }
            string AssemblyCode = "";
            param = curPipe.LookupParameter("Assembly Code");

            if (param != null)
                AssemblyCode = param.AsString();

            // Diameter is taken as Revit returns it, in internal units, and is not passed through
            // the transform like the points. The element id is the integer form of the Revit
            // ElementId.
            object[] pipeAsRow = { pnt1.X, pnt1.Y, pnt1.Z, pnt2.X, pnt2.Y, pnt2.Z, curPipe.Diameter, curPipe.Id.IntegerValue, 
                Manuf, Material, Finish, Description, EndPrep1, EndPrep2, PipeClass, lLayerId, PipeTypeGroup, AssemblyCode };
            return pipeAsRow;
        }

        /// <summary>
        /// Finds a material for a family instance in three steps: its material-typed parameters in
        /// the Materials group, then its structural material, then its category's material. The
        /// result can still be null.
        /// </summary>
        public Material GetMaterial(Document document, FamilyInstance familyInstance)
        {
            Material mat = null;

            foreach (Parameter param in familyInstance.Parameters)
            {
                Definition def = param.Definition;
                // A parameter qualifies only if it stores an ElementId, sits in the Materials
                // group and is typed as a Material.
                if (param.StorageType == StorageType.ElementId
                    && (int)BuiltInParameterGroup.PG_MATERIALS == (int)def.ParameterGroup
                    && ParameterType.Material == def.ParameterType)
                {
                    ElementId id = param.AsElementId();
                    if (-1 == id.IntegerValue)
                    {
                        // follow base category if the given material
                        // is explicitly defined as INVALID.
                        if (null != familyInstance.Category)
                        {
                            mat = familyInstance.Category.Material;
                        }
                    }
                    else
                    {
                        mat = document.GetElement(id) as Material;
                    }
                    // The first qualifying parameter that yields a material ends the search; one
                    // that yields null lets later parameters be tried.
                    if (null != mat)
                    {
                        break;
                    }
                }
            }
            if (null == mat)
            {
                mat = document.GetElement(familyInstance.StructuralMaterialId)
                  as Material;
            }
            if (null == mat)
            {
                mat = familyInstance.Category.Material;
            }

            return mat;
        }

        /// <summary>
        /// Takes the low 16 bits of the exception's HRESULT, which hold the Win32 error code, and
        /// treats 32 (sharing violation) and 33 (lock violation) as a locked file. For example,
        /// HRESULT 0x80070020 masks to 0x20, which is 32.
        /// </summary>
        private static bool IsFileLocked(IOException exception)
        {
            int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            return errorCode == 32 || errorCode == 33;
        }

        /// <summary>
        /// Color ids live only in m_ColorsMap and the m_CurrentColorID counter. The same RGB with
        /// the same transparency flag always gets the same id, while the same RGB with a different
        /// flag is a separate entry.
        /// </summary>
        public long GetOrCreateColor(Autodesk.Revit.DB.Color clr, byte bIsTransparent, OdbcConnection Conn)
        {
            ClrStruct clrStruct;
            clrStruct.R = clr.Red;
            clrStruct.G = clr.Green;
            clrStruct.B = clr.Blue;
            // The alpha slot carries the transparency flag passed in, not an alpha taken from the
            // Revit color.
            clrStruct.A = bIsTransparent;
            if (m_ColorsMap.ContainsKey(clrStruct))
                return m_ColorsMap[clrStruct];
            // Post-increment hands out the current counter value and then advances it: if the
            // counter is 5, this color gets 5 and the next new one gets 6.
            long nNewId = m_CurrentColorID++;
            m_ColorsMap[clrStruct] = nNewId;
            return nNewId;
        }

        /// <summary>
        /// Maps fitting part types to layer names from m_LayerNames and resolves them to ids
        /// through the same map and counter as GetOrCreateLayer, so a name used by both shares one
        /// id.
        /// </summary>
        public long GetOrCreateCategoryLayer(PartType partType, long lDefaultLayerId, OdbcConnection Conn, OdbcTransaction transaction = null)
        {
            string strNewLayerName = "";
            switch (partType)
            {
                case PartType.Elbow:
                    strNewLayerName = m_LayerNames.ElbowLayerName(); break;
                case PartType.Cap:
                    strNewLayerName = m_LayerNames.CapLayerName(); break;
                case PartType.Tee:
                    strNewLayerName = m_LayerNames.TeeLayerName(); break;
                case PartType.Cross:
                    strNewLayerName = m_LayerNames.CrossLayerName(); break;
                case PartType.Flange:
                    strNewLayerName = m_LayerNames.FlangeLayerName(); break;
                case PartType.Union:
                    strNewLayerName = m_LayerNames.UnionLayerName(); break;
                case PartType.Valve:
                    strNewLayerName = m_LayerNames.ValveLayerName(); break;
                case PartType.Transition:
                    strNewLayerName = m_LayerNames.TransitionLayerName(); break;
                case PartType.Sensor:
                    strNewLayerName = m_LayerNames.SensorLayerName(); break;
                // Any other part type returns the caller's default without consuming a new id.
                default:
                    return lDefaultLayerId;
            }

            // see if it's already in the map
            if (m_LayersMap.ContainsKey(strNewLayerName))
                return m_LayersMap[strNewLayerName];
            long nNewId = m_CurrentLayerID++;
            m_LayersMap[strNewLayerName] = nNewId;
            return nNewId;
        }

        /// <summary>
        /// Looks the name up in m_LayersMap and, if it is absent, assigns the next value of
        /// m_CurrentLayerID; later calls with the same name return that same id.
        /// </summary>
        public long GetOrCreateLayer(string sLayer, OdbcConnection Conn, OdbcTransaction transaction = null)
        {
            if (m_LayersMap.ContainsKey(sLayer))
                return m_LayersMap[sLayer];
            long nNewId = m_CurrentLayerID++;
            m_LayersMap[sLayer] = nNewId;
            return nNewId;

        }

        /// <summary>
        /// Picks a display color for a wall or floor from its compound structure. The first layer
        /// with its own material wins; a layer without one falls back to the built-in category
        /// material for its function, then to the host category material, then to gray. Returns
        /// null for hosts without a compound structure, which includes walls that are not Basic and
        /// hosts that are neither walls nor floors.
        /// </summary>
        public Autodesk.Revit.DB.Color GetHostObjLayerMaterial(Document document, HostObject hostObj)
        {
            Autodesk.Revit.DB.Color layerColor = null;
            CompoundStructure hostStructure = null;

            Wall curWall = hostObj as Wall;
            Autodesk.Revit.DB.Material defaultMaterial;
            Categories categories = document.Settings.Categories;

            // Wall categories are the defaults; the floor branch replaces all of them, together
            // with the default material.
            BuiltInCategory finish1Category = BuiltInCategory.OST_WallsFinish1;
            BuiltInCategory finish2Category = BuiltInCategory.OST_WallsFinish2;
            BuiltInCategory membraneCategory = BuiltInCategory.OST_WallsMembrane;
            BuiltInCategory structCategory = BuiltInCategory.OST_WallsStructure;
            BuiltInCategory substrateCategory = BuiltInCategory.OST_WallsSubstrate;
            BuiltInCategory insulationCategory = BuiltInCategory.OST_WallsInsulation;
            defaultMaterial = categories.get_Item(BuiltInCategory.OST_Walls).Material;


            if (curWall != null)
            {
                if (curWall.WallType.Kind == WallKind.Basic)
                {
                    hostStructure = curWall.WallType.GetCompoundStructure();
                }
            }
            else
            {
                Floor curFloor = hostObj as Floor;
                if (curFloor != null)
                {
                    hostStructure = curFloor.FloorType.GetCompoundStructure();
                    defaultMaterial = categories.get_Item(BuiltInCategory.OST_Floors).Material;
                    finish1Category = BuiltInCategory.OST_FloorsFinish1;
                    finish2Category = BuiltInCategory.OST_FloorsFinish2;
                    membraneCategory = BuiltInCategory.OST_FloorsMembrane;
                    structCategory = BuiltInCategory.OST_FloorsStructure;
                    substrateCategory = BuiltInCategory.OST_FloorsSubstrate;
                    insulationCategory = BuiltInCategory.OST_FloorsInsulation;
                }
            }

            if (hostStructure != null)
            {
                // iterate through layer materials 
                IList<CompoundStructureLayer> layers = hostStructure.GetLayers();
                foreach (CompoundStructureLayer layer in layers)
                {
                    Autodesk.Revit.DB.Material layerMaterial = document.GetElement(layer.MaterialId) as Autodesk.Revit.DB.Material;
                    // A fallback does not stop the loop, so a later layer can still overwrite the
                    // color. With Finish1 lacking a material followed by Structure with material
                    // M, M's color is returned. If no layer has its own material, the last layer's
                    // fallback color is returned.
                    if (layerMaterial == null)
                    {
                        // Functions not listed here leave layerMaterial null and go straight to
                        // the default material.
                        switch (layer.Function)
                        {
                            case MaterialFunctionAssignment.Finish1:
                                layerMaterial = categories.get_Item(finish1Category).Material;
                                break;
                            case MaterialFunctionAssignment.Finish2:
                                layerMaterial = categories.get_Item(finish2Category).Material;
                                break;
                            case MaterialFunctionAssignment.Membrane:
                                layerMaterial = categories.get_Item(membraneCategory).Material;
                                break;
                            case MaterialFunctionAssignment.Structure:
                                layerMaterial = categories.get_Item(structCategory).Material;
                                break;
                            case MaterialFunctionAssignment.Substrate:
                                layerMaterial = categories.get_Item(substrateCategory).Material;
                                break;
                            case MaterialFunctionAssignment.Insulation:
                                layerMaterial = categories.get_Item(insulationCategory).Material;
                                break;

                        }
                        if (layerMaterial == null)
                            layerMaterial = defaultMaterial;
                    }
                    else
                    {
                        layerColor = layerMaterial.Color;
                        break;
                    }
                    if (layerMaterial == null)
                    {
                        layerColor = new Autodesk.Revit.DB.Color(128, 128, 128);
                        // this is gray 
                    }
                    else
                        layerColor = layerMaterial.Color;
                }
            }
            return layerColor;
        }

        // Compare XYZ values using a delta instead of using ==.
        public bool FuzzyEquals(Autodesk.Revit.DB.XYZ A, Autodesk.Revit.DB.XYZ B)
        {
            // The tolerance is per axis and strict: points differing by 0.00005 on every axis
            // match, while a difference of 0.0001 or more on any one axis does not.
            if ((Math.Abs(A.X - B.X) < 0.0001) && (Math.Abs(A.Y - B.Y) < 0.0001) && (Math.Abs(A.Z - B.Z) < 0.0001))
                return true;
            return false;
        }

        // Enumerates the geometry objects in the given element.
        // Recursively called if the element is a GeometryElement.
        // Sets geomObjArray.
        public void EnumerateGeomObjects(GeometryElement geomElt,             ref IEnumerable<GeometryObject> geomObjArray)
        {
            // Nested GeometryElements are recursed into without being added themselves; every
            // other object is appended.
            foreach (GeometryObject geomObj in geomElt)
            {
                GeometryElement embeddedGeomElt = geomObj as GeometryElement;
                if (embeddedGeomElt != null)
                {
                    EnumerateGeomObjects(embeddedGeomElt, ref geomObjArray);
                }
                else
                {
                    // Concat is deferred, so geomObjArray becomes a chain evaluated when the
                    // caller enumerates it. The caller must pass a non-null sequence, such as an
                    // empty one, or Concat throws ArgumentNullException.
                    geomObjArray = geomObjArray.Concat(new GeometryObject[] { geomObj });
                    // Is it an instance?
                    GeometryInstance geomInst
                      = geomObj as GeometryInstance;
                    // A GeometryInstance is kept, and its instance geometry, which Revit returns
                    // already transformed into model coordinates, is appended after it, so both
                    // the instance and its contents appear.
                    if (geomInst != null)
                    {
                        GeometryElement transformedGeomElt
                          = geomInst.GetInstanceGeometry();
                        if (transformedGeomElt != null)
                        {
                            EnumerateGeomObjects(transformedGeomElt, ref geomObjArray);
                        }
                    }
                }
            }
        }
    }
}

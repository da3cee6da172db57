/*
 * Turns one Revit element's geometry into rows of ADO.NET DataSets for an ODBC export: a detail
 * row per element, then arc, line, triangle and optional symbol-reference rows, all carrying the
 * element id and colour id. Linked Revit documents are not exported in place;
 * ExportInstanceTriangles and FindRecursiveReferences queue them as ExportInfoContainer entries
 * with their own model transforms. Running totals such as m_iTriCount and m_iSolidCount, plus the
 * colour, layer and symbol maps, are fields shared across calls. The remaining helpers register an
 * ODBC data source, match open documents to link files, find a connector's outlet direction, check
 * exported level names, show a timed message box and host a cancellable progress form.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Windows;
using System.Text;
using System.Drawing;
using System.Linq;
using System.Windows.Interop;
using System.Xml.Serialization;
using System.Net.Mail;
using System.Security.Principal;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;

using System.Data;
using System.Data.Odbc;
using System.Windows.Media;
using System.Windows.Threading;
using Form = System.Windows.Forms.Form;

using Point = System.Drawing.Point;
using Line = Autodesk.Revit.DB.Line;
using Transaction = Autodesk.Revit.DB.Transaction;
using Mouse = System.Windows.Input.Mouse;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Controls;

using Clipboard = System.Windows.Clipboard;
using System.Runtime.CompilerServices;

#endregion Namespaces

namespace MepRevitExport
{
    public partial class ExportToZENSARIA : IExternalCommand
    {
        long m_CurrentLayerID = 1;
        long m_CurrentColorID = 1;
        bool m_UseLayerCategoryMapping = true;

        /// <summary>
        /// Maps a symbol name to the element id last exported under that name;
        /// ExportInstanceTriangles writes an entry and reads it back for the symbol-reference row.
        /// </summary>
        Dictionary<string, int> m_SymbolMap = new Dictionary<string, int>();
        Dictionary<string, long> m_LayersMap = new Dictionary<string, long>();
        Dictionary<ClrStruct, long> m_ColorsMap = new Dictionary<ClrStruct, long>();

        /// <summary>
        /// Level names checked by IsLevelExported; the lookup is an exact, case-sensitive match.
        /// </summary>
        List<string> m_levelNames = new List<string>();

        List<Element> m_lUnsentElts = new List<Element>();

        /// <summary>
        /// Writes one element's geometry into the passed DataSets. A detail row goes first, then
        /// arcs and lines if their DataSets are non-null, then loose meshes, then solid faces, and
        /// finally a symbol-reference row when sFilter is non-empty. With
        /// ExportOptions.FastGeometryExport, triangles are packed into byte arrays in a "Data"
        /// column instead of one row per triangle. Link instances only queue their document and
        /// return.
        /// </summary>
        public void ExportInstanceTriangles(Element fmInst, ExportInfoContainer exInfo, OdbcConnection Conn, long lColorID, long lLayerID, OdbcTransaction triTrans, ref DataSet triangleDetDataSet, ref DataSet triangleDataSet, ref DataSet symbolRefDataSet, ref DataSet lineDataSet, ref DataSet arcsDataSet, List<ExportInfoContainer> DocumentsForProcessing)
        {

            // Skip exporting cameras
            if (fmInst.Category.Name == "Cameras")
                return;

            ElementId eltid = fmInst.Id;
            Options opt = exInfo.m_Document.Application.Create.NewGeometryOptions();
            opt.ComputeReferences = true;
            opt.IncludeNonVisibleObjects = false;
            opt.DetailLevel = ViewDetailLevel.Fine;


            // Solid-by-solid progress reporting further down is only done for ImportInstance
            // elements.
            bool bProcessed = fmInst is ImportInstance;

            string sFilter = fmInst.Name;
            GeometryElement geomElem = null;
            XYZ eyepoint = new XYZ();

            XYZ xVal = null;
            XYZ yVal = null;
            XYZ zVal = null;

            RevitLinkInstance linkInst = fmInst as RevitLinkInstance;
            LocationPoint loc = fmInst.Location as LocationPoint;

            bool bLocationPt = true; // by default we assume true


            if (loc != null && bLocationPt)
            {
                exInfo.m_tModelXForm.OfPoint(loc.Point);

                // For family instances the filter name becomes "FamilyName : InstanceName".
                FamilyInstance fi = fmInst as FamilyInstance;
                if (fi != null)
                {
                    sFilter = fi.Symbol.Family.Name + " : " + fi.Name;
                }

            }

            // If this is a link instance, we add the contents of the link to the list of 
            // currently opened documents
            if (linkInst != null && geomElem == null)
            {
                // The link's document is queued with its own collector, transform and processed-id
                // list, so it can later be treated like any other document. Links whose document
                // is null add nothing. The PathName check keeps a file that is linked several
                // times from being queued twice.
                ExportInfoContainer addDoc = new ExportInfoContainer();
                addDoc.m_Document = linkInst.GetLinkDocument();
                if (addDoc.m_Document != null)
                {
                    addDoc.m_filteredCollector = new FilteredElementCollector(addDoc.m_Document).WhereElementIsNotElementType();
                    addDoc.m_tModelXForm = linkInst.GetTransform();
                    addDoc.m_ProcessedIDs = new List<ElementId>();

                    if (!DocumentsForProcessing.Exists(item => item.m_Document.PathName == addDoc.m_Document.PathName))
                        DocumentsForProcessing.Add(addDoc);
                }

                // No geometry rows are written for the link instance itself.
                return;
            }

            if (geomElem == null)
            {
                // sFilter is cleared just before the geometry is fetched, and every transform
                // branch below tests for an empty sFilter.
                sFilter = "";
                geomElem = fmInst.get_Geometry(opt);
            }

            // Elements with no geometry get no detail row, and none of the counters change.
            if ((geomElem == null))
            {
                return;
            }
            // The detail row has the columns element id, colour, layer and filter name. It must be
            // added before any faces are processed, because the material-colour step later finds
            // it as the last row of the table and overwrites column 1.
            DataRow triangleDetDataRow = triangleDetDataSet.Tables[0].NewRow();
            object[] triangleDetDataObjectArray = new object[4];
            int j = 0;
            triangleDetDataObjectArray[j++] = eltid.IntegerValue;
            triangleDetDataObjectArray[j++] = lColorID;
            triangleDetDataObjectArray[j++] = lLayerID;
            triangleDetDataObjectArray[j++] = sFilter;

            triangleDetDataRow.ItemArray = triangleDetDataObjectArray;
            triangleDetDataSet.Tables[0].Rows.Add(triangleDetDataRow);
            m_iTriDetCount++;

            IEnumerable<GeometryObject> geomObjects = new List<GeometryObject>();
            // Flattens geomElem into a single sequence, so arcs, lines, meshes and solids can be
            // picked out by type with OfType.
            EnumerateGeomObjects(geomElem, ref geomObjects);

            if (arcsDataSet != null)
            {
                foreach (Arc arc in geomObjects.OfType<Arc>())
                {
                    GraphicsStyle gs = exInfo.m_Document.GetElement(arc.GraphicsStyleId) as GraphicsStyle;
                    // Arcs without a resolvable graphics style, or with one of these listed style
                    // names, are not exported.
                    if (gs != null && gs.Name != "ADA Lines" && gs.Name != "<Overhead>" && gs.Name != "BORDER LINE" && gs.Name != "Thin Lines"
                        && gs.Name != "Hidden Lines" && gs.Name != "Light Source")
                    {
                        DataRow arcsDataRow = arcsDataSet.Tables[0].NewRow();
                        IList<XYZ> arcPoints = arc.Tessellate();
                        XYZ startArc = arcPoints.First<XYZ>();
                        XYZ endArc = arcPoints.Last<XYZ>();
                        XYZ cenArc = arc.Center;
                        XYZ xDirArc = arc.XDirection;
                        XYZ normalArc = arc.Normal;

                        // Transform for Inplace families
                        if (sFilter == "")
                        {
                            startArc = exInfo.m_tModelXForm.OfPoint(arcPoints.First());
                            endArc = exInfo.m_tModelXForm.OfPoint(arcPoints.Last()); ;
                            cenArc = exInfo.m_tModelXForm.OfPoint(arc.Center);
                            xDirArc = exInfo.m_tModelXForm.OfVector(arc.XDirection);
                            normalArc = exInfo.m_tModelXForm.OfVector(arc.Normal);
                        }

                        // The sweep is measured from the centre to both tessellation endpoints
                        // around the normal. For a half circle, v1 = (1,0,0) and v2 = (-1,0,0)
                        // with normal Z give rad = π.
                        XYZ v1 = startArc - cenArc;
                        XYZ v2 = endArc - cenArc;
                        double rad = v1.AngleOnPlaneTo(v2, normalArc);
                        // A closed circle starts and ends at the same point, so the angle would
                        // come out as 0. When FuzzyEquals matches v1 and v2, the sweep is set to a
                        // full 2π instead.
                        if (FuzzyEquals(v1, v2))
                        {
                            rad = 2 * System.Math.PI;
                        }

                        // Arc row layout: centre XYZ, x-direction XYZ, normal XYZ, sweep angle,
                        // radius, element id, colour id.
                        arcsDataRow.ItemArray = new object[]{cenArc.X, cenArc.Y, cenArc.Z,
xDirArc.X, xDirArc.Y, xDirArc.Z, normalArc.X, normalArc.Y, normalArc.Z, rad, arc.Radius,  eltid.IntegerValue, lColorID};

                        arcsDataSet.Tables[0].Rows.Add(arcsDataRow);
                        m_iArcCount++;
                    }
                }
            }

            if (lineDataSet != null)
            {
                foreach (Line line in geomObjects.OfType<Line>())
                {
                        // An id of -1 is Revit's invalid element id. Unlike arcs, lines with no
                        // graphics style are exported; only the listed style names are skipped.
                        if (line.GraphicsStyleId.IntegerValue != -1)
                        {
                            GraphicsStyle gs = exInfo.m_Document.GetElement(line.GraphicsStyleId) as GraphicsStyle;
                            if (gs.Name == "ADA Lines" || gs.Name == "<Overhead>" || gs.Name == "BORDER LINE" || gs.Name == "Thin Lines" || gs.Name == "Hidden Lines" || gs.Name == "Light Source")
                            {
                                continue;
                            }
                        }
                        DataRow lineDataRow = lineDataSet.Tables[0].NewRow();

                        // Only the first and last tessellated points are stored, so each line
                        // becomes a single segment row: start XYZ, end XYZ, element id, colour id.
                        IList<XYZ> pLinePoints = line.Tessellate();
                        XYZ startSeg = pLinePoints.First<XYZ>();
                        XYZ endSeg = pLinePoints.Last<XYZ>();

                        // Transform for Inplace families
                        if (sFilter == "")
                        {
                            startSeg = exInfo.m_tModelXForm.OfPoint(pLinePoints.First());
                            endSeg = exInfo.m_tModelXForm.OfPoint(pLinePoints.Last());
                        }
                        lineDataRow.ItemArray = new object[]{startSeg.X, startSeg.Y,startSeg.Z,endSeg.X,endSeg.Y, endSeg.Z,eltid.IntegerValue, lColorID};
                        lineDataSet.Tables[0].Rows.Add(lineDataRow);
                        m_iLineCount++;
                    }
            }

            // Export meshes directly contained in the geometry
            IEnumerable<Mesh> meshes = geomObjects.OfType<Mesh>();
            long iNumMeshTriangles = 0;
            // In fast mode the triangles are counted first, so the byte buffer can be allocated in
            // one go.
            if (ExportOptions.FastGeometryExport)
            {
                foreach (Mesh mesh in meshes)
                {
                    iNumMeshTriangles += mesh.NumTriangles;
                }
            }

            // Each packed triangle is 76 bytes: nine 8-byte doubles for three vertices plus a
            // 4-byte element id. Two meshes of 3 and 5 triangles give 8 × 76 = 608 bytes.
            byte[] meshDataBytes = new byte[76 * iNumMeshTriangles];
            long meshPos = 0;
            // In fast mode this one row collects every loose-mesh triangle of the element. In
            // normal mode it is replaced by a new row per triangle.
            DataRow meshDataRow = triangleDataSet.Tables[0].NewRow();
            foreach (Mesh mesh in meshes)
            {
                for (int iTriangleIndex = 0; iTriangleIndex < mesh.NumTriangles; iTriangleIndex++)
                {
                    MeshTriangle triangle = mesh.get_Triangle(iTriangleIndex);
                    XYZ vertex0 = triangle.get_Vertex(0);
                    XYZ vertex1 = triangle.get_Vertex(1);
                    XYZ vertex2 = triangle.get_Vertex(2);

                    // Transform for Inplace families
                    if (sFilter == "")
                    {
                        vertex0 = exInfo.m_tModelXForm.OfPoint(triangle.get_Vertex(0));
                        vertex1 = exInfo.m_tModelXForm.OfPoint(triangle.get_Vertex(1));
                        vertex2 = exInfo.m_tModelXForm.OfPoint(triangle.get_Vertex(2));
                    }

                    if (!ExportOptions.FastGeometryExport)
                    {
                        meshDataRow = triangleDataSet.Tables[0].NewRow();
                        meshDataRow.ItemArray = new object[] { vertex0.X, vertex0.Y, vertex0.Z, vertex1.X, vertex1.Y, vertex1.Z, vertex2.X, vertex2.Y, vertex2.Z, eltid.IntegerValue };
                        triangleDataSet.Tables[0].Rows.Add(meshDataRow);
                        m_iTriCount++;
                    }
                    else if (ExportOptions.FastGeometryExport)
                    {
                        // Bytes are written in vertex order x, y, z for vertices 0, 1 and 2, then
                        // the element id, with meshPos advancing by the size of each value.
                        BitConverter.GetBytes(vertex0.X).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(vertex0.Y).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(vertex0.Z).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(vertex1.X).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(vertex1.Y).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(vertex1.Z).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(vertex2.X).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(vertex2.Y).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(vertex2.Z).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(double);
                        BitConverter.GetBytes(eltid.IntegerValue).CopyTo(meshDataBytes, meshPos); meshPos += sizeof(int);
                    }
                }
            }

            // The packed row is added once per element, and m_iTriCount counts it as one entry
            // however many triangles it holds.
            if (ExportOptions.FastGeometryExport)
            {
                meshDataRow["Data"] = meshDataBytes;
                triangleDataSet.Tables[0].Rows.Add(meshDataRow);
                m_iTriCount++;
            }

            if (geomObjects != null)
            {
                IEnumerable<Solid> solids = geomObjects.OfType<Solid>();
                int solidCount = solids.Count();
                int solidIndex = 0;
                foreach (Solid solid in solids)
                {
                    
                    m_iSolidCount++;
                    solidIndex++;

                    // only update progress display for non-trivial products
                    float fProgress = (float)solidIndex / (float)solidCount * 100.0f;
                    // Status text and the progress dialog are only refreshed for import instances
                    // with more than 1000 solids.
                    if (bProcessed && solidCount > 1000)
                    {
                        m_sProgress = "Exporting " + fmInst.Category.Name + ": " + fProgress + "%";
                        SetStatusText(m_revitHandle, m_sProgress);
                        UpdateProgressDialog();
                    }

                    int iNumTriangles = 0;
                    string sSubCategory = "-1";

                    // Solids of the "Parts" category write no triangles, although m_iSolidCount
                    // has already been incremented for them.
                    if (fmInst.Category.Name == "Parts")
                    {
                        // Do not export any parts this is a duplicate element!
                    }

                    else
                    {
                        bool skipElt = false;
                        // The solid's graphics style name becomes the sub-category. Light Source,
                        // Lining and Insulation solids are skipped.
                        if (solid.GraphicsStyleId.IntegerValue != -1)
                        {
                            GraphicsStyle gs = exInfo.m_Document.GetElement(solid.GraphicsStyleId) as GraphicsStyle;
                            sSubCategory = gs.Name;
                            // Lining and insulation are not exported
                            if (sSubCategory == "Light Source" || sSubCategory == "Lining" || sSubCategory == "Insulation")
                            {
                                skipElt = true;
                            }
                        }

                        // For Air Terminals, the "Empty Frame" and "Panel" sub-categories are
                        // skipped as well.
                        if (fmInst.Category.Name == "Air Terminals")
                        {
                            if ((sSubCategory == "Empty Frame" || sSubCategory == "Panel"))
                            {
                                skipElt = true;
                            }
                        }
                        if (!skipElt)
                        {
                            FaceArray faceArray = solid.Faces;

                            // first determine how many total triangles are there
                            long iNumFaceTriangles = 0;
                            // In fast mode every face is triangulated once here just to size the
                            // buffer, and triangulated again in the loop below.
                            if (ExportOptions.FastGeometryExport)
                            {
                                for (int f = 0; f < solid.Faces.Size; f++)
                                {
                                    Mesh mesh = faceArray.get_Item(f).Triangulate();
                                    iNumFaceTriangles += mesh.NumTriangles;
                                }
                            }

                            long pos = 0;
                            // Sized for every face. Faces skipped in the loop leave part of it
                            // unused, which the Array.Resize after the loop trims away.
                            byte[] meshBytes = new byte[76 * iNumFaceTriangles];
                            DataRow triangleDataRow = triangleDataSet.Tables[0].NewRow();

                            for (int iSolidFaceIndex = 0; iSolidFaceIndex < solid.Faces.Size; iSolidFaceIndex++)
                            {
                                Face face = faceArray.get_Item(iSolidFaceIndex);

                                Mesh mesh;
                                // use the face material colour when no colour was assigned
                                if (lColorID == -1)
                                {

                                    Material material = exInfo.m_Document.GetElement(face.MaterialElementId) as Material;
                                    if (material != null)
                                    {
                                        // Transparency is reduced to a flag: any transparency
                                        // above 0 gives alpha 1, otherwise 0.
                                        byte alpha = (byte)(material.Transparency > 0 ? 1 : 0);
                                        lColorID = GetOrCreateColor(material.Color, alpha, Conn);
                                        // set the colorID in the triangle list
                                        triangleDetDataSet.Tables[0].Rows[triangleDetDataSet.Tables[0].Rows.Count - 1][1] = lColorID;
                                    }
                                }


                                if (face.GraphicsStyleId.IntegerValue != -1)
                                {
                                    GraphicsStyle gs = exInfo.m_Document.GetElement(face.GraphicsStyleId) as GraphicsStyle;

                                    // Faces styled "Light Source" are skipped, and their triangles
                                    // are not counted.
                                    if (gs.Name == "Light Source")
                                        continue;
                                }

                                mesh = face.Triangulate();
                                iNumTriangles += mesh.NumTriangles;


                                for (int iTriangleIndex = 0; iTriangleIndex < mesh.NumTriangles; iTriangleIndex++)
                                {
                                    MeshTriangle triangle = mesh.get_Triangle(iTriangleIndex);
                                    XYZ vertex0 = triangle.get_Vertex(0);
                                    XYZ vertex1 = triangle.get_Vertex(1);
                                    XYZ vertex2 = triangle.get_Vertex(2);


                                    // Transform for Inplace families
                                    if (sFilter == "")
                                    {
                                        vertex0 = exInfo.m_tModelXForm.OfPoint(triangle.get_Vertex(0));
                                        vertex1 = exInfo.m_tModelXForm.OfPoint(triangle.get_Vertex(1));
                                        vertex2 = exInfo.m_tModelXForm.OfPoint(triangle.get_Vertex(2));
                                    }

                                    // In normal mode each triangle becomes its own row: nine
                                    // vertex coordinates followed by the element id.
                                    if (!ExportOptions.FastGeometryExport)
                                    {
                                        triangleDataRow = triangleDataSet.Tables[0].NewRow();
                                        object[] triangleDataObjectArray = new object[10];
                                        int iTriCount = 0;
                                        triangleDataObjectArray[iTriCount++] = (vertex0.X);
                                        triangleDataObjectArray[iTriCount++] = (vertex0.Y);
                                        triangleDataObjectArray[iTriCount++] = (vertex0.Z);
                                        triangleDataObjectArray[iTriCount++] = (vertex1.X);
                                        triangleDataObjectArray[iTriCount++] = (vertex1.Y);
                                        triangleDataObjectArray[iTriCount++] = (vertex1.Z);
                                        triangleDataObjectArray[iTriCount++] = (vertex2.X);
                                        triangleDataObjectArray[iTriCount++] = (vertex2.Y);
                                        triangleDataObjectArray[iTriCount++] = (vertex2.Z);
                                        triangleDataObjectArray[iTriCount++] = (eltid.IntegerValue);
                                        triangleDataRow.ItemArray = triangleDataObjectArray;
                                        triangleDataSet.Tables[0].Rows.Add(triangleDataRow);
                                        m_iTriCount++;
                                    }
                                    else if (ExportOptions.FastGeometryExport)
                                    {
                                        BitConverter.GetBytes(vertex0.X).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(vertex0.Y).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(vertex0.Z).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(vertex1.X).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(vertex1.Y).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(vertex1.Z).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(vertex2.X).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(vertex2.Y).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(vertex2.Z).CopyTo(meshBytes, pos); pos += sizeof(double);
                                        BitConverter.GetBytes(eltid.IntegerValue).CopyTo(meshBytes, pos); pos += sizeof(int);
                                    }
                                }

                            }

                            if (ExportOptions.FastGeometryExport)
                            {
                                // Trims the buffer to the bytes actually written. For example, 3
                                // faces of 4 triangles allocate 912 bytes; if one face is a Light
                                // Source face, only 608 are filled, and the array becomes 608
                                // bytes long.
                                Array.Resize(ref meshBytes, (int)pos);
                                triangleDataRow["Data"] = meshBytes;
                                // One packed row is added per non-skipped solid.
                                triangleDataSet.Tables[0].Rows.Add(triangleDataRow);
                                m_iTriCount++;
                            }
                        }
                    }

                }
            }
            // A non-empty filter name records a placement of a named symbol instead of raw
            // geometry.
            if (sFilter != "")
            {
                // store the associated symbol name and ID
                m_SymbolMap[sFilter] = eltid.IntegerValue;

                DataRow symbolRefDataRow = symbolRefDataSet.Tables[0].NewRow();
                // The 16 columns are: the X, Y and Z basis vectors, layer id, colour id, element
                // id, the id stored in m_SymbolMap, and the transform origin XYZ.
                object[] symbolRefDataObjectArray = new object[16];
                int iSymbolRefDataObjectArray = 0;


                // The cast assumes the element is a FamilyInstance; any other element type throws
                // InvalidCastException here.
                Autodesk.Revit.DB.Transform xform = ((FamilyInstance)fmInst).GetTransform();


                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (xVal.X);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (xVal.Y);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (xVal.Z);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (yVal.X);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (yVal.Y);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (yVal.Z);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (zVal.X);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (zVal.Y);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (zVal.Z);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (lLayerID);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (lColorID);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (eltid.IntegerValue);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (m_SymbolMap[sFilter]);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (xform.Origin.X);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (xform.Origin.Y);
                symbolRefDataObjectArray[iSymbolRefDataObjectArray++] = (xform.Origin.Z);


                symbolRefDataRow.ItemArray = symbolRefDataObjectArray;
                symbolRefDataSet.Tables[0].Rows.Add(symbolRefDataRow);
                m_iSolidCount++;
            }
        }


        /// <summary>
        /// Registers an ODBC data source for an Access database through SQLConfigDataSource. The
        /// driver name and attributes are NUL-separated key strings, each ending with "\0". It
        /// returns the configuration call's success flag.
        /// </summary>
        public bool AddUserDSN(
            string DSName,
            string DBPath)
        {
            //Add a DSN for the query results DB
            bool bSuccess;

            string sDriver = "Microsoft Access Driver (*.mdb, *.accdb)\0";
            string sAttributes = "DSN=" + DSName + "\0Uid=Admin\0pwd=DB_PASSWORD\0DBQ=" + DBPath + "\0";

            //Create a DSN
            bSuccess = SQLConfigDataSource(0, (Int32)ODBC_ADD_SYS_DSN, sDriver, sAttributes);
            // On failure the installer's first error code and message are fetched into local
            // buffers, and the method still returns false.
            if (!bSuccess)
            {
                Int32 pfErrorCode = 0;
                Int32 pcbErrorMsg = 0;
                StringBuilder pszErrorMessage = new System.Text.StringBuilder(SQL_MAX_MESSAGE_LENGTH);
                SQLInstallerError(1, ref pfErrorCode, pszErrorMessage,
                    pszErrorMessage.Capacity, ref pcbErrorMsg);
            }
            return (bSuccess);

        }





        /// <summary>
        /// Collects every loaded link of doc, then the links inside each of those, recursively.
        /// Each entry gets its link transform and an empty processed-id list.
        /// </summary>
        private List<ExportInfoContainer> FindRecursiveReferences(Document doc)
        {

            List<ExportInfoContainer> DocumentsForProcessing = new List<ExportInfoContainer>();
            var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance));

            // add all linked revit docs
            foreach (Element elt in collector)
            {
                RevitLinkInstance i = (RevitLinkInstance)elt;
                {
                    // we must add this, plus any recursive references
                    ExportInfoContainer addDoc = new ExportInfoContainer();
                    addDoc.m_Document = i.GetLinkDocument();
                    // Unloaded links, whose GetLinkDocument returns null, are skipped. A path
                    // already in this call's list is not added again.
                    if (addDoc.m_Document != null)
                        if (!DocumentsForProcessing.Exists(item => item.m_Document.PathName == addDoc.m_Document.PathName))
                        {
                            addDoc.m_tModelXForm = i.GetTransform();
                            addDoc.m_ProcessedIDs = new List<ElementId>();
                            DocumentsForProcessing.Add(addDoc);
                            // A nested link's transform is composed with its parent's as parent ×
                            // child, so nested coordinates map first into the parent link and then
                            // into doc.
                            DocumentsForProcessing.AddRange(FindRecursiveReferences(addDoc.m_Document).Select(n => { n.m_tModelXForm = addDoc.m_tModelXForm.Multiply(n.m_tModelXForm); return n; }));
                        }
                }
            }
            return DocumentsForProcessing;
        }



        public IEnumerable<Document> GetLinkedDocuments(Document Doc)
        {
            // Returns only documents that are already open in the application, whose PathName
            // exactly equals the user-visible absolute path of one of doc's link types.
            IEnumerable<ExternalFileReference> linkedFileReferences = GetLinkedFileReferences(Doc);

            List<String> linkedFileNames = linkedFileReferences.Select(x => ModelPathUtils.ConvertModelPathToUserVisiblePath(x.GetAbsolutePath())).ToList();

            return Doc.Application.Documents.Cast<Document>().Where(doc =>
               linkedFileNames.Any(fileName => doc.PathName.Equals(fileName)));
        }

        public IEnumerable<ExternalFileReference> GetLinkedFileReferences(Autodesk.Revit.DB.Document doc)
        {
            // Find all of the RevitLinkType elements IN the current document. 

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            // Only RevitLinkType elements that are external file references are kept. ToList
            // evaluates the collector immediately.
            return collector.OfClass(typeof(RevitLinkType))
              .Where(pElt => pElt.IsExternalFileReference())
              .Select(pElt => pElt.GetExternalFileReference()).ToList();
        }

        /// <summary>
        /// Returns the unit vector from fOrigin to the connector at zero-based index iConnNum in
        /// the set's order. The iterator is reset first, so it does not matter where the caller
        /// left it. It ends positioned at the found connector.
        /// </summary>
        private XYZ GetOutletDirection(ref ConnectorSetIterator connEnum, int iConnNum, XYZ fOrigin)
        {
            connEnum.Reset();
            XYZ retVect = new XYZ(0, 0, 0);
            int iCompare = 0;
            while (connEnum.MoveNext())
            {
                // If the set has no connector at iConnNum, the loop runs out and retVect stays the
                // zero vector.
                if (iCompare == iConnNum)
                {
                    retVect = ((Connector)connEnum.Current).Origin - fOrigin;
                    break;
                }
                iCompare++;
            }
            retVect = retVect.Normalize();
            return retVect;
        }

        public bool IsLevelExported(string sLevel, OdbcTransaction transaction = null)
        {
            // A null level name counts as not exported. Otherwise only names present in
            // m_levelNames return true.
            if (sLevel == null) return false;

            if (m_levelNames.Contains(sLevel) == true)
            {
                return true;
            }
            return false;
        }

        private static void AutoCloseMessageBox(string strMsg)
        {
            // 30 seconds, passed on as 30000 milliseconds.
            TimeSpan ts = new TimeSpan(0, 0, 30);
            AutoClosingMessageBox.Show(strMsg, "MRV Message", (int)ts.TotalMilliseconds);
        }

        public partial class ProgressForm : Form
        {
            public System.Windows.Forms.ProgressBar progBar;
            private System.Windows.Forms.Button cancelAsyncButton;
            private System.Windows.Forms.Label textBox;
            public UpdateProgress progressDelegate;
            public AnimateProgressD AnimateProgressDelegate;
            public CloseProgressD CloseProgressDelegate;

            private int m_iMaxDots = 5;
            private int m_iDotsAdded;

            public int m_iEstTime = 0;

            /// <summary>
            /// Binds the three delegates to this form's own handlers, so other threads can call
            /// them through the form. The progress delegate starts out as StepProgress.
            /// </summary>
            public ProgressForm()
            {
                progressDelegate = new UpdateProgress(StepProgress);
                AnimateProgressDelegate = new AnimateProgressD(AnimateProgress);
                CloseProgressDelegate = new CloseProgressD(CloseProgress);
                InitializeComponent();
            }

            private void Form1_Load(object sender, EventArgs e)
            {

            }

            /// <summary>
            /// Sets the cancel flag and disposes the current data adapter if there is one; any
            /// exception from Dispose is swallowed.
            /// </summary>
            private void cancelAsyncButton_Click(object sender, EventArgs e)
            {
                m_bCancelled = true;
                if (m_odaCurrentAdaptor != null)
                {
                    try
                    {
                        m_odaCurrentAdaptor.Dispose();
                        m_odaCurrentAdaptor = null;
                    }
                    catch
                    {
                        // do nothing
                    }
                }
                // Disables the button so cancel is handled once. The progress delegate is swapped
                // to CloseProgress, so the next progress update closes the form instead of
                // stepping the bar.
                cancelAsyncButton.Enabled = false;

                progressDelegate = new UpdateProgress(CloseProgress);
            }
        }
    }
}

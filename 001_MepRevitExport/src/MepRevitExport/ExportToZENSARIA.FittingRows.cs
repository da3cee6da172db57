/*
 * Turns one piping fitting into a positional row of export values (an object array), with one
 * method per fitting kind: tee, cross, flange, coupling, union, valve and GetRedAdaptAsRowItem.
 * Each method maps the fitting's location point through exInfo.m_tModelXForm and walks its piping
 * connectors in enumeration order, filling numbered slots with radius, connector offset and
 * connected element ID. It then reads the Manufacturer, Description and Assembly Code parameters
 * and packs everything into an array whose column order is fixed per method. The coupling method
 * alone can return null, and it is also the only one that touches the shared members m_lUnsentElts
 * and m_bEltSkipped.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace MepRevitExport
{
    public partial class ExportToZENSARIA : IExternalCommand
    {
        /// <summary>
        /// Builds the row for a three-connector tee. The first, second and third piping connectors
        /// met in the set fill the branch 1, branch 2 and main slots, so which physical end counts
        /// as "main" depends only on enumeration order. Each slot records the connected element's
        /// ID, the connector radius, the distance from the tee's location point to the connector
        /// origin and the connector's Z axis mapped into export space.
        /// </summary>
        private object[] GetTeeAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            LocationPoint fittingPoint = curFitting.Location as LocationPoint;
            // Export-space position of the fitting, which becomes the first three columns. The raw
            // model point is kept in fittingPoint for the connector offsets below.
            XYZ tNewPoint = exInfo.m_tModelXForm.OfPoint(fittingPoint.Point);

            // Connected element IDs stay 0 when a connector has nothing attached or when its slot
            // is never filled.
            int nBranch1EltID = 0;
            int nBranch2EltID = 0;
            int nMainEltID = 0;
            // The radii also mark which slot is filled: a slot counts as empty while its radius is
            // still 0.
            double d1 = 0;
            double d2 = 0;
            double d3 = 0;
            // Connector directions (XYZ)
            // Location of Tee is at origin
            XYZ bt1DirXYZ = new XYZ(1, 0, 0);
            // The placeholder directions have length 1. Only their lengths are exported, so a slot
            // that no connector fills writes 1.0 in its distance column.
            XYZ bt2DirXYZ = new XYZ(-1, 0, 0);
            XYZ mainDirXYZ = new XYZ(0, -1, 0);
            // normal vector for each connector (XYZ)
            XYZ bt1NormXYZ = null;
            // The normals stay null until their slot is filled by a piping connector.
            XYZ bt2NormXYZ = null;
            XYZ mainNormXYZ = null;

            // When cst is null, the loop is skipped and every slot keeps its starting value.
            ConnectorSet cst = GetConnectors(curFitting);
            if (cst != null)
            {
                foreach (Connector curr in cst)
                {
                    // Connectors outside the piping domain are ignored and do not use up a slot.
                    if (curr.Domain == Domain.DomainPiping)
                    {
                        // The if/else-if chain puts each piping connector into the first slot
                        // whose radius is still 0. A connector that reports a radius of 0 leaves
                        // its slot looking empty, so the next piping connector writes into that
                        // same slot.
                        if (d1 == 0)
                        {
                            // OfVector applies only the rotation and scale part of the transform,
                            // not the translation, which suits a direction. The connector's BasisZ
                            // gives its facing.
                            bt1NormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            // AllRefs can hold several references. Only those that IsConnectedTo
                            // confirms are kept, and if more than one qualifies, the last one in
                            // the loop sets the ID.
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nBranch1EltID = u.Owner.Id.IntegerValue;
                                }
                            }
                            // Radius is in Revit internal length units and is exported
                            // unconverted.
                            d1 = curr.Radius;
                            // The offset is taken in untransformed model coordinates, and only its
                            // length is used later. Example: connector origin (1.5, 0, 0) and
                            // location point (1, 0, 0) give (0.5, 0, 0), which has length 0.5.
                            bt1DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d2 == 0)
                        {
                            bt2NormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nBranch2EltID = u.Owner.Id.IntegerValue;
                                }
                            }
                            d2 = curr.Radius;
                            bt2DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d3 == 0)
                        {
                            // The third piping connector becomes the main run. Its normal and
                            // offset feed the last group of connector columns.
                            mainNormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            {
                                foreach (Connector u in curr.AllRefs)
                                {
                                    if (curr.IsConnectedTo(u))
                                    {
                                        nMainEltID = u.Owner.Id.IntegerValue;
                                    }
                                }
                            }
                            d3 = curr.Radius;
                            mainDirXYZ = curr.Origin - fittingPoint.Point;
                        }
                    }
                }
            }

            // Get the Manufacturer, assembly code

            string strMfgFitting = "";
            // First try the instance parameter, if it fails then try symbol parameter.
            Parameter param_Mfg = curFitting.LookupParameter("Manufacturer");
            Parameter param_desc = curFitting.LookupParameter("Description");
            Parameter param_AssemblyCode = curFitting.LookupParameter("Assembly Code");

            // In this method only, a Manufacturer value missing on the instance is looked up on
            // the family symbol (type) before falling back to an empty string.
            if (param_Mfg == null)
                param_Mfg = curFitting.Symbol.LookupParameter("Manufacturer");

            if (param_Mfg == null)
            {
                strMfgFitting = "";
            }
            else
            {
                // The manufacturer text is exported exactly as AsString returns it.
                strMfgFitting = param_Mfg.AsString();
            }

            // Fitting Shape (1 Round, 2 rect)
            string strFittingShape = "";
            string strModel = "";
            if (param_desc != null)
            {
                strModel = param_desc.AsString();
            }
            // Uses the family name when the Description text is empty. Every method in this file
            // repeats this fallback.
            if (strModel == "")
            {
                strModel = curFitting.Symbol.Family.Name;
            }
            // The material column holds the name text of the StructuralMaterialType enum value,
            // not a material element.
            string strMaterial = curFitting.StructuralMaterialType.ToString();
            // Height, width and thickness are written as 0, and the shape and schedule strings as
            // empty, so those columns keep their positions in the row.
            double dwTHeight = 0, dwTWidth = 0, dwTThickness = 0;
            string strsch = "";
            string strAssemblyCode = "";

            // The assembly code stays an empty string when the parameter does not exist on the
            // instance.
            if (param_AssemblyCode != null)
            {
                strAssemblyCode = param_AssemblyCode.AsString();
            }
            // The tee row has 32 columns: position (3), branch 1, branch 2 and main IDs, fitting
            // ID, shape, manufacturer, material, model, height, width, thickness, schedule, three
            // radii, three offset lengths, three normals as X/Y/Z (9), layer ID, assembly code.
            // The reader of this row depends on this order.
            object[] rowItem = {tNewPoint.X,
                                tNewPoint.Y,
                                tNewPoint.Z,
                                nBranch1EltID, // BUILTINPARAMETER.RBS_DUCT_BRANCH1_ID
                                nBranch2EltID, // BUILTINPARAMETER.RBS_DUCT_BRANCH2_ID
                                nMainEltID, // BUILTINPARAMETER.RBS_DUCT_MAIN_ID
                                curFitting.Id.IntegerValue,
                                strFittingShape,
                                strMfgFitting,
                                strMaterial,
                                strModel,
                                dwTHeight,
                                dwTWidth,
                                dwTThickness,
                                strsch,
                                d1,
                                d2,
                                d3,
                                bt1DirXYZ.GetLength(),
                                bt2DirXYZ.GetLength(),
                                mainDirXYZ.GetLength(),
                                bt1NormXYZ.X,
                                bt1NormXYZ.Y,
                                bt1NormXYZ.Z,
                                bt2NormXYZ.X,
                                bt2NormXYZ.Y,
                                bt2NormXYZ.Z,
                                mainNormXYZ.X,
                                mainNormXYZ.Y,
                                mainNormXYZ.Z,
                                lLayerID,
                                strAssemblyCode
                              };
            // All AppDraw specific properties are not being populated yet.
            return rowItem;
        }

        /// <summary>
        /// Builds the row for a four-connector cross, with the same slot-filling rules as the tee
        /// extended to a fourth slot. The first two piping connectors are treated as branches and
        /// the third and fourth as the two main ends, again purely by enumeration order.
        /// </summary>
        private object[] GetCrossAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            LocationPoint fittingPoint = curFitting.Location as LocationPoint;
            XYZ tNewPoint = exInfo.m_tModelXForm.OfPoint(fittingPoint.Point);

            // nEltID2 and nEltID3 hold the two branch neighbours, and nMainEltID and nMainEltID2
            // hold the two main neighbours. Each stays 0 if its slot is not filled or nothing is
            // connected.
            int nEltID2 = 0;
            int nEltID3 = 0;
            int nMainEltID = 0;
            int nMainEltID2 = 0;
            double d1 = 0;
            double d2 = 0;
            double d3 = 0;
            double d4 = 0;
            // Connector directions (XYZ)
            XYZ br1DirXYZ = new XYZ(1, 0, 0);
            // The four placeholder directions all have length 1, so an unfilled slot exports a
            // distance of 1.0.
            XYZ br2DirXYZ = new XYZ(-1, 0, 0);
            XYZ mainDirXYZ = new XYZ(0, 1, 0);
            XYZ mainDirXYZ2 = new XYZ(0, -1, 0);
            // Normal vectors
            XYZ pt1NormXYZ = null;
            XYZ pt2NormXYZ = null;
            XYZ pt3NormXYZ = null;
            XYZ pt4NormXYZ = null;

            // With a null connector set, all four normals stay null and all four radii stay 0.
            ConnectorSet cst = GetConnectors(curFitting);
            if (cst != null)
            {
                foreach (Connector curr in cst)
                {
                    if (curr.Domain == Domain.DomainPiping)
                    {

                        // Four chained checks assign each piping connector to the first slot whose
                        // radius is still 0. Any piping connectors beyond the fourth are ignored.
                        if (d1 == 0)
                        {
                            pt1NormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nEltID2 = u.Owner.Id.IntegerValue;
                                }
                            }
                            d1 = curr.Radius;
                            br1DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d2 == 0)
                        {
                            pt2NormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nEltID3 = u.Owner.Id.IntegerValue;
                                }
                            }
                            d2 = curr.Radius;
                            br2DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d3 == 0)
                        {
                            // The third slot is the first main end. Its normal goes into the third
                            // normal group of the row.
                            pt3NormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            {
                                foreach (Connector u in curr.AllRefs)
                                {
                                    if (curr.IsConnectedTo(u))
                                    {
                                        nMainEltID = u.Owner.Id.IntegerValue;
                                    }
                                }
                            }
                            d3 = curr.Radius;
                            mainDirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d4 == 0)
                        {
                            // The fourth slot is the second main end. Its normal is written after
                            // the layer ID in the row.
                            pt4NormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            {
                                foreach (Connector u in curr.AllRefs)
                                {
                                    if (curr.IsConnectedTo(u))
                                    {
                                        nMainEltID2 = u.Owner.Id.IntegerValue;
                                    }
                                }
                            }
                            d4 = curr.Radius;
                            mainDirXYZ2 = curr.Origin - fittingPoint.Point;
                        }
                    }
                }
            }

            // Get the Manufacturer, assembly code
            string strMfgFitting = "";
            Parameter param_Mfg = curFitting.LookupParameter("Manufacturer");
            Parameter param_desc = curFitting.LookupParameter("Description");
            Parameter param_AssemblyCode = curFitting.LookupParameter("Assembly Code");

            // Unlike the tee, the cross reads Manufacturer only from the instance, with no lookup
            // on the family symbol.
            if (param_Mfg == null)
            {
                strMfgFitting = "";
            }
            else
            {
                strMfgFitting = param_Mfg.AsString();
            }

            // Fitting Shape (1 Round, 2 rect)
            string strFittingShape = "";
            string strModel = "";
            if (param_desc != null )
            {
                strModel = param_desc.AsString();
            }
            if (strModel == "")
            {
                strModel = curFitting.Symbol.Family.Name;
            }
            // The material column is the enum name of StructuralMaterialType.
            string strMaterial = curFitting.StructuralMaterialType.ToString();
            double dwTHeight = 0, dwTWidth = 0, dwTThickness = 0;
            string strsch = "";
            string strAssemblyCode = "";
            if (param_AssemblyCode != null)
            {
                strAssemblyCode = param_AssemblyCode.AsString();
            }
            // The cross row has 38 columns: position (3), four neighbour IDs, fitting ID, shape,
            // manufacturer, material, model, height, width, thickness, schedule, four radii, four
            // offset lengths, three normals (9), layer ID, the fourth normal (3), assembly code.
            // The layer ID sits at index 33, before the fourth normal, not near the end.
            object[] rowItem = {tNewPoint.X,
                                tNewPoint.Y,
                                tNewPoint.Z,
                                nEltID2, // BUILTINPARAMETER.RBS_DUCT_BRANCH1_ID
                                nEltID3, // BUILTINPARAMETER.RBS_DUCT_BRANCH2_ID
                                nMainEltID, // BUILTINPARAMETER.RBS_DUCT_MAIN_ID
                                nMainEltID2,
                                curFitting.Id.IntegerValue,
                                strFittingShape,
                                strMfgFitting,
                                strMaterial,
                                strModel,
                                dwTHeight,
                                dwTWidth,
                                dwTThickness,
                                strsch,
                                d1,
                                d2,
                                d3,
                                d4,
                                br1DirXYZ.GetLength(),
                                br2DirXYZ.GetLength(),
                                mainDirXYZ.GetLength(),
                                mainDirXYZ2.GetLength(),
                                pt1NormXYZ.X,
                                pt1NormXYZ.Y,
                                pt1NormXYZ.Z,
                                pt2NormXYZ.X,
                                pt2NormXYZ.Y,
                                pt2NormXYZ.Z,
                                pt3NormXYZ.X,
                                pt3NormXYZ.Y,
                                pt3NormXYZ.Z,
                                lLayerID,
                                pt4NormXYZ.X,
                                pt4NormXYZ.Y,
                                pt4NormXYZ.Z,
                                strAssemblyCode
            };
            // All AppDraw specific properties are not being populated yet.
            return rowItem;
        }

        /// <summary>
        /// Builds the row for a two-connector flange. It fills two slots from the piping connectors
        /// and describes orientation with the fitting's own axes instead of per-connector normals.
        /// </summary>
        private object[] GetFlangeAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            LocationPoint fittingPoint = curFitting.Location as LocationPoint;
            XYZ tNewPoint = exInfo.m_tModelXForm.OfPoint(fittingPoint.Point);

            // IDs of the elements attached to the first and second piping connectors, or 0 when no
            // attached element is found.
            int nEltID2 = 0;
            int nEltID3 = 0;
            //Get the connector for flange
            double d1 = 0;
            double d2 = 0;
            // Connector directions (XYZ)
            XYZ br1DirXYZ = new XYZ(1, 0, 0);
            XYZ br2DirXYZ = new XYZ(-1, 0, 0);
            // When the set is null, both radii stay 0 and both distance columns export the
            // placeholder length 1.0.
            ConnectorSet cst = GetConnectors(curFitting);
            if (cst != null)
            {
                foreach (Connector curr in cst)
                {
                    if (curr.Domain == Domain.DomainPiping)
                    {
                        // Only two slots exist, so any third piping connector is skipped. No
                        // connector normals are read here.
                        if (d1 == 0)
                        {
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    // If several confirmed references exist, the last one in
                                    // AllRefs sets the ID.
                                    nEltID2 = u.Owner.Id.IntegerValue;
                                }
                            }
                            d1 = curr.Radius;
                            // The offset from the location point to the connector origin is kept
                            // only for its length.
                            br1DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d2 == 0)
                        {
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nEltID3 = u.Owner.Id.IntegerValue;
                                }
                            }
                            d2 = curr.Radius;
                            br2DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                    }
                }
            }

            // Get the Manufacturer, assembly code

            string strMfgFitting = "";
            Parameter param_Mfg = curFitting.LookupParameter("Manufacturer");
            Parameter param_desc = curFitting.LookupParameter("Description");
            Parameter param_AssemblyCode = curFitting.LookupParameter("Assembly Code");

            // Manufacturer comes from the instance parameter only. The result is an empty string
            // when that parameter is absent.
            if (param_Mfg == null)
            {
                strMfgFitting = "";
            }
            else
            {
                strMfgFitting = param_Mfg.AsString();
            }

            // Fitting Shape (1 Round, 2 rect)
            string strFittingShape = "";
            string strModel = "";
            if (param_desc != null)
            {
                strModel = param_desc.AsString();
            }
            // When Description is empty, the family name is used as the model.
            if (strModel == "")
            {
                strModel = curFitting.Symbol.Family.Name;
            }
            string strMaterial = curFitting.StructuralMaterialType.ToString();
            double dwTHeight = 0, dwTWidth = 0, dwTThickness = 0;
            // Combines the fitting's own transform with the export transform, applying the fitting
            // transform first. Its BasisX/Y/Z are therefore the fitting's local axes expressed in
            // export space.
            Transform tf = exInfo.m_tModelXForm.Multiply(curFitting.GetTransform());
            XYZ XAxis = tf.BasisX;
            XYZ YAxis = tf.BasisY;
            XYZ ZAxis = tf.BasisZ;
            // The end style column is written as an empty string.
            string strFittingEndStyle = "";
            string strAssemblyCode = "";
            if (param_AssemblyCode != null)
            {
                strAssemblyCode = param_AssemblyCode.AsString();
            }
            // The flange row has 29 columns: position (3), two neighbour IDs, fitting ID, shape,
            // manufacturer, material, model, height, width, thickness, end style, two radii, two
            // offset lengths, the X, Y and Z axes (9), layer ID, assembly code.
            object[] rowItem = {tNewPoint.X,
                                tNewPoint.Y,
                                tNewPoint.Z,
                                nEltID2,
                                nEltID3,
                                curFitting.Id.IntegerValue,
                                strFittingShape,
                                strMfgFitting,
                                strMaterial,
                                strModel,
                                dwTHeight,
                                dwTWidth,
                                dwTThickness,
                                strFittingEndStyle,
                                d1,
                                d2,
                                br1DirXYZ.GetLength(),
                                br2DirXYZ.GetLength(),
                                XAxis.X,
                                XAxis.Y,
                                XAxis.Z,
                                YAxis.X,
                                YAxis.Y,
                                YAxis.Z,
                                ZAxis.X,
                                ZAxis.Y,
                                ZAxis.Z,
                                lLayerID,
                                strAssemblyCode
                              };
            // All AppDraw specific properties are not being populated yet.
            return rowItem;
        }

        /// <summary>
        /// Builds the row for a coupling. Unlike the other methods, it returns null when there is
        /// no connector set, or when no piping connector has a positive radius. In that second case
        /// it also records the fitting in m_lUnsentElts.
        /// </summary>
        private object[] GetCouplingAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            // This is a pass-through, we could use location, or just block inserts have location.
            LocationPoint fittingPoint = curFitting.Location as LocationPoint;
            XYZ tNewPoint = exInfo.m_tModelXForm.OfPoint(fittingPoint.Point);

            int nBranchEltID = 0;
            int nBranchEltID2 = 0;
            // dLeftRadius starts at 0 so that the first positive piping radius is taken.
            // dRightRadius starts at 1 and ends up holding a distance, not a radius.
            double dLeftRadius = 0;
            double dRightRadius = 1;

            // The row is filled index by index below, so its 27 columns must match the assignments
            // from 0 through 26.
            object[] rowItem = new object[27];

            // Reads the connector set through MEPModel.ConnectorManager with null-conditional
            // access. A missing manager or set makes the method return null before anything else
            // is read.
            ConnectorSet cst = curFitting?.MEPModel?.ConnectorManager?.Connectors;
            if (cst == null)
            {
                return null;
            }

            foreach (Connector curr in cst)
            {
                if (curr.Domain == Domain.DomainPiping)
                {
                    // Keeps the radius of the first piping connector that reports a positive
                    // value. A radius of 0 leaves the test open for the next connector.
                    if (dLeftRadius <= 0)
                    {
                        dLeftRadius = curr.Radius;
                    }
                    // This is reassigned for every piping connector, so the exported value is the
                    // distance from the location point to the last piping connector's origin.
                    // Example: origins at distances 0.25 and 0.3 give 0.3.
                    dRightRadius = (curr.Origin - fittingPoint.Point).GetLength();
                    foreach (Connector u in curr.AllRefs)
                    {
                        // Across all connectors together, the first confirmed neighbour goes to
                        // nBranchEltID and the second to nBranchEltID2. Any further neighbours are
                        // ignored, and a repeated owner can fill both.
                        if (curr.IsConnectedTo(u) && nBranchEltID == 0)
                        {
                            nBranchEltID = u.Owner.Id.IntegerValue;
                        }
                        else if (curr.IsConnectedTo(u) && nBranchEltID2 == 0)
                        {
                            nBranchEltID2 = u.Owner.Id.IntegerValue;
                        }
                    }
                }
            }

            // A coupling without any positive piping radius is not exported. It is added to
            // m_lUnsentElts and the caller receives null.
            if (dLeftRadius <= 0)
            {
                m_lUnsentElts.Add(curFitting);
                // m_bEltSkipped is only ever set to true here, never reset.
                if (!m_bEltSkipped)
                {
                    m_bEltSkipped = true;
                }
                return null;
            }

            // Get the Manufacturer, assembly code
            string strMfgFitting = "";
            Parameter param_Mfg = curFitting.LookupParameter("Manufacturer");
            Parameter param_desc = curFitting.LookupParameter("Description");
            Parameter param_AssemblyCode = curFitting.LookupParameter("Assembly Code");

            if (param_Mfg == null)
            {
                strMfgFitting = "";
            }
            else
            {
                strMfgFitting = param_Mfg.AsString();
            }

            // Fitting Shape (1 Round, 2 rect)
            string strFittingShape = "";
            string strModel = "";
            if (param_desc != null)
            {
                strModel = param_desc.AsString();
            }
            if (strModel == "")
            {
                strModel = curFitting.Symbol.Family.Name;
            }
            string strMaterial = curFitting.StructuralMaterialType.ToString();
            double dwTHeight = 0, dwTWidth = 0, dwTThickness = 0;
            // Combined transform, fitting first and then export. Its three basis vectors give the
            // coupling's orientation in export space.
            Transform tf = exInfo.m_tModelXForm.Multiply(curFitting.GetTransform());
            XYZ XAxis = tf.BasisX;
            XYZ YAxis = tf.BasisY;
            XYZ ZAxis = tf.BasisZ;
            string strFittingEndStyle = "";
            string strAssemblyCode = "";
            if (param_AssemblyCode != null)
            {
                strAssemblyCode = param_AssemblyCode.AsString();
            }
            // The column order matches the flange row: position, two neighbour IDs, fitting ID,
            // descriptive strings, zero dimensions, end style, left radius, then the distance in
            // the column the flange uses for its second radius, followed by the axes, layer ID and
            // assembly code.
            rowItem[0] = tNewPoint.X;
            rowItem[1] = tNewPoint.Y;
            rowItem[2] = tNewPoint.Z;
            rowItem[3] = nBranchEltID;
            rowItem[4] = nBranchEltID2;
            rowItem[5] = curFitting.Id.IntegerValue;
            rowItem[6] = strFittingShape;
            rowItem[7] = strMfgFitting;
            rowItem[8] = strMaterial;
            rowItem[9] = strModel;
            rowItem[10] = dwTHeight;
            rowItem[11] = dwTWidth;
            rowItem[12] = dwTThickness;
            rowItem[13] = strFittingEndStyle;
            rowItem[14] = dLeftRadius;
            rowItem[15] = dRightRadius;
            rowItem[16] = XAxis.X;
            rowItem[17] = XAxis.Y;
            rowItem[18] = XAxis.Z;
            rowItem[19] = YAxis.X;
            rowItem[20] = YAxis.Y;
            rowItem[21] = YAxis.Z;
            rowItem[22] = ZAxis.X;
            rowItem[23] = ZAxis.Y;
            rowItem[24] = ZAxis.Z;
            rowItem[25] = lLayerID;
            rowItem[26] = strAssemblyCode;
            // All AppDraw specific properties are not being populated yet.
            return rowItem;
        }

        // MEP Fittings: Union
        private object[] GetUnionAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            // Builds the row for a union with two connector slots and fitting axes, like the
            // flange. Its row adds two extra numeric columns, d3 and d4.
            LocationPoint fittingPoint = curFitting.Location as LocationPoint;
            XYZ tNewPoint = exInfo.m_tModelXForm.OfPoint(fittingPoint.Point);

            // Declare variables
            // Connecting element IDs
            int nBranch1ID = 0;
            int nBranch2ID = 0;
            // The radii mark the filled slots: a slot counts as empty while its radius is 0.
            double d1 = 0;
            XYZ br1DirXYZ = new XYZ(1, 0, 0);
            double d2 = 0;
            XYZ br2DirXYZ = new XYZ(-1, 0, 0);
            // d3 and d4 are never assigned in this method, so their columns are always exported as
            // 0.
            double d3 = 0;
            double d4 = 0;

            // When the set is null, both slots keep their starting values: radius 0, ID 0 and
            // offset length 1.0.
            ConnectorSet cst = GetConnectors(curFitting);
            if (cst != null)
            {
                foreach (Connector curr in cst)
                {
                    if (curr.Domain == Domain.DomainPiping)
                    {
                        // The first and second piping connectors fill slots 1 and 2, and any later
                        // ones are skipped.
                        if (d1 == 0)
                        {
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nBranch1ID = u.Owner.Id.IntegerValue;
                                }
                            }
                            d1 = curr.Radius;
                            // Only the length of this offset reaches the row.
                            br1DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d2 == 0)
                        {
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nBranch2ID = u.Owner.Id.IntegerValue;
                                }
                            }
                            d2 = curr.Radius;
                            br2DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                    }
                }
            }

            // Get Common Parameters for fittings
            // Manufacturer
            string strMfgFitting = "";
            Parameter param_Mfg = curFitting.LookupParameter("Manufacturer");
            Parameter param_desc = curFitting.LookupParameter("Description");
            Parameter param_AssemblyCode = curFitting.LookupParameter("Assembly Code");
            // Manufacturer comes from the instance parameter only.
            if (param_Mfg == null)
            {
                strMfgFitting = "";
            }
            else
            {
                strMfgFitting = param_Mfg.AsString();
            }

            string strFittingShape = "";
            // Model Description
            string strModel = "";
            if (param_desc != null)
            {
                strModel = param_desc.AsString();
            }
            // The family name is used when the Description text is empty.
            if (strModel == "")
            {
                strModel = curFitting.Symbol.Family.Name;
            }
            // Material
            string strMaterial = curFitting.StructuralMaterialType.ToString();
            // Overall HxW
            double dwTHeight = 0, dwTWidth = 0, dwTThickness = 0;
            // The fitting transform is applied before the export transform, so BasisX/Y/Z are the
            // union's axes in export space.
            Transform tf = exInfo.m_tModelXForm.Multiply(curFitting.GetTransform());
            XYZ XAxis = tf.BasisX;
            XYZ YAxis = tf.BasisY;
            XYZ ZAxis = tf.BasisZ;
            string strFittingEndStyle = "";
            string strAssemblyCode = "";
            if (param_AssemblyCode != null)
            {
                strAssemblyCode = param_AssemblyCode.AsString();
            }

            // The union row has 31 columns: position (3), two neighbour IDs, fitting ID, shape,
            // manufacturer, material, model, height, width, thickness, end style, d1, d2, d3, two
            // offset lengths, d4, axes (9), layer ID, assembly code. d3 comes before the lengths
            // and d4 after them.
            object[] rowItem = {tNewPoint.X,
                                tNewPoint.Y,
                                tNewPoint.Z,
                                nBranch1ID,
                                nBranch2ID,
                                curFitting.Id.IntegerValue,
                                strFittingShape,
                                strMfgFitting,
                                strMaterial,
                                strModel,
                                dwTHeight,
                                dwTWidth,
                                dwTThickness,
                                strFittingEndStyle,
                                d1,
                                d2,
                                d3,
                                br1DirXYZ.GetLength(),
                                br2DirXYZ.GetLength(),
                                d4,
                                XAxis.X,
                                XAxis.Y,
                                XAxis.Z,
                                YAxis.X,
                                YAxis.Y,
                                YAxis.Z,
                                ZAxis.X,
                                ZAxis.Y,
                                ZAxis.Z,
                                lLayerID,
                                strAssemblyCode
                              };
            // All AppDraw specific properties are not being populated yet.
            return rowItem;
        }

        /// <summary>
        /// Builds the row for a two-connector valve. It adds one column for the distance between
        /// the two connector origins, derived from the two offsets.
        /// </summary>
        private object[] GetValveAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            LocationPoint fittingPoint = curFitting.Location as LocationPoint;
            XYZ tNewPoint = exInfo.m_tModelXForm.OfPoint(fittingPoint.Point);

            int nEltID2 = 0;
            int nEltID3 = 0;
            double d1 = 0;
            XYZ br1DirXYZ = new XYZ(1, 0, 0);
            double d2 = 0;
            XYZ br2DirXYZ = new XYZ(-1, 0, 0);
            // Assigned only after the connector loop, once both offsets are final.
            XYZ br12DirXYZ = null;
            // With a null set, the placeholder offsets remain and later yield a span of 2.0.
            ConnectorSet cst = GetConnectors(curFitting);
            if (cst != null)
            {
                foreach (Connector curr in cst)
                {
                    if (curr.Domain == Domain.DomainPiping)
                    {
                        // Each piping connector fills the first slot whose radius is still 0, and
                        // piping connectors after the second are ignored.
                        if (d1 == 0)
                        {
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nEltID2 = u.Owner.Id.IntegerValue;
                                }
                            }
                            d1 = curr.Radius;
                            // Offset of connector 1 from the location point, in model coordinates.
                            br1DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d2 == 0)
                        {
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nEltID3 = u.Owner.Id.IntegerValue;
                                }
                            }
                            d2 = curr.Radius;
                            br2DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                    }
                }
            }
            // Subtracting the offsets cancels the location point, leaving the vector from
            // connector 1 to connector 2. Example: offsets (0.5, 0, 0) and (-0.5, 0, 0) give (-1,
            // 0, 0), a span of 1. With both placeholders, (-1,0,0) - (1,0,0) gives a span of 2.
            br12DirXYZ = br2DirXYZ - br1DirXYZ;
            // Get the Manufacturer, assembly code
            string strMfgFitting = "";
            Parameter param_Mfg = curFitting.LookupParameter("Manufacturer");
            Parameter param_desc = curFitting.LookupParameter("Description");
            Parameter param_AssemblyCode = curFitting.LookupParameter("Assembly Code");

            // Manufacturer is read from the instance only, and is empty when the parameter is
            // absent.
            if (param_Mfg == null)
            {
                strMfgFitting = "";
            }
            else
            {
                strMfgFitting = param_Mfg.AsString();
            }

            // Fitting Shape (1 Round, 2 rect)
            string strFittingShape = "";
            string strModel = "";
            if (param_desc != null)
            {
                strModel = param_desc.AsString();
            }
            if (strModel == "")
            {
                strModel = curFitting.Symbol.Family.Name;
            }
            string strMaterial = curFitting.StructuralMaterialType.ToString();
            double dwTHeight = 0, dwTWidth = 0, dwTThickness = 0;
            // The fitting transform is applied first, then the export transform. The basis vectors
            // give the valve's axes in export space.
            Transform tf = exInfo.m_tModelXForm.Multiply(curFitting.GetTransform());
            XYZ XAxis = tf.BasisX;
            XYZ YAxis = tf.BasisY;
            XYZ ZAxis = tf.BasisZ;
            string strFittingEndStyle = "";
            string strAssemblyCode = "";
            if (param_AssemblyCode != null)
            {
                strAssemblyCode = param_AssemblyCode.AsString();
            }

            // The valve row has 30 columns: position (3), two neighbour IDs, fitting ID, shape,
            // manufacturer, material, model, height, width, thickness, end style, two radii, two
            // offset lengths, the connector-to-connector span, axes (9), layer ID, assembly code.
            object[] rowItem = {tNewPoint.X,
                                tNewPoint.Y,
                                tNewPoint.Z,
                                nEltID2,
                                nEltID3,
                                curFitting.Id.IntegerValue,
                                strFittingShape,
                                strMfgFitting,
                                strMaterial,
                                strModel,
                                dwTHeight,
                                dwTWidth,
                                dwTThickness,
                                strFittingEndStyle,
                                d1,
                                d2,
                                br1DirXYZ.GetLength(),
                                br2DirXYZ.GetLength(),
                                br12DirXYZ.GetLength(),
                                XAxis.X,
                                XAxis.Y,
                                XAxis.Z,
                                YAxis.X,
                                YAxis.Y,
                                YAxis.Z,
                                ZAxis.X,
                                ZAxis.Y,
                                ZAxis.Z,
                                lLayerID,
                                strAssemblyCode
                              };
            // All AppDraw specific properties are not being populated yet.
            return rowItem;
        }

        /// <summary>
        /// Builds the row for GetRedAdaptAsRowItem fittings with two connector slots. Orientation
        /// is given by the two connector Z axes mapped into export space, not by the fitting's own
        /// axes.
        /// </summary>
        private object[] GetRedAdaptAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            LocationPoint fittingPoint = curFitting.Location as LocationPoint;
            XYZ tNewPoint = exInfo.m_tModelXForm.OfPoint(fittingPoint.Point);

            int nEltID2 = 0;
            int nEltID3 = 0;
            double d1 = 0;
            XYZ br1DirXYZ = new XYZ(1, 0, 0);
            double d2 = 0;
            XYZ br2DirXYZ = new XYZ(-1, 0, 0);
            // d12 is never assigned here, so its column is always exported as 0.
            double d12 = 0;
            // Both normals stay null until their slot is filled by a piping connector.
            XYZ pt1NormXYZ = null;
            XYZ pt2NormXYZ = null;
            // A null set leaves both slots at their starting values.
            ConnectorSet cst = GetConnectors(curFitting);
            if (cst != null)
            {
                foreach (Connector curr in cst)
                {
                    if (curr.Domain == Domain.DomainPiping)
                    {
                        // Slot 1 takes the first piping connector, and slot 2 takes the next one,
                        // while slot 1's radius is non-zero.
                        if (d1 == 0)
                        {
                            // OfVector maps the connector's Z axis without translation, giving its
                            // facing in export space.
                            pt1NormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nEltID2 = u.Owner.Id.IntegerValue;
                                }
                            }
                            d1 = curr.Radius;
                            // Offset from the location point, exported only as its length.
                            br1DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                        else if (d2 == 0)
                        {
                            pt2NormXYZ = exInfo.m_tModelXForm.OfVector(curr.CoordinateSystem.BasisZ);
                            foreach (Connector u in curr.AllRefs)
                            {
                                if (curr.IsConnectedTo(u))
                                {
                                    nEltID3 = u.Owner.Id.IntegerValue;
                                }
                            }
                            d2 = curr.Radius;
                            br2DirXYZ = curr.Origin - fittingPoint.Point;
                        }
                    }
                }
            }

            // Get the Manufacturer, assembly code
            string strMfgFitting = "";
            Parameter param_Mfg = curFitting.LookupParameter("Manufacturer");
            Parameter param_desc = curFitting.LookupParameter("Description");
            Parameter param_AssemblyCode = curFitting.LookupParameter("Assembly Code");

            // Manufacturer comes from the instance parameter only.
            if (param_Mfg == null)
            {
                strMfgFitting = "";
            }
            else
            {
                strMfgFitting = param_Mfg.AsString();
            }

            // Fitting Shape (1 Round, 2 rect)
            string strFittingShape = "";
            string strModel = "";
            if (param_desc != null)
            {
                strModel = param_desc.AsString();
            }
            // Falls back to the family name when Description is empty.
            if (strModel == "")
            {
                strModel = curFitting.Symbol.Family.Name;
            }
            string strMaterial = curFitting.StructuralMaterialType.ToString();
            double dwTHeight = 0, dwTWidth = 0, dwTThickness = 0;

            string strFittingEndStyle = "";
            string strAssemblyCode = "";
            if (param_AssemblyCode != null)
            {
                strAssemblyCode = param_AssemblyCode.AsString();
            }
            // This row has 27 columns: position (3), two neighbour IDs, fitting ID, shape,
            // manufacturer, material, model, height, width, thickness, end style, two radii, two
            // offset lengths, d12, two normals (6), layer ID, assembly code.
            object[] rowItem = {tNewPoint.X,
                                tNewPoint.Y,
                                tNewPoint.Z,
                                nEltID2,
                                nEltID3,
                                curFitting.Id.IntegerValue,
                                strFittingShape,
                                strMfgFitting,
                                strMaterial,
                                strModel,
                                dwTHeight,
                                dwTWidth,
                                dwTThickness,
                                strFittingEndStyle,
                                d1,
                                d2,
                                br1DirXYZ.GetLength(),
                                br2DirXYZ.GetLength(),
                                d12,
                                pt1NormXYZ.X,
                                pt1NormXYZ.Y,
                                pt1NormXYZ.Z,
                                pt2NormXYZ.X,
                                pt2NormXYZ.Y,
                                pt2NormXYZ.Z,
                                lLayerID,
                                strAssemblyCode
                              };
            // All AppDraw specific properties are not being populated yet.
            return rowItem;
        }
    }
}

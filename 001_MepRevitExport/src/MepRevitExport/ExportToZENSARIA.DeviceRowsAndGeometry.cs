/*
 * Turns Revit MEP family instances into positional rows and writes model geometry into ODBC
 * tables. The three row builders read a fitting's piping connectors, parameters and transform, and
 * return an object array whose slot order must match the target columns; the pipe-outlet builder
 * also derives the outlet's rotation around its host pipe. ExportGeometry opens one ODBC
 * transaction and writes a leading line row. It then walks the non-type elements of each document,
 * filtering by level, visibility and prior processing, picks a layer and color, and passes each
 * element with the data sets to ExportInstanceTriangles. After committing, it times the line, arc
 * and detail writes, derives a rows-per-second rate, and passes the triangle and symbol-reference
 * estimate to UpdateTimeLeft.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Timers;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;

namespace MepRevitExport
{
    #region Export MEP Elements to Access as planar DWG with metadata
    public partial class ExportToZENSARIA : IExternalCommand
    {
        #region Get object row items

        /// <summary>
        /// Builds the 23-item row for an outlet tapped into a pipe: host pipe id, outlet axis,
        /// distance along the host, sizes, catalogue text and the outlet's rotation about the host.
        /// Returns null when the fitting has neither a "Nominal Diameter" nor an "ND" parameter, or
        /// when no host pipe is found through its piping connectors, so callers must handle a null
        /// row.
        /// </summary>
        private object[] GetPipeOutletAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerId)
        {
            // Slots are filled in order through iCtr; the order must match the target table's
            // column order, and all 23 slots are written before the return.
            object[] oaRow = new object[23];
            int iCtr = 0;
            FamilySymbol fsFittingType = curFitting.Symbol;
            // AsDouble yields Revit internal units (feet); the radius is stored as is, unlike the
            // diameter below, and falls back to 0 when the parameter is absent.
            Parameter pTemp = curFitting.LookupParameter("Nominal Radius");
            double dOutletRadius;
            if (pTemp != null)
                dOutletRadius = pTemp.AsDouble();
            else
                dOutletRadius = 0;
            int iHostID = -1;
            double dCenterToHostDistance = -1;
            // Takeoff length stays in feet and is 0 when the parameter is missing.
            double dTakeoffLength = curFitting.LookupParameter("Takeoff Length") == null ? 0 : curFitting.LookupParameter("Takeoff Length").AsDouble(); // in feet

            // Find the diameter
            // Read the pipe diameter straight from the parameters, don't get it from the connectors
            //   because the difference on screen isn't noticeable, but creates big geometry discrepancies
            //   in connected elements
            Parameter pDia = curFitting.LookupParameter("Nominal Diameter");
            // A family that names its diameter "ND" is accepted as a fallback; with neither
            // parameter the outlet cannot be sized and no row is produced.
            if (pDia == null)
                pDia = curFitting.LookupParameter("ND");
            if (pDia == null)
                return null;
            double dOutletDia = pDia.AsDouble();
            // Example: a stored value of 0.25 ft becomes 3.0 in.
            dOutletDia *= 12; // convert from feet to inches

            // Type and Size fall back to "Unknown" only when the parameter is missing; a parameter
            // that exists passes its value through unchanged.
            string sOutletType = curFitting.LookupParameter("Type") == null ? "Unknown" : curFitting.LookupParameter("Type").AsString();

            string sSize = curFitting.LookupParameter("Size") == null ? "Unknown" : curFitting.LookupParameter("Size").AsString();
            string sUnit = "Unknown";
            string sModel = "Unknown";

            // Manufacturer
            string sMf = "Unknown";
            // Manufacturer and description come from the type (symbol), not the instance. A
            // missing parameter leaves "Unknown", while a present but null or empty value becomes
            // "Generic".
            if (fsFittingType.LookupParameter("Manufacturer") != null)
                sMf = fsFittingType.LookupParameter("Manufacturer").AsString();
            if (String.IsNullOrEmpty(sMf))
                sMf = "Generic";

            // Family
            string sFamily = null;
            if (fsFittingType.LookupParameter("Description") != null)
                sFamily = fsFittingType.LookupParameter("Description").AsString();
            // A null or empty description falls back to the family name.
            if (String.IsNullOrEmpty(sFamily))
                sFamily = fsFittingType.FamilyName;

            // Determine pipe (if any) in which fitting is inserted and compute rotation angle with its axis
            double dFixtureAngle = 0;

            // Get direction vector perpendicular to horizontal fitting axis
            XYZ vFixtureAxis = new XYZ(0, 0, 0);

            // Pipe hosting the outlet (if any) will be pointed to by pipe
            Autodesk.Revit.DB.Plumbing.Pipe pipe = null;

            // The first piping connector becomes the vertical one and each later piping connector
            // overwrites the horizontal slot, so with three or more the last one is kept.
            // Non-piping connectors are ignored.
            ConnectorSet cs = GetConnectors(curFitting);
            Connector cnPrimaryVerticalConnector = null;
            Connector cnPrimaryHorizontalConnector = null;
            if (cs != null)
            {
                foreach (Connector cn in cs)
                {
                    if (cn.Domain == Domain.DomainPiping) // if the connector is for plumbing
                    {
                        if (cnPrimaryVerticalConnector == null) cnPrimaryVerticalConnector = cn;
                        else cnPrimaryHorizontalConnector = cn;
                    }
                }
            }

            // Both connectors are needed to form the outlet axis; with fewer than two piping
            // connectors no pipe is found and the method returns null further down.
            if (cnPrimaryVerticalConnector != null && cnPrimaryHorizontalConnector != null)
            {
                // Looks for a pipe attached to the vertical connector, skipping connections made
                // through End or Reference connectors; when found, the axis points from the
                // vertical connector towards the horizontal one.
                foreach (Connector cn in cnPrimaryVerticalConnector.AllRefs)
                {
                    if (cn.Domain == Domain.DomainPiping && cn.ConnectorType != ConnectorType.End &&
                        cn.ConnectorType != ConnectorType.Reference && (pipe = cn.Owner as Autodesk.Revit.DB.Plumbing.Pipe) != null)
                    {
                        vFixtureAxis = cnPrimaryHorizontalConnector.Origin - cnPrimaryVerticalConnector.Origin;
                        break;
                    }
                }
                // A pipe found on the horizontal connector overrides the first loop's result and
                // reverses the axis, pointing from horizontal to vertical. The explicit type check
                // means pipe is only assigned here when the owner is a pipe.
                foreach (Connector cn in cnPrimaryHorizontalConnector.AllRefs)
                {
                    if (cn.Domain == Domain.DomainPiping && cn.ConnectorType != ConnectorType.End &&
                        cn.ConnectorType != ConnectorType.Reference && cn.Owner is Autodesk.Revit.DB.Plumbing.Pipe && (pipe = (Autodesk.Revit.DB.Plumbing.Pipe)cn.Owner) != null)
                    {
                        vFixtureAxis = cnPrimaryVerticalConnector.Origin - cnPrimaryHorizontalConnector.Origin;
                        break;
                    }
                }
            }
            // Compute angle
            if (pipe != null)
            {
                // Pipe hosting fixture
                iHostID = pipe.Id.IntegerValue;

                // Treats the host pipe as curve-located; its start and end points define the axis
                // used for both the distance and the angle.
                LocationCurve lcpipe = pipe.Location as LocationCurve;
                XYZ ptPipeStart = lcpipe.Curve.GetEndPoint(0);
                XYZ ptPipeEnd = lcpipe.Curve.GetEndPoint(1);

                // distance from the pipe start to the location point of the element, in inches
                dCenterToHostDistance = (curFitting.Location as LocationPoint).Point.DistanceTo(ptPipeStart) * 12.0;

                XYZ vPipeAxis = ptPipeEnd - ptPipeStart;
                XYZ vZaxis = new XYZ(0, 0, 1);
                // Crossing with world Z gives a horizontal vector perpendicular to the pipe; it
                // collapses to near zero only when the pipe is vertical, which the next test
                // checks against the FUZZYZERO tolerance.
                XYZ vPipeNormAxis = vPipeAxis.CrossProduct(vZaxis); // get normal to pipe axis
                double dFuzz = FUZZYZERO;
                XYZ vFixtureAxisNorm = vFixtureAxis.Normalize();

                if (Math.Abs(vPipeNormAxis.X) < dFuzz && Math.Abs(vPipeNormAxis.Y) < dFuzz && Math.Abs(vPipeNormAxis.Z) < dFuzz)
                {
                    // The pipe axis is vertical
                    // Compute angle in horizontal plane
                    if (vFixtureAxisNorm.X == 1 && Math.Abs(vFixtureAxisNorm.Y) < dFuzz)
                        dFixtureAngle = 0;
                    else if (vFixtureAxisNorm.X == -1 && Math.Abs(vFixtureAxisNorm.Y) < dFuzz)
                        dFixtureAngle = Math.PI;
                    else if (vFixtureAxisNorm.Y == 1 && Math.Abs(vFixtureAxisNorm.X) < dFuzz)
                        dFixtureAngle = Math.PI / 2;
                    else if (vFixtureAxisNorm.Y == -1 && Math.Abs(vFixtureAxisNorm.X) < dFuzz)
                        dFixtureAngle = 3 * Math.PI / 2;
                    else
                    {
                        // General case: AngleTo only returns 0..π, so the steps below unwrap it to
                        // a full turn. With Y not negative the AngleTo value is kept; with Y
                        // negative the quarter-turn additions and realignment yield 2π minus the
                        // AngleTo value.
                        vPipeNormAxis = new XYZ(1, 0, 0);
                        dFixtureAngle = vFixtureAxis.AngleTo(vPipeNormAxis);

                        XYZ vy = new XYZ(0, 1, 0);
                        if (vFixtureAxis.DotProduct(vy) < 0)
                        {
                            dFixtureAngle = dFixtureAngle + Math.PI / 2;

                            vPipeNormAxis = new XYZ(-1, 0, 0);
                            if (vFixtureAxis.DotProduct(vPipeNormAxis) < 0)
                            {
                                dFixtureAngle = dFixtureAngle + Math.PI / 2;
                                vy = new XYZ(0, -1, 0);
                                if (vFixtureAxis.DotProduct(vy) > 0)
                                    dFixtureAngle = dFixtureAngle + Math.PI / 2;
                            }
                            // Realignment mirrors the angle within its quarter. Trace for axis
                            // (0.6, −0.8, 0): AngleTo 0.927, three π/2 additions give 5.640,
                            // remainder 0.927, then 5.640 − 0.927 + 1.571 − 0.927 = 5.356 = 2π −
                            // 0.927.
                            double dMod = dFixtureAngle % (Math.PI / 2);
                            dFixtureAngle -= dMod;
                            dFixtureAngle += (Math.PI / 2) - dMod;
                        }
                    }

                    // For a pipe drawn upwards (end above start) the angle is shifted by π and
                    // negated, e.g. π/2 becomes −3π/2.
                    if (vPipeAxis.Z > 0) // pipe points upwards
                        dFixtureAngle = -(dFixtureAngle + Math.PI);
                }
                else
                {
                    // The pipe axis is not vertical
                    if (vPipeNormAxis.X < 0)
                        vPipeNormAxis = vPipeNormAxis.Negate();

                    // The second reference, perpendicular to both the pipe and its normal, is
                    // oriented upward (Z not negative); the normal, this perpendicular and their
                    // negatives are the four quarter directions around the pipe.
                    XYZ vPipeNormAxisPerp = vPipeAxis.CrossProduct(vPipeNormAxis);
                    if (vPipeNormAxisPerp.Z < 0)
                        vPipeNormAxisPerp = vPipeNormAxisPerp.Negate();

                    XYZ vPipeNormAxisNorm = vPipeNormAxis.Normalize();
                    XYZ vPipeNormPerpAxisNorm = vPipeNormAxisPerp.Normalize();
                    XYZ vPipeNormAxisNegNorm = vPipeNormAxisNorm.Negate();
                    XYZ vPipeNormPerpAxisNegNorm = vPipeNormPerpAxisNorm.Negate();

                    // Outlets aligned within tolerance with one of the four directions snap to 0,
                    // π/2, π or 3π/2, measured from the normal towards the upward perpendicular.
                    if (Math.Abs(vFixtureAxisNorm.X - vPipeNormAxisNorm.X) < dFuzz &&
                        Math.Abs(vFixtureAxisNorm.Y - vPipeNormAxisNorm.Y) < dFuzz &&
                        Math.Abs(vFixtureAxisNorm.Z - vPipeNormAxisNorm.Z) < dFuzz)
                    {
                        dFixtureAngle = 0;
                    }
                    else if (Math.Abs(vFixtureAxisNorm.X - vPipeNormPerpAxisNorm.X) < dFuzz &&
                        Math.Abs(vFixtureAxisNorm.Y - vPipeNormPerpAxisNorm.Y) < dFuzz &&
                        Math.Abs(vFixtureAxisNorm.Z - vPipeNormPerpAxisNorm.Z) < dFuzz)
                    {
                        dFixtureAngle = Math.PI / 2;
                    }
                    else if (Math.Abs(vFixtureAxisNorm.X - vPipeNormAxisNegNorm.X) < dFuzz &&
                        Math.Abs(vFixtureAxisNorm.Y - vPipeNormAxisNegNorm.Y) < dFuzz &&
                        Math.Abs(vFixtureAxisNorm.Z - vPipeNormAxisNegNorm.Z) < dFuzz)
                    {
                        dFixtureAngle = Math.PI;
                    }
                    else if (Math.Abs(vFixtureAxisNorm.X - vPipeNormPerpAxisNegNorm.X) < dFuzz &&
                        Math.Abs(vFixtureAxisNorm.Y - vPipeNormPerpAxisNegNorm.Y) < dFuzz &&
                        Math.Abs(vFixtureAxisNorm.Z - vPipeNormPerpAxisNegNorm.Z) < dFuzz)
                    {
                        dFixtureAngle = 3 * Math.PI / 2;
                    }
                    else
                    {
                        // Otherwise the same unwrapping as in the vertical case runs in the pipe's
                        // own frame: AngleTo against the normal, quarter turns added while the
                        // dot-product signs place the axis past each reference, then realignment
                        // within the quarter.
                        dFixtureAngle = vFixtureAxis.AngleTo(vPipeNormAxis);
                        if (vFixtureAxis.DotProduct(vPipeNormAxisPerp) < 0)
                        {
                            dFixtureAngle = dFixtureAngle + Math.PI / 2;
                            if (vFixtureAxis.DotProduct(vPipeNormAxisNegNorm) < 0)
                            {
                                dFixtureAngle = dFixtureAngle + Math.PI / 2;
                                if (vFixtureAxis.DotProduct(vPipeNormPerpAxisNegNorm) > 0)
                                    dFixtureAngle = dFixtureAngle + Math.PI / 2;
                            }
                            double dMod = dFixtureAngle % (Math.PI / 2);
                            dFixtureAngle -= dMod;
                            dFixtureAngle += (Math.PI / 2) - dMod;
                        }
                    }
                    // cross is the unflipped normal, so a negative X means the normal was negated
                    // above; the angle is then shifted by π and negated, as for upward vertical
                    // pipes.
                    XYZ cross = vPipeAxis.CrossProduct(vZaxis);
                    if (cross.X < 0)
                        dFixtureAngle = -(dFixtureAngle + Math.PI);
                }
            }
            else
            {
                // No host pipe means no distance or angle can be derived, so no row is produced.
                return null;
            }

            // The axis is moved into export coordinates only after the angle is computed, so
            // dFixtureAngle stays relative to the document's own axes.
            vFixtureAxis = exInfo.m_tModelXForm.OfVector(vFixtureAxis);
            oaRow[iCtr++] = iHostID;
            oaRow[iCtr++] = vFixtureAxis.X;
            oaRow[iCtr++] = vFixtureAxis.Y;
            oaRow[iCtr++] = vFixtureAxis.Z;
            oaRow[iCtr++] = dCenterToHostDistance;
            // An element-access assignment evaluates its index before its value, so slot 5
            // receives 6.0, the counter after the increment.
            oaRow[iCtr++] = (double)iCtr; // actual port in pump component group
            oaRow[iCtr++] = dOutletRadius;
            oaRow[iCtr++] = sOutletType;
            oaRow[iCtr++] = sMf;
            oaRow[iCtr++] = sModel;
            oaRow[iCtr++] = sFamily;
            oaRow[iCtr++] = sUnit;
            oaRow[iCtr++] = dTakeoffLength;
            oaRow[iCtr++] = dOutletDia;
            // Same evaluation order: slot 14 gets "15" and slot 15 gets "16".
            oaRow[iCtr++] = iCtr.ToString(); // Port ID
            oaRow[iCtr++] = iCtr.ToString(); // Outlet ID
            // Slots 16, 17 and 18 receive 17.0, 18.0 and 19.0.
            oaRow[iCtr++] = (double)iCtr;
            oaRow[iCtr++] = (double)iCtr;
            oaRow[iCtr++] = (double)iCtr;
            // Slot 19 stores the int 20 and slot 20 the string "21".
            oaRow[iCtr++] = iCtr; // Constant
            oaRow[iCtr++] = iCtr.ToString(); // Constant
            // Slot 21 holds the rotation computed above, in radians.
            oaRow[iCtr++] = dFixtureAngle; // Angle of outlet x y rotation
            // The final slot 22 holds the byte 23, completing all 23 slots.
            oaRow[iCtr++] = (byte)iCtr;
            return oaRow;
        }

        /// <summary>
        /// Builds the 35-item row for a device with up to four piping ports: location in export
        /// coordinates, ids of elements connected to each port, catalogue text, per-port radius and
        /// offset length, the orientation basis, the layer id and the assembly code. Density,
        /// embodied energy and carbon are written as 0, and specific material and constituent code
        /// as empty strings.
        /// </summary>
        private object[] GetStrainerAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            // Assumes a point-located instance; the raw point is kept for port offsets, while
            // ptLocation is the transformed point written to the row.
            LocationPoint locPoint = curFitting.Location as LocationPoint;
            XYZ ptLocation = exInfo.m_tModelXForm.OfPoint(locPoint.Point);

            int iPump = 0;
            int iPort1 = 0;
            int iPort2 = 0;
            int iPort3 = 0;
            double dPort1radius = 0.0;
            double dPort2radius = 0.0;
            double dPort3radius = 0.0;
            double dPort4radius = 0.0;
            // Unused port offsets keep (1,0,0), so a missing port reports an offset length of 1
            // rather than 0.
            XYZ pt1 = new XYZ(1.0, 0.0, 0.0);
            XYZ pt2 = new XYZ(1.0, 0.0, 0.0);
            XYZ pt3 = new XYZ(1.0, 0.0, 0.0);
            XYZ pt4 = new XYZ(1.0, 0.0, 0.0);

            ConnectorSet cs = GetConnectors(curFitting);
            if (cs != null)
            {
                foreach (Connector cn in cs)
                {
                    if (cn.Domain == Domain.DomainPiping)
                    {
                        // Ports fill in connector order, and a zero radius marks a slot as free: a
                        // connector whose Radius is 0 leaves its slot open for the next one, and
                        // piping connectors past the fourth are ignored.
                        if (dPort1radius == 0)
                        {
                            // AllRefs is scanned for the connector actually joined to this one; if
                            // several match, the last owner id is kept, and 0 remains when nothing
                            // is connected.
                            foreach (Connector refCon in cn.AllRefs)
                            {
                                if (cn.IsConnectedTo(refCon))
                                    iPump = refCon.Owner.Id.IntegerValue;
                            }
                            dPort1radius = cn.Radius;
                            // Offset from the untransformed location point to the port, in feet;
                            // only its length reaches the row.
                            pt1 = cn.Origin - locPoint.Point;
                        }
                        else if (dPort2radius == 0)
                        {
                            foreach (Connector refCon in cn.AllRefs)
                            {
                                if (cn.IsConnectedTo(refCon))
                                    iPort1 = refCon.Owner.Id.IntegerValue;
                            }
                            dPort2radius = cn.Radius;
                            pt2 = cn.Origin - locPoint.Point;
                        }
                        else if (dPort3radius == 0)
                        {
                            foreach (Connector refCon in cn.AllRefs)
                            {
                                if (cn.IsConnectedTo(refCon))
                                    iPort2 = refCon.Owner.Id.IntegerValue;
                            }
                            dPort3radius = cn.Radius;
                            pt3 = cn.Origin - locPoint.Point;
                        }
                        else if (dPort4radius == 0)
                        {
                            foreach (Connector refCon in cn.AllRefs)
                            {
                                if (cn.IsConnectedTo(refCon))
                                    iPort3 = refCon.Owner.Id.IntegerValue;
                            }
                            dPort4radius = cn.Radius;
                            pt4 = cn.Origin - locPoint.Point;
                        }
                    }
                }
            }

            string sMf = "";
            // These parameters are read from the instance, whereas the outlet row reads
            // manufacturer and description from the type; a missing manufacturer becomes an empty
            // string.
            Parameter param = curFitting.LookupParameter("Manufacturer");
            Parameter param2 = curFitting.LookupParameter("Description");
            Parameter param3 = curFitting.LookupParameter("Assembly Code");
            sMf = param == null ? "" : param.AsString();

            string sMt = "";
            string sDescription = "";

            if (param2 != null)
                sDescription = param2.AsString();
            // Only an empty string triggers the family-name fallback.
            if (sDescription == "")
                sDescription = curFitting.Symbol.Family.Name;

            // Stores the name of the StructuralMaterialType enum value as the basic material.
            string sMaterial = curFitting.StructuralMaterialType.ToString();

            double dMassDensity = 0.0;
            double dEmbodEnergy = 0.0;
            double dEmbodCarbon = 0.0;

            // Composes the export transform with the instance transform, so the basis vectors give
            // the device's orientation in export coordinates.
            Transform tr = exInfo.m_tModelXForm.Multiply(curFitting.GetTransform());
            XYZ BasisX = tr.BasisX;
            XYZ BasisY = tr.BasisY;
            XYZ BasisZ = tr.BasisZ;

            string sCC = "";

            string sAssemblyCode = "";
            if (param3 != null)
                sAssemblyCode = param3.AsString();

            // Slot order: location (3), pump and three port element ids, element id, eight text
            // and quantity fields, four radii, four offset lengths, three basis vectors (9), layer
            // and assembly code, totalling exactly 35.
            object[] oaRow = new object[35];
            int iCtr = 0;
            oaRow[iCtr++] = ptLocation.X;
            oaRow[iCtr++] = ptLocation.Y;
            oaRow[iCtr++] = ptLocation.Z;
            oaRow[iCtr++] = iPump;
            oaRow[iCtr++] = iPort1;
            oaRow[iCtr++] = iPort2;
            oaRow[iCtr++] = iPort3;
            oaRow[iCtr++] = curFitting.Id.IntegerValue;
            oaRow[iCtr++] = sMt; // Specific material
            oaRow[iCtr++] = sMf; // Manufacturer
            oaRow[iCtr++] = sMaterial; // Basic material
            oaRow[iCtr++] = sDescription; // Product
            oaRow[iCtr++] = dMassDensity;
            oaRow[iCtr++] = dEmbodEnergy; // Embodied Energy in MJ
            oaRow[iCtr++] = dEmbodCarbon; // Embodied Carbon (X1000 kgCO2 / m)
            oaRow[iCtr++] = sCC; // Constituent code
            oaRow[iCtr++] = dPort1radius;
            oaRow[iCtr++] = dPort2radius;
            oaRow[iCtr++] = dPort3radius;
            oaRow[iCtr++] = dPort4radius;
            oaRow[iCtr++] = pt1.GetLength();
            oaRow[iCtr++] = pt2.GetLength();
            oaRow[iCtr++] = pt3.GetLength();
            oaRow[iCtr++] = pt4.GetLength();
            oaRow[iCtr++] = BasisX.X;
            oaRow[iCtr++] = BasisX.Y;
            oaRow[iCtr++] = BasisX.Z;
            oaRow[iCtr++] = BasisY.X;
            oaRow[iCtr++] = BasisY.Y;
            oaRow[iCtr++] = BasisY.Z;
            oaRow[iCtr++] = BasisZ.X;
            oaRow[iCtr++] = BasisZ.Y;
            oaRow[iCtr++] = BasisZ.Z;
            oaRow[iCtr++] = lLayerID; // Flow device layer
            oaRow[iCtr++] = sAssemblyCode;
            return oaRow;
        }

        /// <summary>
        /// Single-port variant of the strainer row with the same location, catalogue, basis, layer
        /// and assembly fields, but one port (connected element id, radius, offset length), a port
        /// angle written as 0, and no basic-material slot; the row has 26 items.
        /// </summary>
        private object[] GetFlowDeviceAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            LocationPoint locPoint = curFitting.Location as LocationPoint;
            XYZ ptLocation = exInfo.m_tModelXForm.OfPoint(locPoint.Point);

            int iPump = 0;
            double dPortradius = 0.0;
            XYZ pt1 = new XYZ(1.0, 0.0, 0.0);
            double dPortAngle = 0.0;

            ConnectorSet cs = GetConnectors(curFitting);
            if (cs != null)
            {
                foreach (Connector cn in cs)
                {
                    // Only the first piping connector with a non-zero radius is recorded; once
                    // dPortradius is set, later connectors are skipped.
                    if (cn.Domain == Domain.DomainPiping && dPortradius == 0)
                    {
                        foreach (Connector refCon in cn.AllRefs)
                        {
                            if (cn.IsConnectedTo(refCon))
                                iPump = refCon.Owner.Id.IntegerValue;
                        }
                        dPortradius = cn.Radius;
                        pt1 = cn.Origin - locPoint.Point;
                    }
                }
            }

            string sMf = "";
            Parameter param = curFitting.LookupParameter("Manufacturer");
            Parameter param2 = curFitting.LookupParameter("Description");
            Parameter param3 = curFitting.LookupParameter("Assembly Code");
            sMf = param == null ? "" : param.AsString();

            string sMt = "";
            string sDescription = "";

            if (param2 != null)
                sDescription = param2.AsString();
            if (sDescription == "")
                sDescription = curFitting.Symbol.Family.Name;

            curFitting.StructuralMaterialType.ToString();

            double dMassDensity = 0.0;
            double dEmbodEnergy = 0.0;
            double dEmbodCarbon = 0.0;

            Transform tr = exInfo.m_tModelXForm.Multiply(curFitting.GetTransform());
            XYZ xBasisZ = new XYZ(1, 0, 0);
            XYZ zBasis = tr.BasisX.CrossProduct(xBasisZ);

            XYZ BasisX = tr.BasisX;
            XYZ BasisY = tr.BasisY;
            XYZ BasisZ = tr.BasisZ;

            string sCC = "";

            string sAssemblyCode = "";
            if (param3 != null)
                sAssemblyCode = param3.AsString();

            // Slot order: location (3), connected id, element id, seven text and quantity fields,
            // radius, offset length, port angle, three basis vectors (9), layer and assembly code,
            // totalling 26.
            object[] oaRow = new object[26];
            int iCtr = 0;
            oaRow[iCtr++] = ptLocation.X;
            oaRow[iCtr++] = ptLocation.Y;
            oaRow[iCtr++] = ptLocation.Z;
            oaRow[iCtr++] = iPump;
            oaRow[iCtr++] = curFitting.Id.IntegerValue;
            oaRow[iCtr++] = sMt; // Specific material
            oaRow[iCtr++] = sMf; // Manufacturer
            oaRow[iCtr++] = sDescription; // Product
            oaRow[iCtr++] = dMassDensity;
            oaRow[iCtr++] = dEmbodEnergy; // Embodied Energy in MJ
            oaRow[iCtr++] = dEmbodCarbon; // Embodied Carbon (X1000 kgCO2 / m)
            oaRow[iCtr++] = sCC; // Constituent code
            oaRow[iCtr++] = dPortradius;
            oaRow[iCtr++] = pt1.GetLength();
            oaRow[iCtr++] = dPortAngle; // Pump Port Angle
            oaRow[iCtr++] = BasisX.X;
            oaRow[iCtr++] = BasisX.Y;
            oaRow[iCtr++] = BasisX.Z;
            oaRow[iCtr++] = BasisY.X;
            oaRow[iCtr++] = BasisY.Y;
            oaRow[iCtr++] = BasisY.Z;
            oaRow[iCtr++] = BasisZ.X;
            oaRow[iCtr++] = BasisZ.Y;
            oaRow[iCtr++] = BasisZ.Z;
            oaRow[iCtr++] = lLayerID; // Flow device layer
            oaRow[iCtr++] = sAssemblyCode;
            return oaRow;
        }

        #endregion

        /// <summary>
        /// Writes geometry for every document in DocumentsForProcessing inside one ODBC
        /// transaction, then pushes the buffered data sets through their adapters. Line and arc
        /// tables are built here; the triangle-detail, triangle and symbol-reference adapters and
        /// data sets come from the caller. Cancellation seen before the commit disposes the
        /// transaction without committing and returns.
        /// </summary>
        private void ExportGeometry(
            OdbcConnection Conn,
            Document baseDocument,
            List<ExportInfoContainer> DocumentsForProcessing,
            OdbcDataAdapter TriDetailDataAdapter,
            DataSet triDetailDataSet,
            OdbcDataAdapter TriDataAdapter,
            DataSet triDataSet,
            OdbcDataAdapter SymbolRefDataAdapter,
            DataSet symbolrefDataSet)
        {
            if (m_bCancelled)
            {
                return;
            }
            // This transaction is handed to the table builders, layer lookups and the triangle
            // exporter.
            OdbcTransaction trans = Conn.BeginTransaction();
            OdbcDataAdapter LineDataAdapter = new OdbcDataAdapter();
            DataSet lineDataSet = new DataSet();
            BuildLinesTable(LineDataAdapter, Conn, trans, lineDataSet);
            OdbcDataAdapter ArcDataAdapter = new OdbcDataAdapter();
            DataSet arcDataSet = new DataSet();
            BuildArcTable(ArcDataAdapter, Conn, trans, arcDataSet);

            // A single line row derived from the base document goes in first and is pushed at
            // once; m_iLineCount later feeds the write-rate estimate.
            DataRow dr = lineDataSet.Tables[0].NewRow();
            dr.ItemArray = GetLineAsRowItem(baseDocument);
            lineDataSet.Tables[0].Rows.Add(dr);
            m_iLineCount++;
            if (!m_bCancelled)
            {
                try
                {
                    m_odaCurrentAdaptor = LineDataAdapter;
                    // m_odaCurrentAdaptor records which adapter is writing; errors appear in an
                    // auto-closing message box unless the run was cancelled.
                    LineDataAdapter.Update(lineDataSet);
                }
                catch (Exception ex)
                {
                    if (!m_bCancelled)
                        AutoCloseMessageBox(ex.Message);
                }
            }
            else
            {
                // Cancelled before any element was exported: the transaction is disposed without a
                // commit.
                trans.Dispose();
                return;
            }

            // Make collectors for each document
            foreach (ExportInfoContainer curDocData in DocumentsForProcessing)
            {
                // If there's an active view
                if (curDocData.m_Document.ActiveView != null)
                {
                    // With an active view the collector is limited to elements visible in that
                    // view; otherwise every non-type element of the document is collected.
                    curDocData.m_filteredCollector = new FilteredElementCollector(curDocData.m_Document, curDocData.m_Document.ActiveView.Id).WhereElementIsNotElementType();
                }
                else
                {
                    curDocData.m_filteredCollector = new FilteredElementCollector(curDocData.m_Document).WhereElementIsNotElementType();
                }

                // Ids already in m_ProcessedIDs are excluded, so those elements are not exported
                // again.
                if (curDocData.m_ProcessedIDs.Count > 0)
                {
                    curDocData.m_filteredCollector.Excluding(curDocData.m_ProcessedIDs);
                }
            }

            // Do export for each document
            foreach (ExportInfoContainer curDocData in DocumentsForProcessing)
            {
                // The iterator is advanced by hand on every path, so each continue must be
                // preceded by MoveNext or the loop would not move on; cancellation is checked
                // before each element.
                for (FilteredElementIterator itor = curDocData.m_filteredCollector.GetElementIterator(); !itor.IsDone() && !m_bCancelled; )
                {
                    Element el = itor.Current;
                    // Check if element and element's category are valid and actually has a representation. If not, don't bother exporting it
                    if (el == null || el.Category == null)
                    {
                        itor.MoveNext();
                        // Skipped elements are removed from m_iTotal so the percentage is based
                        // only on elements that count; null elements and elements without a
                        // category are dropped here.
                        m_iTotal--;
                        continue;
                    }

                    // Check to make sure that the element's level is currently selected
                    if (el.LevelId != ElementId.InvalidElementId)
                    {
                        // A level id that resolves to no element yields a null name, which
                        // IsLevelExported receives as is; elements with no level skip this check.
                        Element lvlTemp = el.Document.GetElement(el.LevelId);
                        string sLvlTempName = lvlTemp == null ? null : lvlTemp.Name;
                        if (!IsLevelExported(sLvlTempName, null))
                        {
                            itor.MoveNext();
                            m_iTotal--;
                            continue;
                        }
                    }

                    m_iCur++;
                    // Example: 150 of 600 gives 25%. The percentage, category name and element id
                    // go to the status bar and the progress dialog.
                    m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100);
                    m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Exporting: " + el.Category.Name + ", ID: " + el.Id;
                    SetStatusText(m_revitHandle, m_sProgress);
                    UpdateProgressDialog();
                    
                    // Elements hidden in the base document's active view, and DWG import
                    // instances, are skipped after being counted, so they still advance the
                    // progress.
                    if (el == null || el.IsHidden(baseDocument.ActiveView) || (el.Category.Name.Contains(".dwg") && el is ImportInstance))
                    {
                        itor.MoveNext();
                        continue;
                    }

                    // Default layer, looked up with a null transaction; it is replaced below when
                    // the element has a level or a category.
                    long lLayerId = GetOrCreateLayer("Imported from Revit", Conn, null); // Default layer

                    // Layer names join level and category as "Level\Category", falling back to the
                    // category alone.
                    if (el.LevelId != ElementId.InvalidElementId)
                    {
                        if (el.Category != null)
                        {
                            lLayerId = GetOrCreateLayer(curDocData.m_Document.GetElement(el.LevelId).Name + "\\" + el.Category.Name, Conn, trans);
                        }
                    }
                    else if (el.Category != null)
                    {
                        lLayerId = GetOrCreateLayer(el.Category.Name, Conn, trans);
                    } 
                    else if (el.LevelId != ElementId.InvalidElementId)
                    {
                        lLayerId = GetOrCreateLayer(curDocData.m_Document.GetElement(el.LevelId).Name, Conn, trans);
                    }

                    // -1 means no color; a material found below replaces it.
                    long lColorId = -1;
                    if (el is Panel)
                    {
                        Panel curPanel = (Panel)el;
                        if (curPanel.PanelType != null)
                        {
                            Parameter param = curPanel.PanelType.LookupParameter("Material");
                            if (param != null)
                            {
                                ElementId matID = param.AsElementId();
                                Material mat = curDocData.m_Document.GetElement(matID) as Material;
                                if (mat != null)
                                {
                                    // Transparency is reduced to a flag: any value above 0 becomes
                                    // 1.
                                    byte btTransparency = (mat.Transparency > 0) ? (byte)1 : (byte)0;
                                    lColorId = GetOrCreateColor(mat.Color, btTransparency, Conn);
                                }
                            }
                        }
                    }
                    else
                    {
                        // We could exclude conduits here via a type check, but let's be more generic, i.e any
                        // "family instance type containing material" will get a color
                        Parameter param = el.LookupParameter("Material");
                        // When the element has no Material parameter, a family instance's type is
                        // tried, then its family.
                        if (param == null)
                        {
                            FamilyInstance fInstance = el as FamilyInstance;
                            if (fInstance != null)
                            {
                                GetMaterial(curDocData.m_Document, fInstance);
                                param = fInstance.Symbol.LookupParameter("Material");
                                if (param == null)
                                    param = fInstance.Symbol.Family.LookupParameter("Material");
                            }
                        }

                        if (param != null)
                        {
                            ElementId matID = param.AsElementId();
                            Material mat = curDocData.m_Document.GetElement(matID) as Material;
                            if (mat != null)
                            {
                                byte btTransparency = (mat.Transparency > 0) ? (byte)1 : (byte)0;
                                lColorId = GetOrCreateColor(mat.Color, btTransparency, Conn);
                            }
                        }
                    }

                    // Handle HostObject
                    HostObject hb = el as HostObject;
                    // For host objects such as walls or floors, a color from
                    // GetHostObjLayerMaterial overrides any material color found above and is
                    // stored as opaque.
                    if (hb != null)
                    {
                        Color hbColor = GetHostObjLayerMaterial(curDocData.m_Document, hb);
                        if (hbColor != null)
                        {
                            lColorId = GetOrCreateColor(hbColor, 0, Conn);
                        }
                    }

                    // Try to export
                    try
                    {
                        // Geometry goes into the data sets passed by reference; any exception is
                        // swallowed, so a failing element does not stop the export.
                        ExportInstanceTriangles(el, curDocData, Conn, lColorId, lLayerId, trans, ref triDetailDataSet, ref triDataSet, ref symbolrefDataSet, ref lineDataSet, ref arcDataSet, DocumentsForProcessing);
                    }
                    catch (Exception e)
                    {
                    }

                    itor.MoveNext();
                }

                // Cancellation during a document's elements disposes the transaction without
                // committing and leaves.
                if (m_bCancelled)
                {
                    trans.Dispose();
                    return;
                }

                // The collector is released once its document has been walked.
                curDocData.m_filteredCollector.Dispose();
            }

            m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100);
            m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Committing Geometry \n(This can be time consuming)";
            SetStatusText(m_revitHandle, m_sProgress);
            UpdateProgressDialog();
            // Committing ends the element phase; the buffered data sets are written after this.
            trans.Commit();
            trans.Dispose();
            // Non-geometry
            if (!m_bCancelled)
            {
                // m_iTime is reset here and read below as elapsed seconds while the line, arc and
                // triangle-detail sets are written; the timer's interval is one second.
                m_iTime = 0;
                m_tNonGeomExportTime = new System.Timers.Timer(1000); // Every 1000ms or 1second
                m_tNonGeomExportTime.Elapsed += new ElapsedEventHandler(tNonGeomExportTime_Elapsed);
                m_tNonGeomExportTime.Start();
                try
                {
                    m_odaCurrentAdaptor = LineDataAdapter;
                    // This second update sends the lines added during the element loop; the
                    // leading row was accepted by the first update and is not sent again.
                    LineDataAdapter.Update(lineDataSet);
                    if (m_bCancelled)
                    {
                        return;
                    }
                    m_odaCurrentAdaptor = ArcDataAdapter;
                    ArcDataAdapter.Update(arcDataSet);
                    if (m_bCancelled)
                    {
                        return;
                    }
                    m_odaCurrentAdaptor = TriDetailDataAdapter;
                    TriDetailDataAdapter.Update(triDetailDataSet);
                }
                catch (Exception ex)
                {
                    if (!m_bCancelled)
                        AutoCloseMessageBox(ex.Message);
                }

                if (m_bCancelled)
                {
                    return;
                }
                m_tNonGeomExportTime.Stop();
                // Clamped to 1 so the rate division cannot be by zero.
                if (m_iTime < 1)
                {
                    m_iTime = 1;
                }
                // Measured rows per second with a floor of 500. Example: 1,200 lines, 300 arcs and
                // 4,500 detail rows in 3 s give 2,000 rows/s; 50 rows in 1 s is raised to 500.
                long lRate = (m_iLineCount + m_iArcCount + m_iTriDetCount) / m_iTime;
                if (lRate < 500)
                {
                    lRate = 500; // min of 500 rows per second
                }
                // Estimated seconds for the triangle and solid rows, padded by 30%. Example:
                // 40,000 rows at 2,000 rows/s give 1.3 × 40,000 / 2,000 = 26 s, reported below as
                // 0 min 26 s.
                m_iTimeLeft = (int)((1.3 * (m_iTriCount + m_iSolidCount)) / lRate);
                if (progressDialog != null)
                    progressDialog.m_iEstTime = m_iTimeLeft;
                // do an initial write
                UpdateTimeLeft(m_iTimeLeft / 60, m_iTimeLeft % 60);

                // Triangle rows are written first, then symbol references; cancellation between
                // them returns without writing the second set.
                try
                {
                    m_odaCurrentAdaptor = TriDataAdapter;
                    TriDataAdapter.Update(triDataSet);
                    if (m_bCancelled)
                    {
                        return;
                    }
                    m_odaCurrentAdaptor = SymbolRefDataAdapter;
                    SymbolRefDataAdapter.Update(symbolrefDataSet);
                }
                catch (Exception ex)
                {
                    if (!m_bCancelled)
                        AutoCloseMessageBox(ex.Message);
                }
            }
        }


        /// <summary>
        /// Picks a status message from the estimate, then starts a one-second threading timer that
        /// calls timer_Tick. Brackets: under 1 min (including any negative value) gives "Under a
        /// minute"; 1:00 to 1:29 gives "About a minute"; 1:30 to 1:59 gives "About 2 minutes"; 2
        /// min or more gives "around N minutes".
        /// </summary>
        private void UpdateTimeLeft(int iEstMinutes, int iEstSeconds)
        {
            if (iEstMinutes < 1)
            {
                m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100);
                m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Committing Geometry \n(Under a minute remaining)";
                SetStatusText(m_revitHandle, m_sProgress);
                UpdateProgressDialog();
            }
            else if (iEstMinutes == 1 && iEstSeconds < 30)
            {
                m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100);
                m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Committing Geometry \n(About a minute remaining)";
                SetStatusText(m_revitHandle, m_sProgress);
                UpdateProgressDialog();
            }
            else if (iEstMinutes == 1 && iEstSeconds >= 30)
            {
                m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100);
                m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Committing Geometry \n(About 2 minutes remaining)";
                SetStatusText(m_revitHandle, m_sProgress);
                UpdateProgressDialog();
            }
            else if (iEstMinutes > 1)
            {
                m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100);
                m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Committing Geometry \n(This will take around " + iEstMinutes + " minutes)";
                SetStatusText(m_revitHandle, m_sProgress);
                UpdateProgressDialog();
            }

            // Start a thread to handle timing.
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            TimerCallback tcb = this.timer_Tick;
            // Due time 0 and period 1000 ms, so timer_Tick runs at once and then every second with
            // autoEvent as its state; each call replaces the reference held in m_threadTimer.
            m_threadTimer = new System.Threading.Timer(tcb, autoEvent, 0, 1000);
        }

    }
    #endregion
}

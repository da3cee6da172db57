/*
 * Reads sprinkler rows from an ODBC query and rebuilds each one in the Revit document as a family
 * instance placed at the row's location plus a caller-supplied origin offset. The solid fill
 * region type and the non-template drafting, floor and ceiling plan views are looked up once,
 * before the row loop, and reused for every row. Each row runs in its own subtransaction: set the
 * type parameters, place the instance, rotate it, optionally connect it to a pipe already created,
 * record it in the shared source-to-Revit id map, and optionally draw a plan symbol. Progress text
 * and the shared cancel flag are checked for each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Odbc;

using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using System.Globalization;
namespace BranoRo
{
    public partial class CreatePipes : IExternalCommand
    {
        /// <summary>
        /// Returns -1 when the import was cancelled before starting. Otherwise returns the number
        /// of sprinkler instances created, which may be fewer than the rows read. Because
        /// SubTransaction needs an enclosing transaction, the caller must already have a
        /// Transaction started on m_pDoc.
        /// </summary>
        private long CreateSprinklers(OdbcCommand odbcCommandSprinklers, XYZ xyzOriginOffset)
        {
            // Counts only rows that reached NewFamilyInstance. Rows skipped for a null FamilyName
            // or a missing "Standard" symbol do not count.
            long ret = 0;

            // The cancel flag is shared with the rest of the import, so an earlier stage may
            // already have set it.
            if(m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            // The reader is closed at the end of the method, after the loop ends either by running
            // out of rows or by cancellation.
            OdbcDataReader pReader = odbcCommandSprinklers.ExecuteReader();

            m_sProgress = "Progress: Starting Sprinklers";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            // Every filled region drawn for a symbol uses this type. The document must contain a
            // FilledRegionType named exactly "Solid Black"; First throws otherwise, before any row
            // is read.
            FilledRegionType pFilledSolidRegion = new FilteredElementCollector(m_pDoc)
                                                                .OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                                                                .Where(pattern => pattern.Name.Equals("Solid Black")).First();

            // The candidate views are gathered once here rather than per row. Each row later
            // checks which of them actually show its instance.
            FilteredElementCollector viewCollector = new FilteredElementCollector(m_pDoc);
            viewCollector.WherePasses(new ElementClassFilter(typeof(View)));
            List<Autodesk.Revit.DB.View> pPlanViews = new List<Autodesk.Revit.DB.View>();
            foreach (Element elem in viewCollector)
            {
                if (elem is Autodesk.Revit.DB.View)
                {
                    Autodesk.Revit.DB.View myView = elem as Autodesk.Revit.DB.View;
                    if (!myView.IsTemplate)
                    {
                        // Templates are excluded above, and only these three view types can
                        // receive the sprinkler detail symbol.
                        if (myView.ViewType == ViewType.DraftingView || myView.ViewType == ViewType.FloorPlan || myView.ViewType == ViewType.CeilingPlan)
                        {
                            pPlanViews.Add(myView);
                        }
                    }
                }
            }
            

            // Read is evaluated first, so when cancellation is noticed one more row has already
            // been consumed but is not processed.
            while (pReader.Read() && !m_pCreationConfig.bCancelled)
            {
                // A row with a null FamilyName is skipped entirely, with no progress update and no
                // subtransaction.
                if (!pReader.IsDBNull(pReader.GetOrdinal("FamilyName")))
                {
                    // Coordinates are shifted by the origin offset. For example, LocationX 10 with
                    // an offset X of 5 places the sprinkler at x = 15.
                    double tx = pReader.GetDouble(pReader.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                    double ty = pReader.GetDouble(pReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                    double tz = pReader.GetDouble(pReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
                    // Connect1 identifies the element this sprinkler attaches to. Only values
                    // greater than zero trigger the connector search below.
                    int iConnector1 = pReader.GetInt32(pReader.GetOrdinal("Connect1"));
                    // EltId is the source database id and becomes the key for both m_DetSheetLocs
                    // and m_lConnectedEltIds.
                    long iSourceEltId = pReader.GetInt32(pReader.GetOrdinal("EltId"));

                    string sTypeName = pReader.GetString(pReader.GetOrdinal("Type"));
                    string sManufName = pReader.GetString(pReader.GetOrdinal("Manuf"));
                    string sFinish = pReader.GetString(pReader.GetOrdinal("Finish"));
                    string sDescription = pReader.GetString(pReader.GetOrdinal("Description"));
                    string sSize = pReader.GetString(pReader.GetOrdinal("Size"));
                    string sSymbolFamily = pReader.GetString(pReader.GetOrdinal("FamilyName"));
                    string sFamilyTypeName = pReader.GetString(pReader.GetOrdinal("FamilyTypeName"));
                    // Worked example: a stored TotalLength of 10.0 becomes 8.75 before it is
                    // written to the family.
                    double TotalLength = pReader.GetDouble(pReader.GetOrdinal("TotalLength")) - 1.25;//The family includes an extra 0.5 at the base, and 0.75 at the top that shouldn't be included since the sprinkler actually hangs lower than the pipe that they branch off of
                    double dRadius = pReader.GetDouble(pReader.GetOrdinal("Radius"));
                    double dSymRadius = pReader.GetDouble(pReader.GetOrdinal("SymRadius"));
                    double dRotationX = pReader.GetDouble(pReader.GetOrdinal("RotationX"));
                    double dRotationY = pReader.GetDouble(pReader.GetOrdinal("RotationY"));
                    double dRotationZ = pReader.GetDouble(pReader.GetOrdinal("RotationZ"));
                    string sSINNumber = pReader.GetString(pReader.GetOrdinal("SINNumber"));
                    string sPartNumber = pReader.GetString(pReader.GetOrdinal("PartNo"));
                    long iNodeID = pReader.GetInt32(pReader.GetOrdinal("NodeID"));
                    double dKFactor = pReader.GetDouble(pReader.GetOrdinal("KFactor"));
                    // Cost is always written as 0, because no column supplies it.
                    double dCost = 0;

                    // These defaults apply when the database predates the version cutoff below,
                    // since the matching columns are only read at or after that cutoff.
                    double dOrifice  = 0.500;
                    double dTempRating  = 135;
                    string dResponse = "Standard";
                    string dCoverage = "Standard";
                    string dPressureClass = "Standard";

                    // m_pDateVersion decides which columns the query result is expected to
                    // contain. Reading these columns from an older result would fail on
                    // GetOrdinal.
                    if (m_pDateVersion >= new DateTime(2013, 5, 6, 3, 00, 53))
                    {
                        dOrifice = pReader.GetDouble(pReader.GetOrdinal("OrificeSize"));
                        dTempRating = pReader.GetDouble(pReader.GetOrdinal("TempRating"));
                        dResponse = pReader.GetString(pReader.GetOrdinal("Response"));
                        dCoverage = pReader.GetString(pReader.GetOrdinal("Coverage"));
                        dPressureClass = pReader.GetString(pReader.GetOrdinal("PressureClass"));
                    }
                    // The centre-line dot is the base shape for older databases. The family-name
                    // checks below add to it with a bitwise OR.
                    SHAPE_MASK eRevitSymbol = SHAPE_MASK.SM_CenterLine;
                    
                    // Newer databases store the full shape mask in the Symbol column, which
                    // replaces the default outright instead of adding to it.
                    if (m_pDateVersion >= new DateTime(2015, 5, 28, 14, 27, 24))
                    {
                        eRevitSymbol = (SHAPE_MASK)pReader.GetInt32(pReader.GetOrdinal("Symbol"));
                    }
                    else if (sSymbolFamily.Contains("Upright"))
                    {
                        eRevitSymbol |= SHAPE_MASK.SM_InnerCircle;
                    }
                    else if (sSymbolFamily.Contains("Pendant"))
                    {
                        eRevitSymbol |= SHAPE_MASK.SM_FilledInnerCircle;
                    }
                    

                    // Progress is a percentage of m_iTotal. For example, the 3rd of 12 rows gives
                    // 25, displayed as "25%".
                    m_iCurrent++;
                    m_iProgress = ((float)m_iCurrent / (float)m_iTotal) * 100.0f;
                    m_sProgress = "Progress: " + (m_iProgress).ToString("##.##", CultureInfo.InvariantCulture) + "%   Importing: Sprinkler, ID: " + iSourceEltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();                                     
                    
                    XYZ pStart = new XYZ(tx, ty, tz);

                    // Each row gets its own subtransaction, so its parameter edits, placement,
                    // connection and detail symbol are committed together.
                    using (SubTransaction pSubT = new SubTransaction(m_pDoc))
                    {
                        pSubT.Start();

                        // The "Standard" type of the family is used only to place the instance.
                        // The row's own type is assigned to it right after creation.
                        FamilySymbol familySymbol = GetFamilySymbolAndType(sSymbolFamily, "Standard", m_pDoc);
                        // If the family or its "Standard" type is not found, the row is skipped,
                        // but the empty subtransaction is still committed.
                        if(familySymbol != null)
                        {
                            // This is the type the instance will finally use. Values written to it
                            // are type parameters, so every instance of this type shows the values
                            // from the last row that wrote them.
                            FamilySymbol pTypeSource = GetFamilySymbolAndType(sSymbolFamily, sFamilyTypeName, m_pDoc);
                            // SprTotalLen is set on the type here and again on the instance
                            // further down.
                            SetParameterValueString(pTypeSource, "SprTotalLen", TotalLength);
                            SetParameterValueString(pTypeSource, "Radius", dRadius);
                            // The null-conditional calls skip parameters the family does not
                            // define, matching the explicit null checks that follow.
                            pTypeSource.LookupParameter("Type")?.Set(sTypeName);
                            pTypeSource.LookupParameter("Size")?.Set(sSize);
                            pTypeSource.LookupParameter("Manufacturer")?.Set(sManufName);
                            pTypeSource.LookupParameter("Description")?.Set(sDescription);
                            Parameter urlParm = pTypeSource.LookupParameter("URL");
                            Parameter costParm = pTypeSource.LookupParameter("Cost");
                            Parameter orificeParm = pTypeSource.LookupParameter("Orifice");
                            Parameter tempRateParm = pTypeSource.LookupParameter("Temperature Rating");
                            Parameter responseParm = pTypeSource.LookupParameter("Response");
                            Parameter coverageParm = pTypeSource.LookupParameter("Coverage");
                            Parameter pressClassParm = pTypeSource.LookupParameter("Pressure Class");
                            Parameter lossMethodParm = pTypeSource.LookupParameter("Loss Method");
                            Parameter kFactorParm = pTypeSource.LookupParameter("K-Factor");
                            Parameter DetSheetLocParm = pTypeSource.LookupParameter("Detail Sheet Location");
                            // The URL comes from the shared contract information, not from the
                            // row.
                            if (urlParm != null)
                            {
                                urlParm.Set(m_pContractInfo.sUrl);
                            }
                            if (costParm != null)
                            {
                                costParm.Set(dCost);
                            }
                            // The orifice value from the row is written through the helper to
                            // "Orifice Size". The separate "Orifice" parameter is then set to 0.
                            SetParameterValueString(pTypeSource, "Orifice Size", dOrifice);
                            if (orificeParm != null)
                            {


                                orificeParm.Set(0);
                            }
                            if (tempRateParm != null)
                            {
                                // SetValueString parses the text in the document's display units,
                                // so 155 is passed as "155°F". The invariant culture keeps the
                                // decimal point a period.
                                tempRateParm.SetValueString(dTempRating.ToString(CultureInfo.InvariantCulture) + "\u00B0F");
                            }
                            if (responseParm != null)
                            {
                                // Response, Coverage and Pressure Class become 0 for the text
                                // "Standard" and 1 for any other text. For example, "Quick" gives
                                // 1.
                                if (dResponse.Equals("Standard"))
                                {
                                    responseParm.Set(0);
                                }
                                else
                                {
                                    responseParm.Set(1);
                                }
                            }
                            if (coverageParm != null)
                            {
                                if (dCoverage.Equals("Standard"))
                                {
                                    coverageParm.Set(0);
                                }
                                else
                                {
                                    coverageParm.Set(1);
                                }
                            }
                            if (pressClassParm != null)
                            {
                                if (dPressureClass.Equals("Standard"))
                                {
                                    pressClassParm.Set(0);
                                }
                                else
                                {
                                    pressClassParm.Set(1);
                                }
                            }
                            // Loss Method is always set to 1, whatever the row contains.
                            if (lossMethodParm != null)
                            {
                                lossMethodParm.Set(1);
                            }
                            if (kFactorParm != null)
                            {
                                kFactorParm.Set(dKFactor);
                            }
                            if(DetSheetLocParm != null)
                            {
                                // The detail sheet location is written only when m_DetSheetLocs
                                // holds an entry for this source id. Otherwise the type keeps its
                                // current value.
                                if(m_DetSheetLocs.ContainsKey(iSourceEltId))
                                {
                                    DetSheetLocParm.Set(m_DetSheetLocs[iSourceEltId]);
                                }
                            }

                            // The instance is created at pStart, the offset location, as a
                            // non-structural element.
                            FamilyInstance instance = m_pDoc.Create.NewFamilyInstance(pStart, familySymbol, StructuralType.NonStructural);
                            // Switching to the row's type after creation means the type parameters
                            // set above take effect on this instance.
                            instance.Symbol = pTypeSource;
                            // The count rises as soon as the instance exists, even if a later step
                            // in this row throws.
                            ret++;

                            // The first two fixed rotations, +90° about X and then -90° about Z
                            // through pStart, reorient the family into the importer's axis
                            // convention. The row's rotations are then applied in the order Z, Y,
                            // X. Rotations do not commute, so changing this order changes the
                            // final orientation.
                            instance.Location.Rotate(Line.CreateBound(pStart, pStart + new XYZ(1.0, 0.0, 0.0)), Math.PI / 2.0);
                            instance.Location.Rotate(Line.CreateBound(pStart, pStart + new XYZ(0.0, 0.0, 1.0)), -Math.PI / 2.0);
                            instance.Location.Rotate(Line.CreateBound(pStart, pStart + new XYZ(0.0, 0.0, 1.0)), dRotationZ);
                            instance.Location.Rotate(Line.CreateBound(pStart, pStart + new XYZ(0.0, 1.0, 0.0)), dRotationY);
                            instance.Location.Rotate(Line.CreateBound(pStart, pStart + new XYZ(1.0, 0.0, 0.0)), dRotationX);

                            // Connect to the pipe the sprinkler meets
                            Connector pConnectedTo = iConnector1 > 0 ? GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnector1, pStart) : null;
                            // pConnectedTo is looked up whenever Connect1 > 0, but connecting
                            // happens only when connections are enabled and a connector was found.
                            if (m_pCreationConfig.bConnectElts && pConnectedTo != null)
                            {
                                foreach (Connector c in GetConnectors(instance))
                                {
                                    // A connector qualifies when its direction opposes the pipe
                                    // connector's direction within the pipe settings' angle
                                    // tolerance. In strict mode it must also share the same origin
                                    // within FUZZYZERO.
                                    if ((!m_pCreationConfig.bStrictConn || c.Origin.IsAlmostEqualTo(pConnectedTo.Origin, FUZZYZERO)) &&
                                        (pConnectedTo.CoordinateSystem.BasisZ * -1).AngleTo(c.CoordinateSystem.BasisZ) < Autodesk.Revit.DB.Plumbing.PipeSettings.GetPipeSettings(m_pDoc).ConnectorTolerance)
                                    {
                                        c.ConnectTo(pConnectedTo);
                                        // Only the first qualifying connector is connected. The
                                        // remaining connectors of the instance are left free.
                                        break;
                                    }
                                }
                            }
                            // SprTotalLen is written to the instance as well, so a family that
                            // defines it as an instance parameter also gets the value.
                            SetParameterValueString(instance, "SprTotalLen", TotalLength);

                            // SIN No, Node ID and Part No are instance values, so they differ per
                            // sprinkler even when several sprinklers share a type.
                            Parameter pSINParam = instance.LookupParameter("SIN No");
                            Parameter pNodeParam = instance.LookupParameter("Node ID");
                            Parameter pPartNoParam = instance.LookupParameter("Part No");
                            if (pSINParam != null)
                            {
                                pSINParam.Set(sSINNumber);
                            }
                            if (pNodeParam != null)
                            {
                                pNodeParam.Set(iNodeID);
                            }
                            if (pPartNoParam != null)
                            {
                                pPartNoParam.Set(sPartNumber);
                            }
                            // Contractor fields from the shared contract information are stamped
                            // onto every created sprinkler.
                            m_pContractInfo.SetContractorInfo(ref instance);                            
                            // The map links source ids to Revit ids so later elements can find
                            // this sprinkler to connect to. When the same source id appears twice,
                            // the first Revit id is kept.
                            if (!m_lConnectedEltIds.ContainsKey(iSourceEltId))
                            {
                                m_lConnectedEltIds.Add(iSourceEltId, instance.Id.IntegerValue);
                            }

                            //SPRINKLER SYMBOLS
                            if (m_pCreationConfig.bImportSprinkSymbols)
                            {
                                Autodesk.Revit.ApplicationServices.Application pApp = m_pDoc.Application;

                                //CREATE NEW SPRINKLER DETAIL SYMBOL Part 1/2
                                List<Curve> pSingleCurveConnectors = new List<Curve>();
                                // Open outlines collect in pSingleCurveConnectors and become
                                // detail lines. Closed loops collect in pCurveLoopConnectors and
                                // become solid filled regions.
                                List<CurveLoop> pCurveLoopConnectors = new List<CurveLoop>();

                                //LETS SET SOME DIMENSIONS.
                                double dTriangleWidth = Math.Sin(60.0 * Math.PI / 180.0);
                                // With sin 60° ≈ 0.866 and cos 60° = 0.5, a point at radius r and
                                // -30° lies at (0.866r, -0.5r). dLeftEx ≈ 0.707 places points on
                                // the 45° diagonals.
                                double dTriangleHeight = Math.Cos(60.0 * Math.PI / 180.0);
                                double dLeftEx = Math.Sin(45.0 * Math.PI / 180.0);
                                XYZ xyzSprinklerCenter = pStart;

                                // Point indices: 0–3 are top, right, bottom and left at radius
                                // 0.5. 4–7 are the corners of a 1×1 square. 8, 9, 11 and 13 are
                                // top, right, bottom and left at radius 0.35, and 10 and 12 are
                                // the lower corners of the inner triangle. 14 and 17 are the lower
                                // corners of the outer triangle. 15, 16, 18 and 19 sit on the
                                // diagonals at radius 0.5. 20–23 form a 0.05-radius dot. All
                                // points lie in the horizontal plane through pStart.
                                XYZ[] xyzPoints = new XYZ[]
                                { 
                                    xyzSprinklerCenter + new XYZ(0.0 , 0.5, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.5, 0.0, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.0, -0.5, 0.0),
                                    xyzSprinklerCenter + new XYZ(-0.5, 0.0, 0.0),
                                    xyzSprinklerCenter + new XYZ(-0.5, 0.5, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.5, 0.5, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.5, -0.5, 0.0),
                                    xyzSprinklerCenter + new XYZ(-0.5, -0.5, 0.0),

                                    xyzSprinklerCenter + new XYZ(0.0, 0.35, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.35, 0.0, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.35 * dTriangleWidth , -0.35 * dTriangleHeight, 0),
                                    xyzSprinklerCenter + new XYZ(0.0 , -0.35, 0.0),
                                    xyzSprinklerCenter + new XYZ( -0.35 * dTriangleWidth , -0.35 * dTriangleHeight, 0),
                                    xyzSprinklerCenter + new XYZ(-0.35, 0.0, 0.0),

                                    xyzSprinklerCenter + new XYZ(0.5 * dTriangleWidth, -0.5 * dTriangleHeight, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.5 * dLeftEx , -0.5 * dLeftEx, 0.0),
                                    xyzSprinklerCenter + new XYZ(-0.5 * dLeftEx , -0.5 * dLeftEx, 0.0),
                                    xyzSprinklerCenter + new XYZ(-0.5 * dTriangleWidth , -0.5 * dTriangleHeight, 0.0),
                                    xyzSprinklerCenter + new XYZ(-0.5 * dLeftEx , 0.5 * dLeftEx, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.5 * dLeftEx , 0.5 * dLeftEx, 0.0),

                                    xyzSprinklerCenter + new XYZ(0.05 , 0.0, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.0, 0.05, 0.0),
                                    xyzSprinklerCenter + new XYZ(-0.05 , 0.0, 0.0),
                                    xyzSprinklerCenter + new XYZ(0.0, -0.05, 0.0)                                    

                                };


                                // Flags are tested independently, so a mask with several bits
                                // stacks several shapes on one sprinkler.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_CenterLine))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    // Arc.Create takes two ends and a point on the arc. The two
                                    // halves, through 21 (top) and 23 (bottom), close the small
                                    // dot into a loop that can be filled.
                                    Arc pArc = Arc.Create(xyzPoints[20], xyzPoints[22], xyzPoints[21]);
                                    pNewCurveLoop.Append(pArc);
                                    pArc = Arc.Create(xyzPoints[22], xyzPoints[20], xyzPoints[23]);
                                    pNewCurveLoop.Append(pArc);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }
                                // Full circle of radius 0.5. The lower half passes through point 2
                                // and the upper half through point 0, closing the loop.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_FilledCircle))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    Arc pArc = Arc.Create(xyzPoints[3], xyzPoints[1], xyzPoints[2]);
                                    pNewCurveLoop.Append(pArc);
                                    pArc = Arc.Create(xyzPoints[1], xyzPoints[3], xyzPoints[0]);
                                    pNewCurveLoop.Append(pArc);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }
                                // The inner circle is drawn as two separate arcs through 8 and 11,
                                // producing an outline with no fill.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_InnerCircle))
                                {
                                    Arc pArc = Arc.Create(xyzPoints[13], xyzPoints[9], xyzPoints[8]);
                                    pSingleCurveConnectors.Add(pArc);
                                    pArc = Arc.Create(xyzPoints[13], xyzPoints[9], xyzPoints[11]);
                                    pSingleCurveConnectors.Add(pArc);
                                }
                                // Same circle as above, but the arcs are joined head to tail into
                                // one closed loop, so it can be filled.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_FilledInnerCircle))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    Arc pArc = Arc.Create(xyzPoints[13], xyzPoints[9], xyzPoints[8]);
                                    pNewCurveLoop.Append(pArc);
                                    pArc = Arc.Create(xyzPoints[9], xyzPoints[13], xyzPoints[11]);
                                    pNewCurveLoop.Append(pArc);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }
                                // Triangle from the top point 0 to the lower corners 14 and 17.
                                // All three vertices lie on the radius-0.5 circle.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_Triangle))
                                {
                                    Line pLine = Line.CreateBound(xyzPoints[0], xyzPoints[14]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[14], xyzPoints[17]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[17], xyzPoints[0]);
                                    pSingleCurveConnectors.Add(pLine);
                                }
                                // The same triangle as one closed loop, filled solid.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_FilledTriangle))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    Line pLine = Line.CreateBound(xyzPoints[0], xyzPoints[14]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[14], xyzPoints[17]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[17], xyzPoints[0]);
                                    pNewCurveLoop.Append(pLine);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }
                                // Smaller triangle on the radius-0.35 circle, drawn as outline
                                // lines.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_InnerTriangle))
                                {
                                    Line pLine = Line.CreateBound(xyzPoints[8], xyzPoints[10]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[10], xyzPoints[12]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[12], xyzPoints[8]);
                                    pSingleCurveConnectors.Add(pLine);
                                }
                                // The inner triangle as a closed loop for filling.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_FilledInnerTriangle))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    Line pLine = Line.CreateBound(xyzPoints[8], xyzPoints[10]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[10], xyzPoints[12]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[12], xyzPoints[8]);
                                    pNewCurveLoop.Append(pLine);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }
                                // Diamond joining the four axis points at radius 0.5.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_Diamond))
                                {
                                    Line pLine = Line.CreateBound(xyzPoints[0], xyzPoints[1]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[1], xyzPoints[2]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[2], xyzPoints[3]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[3], xyzPoints[0]);
                                    pSingleCurveConnectors.Add(pLine);
                                }
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_FilledDiamond))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    Line pLine = Line.CreateBound(xyzPoints[0], xyzPoints[1]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[1], xyzPoints[2]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[2], xyzPoints[3]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[3], xyzPoints[0]);
                                    pNewCurveLoop.Append(pLine);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }
                                // Diamond on the radius-0.35 axis points.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_InnerDiamond))
                                {
                                    Line pLine = Line.CreateBound(xyzPoints[8], xyzPoints[9]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[9], xyzPoints[11]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[11], xyzPoints[13]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[13], xyzPoints[8]);
                                    pSingleCurveConnectors.Add(pLine);
                                }
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_FilledInnerDiamond))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    Line pLine = Line.CreateBound(xyzPoints[8], xyzPoints[9]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[9], xyzPoints[11]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[11], xyzPoints[13]);
                                    pNewCurveLoop.Append(pLine);
                                    pLine = Line.CreateBound(xyzPoints[13], xyzPoints[8]);
                                    pNewCurveLoop.Append(pLine);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }
                                // Two diagonals at radius 0.5, lower-left to upper-right and
                                // upper-left to lower-right, forming an X.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_Ex))
                                {
                                    Line pLine = Line.CreateBound(xyzPoints[16], xyzPoints[19]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[18], xyzPoints[15]);
                                    pSingleCurveConnectors.Add(pLine);
                                }
                                // Two filled wedges: one from the centre out to the right side
                                // between points 19 and 15, and one to the left side between 18
                                // and 16. Each arc passes through the axis point on its side.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_FilledEx))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    Line pLine = Line.CreateBound(xyzSprinklerCenter, xyzPoints[19]);
                                    pNewCurveLoop.Append(pLine);
                                    Arc pArc = Arc.Create(xyzPoints[19], xyzPoints[15], xyzPoints[1]);
                                    pNewCurveLoop.Append(pArc);
                                    pLine = Line.CreateBound(xyzPoints[15], xyzSprinklerCenter);
                                    pNewCurveLoop.Append(pLine);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                    pNewCurveLoop = new CurveLoop();
                                    pLine = Line.CreateBound(xyzSprinklerCenter, xyzPoints[18]);
                                    pNewCurveLoop.Append(pLine);
                                    pArc = Arc.Create(xyzPoints[18], xyzPoints[16], xyzPoints[3]);
                                    pNewCurveLoop.Append(pArc);
                                    pLine = Line.CreateBound(xyzPoints[16], xyzSprinklerCenter);
                                    pNewCurveLoop.Append(pLine);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }
                                // X drawn corner to corner across the 1×1 square, so it is longer
                                // than the regular X.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_BigEx))
                                {
                                    Line pLine = Line.CreateBound(xyzPoints[4], xyzPoints[6]);
                                    pSingleCurveConnectors.Add(pLine);
                                    pLine = Line.CreateBound(xyzPoints[7], xyzPoints[5]);
                                    pSingleCurveConnectors.Add(pLine);
                                }
                                // A single diagonal, the upper-left to lower-right stroke of the
                                // regular X.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_Slash))
                                {
                                    Line pLine = Line.CreateBound(xyzPoints[18], xyzPoints[15]);
                                    pSingleCurveConnectors.Add(pLine);
                                }
                                // A single corner-to-corner diagonal of the square.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_BigSlash))
                                {
                                    Line pLine = Line.CreateBound(xyzPoints[4], xyzPoints[6]);
                                    pSingleCurveConnectors.Add(pLine);
                                }
                                // The right half of the radius-0.5 disc: a straight edge from
                                // bottom to top, closed by an arc through the right point 1.
                                if (eRevitSymbol.HasFlag(SHAPE_MASK.SM_FilledHalfMoon))
                                {
                                    CurveLoop pNewCurveLoop = new CurveLoop();
                                    Line pLine = Line.CreateBound(xyzPoints[2], xyzPoints[0]);
                                    pNewCurveLoop.Append(pLine);
                                    Arc pArc = Arc.Create(xyzPoints[0], xyzPoints[2], xyzPoints[1]);
                                    pNewCurveLoop.Append(pArc);
                                    pCurveLoopConnectors.Add(pNewCurveLoop);
                                }

                                // The symbol is drawn separately in every collected view that
                                // shows the new instance, so one sprinkler can get several copies
                                // of its detail geometry.
                                foreach (Autodesk.Revit.DB.View pPlanView in pPlanViews)
                                {
                                    // The view-scoped collector returns only elements visible in
                                    // that view.
                                    FilteredElementCollector pViewCollector = new FilteredElementCollector(m_pDoc, pPlanView.Id);
                                    ElementClassFilter pInstanceFilter = new ElementClassFilter(typeof(FamilyInstance));
                                    pViewCollector.WherePasses(pInstanceFilter);
                                    try
                                    {
                                        // When the instance is not in the view, First throws. The
                                        // empty catch turns that into skipping this view, and it
                                        // also swallows failures from creating the curves or
                                        // regions.
                                        if (pViewCollector.Where(x => x.Id == instance.Id).First() != null)
                                        {
                                            foreach (Curve pCurve in pSingleCurveConnectors)
                                            {
                                                // Detail curves are view-specific, so each one
                                                // belongs only to pPlanView.
                                                m_pDoc.Create.NewDetailCurve(pPlanView, pCurve);
                                            }
                                            foreach (CurveLoop pNewCurveLoop in pCurveLoopConnectors)
                                            {
                                                List<CurveLoop> cl = new List<CurveLoop>();
                                                cl.Add(pNewCurveLoop);
                                                // Each loop becomes its own filled region, so
                                                // overlapping filled shapes stay separate elements.
                                                FilledRegion.Create(m_pDoc, pFilledSolidRegion.Id, pPlanView.Id, cl);
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        // The subtransaction is committed even when no instance was placed for the
                        // row.
                        pSubT.Commit();
                    }
                }
            }
            // The reader is closed on normal exit, including after cancellation stops the loop.
            pReader.Close();
            return ret;
        }
    }
}

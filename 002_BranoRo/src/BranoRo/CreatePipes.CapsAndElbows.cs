/*
 * Reads cap and elbow rows from ODBC commands and places each one as a Revit family instance
 * within the CreatePipes command. Each method walks its reader row by row until the rows run out
 * or bCancelled is set. It skips rows with no FamilyName, shifts each stored location by
 * xyzOriginOffset, and advances the shared m_iCurrent/m_iTotal progress shown through
 * SetStatusText and UpdateProgressDialog. Every row's work runs in its own SubTransaction, so an
 * enclosing Transaction must already be open. For each row, values go onto the family type, then
 * the instance is placed, rotated and given a material color. When bConnectElts is on, its
 * connectors are joined to those found through GetClosestConnectedConnector and the
 * m_lConnectedEltIds map, and the new element is then added to that map.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Globalization;
using System.Data.Odbc;


namespace BranoRo
{
    public partial class CreatePipes : IExternalCommand
    {

        /// <summary>
        /// Creates one cap instance per usable row of the reader built from odbcCommandCaps and
        /// returns how many were placed, or -1 without opening the reader if bCancelled is already
        /// set. A cancel seen during the loop stops further reads and still returns the count so
        /// far. For a row with a FamilyName every other column is read without a null check, so
        /// those columns must all hold values or the reader's getter throws.
        /// </summary>
        private long CreateCaps(OdbcCommand odbcCommandCaps, XYZ xyzOriginOffset)
        {
            long iCreated = 0;
            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            // Fetched once for the whole run; its ConnectorTolerance is compared below against the
            // radian angle returned by AngleTo.
            PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);

            // The reader stays open for the whole row loop and is closed after it.
            OdbcDataReader drCaps = odbcCommandCaps.ExecuteReader();

            // Shown before any row is read, so even an empty result reports that caps have
            // started.
            m_sProgress = "Progress: Starting Caps";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            // bCancelled is tested before each read, so a cancel takes effect between rows, never
            // partway through one.
            while (drCaps.Read() && (!m_pCreationConfig.bCancelled))
            {

                // A row without a FamilyName is skipped before m_iCurrent is incremented, so it
                // does not advance the progress count.
                if (!drCaps.IsDBNull(drCaps.GetOrdinal("FamilyName")))
                {
                    // Stored coordinates are shifted by xyzOriginOffset: a LocationX of 10.0 with
                    // an offset X of -2.5 places the cap at X 7.5.
                    double LocationX = drCaps.GetDouble(drCaps.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                    double LocationY = drCaps.GetDouble(drCaps.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                    double LocationZ = drCaps.GetDouble(drCaps.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
                    // Connect1 is the source id of the element this cap attaches to; a value of 0
                    // or less means no target is looked up.
                    long Connect1 = drCaps.GetInt32(drCaps.GetOrdinal("Connect1"));
                    long EltId = drCaps.GetInt32(drCaps.GetOrdinal("EltId"));
                    long ColorID = drCaps.GetInt32(drCaps.GetOrdinal("ColorID"));
                    String Type = drCaps.GetString(drCaps.GetOrdinal("Type"));
                    String Manuf = drCaps.GetString(drCaps.GetOrdinal("Manuf"));
                    String Finish = drCaps.GetString(drCaps.GetOrdinal("Finish"));
                    String Description = drCaps.GetString(drCaps.GetOrdinal("Description"));
                    String FamilyName = drCaps.GetString(drCaps.GetOrdinal("FamilyName"));
                    String FamilyTypeName = drCaps.GetString(drCaps.GetOrdinal("FamilyTypeName"));
                    String Size = drCaps.GetString(drCaps.GetOrdinal("Size"));
                    double RotationX = drCaps.GetDouble(drCaps.GetOrdinal("RotationX"));
                    double RotationY = drCaps.GetDouble(drCaps.GetOrdinal("RotationY"));
                    double RotationZ = drCaps.GetDouble(drCaps.GetOrdinal("RotationZ"));
                    double capLength = drCaps.GetDouble(drCaps.GetOrdinal("CapLength"));
                    double nominalRadius = drCaps.GetDouble(drCaps.GetOrdinal("NominalRadius"));
                    // Cost is always written as 0 to the type's Cost parameter when the family
                    // defines one.
                    double Cost = 0;

                    // UPDATE CURRENT

                    m_iCurrent++;

                    // The float casts keep the division fractional even when both counters are
                    // integers: 25 of 200 gives 12.5, shown as "12.5%" by the ##.## format, which
                    // also drops a leading zero, so 0.5 shows as ".5".
                    m_iProgress = ((float)m_iCurrent / (float)m_iTotal) * 100;
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) + "%   Importing: Cap, ID: " + EltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();


                    XYZ xyzLocation = new XYZ(LocationX, LocationY, LocationZ);

                    // Revit only allows a SubTransaction inside a started Transaction; committing
                    // it at the end of the row keeps that row's changes.
                    using (SubTransaction st = new SubTransaction(m_pDoc))
                    {
                        st.Start();


                        // The family's Standard type both gates the row and is the symbol the
                        // instance is created from; if it is not found nothing is placed, but the
                        // row has still counted toward progress and its subtransaction still
                        // commits.
                        FamilySymbol pMainCapFamilySymbol = GetFamilySymbolAndType(FamilyName, "Standard", m_pDoc);


                        if (pMainCapFamilySymbol != null)
                        {
                            // Used without a null check, so the family must contain FamilyTypeName
                            // whenever it contains Standard.
                            FamilySymbol pCapFamilySymbol = GetFamilySymbolAndType(FamilyName, FamilyTypeName, m_pDoc);


                            // These values go on the type, not the instance, so every cap sharing
                            // FamilyTypeName carries whatever the last row for that type wrote.
                            SetParameterValueString(pCapFamilySymbol, "Nominal Radius", nominalRadius);
                            SetParameterValueString(pCapFamilySymbol, "Cap Length", capLength);
                            // The ?. calls skip any of these parameters that the family does not
                            // define.
                            pCapFamilySymbol.LookupParameter("Type")?.Set(Type);
                            pCapFamilySymbol.LookupParameter("Manufacturer")?.Set(Manuf);
                            pCapFamilySymbol.LookupParameter("Size")?.Set(Size);

                            pCapFamilySymbol.LookupParameter("Description")?.Set(Description);

                            // Looked up first and written only when present, so families lacking
                            // any of them are still accepted.
                            Parameter param0 = pCapFamilySymbol.LookupParameter("URL");
                            Parameter param1 = pCapFamilySymbol.LookupParameter("Cost");
                            Parameter param2 = pCapFamilySymbol.LookupParameter("Loss Method");
                            Parameter param3 = pCapFamilySymbol.LookupParameter("Detail Sheet Location");


                            if (param0 != null)
                            {
                                param0.Set(m_pContractInfo.sUrl);
                            }

                            if (param1 != null)
                            {
                                param1.Set(Cost);
                            }

                            if (param2 != null)
                            {
                                // Loss Method is written as the integer 1 on every cap type that
                                // has it.
                                param2.Set(1);
                            }

                            // Detail sheet locations are optional per element and keyed by the
                            // source EltId, not by the Revit id.
                            if (param3 != null && m_DetSheetLocs.ContainsKey(EltId))
                            {
                                param3.Set(m_DetSheetLocs[EltId]);
                            }


                            Connector connectorConnectedto = null;
                            // The target is resolved before the cap exists; with Connect1 of 0 or
                            // below it stays null and the cap is placed unconnected.
                            if (Connect1 > 0)
                            {
                                connectorConnectedto = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, Connect1, xyzLocation);
                            }


                            // Placed at xyzLocation as a non-structural instance of the Standard
                            // type, then switched to the row's type; iCreated counts only rows
                            // that reach this point.
                            FamilyInstance pFamilyInstance = m_pDoc.Create.NewFamilyInstance(xyzLocation, pMainCapFamilySymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            pFamilyInstance.Symbol = pCapFamilySymbol;
                            iCreated++;
                            // If an Orientaion is specified it will rotate, for some reason it wont work if it is at the end I must do it right away

                            pFamilyInstance.Location.Rotate(Line.CreateBound(xyzLocation, xyzLocation + new XYZ(0, 0, 1)), RotationZ);
                            // Together with the Z rotation just above, the angles are applied Z,
                            // then Y, then X, in radians about axes through xyzLocation parallel
                            // to the world axes, so the point stays put; the order matters because
                            // turns about different axes do not commute.
                            pFamilyInstance.Location.Rotate(Line.CreateBound(xyzLocation, xyzLocation + new XYZ(0, 1, 0)), RotationY);
                            pFamilyInstance.Location.Rotate(Line.CreateBound(xyzLocation, xyzLocation + new XYZ(1, 0, 0)), RotationX);

                            m_pContractInfo.SetContractorInfo(ref pFamilyInstance);

                            ElementId MatColorId;
                            // An unmapped ColorID, or a family without the ColorMat instance
                            // parameter, leaves the material untouched; unlike the values above,
                            // this one is set on the instance.
                            if (m_ColorsMatMap.TryGetValue(ColorID, out MatColorId))
                            {
                                Parameter param4 = pFamilyInstance.LookupParameter("ColorMat");

                                if (param4 != null)
                                {
                                    param4.Set(MatColorId);
                                }
                            }


                            // Connectors

                            if (m_pCreationConfig.bConnectElts)
                            {
                                if (connectorConnectedto != null)
                                {
                                    // A cap is expected to expose one connector; the loop keeps
                                    // whichever connector is enumerated last, and an empty set
                                    // leaves it null so no connection is made.
                                    ConnectorSet set = GetConnectors(pFamilyInstance);
                                    Connector thisconnector = null;

                                    foreach (Connector c in set)
                                    {
                                        thisconnector = c;
                                    }

                                    // With bStrictConn on, the connector origins must also match
                                    // within FUZZYZERO; with it off, only the direction test below
                                    // decides.
                                    if (thisconnector != null && ((!m_pCreationConfig.bStrictConn) || (thisconnector.Origin.IsAlmostEqualTo(connectorConnectedto.Origin, FUZZYZERO))))
                                    {
                                        // Mating connectors point in opposite directions, so the
                                        // target's BasisZ is reversed first: a target facing +X
                                        // gives -X, a cap connector facing -X measures 0 and is
                                        // joined, while one facing +Y measures π/2 and stays
                                        // unconnected unless the tolerance exceeds that.
                                        double angle = (connectorConnectedto.CoordinateSystem.BasisZ * -1).AngleTo(thisconnector.CoordinateSystem.BasisZ);
                                        if (angle < pipeSettings.ConnectorTolerance)
                                        {
                                            thisconnector.ConnectTo(connectorConnectedto);
                                        }
                                    }
                                }
                            }

                            // It also doesnt return a id so we have to get it ourselves

                            if (!m_lConnectedEltIds.ContainsKey(EltId))
                            {
                                // Maps the source EltId to the new Revit id so that rows handled
                                // later whose Connect values name this cap can be resolved through
                                // the map; a repeated EltId keeps its first mapping.
                                m_lConnectedEltIds.Add(EltId, (long)pFamilyInstance.Id.IntegerValue);
                            }
                        }

                        // Commits this row's instance, type values and any connection before the
                        // next row opens its own SubTransaction.
                        st.Commit();
                    }
                }
            }

            // Reached both when the rows run out and after a cancel; iCreated excludes rows with
            // no FamilyName or no Standard type.
            drCaps.Close();

            return iCreated;
        }

        /// <summary>
        /// Places one elbow per usable row in the same row-by-row pattern as CreateCaps and returns
        /// the number placed, or -1 if bCancelled is already set. It differs from caps in several
        /// ways: FamilyTypeName and the rotation columns may be null, and leg lengths are extended
        /// by end prep depths. A fixed half turn precedes the row's rotations, the MEP45Elbow
        /// subcategory is recolored, and up to two targets are joined, each to at most one elbow
        /// end.
        /// </summary>
        private long CreateElbows(OdbcCommand odbcCommandElbows, XYZ xyzOriginOffset)
        {
            long iCreated = 0;

            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            OdbcDataReader drElbows = odbcCommandElbows.ExecuteReader();
            m_sProgress = "Progress: Starting Elbows";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            while (drElbows.Read() && (!m_pCreationConfig.bCancelled))
            {
                if (!drElbows.IsDBNull(drElbows.GetOrdinal("FamilyName")))
                {
                    double LocationX = drElbows.GetDouble(drElbows.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                    double LocationY = drElbows.GetDouble(drElbows.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                    double LocationZ = drElbows.GetDouble(drElbows.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
                    // Connect1 and Connect2 are the source ids of the elements at each end; a
                    // value of 0 or less means that end has no target.
                    long Connect1 = drElbows.GetInt32(drElbows.GetOrdinal("Connect1"));
                    long Connect2 = drElbows.GetInt32(drElbows.GetOrdinal("Connect2"));
                    long EltId = drElbows.GetInt32(drElbows.GetOrdinal("EltId"));
                    long ColorID = drElbows.GetInt32(drElbows.GetOrdinal("ColorID"));
                    String Type = drElbows.GetString(drElbows.GetOrdinal("Type"));
                    String Manuf = drElbows.GetString(drElbows.GetOrdinal("Manuf"));
                    String Finish = drElbows.GetString(drElbows.GetOrdinal("Finish"));
                    String Description = drElbows.GetString(drElbows.GetOrdinal("Description"));
                    // Angle is written unchanged to the type's Ang parameter when the family has
                    // one.
                    double Angle = drElbows.GetDouble(drElbows.GetOrdinal("Angle"));
                    String Size = drElbows.GetString(drElbows.GetOrdinal("Size"));
                    String FamilyName = "";
                    if (!drElbows.IsDBNull(drElbows.GetOrdinal("FamilyName")))
                    {
                        FamilyName = drElbows.GetString(drElbows.GetOrdinal("FamilyName"));
                    }
                    // A null FamilyTypeName leaves the default in place, and that value is still
                    // used for the type lookup below.
                    String FamilyTypeName = "";
                    if (!drElbows.IsDBNull(drElbows.GetOrdinal("FamilyTypeName")))
                    {
                        FamilyTypeName = drElbows.GetString(drElbows.GetOrdinal("FamilyTypeName"));
                    }
                    double RotationX = 0;
                    double RotationY = 0;
                    double RotationZ = 0;
                    // Only RotationX is tested for null; when it has a value, RotationY and
                    // RotationZ are read as well and must be non-null, and when it is null all
                    // three stay 0, so only the fixed half turn below applies.
                    if (!drElbows.IsDBNull(drElbows.GetOrdinal("RotationX")))
                    {
                        RotationX = drElbows.GetDouble(drElbows.GetOrdinal("RotationX"));
                        RotationY = drElbows.GetDouble(drElbows.GetOrdinal("RotationY"));
                        RotationZ = drElbows.GetDouble(drElbows.GetOrdinal("RotationZ"));
                    }
                    double nomRad1 = drElbows.GetDouble(drElbows.GetOrdinal("NomRad1"));
                    double nomRad2 = drElbows.GetDouble(drElbows.GetOrdinal("NomRad2"));
                    double lengthA = drElbows.GetDouble(drElbows.GetOrdinal("LengthA"));
                    double lengthB = drElbows.GetDouble(drElbows.GetOrdinal("LengthB"));

                    double endPrepDepth1 = drElbows.GetDouble(drElbows.GetOrdinal("EndPrepDepth1"));
                    double endPrepDepth2 = drElbows.GetDouble(drElbows.GetOrdinal("EndPrepDepth2"));
                    double endPrepRad1 = drElbows.GetDouble(drElbows.GetOrdinal("EndPrepRad1"));
                    double endPrepRad2 = drElbows.GetDouble(drElbows.GetOrdinal("EndPrepRad2"));

                    // Each leg length includes its end prep depth: a LengthA of 0.5 with an
                    // EndPrepDepth1 of 0.1 is written as 0.6, while the depth itself is also
                    // written separately further down.
                    lengthA += endPrepDepth1;
                    lengthB += endPrepDepth2;

                    double Cost = 0;


                    // UPDATE CURRENT

                    m_iCurrent++;

                    // Uses the same formula and the same m_iCurrent and m_iTotal as caps, so the
                    // percentage keeps rising across both methods.
                    m_iProgress = ((float)m_iCurrent / (float)m_iTotal) * 100;
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) + "%   Importing: Elbow, ID: " + EltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    using (SubTransaction st = new SubTransaction(m_pDoc))
                    {
                        XYZ xyzLocation = new XYZ(LocationX, LocationY, LocationZ);

                        st.Start();


                        // As for caps, the Standard type gates the row and is the placement
                        // symbol; without it nothing is placed, but the subtransaction still
                        // commits.
                        FamilySymbol pMainElbowFamilySymbol = GetFamilySymbolAndType(FamilyName, "Standard", m_pDoc);


                        if (pMainElbowFamilySymbol != null)
                        {
                            // Type-level values, so all elbows sharing FamilyTypeName carry the
                            // last written leg lengths, radii, angle and text.
                            FamilySymbol pElbowFamilySymbol = GetFamilySymbolAndType(FamilyName, FamilyTypeName, m_pDoc);

                            SetParameterValueString(pElbowFamilySymbol, "NomRad1", nomRad1);
                            SetParameterValueString(pElbowFamilySymbol, "NomRad2", nomRad2);
                            SetParameterValueString(pElbowFamilySymbol, "LengthB", lengthB);
                            SetParameterValueString(pElbowFamilySymbol, "LengthA", lengthA);

                            // Ang, URL and Cost are looked up here but written further down, and
                            // only if the family defines them.
                            Parameter param = pElbowFamilySymbol.LookupParameter("Ang");
                            Parameter param0 = pElbowFamilySymbol.LookupParameter("URL");
                            Parameter param1 = pElbowFamilySymbol.LookupParameter("Cost");

                            pElbowFamilySymbol.LookupParameter("Type")?.Set(Type);
                            pElbowFamilySymbol.LookupParameter("Size")?.Set(Size);
                            pElbowFamilySymbol.LookupParameter("Manufacturer")?.Set(Manuf);
                            pElbowFamilySymbol.LookupParameter("Description")?.Set(Description);

                            Parameter param2 = pElbowFamilySymbol.LookupParameter("Loss Method");
                            Parameter param3 = pElbowFamilySymbol.LookupParameter("Detail Sheet Location");

                            if (param != null)
                            {
                                param.Set(Angle);
                            }

                            if (param0 != null)
                            {
                                param0.Set(m_pContractInfo.sUrl);
                            }

                            if (param1 != null)
                            {
                                param1.Set(Cost);
                            }

                            if (param2 != null)
                            {
                                param2.Set(1);
                            }

                            // Written after LengthA and LengthB, which already include these
                            // depths.
                            SetParameterValueString(pElbowFamilySymbol, "EndPrepDepth1", endPrepDepth1);
                            SetParameterValueString(pElbowFamilySymbol, "EndPrepDepth2", endPrepDepth2);
                            SetParameterValueString(pElbowFamilySymbol, "EndPrepRad1", endPrepRad1);
                            SetParameterValueString(pElbowFamilySymbol, "EndPrepRad2", endPrepRad2);

                            if (param3 != null && m_DetSheetLocs.ContainsKey(EltId))
                            {
                                param3.Set(m_DetSheetLocs[EltId]);
                            }

                            FamilyInstance pFamilyInstance = null;


                            // Created from the Standard type, switched to the row's type, and
                            // counted in iCreated.
                            pFamilyInstance = m_pDoc.Create.NewFamilyInstance(xyzLocation, pMainElbowFamilySymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            pFamilyInstance.Symbol = pElbowFamilySymbol;
                            iCreated++;

                            // If an Orientaion is specified it will rotate, for some reason it wont work if it is at the end I must do it right away

                            m_pContractInfo.SetContractorInfo(ref pFamilyInstance);

                            // Unlike caps, every elbow first gets a fixed turn of -π radians, half
                            // a turn, about a Y-parallel axis through xyzLocation, and then the
                            // row's Z, Y and X turns in that order; with all three row angles at
                            // 0, the elbow ends half a turn about Y from its placed orientation.
                            pFamilyInstance.Location.Rotate(Line.CreateBound(xyzLocation, xyzLocation + new XYZ(0, 1, 0)), -1 * Math.PI + 0);
                            pFamilyInstance.Location.Rotate(Line.CreateBound(xyzLocation, xyzLocation + new XYZ(0, 0, 1)), RotationZ);
                            pFamilyInstance.Location.Rotate(Line.CreateBound(xyzLocation, xyzLocation + new XYZ(0, 1, 0)), RotationY);
                            pFamilyInstance.Location.Rotate(Line.CreateBound(xyzLocation, xyzLocation + new XYZ(1, 0, 0)), RotationX);



                            // Recorded before any connection is attempted; a repeated EltId keeps
                            // its first Revit id.
                            if (!m_lConnectedEltIds.ContainsKey(EltId))
                            {
                                m_lConnectedEltIds.Add(EltId, (long)pFamilyInstance.Id.IntegerValue);
                            }

                            // Materials

                            ElementId MatColorId;
                            // An unmapped ColorID, or a family without the ColorMat instance
                            // parameter, leaves the material as it is.
                            if (m_ColorsMatMap.TryGetValue(ColorID, out MatColorId))
                            {
                                Parameter param4 = pFamilyInstance.LookupParameter("ColorMat");

                                if (param4 != null)
                                {
                                    param4.Set(MatColorId);
                                }
                            }

                            // Set Graphcis Color of Elbows to Red.
                            var categoriesSettings = m_pDoc.Settings.Categories;

                            // Every category is scanned on each elbow row, and categories without
                            // subcategories are skipped. Any subcategory named MEP45Elbow gets its
                            // material's color set, which changes the shared material rather than
                            // only this elbow.
                            foreach (Category category in categoriesSettings)
                            {


                                if (category.SubCategories == null)
                                    continue;

                                foreach (Category subCategory in category.SubCategories)
                                {


                                    if (subCategory.Name == "MEP45Elbow")
                                    {
                                        subCategory.Material.Color = new Autodesk.Revit.DB.Color((byte)255, (byte)0, (byte)0);

                                    }

                                }


                            }


                            // Connectors
                            if (pFamilyInstance != null)
                            {

                                ConnectorSet set = GetConnectors(pFamilyInstance);
                                if (set == null)
                                {
                                    break;
                                }

                                // connector1 takes the first connector enumerated and connector2
                                // the last; with exactly two these are the two ends, and with only
                                // one connector connector2 stays null.
                                Connector connector1 = null;
                                Connector connector2 = null;

                                foreach (Connector c in set)
                                {
                                    if (connector1 == null)
                                    {
                                        connector1 = c;

                                    }
                                    else
                                    {
                                        connector2 = c;
                                    }
                                }


                                // Read per elbow for the ConnectorTolerance used by both ends
                                // below.
                                PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);

                                if (m_pCreationConfig.bConnectElts)
                                {

                                    Connector connectorConnectedto2 = null;
                                    Connector connectorConnectedto1 = null;
                                    // Both targets are resolved from the same point, the elbow's
                                    // xyzLocation.
                                    if (Connect1 > 0)
                                    {
                                        connectorConnectedto1 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, Connect1, xyzLocation);
                                    }
                                    if (Connect2 > 0)
                                    {
                                        connectorConnectedto2 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, Connect2, xyzLocation);
                                    }

                                    bool connectorNotFound = false;
                                    // Reading both BasisZ values only checks that both connectors
                                    // exist: if either is null the access throws, the catch sets
                                    // connectorNotFound, and neither end is connected.
                                    try
                                    {
                                        XYZ o1 = connector1.CoordinateSystem.BasisZ;
                                        XYZ o2 = connector2.CoordinateSystem.BasisZ;
                                    }
                                    catch
                                    {
                                        connectorNotFound = true;
                                    }


                                    // connector1 is tried first. If it passes the origin test
                                    // (always passed when bStrictConn is off) and faces the target
                                    // within ConnectorTolerance, it is joined; if it fails either
                                    // test, connector2 gets the same two tests. So this target
                                    // joins at most one elbow end.
                                    if ((connectorConnectedto1 != null) && (!connectorNotFound))
                                    {

                                        // The reversed target direction is where a mating end must
                                        // point: for a target facing +Z, an elbow end facing -Z
                                        // measures 0 and one facing +X measures π/2.
                                        XYZ partOrientation = (connectorConnectedto1.CoordinateSystem.BasisZ * -1);
                                        double angle = partOrientation.AngleTo(connector1.CoordinateSystem.BasisZ);

                                        if ((!m_pCreationConfig.bStrictConn) || (connector1.Origin.IsAlmostEqualTo(connectorConnectedto1.Origin, FUZZYZERO)))
                                        {

                                            if (angle < pipeSettings.ConnectorTolerance)
                                            {
                                                connector1.ConnectTo(connectorConnectedto1);
                                            }
                                            else
                                            {
                                                angle = partOrientation.AngleTo(connector2.CoordinateSystem.BasisZ);
                                                if ((!m_pCreationConfig.bStrictConn) || (connector2.Origin.IsAlmostEqualTo(connectorConnectedto1.Origin, FUZZYZERO)))
                                                {
                                                    if (angle < pipeSettings.ConnectorTolerance)
                                                    {
                                                        connector2.ConnectTo(connectorConnectedto1);
                                                    }
                                                }

                                            }
                                        }
                                        else
                                        {
                                            angle = partOrientation.AngleTo(connector2.CoordinateSystem.BasisZ);

                                            if ((!m_pCreationConfig.bStrictConn) || (connector2.Origin.IsAlmostEqualTo(connectorConnectedto1.Origin, FUZZYZERO)))
                                            {

                                                if (angle < pipeSettings.ConnectorTolerance)
                                                {
                                                    connector2.ConnectTo(connectorConnectedto1);
                                                }

                                            }

                                        }

                                    }

                                    // The second target runs the same sequence, independently of
                                    // the first.
                                    if ((connectorConnectedto2 != null) && (!connectorNotFound))
                                    {

                                        XYZ partOrientation = (connectorConnectedto2.CoordinateSystem.BasisZ * -1);
                                        double angle = partOrientation.AngleTo(connector1.CoordinateSystem.BasisZ);

                                        if ((!m_pCreationConfig.bStrictConn) || (connector1.Origin.IsAlmostEqualTo(connectorConnectedto2.Origin, FUZZYZERO)))
                                        {

                                            if (angle < pipeSettings.ConnectorTolerance)
                                            {
                                                connector1.ConnectTo(connectorConnectedto2);
                                            }
                                            else
                                            {
                                                angle = partOrientation.AngleTo(connector2.CoordinateSystem.BasisZ);
                                                if ((!m_pCreationConfig.bStrictConn) || (connector2.Origin.IsAlmostEqualTo(connectorConnectedto2.Origin, FUZZYZERO)))
                                                {
                                                    if (angle < pipeSettings.ConnectorTolerance)
                                                    {
                                                        connector2.ConnectTo(connectorConnectedto2);
                                                    }
                                                }

                                            }
                                        }
                                        else
                                        {
                                            angle = partOrientation.AngleTo(connector2.CoordinateSystem.BasisZ);

                                            if ((!m_pCreationConfig.bStrictConn) || (connector2.Origin.IsAlmostEqualTo(connectorConnectedto2.Origin, FUZZYZERO)))
                                            {

                                                if (angle < pipeSettings.ConnectorTolerance)
                                                {
                                                    connector2.ConnectTo(connectorConnectedto2);
                                                }

                                            }

                                        }

                                    }
                                }
                            }
                        }

                        // Commits this elbow's instance, type values, subcategory color and any
                        // connections made.
                        st.Commit();
                    }
                }
            }
            // Reached when the rows run out or a cancel is seen; the count excludes rows with no
            // FamilyName or no Standard type.
            drElbows.Close();
            return iCreated;
        }

    }
}

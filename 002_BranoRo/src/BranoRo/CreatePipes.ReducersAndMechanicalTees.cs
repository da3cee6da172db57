/*
 * Reads fitting rows from three ODBC queries (reducers or adapters, mechanical tees and mechanical
 * crosses) and turns each row that names a family into a placed family instance. For each such row
 * it loads or reuses the family type, writes the row's sizes and catalogue text onto that type,
 * places and turns an instance at the row's location plus the origin offset, then tries to join
 * its free connectors to neighbours already placed. The passes share class state:
 * m_lConnectedEltIds maps the CAD program's ids to Revit ids and gains each new fitting,
 * m_iCurrent and m_iTotal feed one progress figure, and m_pCreationConfig carries the cancelling
 * and connection rules.
 */
#region Namespaces

using System;
using System.Data.Odbc;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Element = Autodesk.Revit.DB.Element;

#endregion

namespace BranoRo {
    public partial class CreatePipes : IExternalCommand {
        /// <summary>
        /// Returns how many rows with a family name were handled, counted whether or not an
        /// instance could be placed. It returns -1 when the import was cancelled before this pass
        /// began. A cancel during the loop stops it and returns the count reached so far.
        /// </summary>
        private long CreateReducerAdapter(OdbcCommand odbcCommandRedAdap, XYZ xyzOriginOffset) {
            long iTotalReducerAdaptersDrawn = 0;
            ElementId typeID = null;

            if (m_pCreationConfig.bCancelled) {
                return -1;
            }

            // The connector tolerance, an angle, is read once from the project's pipe settings and
            // used for each fitting in this pass.
            var psSettings = PipeSettings.GetPipeSettings(m_pDoc);
            // Rows are handled in the query's order, and that order decides what can connect: a
            // fitting only finds neighbours placed by earlier rows or earlier passes.
            var myOdbcReader = odbcCommandRedAdap.ExecuteReader();
            m_sProgress = "Progress: Starting Reducer/Adapters";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();
            // Cancellation is checked once per row, so a cancel ends the pass before the next row
            // and keeps what was already placed.
            while (myOdbcReader.Read() && !m_pCreationConfig.bCancelled) {
                // Rows with no family name are skipped whole: no progress step, no count and no
                // element. Every other column read below must hold a value, since the typed
                // getters throw on a database null. Each coordinate is shifted by the same offset,
                // so a row at (10, 4, 0) with offset (100, 0, 5) is placed at (110, 4, 5).
                if (myOdbcReader.IsDBNull(myOdbcReader.GetOrdinal("FamilyName")) == false) {
                    //Element Properties
                    var fPointX = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationX")) +
                                  xyzOriginOffset.X;
                    var fPointY = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationY")) +
                                  xyzOriginOffset.Y;
                    var fPointZ = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationZ")) +
                                  xyzOriginOffset.Z;

                    // EltId keys this fitting in m_lConnectedEltIds and m_DetSheetLocs; ColorID is
                    // the key into m_ColorsMatMap for its material.
                    var iEltId = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("EltId"));
                    var iColorID = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("ColorID"));

                    //ODBC data must be read sequentially.  Column index do not matter, just order of setting up query statement
                    var iConnector1 = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect1"));
                    // Connect1 and Connect2 are the CAD ids of the neighbours at the two ends. A
                    // value of zero or less means no neighbour, and no lookup is made for it.
                    var iConnector2 = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect2"));

                    var sRAType = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Type"));
                    var sRAManuf = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Manuf"));
                    myOdbcReader.GetString(myOdbcReader.GetOrdinal("Finish"));
                    var sRADesc = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Description"));

                    var sRAFamilyName = myOdbcReader.GetString(myOdbcReader.GetOrdinal("FamilyName"));
                    var sRAFamilyTypeName =
                        myOdbcReader.GetString(myOdbcReader.GetOrdinal("FamilyTypeName"));
                    var sRASize = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Size"));

                    // RotationX, RotationY and RotationZ are passed on as the X, Y and Z turns of
                    // AddAndOrientFamilyInstance. That method applies Z first, then Y, then X,
                    // each in radians about an axis through the location. No pre-turns are given
                    // here, so the family's own orientation is the starting point.
                    var fRAOrientY = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationX"));
                    var fRAOrientP = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationY"));
                    var fRAOrientR = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationZ"));

                    //Family instace properties
                    var fCplLen1 = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("CplLen1"));
                    var fCplLen2 = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("CplLen2"));

                    // These lengths are in inches. SetParameterValueString writes them as text
                    // with an inch mark, so Revit converts them to its own units.
                    var fNRad1 = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("NominalRad1"));
                    var fNRad2 = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("NominalRad2"));

                    var fBodyLen = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("BodyLen"));

                    var fCost = 0.0;

                    // m_iCurrent counts rows across all passes, and the cast makes the division
                    // fractional. For example, 25 of 200 gives 12.5, shown as "12.5"; the "##.##"
                    // format drops a leading zero, so 1 of 400 shows as ".25".
                    m_iCurrent++;
                    m_iProgress = (float) m_iCurrent / m_iTotal * 100;
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) +
                                  "%   Importing: Reducer/Adapter, ID: " + iEltId;
                    // The same text goes to Revit's status bar and, through UpdateProgressDialog,
                    // to the progress window once it has a handle.
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    var pointXYZ = new XYZ(fPointX, fPointY, fPointZ);


                    //Set parameters on Revit Family Symbol
                    using (var t = new SubTransaction(m_pDoc)) {
                        t.Start();
                        // Loads the family if needed and duplicates the type from "Standard" when
                        // the name is new. Null means no type could be had, and then nothing is
                        // set; AddAndOrientFamilyInstance later finds the same type again by name.
                        var pSymbol = GetFamilySymbolAndType(sRAFamilyName, sRAFamilyTypeName, m_pDoc);
                        if (pSymbol != null) {
                            SetParameterValueString(pSymbol, "Nominal Radius 1", fNRad1);
                            SetParameterValueString(pSymbol, "Nominal Radius 2", fNRad2);
                            SetParameterValueString(pSymbol, "Cpl Length 1", fCplLen1);
                            SetParameterValueString(pSymbol, "Cpl Length 2", fCplLen2);
                            // Body Length Half takes half the absolute body length: a BodyLen of
                            // -3 becomes 1.5, written as 1.5 inches.
                            SetParameterValueString(pSymbol, "Body Length Half", Math.Abs(fBodyLen) / 2);

                            // The null-conditional skips any parameter the family lacks; the four
                            // text values come straight from the row.
                            pSymbol.LookupParameter("Type")?.Set(sRAType);
                            pSymbol.LookupParameter("Size")?.Set(sRASize);
                            pSymbol.LookupParameter("Manufacturer")?.Set(sRAManuf);
                            pSymbol.LookupParameter("Description")?.Set(sRADesc);

                            var pURLParameter = pSymbol.LookupParameter("URL");
                            var pCostParameter = pSymbol.LookupParameter("Cost");
                            var pLossParameter = pSymbol.LookupParameter("Loss Method");
                            var pDetSheetLocParameter =
                                pSymbol.LookupParameter("Detail Sheet Location");

                            if (pURLParameter != null) {
                                pURLParameter.Set(m_pContractInfo.sUrl);
                            }

                            // Cost is set to 0.0 and Loss Method to 1 on each type handled in this
                            // pass; URL comes from the contractor details read earlier.
                            if (pCostParameter != null) {
                                pCostParameter.Set(fCost);
                            }

                            if (pLossParameter != null) {
                                pLossParameter.Set(1);
                            }

                            // A sheet location is written only when GetSheetLocations read one for
                            // this EltId; otherwise the parameter keeps whatever the type held.
                            if (pDetSheetLocParameter != null &&
                                m_DetSheetLocs.ContainsKey(iEltId)) {
                                pDetSheetLocParameter.Set(m_DetSheetLocs[iEltId]);
                            }
                        }

                        t.Commit();
                    }

                    //Create Fitting
                    var pFamInstance = AddAndOrientFamilyInstance(m_pDoc, "Creating Reducer/Adapter", sRAFamilyName,
                        sRAFamilyTypeName, m_lConnectedEltIds, pointXYZ, iEltId, fRAOrientY, fRAOrientP, fRAOrientR);
                    iTotalReducerAdaptersDrawn++;
                    // A null instance means no type could be had. The fitting then gets no
                    // contractor data, colour or connections, and its id stays out of
                    // m_lConnectedEltIds, so later fittings find no connector for it.
                    if (pFamInstance != null) {
                        m_pContractInfo.SetContractorInfo(ref pFamInstance);
                        // typeID is reused from row to row and TryGetValue overwrites it. When
                        // ColorID has no entry, the ColorMat parameter is left as it was.
                        if (m_ColorsMatMap.TryGetValue(iColorID, out typeID)) {
                            var pColorParameter = pFamInstance.LookupParameter("ColorMat");
                            if (pColorParameter != null) {
                                pColorParameter.Set(typeID);
                            }
                        }

                        // Neighbours are looked up only after this fitting is placed. Each lookup
                        // returns that neighbour's free connector nearest the fitting's location,
                        // or null when the neighbour was never placed or has no free connector
                        // left.
                        if (m_pCreationConfig.bConnectElts) {
                            Connector pWYEConn1 = null;
                            Connector pWYEConn2 = null;

                            if (iConnector1 > 0) {
                                pWYEConn1 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds,
                                    iConnector1, pointXYZ);
                            }

                            if (iConnector2 > 0) {
                                pWYEConn2 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds,
                                    iConnector2, pointXYZ);
                            }

                            using (var connectorWatch = new SubTransaction(m_pDoc)) {
                                connectorWatch.Start();
                                var connectors = GetConnectors(pFamInstance);
                                // Each free connector of the fitting is tried against the first
                                // neighbour and then the second. Once it connects, IsConnected
                                // turns true and the second test skips it.
                                foreach (Connector fi_cn in connectors) {
                                    if (pWYEConn1 != null) {
                                        if (fi_cn.IsConnected == false) {
                                            // With bStrictConn off, any free connector may take
                                            // the neighbour; with it on, the two origins must
                                            // agree within FUZZYZERO.
                                            if ((m_pCreationConfig.bStrictConn == false) ||
                                                (m_pCreationConfig.bStrictConn &&
                                                 fi_cn.Origin.IsAlmostEqualTo(pWYEConn1.Origin,
                                                     FUZZYZERO))) {
                                                // Mating connectors point at each other, so the
                                                // neighbour's direction is reversed before the angle
                                                // is measured. Two exactly opposed connectors give
                                                // 0, which passes any positive ConnectorTolerance;
                                                // connectors at right angles fail unless the
                                                // tolerance exceeds π/2.
                                                if ((pWYEConn1.CoordinateSystem.BasisZ * -1.0).AngleTo(
                                                        fi_cn.CoordinateSystem.BasisZ) <
                                                    psSettings.ConnectorTolerance) {
                                                    fi_cn.ConnectTo(pWYEConn1);
                                                }
                                            }
                                        }
                                    }

                                    if (pWYEConn2 != null) {
                                        if (fi_cn.IsConnected == false) {
                                            if ((m_pCreationConfig.bStrictConn == false) ||
                                                (m_pCreationConfig.bStrictConn &&
                                                 fi_cn.Origin.IsAlmostEqualTo(pWYEConn2.Origin,
                                                     FUZZYZERO))) {
                                                if ((pWYEConn2.CoordinateSystem.BasisZ * -1.0).AngleTo(
                                                        fi_cn.CoordinateSystem.BasisZ) <
                                                    psSettings.ConnectorTolerance) {
                                                    fi_cn.ConnectTo(pWYEConn2);
                                                }
                                            }
                                        }
                                    }
                                }

                                // The connections made for this fitting are kept together in this
                                // one subtransaction.
                                connectorWatch.Commit();
                            }
                        }
                    }
                }
            }

            // Reached both when the rows run out and when a cancel ends the loop.
            myOdbcReader.Close();

            return iTotalReducerAdaptersDrawn;
        }

        /// <summary>
        /// Follows the same steps as CreateReducerAdapter for mechanical tees, with the same return
        /// rule: rows handled, or -1 if the import was cancelled before the pass began. A tee row
        /// carries a ring size, one outlet length and one nominal radius.
        /// </summary>
        private long CreateMechTee(OdbcCommand odbcCommandMechTee, XYZ xyzOriginOffset) {
            long iTotalTeesDrawn = 0;
            ElementId typeID = null;

            if (m_pCreationConfig.bCancelled) {
                return -1;
            }

            var ppsSettings = PipeSettings.GetPipeSettings(m_pDoc);
            var myOdbcReader = odbcCommandMechTee.ExecuteReader();
            m_sProgress = "Progress: Starting Mech Tees";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();
            while (myOdbcReader.Read() && !m_pCreationConfig.bCancelled) {
                if (myOdbcReader.IsDBNull(myOdbcReader.GetOrdinal("FamilyName")) == false) {
                    //Element Properties
                    var fPointX = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationX")) +
                                  xyzOriginOffset.X;
                    var fPointY = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationY")) +
                                  xyzOriginOffset.Y;
                    var fPointZ = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationZ")) +
                                  xyzOriginOffset.Z;

                    // As with reducers, EltId keys the new tee in m_lConnectedEltIds, so fittings
                    // handled after it can find its free connectors.
                    var iEltId = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("EltId"));
                    var iColorID = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("ColorID"));

                    //ODBC data must be read sequentially.  Column index do not matter, just order of setting up query statement
                    var iConnector1 = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect1"));
                    // A zero or negative Connect value means that side has no neighbour to look
                    // up.
                    var iConnector2 = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect2"));

                    var sTType = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Type"));
                    var sTManuf = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Manuf"));
                    myOdbcReader.GetString(myOdbcReader.GetOrdinal("Finish"));
                    var sTDesc = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Description"));

                    var sTFamilyName = myOdbcReader.GetString(myOdbcReader.GetOrdinal("FamilyName"));
                    var sTFamilyTypeName =
                        myOdbcReader.GetString(myOdbcReader.GetOrdinal("FamilyTypeName"));
                    var sTSize = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Size"));

                    var fTOrientY = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationX"));
                    var fTOrientP = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationY"));
                    var fTOrientR = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationZ"));

                    //Family instace properties
                    var fRingWidth = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RingThickness"));
                    var fRingRad = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RingRadius"));
                    var fOut1Len = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("Outlet1Len"));
                    var fNRad1 = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("NominalRad1"));

                    var fCost = 0.0;

                    m_iCurrent++;
                    // Progress continues the shared count, so the percentage covers all passes
                    // together rather than tees alone.
                    m_iProgress = (float) m_iCurrent / m_iTotal * 100;
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) +
                                  "%   Importing: Mech Tee, ID: " + iEltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    var xyzPoint = new XYZ(fPointX, fPointY, fPointZ);

                    //Set parameters on Revit Family Symbol
                    using (var t = new SubTransaction(m_pDoc)) {
                        t.Start();
                        FamilySymbol pSymbol = GetFamilySymbolAndType(sTFamilyName, sTFamilyTypeName, m_pDoc);
                        if (pSymbol != null) {
                            // Ring Width Half takes half of RingThickness, so 0.5 becomes 0.25
                            // inches. NominalRad1 is written to "Nominal Radius 2" and Outlet1Len
                            // to "Outlet Len 2".
                            SetParameterValueString(pSymbol, "Ring Width Half", fRingWidth / 2);
                            SetParameterValueString(pSymbol, "Ring Nominal Radius", fRingRad);
                            SetParameterValueString(pSymbol, "Outlet Len 2", fOut1Len);
                            SetParameterValueString(pSymbol, "Nominal Radius 2", fNRad1);

                            pSymbol.LookupParameter("Type")?.Set(sTType);
                            pSymbol.LookupParameter("Size")?.Set(sTSize);
                            pSymbol.LookupParameter("Manufacturer")?.Set(sTManuf);
                            pSymbol.LookupParameter("Description")?.Set(sTDesc);

                            var URLParam = pSymbol.LookupParameter("URL");
                            var CostParam = pSymbol.LookupParameter("Cost");
                            var LossParam = pSymbol.LookupParameter("Loss Method");
                            var DetSheetParam = pSymbol.LookupParameter("Detail Sheet Location");

                            if (URLParam != null) {
                                URLParam.Set(m_pContractInfo.sUrl);
                            }

                            if (CostParam != null) {
                                CostParam.Set(fCost);
                            }

                            if (LossParam != null) {
                                LossParam.Set(1);
                            }

                            if (DetSheetParam != null && m_DetSheetLocs.ContainsKey(iEltId)) {
                                DetSheetParam.Set(m_DetSheetLocs[iEltId]);
                            }
                        }

                        t.Commit();
                    }

                    //Create Fitting
                    var fam_inst = AddAndOrientFamilyInstance(m_pDoc, "Creating Mechanical Tee", sTFamilyName,
                        sTFamilyTypeName, m_lConnectedEltIds, xyzPoint, iEltId, fTOrientY, fTOrientP, fTOrientR);
                    // Counted even when no instance was placed, so the return value reflects rows
                    // read rather than tees created.
                    iTotalTeesDrawn++;
                    if (fam_inst != null) {
                        m_pContractInfo.SetContractorInfo(ref fam_inst);
                        if (m_ColorsMatMap.TryGetValue(iColorID, out typeID)) {
                            var pColorParameter = fam_inst.LookupParameter("ColorMat");
                            if (pColorParameter != null) {
                                pColorParameter.Set(typeID);
                            }
                        }

                        // The tee looks up its neighbours only after it is placed, each as the
                        // nearest free connector to its location.
                        if (m_pCreationConfig.bConnectElts) {
                            Connector pTeeConn = null;
                            Connector pTeeConn2 = null;

                            if (iConnector1 > 0) {
                                pTeeConn = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnector1,
                                    xyzPoint);
                            }

                            if (iConnector2 > 0) {
                                pTeeConn2 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnector2,
                                    xyzPoint);
                            }

                            using (var connectorWatch = new SubTransaction(m_pDoc)) {
                                connectorWatch.Start();
                                var connectors = GetConnectors(fam_inst);
                                // Each free connector of the tee is offered to the first
                                // neighbour, then the second; a connector joined to the first is
                                // skipped for the second.
                                foreach (Connector fi_cn in connectors) {
                                    if (pTeeConn != null) {
                                        if (fi_cn.IsConnected == false) {
                                            if ((m_pCreationConfig.bStrictConn == false) ||
                                                (m_pCreationConfig.bStrictConn &&
                                                 fi_cn.Origin.IsAlmostEqualTo(pTeeConn.Origin, FUZZYZERO))) {
                                                // The reversed direction of the neighbour must lie
                                                // within ConnectorTolerance of the tee connector's
                                                // direction; opposed connectors give an angle of 0.
                                                if ((pTeeConn.CoordinateSystem.BasisZ * -1.0).AngleTo(
                                                        fi_cn.CoordinateSystem.BasisZ) <
                                                    ppsSettings.ConnectorTolerance) {
                                                    fi_cn.ConnectTo(pTeeConn);
                                                }
                                            }
                                        }
                                    }

                                    if (pTeeConn2 != null) {
                                        if (fi_cn.IsConnected == false) {
                                            if ((m_pCreationConfig.bStrictConn == false) ||
                                                (m_pCreationConfig.bStrictConn &&
                                                 fi_cn.Origin.IsAlmostEqualTo(pTeeConn2.Origin, FUZZYZERO))) {
                                                if ((pTeeConn2.CoordinateSystem.BasisZ * -1.0).AngleTo(
                                                        fi_cn.CoordinateSystem.BasisZ) <
                                                    ppsSettings.ConnectorTolerance) {
                                                    fi_cn.ConnectTo(pTeeConn2);
                                                }
                                            }
                                        }
                                    }
                                }

                                connectorWatch.Commit();
                            }
                        }
                    }
                }
            }

            // The reader is closed once the last row is read or a cancel stops the loop.
            myOdbcReader.Close();

            return iTotalTeesDrawn;
        }

        /// <summary>
        /// Follows the same steps for mechanical crosses, with up to four neighbours and two outlet
        /// lengths and radii. It returns the rows handled, or -1 if the import was cancelled before
        /// the pass began.
        /// </summary>
        private long CreateMechCrosses(OdbcCommand odbcCommandMechCross, XYZ xyzOriginOffset) {
            long iTotalMechCrossesDrawn = 0;
            ElementId typeID = null;

            if (m_pCreationConfig.bCancelled) {
                return -1;
            }

            var ppsSettings = PipeSettings.GetPipeSettings(m_pDoc);
            var myOdbcReader = odbcCommandMechCross.ExecuteReader();
            m_sProgress = "Progress: Starting Mech Crosses";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();
            while (myOdbcReader.Read() && !m_pCreationConfig.bCancelled) {
                if (myOdbcReader.IsDBNull(myOdbcReader.GetOrdinal("FamilyName")) == false) {
                    //Element Properties
                    var fPointX = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationX")) +
                                  xyzOriginOffset.X;
                    var fPointY = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationY")) +
                                  xyzOriginOffset.Y;
                    var fPointZ = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationZ")) +
                                  xyzOriginOffset.Z;

                    var iEltId = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("EltId"));
                    var iColorID = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("ColorID"));

                    //ODBC data must be read sequentially.  Column index do not matter, just order of setting up query statement
                    var iConnector1 = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect1"));
                    var iConnector2 = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect2"));
                    // Connect3 and Connect4 name the neighbours on the two extra sides; zero or
                    // less means none.
                    var iConnector3 = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect3"));
                    var iConnector4 = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect4"));

                    var sCType = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Type"));
                    var sCManuf = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Manuf"));
                    myOdbcReader.GetString(myOdbcReader.GetOrdinal("Finish"));
                    var sCDesc = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Description"));

                    var sCFamilyName = myOdbcReader.GetString(myOdbcReader.GetOrdinal("FamilyName"));
                    var sCFamilyTypeName =
                        myOdbcReader.GetString(myOdbcReader.GetOrdinal("FamilyTypeName"));
                    var sCSize = myOdbcReader.GetString(myOdbcReader.GetOrdinal("Size"));

                    var fCOrientY = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationX"));
                    var fCOrientP = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationY"));
                    var fCOrientR = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationZ"));

                    //Family instace properties
                    var fRingWidth = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RingThickness"));
                    var fRingRad = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RingRadius"));
                    var fOut1Len = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("Outlet1Len"));
                    var fOut2Len = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("Outlet2Len"));
                    var fNRad1 = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("NominalRad1"));
                    var fNRad2 = myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("NominalRad2"));

                    var fCost = 0.0;

                    m_iCurrent++;
                    m_iProgress = (float) m_iCurrent / m_iTotal * 100;
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) +
                                  "%   Importing: Mech Cross, ID: " + iEltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    var xyzPoint = new XYZ(fPointX, fPointY, fPointZ);

                    // Unlike the other two passes, the cross looks up its four neighbours before
                    // its type is written and before it is placed. Each lookup still sees only
                    // elements placed by earlier rows, and the new cross is not yet among them.
                    Connector pCrossConn1 = null;
                    Connector pCrossConn2 = null;
                    Connector pCrossConn3 = null;
                    Connector pCrossConn4 = null;

                    if (iConnector1 > 0) {
                        pCrossConn1 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnector1,
                            xyzPoint);
                    }

                    if (iConnector2 > 0) {
                        pCrossConn2 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnector2,
                            xyzPoint);
                    }

                    if (iConnector3 > 0) {
                        pCrossConn3 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnector3,
                            xyzPoint);
                    }

                    if (iConnector4 > 0) {
                        pCrossConn4 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnector4,
                            xyzPoint);
                    }

                    //Set parameters on Revit Family Symbol
                    using (var t = new SubTransaction(m_pDoc)) {
                        t.Start();
                        FamilySymbol pSymbol = GetFamilySymbolAndType(sCFamilyName, sCFamilyTypeName, m_pDoc);
                        if (pSymbol != null) {
                            // Ring thickness is halved as for tees; each outlet length and radius
                            // goes to its own numbered parameter.
                            SetParameterValueString(pSymbol, "Ring Width Half", fRingWidth / 2);
                            SetParameterValueString(pSymbol, "Ring Nominal Radius", fRingRad);
                            SetParameterValueString(pSymbol, "Outlet Len 1", fOut1Len);
                            SetParameterValueString(pSymbol, "Outlet Len 2", fOut2Len);
                            SetParameterValueString(pSymbol, "Nominal Radius 1", fNRad1);
                            SetParameterValueString(pSymbol, "Nominal Radius 2", fNRad2);

                            pSymbol.LookupParameter("Type")?.Set(sCType);
                            pSymbol.LookupParameter("Size")?.Set(sCSize);
                            pSymbol.LookupParameter("Manufacturer")?.Set(sCManuf);
                            pSymbol.LookupParameter("Description")?.Set(sCDesc);

                            var URLParam = pSymbol.LookupParameter("URL");
                            var CostParam = pSymbol.LookupParameter("Cost");
                            var LossParam = pSymbol.LookupParameter("Loss Method");
                            var DetSheetParam = pSymbol.LookupParameter("Detail Sheet Location");

                            if (URLParam != null) {
                                URLParam.Set(m_pContractInfo.sUrl);
                            }

                            if (CostParam != null) {
                                CostParam.Set(fCost);
                            }

                            if (LossParam != null) {
                                LossParam.Set(1);
                            }

                            if (DetSheetParam != null && m_DetSheetLocs.ContainsKey(iEltId)) {
                                DetSheetParam.Set(m_DetSheetLocs[iEltId]);
                            }
                        }

                        t.Commit();
                    }

                    //Create Fitting
                    var fam_inst = AddAndOrientFamilyInstance(m_pDoc, "Creating Mech Cross", sCFamilyName,
                        sCFamilyTypeName, m_lConnectedEltIds, xyzPoint, iEltId, fCOrientY, fCOrientP, fCOrientR);
                    // Counted whether or not the instance was placed.
                    iTotalMechCrossesDrawn++;
                    if (fam_inst != null) {
                        m_pContractInfo.SetContractorInfo(ref fam_inst);

                        // The material is applied only when ColorID is in m_ColorsMatMap and the
                        // family has a ColorMat parameter.
                        if (m_ColorsMatMap.TryGetValue(iColorID, out typeID)) {
                            var pColorParameter = fam_inst.LookupParameter("ColorMat");
                            if (pColorParameter != null) {
                                pColorParameter.Set(typeID);
                            }
                        }

                        if (m_pCreationConfig.bConnectElts) {
                            using (var connectorWatch = new SubTransaction(m_pDoc)) {
                                connectorWatch.Start();
                                var connectors = GetConnectors(fam_inst);
                                // Each free connector of the cross is tried against neighbours 1
                                // to 4 in order. The first neighbour that passes both tests takes
                                // it, and the later tests skip it because it is then connected.
                                foreach (Connector fi_cn in connectors) {
                                    if (pCrossConn1 != null) {
                                        if (fi_cn.IsConnected == false) {
                                            if ((m_pCreationConfig.bStrictConn == false) ||
                                                (m_pCreationConfig.bStrictConn &&
                                                 fi_cn.Origin.IsAlmostEqualTo(pCrossConn1.Origin, FUZZYZERO))) {
                                                // Same test as the other passes: origins within
                                                // FUZZYZERO when strict, and the reversed neighbour
                                                // direction within ConnectorTolerance.
                                                if ((pCrossConn1.CoordinateSystem.BasisZ * -1.0).AngleTo(
                                                        fi_cn.CoordinateSystem.BasisZ) <
                                                    ppsSettings.ConnectorTolerance) {
                                                    fi_cn.ConnectTo(pCrossConn1);
                                                }
                                            }
                                        }
                                    }

                                    if (pCrossConn2 != null) {
                                        if (fi_cn.IsConnected == false) {
                                            if ((m_pCreationConfig.bStrictConn == false) ||
                                                (m_pCreationConfig.bStrictConn &&
                                                 fi_cn.Origin.IsAlmostEqualTo(pCrossConn2.Origin, FUZZYZERO))) {
                                                if ((pCrossConn2.CoordinateSystem.BasisZ * -1.0).AngleTo(
                                                        fi_cn.CoordinateSystem.BasisZ) <
                                                    ppsSettings.ConnectorTolerance) {
                                                    fi_cn.ConnectTo(pCrossConn2);
                                                }
                                            }
                                        }
                                    }

                                    if (pCrossConn3 != null) {
                                        if (fi_cn.IsConnected == false) {
                                            if ((m_pCreationConfig.bStrictConn == false) ||
                                                (m_pCreationConfig.bStrictConn &&
                                                 fi_cn.Origin.IsAlmostEqualTo(pCrossConn3.
                                                     Origin, FUZZYZERO))) {
                                                if ((pCrossConn3.CoordinateSystem.BasisZ * -1.0).AngleTo(
                                                        fi_cn.CoordinateSystem.BasisZ) <
                                                    ppsSettings.ConnectorTolerance) {
                                                    fi_cn.ConnectTo(pCrossConn3);
                                                }
                                            }
                                        }
                                    }

                                    if (pCrossConn4 != null) {
                                        if (fi_cn.IsConnected == false) {
                                            if ((m_pCreationConfig.bStrictConn == false) ||
                                                (m_pCreationConfig.bStrictConn &&
                                                 fi_cn.Origin.IsAlmostEqualTo(pCrossConn4.
                                                     Origin, FUZZYZERO))) {
                                                if ((pCrossConn4.CoordinateSystem.BasisZ * -1.0).AngleTo(
                                                        fi_cn.CoordinateSystem.BasisZ) <
                                                    ppsSettings.ConnectorTolerance) {
                                                    fi_cn.ConnectTo(pCrossConn4);
                                                }
                                            }
                                        }
                                    }
                                }

                                // All connections for this cross are committed together.
                                connectorWatch.Commit();
                            }
                        }
                    }
                }
            }

            myOdbcReader.Close();

            // The count includes rows whose family type could not be had.
            return iTotalMechCrossesDrawn;
        }
    }
}

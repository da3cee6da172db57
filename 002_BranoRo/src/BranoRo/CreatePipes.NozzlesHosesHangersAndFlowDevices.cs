/*
 * Turns rows from four ODBC queries into placed Revit family instances, one method per kind of
 * element: nozzles, hoses, hangers and flow devices. Each method runs its command, stops early
 * when the shared cancel flag is set, and for every row with a FamilyName does the same steps: it
 * offsets the location, advances the shared progress counters, writes type parameters onto the
 * resolved FamilySymbol in a SubTransaction, places and orients the instance, then applies
 * contractor info and a colour material. Nozzles, hoses and flow devices then try to connect one
 * of their connectors to an upstream connector; hangers skip that step. Every SubTransaction here
 * needs a Transaction that the caller has already opened on m_pDoc.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Odbc;
using System.Windows.Forms;

using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;


namespace BranoRo
{
    public partial class CreatePipes : IExternalCommand
    {
        /// <summary>
        /// Places one family instance for each nozzle row read through odbcCommandNozzle, shifting
        /// every location by xyzOriginOffset. The command must return all the columns read below,
        /// because GetOrdinal throws IndexOutOfRangeException for a name that is not in the result
        /// set. Returns -1 if the run was already cancelled before any row is read; otherwise it
        /// returns the number of placement attempts made, which may be zero.
        /// </summary>
        private long CreateNozzles
        (
            OdbcCommand             odbcCommandNozzle,
            XYZ                     xyzOriginOffset
        )
        {
            // Counts every placement attempt, including rows where AddAndOrientFamilyInstance
            // returned null, so it can exceed the number of instances actually placed.
            long                iNumCreated = 0;
            OdbcDataReader      odbcReader;

            // The -1 result lets the caller tell "cancelled before starting" apart from a query
            // that returned no rows, which gives 0.
            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            // Read once before the loop; its ConnectorTolerance is the limit for the connector
            // angle check further down.
            Autodesk.Revit.DB.Plumbing.PipeSettings pipeSettings = Autodesk.Revit.DB.Plumbing.PipeSettings.GetPipeSettings(m_pDoc);

            // The reader is opened here and closed only after the loop finishes normally.
            odbcReader = odbcCommandNozzle.ExecuteReader();

            m_sProgress = "Progress: Starting Nozzles";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            // Cancellation is tested after Read has advanced, so a cancel raised while the
            // previous row was being handled stops the loop before the next row is used. Rows
            // already placed stay in the document.
            while (odbcReader.Read() && !m_pCreationConfig.bCancelled)
            {
                // A row without a FamilyName is skipped entirely. It does not advance m_iCurrent,
                // so the progress percentage will not reach 100% if such rows are counted in
                // m_iTotal.
                if (!odbcReader.IsDBNull(odbcReader.GetOrdinal("FamilyName")))
                {
                    // The offset is added to each axis separately. For example, LocationX 10.0
                    // with an offset X of -2.5 places the nozzle at x = 7.5 in the document.
                    double          xCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                    double          yCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                    double          zCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;

                    // GetInt32 values widen into long without loss. Only FamilyName is checked for
                    // DBNull; the typed getters used for the other columns throw if they meet a
                    // null value.
                    long            lEltId = odbcReader.GetInt32(odbcReader.GetOrdinal("EltId"));
                    long            lColor = odbcReader.GetInt32(odbcReader.GetOrdinal("ColorID"));
                    long            lConnectId = odbcReader.GetInt32(odbcReader.GetOrdinal("Connect1"));

                    string          sType = odbcReader.GetString(odbcReader.GetOrdinal("Type"));
                    string          sManufacturer = odbcReader.GetString(odbcReader.GetOrdinal("Manuf"));
                    string          sDescription = odbcReader.GetString(odbcReader.GetOrdinal("Description"));

                    string          familyName = odbcReader.GetString(odbcReader.GetOrdinal("FamilyName"));
                    string          familyTypeName = odbcReader.GetString(odbcReader.GetOrdinal("FamilyTypeName"));
                    string          sSize = odbcReader.GetString(odbcReader.GetOrdinal("Size"));

                    double          dRotationX = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationX"));
                    double          dRotationY = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationY"));
                    double          dRotationZ = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationZ"));

                    double          dSprayStartRad = odbcReader.GetDouble(odbcReader.GetOrdinal("SprayStartRad"));
                    double          dSprayEndRad = odbcReader.GetDouble(odbcReader.GetOrdinal("SprayEndRad"));
                    double          dNominalRad = odbcReader.GetDouble(odbcReader.GetOrdinal("NominalRad"));
                    double          dLength1 = odbcReader.GetDouble(odbcReader.GetOrdinal("Length1"));
                    double          dLength2 = odbcReader.GetDouble(odbcReader.GetOrdinal("Length2"));

                    // Cost is not read from the row, so every nozzle type that has a Cost
                    // parameter receives 0.0.
                    double          dCost = 0.0;

                    //update progress bar
                    m_iCurrent++;
                    // m_iCurrent and m_iTotal are class fields that are not reset here, so the
                    // percentage carries on across all four creation methods. Example: with
                    // m_iCurrent 3 after the increment and m_iTotal 8, this gives 3 / 8 * 100 =
                    // 37.5.
                    m_iProgress = (((float)m_iCurrent / (float)m_iTotal) * 100.0F);
                    // The "##.##" format prints no leading zero and no trailing zeros. 37.5
                    // becomes "37.5", 100 becomes "100" and 0.5 becomes ".5". The invariant
                    // culture keeps a point as the decimal separator.
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", System.Globalization.CultureInfo.InvariantCulture) + "%   Importing: Nozzle, ID: " + lEltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    XYZ         xyzLocation = new XYZ(xCoor, yCoor, zCoor);
                    //Create nozzle type and set parameters according to remote table

                    using (SubTransaction trans = new SubTransaction(m_pDoc))
                    {
                        // A SubTransaction can only start inside an active Transaction on m_pDoc,
                        // so this method must be called while the caller's Transaction is open.
                        trans.Start();

                        // The values below are written onto the FamilySymbol, so they are
                        // type-level values. Every instance that shares this symbol shows the
                        // values written last, including instances placed for earlier rows with
                        // the same family and type names. A null symbol leaves all of them unset,
                        // but the row is still placed.
                        FamilySymbol pSym = GetFamilySymbolAndType(familyName, familyTypeName, m_pDoc);

                        if (pSym != null)
                        {
                            //Set Family Instance Parameters
                            SetParameterValueString(pSym, "Spray Start Radius", dSprayStartRad);
                            SetParameterValueString(pSym, "Spray End Radius", dSprayEndRad);
                            SetParameterValueString(pSym, "Nominal Radius", dNominalRad);
                            SetParameterValueString(pSym, "Length 1", dLength1);
                            SetParameterValueString(pSym, "Length 2", dLength2);

                            // LookupParameter returns null when the type has no parameter with
                            // that name, so each Set below is guarded and a missing parameter is
                            // skipped without error.
                            Parameter isTypeParameter = pSym.LookupParameter("Type");
                            Parameter isSizeParameter = pSym.LookupParameter("Size");
                            Parameter isManfParameter = pSym.LookupParameter("Manufacturer");
                            Parameter isDescParameter = pSym.LookupParameter("Description");

                            Parameter isLossMethod = pSym.LookupParameter("Loss Method");

                            Parameter isURLParameter = pSym.LookupParameter("URL");
                            Parameter isCostParameter = pSym.LookupParameter("Cost");

                            Parameter isDetailSheetLoc = pSym.LookupParameter("Detail Sheet Location");

                            if (isTypeParameter != null)
                            {
                                isTypeParameter.Set(sType);
                            }
                            if (isSizeParameter != null)
                            {
                                isSizeParameter.Set(sSize);
                            }
                            if (isManfParameter != null)
                            {
                                isManfParameter.Set(sManufacturer);
                            }
                            if (isDescParameter != null)
                            {
                                isDescParameter.Set(sDescription);
                            }
                            if (isLossMethod != null)
                            {
                                // The same integer value 1 is written for every row; it does not
                                // come from the query.
                                isLossMethod.Set(1);
                            }
                            if (isURLParameter != null)
                            {
                                // The URL is taken from the shared contract info, not from the
                                // row, so every nozzle type gets the same value.
                                isURLParameter.Set(m_pContractInfo.sUrl);
                            }
                            if (isCostParameter != null)
                            {
                                isCostParameter.Set(dCost);
                            }
                            if (isDetailSheetLoc != null)
                            {
                                // Only element ids that have an entry in m_DetSheetLocs get a
                                // value. For other ids the parameter keeps whatever the symbol
                                // already held, possibly from an earlier row that used the same
                                // type.
                                if (m_DetSheetLocs.ContainsKey(lEltId))
                                {
                                    isDetailSheetLoc.Set(m_DetSheetLocs[lEltId]);
                                }
                            }
                        }
                        // The type edits are committed before placement, so the new instance is
                        // created against the updated type values.
                        trans.Commit();
                    }

                    // The instance is created and oriented from the three row rotations. The three
                    // trailing zeros are the extra angle arguments that only hangers set to a
                    // non-zero value. m_lConnectedEltIds is shared with the later connector
                    // lookup.
                    FamilyInstance pInst = AddAndOrientFamilyInstance(
                                            m_pDoc, 
                                            "Creating Nozzle",
                                            familyName, familyTypeName, 
                                            m_lConnectedEltIds, xyzLocation,
                                            lEltId, dRotationX, 
                                            dRotationY, dRotationZ,
                                            0.0, 0.0, 0.0
                                            );
                    // The count goes up before the null check, so a failed placement still counts
                    // toward the returned total.
                    iNumCreated++;

                    if (pInst == null)
                    {
                        // A failed placement also skips the contractor info, the colour and the
                        // connector steps for this row.
                        continue;   // skip to the next one for now
                    }
                    // Runs once for each placed instance, before the colour is applied.
                    m_pContractInfo.SetContractorInfo(ref pInst);

                    {
                        ElementId colorId;
                        // ColorID is mapped to a material ElementId through m_ColorsMatMap. An id
                        // that is not in the map leaves the instance's ColorMat parameter
                        // unchanged. The value is set on the instance, not on the shared type.
                        if (m_ColorsMatMap.TryGetValue(lColor, out colorId))
                        {
                            Parameter isColorMatParameter = pInst.LookupParameter("ColorMat");
                            if (isColorMatParameter != null)
                            {
                                isColorMatParameter.Set(colorId);
                            }
                        }
                    }

                    //Set Connector Info
                    {
                        // Connecting happens only when bConnectElts is set in the creation config.
                        // Otherwise the nozzle is left unconnected.
                        if (m_pCreationConfig.bConnectElts)
                        {
                            Connector upstreamConnector = null;
                            // A Connect1 value of zero or below means there is no upstream
                            // element. The upstream connector then stays null and the loop below
                            // connects nothing.
                            if (lConnectId > 0)
                            {
                                upstreamConnector = GetClosestConnectedConnector(
                                                        ref m_pDoc,
                                                        ref m_lConnectedEltIds,
                                                        lConnectId, xyzLocation);
                            }
                            // This SubTransaction is started and committed even when
                            // upstreamConnector is null, in which case it contains no changes.
                            using (SubTransaction connectTransaction = new SubTransaction(m_pDoc))
                            {
                                connectTransaction.Start();

                                ConnectorSet connectors = GetConnectors(pInst);

                                foreach (Connector conn in connectors)
                                {
                                    // Connectors that are already connected are never re-linked.
                                    // Each remaining connector is tested on its own against the
                                    // one upstream connector.
                                    if (upstreamConnector != null &&
                                        !conn.IsConnected)
                                    {
                                        // With bStrictConn off, position is ignored and only
                                        // direction decides. With it on, the two origins must
                                        // coincide within FUZZYZERO.
                                        if( !m_pCreationConfig.bStrictConn ||
                                            conn.Origin.IsAlmostEqualTo(
                                                upstreamConnector.Origin, FUZZYZERO) )
                                        {
                                            // Mating connectors face opposite ways, so the
                                            // upstream direction is reversed before the angle is
                                            // measured. Example: upstream BasisZ (1,0,0) reversed
                                            // is (-1,0,0); a nozzle connector facing (-1,0,0)
                                            // gives an angle of 0, while one facing (1,0,0) gives
                                            // an angle of π.
                                            double dVal = upstreamConnector.CoordinateSystem.BasisZ.Multiply(-1.0).AngleTo(conn.CoordinateSystem.BasisZ);
                                            // Only connectors whose angle is below the document's
                                            // pipe ConnectorTolerance are connected, so a
                                            // misaligned connector is silently left unconnected.
                                            if (dVal < pipeSettings.ConnectorTolerance)
                                            {
                                                conn.ConnectTo(upstreamConnector);
                                            }
                                        }
                                    }
                                }
                                connectTransaction.Commit();
                            }
                        }
                    }
                }
            }
            // The reader is closed only when the loop ends, either because the rows ran out or
            // because of cancellation.
            odbcReader.Close();

            return iNumCreated;
        }
    
        /// <summary>
        /// Places one hose family instance for each row read through odbcCommandHose, following the
        /// same steps as the nozzle import. Hoses write a different set of type dimensions and skip
        /// some of them when the value is not positive. Returns -1 if the run was already cancelled
        /// on entry; otherwise it returns the number of placement attempts.
        /// </summary>
        private long CreateHoses
        (
            OdbcCommand             odbcCommandHose,
            XYZ                     xyzOriginOffset
        )
        {
            long                iNumCreated = 0;
            OdbcDataReader      odbcReader;

            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            Autodesk.Revit.DB.Plumbing.PipeSettings pipeSettings = Autodesk.Revit.DB.Plumbing.PipeSettings.GetPipeSettings(m_pDoc);

            odbcReader = odbcCommandHose.ExecuteReader();

            m_sProgress = "Progress: Starting Hoses";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            while (odbcReader.Read() && !m_pCreationConfig.bCancelled)
            {
                // Rows with a null FamilyName are skipped without advancing progress. The query
                // must still supply every column named below, including Finish and PressureType,
                // or GetOrdinal throws.
                if (!odbcReader.IsDBNull(odbcReader.GetOrdinal("FamilyName")))
                {
                    double xCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                    double yCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                    double zCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;

                    long lEltId = odbcReader.GetInt32(odbcReader.GetOrdinal("EltId"));
                    long lColor = odbcReader.GetInt32(odbcReader.GetOrdinal("ColorID"));
                    // This is the id used later to look up the upstream connector; zero or below
                    // means the hose is not connected.
                    long lConnect1 = odbcReader.GetInt32(odbcReader.GetOrdinal("Connect1"));

                    string sType = odbcReader.GetString(odbcReader.GetOrdinal("Type"));
                    string sManufacturer = odbcReader.GetString(odbcReader.GetOrdinal("Manuf"));
                    string sFinish = odbcReader.GetString(odbcReader.GetOrdinal("Finish"));
                    string sDescription = odbcReader.GetString(odbcReader.GetOrdinal("Description"));

                    string familyName = odbcReader.GetString(odbcReader.GetOrdinal("FamilyName"));
                    string familyTypeName = odbcReader.GetString(odbcReader.GetOrdinal("FamilyTypeName"));
                    string sSize = odbcReader.GetString(odbcReader.GetOrdinal("Size"));

                    double dRotationX = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationX"));
                    double dRotationY = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationY"));
                    double dRotationZ = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationZ"));

                    string sPressureType = odbcReader.GetString(odbcReader.GetOrdinal("PressureType"));

                    double dNominalRadius = odbcReader.GetDouble(odbcReader.GetOrdinal("NominalRadius"));
                    double dRun2Radius = odbcReader.GetDouble(odbcReader.GetOrdinal("Run2Radius"));
                    double dLength1 = odbcReader.GetDouble(odbcReader.GetOrdinal("Length1"));
                    double dLength2 = odbcReader.GetDouble(odbcReader.GetOrdinal("Length2"));
                    double dRun2Offset = odbcReader.GetDouble(odbcReader.GetOrdinal("Run2Offset"));

                    //Hard code these temporarily
                    double    dCost = 0.0;

                    //update progress bar
                    m_iCurrent++;
                    m_iProgress = (((float)m_iCurrent / (float)m_iTotal) * 100.0F);
                    // Produces the same percentage text as the nozzle import, here labelled as a
                    // hose, with m_iCurrent continuing from whatever earlier calls left.
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", System.Globalization.CultureInfo.InvariantCulture) + "%   Importing: Hose, ID: " + lEltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    XYZ xyzLocation = new XYZ(xCoor, yCoor, zCoor);
                    //Create Hose type and set parameters according to remote table

                    using (SubTransaction trans = new SubTransaction(m_pDoc))
                    {
                        // This needs an enclosing open Transaction on m_pDoc, just as the nozzle
                        // import does.
                        trans.Start();

                        // These are type-level writes, so hoses that share a family and type name
                        // also share these dimensions; the values from the row handled last
                        // remain.
                        FamilySymbol pSym = GetFamilySymbolAndType(familyName, familyTypeName, m_pDoc);

                        if (pSym != null)
                        {
                            //Set Family Instance Parameters
                            SetParameterValueString(pSym, "Nominal Radius", dNominalRadius);

                            // Length 1, Length 2 and Run 2 Offset are written only when positive.
                            // A value of 0.0 from the row keeps the symbol's existing value
                            // instead of setting it to zero.
                            if (dLength1 > 0.0)
                            {
                                SetParameterValueString(pSym, "Length 1", dLength1);
                            }
                            if (dLength2 > 0.0)
                            {
                                SetParameterValueString(pSym, "Length 2", dLength2);
                            }
                            if (dRun2Offset > 0.0)
                            {
                                SetParameterValueString(pSym, "Run 2 Offset", dRun2Offset);
                            }
                            // Run 2 Radius and Nominal Radius are written unconditionally, so a
                            // zero in the row does reach the type.
                            SetParameterValueString(pSym, "Run 2 Radius", dRun2Radius);

                            // The null-conditional call skips a missing parameter, which has the
                            // same effect as the explicit null checks in the nozzle import.
                            pSym.LookupParameter("Type")?.Set(sType);
                            pSym.LookupParameter("Size")?.Set(sSize);
                            pSym.LookupParameter("Manufacturer")?.Set(sManufacturer);
                            pSym.LookupParameter("Description")?.Set(sDescription);

                            Parameter isURLParameter = pSym.LookupParameter("URL");
                            Parameter isCostParameter = pSym.LookupParameter("Cost");

                            Parameter isLossMethod = pSym.LookupParameter("Loss Method");

                            Parameter isDetailSheetLoc = pSym.LookupParameter("Detail Sheet Location");

                            if (isURLParameter != null)
                            {
                                isURLParameter.Set(m_pContractInfo.sUrl);
                            }
                            if (isCostParameter != null)
                            {
                                isCostParameter.Set(dCost);
                            }
                            if (isLossMethod != null)
                            {
                                // The fixed integer 1 is written to Loss Method for hoses as well.
                                isLossMethod.Set(1);
                            }
                            if (isDetailSheetLoc != null)
                            {
                                // The detail sheet value is keyed by this row's EltId; ids without
                                // an entry leave the symbol's value unchanged.
                                if (m_DetSheetLocs.ContainsKey(lEltId))
                                {
                                    isDetailSheetLoc.Set(m_DetSheetLocs[lEltId]);
                                }
                            }
                        }

                        trans.Commit();
                    }

                    // Hoses pass zeros for the three extra angle arguments, so only the row
                    // rotations orient them.
                    FamilyInstance pInst = AddAndOrientFamilyInstance(
                                            m_pDoc,
                                            "Creating Hose",
                                            familyName, familyTypeName,
                                            m_lConnectedEltIds, xyzLocation,
                                            lEltId, dRotationX, dRotationY, dRotationZ,
                                            0.0, 0.0, 0.0
                                            );
                    // Placement attempts are counted even when the result is null.
                    iNumCreated++;

                    if (pInst == null)
                    {
                        continue;
                    }
                    m_pContractInfo.SetContractorInfo(ref pInst);

                    {
                        ElementId colorId;
                        // An unknown ColorID leaves the hose's ColorMat parameter unchanged.
                        if (m_ColorsMatMap.TryGetValue(lColor, out colorId))
                        {
                            Parameter isColorMatParameter = pInst.LookupParameter("ColorMat");
                            if (isColorMatParameter != null)
                            {
                                isColorMatParameter.Set(colorId);
                            }
                        }
                    }

                    //Set Connector Info
                    if (m_pCreationConfig.bConnectElts)
                    {
                        Connector upstreamConnector = null;
                        // Connect1 decides whether an upstream connector is looked up at all;
                        // without one, the loop below makes no connections.
                        if (lConnect1 > 0)
                        {
                            upstreamConnector = GetClosestConnectedConnector(
                                                    ref m_pDoc, ref m_lConnectedEltIds,
                                                    lConnect1, xyzLocation);
                        }
                        // The SubTransaction runs for every placed hose when connecting is
                        // enabled, even if there is nothing to connect.
                        using (SubTransaction connectTransaction = new SubTransaction(m_pDoc))
                        {
                            connectTransaction.Start();

                            ConnectorSet connectors = GetConnectors(pInst);

                            foreach (Connector conn in connectors)
                            {
                                // Only unconnected hose connectors are considered, and each is
                                // checked against the single upstream connector.
                                if (upstreamConnector != null && !conn.IsConnected)
                                {
                                    if (!m_pCreationConfig.bStrictConn ||
                                            conn.Origin.IsAlmostEqualTo(
                                                upstreamConnector.Origin, FUZZYZERO))
                                    {
                                        // The upstream BasisZ is reversed so that two connectors
                                        // facing each other measure an angle near zero. That angle
                                        // must fall below the pipe ConnectorTolerance before
                                        // ConnectTo is called.
                                        double dVal = upstreamConnector.CoordinateSystem.BasisZ.Multiply(-1.0).AngleTo(conn.CoordinateSystem.BasisZ);
                                        if (dVal < pipeSettings.ConnectorTolerance)
                                        {
                                            conn.ConnectTo(upstreamConnector);
                                        }
                                    }
                                }
                            }
                            connectTransaction.Commit();
                        }
                    }
                }
            }
            // Closing the reader ends the hose query before the count is returned to the caller.
            odbcReader.Close();

            return iNumCreated;
        }

        /// <summary>
        /// Places one hanger family instance for each row read through odbcCommandHanger. Hangers
        /// get a type name that includes the rod length, inch-suffixed values for two dimensions,
        /// and a fixed extra rotation. They are never connected to other elements, so no pipe
        /// settings are read here. Returns -1 if the run was already cancelled on entry; otherwise
        /// it returns the number of placement attempts.
        /// </summary>
        private long CreateHangers
        (
            OdbcCommand             odbcCommandHanger,
            XYZ                     xyzOriginOffset
        )
        {
            long                iNumCreated = 0;
            OdbcDataReader      odbcReader;

            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            odbcReader = odbcCommandHanger.ExecuteReader();

            m_sProgress = "Progress: Starting Hangers";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            while (odbcReader.Read() && !m_pCreationConfig.bCancelled)
            {
                // Rows without a FamilyName are skipped and do not advance the progress counters.
                if (!odbcReader.IsDBNull(odbcReader.GetOrdinal("FamilyName")))
                {
                    double          xCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                    double          yCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                    double          zCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;

                    // Unlike the other kinds, no connection id is read for hangers.
                    long            lEltId = odbcReader.GetInt32(odbcReader.GetOrdinal("EltId"));
                    long            lColor = odbcReader.GetInt32(odbcReader.GetOrdinal("ColorID"));

                    string          sType = odbcReader.GetString(odbcReader.GetOrdinal("Type"));
                    string          sManufacturer = odbcReader.GetString(odbcReader.GetOrdinal("Manuf"));
                    string          sDescription = odbcReader.GetString(odbcReader.GetOrdinal("Description"));

                    string          familyName = odbcReader.GetString(odbcReader.GetOrdinal("FamilyName"));
                    string          familyTypeName = odbcReader.GetString(odbcReader.GetOrdinal("FamilyTypeName"));
                    string          sSize = odbcReader.GetString(odbcReader.GetOrdinal("Size"));

                    double          dRotationX = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationX"));
                    double          dRotationY = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationY"));
                    double          dRotationZ = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationZ"));

                    // These are the cross member, rod, ring and fastener dimensions that are
                    // written onto the hanger type below.
                    double          dCrossMemberCenLen = odbcReader.GetDouble(odbcReader.GetOrdinal("CrossMemberCenLen"));
                    double          dCrossMemberRad = odbcReader.GetDouble(odbcReader.GetOrdinal("CrossMemberRad"));
                    double          dRodLen = odbcReader.GetDouble(odbcReader.GetOrdinal("RodLen"));
                    double          dRodRad = odbcReader.GetDouble(odbcReader.GetOrdinal("RodRad"));

                    double          dRingRad = odbcReader.GetDouble(odbcReader.GetOrdinal("RingRad"));
                    double          dFastenerLen = odbcReader.GetDouble(odbcReader.GetOrdinal("FastenerLen"));
                    double          dFastenerRad = odbcReader.GetDouble(odbcReader.GetOrdinal("FastenerRad"));
                    double          dFastenerHorizOffset = odbcReader.GetDouble(odbcReader.GetOrdinal("FastenerHorizOffset"));

                    // The rod length is appended to the type name to one decimal place, so each
                    // distinct rounded length gets its own type name. Example: "Clevis" with
                    // RodLen 12.34 becomes "Clevis - 12.3", and 12.36 becomes "Clevis - 12.4". No
                    // culture is passed, so the current culture chooses the decimal separator.
                    familyTypeName = familyTypeName + " - " + dRodLen.ToString("0.0");
                    //Hard code these temporarily
                    double          dCost = 0.0;

                    //update progress bar
                    m_iCurrent++;
                    m_iProgress = (((float)m_iCurrent / (float)m_iTotal) * 100.0F);
                    // The progress text works the same way as for the other kinds, labelled as a
                    // hanger.
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", System.Globalization.CultureInfo.InvariantCulture) + "%   Importing: Hanger, ID: " + lEltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    XYZ             xyzLocation = new XYZ(xCoor, yCoor, zCoor);
                    //Create Hanger type and set parameters according to remote table

                    using (SubTransaction trans = new SubTransaction(m_pDoc))
                    {
                        // This needs an enclosing open Transaction on m_pDoc.
                        trans.Start();

                        // The symbol is looked up with the suffixed type name, so hangers with
                        // different rod lengths resolve to different type names.
                        FamilySymbol pSym = GetFamilySymbolAndType(familyName, familyTypeName, m_pDoc);
                        if (pSym != null)
                        {
                            //Set Family Instance Parameters

                            Parameter isCrossMemCeLen = pSym.LookupParameter("CrossMemberCenLen");
                            // The lookup tries the short parameter names first; the fallbacks
                            // below use longer names for types that lack them.
                            Parameter isRodVertLen = pSym.LookupParameter("RodLen");

                            if (isCrossMemCeLen != null)
                            {
                                // The value is passed as a string with an inch mark and a point as
                                // decimal separator. Example: 24.5 is sent as 24.5".
                                // SetValueString then parses it as a length in inches rather than
                                // as the document's display unit.
                                isCrossMemCeLen.SetValueString(dCrossMemberCenLen.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"");
                            }
                            else
                            {
                                // If the type has no "CrossMemberCenLen" parameter, the value goes
                                // through SetParameterValueString under the name
                                // "CrossMemberCenterLen" instead.
                                SetParameterValueString(pSym, "CrossMemberCenterLen", dCrossMemberCenLen);
                            }
                            SetParameterValueString(pSym, "CrossMemberRad", dCrossMemberRad);

                            if (isRodVertLen != null)
                            {
                                // The rod length is written the same way as the cross member
                                // length, as inches, for example 36" for a RodLen of 36.
                                isRodVertLen.SetValueString(dRodLen.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"");
                            }
                            else
                            {
                                // This fallback uses the name "RodVerticalLength" when the type
                                // has no "RodLen" parameter.
                                SetParameterValueString(pSym, "RodVerticalLength", dRodLen);
                            }
                            // The remaining hanger dimensions go through SetParameterValueString
                            // under a single name each, with no fallback.
                            SetParameterValueString(pSym, "RodRad", dRodRad);
                            SetParameterValueString(pSym, "RingNominalRad", dRingRad);
                            SetParameterValueString(pSym, "FastenerLen", dFastenerLen);
                            SetParameterValueString(pSym, "FastenerRad", dFastenerRad);
                            SetParameterValueString(pSym, "FastenerHorizOffset", dFastenerHorizOffset);

                            pSym.LookupParameter("Type")?.Set(sType);
                            pSym.LookupParameter("Size")?.Set(sSize);
                            pSym.LookupParameter("Manufacturer")?.Set(sManufacturer);
                            pSym.LookupParameter("Description")?.Set(sDescription);

                            Parameter isURLParameter = pSym.LookupParameter("URL");
                            Parameter isCostParameter = pSym.LookupParameter("Cost");

                            Parameter isLossMethod = pSym.LookupParameter("Loss Method");

                            Parameter isDetailSheetLoc = pSym.LookupParameter("Detail Sheet Location");

                            if (isURLParameter != null)
                            {
                                isURLParameter.Set(m_pContractInfo.sUrl);
                            }
                            if (isCostParameter != null)
                            {
                                isCostParameter.Set(dCost);
                            }
                            if (isLossMethod != null)
                            {
                                // Hangers also receive the fixed integer 1 for Loss Method when
                                // the type has that parameter.
                                isLossMethod.Set(1);
                            }
                            if (isDetailSheetLoc != null)
                            {
                                if (m_DetSheetLocs.ContainsKey(lEltId))
                                {
                                    isDetailSheetLoc.Set(m_DetSheetLocs[lEltId]);
                                }
                            }
                        }
                        trans.Commit();
                    }

                    // Hangers pass π/2 (90°) as the first of the three extra angle arguments, and
                    // zero for the other two. The other creation methods pass zeros for all three.
                    double hangerDirectionRad = Math.PI / 2;
                    double rotAboutZ = 0.0;
                    double rotAboutX = 0.0;

                    // As with the other kinds, the row rotations orient the instance, and a null
                    // result means nothing was placed for this row.
                    FamilyInstance pInst = AddAndOrientFamilyInstance(
                                            m_pDoc,
                                            "Creating Hanger",
                                            familyName, familyTypeName,
                                            m_lConnectedEltIds, xyzLocation,
                                            lEltId, dRotationX, dRotationY, dRotationZ,
                                            hangerDirectionRad, rotAboutZ, rotAboutX
                                            );
                    // The count includes failed placements.
                    iNumCreated++;

                    if (pInst == null)
                    {
                        continue;
                    }
                    m_pContractInfo.SetContractorInfo(ref pInst);

                    ElementId colorId;
                    // Colour is applied as for the other kinds; an unknown ColorID leaves ColorMat
                    // unchanged.
                    if (m_ColorsMatMap.TryGetValue(lColor, out colorId))
                    {
                        Parameter isColorMatParameter = pInst.LookupParameter("ColorMat");
                        if (isColorMatParameter != null)
                        {
                            isColorMatParameter.Set(colorId);
                        }
                    }
                }
            }
            // The hanger loop ends here without any connector step, so hangers are never linked to
            // neighbouring elements.
            odbcReader.Close();

            return iNumCreated;
        }

        /// <summary>
        /// Places one flow device family instance for each row read through odbcCommandFlowDev. It
        /// follows the nozzle steps: type parameters, placement, contractor info, colour, then an
        /// optional upstream connection. Returns -1 if the run was already cancelled on entry;
        /// otherwise it returns the number of placement attempts.
        /// </summary>
        private long CreateFlowDevices
        (
            OdbcCommand             odbcCommandFlowDev,
            XYZ                     xyzOriginOffset
        )
        {
            long                iNumCreated = 0;
            OdbcDataReader      odbcReader;

            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            // Fetched before the loop for the connector angle tolerance used below.
            Autodesk.Revit.DB.Plumbing.PipeSettings pipeSettings = Autodesk.Revit.DB.Plumbing.PipeSettings.GetPipeSettings(m_pDoc);

            odbcReader = odbcCommandFlowDev.ExecuteReader();

            m_sProgress = "Progress: Starting Flow Devices";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            while (odbcReader.Read() && !m_pCreationConfig.bCancelled)
            {
                // Rows with a null FamilyName are skipped and not counted in the progress.
                if (!odbcReader.IsDBNull(odbcReader.GetOrdinal("FamilyName")))
                {
                    double      xCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                    double      yCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                    double      zCoor = odbcReader.GetDouble(odbcReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;

                    long        lEltId = odbcReader.GetInt32(odbcReader.GetOrdinal("EltId"));
                    long        lColor = odbcReader.GetInt32(odbcReader.GetOrdinal("ColorID"));
                    // Zero or below means there is no upstream connection for this device.
                    long        lConnectId = odbcReader.GetInt32(odbcReader.GetOrdinal("Connect1"));

                    string      sType = odbcReader.GetString(odbcReader.GetOrdinal("Type"));
                    string      sManufacturer = odbcReader.GetString(odbcReader.GetOrdinal("Manuf"));
                    string      sDescription = odbcReader.GetString(odbcReader.GetOrdinal("Description"));

                    string      familyName = odbcReader.GetString(odbcReader.GetOrdinal("FamilyName"));
                    string      familyTypeName = odbcReader.GetString(odbcReader.GetOrdinal("FamilyTypeName"));
                    string      sSize = odbcReader.GetString(odbcReader.GetOrdinal("Size"));

                    double      dRotationX = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationX"));
                    double      dRotationY = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationY"));
                    double      dRotationZ = odbcReader.GetDouble(odbcReader.GetOrdinal("RotationZ"));

                    // The run dimensions feed the type's outlet parameters, and UboltRad is
                    // written only when positive.
                    double      dRunLength = odbcReader.GetDouble(odbcReader.GetOrdinal("RunLength"));
                    double      dRunRadius = odbcReader.GetDouble(odbcReader.GetOrdinal("RunRadius"));
                    double      dUboltRad = odbcReader.GetDouble(odbcReader.GetOrdinal("UboltRad"));

                    //Hard code these temporarily
                    double      dCost = 0.0;

                    //update progress bar
                    m_iCurrent++;
                    m_iProgress = (((float)m_iCurrent / (float)m_iTotal) * 100.0F);
                    // The shared progress counters are advanced and shown with the flow device
                    // label.
                    m_sProgress = "Progress: " + m_iProgress.ToString("##.##", System.Globalization.CultureInfo.InvariantCulture) + "%   Importing: Flow Device, ID: " + lEltId;
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    XYZ             xyzLocation = new XYZ(xCoor, yCoor, zCoor);
                    //Create Flow Device type and set parameters according to remote table

                    using (SubTransaction trans = new SubTransaction(m_pDoc))
                    {
                        // This needs an enclosing open Transaction on m_pDoc.
                        trans.Start();

                        // These are type-level writes, shared by every flow device of the same
                        // family and type name.
                        FamilySymbol pSym = GetFamilySymbolAndType(familyName, familyTypeName, m_pDoc);

                        if (pSym != null)
                        {
                            //Set Family Instance Parameters
                            SetParameterValueString(pSym, "Outlet Nominal Radius", dRunRadius);
                            // RunRadius and RunLength are written to the type's outlet radius and
                            // outlet length every time, including when they are zero.
                            SetParameterValueString(pSym, "Outlet Length", dRunLength);
                            // A zero or negative U-bolt radius leaves the type's existing value in
                            // place.
                            if (dUboltRad > 0)
                            {
                                SetParameterValueString(pSym, "Ubolt Radius", dUboltRad);
                            }

                            pSym.LookupParameter("Type")?.Set(sType);
                            pSym.LookupParameter("Size")?.Set(sSize);
                            pSym.LookupParameter("Manufacturer")?.Set(sManufacturer);
                            pSym.LookupParameter("Description")?.Set(sDescription);

                            Parameter isURLParameter = pSym.LookupParameter("URL");
                            Parameter isCostParameter = pSym.LookupParameter("Cost");

                            Parameter isLossMethod = pSym.LookupParameter("Loss Method");

                            Parameter isDetailSheetLoc = pSym.LookupParameter("Detail Sheet Location");

                            if (isURLParameter != null)
                            {
                                isURLParameter.Set(m_pContractInfo.sUrl);
                            }
                            if (isCostParameter != null)
                            {
                                isCostParameter.Set(dCost);
                            }
                            if (isLossMethod != null)
                            {
                                // Flow device types also get the fixed integer 1 for Loss Method.
                                isLossMethod.Set(1);
                            }
                            if (isDetailSheetLoc != null)
                            {
                                if (m_DetSheetLocs.ContainsKey(lEltId))
                                {
                                    isDetailSheetLoc.Set(m_DetSheetLocs[lEltId]);
                                }
                            }
                        }
                        trans.Commit();

                    }

                    // Flow devices pass zeros for the extra angle arguments, so only the row
                    // rotations orient them.
                    FamilyInstance pInst = AddAndOrientFamilyInstance(
                                            m_pDoc,
                                            "Creating Flow Device",
                                            familyName, familyTypeName,
                                            m_lConnectedEltIds, xyzLocation,
                                            lEltId, dRotationX,
                                            dRotationY, dRotationZ,
                                            0.0, 0.0, 0.0
                                            );
                    // Failed placements still count toward the returned total.
                    iNumCreated++;

                    if (pInst == null)
                    {
                        continue;
                    }
                    m_pContractInfo.SetContractorInfo(ref pInst);

                    {
                        ElementId colorId;
                        // ColorID values missing from m_ColorsMatMap leave ColorMat unchanged.
                        if (m_ColorsMatMap.TryGetValue(lColor, out colorId))
                        {
                            Parameter isColorMatParameter = pInst.LookupParameter("ColorMat");
                            if (isColorMatParameter != null)
                            {
                                isColorMatParameter.Set(colorId);
                            }
                        }
                    }

                    //Set Connector Info
                    if (m_pCreationConfig.bConnectElts)
                    {
                        Connector upstreamConnector = null;
                        // The upstream connector is looked up only for positive Connect1 ids,
                        // using this device's location.
                        if (lConnectId > 0)
                        {
                            upstreamConnector = GetClosestConnectedConnector(
                                                    ref m_pDoc, ref m_lConnectedEltIds,
                                                    lConnectId, xyzLocation);
                        }

                        // The SubTransaction runs even when there is no upstream connector and so
                        // makes no change.
                        using (SubTransaction connectTransaction = new SubTransaction(m_pDoc))
                        {
                            connectTransaction.Start();

                            ConnectorSet connectors = GetConnectors(pInst);

                            foreach (Connector conn in connectors)
                            {
                                if (upstreamConnector != null &&
                                    !conn.IsConnected)
                                {
                                    if (!m_pCreationConfig.bStrictConn ||
                                        conn.Origin.IsAlmostEqualTo(
                                            upstreamConnector.Origin, FUZZYZERO))
                                    {
                                        // The * operator reverses the upstream direction just as
                                        // Multiply(-1.0) does in the other methods. Example:
                                        // upstream BasisZ (0,0,1) becomes (0,0,-1), so a device
                                        // connector facing (0,0,-1) measures 0 and passes the
                                        // tolerance check.
                                        if ((upstreamConnector.CoordinateSystem.BasisZ * -1.0).AngleTo(conn.CoordinateSystem.BasisZ)
                                            < pipeSettings.ConnectorTolerance)
                                        {
                                            conn.ConnectTo(upstreamConnector);
                                        }
                                    }
                                }
                            }
                            connectTransaction.Commit();
                        }
                    }
                }
            }
            // The reader is closed once the rows are exhausted or the run is cancelled.
            odbcReader.Close();

            // The count reports placement attempts, so callers cannot tell from it how many
            // placements returned null.
            return iNumCreated;
        }

    }
}

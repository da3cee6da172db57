/*
 * Reads union, valve and saddle rows from ODBC queries and places a Revit fitting for each row.
 * Saddles go through CreateMechTee. Unions and valves share CreateTableFittings and pass a lambda
 * that writes their own size columns onto the family type; the shared loop then sets the common
 * type data, places and orients the instance, colours it and links its connectors. The loop uses
 * the class's progress counters, cancellation flag, colour map, connected-element list and detail
 * sheet locations, as the other creators do.
 */
using System;
using System.Data.Odbc;
using System.Globalization;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace BranoRo
{
    public partial class CreatePipes : IExternalCommand
    {
        // Saddles strap onto a pipe with one outlet, as mechanical tees do; their table has the mechanical tees' columns.
        private long CreateSaddle(OdbcCommand odbcCommandSaddle, XYZ xyzOriginOffset)
        {
            // CreateMechTee's result is returned unchanged, so saddles are counted in the same way
            // as mechanical tees.
            return CreateMechTee(odbcCommandSaddle, xyzOriginOffset);
        }

        private long CreateUnion(OdbcCommand odbcCommandUnion, XYZ xyzOriginOffset)
        {
            // Union rows supply two nominal radii, a body radius and two lengths. The body length
            // is stored as a half of its absolute value, so a BodyLen of -6 or 6 becomes 3.
            return CreateTableFittings(odbcCommandUnion, xyzOriginOffset, "Union", (pSymbol, reader) =>
            {
                SetParameterValueString(pSymbol, "Nominal Radius 1", reader.GetDouble(reader.GetOrdinal("NomRad1")));
                SetParameterValueString(pSymbol, "Nominal Radius 2", reader.GetDouble(reader.GetOrdinal("NomRad2")));
                SetParameterValueString(pSymbol, "Body Radius", reader.GetDouble(reader.GetOrdinal("BodyRad")));
                SetParameterValueString(pSymbol, "Length 1", reader.GetDouble(reader.GetOrdinal("Length1")));
                SetParameterValueString(pSymbol, "Length 2", reader.GetDouble(reader.GetOrdinal("Length2")));
                SetParameterValueString(pSymbol, "Body Length Half", Math.Abs(reader.GetDouble(reader.GetOrdinal("BodyLen"))) / 2);
            });
        }

        private long CreateValves(OdbcCommand odbcCommandValve, XYZ xyzOriginOffset)
        {
            // Valves take the same values as unions except the body radius, and their radius
            // columns are named NominalRadius1 and NominalRadius2 rather than NomRad1 and NomRad2.
            return CreateTableFittings(odbcCommandValve, xyzOriginOffset, "Valve", (pSymbol, reader) =>
            {
                SetParameterValueString(pSymbol, "Nominal Radius 1", reader.GetDouble(reader.GetOrdinal("NominalRadius1")));
                SetParameterValueString(pSymbol, "Nominal Radius 2", reader.GetDouble(reader.GetOrdinal("NominalRadius2")));
                SetParameterValueString(pSymbol, "Length 1", reader.GetDouble(reader.GetOrdinal("Length1")));
                SetParameterValueString(pSymbol, "Length 2", reader.GetDouble(reader.GetOrdinal("Length2")));
                SetParameterValueString(pSymbol, "Body Length Half", Math.Abs(reader.GetDouble(reader.GetOrdinal("BodyLen"))) / 2);
            });
        }

        // Places a family instance for each row of a two-way fitting table, as CreateReducerAdapter does: the
        // row's family type gets its sizes and data, the instance its colour and contractor info, and it is
        // connected to the elements its Connect columns name.
        private long CreateTableFittings(OdbcCommand odbcCommand, XYZ xyzOriginOffset, string sKind, Action<FamilySymbol, OdbcDataReader> setSizes)
        {
            // Returning -1 when the run is already cancelled lets callers tell this case apart
            // from a table that produced zero fittings.
            if (m_pCreationConfig.bCancelled)
            {
                return -1;
            }

            long iTotalDrawn = 0;
            PipeSettings psSettings = PipeSettings.GetPipeSettings(m_pDoc);
            OdbcDataReader myOdbcReader = odbcCommand.ExecuteReader();
            m_sProgress = "Progress: Starting " + sKind + "s";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();
            // Cancellation is checked before each row, so a cancel stops the import after the
            // current row, and fittings already placed stay in the document.
            while (myOdbcReader.Read() && !m_pCreationConfig.bCancelled)
            {
                // Rows with no family name are skipped before m_iCurrent is incremented, so they
                // do not advance the progress percentage.
                if (myOdbcReader.IsDBNull(myOdbcReader.GetOrdinal("FamilyName")))
                {
                    continue;
                }
                // Database coordinates are shifted by the caller's origin offset before placement
                // and before the connector search below.
                XYZ pointXYZ = new XYZ(myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationX")) + xyzOriginOffset.X,
                                       myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y,
                                       myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z);
                int iEltId = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("EltId"));
                int iColorID = myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("ColorID"));
                // Connect1 and Connect2 hold the element ids this fitting should join. Values of
                // zero or less mean no target, and the connector step skips them.
                int[] iConnectors = { myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect1")), myOdbcReader.GetInt32(myOdbcReader.GetOrdinal("Connect2")) };
                string sFamilyName = myOdbcReader.GetString(myOdbcReader.GetOrdinal("FamilyName"));
                string sFamilyTypeName = myOdbcReader.GetString(myOdbcReader.GetOrdinal("FamilyTypeName"));

                m_iCurrent++;
                // For example, with m_iCurrent 5 and m_iTotal 200 the result is 2.5, which "##.##"
                // formats as "2.5".
                m_iProgress = (float)m_iCurrent / m_iTotal * 100;
                m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) + "%   Importing: " + sKind + ", ID: " + iEltId;
                SetStatusText(m_pRevitHandle, m_sProgress);
                UpdateProgressDialog();

                //Set parameters on Revit Family Symbol
                using (SubTransaction t = new SubTransaction(m_pDoc))
                {
                    // These writes go to the shared family type, so every instance of that type
                    // shows the values of the most recently read row.
                    t.Start();
                    FamilySymbol pSymbol = GetFamilySymbolAndType(sFamilyName, sFamilyTypeName, m_pDoc);
                    if (pSymbol != null)
                    {
                        // The size lambda runs first. Text fields are then set only where the
                        // family defines the parameter, because LookupParameter returns null for
                        // missing names.
                        setSizes(pSymbol, myOdbcReader);
                        pSymbol.LookupParameter("Type")?.Set(myOdbcReader.GetString(myOdbcReader.GetOrdinal("Type")));
                        pSymbol.LookupParameter("Size")?.Set(myOdbcReader.GetString(myOdbcReader.GetOrdinal("Size")));
                        pSymbol.LookupParameter("Manufacturer")?.Set(myOdbcReader.GetString(myOdbcReader.GetOrdinal("Manuf")));
                        pSymbol.LookupParameter("Description")?.Set(myOdbcReader.GetString(myOdbcReader.GetOrdinal("Description")));
                        Parameter pURLParameter = pSymbol.LookupParameter("URL");
                        Parameter pCostParameter = pSymbol.LookupParameter("Cost");
                        Parameter pLossParameter = pSymbol.LookupParameter("Loss Method");
                        Parameter pDetSheetLocParameter = pSymbol.LookupParameter("Detail Sheet Location");
                        if (pURLParameter != null)
                            pURLParameter.Set(m_pContractInfo.sUrl);
                        if (pCostParameter != null)
                            pCostParameter.Set(0.0);
                        if (pLossParameter != null)
                            pLossParameter.Set(1);
                        // A detail sheet location is written only when the element id has an entry
                        // in m_DetSheetLocs.
                        if (pDetSheetLocParameter != null && m_DetSheetLocs.ContainsKey(iEltId))
                            pDetSheetLocParameter.Set(m_DetSheetLocs[iEltId]);
                    }
                    t.Commit();
                }

                //Create Fitting
                FamilyInstance pFamInstance = AddAndOrientFamilyInstance(m_pDoc, "Creating " + sKind, sFamilyName, sFamilyTypeName, m_lConnectedEltIds, pointXYZ, iEltId,
                    myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationX")), myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationY")),
                    myOdbcReader.GetDouble(myOdbcReader.GetOrdinal("RotationZ")));
                if (pFamInstance == null)
                {
                    continue;
                }
                iTotalDrawn++;
                m_pContractInfo.SetContractorInfo(ref pFamInstance);
                ElementId typeID;
                Parameter pColorParameter = pFamInstance.LookupParameter("ColorMat");
                // The colour material is applied only when ColorID is in m_ColorsMatMap and the
                // instance has a ColorMat parameter.
                if (m_ColorsMatMap.TryGetValue(iColorID, out typeID) && pColorParameter != null)
                {
                    pColorParameter.Set(typeID);
                }

                if (m_pCreationConfig.bConnectElts)
                {
                    using (SubTransaction connectorWatch = new SubTransaction(m_pDoc))
                    {
                        connectorWatch.Start();
                        // For each target, the connector of that element nearest the fitting's
                        // location is found. It is then joined to the first free fitting connector
                        // whose direction is opposite to it within the pipe settings' angle
                        // tolerance. In strict mode that connector's origin must also match within
                        // FUZZYZERO. The break means each target is joined to at most one
                        // connector.
                        foreach (int iConnector in iConnectors)
                        {
                            Connector pConn = iConnector > 0 ? GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, iConnector, pointXYZ) : null;
                            foreach (Connector fi_cn in GetConnectors(pFamInstance))
                            {
                                if (pConn != null && !fi_cn.IsConnected
                                    && (!m_pCreationConfig.bStrictConn || fi_cn.Origin.IsAlmostEqualTo(pConn.Origin, FUZZYZERO))
                                    && (pConn.CoordinateSystem.BasisZ * -1.0).AngleTo(fi_cn.CoordinateSystem.BasisZ) < psSettings.ConnectorTolerance)
                                {
                                    fi_cn.ConnectTo(pConn);
                                    break;
                                }
                            }
                        }
                        connectorWatch.Commit();
                    }
                }
            }
            // The reader is closed only after the loop ends, whether all rows were read or the
            // loop stopped on cancellation.
            myOdbcReader.Close();

            return iTotalDrawn;
        }
    }
}

/*
 * Imports bushings, FDCs and tees from ODBC result sets into the Revit document, creating one
 * family instance for each usable row. All three methods follow the same path for each row. They
 * read the row, shift its location by the origin offset and advance the shared progress counters.
 * They then write the row's sizes and descriptive values onto the family type inside a
 * SubTransaction, and place and orient the instance. Finally they can connect its connectors to
 * elements placed earlier and apply a color material. The methods share the document, the progress
 * counters, the creation config flags, the connected-element list, and the detail-sheet and color
 * lookup maps.
 */
using System;
using System.Data.Odbc;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace BranoRo
{
	public partial class CreatePipes : IExternalCommand
	{
		/// <summary>
		/// Places one bushing for each row of odbcCommandBushing whose FamilyName is not null. The
		/// result counts every placement attempt, including those where AddAndOrientFamilyInstance
		/// returned null. A cancel requested during the loop ends it early and returns the partial
		/// count, so -1 only means cancellation was already set on entry. The method starts
		/// SubTransactions, which Revit allows only inside an open Transaction on m_pDoc, so the
		/// caller must have one running.
		/// </summary>
		private long CreateBushings(OdbcCommand odbcCommandBushing, XYZ xyzOriginOffset)
		{
			long result = 0L;
			// Cancellation is checked before the reader is opened, so a cancelled run executes no
			// query at all.
			if (m_pCreationConfig.bCancelled)
			{
				return -1L;
			}

			// Pipe settings are fetched once per call; their ConnectorTolerance is the angular
			// limit used when matching connectors further down.
			PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);


			OdbcDataReader odbcDataReader = odbcCommandBushing.ExecuteReader();
			m_sProgress = "Progress: Starting Bushings";
			SetStatusText(m_pRevitHandle, m_sProgress);
			UpdateProgressDialog();
			// Read() advances first and the cancel flag is then checked, so a cancel set while the
			// previous row was being handled stops the loop before this row is used.
			while (odbcDataReader.Read() && !m_pCreationConfig.bCancelled)
			{
				// Rows without a family name are skipped before m_iCurrent is incremented, so they
				// do not move the progress percentage.
				if (odbcDataReader.IsDBNull(odbcDataReader.GetOrdinal("FamilyName")))
				{
					continue;
				}

				// Database coordinates are translated by xyzOriginOffset one component at a time;
				// for example, a LocationX of 10.0 with an offset X of -2.5 places the bushing at
				// X 7.5.
				double x = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationX")) + xyzOriginOffset.X;
				double y = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
				double z = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
				// Integer columns are read as Int32 and widened to long; eltId is the key into
				// m_DetSheetLocs and colorId the key into m_ColorsMatMap.
				long eltId = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("EltId"));
				long colorId = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("ColorID"));
				// Connect1 and Connect2 are read without a null check, so those columns must hold
				// values; zero or less later means no connection on that side.
				long connect1Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect1"));
				long connect2Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect2"));
				double length1 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Length1"));
				double length2 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Length2"));
				double radius1 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Radius1"));
				double radius2 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Radius2"));
				string type = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Type"));
				string manufacturer = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Manuf"));
				odbcDataReader.GetString(odbcDataReader.GetOrdinal("Finish"));
				string description = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Description"));
				string familyName = odbcDataReader.GetString(odbcDataReader.GetOrdinal("FamilyName"));
				string familyTypeName = odbcDataReader.GetString(odbcDataReader.GetOrdinal("FamilyTypeName"));
				string size = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Size"));
				double rotationX = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationX"));
				double rotationY = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationY"));
				double rotationZ = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationZ"));
				// Cost is always written as zero to the type's Cost parameter.
				double cost = 0.0;
				m_iCurrent++;
				// m_iCurrent and m_iTotal are shared across the importers, so the percentage
				// covers the whole import rather than this table alone. For example, 37 of 200
				// gives 18.5, which the "##.##" format renders as "18.5". A value below 1, such as
				// 0.5, renders as ".5" because # suppresses the leading zero. Float division means
				// a zero m_iTotal yields Infinity or NaN rather than an exception.
				m_iProgress = (float)m_iCurrent / (float)m_iTotal * 100f;
				m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) +
				              "%   Importing: Bushing, ID: " + eltId;
				SetStatusText(m_pRevitHandle, m_sProgress);
				UpdateProgressDialog();
				XYZ pXYZ = new XYZ(x, y, z);
				// Parameters are edited on the FamilySymbol, so they apply to every instance of
				// that family type. A later row with the same family and type name overwrites the
				// values written here for earlier rows.
				using (SubTransaction subTransaction = new SubTransaction(m_pDoc))
				{
					subTransaction.Start();
					FamilySymbol familySymbol = GetFamilySymbolAndType(familyName, familyTypeName, m_pDoc);
					if (familySymbol != null)
					{
						// Bushing sizes are written unconditionally, zeros included, whereas the
						// FDC importer skips non-positive sizes.
						SetParameterValueString(familySymbol, "Nominal Radius 1", radius1);
						SetParameterValueString(familySymbol, "Nominal Radius 2", radius2);
						SetParameterValueString(familySymbol, "Length 1", length1);
						SetParameterValueString(familySymbol, "Length 2", length2);
						// The null-conditional Set calls skip parameters that the family does not
						// define instead of throwing.
						familySymbol.LookupParameter("Type")?.Set(type);
						familySymbol.LookupParameter("Size")?.Set(size);
						familySymbol.LookupParameter("Manufacturer")?.Set(manufacturer);
						familySymbol.LookupParameter("Description")?.Set(description);
						Parameter urlParam = familySymbol.LookupParameter("URL");
						Parameter costParam = familySymbol.LookupParameter("Cost");
						Parameter lossMethodParam = familySymbol.LookupParameter("Loss Method");
						Parameter detailSheetParam = familySymbol.LookupParameter("Detail Sheet Location");
						if (urlParam != null)
						{
							urlParam.Set(m_pContractInfo.sUrl);
						}

						if (costParam != null)
						{
							costParam.Set(cost);
						}

						if (lossMethodParam != null)
						{
							// Loss Method is set to the integer 1 for every element type imported
							// in these methods.
							lossMethodParam.Set(1);
						}

						// The detail sheet location is looked up by element id; rows with no entry
						// leave the parameter unchanged.
						if (detailSheetParam != null && m_DetSheetLocs.ContainsKey(eltId))
						{
							detailSheetParam.Set(m_DetSheetLocs[eltId]);
						}
					}

					subTransaction.Commit();
				}

				// Placement happens after the type edit has committed, so the new instance is
				// created from the type values just written.
				FamilyInstance familyInstance = AddAndOrientFamilyInstance(m_pDoc, "Creating Bushing", familyName, familyTypeName,
					m_lConnectedEltIds, pXYZ, eltId, rotationX, rotationY, rotationZ, 0.0, 0.0, 0.0);
				// The count is incremented before the null check, so a failed placement still
				// counts toward the result.
				result++;
				if (familyInstance != null)
				{
					// Contractor info is written onto the instance before any color or connection
					// work.
					m_pContractInfo.SetContractorInfo(ref familyInstance);
					// The color material is applied only when colorId has a mapping and the family
					// defines ColorMat. Bushings do this before the connection step because the
					// continue below skips everything after it when connecting is disabled.
					if (m_ColorsMatMap.TryGetValue(colorId, out var colorMatId))
					{
						Parameter colorMatParam = familyInstance.LookupParameter("ColorMat");
						if (colorMatParam != null)
						{
							colorMatParam.Set(colorMatId);
						}
					}

					// With connecting disabled the row ends here; its color has already been
					// applied above.
					if (!m_pCreationConfig.bConnectElts)
					{
						continue;
					}

					Connector connector1 = null;
					Connector connector2 = null;
					// Each positive id is resolved to the connector on that element closest to
					// this bushing's location; ids of zero or below leave the target null, and the
					// match below is then skipped.
					if (connect1Id > 0)
					{
						connector1 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect1Id, pXYZ);
					}

					if (connect2Id > 0)
					{
						connector2 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect2Id, pXYZ);
					}

					using (SubTransaction connectTransaction = new SubTransaction(m_pDoc))
					{
						connectTransaction.Start();
						// Each connector of the new bushing is tried against both targets in
						// order. A match needs a free connector and, when strict connection is on,
						// an origin within FUZZYZERO of the target's. The target's reversed Z axis
						// must also lie within ConnectorTolerance of this connector's Z axis, so
						// the two faces point at each other. For example, a connector facing
						// (1,0,0) matches a target facing (-1,0,0): reversing gives (1,0,0) and
						// the angle is 0.
						foreach (Connector connector in GetConnectors(familyInstance))
						{
							if (connector1 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
							                                                     connector.Origin.IsAlmostEqualTo(
								                                                     connector1.Origin, FUZZYZERO)) &&
							    connector1.CoordinateSystem.BasisZ.Multiply(-1.0)
								    .AngleTo(connector.CoordinateSystem.BasisZ) < pipeSettings.ConnectorTolerance)
							{
								connector.ConnectTo(connector1);
							}

							// This is the same test used for connector1, written as its negation
							// with continue. Because IsConnected is read again here, a connector
							// just joined to connector1 is not also joined to connector2.
							if (connector2 == null || connector.IsConnected || m_pCreationConfig.bStrictConn &&
							    !connector.Origin.IsAlmostEqualTo(connector2.Origin, FUZZYZERO) || !(connector2
								    .CoordinateSystem.BasisZ.Multiply(-1.0)
								    .AngleTo(connector.CoordinateSystem.BasisZ) < pipeSettings.ConnectorTolerance))
							{
								continue;
							}

							connector.ConnectTo(connector2);
						}

						connectTransaction.Commit();
					}
				}
			}

			// The reader is closed after the loop, whether it ran out of rows or stopped on
			// cancellation, before the count is returned.
			odbcDataReader.Close();

			return result;
		}

		/// <summary>
		/// Places one FDC for each row whose FamilyName is not null, in the same way as the bushing
		/// importer but with up to seven connection targets and optional dimension columns.
		/// Connection targets are resolved before the instance is placed, and the color is applied
		/// after the connection step. The return value follows the same rules: -1 if cancelled on
		/// entry, otherwise the number of placement attempts.
		/// </summary>
		private long CreateFdc(OdbcCommand odbcCommandFDC, XYZ xyzOriginOffset)
		{

			long result = 0L;
			if (m_pCreationConfig.bCancelled)
			{
				return -1L;
			}

			OdbcDataReader odbcDataReader = odbcCommandFDC.ExecuteReader();
			PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);
			m_sProgress = "Progress: Starting FDCs";
			SetStatusText(m_pRevitHandle, m_sProgress);
			UpdateProgressDialog();
			while (odbcDataReader.Read() && !m_pCreationConfig.bCancelled)
			{
				if (odbcDataReader.IsDBNull(odbcDataReader.GetOrdinal("FamilyName")))
				{
					continue;
				}

				double x = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationX")) + xyzOriginOffset.X;
				double y = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
				double z = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
				long eltId = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("EltId"));
				long colorId = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("ColorID"));
				long connect1Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect1"));
				long connect2Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect2"));
				// Connect1 to Connect3 must hold values. Connect4 to Connect7 may be null and then
				// stay 0, which the checks below treat as no connection.
				long connect3Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect3"));
				long connect4Id = 0L;
				long connect5Id = 0L;
				long connect6Id = 0L;
				long connect7Id = 0L;
				if (!odbcDataReader.IsDBNull(odbcDataReader.GetOrdinal("Connect4")))
				{
					connect4Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect4"));
				}

				if (!odbcDataReader.IsDBNull(odbcDataReader.GetOrdinal("Connect5")))
				{
					connect5Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect5"));
				}

				if (!odbcDataReader.IsDBNull(odbcDataReader.GetOrdinal("Connect6")))
				{
					connect6Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect6"));
				}

				if (!odbcDataReader.IsDBNull(odbcDataReader.GetOrdinal("Connect7")))
				{
					connect7Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect7"));
				}

				string type = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Type"));
				string manufacturer = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Manuf"));
				odbcDataReader.GetString(odbcDataReader.GetOrdinal("Finish"));
				string description = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Description"));
				string familyName = odbcDataReader.GetString(odbcDataReader.GetOrdinal("FamilyName"));
				string familyTypeName = odbcDataReader.GetString(odbcDataReader.GetOrdinal("FamilyTypeName"));
				string size = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Size"));
				double rotationX = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationX"));
				double rotationY = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationY"));
				double rotationZ = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationZ"));
				// The outlet, inlet and flush-length columns are read as doubles and written to
				// the type only when positive.
				double outletNomRad = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("OutletNomRad"));
				double outletLength = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("OutletLength"));
				double nominalInletRadius = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("NominalInletRadius"));
				double inlet1Length = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Inlet1Length"));
				double inlet2Length = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Inlet2Length"));
				double inlet3Length = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Inlet3Length"));
				double inletFlushLen1 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("InletFlushLen1"));
				double inletFlushLen2 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("InletFlushLen2"));
				double inletFlushLen3 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("InletFlushLen3"));
				double inletFlushLenA = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("InletFlushLenA"));
				double cost = 0.0;
				m_iCurrent++;
				m_iProgress = (float)m_iCurrent / (float)m_iTotal * 100f;
				m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) +
				              "%   Importing: FDC, ID: " + eltId;
				SetStatusText(m_pRevitHandle, m_sProgress);
				UpdateProgressDialog();
				XYZ pXYZ = new XYZ(x, y, z);
				using (SubTransaction subTransaction = new SubTransaction(m_pDoc))
				{
					subTransaction.Start();
					FamilySymbol familySymbol = GetFamilySymbolAndType(familyName, familyTypeName, m_pDoc);
					if (familySymbol != null)
					{
						// Each FDC dimension is written only when greater than zero, so a zero or
						// negative column leaves the type's current value in place. For example,
						// an OutletLength of 0 keeps whatever OutletLen the type already had,
						// possibly from an earlier row with the same type.
						if (outletNomRad > 0.0)
						{
							SetParameterValueString(familySymbol, "OutletNomRad", outletNomRad);
						}

						if (outletLength > 0.0)
						{
							SetParameterValueString(familySymbol, "OutletLen", outletLength);
						}

						if (nominalInletRadius > 0.0)
						{
							SetParameterValueString(familySymbol, "NomInletRad", nominalInletRadius);
						}

						if (inlet1Length > 0.0)
						{
							SetParameterValueString(familySymbol, "Inlet1Len", inlet1Length);
						}

						if (inlet2Length > 0.0)
						{
							SetParameterValueString(familySymbol, "Inlet2Len", inlet2Length);
						}

						if (inlet3Length > 0.0)
						{
							SetParameterValueString(familySymbol, "Inlet3Len", inlet3Length);
						}

						if (inletFlushLenA > 0.0)
						{
							SetParameterValueString(familySymbol, "InletFlushLenA", inletFlushLenA);
						}

						if (inletFlushLen3 > 0.0)
						{
							SetParameterValueString(familySymbol, "InletFlushLen3", inletFlushLen3);
						}

						if (inletFlushLen1 > 0.0)
						{
							SetParameterValueString(familySymbol, "InletFlushLen1", inletFlushLen1);
						}

						if (inletFlushLen2 > 0.0)
						{
							SetParameterValueString(familySymbol, "InletFlushLen2", inletFlushLen2);
						}

						familySymbol.LookupParameter("Type")?.Set(type);
						familySymbol.LookupParameter("Size")?.Set(size);
						familySymbol.LookupParameter("Manufacturer")?.Set(manufacturer);
						familySymbol.LookupParameter("Description")?.Set(description);
						Parameter urlParam = familySymbol.LookupParameter("URL");
						Parameter costParam = familySymbol.LookupParameter("Cost");
						Parameter lossMethodParam = familySymbol.LookupParameter("Loss Method");
						Parameter detailSheetParam = familySymbol.LookupParameter("Detail Sheet Location");
						if (urlParam != null)
						{
							urlParam.Set(m_pContractInfo.sUrl);
						}

						if (costParam != null)
						{
							costParam.Set(cost);
						}

						if (lossMethodParam != null)
						{
							lossMethodParam.Set(1);
						}

						if (detailSheetParam != null && m_DetSheetLocs.ContainsKey(eltId))
						{
							detailSheetParam.Set(m_DetSheetLocs[eltId]);
						}
					}

					subTransaction.Commit();
				}

				// Connection targets are resolved here, after the type edit commits but before the
				// FDC instance is placed.
				Connector connector1 = null;
				Connector connector2 = null;
				Connector connector3 = null;
				Connector connector4 = null;
				Connector connector5 = null;
				Connector connector6 = null;
				Connector connector7 = null;
				// Each positive id is resolved to the connector on that element closest to pXYZ;
				// zero ids, including nulls defaulted to 0, leave the target null.
				if (connect1Id > 0)
				{
					connector1 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect1Id, pXYZ);
				}

				if (connect2Id > 0)
				{
					connector2 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect2Id, pXYZ);
				}

				if (connect3Id > 0)
				{
					connector3 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect3Id, pXYZ);
				}

				if (connect4Id > 0)
				{
					connector4 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect4Id, pXYZ);
				}

				if (connect5Id > 0)
				{
					connector5 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect5Id, pXYZ);
				}

				if (connect6Id > 0)
				{
					connector6 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect6Id, pXYZ);
				}

				if (connect7Id > 0)
				{
					connector7 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect7Id, pXYZ);
				}

				// Placement happens only after the targets are resolved and the type edit has
				// committed.
				FamilyInstance familyInstance = AddAndOrientFamilyInstance(m_pDoc, "Creating FDC", familyName, familyTypeName,
					m_lConnectedEltIds, pXYZ, eltId, rotationX, rotationY, rotationZ, 0.0, 0.0, 0.0);
				// The count is incremented before the null check, so a failed placement still
				// counts.
				result++;
				if (familyInstance != null)
				{
					m_pContractInfo.SetContractorInfo(ref familyInstance);
					// The connection step runs only when bConnectElts is set; unlike in the
					// bushing importer, the color below is applied either way.
					if (m_pCreationConfig.bConnectElts)
					{
						using (SubTransaction connectTransaction = new SubTransaction(m_pDoc))
						{
							connectTransaction.Start();
							// Each FDC connector is tested against targets 1 to 7 in that order,
							// using the facing and origin test described for bushings. Once a
							// connector is joined, later checks in the same pass see it as
							// connected and skip it.
							foreach (Connector connector in GetConnectors(familyInstance))
							{
								if (connector1 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector1.Origin,
									                                                     FUZZYZERO)) &&
								    connector1.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector1);
								}

								if (connector2 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector2.Origin,
									                                                     FUZZYZERO)) &&
								    connector2.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector2);
								}

								if (connector3 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector3.Origin,
									                                                     FUZZYZERO)) &&
								    connector3.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector3);
								}

								if (connector4 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector4.Origin,
									                                                     FUZZYZERO)) &&
								    connector4.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector4);
								}

								if (connector5 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector5.Origin,
									                                                     FUZZYZERO)) &&
								    connector5.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector5);
								}

								if (connector6 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector6.Origin,
									                                                     FUZZYZERO)) &&
								    connector6.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector6);
								}

								if (connector7 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector7.Origin,
									                                                     FUZZYZERO)) &&
								    connector7.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector7);
								}
							}

							connectTransaction.Commit();
						}
					}

					// The color is applied after the connection step, and also when connecting is
					// disabled.
					if (m_ColorsMatMap.TryGetValue(colorId, out var colorMatId))
					{
						Parameter colorMatParam = familyInstance.LookupParameter("ColorMat");
						if (colorMatParam != null)
						{
							colorMatParam.Set(colorMatId);
						}
					}
				}
			}

			// The reader is closed after the loop ends by exhaustion or cancellation.
			odbcDataReader.Close();

			return result;
		}

		/// <summary>
		/// Places one tee for each row whose FamilyName is not null, with three connection targets
		/// plus end-prep depth and radius parameters for each branch. The order is: edit the type,
		/// resolve targets, place the instance, connect, then color. The return value follows the
		/// same rules as the other importers.
		/// </summary>
		private long CreateTees(OdbcCommand odbcCommandTees, XYZ xyzOriginOffset)
		{

			long result = 0L;
			if (m_pCreationConfig.bCancelled)
			{
				return -1L;
			}

			// The reader is opened only after the cancellation check, and the "Starting Tees"
			// status is shown before the first row is read.
			OdbcDataReader odbcDataReader = odbcCommandTees.ExecuteReader();
			m_sProgress = "Progress: Starting Tees";
			SetStatusText(m_pRevitHandle, m_sProgress);
			UpdateProgressDialog();
			PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);
			while (odbcDataReader.Read() && !m_pCreationConfig.bCancelled)
			{
				if (odbcDataReader.IsDBNull(odbcDataReader.GetOrdinal("FamilyName")))
				{
					continue;
				}

				double x = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationX")) + xyzOriginOffset.X;
				double y = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
				double z = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
				long eltId = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("EltId"));
				long colorId = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("ColorID"));
				long connect1Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect1"));
				long connect2Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect2"));
				// Connect1 to Connect3 are read without null checks, so these columns must hold
				// values; zero or below means no target.
				long connect3Id = odbcDataReader.GetInt32(odbcDataReader.GetOrdinal("Connect3"));
				string type = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Type"));
				string manufacturer = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Manuf"));
				odbcDataReader.GetString(odbcDataReader.GetOrdinal("Finish"));
				string description = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Description"));
				string familyName = odbcDataReader.GetString(odbcDataReader.GetOrdinal("FamilyName"));
				string familyTypeName = odbcDataReader.GetString(odbcDataReader.GetOrdinal("FamilyTypeName"));
				string size = odbcDataReader.GetString(odbcDataReader.GetOrdinal("Size"));
				double rotationX = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationX"));
				double rotationY = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationY"));
				double rotationZ = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("RotationZ"));
				double nomRad1 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("NomRad1"));
				double nomRad2 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("NomRad2"));
				double nomRad3 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("NomRad3"));
				double length1 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Length1"));
				double length2 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Length2"));
				double length3 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("Length3"));
				// End-prep depth and radius are read for each of the three branches and written to
				// the type further down.
				double endPrepDepth1 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("EndPrepDepth1"));
				double endPrepDepth2 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("EndPrepDepth2"));
				double endPrepRad1 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("EndPrepRad1"));
				double endPrepRad2 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("EndPrepRad2"));
				double endPrepDepth3 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("EndPrepDepth3"));
				double endPrepRad3 = odbcDataReader.GetDouble(odbcDataReader.GetOrdinal("EndPrepRad3"));
				double cost = 0.0;
				m_iCurrent++;
				m_iProgress = (float)m_iCurrent / (float)m_iTotal * 100f;
				m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) +
				              "%   Importing: Tee, ID: " + eltId;
				SetStatusText(m_pRevitHandle, m_sProgress);
				UpdateProgressDialog();
				XYZ pXYZ = new XYZ(x, y, z);
				// The targets are declared before the SubTransaction but assigned only after it
				// commits.
				Connector connector1 = null;
				Connector connector2 = null;
				Connector connector3 = null;
				using (SubTransaction subTransaction = new SubTransaction(m_pDoc))
				{
					subTransaction.Start();
					// The type edit runs only when looking up familyName with the type name
					// "Standard" returns a symbol; the requested familyTypeName symbol is then
					// fetched and edited.
					if (GetFamilySymbolAndType(familyName, "Standard", m_pDoc) != null)
					{
						FamilySymbol familySymbol = GetFamilySymbolAndType(familyName, familyTypeName, m_pDoc);
						// The tee's nominal radii and lengths are written unconditionally, zeros
						// included.
						SetParameterValueString(familySymbol, "Nominal Radius 1", nomRad1);
						SetParameterValueString(familySymbol, "Nominal Radius 2", nomRad2);
						SetParameterValueString(familySymbol, "Nominal Radius 3", nomRad3);
						SetParameterValueString(familySymbol, "Length 1", length1);
						SetParameterValueString(familySymbol, "Length 2", length2);
						SetParameterValueString(familySymbol, "Length 3", length3);
						familySymbol.LookupParameter("Type")?.Set(type);
						familySymbol.LookupParameter("Size")?.Set(size);
						familySymbol.LookupParameter("Manufacturer")?.Set(manufacturer);
						familySymbol.LookupParameter("Description")?.Set(description);
						Parameter urlParam = familySymbol.LookupParameter("URL");
						Parameter costParam = familySymbol.LookupParameter("Cost");
						Parameter lossMethodParam = familySymbol.LookupParameter("Loss Method");
						Parameter detailSheetParam = familySymbol.LookupParameter("Detail Sheet Location");
						if (urlParam != null)
						{
							urlParam.Set(m_pContractInfo.sUrl);
						}

						if (costParam != null)
						{
							costParam.Set(cost);
						}

						if (lossMethodParam != null)
						{
							lossMethodParam.Set(1);
						}

						// The end-prep values are written unconditionally, after Loss Method and
						// before the detail sheet location.
						SetParameterValueString(familySymbol, "EndPrepDepth1", endPrepDepth1);
						SetParameterValueString(familySymbol, "EndPrepDepth2", endPrepDepth2);
						SetParameterValueString(familySymbol, "EndPrepRad1", endPrepRad1);
						SetParameterValueString(familySymbol, "EndPrepRad2", endPrepRad2);
						SetParameterValueString(familySymbol, "EndPrepDepth3", endPrepDepth3);
						SetParameterValueString(familySymbol, "EndPrepRad3", endPrepRad3);
						if (detailSheetParam != null && m_DetSheetLocs.ContainsKey(eltId))
						{
							detailSheetParam.Set(m_DetSheetLocs[eltId]);
						}
					}

					subTransaction.Commit();
				}

				// Targets are resolved after the type edit and before placement, as in the FDC
				// importer.
				if (connect1Id > 0)
				{
					connector1 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect1Id, pXYZ);
				}

				if (connect2Id > 0)
				{
					connector2 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect2Id, pXYZ);
				}

				if (connect3Id > 0)
				{
					connector3 = GetClosestConnectedConnector(ref m_pDoc, ref m_lConnectedEltIds, connect3Id, pXYZ);
				}

				// The tee is placed with the row's rotations at the offset location, using the
				// type just edited.
				FamilyInstance familyInstance = AddAndOrientFamilyInstance(m_pDoc, "Creating Tee", familyName, familyTypeName,
					m_lConnectedEltIds, pXYZ, eltId, rotationX, rotationY, rotationZ, 0.0, 0.0, 0.0);
				// The count is incremented even when placement returned null.
				result++;
				if (familyInstance != null)
				{
					m_pContractInfo.SetContractorInfo(ref familyInstance);
					if (m_pCreationConfig.bConnectElts)
					{
						using (SubTransaction connectTransaction = new SubTransaction(m_pDoc))
						{
							connectTransaction.Start();
							// Targets 1 to 3 are tried in order for each tee connector, with the
							// same facing and optional strict-origin test; a connector joined to
							// an earlier target is skipped for the later ones.
							foreach (Connector connector in GetConnectors(familyInstance))
							{
								if (connector1 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector1.Origin,
									                                                     FUZZYZERO)) &&
								    connector1.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector1);
								}

								if (connector2 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector2.Origin,
									                                                     FUZZYZERO)) &&
								    connector2.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector2);
								}

								if (connector3 != null && !connector.IsConnected && (!m_pCreationConfig.bStrictConn ||
								                                                     connector.Origin.IsAlmostEqualTo(
									                                                     connector3.Origin,
									                                                     FUZZYZERO)) &&
								    connector3.CoordinateSystem.BasisZ.Multiply(-1.0)
									    .AngleTo(connector.CoordinateSystem.BasisZ) <
								    pipeSettings.ConnectorTolerance)
								{
									connector.ConnectTo(connector3);
								}
							}

							connectTransaction.Commit();
						}
					}

					// The color is applied after connecting, whether or not bConnectElts is set,
					// and only when the family defines ColorMat.
					if (m_ColorsMatMap.TryGetValue(colorId, out var colorMatId))
					{
						Parameter colorMatParam = familyInstance.LookupParameter("ColorMat");
						if (colorMatParam != null)
						{
							colorMatParam.Set(colorMatId);
						}
					}
				}
			}

			// The reader is closed after the loop, including when cancellation ends it early.
			odbcDataReader.Close();

			return result;
		}
	}
}

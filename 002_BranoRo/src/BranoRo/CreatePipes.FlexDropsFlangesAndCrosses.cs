/*
 * Builds flexible pipe drops, flanges and crosses in the open Revit document from rows read
 * through ODBC commands, shifting every database coordinate by a caller-supplied origin offset.
 * Flex drops take two passes: vertex rows are first grouped by parent into point lists, then each
 * drop row is matched to its list and drawn between two temporary cap fittings that provide the
 * end connectors. Flanges and crosses share one pattern: find the neighbour connectors named in
 * the row, set type parameters inside a subtransaction, place and orient an instance, then
 * optionally connect it to those neighbours. All three methods update the shared progress counters
 * and stop at the next row once the cancel flag is set.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

#endregion

namespace BranoRo
{
	/// <summary>
	/// Creates the Revit pipe network from an Access database.
	/// </summary>
	public partial class CreatePipes : IExternalCommand
	{
		/// <summary>
		/// Create the Flex Drops from an Access Database
		/// </summary>
		private long CreateFlexDrops(OdbcCommand odbcCommandFlexDrop,
			OdbcCommand odbcCommandFlexDropVerts, FlexPipeType standardFlexPipeType,
			XYZ xyzOriginOffset)
		{

			// Counts the drops created; the caller gets -1 instead when the import was already
			// cancelled before this step.
			long ulSuccesses = 0;

			if (m_pCreationConfig.bCancelled)
				return -1;

			m_sProgress = "Progress: Starting Flex Drops";
			SetStatusText(m_pRevitHandle, m_sProgress);
			UpdateProgressDialog();

			// Maps a drop's ParentID to its vertex chain, already offset and adjusted. A drop
			// whose chain hits a collinear vertex is left out, so it is never built.
			Dictionary<long, List<XYZ>> DictOfVertexPoints = new Dictionary<long, List<XYZ>>();

			OdbcDataReader odbcDataReaderFlexDropVertices = odbcCommandFlexDropVerts.ExecuteReader();
			List<XYZ> listXyz = new List<XYZ>();
			// -1 marks "no group yet", so the first row starts a group without storing anything.
			long lParentId = -1;
			XYZ xyzPrev = null, xyzDir = null;
			// Stays true while the current chain is usable; a vertex that continues straight on
			// clears it for the rest of that group.
			bool bStartFlex = true;

			//Vertex Points
			while (odbcDataReaderFlexDropVertices.Read() && !m_pCreationConfig.bCancelled)
			{
				// Rows must come grouped by ParentID. An ID that shows up again after a different
				// one would call Dictionary.Add with a duplicate key, which throws.
				long lNextParentId = odbcDataReaderFlexDropVertices.GetInt32(
					odbcDataReaderFlexDropVertices.GetOrdinal("ParentID"));
				double dX = odbcDataReaderFlexDropVertices.GetDouble(
					odbcDataReaderFlexDropVertices.GetOrdinal("LocX")) + xyzOriginOffset.X;
				double dY = odbcDataReaderFlexDropVertices.GetDouble(
					odbcDataReaderFlexDropVertices.GetOrdinal("LocY")) + xyzOriginOffset.Y;
				double dZ = odbcDataReaderFlexDropVertices.GetDouble(
					odbcDataReaderFlexDropVertices.GetOrdinal("LocZ")) + xyzOriginOffset.Z;

				//Parent ID
				if (lParentId != lNextParentId)
				{
					if (lParentId != -1)
					{
						// A copy is stored because listXyz is cleared and reused for the next
						// group straight after.
						if (bStartFlex)
							DictOfVertexPoints.Add(lParentId, new List<XYZ>(listXyz));

						xyzPrev = null;
						xyzDir = null;
						listXyz.Clear();
						bStartFlex = true;
					}
					lParentId = lNextParentId;
				}

				bool bAdd = true;
				if (xyzPrev != null)
				{
					XYZ xyzCurrent = new XYZ(dX, dY, dZ);

					// xyzDir points backwards, from the current vertex to the previous one, so a
					// straight continuation makes an angle of π with the next segment and a sharp
					// turn a small one.
					if (xyzDir != null && bAdd)
					{
						XYZ xyzPotVec = xyzCurrent - xyzPrev;
						double dVecAngle = xyzDir.AngleTo(xyzPotVec);

						// Sharp turns, where the angle falls between 0 and 2.0 rad, push the new
						// vertex along the previous heading in steps of 1/32 until the turn opens
						// up. The cap of 100 steps limits the shift to 3.125 units. Example: a run
						// along +X (xyzDir = (-1,0,0)) followed by a vertex 1 unit straight up
						// starts at π/2 ≈ 1.571; after 15 steps the vector is (0.469,0,1), whose
						// angle is just over 2.0, so the loop stops.
						int iStuckProtection = 0;
						while (dVecAngle > 0 && dVecAngle < 2.0 && iStuckProtection < 100)
						{
							iStuckProtection++;
							xyzCurrent -= xyzDir / 32.0;

							xyzPotVec = xyzCurrent - xyzPrev;
							dVecAngle = xyzDir.AngleTo(xyzPotVec);
						}

						// An angle of about π means the vertex lies straight on from the last
						// segment. The whole drop is then left out of the dictionary.
						if (dVecAngle >= Math.PI - FUZZYZERO)
							bStartFlex = false;

						dX = xyzCurrent.X;
						dY = xyzCurrent.Y;
						dZ = xyzCurrent.Z;
					}

					// The heading is taken from the adjusted point, so the next vertex is tested
					// against the shifted position.
					xyzDir = xyzPrev - new XYZ(dX, dY, dZ);
					xyzDir = xyzDir.Normalize();

				}


				if (bAdd)
				{
					xyzPrev = new XYZ(dX, dY, dZ);
					listXyz.Add(new XYZ(dX, dY, dZ));
				}
			}
			// The last group is never followed by a parent change, so it is stored here. If the
			// reader returned no rows, this stores an empty list under key -1.
			if (bStartFlex)
				DictOfVertexPoints.Add(lParentId, listXyz);

			odbcDataReaderFlexDropVertices.Close();

			OdbcDataReader odbcDataReaderFlexDrop = odbcCommandFlexDrop.ExecuteReader();

			// Holds the flex pipe types in the document; each drop row looks up its type by name
			// here.
			FilteredElementCollector collector = new FilteredElementCollector(m_pDoc)
					.OfCategory(BuiltInCategory.OST_FlexPipeCurves)
					.OfClass(typeof(ElementType));

			// The cap family only supplies correctly aimed connectors at each end of a drop; every
			// cap placed below is deleted again.
			FamilySymbol pCap = GetFamilySymbolAndType("MEP - Cap - Generic.rfa", "Standard", m_pDoc);
			// The first drop with at least two points places and deletes a pair of caps once
			// before the real ones.
			bool bStart = true;
			while (odbcDataReaderFlexDrop.Read() && !m_pCreationConfig.bCancelled)
			{
				long lEltId = odbcDataReaderFlexDrop.GetInt32(
				odbcDataReaderFlexDrop.GetOrdinal("EltId"));
				long lConnect1 = odbcDataReaderFlexDrop.GetInt32(
				   odbcDataReaderFlexDrop.GetOrdinal("Connect1"));
				long lConnect2 = odbcDataReaderFlexDrop.GetInt32(
				   odbcDataReaderFlexDrop.GetOrdinal("Connect2"));
				string sDescription = odbcDataReaderFlexDrop.GetString(
				   odbcDataReaderFlexDrop.GetOrdinal("Description"));
				double dInnerRadius = odbcDataReaderFlexDrop.GetDouble(
				   odbcDataReaderFlexDrop.GetOrdinal("InRadius"));
				double dOutRadius = odbcDataReaderFlexDrop.GetDouble(
				   odbcDataReaderFlexDrop.GetOrdinal("OutRadius"));

				m_iCurrent++;
				m_iProgress = (float)m_iCurrent / (float)m_iTotal * 100f;
				m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture)
								  + "%   Importing: Flex Drop, ID: " + lEltId;
				SetStatusText(m_pRevitHandle, m_sProgress);
				UpdateProgressDialog();

				FlexPipeType pFlexPipeType = null;
				// The type name is compared with Description, ignoring case; the first match wins.
				foreach (Element e in collector)
				{
					if (String.Compare(e.Name, sDescription, true) == 0)
					{
						pFlexPipeType = e as FlexPipeType;
						break;
					}
				}

				// When no type matches, the standard type is duplicated under the description's
				// name so later rows with the same description can find it.
				if (pFlexPipeType == null)
				{
					using (SubTransaction sTrans = new SubTransaction(m_pDoc))
					{
						sTrans.Start();
						pFlexPipeType = standardFlexPipeType.Duplicate(sDescription) as FlexPipeType;
						sTrans.Commit();
					}

				}

				// Sizes the cap to the drop's inner radius before any cap instance is placed, so
				// its connector matches the flex pipe.
				SetParameterValueString(pCap, "Nominal Radius", dInnerRadius);

				// Drops left out of the vertex pass, or with fewer than two points, are skipped
				// without counting a success.
				if (DictOfVertexPoints.TryGetValue(lEltId, out List<XYZ> xyzList))
				{
					if (xyzList.Count() > 1)
					{
						XYZ xyzLast = xyzList.Last();
						XYZ xyzFirst = xyzList.First();

						Connector Connect1 = null;
						Connector Connect2 = null;
						FamilyInstance CapInstance1 = null;
						FamilyInstance CapInstance2 = null;

						if (bStart)
						{
							CapInstance1 = m_pDoc.Create.NewFamilyInstance(
								xyzFirst, pCap, StructuralType.NonStructural);
							CapInstance2 = m_pDoc.Create.NewFamilyInstance(
								xyzLast, pCap, StructuralType.NonStructural);
							m_pDoc.Regenerate();

							if (CapInstance1 != null)
								m_pDoc.Delete(CapInstance1.Id);
							if (CapInstance2 != null)
								m_pDoc.Delete(CapInstance2.Id);
							bStart = false;
						}

						// Both connectors start null for each drop, so both caps are always placed
						// here.
						if (Connect1 == null)
						{
							CapInstance1 = m_pDoc.Create.NewFamilyInstance(
								xyzFirst, pCap, StructuralType.NonStructural);

							// The first cap must face along the first segment, from the first
							// vertex toward the second.
							XYZ xyzDirection = xyzList.ElementAt(1) - xyzFirst;
							xyzDirection = xyzDirection.Normalize();

							ConnectorSet Cap1Connectors = GetConnectors(CapInstance1);
							if (Cap1Connectors != null)
							{
								foreach (Connector c in Cap1Connectors)
								{
									// The cross product gives an axis perpendicular to both the
									// wanted direction and the connector's Z axis. When the two
									// are parallel or opposite, the result has zero length and the
									// connector's X axis is used.
									XYZ xyzCrossProd = xyzDirection.CrossProduct(c.CoordinateSystem.BasisZ);
									xyzCrossProd = xyzCrossProd.Normalize();
									if (xyzCrossProd.IsZeroLength())
										xyzCrossProd = c.CoordinateSystem.BasisX;   // parallel or opposite: any axis across the connector

									// This is the turn about that axis that carries the wanted
									// direction onto the connector's Z axis; its sign depends on
									// the axis orientation.
									double dAngle = xyzDirection.AngleOnPlaneTo(
										c.CoordinateSystem.BasisZ, xyzCrossProd);

									CapInstance1.Location.Rotate(Line.CreateBound(
										xyzFirst, xyzFirst + xyzCrossProd), dAngle);

									// If the first turn did not line the connector up, the turn
									// went the wrong way. Turning back by twice the angle gives a
									// net turn of -dAngle.
									if (!c.CoordinateSystem.BasisZ.IsAlmostEqualTo(xyzDirection, FUZZYZERO))
									{
										CapInstance1.Location.Rotate(
											Line.CreateBound(xyzFirst, xyzFirst + xyzCrossProd), dAngle * -2.0);
									}

									// After rotating, the cap is moved so that the connector
									// origin, not the family origin, sits exactly on the end
									// vertex.
									CapInstance1.Location.Move(xyzFirst - c.Origin);
									// With several connectors, the last one handled in this loop
									// is the one kept.
									Connect1 = c;
								}
							}
						}

						if (Connect2 == null)
						{
							CapInstance2 = m_pDoc.Create.NewFamilyInstance(
								xyzLast, pCap, StructuralType.NonStructural);

							// The second cap faces along the last segment, from the last vertex
							// back toward the one before it.
							XYZ xyzDirection = xyzList.ElementAt(xyzList.Count - 2) - xyzLast;
							xyzDirection = xyzDirection.Normalize();

							ConnectorSet Cap1Connectors = GetConnectors(CapInstance2);
							if (Cap1Connectors != null)
							{
								foreach (Connector c in Cap1Connectors)
								{
									XYZ xyzCrossProd = xyzDirection.CrossProduct(c.CoordinateSystem.BasisZ);
									xyzCrossProd = xyzCrossProd.Normalize();
									if (xyzCrossProd.IsZeroLength())
										xyzCrossProd = c.CoordinateSystem.BasisX;   // parallel or opposite: any axis across the connector

									double dAngle = xyzDirection.AngleOnPlaneTo(
										c.CoordinateSystem.BasisZ, xyzCrossProd);

									CapInstance2.Location.Rotate(Line.CreateBound(
										xyzLast, xyzLast + xyzCrossProd), dAngle);

									if (!c.CoordinateSystem.BasisZ.IsAlmostEqualTo(xyzDirection, FUZZYZERO))
									{
										CapInstance2.Location.Rotate(
											Line.CreateBound(xyzLast, xyzLast + xyzCrossProd), dAngle * -2.0);
									}

									CapInstance2.Location.Move(xyzLast - c.Origin);
									Connect2 = c;
								}
							}
						}

						FlexPipe pCreatedFlex = null;
						if (Connect1 != null && Connect2 != null)
						{
							// Connect1 already supplies the start point, so the first vertex is
							// removed and only the remaining points are passed. This also shortens
							// the list held in the dictionary.
							xyzList.RemoveAt(0);

							pCreatedFlex = m_pDoc.Create.NewFlexPipe(Connect1, xyzList, pFlexPipeType);
							ulSuccesses++;

							// The new flex pipe's free end is joined to the second cap's
							// connector, which sits on the last vertex.
							foreach (Connector c in pCreatedFlex.ConnectorManager.Connectors)
							{
								if (!c.IsConnected)
									c.ConnectTo(Connect2);
							}

						}
						else if (Connect1 != null)
						{
							pCreatedFlex = m_pDoc.Create.NewFlexPipe(Connect1, xyzList, pFlexPipeType);
							ulSuccesses++;
						}

						//Update the flex pipe diameter
						if (pCreatedFlex != null)
						{
							// The diameter is written as an inch string: an inner radius of 0.375
							// gives "0.75\"".
							pCreatedFlex.get_Parameter(
								BuiltInParameter.RBS_FLEXPIPE_DIAMETER).SetValueString(
								((dInnerRadius * 2).ToString(CultureInfo.InvariantCulture)) + "\"");
						}

						// Regeneration runs before the caps are deleted, so the pipe's geometry is
						// settled while the cap connectors still exist.
						if (CapInstance1 != null || CapInstance2 != null)
						{
							m_pDoc.Regenerate();

							if (CapInstance1 != null)
								m_pDoc.Delete(CapInstance1.Id);
							if (CapInstance2 != null)
								m_pDoc.Delete(CapInstance2.Id);
						}
					}
				}
			}

			odbcDataReaderFlexDrop.Close();
			collector.Dispose();
		return ulSuccesses; }

		/// <summary>
		/// Create the Flanges from an Access Database
		/// </summary>
		private long CreateFlanges(OdbcCommand odbcCommandFlange, XYZ xyzOriginOffset)
		{

			// Counts the rows sent to placement, including ones where no instance came back; -1
			// means cancelled before starting.
			long ulSuccesses = 0;

			if (m_pCreationConfig.bCancelled)
				return -1;

			// Supplies ConnectorTolerance, the largest angle allowed between facing connectors
			// when they are joined below.
			PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);

			OdbcDataReader odbcDataReaderFlange = odbcCommandFlange.ExecuteReader();

			m_sProgress = "Progress: Starting Flanges";
			SetStatusText(m_pRevitHandle, m_sProgress);
			UpdateProgressDialog();

			while (odbcDataReaderFlange.Read() && !m_pCreationConfig.bCancelled)
			{
				// Rows with no family name are skipped without counting toward progress.
				if (!odbcDataReaderFlange.IsDBNull(
					odbcDataReaderFlange.GetOrdinal("FamilyName")))
				{
					double dX = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("LocationX")) + xyzOriginOffset.X;
					double dY = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
					double dZ = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
					long lEltId = odbcDataReaderFlange.GetInt32(
						odbcDataReaderFlange.GetOrdinal("EltId"));
					long lColorId = odbcDataReaderFlange.GetInt32(
						odbcDataReaderFlange.GetOrdinal("ColorID"));
					long lConnect1 = odbcDataReaderFlange.GetInt32(
						odbcDataReaderFlange.GetOrdinal("Connect1"));
					long lConnect2 = odbcDataReaderFlange.GetInt32(
						odbcDataReaderFlange.GetOrdinal("Connect2"));
					string sType = odbcDataReaderFlange.GetString(
						odbcDataReaderFlange.GetOrdinal("Type"));
					string sManufacturer = odbcDataReaderFlange.GetString(
						odbcDataReaderFlange.GetOrdinal("Manuf"));
					string sFinish = odbcDataReaderFlange.GetString(
						odbcDataReaderFlange.GetOrdinal("Finish"));
					string sDescription = odbcDataReaderFlange.GetString(
						odbcDataReaderFlange.GetOrdinal("Description"));
					string sFamilyName = odbcDataReaderFlange.GetString(
						odbcDataReaderFlange.GetOrdinal("FamilyName"));
					string sFamilyTypeName = odbcDataReaderFlange.GetString(
						odbcDataReaderFlange.GetOrdinal("FamilyTypeName"));
					string sSize = odbcDataReaderFlange.GetString(
						odbcDataReaderFlange.GetOrdinal("Size"));
					double dRotationX = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("RotationX"));
					double dRotationY = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("RotationY"));
					double dRotationZ = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("RotationZ"));
					double dNominalRadius = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("NominalRadius"));
					double dWidth1 = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("Width1"));
					double dWidth2 = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("Width2"));
					double dFlangeRadius = odbcDataReaderFlange.GetDouble(
						odbcDataReaderFlange.GetOrdinal("FlangeRadius"));

					double dPartCost = 0;


					// Progress is the running share of all rows across the import: for example 5
					// of 200 shows "2.5%".
					m_iCurrent++;
					m_iProgress = (float)m_iCurrent / (float)m_iTotal * 100f;
					m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture)
										+ "%   Importing: Flange, ID: " + lEltId;
					SetStatusText(m_pRevitHandle, m_sProgress);
					UpdateProgressDialog();

					XYZ xyzPosition = new XYZ(dX, dY, dZ);

					// Connect IDs of zero or less mean no neighbour on that side. Otherwise the
					// neighbour connector nearest the flange position is looked up.
					Connector Connect1 = null;
					Connector Connect2 = null;
					if (lConnect1 > 0)
						Connect1 = GetClosestConnectedConnector(
							ref m_pDoc, ref m_lConnectedEltIds,
							lConnect1, xyzPosition);
					if (lConnect2 > 0)
						Connect2 = GetClosestConnectedConnector(
							ref m_pDoc, ref m_lConnectedEltIds,
							lConnect2, xyzPosition);

					// Type parameters are set before placement, so the instance placed below is
					// created from the updated type. Because they belong to the type, other
					// instances of it pick up the same values.
					using (SubTransaction sTrans = new SubTransaction(m_pDoc))
					{
						sTrans.Start();

						FamilySymbol pFamilySymbol = GetFamilySymbolAndType(
							sFamilyName, sFamilyTypeName, m_pDoc);

						if (pFamilySymbol != null)
						{
							SetParameterValueString(pFamilySymbol, "Nominal Radius", dNominalRadius);

							// Two positive widths select the parameters of a flange with two
							// widths; otherwise Width1 is used as the single flange width.
							if (dWidth1 > 0.00 && dWidth2 > 0.00)
							{
								SetParameterValueString(pFamilySymbol, "Width 1", dWidth1);
								SetParameterValueString(pFamilySymbol, "Width 2", dWidth2);
								SetParameterValueString(pFamilySymbol, "Outside Radius 1", dFlangeRadius);
							}
							else
							{
								SetParameterValueString(pFamilySymbol, "Flange Width", dWidth1);
								SetParameterValueString(pFamilySymbol, "Outside Radius", dFlangeRadius);
							}

							// Each text parameter is set only if the family defines it; missing
							// ones are ignored.
							pFamilySymbol.LookupParameter("Type")?.Set(sType);
							pFamilySymbol.LookupParameter("Size")?.Set(sSize);
							pFamilySymbol.LookupParameter("Manufacturer")?.Set(sManufacturer);
							pFamilySymbol.LookupParameter("Description")?.Set(sDescription);
							Parameter pURLParam = pFamilySymbol.LookupParameter("URL");
							Parameter pCostParam = pFamilySymbol.LookupParameter("Cost");
							Parameter pLossParam = pFamilySymbol.LookupParameter("Loss Method");
							Parameter pSheetLocParam = pFamilySymbol.LookupParameter("Detail Sheet Location");

							if (pURLParam != null)
							{
								pURLParam.Set(m_pContractInfo.sUrl);
							}
							if (pCostParam != null)
							{
								pCostParam.Set(dPartCost);
							}
							if (pLossParam != null)
							{
								pLossParam.Set(1);
							}

							if (pSheetLocParam != null)
							{
								// A detail sheet location is written only for elements that have
								// an entry in the map.
								if (m_DetSheetLocs.ContainsKey(lEltId))
									pSheetLocParam.Set(m_DetSheetLocs[lEltId]);
							}

						}

						sTrans.Commit();
					}

					// The three trailing angle arguments are all zero for flanges.
					FamilyInstance flange = AddAndOrientFamilyInstance(
						m_pDoc, "Creating Flange", sFamilyName, sFamilyTypeName,
						m_lConnectedEltIds, xyzPosition, lEltId,
						dRotationX, dRotationY, dRotationZ, 0.0, 0.0, 0.00);

					// Counted whether or not an instance was returned.
					ulSuccesses++;

					if (flange != null)
					{
						m_pContractInfo.SetContractorInfo(ref flange);

						ElementId pColorId;
						// The colour material is applied only when the row's ColorID is mapped and
						// the family has a ColorMat parameter.
						if (m_ColorsMatMap.TryGetValue(lColorId, out pColorId))
						{
							Parameter pMatParam = flange.LookupParameter("ColorMat");
							if (pMatParam != null)
								pMatParam.Set(pColorId);
						}

						if (m_pCreationConfig.bConnectElts)
						{
							using (SubTransaction sTrans = new SubTransaction(m_pDoc))
							{
								sTrans.Start();

								ConnectorSet pConnectors = GetConnectors(flange);
								foreach (Connector con in pConnectors)
								{
									if (Connect1 != null && !con.IsConnected)
									{
										// In strict mode the two connector origins must also
										// coincide within FUZZYZERO. Otherwise only their
										// directions are compared.
										if (!m_pCreationConfig.bStrictConn ||
											con.Origin.IsAlmostEqualTo(Connect1.Origin, FUZZYZERO))
										{
											//Do a Dot Product to get connection
											if ((Connect1.CoordinateSystem.BasisZ * -1.0).AngleTo(
													con.CoordinateSystem.BasisZ) < pipeSettings.ConnectorTolerance)
											{
												// Joined only when the neighbour's flipped Z axis is
												// within tolerance of this connector's Z axis,
												// meaning the two face each other. For example, a
												// neighbour Z of (1,0,0) matches a flange Z of
												// (-1,0,0).
												con.ConnectTo(Connect1);
											}
										}
									}
									// A connector joined to Connect1 above now reports
									// IsConnected, so it is not also offered to Connect2.
									if (Connect2 != null && !con.IsConnected)
									{
										if (!m_pCreationConfig.bStrictConn ||
											con.Origin.IsAlmostEqualTo(Connect2.Origin, FUZZYZERO))
										{
											if ((Connect2.CoordinateSystem.BasisZ * -1.0).AngleTo(
													con.CoordinateSystem.BasisZ) < pipeSettings.ConnectorTolerance)
											{
												con.ConnectTo(Connect2);
											}
										}
									}
								}
								sTrans.Commit();
							}
						}
					}
				}
			}

			odbcDataReaderFlange.Close();

			return ulSuccesses;

		}

		/// <summary>
		/// Create the Crosses from an Access Database
		/// </summary>
		private long CreateCrosses(OdbcCommand odbcCommandCross, XYZ xyzOriginOffset)
		{

			long ulSuccesses = 0;

			// Same flow as for flanges, extended to four neighbour connectors and four sets of
			// branch parameters.
			if (m_pCreationConfig.bCancelled)
				return -1;

			PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);

			OdbcDataReader odbcDataReaderCross = odbcCommandCross.ExecuteReader();

			m_sProgress = "Progress: Starting Cross";
			SetStatusText(m_pRevitHandle, m_sProgress);
			UpdateProgressDialog();

			while (odbcDataReaderCross.Read() && !m_pCreationConfig.bCancelled)
			{
				// Rows with no family name are skipped without counting toward progress.
				if (!odbcDataReaderCross.IsDBNull(
					odbcDataReaderCross.GetOrdinal("FamilyName")))
				{

					double dX = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("LocationX")) + xyzOriginOffset.X;
					double dY = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
					double dZ = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
					long lEltId = odbcDataReaderCross.GetInt32(
						odbcDataReaderCross.GetOrdinal("EltId"));
					long lColorId = odbcDataReaderCross.GetInt32(
						odbcDataReaderCross.GetOrdinal("ColorID"));
					long lConnect1 = odbcDataReaderCross.GetInt32(
						odbcDataReaderCross.GetOrdinal("Connect1"));
					long lConnect2 = odbcDataReaderCross.GetInt32(
						odbcDataReaderCross.GetOrdinal("Connect2"));
					long lConnect3 = odbcDataReaderCross.GetInt32(
						odbcDataReaderCross.GetOrdinal("Connect3"));
					long lConnect4 = odbcDataReaderCross.GetInt32(
						odbcDataReaderCross.GetOrdinal("Connect4"));
					string sType = odbcDataReaderCross.GetString(
						odbcDataReaderCross.GetOrdinal("Type"));
					string sManufacturer = odbcDataReaderCross.GetString(
						odbcDataReaderCross.GetOrdinal("Manuf"));
					string sFinish = odbcDataReaderCross.GetString(
						odbcDataReaderCross.GetOrdinal("Finish"));
					string sDescription = odbcDataReaderCross.GetString(
						odbcDataReaderCross.GetOrdinal("Description"));
					string sFamilyName = odbcDataReaderCross.GetString(
						odbcDataReaderCross.GetOrdinal("FamilyName"));
					string sFamilyTypeName = odbcDataReaderCross.GetString(
						odbcDataReaderCross.GetOrdinal("FamilyTypeName"));
					string sSize = odbcDataReaderCross.GetString(
						odbcDataReaderCross.GetOrdinal("Size"));
					double dRotationX = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("RotationX"));
					double dRotationY = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("RotationY"));
					double dRotationZ = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("RotationZ"));
					double dNominalRadius1 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("NominalRadius1"));
					double dNominalRadius2 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("NominalRadius2"));
					double dNominalRadius3 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("NominalRadius3"));
					double dNominalRadius4 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("NominalRadius4"));
					double dLength1 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("Length1"));
					double dLength2 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("Length2"));
					double dLength3 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("Length3"));
					double dLength4 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("Length4"));
					double dEndPrepDepth1 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("EndPrepDepth1"));
					double dEndPrepDepth2 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("EndPrepDepth2"));
					double dEndPrepRad1 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("EndPrepRad1"));
					double dEndPrepRad2 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("EndPrepRad2"));
					double dEndPrepDepth3 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("EndPrepDepth3"));
					double dEndPrepDepth4 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("EndPrepDepth4"));
					double dEndPrepRad3 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("EndPrepRad3"));
					double dEndPrepRad4 = odbcDataReaderCross.GetDouble(
						odbcDataReaderCross.GetOrdinal("EndPrepRad4"));

					double dPartCost = 0;


					m_iCurrent++;
					m_iProgress = (float)m_iCurrent / (float)m_iTotal * 100f;
					m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture)
										+ "%   Importing: Cross, ID: " + lEltId;
					SetStatusText(m_pRevitHandle, m_sProgress);
					UpdateProgressDialog();

					XYZ xyzPosition = new XYZ(dX, dY, dZ);

					// Each of the four sides is looked up separately; a zero or negative ID leaves
					// that side unconnected.
					Connector Connect1 = null;
					Connector Connect2 = null;
					Connector Connect3 = null;
					Connector Connect4 = null;
					if (lConnect1 > 0)
						Connect1 = GetClosestConnectedConnector(
							ref m_pDoc, ref m_lConnectedEltIds,
							lConnect1, xyzPosition);
					if (lConnect2 > 0)
						Connect2 = GetClosestConnectedConnector(
							ref m_pDoc, ref m_lConnectedEltIds,
							lConnect2, xyzPosition);
					if (lConnect3 > 0)
						Connect3 = GetClosestConnectedConnector(
							ref m_pDoc, ref m_lConnectedEltIds,
							lConnect3, xyzPosition);
					if (lConnect4 > 0)
						Connect4 = GetClosestConnectedConnector(
							ref m_pDoc, ref m_lConnectedEltIds,
							lConnect4, xyzPosition);
					
					// All type parameters, including branch radii, lengths and end preparations,
					// are written before the instance is placed from this type.
					using (SubTransaction sTrans = new SubTransaction(m_pDoc))
					{
						sTrans.Start();

						FamilySymbol pFamilySymbol = GetFamilySymbolAndType(
							sFamilyName, sFamilyTypeName, m_pDoc);

						if (pFamilySymbol != null)
						{
							SetParameterValueString(pFamilySymbol, "Nominal Radius 1", dNominalRadius1);
							SetParameterValueString(pFamilySymbol, "Nominal Radius 2", dNominalRadius2);
							SetParameterValueString(pFamilySymbol, "Nominal Radius 3", dNominalRadius3);
							SetParameterValueString(pFamilySymbol, "Nominal Radius 4", dNominalRadius4);
							SetParameterValueString(pFamilySymbol, "Length 1", dLength1);
							SetParameterValueString(pFamilySymbol, "Length 2", dLength2);
							SetParameterValueString(pFamilySymbol, "Length 3", dLength3);
							SetParameterValueString(pFamilySymbol, "Length 4", dLength4);

							pFamilySymbol.LookupParameter("Type")?.Set(sType);
							pFamilySymbol.LookupParameter("Size")?.Set(sSize);
							pFamilySymbol.LookupParameter("Manufacturer")?.Set(sManufacturer);
							pFamilySymbol.LookupParameter("Description")?.Set(sDescription);
							Parameter pURLParam = pFamilySymbol.LookupParameter("URL");
							Parameter pCostParam = pFamilySymbol.LookupParameter("Cost");
							Parameter pLossParam = pFamilySymbol.LookupParameter("Loss Method");
							Parameter pSheetLocParam = pFamilySymbol.LookupParameter("Detail Sheet Location");
							
							if (pURLParam != null)
							{
								pURLParam.Set(m_pContractInfo.sUrl);
							}
							if (pCostParam != null)
							{
								pCostParam.Set(dPartCost);
							}
							if (pLossParam != null)
							{
								pLossParam.Set(1);
							}

							SetParameterValueString(pFamilySymbol, "EndPrepDepth1", dEndPrepDepth1);
							SetParameterValueString(pFamilySymbol, "EndPrepDepth2", dEndPrepDepth2);
							SetParameterValueString(pFamilySymbol, "EndPrepRad1", dEndPrepRad1);
							SetParameterValueString(pFamilySymbol, "EndPrepRad2", dEndPrepRad2);
							SetParameterValueString(pFamilySymbol, "EndPrepDepth3", dEndPrepDepth3);
							SetParameterValueString(pFamilySymbol, "EndPrepDepth4", dEndPrepDepth4);
							SetParameterValueString(pFamilySymbol, "EndPrepRad3", dEndPrepRad3);
							SetParameterValueString(pFamilySymbol, "EndPrepRad4", dEndPrepRad4);

							if (pSheetLocParam != null)
							{
								if (m_DetSheetLocs.ContainsKey(lEltId))
									pSheetLocParam.Set(m_DetSheetLocs[lEltId]);
							}
						}

						sTrans.Commit();
					}

					// Unlike flanges, the last of the three trailing angle arguments here is π/2.
					FamilyInstance cross = AddAndOrientFamilyInstance(
						m_pDoc, "Creating Cross", 
						sFamilyName, sFamilyTypeName,
						m_lConnectedEltIds, xyzPosition, lEltId,
						dRotationX, dRotationY, dRotationZ,
						0.0, 0.0, Math.PI / 2);

					// Counted whether or not an instance was returned.
					ulSuccesses++;

					if (cross != null)
					{
						m_pContractInfo.SetContractorInfo(ref cross);

						ElementId pColorId;
						if (m_ColorsMatMap.TryGetValue(lColorId, out pColorId))
						{
							Parameter pMatParam = cross.LookupParameter("ColorMat");
							if (pMatParam != null)
								pMatParam.Set(pColorId);
						}

						if (m_pCreationConfig.bConnectElts)
						{
							using (SubTransaction sTrans = new SubTransaction(m_pDoc))
							{
								sTrans.Start();

								ConnectorSet pConnectors = GetConnectors(cross);
								// Each cross connector is offered to the neighbours in order 1 to
								// 4 and keeps the first one that passes the position and direction
								// tests. Later neighbours are skipped once it is connected.
								foreach (Connector con in pConnectors)
								{
									if (Connect1 != null && !con.IsConnected)
									{
										if (!m_pCreationConfig.bStrictConn || 
											con.Origin.IsAlmostEqualTo(Connect1.Origin, FUZZYZERO))
										{
											//Do a Dot Product to get connection
											if ((Connect1.CoordinateSystem.BasisZ * -1.0).AngleTo(
													con.CoordinateSystem.BasisZ) < pipeSettings.ConnectorTolerance)
											{
												con.ConnectTo(Connect1);
											}
										}
									}
									if (Connect2 != null && !con.IsConnected)
									{
										if (!m_pCreationConfig.bStrictConn || 
											con.Origin.IsAlmostEqualTo(Connect2.Origin, FUZZYZERO))
										{
											if ((Connect2.CoordinateSystem.BasisZ * -1.0).AngleTo(
													con.CoordinateSystem.BasisZ) < pipeSettings.ConnectorTolerance)
											{
												con.ConnectTo(Connect2);
											}
										}
									}
									if (Connect3 != null && !con.IsConnected)
									{
										if (!m_pCreationConfig.bStrictConn || 
											con.Origin.IsAlmostEqualTo(Connect3.Origin, FUZZYZERO))
										{
											if ((Connect3.CoordinateSystem.BasisZ * -1.0).AngleTo(
													con.CoordinateSystem.BasisZ) < pipeSettings.ConnectorTolerance)
											{
												con.ConnectTo(Connect3);
											}
										}
									}
									if (Connect4 != null && !con.IsConnected)
									{
										if (!m_pCreationConfig.bStrictConn || 
											con.Origin.IsAlmostEqualTo(Connect4.Origin, FUZZYZERO))
										{
											if ((Connect4.CoordinateSystem.BasisZ * -1.0).AngleTo(
													con.CoordinateSystem.BasisZ) < pipeSettings.ConnectorTolerance)
											{
												con.ConnectTo(Connect4);
											}
										}
									}
								}
								sTrans.Commit();
							}
						}
					}
				}
			}

			odbcDataReaderCross.Close();

			return ulSuccesses;
		}
	}
}

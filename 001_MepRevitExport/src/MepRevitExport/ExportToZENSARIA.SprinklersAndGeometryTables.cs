/*
 * Exports Revit sprinkler instances into a Sprinklers table over ODBC, sets up data adapters for
 * the Lines, Arcs, Triangles, TrianglesBin and TriangleDetails geometry tables, and writes the
 * collected colors and layers. ExportSprinklers gathers sprinklers from each document, skips those
 * on levels not being exported, resolves a layer id, and turns each instance into a 30-value row
 * with GetSprinklerAsRowItem. Each row goes into the dataset that BuildSprinklerTable filled, and
 * a single adapter Update then inserts all the new rows. Every Build*Table method must run before
 * rows are added, because its Fill creates Tables[0], whose columns each row's ItemArray must
 * match by position. The export methods share the cancellation flag, the progress counters and
 * fields, and the m_ColorsMap and m_LayersMap collections.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using System.Data;
using System.Windows;
using System.Windows.Interop;
using System.Reflection;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using Exception = System.Exception;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Form = System.Windows.Forms.Form;

namespace MepRevitExport
{
	public partial class ExportToZENSARIA : IExternalCommand
	{
		/// <summary>
		/// Writes one Sprinklers row for every sprinkler instance that passes the level filter,
		/// across all given documents. It also adds each exported instance's IDs to the document's
		/// processed list and passes the instance to ExportDBElts. If cancellation is seen on
		/// entry, nothing is collected or written.
		/// </summary>
		void ExportSprinklers(List<ExportInfoContainer> DocumentsForProcessing, OdbcConnection Conn, DataSet tblMEPDBEltsDataSet)
		{
			if (m_bCancelled)
				return;

			// first count up the totals to display accurate progress
			foreach (ExportInfoContainer curDocInf in DocumentsForProcessing)
			{
				// With an active view, only sprinklers visible in that view are collected;
				// otherwise the whole document is searched. The collector is stored on the
				// container so the second loop can iterate it.
				if (curDocInf.m_Document.ActiveView != null)
					curDocInf.m_filteredCollector = new FilteredElementCollector(curDocInf.m_Document, curDocInf.m_Document.ActiveView.Id).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_Sprinklers);
				else
					curDocInf.m_filteredCollector = new FilteredElementCollector(curDocInf.m_Document).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_Sprinklers);
			}

			// The sprinkler adapter's commands and the layer lookups below run under this
			// transaction. It is committed and disposed before daSprAdapter.Update runs.
			var trans = Conn.BeginTransaction();

			OdbcDataAdapter daSprAdapter = new OdbcDataAdapter();
			DataSet dsSprinklers = new DataSet();
			BuildSprinklerTable(daSprAdapter, Conn, trans, dsSprinklers);

			foreach (ExportInfoContainer curInfo in DocumentsForProcessing)
			{
				// Every collected ID is added, even those skipped below for their level. Union
				// removes duplicates, so IDs already in the list are not repeated.
				curInfo.m_ProcessedIDs = curInfo.m_ProcessedIDs.Union(curInfo.m_filteredCollector.ToElementIds()).ToList();

				FilteredElementIterator iter = curInfo.m_filteredCollector.GetElementIterator();
				// Checking m_bCancelled here ends the current document's loop early; the outer
				// loop still moves through the remaining documents without exporting more rows.
				while (iter.IsDone() == false && !m_bCancelled)
				{
					FamilyInstance curFitting = iter.Current as FamilyInstance;
					// Instances with no level are always exported; only those on a level that
					// IsLevelExported rejects are skipped.
					if (curFitting.LevelId != ElementId.InvalidElementId && (!IsLevelExported(curFitting.Document.GetElement(curFitting.LevelId).Name, null)))
					{
						iter.MoveNext();
						// Lowering the total for a skipped item keeps the percentage reaching 100
						// when the remaining items are done. For example, with 200 items and 20
						// skipped, the denominator becomes 180.
						m_iTotal--;
						continue;
					}


					// This fallback layer is requested with a null transaction. Its id is kept
					// only when the instance has neither a level nor a category.
					long iFittingLayerID = GetOrCreateLayer("Imported from Revit", Conn, null);
					// The layer name combines level and category with a backslash, for example
					// "Level 1\Sprinklers". It falls back to the category name alone, then to the
					// level name alone.
					if (curFitting.LevelId != ElementId.InvalidElementId && curFitting.Category != null)
						iFittingLayerID = GetOrCreateLayer(curInfo.m_Document.GetElement(curFitting.LevelId).Name + "\\" + curFitting.Category.Name, Conn, trans);
					else if (curFitting.Category != null)
						iFittingLayerID = GetOrCreateLayer(curFitting.Category.Name, Conn, trans);
					else if (curFitting.LevelId != ElementId.InvalidElementId)
						iFittingLayerID = GetOrCreateLayer(curInfo.m_Document.GetElement(curFitting.LevelId).Name, Conn, trans);

					m_iCur++;
					// Integer truncation of the ratio: 25 of 200 gives 12.5, which is stored as
					// 12.
					m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100.0);
					m_sProgress = "Progress: " + m_iProgress.ToString() + "%" + "   Exporting: Sprinkler, ID: " + curFitting.Id;

					SetStatusText(m_revitHandle, m_sProgress);
					UpdateProgressDialog();

					// A second category test before adding the row. The collector was already
					// restricted to OST_Sprinklers, so this normally passes.
					if (curFitting.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Sprinklers)
					{
						DataRow newRow = dsSprinklers.Tables[0].NewRow();
						newRow.ItemArray = GetSprinklerAsRowItem(curFitting, curInfo, iFittingLayerID);
						dsSprinklers.Tables[0].Rows.Add(newRow);
						ExportDBElts(ref tblMEPDBEltsDataSet, curFitting);
					}
					iter.MoveNext();
				}
				// Each collector is disposed once its document has been iterated, so it cannot be
				// reused after this method.
				curInfo.m_filteredCollector.Dispose();
			}

			m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100.0);
			m_sProgress = "Progress: " + m_iProgress.ToString() + "%" + "   Committing Sprinklers...";
			SetStatusText(m_revitHandle, m_sProgress);

			UpdateProgressDialog();

			trans.Commit();
			trans.Dispose();

			// After a cancellation the collected rows are discarded without touching the database.
			if (!m_bCancelled)
			{
				try
				{
					// Before inserting, the active adapter is recorded in the shared
					// m_odaCurrentAdaptor field.
					m_odaCurrentAdaptor = daSprAdapter;
					daSprAdapter.Update(dsSprinklers);
				}
				catch (Exception ex)
				{
					// probably was rolled back due to cancellation.
					if (!m_bCancelled)
						AutoCloseMessageBox(ex.Message);
					// Errors are shown only when the user has not cancelled; in both cases the
					// method returns without rethrowing.
					return;
				}
			}
		}

		/// <summary>
		/// Builds the 30 values for one Sprinklers row. Their order must match the column order of
		/// BuildSprinklerTable's SELECT, because ItemArray assigns values by position.
		/// </summary>
		object[] GetSprinklerAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
		{

			LocationPoint curLoc = curFitting.Location as LocationPoint;
			// The location is mapped through the container's model transform, so all exported
			// coordinates share that frame.
			XYZ curSprinklerLoc = exInfo.m_tModelXForm.OfPoint(curLoc.Point);

			int ConnectedID = 0;
			double sprinklerRadius = 0;
			// If no piping connector is found, this default is kept and the exported TotalLength
			// is 0.5.
			XYZ NearbyAtOwner = new XYZ(0, 0, 0.5);

			// These are the instance's own axes in the model frame. They are exported unless a
			// piping connector replaces them below.
			Transform TFitScp = exInfo.m_tModelXForm.Multiply(curFitting.GetTransform());
			XYZ curSprinklerBasisX = TFitScp.BasisX;
			XYZ curSprinklerBasisY = TFitScp.BasisY;
			XYZ curSprinklerBasisZ = TFitScp.BasisZ;

			// These start as zero vectors and are filled only from a piping connector. They feed
			// the orientation test used when the name gives no type.
			XYZ curSprinklerBasisXx = new XYZ();
			XYZ curSprinklerBasisYy = new XYZ();

			ConnectorSet connections = GetConnectors(curFitting);
			if (connections != null)
			{
				foreach (Connector pCon in connections)
				{
					// Only the first piping connector with a nonzero radius is used. If a
					// connector reports a zero radius, a later piping connector can still
					// overwrite these values.
					if (pCon.Domain == Domain.DomainPiping && sprinklerRadius == 0)
					{
						// The connector's Z axis becomes the exported Z basis and also the Xx
						// vector used in the orientation test. Likewise, the connector's Y axis is
						// stored in both Y and Yy.
						curSprinklerBasisZ = curSprinklerBasisXx = exInfo.m_tModelXForm.OfVector(pCon.CoordinateSystem.BasisZ);
						curSprinklerBasisY = curSprinklerBasisYy = exInfo.m_tModelXForm.OfVector(pCon.CoordinateSystem.BasisY);
						curSprinklerBasisX = exInfo.m_tModelXForm.OfVector(pCon.CoordinateSystem.BasisX);

						foreach (Connector pConTest in pCon.AllRefs)
						{
							// If several references are connected, the last one's owner id wins.
							// It stays 0 when nothing is connected.
							if (pCon.IsConnectedTo(pConTest))
								ConnectedID = pConTest.Owner.Id.IntegerValue;
						}
						sprinklerRadius = pCon.Radius;
						// The distance from the instance's placement point to the connector
						// origin, in model units. Only its length is exported, as TotalLength.
						NearbyAtOwner = (pCon.Origin - curLoc.Point);
					}
				}
			}

			string strFitModel = "";
			Parameter mfg = curFitting.LookupParameter("Manufacturer");
			if (mfg != null)
				strFitModel = mfg.AsString();

			string strFamilyName = curFitting.Symbol.Family.Name;
			string strName = curFitting.Name;
			string strFitType = "Upright";
			// Name matching is case-insensitive and checks both the type name and the family name.
			// It looks for the spelling "Pendent", so "Pendant" does not match.
			bool bPendant = strName.IndexOf("Pendent", StringComparison.OrdinalIgnoreCase) >= 0 || strFamilyName.IndexOf("Pendent", StringComparison.OrdinalIgnoreCase) >= 0;
			bool bSideWall = strName.IndexOf("sidewall", StringComparison.OrdinalIgnoreCase) >= 0 ||
				strFamilyName.IndexOf("sidewall", StringComparison.OrdinalIgnoreCase) >= 0 ||
				strName.IndexOf("horizontal", StringComparison.OrdinalIgnoreCase) >= 0 ||
				strFamilyName.IndexOf("horizontal", StringComparison.OrdinalIgnoreCase) >= 0;
			bool bUpright = strName.IndexOf("Upright", StringComparison.OrdinalIgnoreCase) >= 0 || strFamilyName.IndexOf("Upright", StringComparison.OrdinalIgnoreCase) >= 0;

			// The geometric test runs only when no keyword matched. Keyword matches take
			// precedence over orientation.
			if (!bPendant && !bSideWall && !bUpright)
			{
				// Try to determine Upright/Pendent/Sidewall by analyzing the basis...
				double dDegreesBetweenZandX = curSprinklerBasisXx.AngleTo(new XYZ(0, 0, 1));
				// AngleTo returns radians in the range 0 to π. A connector Z of (0,0,1) gives 0
				// against +Z and π against -Z.
				double dDegreesBetweenNegZandX = curSprinklerBasisXx.AngleTo(new XYZ(0, 0, -1));
				double dDegreesBetweenNegZandY = curSprinklerBasisYy.AngleTo(new XYZ(0, 0, -1));
				double dDegreesBetweenZandY = curSprinklerBasisYy.AngleTo(new XYZ(0, 0, 1));

				// After this step, dDegreesBetweenNegZandY holds the Y axis's smaller angle to
				// vertical, whether up or down.
				if (dDegreesBetweenZandY < dDegreesBetweenNegZandY)
					dDegreesBetweenNegZandY = dDegreesBetweenZandY;

				// See which is closest, that would be the direction the fitting is pointing
				if (dDegreesBetweenZandX < dDegreesBetweenNegZandX)
				{
					// Worked cases. Connector Z (0,0,1) with a horizontal Y gives 0 < π/2, so
					// Pendent. Connector Z (0,0,-1) gives 0 < π/2 in the next branch, so Upright.
					// Connector Z (1,0,0) with Y (0,0,1) gives π/2, π/2 and 0, so both tests fail
					// and it becomes Sidewall.
					if (dDegreesBetweenZandX < dDegreesBetweenNegZandY)
						bPendant = true;
					else
						bSideWall = true;
				}
				else if (dDegreesBetweenNegZandX < dDegreesBetweenNegZandY)
					bUpright = true;
				else
					// Either X or Y could match, but no Z so choose per industry std of SideWall
					bSideWall = true;
			}

			// Pendent outranks Sidewall, and anything else stays "Upright". So a name matching
			// both "Pendent" and "Sidewall" exports as Pendent.
			if (bPendant)
				strFitType = "Pendent";
			else if (bSideWall)
				strFitType = "Sidewall";

			string strFitDesc = "";
			Parameter desc = curFitting.LookupParameter("Description");
			Parameter assemblyAttribute = curFitting.LookupParameter("Assembly Code");
			if (desc != null)
				strFitDesc = desc.AsString();
			// An empty or missing Description falls back to the family name.
			if (String.IsNullOrEmpty(strFitDesc))
				strFitDesc = curFitting.Symbol.Family.Name;

			// The Finish column receives the enum name of the structural material type, not a
			// material name.
			string strFitFinish = curFitting.StructuralMaterialType.ToString();
			// These three zeros and the empty code fill the RotationX, RotationY, RotationZ and
			// Size columns by position.
			double dFittingBOP = 0.0;
			double dFittingTOP = 0.0;
			double dFittingInsulationThickness = 0.0;

			string strFittingCode = "";
			string strAssembly = "";
			if (assemblyAttribute != null)
				strAssembly = assemblyAttribute.AsString();

			// Indices 0 to 25 are filled here. The four symbol parameters below fill 26 to 29,
			// using all 30 slots.
			int it = 0;
			object[] rowItem = new object[30];
			rowItem[it++] = curSprinklerLoc.X;
			rowItem[it++] = curSprinklerLoc.Y;
			rowItem[it++] = curSprinklerLoc.Z;
			rowItem[it++] = ConnectedID;
			rowItem[it++] = curFitting.Id.IntegerValue;
			rowItem[it++] = strFitType;
			rowItem[it++] = strFitModel;
			rowItem[it++] = strFitFinish;
			rowItem[it++] = strFitDesc;
			rowItem[it++] = dFittingBOP;
			rowItem[it++] = dFittingTOP;
			rowItem[it++] = dFittingInsulationThickness;
			rowItem[it++] = strFittingCode;
			rowItem[it++] = sprinklerRadius;
			rowItem[it++] = NearbyAtOwner.GetLength();
			rowItem[it++] = curSprinklerBasisX.X;
			rowItem[it++] = curSprinklerBasisX.Y;
			rowItem[it++] = curSprinklerBasisX.Z;
			rowItem[it++] = curSprinklerBasisY.X;
			rowItem[it++] = curSprinklerBasisY.Y;
			rowItem[it++] = curSprinklerBasisY.Z;
			rowItem[it++] = curSprinklerBasisZ.X;
			rowItem[it++] = curSprinklerBasisZ.Y;
			rowItem[it++] = curSprinklerBasisZ.Z;
			rowItem[it++] = lLayerID;
			rowItem[it++] = strAssembly;

			// 4/2014 - Sprinkler Specific Params (these are with a sprinkler symbol, not an instance)
			Parameter kFactor = curFitting.Symbol.LookupParameter("K-Factor");
			// These are read from the type (Symbol), so every instance of one type exports the
			// same values. A missing parameter exports 0, or "Standard" for Response.
			Parameter orifice = curFitting.Symbol.LookupParameter("Orifice Size");
			Parameter tempR = curFitting.Symbol.LookupParameter("Temperature Rating");
			Parameter respond = curFitting.Symbol.LookupParameter("Response");
			if (kFactor != null)
				rowItem[it++] = kFactor.AsDouble();
			else
				rowItem[it++] = 0;

			// Revit stores lengths in feet; multiplying by 12 gives inches. For example, 0.041667
			// ft becomes 0.5.
			if (orifice != null)
				rowItem[it++] = (orifice.AsDouble() * 12);
			else
				rowItem[it++] = 0;

			// Converts the internal Kelvin value to Fahrenheit. For example, 341.483 K gives
			// (341.483 - 255.372) / 0.5556 ≈ 155.
			if (tempR != null)
				rowItem[it++] = ((tempR.AsDouble() - 255.37222222222223) / 0.5555555555555556);
			else
				rowItem[it++] = 0;

			if (respond != null)
			{
				// Any nonzero integer value is exported as "Quick".
				if (respond.AsInteger() == 0)
					rowItem[it++] = "Standard";
				else
					rowItem[it++] = "Quick";
			}
			else
				rowItem[it++] = "Standard";

			return rowItem;
		}
		/// <summary>
		/// Builds an 8-value row from the project position at the internal origin. Without an
		/// active project location, the first three values are 0. Indices 3 to 7 are the same fixed
		/// values in both branches.
		/// </summary>
		private object[] GetLineAsRowItem(Document baseDocument)
		{
		ProjectLocation projLoc = baseDocument.ActiveProjectLocation;
			object[] rowItem = new object[8];// => value (Length = 8)
			if (projLoc != null)
			{
				// EastWest, NorthSouth and Elevation of the project location's shared position at
				// the internal origin.
				ProjectPosition projPos = projLoc.get_ProjectPosition(XYZ.Zero);

				rowItem[0] = projPos.EastWest;   // => 1 (double) 
				rowItem[1] = projPos.NorthSouth;   // => 2 (double) 
				rowItem[2] = projPos.Elevation;   // => 3 (double) 
				rowItem[3] = 0;   // => 4 (double)
				rowItem[4] = 0;  // => 5 (double)
				rowItem[5] = 0;  // => 6 (double)
				rowItem[6] = -3; // => 7 (long long) 
				rowItem[7] = 1;  // => 8 (long)
			}
			else
			{
				rowItem[0] = 0;   // => 1 (double) 
				rowItem[1] = 0;   // => 2 (double) 
				rowItem[2] = 0;   // => 3 (double) 
				rowItem[3] = 0;   // => 4 (double)
				rowItem[4] = 0;  // => 5 (double)
				rowItem[5] = 0;  // => 6 (double)
				rowItem[6] = -3; // => 7 (long long) 
				rowItem[7] = 1;  // => 8 (long)
			}
			return rowItem;
		}
		void BuildTriangleDtlTable(OdbcDataAdapter TriDetailDataAdapter,
									OdbcConnection Conn,
									 OdbcTransaction trans,
									 DataSet triDetailDataSet)
		{
			// Like the other Build methods, this binds the adapter's commands to the given
			// connection and transaction. The select's column list sets the table's column order.
			TriDetailDataAdapter.SelectCommand = new OdbcCommand("SELECT                       ParentID, ColorID, LayerID, SymName FROM TriangleDetails",
																					 Conn, trans);

			// ODBC binds parameters by the order of the ? markers, not by name. So the order of
			// the Add calls must match the INSERT column list, and each SourceColumn names the
			// DataRow column to read.
			TriDetailDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO TriangleDetails (ParentID, ColorID, LayerID, SymName) Values ( ?, ?, ?, ?)", Conn, trans);
			TriDetailDataAdapter.InsertCommand.Parameters.Add("@ParentID", OdbcType.Int, 1, "ParentID");
			TriDetailDataAdapter.InsertCommand.Parameters.Add("@ColorID", OdbcType.Int, 1, "ColorID");
			TriDetailDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
			TriDetailDataAdapter.InsertCommand.Parameters.Add("@SymName", OdbcType.Char, 255, "SymName");

			// Fill creates Tables[0] and loads the existing rows as unchanged. A later Update
			// therefore inserts only rows added afterwards.
			TriDetailDataAdapter.Fill(triDetailDataSet);
		}
		void BuildLinesTable(OdbcDataAdapter LineDataAdapter,
									OdbcConnection Conn,
									 OdbcTransaction trans,
									 DataSet linesDataSet)
		{
			// Each row is one segment: start and end points, an element id and a color id.
			LineDataAdapter.SelectCommand = new OdbcCommand("SELECT                 StartX, StartY, StartZ, EndX, EndY, EndZ, EltId, ColorID FROM Lines",
																	 Conn, trans);

			LineDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Lines (StartX, StartY, StartZ, EndX, EndY, EndZ, EltId, ColorID) Values ( ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
			LineDataAdapter.InsertCommand.Parameters.Add("@StartX", OdbcType.Double, 1, "StartX");
			LineDataAdapter.InsertCommand.Parameters.Add("@StartY", OdbcType.Double, 1, "StartY");
			LineDataAdapter.InsertCommand.Parameters.Add("@StartZ", OdbcType.Double, 1, "StartZ");
			LineDataAdapter.InsertCommand.Parameters.Add("@EndX", OdbcType.Double, 1, "EndX");
			LineDataAdapter.InsertCommand.Parameters.Add("@EndY", OdbcType.Double, 1, "EndY");
			LineDataAdapter.InsertCommand.Parameters.Add("@EndZ", OdbcType.Double, 1, "EndZ");
			LineDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
			LineDataAdapter.InsertCommand.Parameters.Add("@ColorID", OdbcType.Int, 1, "ColorID");

			LineDataAdapter.Fill(linesDataSet);
		}
		void BuildArcTable(OdbcDataAdapter ArcDataAdapter,
									OdbcConnection Conn,
									 OdbcTransaction trans,
									 DataSet arcDataSet)
		{
			// An arc is stored as center, X direction, normal, period and radius, plus element and
			// color ids.
			ArcDataAdapter.SelectCommand = new OdbcCommand("SELECT            CenterX, CenterY, CenterZ, XDirX, XDirY, XDirZ, NormalX, NormalY, NormalZ, Period, Radius, EltId, ColorID FROM Arcs",
																 Conn, trans);

			ArcDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Arcs (CenterX, CenterY, CenterZ, XDirX, XDirY, XDirZ, NormalX, NormalY, NormalZ, Period, Radius, EltId, ColorID) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
			ArcDataAdapter.InsertCommand.Parameters.Add("@CenterX", OdbcType.Double, 1, "CenterX");
			ArcDataAdapter.InsertCommand.Parameters.Add("@CenterY", OdbcType.Double, 1, "CenterY");
			ArcDataAdapter.InsertCommand.Parameters.Add("@CenterZ", OdbcType.Double, 1, "CenterZ");

			ArcDataAdapter.InsertCommand.Parameters.Add("@XDirX", OdbcType.Double, 1, "XDirX");
			ArcDataAdapter.InsertCommand.Parameters.Add("@XDirY", OdbcType.Double, 1, "XDirY");
			ArcDataAdapter.InsertCommand.Parameters.Add("@XDirZ", OdbcType.Double, 1, "XDirZ");

			ArcDataAdapter.InsertCommand.Parameters.Add("@NormalX", OdbcType.Double, 1, "NormalX");
			ArcDataAdapter.InsertCommand.Parameters.Add("@NormalY", OdbcType.Double, 1, "NormalY");
			ArcDataAdapter.InsertCommand.Parameters.Add("@NormalZ", OdbcType.Double, 1, "NormalZ");

			ArcDataAdapter.InsertCommand.Parameters.Add("@Period", OdbcType.Double, 1, "Period");
			ArcDataAdapter.InsertCommand.Parameters.Add("@Radius", OdbcType.Double, 1, "Radius");
			ArcDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
			ArcDataAdapter.InsertCommand.Parameters.Add("@ColorID", OdbcType.Int, 1, "ColorID");

			ArcDataAdapter.Fill(arcDataSet);
		}
		void BuildTrianglesTable(OdbcDataAdapter TriDataAdapter,
									OdbcConnection Conn,
									 OdbcTransaction trans,
									 DataSet triDataSet)
		{
			// Each row holds the three corner points of one triangle and the id of its parent
			// record.
			TriDataAdapter.SelectCommand = new OdbcCommand("SELECT                 Tri0X, Tri0Y, Tri0Z, Tri1X, Tri1Y, Tri1Z, Tri2X, Tri2Y, Tri2Z, ParentID FROM Triangles",
																	 Conn, trans);

			TriDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Triangles (Tri0X, Tri0Y, Tri0Z, Tri1X, Tri1Y, Tri1Z, Tri2X, Tri2Y, Tri2Z, ParentID) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", Conn, trans);
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri0X", OdbcType.Double, 1, "Tri0X");
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri0Y", OdbcType.Double, 1, "Tri0Y");
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri0Z", OdbcType.Double, 1, "Tri0Z");
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri1X", OdbcType.Double, 1, "Tri1X");
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri1Y", OdbcType.Double, 1, "Tri1Y");
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri1Z", OdbcType.Double, 1, "Tri1Z");
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri2X", OdbcType.Double, 1, "Tri2X");
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri2Y", OdbcType.Double, 1, "Tri2Y");
			TriDataAdapter.InsertCommand.Parameters.Add("@Tri2Z", OdbcType.Double, 1, "Tri2Z");
			TriDataAdapter.InsertCommand.Parameters.Add("@ParentID", OdbcType.Int, 1, "ParentID");

			TriDataAdapter.Fill(triDataSet);
		}

		/// <summary>
		/// Triangles go into a single binary column, one blob per row, instead of nine doubles per
		/// row.
		/// </summary>
		void BuildBinaryTrianglesTable(OdbcDataAdapter TriDataAdapter,
									OdbcConnection Conn,
									 OdbcTransaction trans,
									 DataSet triDataSet)
		{
			TriDataAdapter.SelectCommand = new OdbcCommand("SELECT                 Data FROM TrianglesBin",
																	 Conn, trans);

			TriDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO TrianglesBin (Data) Values (?)", Conn, trans);
			// The parameter size allows values up to 8 MiB (1024 × 1024 × 8 bytes).
			TriDataAdapter.InsertCommand.Parameters.Add("@Data", OdbcType.VarBinary, 1024 * 1024 * 8, "Data");

			TriDataAdapter.Fill(triDataSet);
		}

		/// <summary>
		/// The column order here fixes the positions GetSprinklerAsRowItem must fill, 30 in all.
		/// Adding a column means adding a value there in the matching slot.
		/// </summary>
		void BuildSprinklerTable(OdbcDataAdapter SprDataAdapter,
								OdbcConnection Conn,
								 OdbcTransaction sprTrans,
								 DataSet sprDataSet)
		{
			SprDataAdapter.SelectCommand = new OdbcCommand("SELECT                  LocationX, LocationY, LocationZ, Connect1, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, Radius, TotalLength, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode, KFactor, OrificeSize, TempRating, Response FROM Sprinklers",
																	 Conn, sprTrans);

			SprDataAdapter.InsertCommand = new OdbcCommand("INSERT INTO Sprinklers (LocationX, LocationY, LocationZ, Connect1, EltId, Type, Manuf, Finish, Description, RotationX, RotationY, RotationZ, Size, Radius, TotalLength, BasisXx, BasisXy, BasisXz, BasisYx, BasisYy, BasisYz, BasisZx, BasisZy, BasisZz, LayerID, AssemblyCode, KFactor, OrificeSize, TempRating, Response) Values ( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? , ?, ?, ?)", Conn, sprTrans);

			SprDataAdapter.InsertCommand.Parameters.Add("@LocationX", OdbcType.Double, 1, "LocationX");
			SprDataAdapter.InsertCommand.Parameters.Add("@LocationY", OdbcType.Double, 1, "LocationY");
			SprDataAdapter.InsertCommand.Parameters.Add("@LocationZ", OdbcType.Double, 1, "LocationZ");
			// Connect1 is bound as a double, while the row supplies an integer element id.
			SprDataAdapter.InsertCommand.Parameters.Add("@Connect1", OdbcType.Double, 1, "Connect1");
			SprDataAdapter.InsertCommand.Parameters.Add("@EltId", OdbcType.Int, 1, "EltId");
			SprDataAdapter.InsertCommand.Parameters.Add("@Type", OdbcType.Char, 255, "Type");
			SprDataAdapter.InsertCommand.Parameters.Add("@Manuf", OdbcType.Char, 255, "Manuf");
			SprDataAdapter.InsertCommand.Parameters.Add("@Finish", OdbcType.Char, 255, "Finish");
			SprDataAdapter.InsertCommand.Parameters.Add("@Description", OdbcType.Char, 255, "Description");
			SprDataAdapter.InsertCommand.Parameters.Add("@RotationX", OdbcType.Double, 1, "RotationX");
			SprDataAdapter.InsertCommand.Parameters.Add("@RotationY", OdbcType.Double, 1, "RotationY");
			SprDataAdapter.InsertCommand.Parameters.Add("@RotationZ", OdbcType.Double, 1, "RotationZ");
			SprDataAdapter.InsertCommand.Parameters.Add("@Size", OdbcType.Char, 255, "Size");
			SprDataAdapter.InsertCommand.Parameters.Add("@Radius", OdbcType.Double, 1, "Radius");
			SprDataAdapter.InsertCommand.Parameters.Add("@TotalLength", OdbcType.Double, 1, "TotalLength");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisXx", OdbcType.Double, 1, "BasisXx");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisXy", OdbcType.Double, 1, "BasisXy");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisXz", OdbcType.Double, 1, "BasisXz");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisYx", OdbcType.Double, 1, "BasisYx");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisYy", OdbcType.Double, 1, "BasisYy");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisYz", OdbcType.Double, 1, "BasisYz");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisZx", OdbcType.Double, 1, "BasisZx");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisZy", OdbcType.Double, 1, "BasisZy");
			SprDataAdapter.InsertCommand.Parameters.Add("@BasisZz", OdbcType.Double, 1, "BasisZz");
			SprDataAdapter.InsertCommand.Parameters.Add("@LayerID", OdbcType.Int, 1, "LayerID");
			SprDataAdapter.InsertCommand.Parameters.Add("@AssemblyCode", OdbcType.Char, 255, "AssemblyCode");

			// 4/2014 - Sprinkler Specific Params
			SprDataAdapter.InsertCommand.Parameters.Add("@KFactor", OdbcType.Double, 1, "KFactor");
			SprDataAdapter.InsertCommand.Parameters.Add("@OrificeSize", OdbcType.Double, 1, "OrificeSize");
			SprDataAdapter.InsertCommand.Parameters.Add("@TempRating", OdbcType.Double, 1, "TempRating");
			SprDataAdapter.InsertCommand.Parameters.Add("@Response", OdbcType.Char, 255, "Response");

			SprDataAdapter.Fill(sprDataSet);
		}

		/// <summary>
		/// Inserts one Colors row for each entry in m_ColorsMap. Unlike the sprinkler export, it
		/// runs with no transaction on its commands.
		/// </summary>
		void ExportColors(OdbcConnection Conn)
		{
			if (m_bCancelled)
				return;

			OdbcDataAdapter daColorAdapter = new OdbcDataAdapter();
			DataSet dsColors = new DataSet();
			daColorAdapter.SelectCommand = new OdbcCommand("SELECT              RVal, GVal, BVal, Transparent FROM Colors",
																 Conn);

			daColorAdapter.InsertCommand = new OdbcCommand("INSERT INTO Colors (RVal, GVal, BVal, Transparent) Values ( ?, ?, ?, ?)", Conn);
			daColorAdapter.InsertCommand.Parameters.Add("@RVal", OdbcType.TinyInt, 1, "RVal");
			daColorAdapter.InsertCommand.Parameters.Add("@GVal", OdbcType.TinyInt, 1, "GVal");
			daColorAdapter.InsertCommand.Parameters.Add("@BVal", OdbcType.TinyInt, 1, "BVal");
			daColorAdapter.InsertCommand.Parameters.Add("@Transparent", OdbcType.TinyInt, 1, "Transparent");
			daColorAdapter.Fill(dsColors);

			// Now add unique colors to the table and update the database
			// For increased performance versus multiple single line adds
			foreach (KeyValuePair<ClrStruct, long> kp in m_ColorsMap)
			{
				DataRow newRow = dsColors.Tables[0].NewRow();
				// The alpha component of each key is written into the Transparent column. The
				// map's long values are not written.
				newRow.ItemArray = new object[] { kp.Key.R, kp.Key.G, kp.Key.B, kp.Key.A };
				dsColors.Tables[0].Rows.Add(newRow);
			}

			if (!m_bCancelled)
			{
				try
				{
					// As with the sprinklers, the adapter doing the insert is recorded in the
					// shared field first.
					m_odaCurrentAdaptor = daColorAdapter;
					daColorAdapter.Update(dsColors);
				}
				catch (Exception ex)
				{
					// probably was rolled back due to cancellation.
					if (!m_bCancelled)
						AutoCloseMessageBox(ex.Message);
					return;
				}
			}
		}

		/// <summary>
		/// Inserts one Layers row holding the name of each key in m_LayersMap. The map's long
		/// values are not written, and no transaction is used.
		/// </summary>
		void ExportLayers(OdbcConnection Conn)
		{
			if (m_bCancelled)
				return;

			OdbcDataAdapter daLayerAdapter = new OdbcDataAdapter();
			DataSet dsLayers = new DataSet();
			daLayerAdapter.SelectCommand = new OdbcCommand("SELECT              LayerName FROM Layers",
																 Conn);

			daLayerAdapter.InsertCommand = new OdbcCommand("INSERT INTO Layers (LayerName) Values (?)", Conn);
			daLayerAdapter.InsertCommand.Parameters.Add("@LayerName", OdbcType.Char, 255, "LayerName");
			// Existing layer rows are loaded as unchanged, so only the names added below are
			// inserted.
			daLayerAdapter.Fill(dsLayers);

			// Now add unique layers to the table and update the database
			// For increased performance versus multiple single line adds
			foreach (KeyValuePair<string, long> kp in m_LayersMap)
			{
				DataRow newRow = dsLayers.Tables[0].NewRow();
				newRow.ItemArray = new object[] { kp.Key };
				dsLayers.Tables[0].Rows.Add(newRow);
			}

			if (!m_bCancelled)
			{
				try
				{
					m_odaCurrentAdaptor = daLayerAdapter;
					// One Update call inserts all of the added rows, not a separate command per
					// layer.
					daLayerAdapter.Update(dsLayers);
				}
				catch (Exception ex)
				{
					// probably was rolled back due to cancellation.
					if (!m_bCancelled)
						AutoCloseMessageBox(ex.Message);
					return;
				}
			}
		}
	}
}

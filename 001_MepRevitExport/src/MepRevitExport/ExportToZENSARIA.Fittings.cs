/*
 * Exports the pipe fittings and pipe accessories of each document to database tables through ODBC.
 * ExportFittings first prepares one adapter and DataSet per fitting kind. It then collects the
 * family instances of each document, reads the part type code of each instance's family, and
 * passes the instance to the matching Get...AsRowItem builder, whose object array becomes a new
 * row in that kind's DataSet. Instances with an unhandled code, and couplings whose builder
 * returns null, go to the triangle export and the unsent list. The shared ODBC transaction is
 * committed after the loop, and only then does each adapter's Update write its DataSet.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.Attributes;
using System;
using System.Data;
using System.Data.Odbc;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using System.Linq;
using System.Windows;

namespace MepRevitExport
{
    public partial class ExportToZENSARIA : IExternalCommand
    {
        // part type codes read from the fitting family
        private const int PartCodeStrainer = 4;
        /// <summary>
        /// Each code is compared with the integer value of the family's FAMILY_CONTENT_PART_TYPE
        /// parameter, and is also cast to PartType when a category layer is requested, so these
        /// values must stay in step with that parameter's integer values.
        /// </summary>
        private const int PartCodeElbow = 5;
        private const int PartCodeTee = 6;
        private const int PartCodeTransition = 7;
        private const int PartCodeCross = 8;
        private const int PartCodeCap = 9;
        /// <summary>
        /// Parts with this code end up as rows in the coupling DataSet, not in the union DataSet,
        /// which this method never fills.
        /// </summary>
        private const int PartCodeUnion = 13;
        private const int PartCodeValve = 20;
        /// <summary>
        /// Grille and diffuser codes share one branch and are both written as pipe outlets.
        /// </summary>
        private const int PartCodeGrille = 21;
        private const int PartCodeDiffuser = 22;
        private const int PartCodeFlange = 32;
        /// <summary>
        /// Flow device parts are gated by the sensors export option rather than an option of their
        /// own.
        /// </summary>
        private const int PartCodeFlowDevice = 52;

        #region OdbcExport
        /// <summary>
        /// Writes every pipe fitting and pipe accessory of the given documents into per-kind
        /// tables, and sends unhandled ones to the triangle tables passed in by reference. It runs
        /// in three phases: build adapters and DataSets, assign a collector to each document and
        /// walk it, then commit the transaction and run each adapter's Update. Progress fields
        /// m_iCur and m_iTotal are advanced here, so m_iTotal must already count these elements;
        /// skipped-by-level elements are subtracted from it.
        /// </summary>
        void ExportFittings(OdbcConnection Conn, List<ExportInfoContainer> DocumentsForProcessing, DataSet triDetailDataSet, DataSet triDataSet, DataSet symbolrefDataSet, DataSet tblMEPDBEltsDataSet)
        {
            // Returning before BeginTransaction means a cancelled run opens no transaction and
            // builds no tables.
            if (m_bCancelled)
                return;
            // This one transaction is handed to every table builder and to most layer lookups, and
            // it is committed only after all documents have been walked.
            OdbcTransaction tTransaction = Conn.BeginTransaction();

            // build the Elbow table
            OdbcDataAdapter odaElbowAdaptor = new OdbcDataAdapter();
            DataSet dsElbow = new DataSet();
            // Each builder gets a fresh adapter and an empty DataSet; the loop later indexes
            // Tables[0] of each DataSet, so every builder must leave at least one table in it.
            BuildElbowTable(odaElbowAdaptor, Conn, tTransaction, dsElbow);

            // build the Cap table
            OdbcDataAdapter odaCapAdaptor = new OdbcDataAdapter();
            DataSet dsCap = new DataSet();
            BuildCapsTable(odaCapAdaptor, Conn, tTransaction, dsCap);

            // build the Tee table
            OdbcDataAdapter odaTeeAdaptor = new OdbcDataAdapter();
            DataSet dsTee = new DataSet();
            BuildTeesTable(odaTeeAdaptor, Conn, tTransaction, dsTee);

            // build the Cross table
            OdbcDataAdapter odaCrossAdaptor = new OdbcDataAdapter();
            DataSet dsCross = new DataSet();
            BuildCrossTable(odaCrossAdaptor, Conn, tTransaction, dsCross);

            // build the Flange table
            OdbcDataAdapter odaFlangeAdaptor = new OdbcDataAdapter();
            DataSet dsFlange = new DataSet();
            BuildFlangeTable(odaFlangeAdaptor, Conn, tTransaction, dsFlange);

            // build the Coupling table
            OdbcDataAdapter odaCouplingAdaptor = new OdbcDataAdapter();
            DataSet dsCoupling = new DataSet();
            BuildCouplingTable(odaCouplingAdaptor, Conn, tTransaction, dsCoupling);

            // build the Union table
            OdbcDataAdapter odaUnionAdaptor = new OdbcDataAdapter();
            DataSet dsUnion = new DataSet();
            // The union DataSet gets no rows below, because union-coded parts are routed into the
            // coupling DataSet.
            BuildUnionTable(odaUnionAdaptor, Conn, tTransaction, dsUnion);

            // build the Valve table
            OdbcDataAdapter odaValveAdaptor = new OdbcDataAdapter();
            DataSet dsValve = new DataSet();
            BuildValveTable(odaValveAdaptor, Conn, tTransaction, dsValve);

            // build the Reducer table
            OdbcDataAdapter odaReducerAdaptor = new OdbcDataAdapter();
            DataSet dsReducer = new DataSet();
            BuildRedAdapTable(odaReducerAdaptor, Conn, tTransaction, dsReducer);

            // build the FlowDevice table
            OdbcDataAdapter odaFlowDevAdaptor = new OdbcDataAdapter();
            DataSet dsFlowDev = new DataSet();
            BuildFlowDevTable(odaFlowDevAdaptor, Conn, tTransaction, dsFlowDev);

            // build the Strainer table
            OdbcDataAdapter odaStrainerAdaptor = new OdbcDataAdapter();
            DataSet dsStrainer = new DataSet();
            BuildStrainerTable(odaStrainerAdaptor, Conn, tTransaction, dsStrainer);

            // build the PipeOutlet table
            OdbcDataAdapter odaPipeOutletAdaptor = new OdbcDataAdapter();
            DataSet dsPipeOutlet = new DataSet();
            // The pipe outlet adapter is the first one updated after the commit, ahead of the
            // elbows.
            BuildPipeOutletsTable(odaPipeOutletAdaptor, Conn, tTransaction, dsPipeOutlet);



            // The first pass only assigns each document's collector; all elements are read in the
            // second pass.
            foreach (ExportInfoContainer curDocInfo in DocumentsForProcessing)
            {
                // With an active view, the view-scoped collector limits the export to elements
                // visible in that view; without one, the whole document is searched.
                if (curDocInfo.m_Document.ActiveView != null)
                {
                    ElementClassFilter fiFilter = new ElementClassFilter(typeof(FamilyInstance));
                    ElementCategoryFilter pipeFittingsFilter = new ElementCategoryFilter(BuiltInCategory.OST_PipeFitting);
                    ElementCategoryFilter pipeAccessoriesFilter = new ElementCategoryFilter(BuiltInCategory.OST_PipeAccessory);
                    LogicalOrFilter pipePartFilter = new LogicalOrFilter(pipeFittingsFilter, pipeAccessoriesFilter);
                    // The final filter keeps only FamilyInstance elements in the pipe fitting or
                    // pipe accessory categories, so every iterator item can be cast to
                    // FamilyInstance.
                    LogicalAndFilter finalFilter = new LogicalAndFilter(pipePartFilter, fiFilter);
                    curDocInfo.m_filteredCollector = new FilteredElementCollector(curDocInfo.m_Document, curDocInfo.m_Document.ActiveView.Id)
        .WherePasses(finalFilter);
                }
                else
                {
                    // This is the same class and category filter, applied to the whole document
                    // for documents with no active view.
                    curDocInfo.m_filteredCollector = new FilteredElementCollector(curDocInfo.m_Document).OfClass(typeof(FamilyInstance))
                .WherePasses(new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_PipeFitting), new ElementCategoryFilter(BuiltInCategory.OST_PipeAccessory)));
                }
            }

            // The second pass exports the elements of each document in turn and disposes of its
            // collector when done.
            foreach (ExportInfoContainer curDocInfo in DocumentsForProcessing)
            {
                // Union merges without duplicates, so an element already recorded by an earlier
                // export step is not listed twice in m_ProcessedIDs.
                curDocInfo.m_ProcessedIDs = curDocInfo.m_ProcessedIDs.Union(curDocInfo.m_filteredCollector.ToElementIds()).ToList();
                FilteredElementIterator iter = curDocInfo.m_filteredCollector.GetElementIterator();

                // The loop also ends early when the user cancels or when fitting export is
                // switched off; the remaining elements are then left unvisited.
                while (iter.IsDone() != true && !m_bCancelled && ExportOptions.ExportingFittings())
                {
                    // The filter guarantees a FamilyInstance, so this cast is not checked for
                    // null.
                    FamilyInstance curFitting = iter.Current as FamilyInstance;

                    // Watches the object to see if we have to skip it
                    Boolean bSkipped = false;

                    // Check to see if the piping component is on an unexported level if the level exists
                    if (!ElementId.InvalidElementId.Equals(curFitting.LevelId))
                    {
                        // The level name is looked up only when the fitting has a level; elements
                        // with no level are never skipped here.
                        if (!(IsLevelExported(curFitting.Document.GetElement(curFitting.LevelId).Name, null)))
                        {
                            iter.MoveNext();
                            // Decrementing the total keeps the percentage reaching 100 when
                            // elements are skipped. Skipped elements never reach m_iCur++, so both
                            // counters shrink together.
                            m_iTotal--;
                            continue;
                        }
                    }

                    // The generic layer is created or fetched outside the transaction and serves
                    // only as a fallback. It is replaced whenever the fitting has a category or a
                    // level.
                    long lLayerID = GetOrCreateLayer("Imported from Revit", Conn, null);
                    // With both a level and a category the layer name joins them with a backslash;
                    // for example, level "Level 1" and category "Pipe Fittings" give "Level 1\Pipe
                    // Fittings". Otherwise the category name alone, then the level name alone, is
                    // used.
                    if (!ElementId.InvalidElementId.Equals(curFitting.LevelId) && curFitting.Category != null)
                        lLayerID = GetOrCreateLayer(curDocInfo.m_Document.GetElement(curFitting.LevelId).Name + "\\" + curFitting.Category.Name, Conn, tTransaction);
                    else if (curFitting.Category != null)
                        lLayerID = GetOrCreateLayer(curFitting.Category.Name, Conn, tTransaction);
                    else if (!ElementId.InvalidElementId.Equals(curFitting.LevelId))
                        lLayerID = GetOrCreateLayer(curDocInfo.m_Document.GetElement(curFitting.LevelId).Name, Conn, tTransaction);

                    m_iCur++;
                    // The percentage is truncated to an int; for example, m_iCur 3 of m_iTotal 12
                    // gives 0.25 * 100 = 25.
                    m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100); // update progress dialog

                    #region Output each fitting based on the partType code

                    // Families without a part type parameter get no row, no triangles and no
                    // ExportDBElts call; they are counted in progress and then passed over.
                    if (curFitting.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE) != null)
                    {
                        // The category id is read only inside this branch, which keeps a null
                        // category from being touched for families with no part type parameter.
                        int catID = curFitting.Category.Id.IntegerValue;
                        Parameter prmPartType = curFitting.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                        // Each branch repeats the category test and then picks a table by part
                        // code. The category test always holds under the collector filter, so in
                        // practice the part code alone chooses the branch.
                        if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeElbow)
                        {
                            // When an option is off, the element is counted in progress but gets
                            // no row and no ExportDBElts entry.
                            if (ExportOptions.ExportingElbows() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }

                            // With category mapping on, the layer chosen above is passed in as the
                            // base and replaced by a per-part-type layer.
                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeElbow, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Elbow, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the Elbow is now ready to be written
                            DataRow elbowRow = dsElbow.Tables[0].NewRow();
                            // A null result means a connector had an invalid shape; such an elbow
                            // is dropped without a row, without triangles and without the unsent
                            // list.
                            object[] elbowItems = GetElbowAsRowItem(curFitting, curDocInfo, lLayerID);
                            if (elbowItems != null)
                            {
                                elbowRow.ItemArray = elbowItems;
                                dsElbow.Tables[0].Rows.Add(elbowRow);
                            }
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeCap)
                        {
                            if (ExportOptions.ExportingCaps() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }

                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeCap, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Cap, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the cap is now ready to be written
                            DataRow capRow = dsCap.Tables[0].NewRow();
                            // Unlike the elbow branch, the cap result is assigned directly, so the
                            // cap builder is relied on to return an array.
                            capRow.ItemArray = GetCapAsRowItem(curFitting, curDocInfo, lLayerID);
                            dsCap.Tables[0].Rows.Add(capRow);
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeTee)
                        {
                            if (ExportOptions.ExportingTees() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }

                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeTee, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Tee, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the tee is now ready to be written
                            DataRow teeRow = dsTee.Tables[0].NewRow();
                            teeRow.ItemArray = GetTeeAsRowItem(curFitting, curDocInfo, lLayerID);
                            dsTee.Tables[0].Rows.Add(teeRow);
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeCross)
                        {
                            if (ExportOptions.ExportingCrosses() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }

                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeCross, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Cross, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the cross is now ready to be written
                            DataRow xRow = dsCross.Tables[0].NewRow();
                            xRow.ItemArray = GetCrossAsRowItem(curFitting, curDocInfo, lLayerID);
                            dsCross.Tables[0].Rows.Add(xRow);
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeFlange)
                        {
                            if (ExportOptions.ExportingFlanges() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }

                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeFlange, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Flange, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the flange is now ready to be written
                            DataRow flangeRow = dsFlange.Tables[0].NewRow();
                            flangeRow.ItemArray = GetFlangeAsRowItem(curFitting, curDocInfo, lLayerID);
                            dsFlange.Tables[0].Rows.Add(flangeRow);
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeUnion)
                        {
                            if (ExportOptions.ExportingUnions() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }
                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeUnion, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Coupling, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the coupling is now ready to be written
                            DataRow cpRow = dsCoupling.Tables[0].NewRow();
                            // A null coupling result, unlike a null elbow, marks the element as
                            // skipped, so it still reaches the triangle tables and the unsent
                            // list.
                            object[] cpItems = GetCouplingAsRowItem(curFitting, curDocInfo, lLayerID);
                            if (cpItems != null)
                            {
                                cpRow.ItemArray = cpItems;
                                dsCoupling.Tables[0].Rows.Add(cpRow);
                            }
                            else
                            {
                                bSkipped = true;
                            }
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeValve)
                        {
                            if (ExportOptions.ExportingValves() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }

                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeValve, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Valve, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the valve is now ready to be written
                            DataRow valveRow = dsValve.Tables[0].NewRow();
                            valveRow.ItemArray = GetValveAsRowItem(curFitting, curDocInfo, lLayerID);
                            dsValve.Tables[0].Rows.Add(valveRow);
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeTransition)
                        {
                            if (ExportOptions.ExportingTransitions() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }

                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeTransition, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Reducer/Adapter, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the reducer/adapter is now ready to be written
                            DataRow rdaRow = dsReducer.Tables[0].NewRow();
                            rdaRow.ItemArray = GetRedAdaptAsRowItem(curFitting, curDocInfo, lLayerID);
                            dsReducer.Tables[0].Rows.Add(rdaRow);
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeFlowDevice)
                        {
                            // Flow devices use the sensors switch. Strainers and pipe outlets
                            // below have no export switch at all.
                            if (ExportOptions.ExportingSensors() == false)
                            {
                                iter.MoveNext();
                                continue;
                            }

                            if (m_UseLayerCategoryMapping)
                                lLayerID = GetOrCreateCategoryLayer((PartType)PartCodeFlowDevice, lLayerID, Conn, tTransaction);

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Flow Device, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the flow device is now ready to be written
                            DataRow fdRow = dsFlowDev.Tables[0].NewRow();
                            fdRow.ItemArray = GetFlowDeviceAsRowItem(curFitting, curDocInfo, lLayerID);
                            dsFlowDev.Tables[0].Rows.Add(fdRow);
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && prmPartType.AsInteger() == PartCodeStrainer)
                        {
                            // Strainers ignore the category layer mapping and keep the level and
                            // category layer.
                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Strainer, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            DataRow strRow = dsStrainer.Tables[0].NewRow();
                            strRow.ItemArray = GetStrainerAsRowItem(curFitting, curDocInfo, lLayerID);
                            dsStrainer.Tables[0].Rows.Add(strRow);
                        }
                        else if ((catID == (int)BuiltInCategory.OST_PipeFitting || catID == (int)BuiltInCategory.OST_PipeAccessory)
                            && (prmPartType.AsInteger() == PartCodeDiffuser || prmPartType.AsInteger() == PartCodeGrille))
                        {
                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Pipe Outlet, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            // the pipe outlet is now ready to be written
                            DataRow poRow = dsPipeOutlet.Tables[0].NewRow();
                            // A null pipe outlet result jumps to the next element before
                            // ExportDBElts, so such an outlet leaves no database element record.
                            object[] poItems = GetPipeOutletAsRowItem(curFitting, curDocInfo, lLayerID);
                            if (poItems == null)
                            {
                                iter.MoveNext();
                                continue;
                            }
                            poRow.ItemArray = poItems;
                            dsPipeOutlet.Tables[0].Rows.Add(poRow);
                        }
                        else
                            bSkipped = true;

                        // Always place "complex" fittings in the triangles table as placeholders.
                        if (bSkipped)
                        {
                            // Skipped fittings are kept in m_lUnsentElts and flagged through
                            // m_bEltSkipped, and are also drawn into the triangle tables with no
                            // symbol parent (0L).
                            m_lUnsentElts.Add(curFitting);
                            if (m_bEltSkipped == false)
                                m_bEltSkipped = true;

                            m_sProgress = "Progress: " + m_iProgress + "%   " + "Exporting: Fitting, ID: " + curFitting.Id;
                            SetStatusText(m_revitHandle, m_sProgress);
                            UpdateProgressDialog();

                            DataSet lineDataSet = null;
                            DataSet arcsDataSet = null;

                            // Line and arc DataSets are passed as null references here, while the
                            // triangle, detail and symbol reference DataSets are shared with the
                            // caller.
                            ExportInstanceTriangles(curFitting, curDocInfo, Conn, 0L, lLayerID, tTransaction, ref triDetailDataSet, ref triDataSet, ref symbolrefDataSet, ref lineDataSet, ref arcsDataSet, DocumentsForProcessing);
                        }

                        // Every fitting that was written to a kind table or sent as triangles gets
                        // a database element record. Early continue paths skip this.
                        ExportDBElts(ref tblMEPDBEltsDataSet, curFitting);
                    }

                    // MoveNext must run on every path, including each continue above, or the while
                    // loop would revisit the same element.
                    iter.MoveNext();
                    #endregion
                }
                // The collector is disposed of once its document has been walked, whether the loop
                // finished or stopped on cancel.
                curDocInfo.m_filteredCollector.Dispose();
            }
            // The percentage is recomputed after the loop, because the last element may have been
            // skipped after the previous update.
            m_iProgress = (int)(((double)m_iCur / (double)m_iTotal) * 100); // update progress dialog
            m_sProgress = "Progress: " + m_iProgress + "%   " + "Committing fittings...";
            SetStatusText(m_revitHandle, m_sProgress);
            UpdateProgressDialog();

            // The transaction is committed, even after a cancel, before any adapter Update runs.
            // The row inserts are issued only afterwards, by each adapter's own commands.
            tTransaction.Commit();
            tTransaction.Dispose();

            // On cancel the collected rows are discarded, but the layers created inside the
            // transaction stay committed.
            if (m_bCancelled == false)
            {
                try
                {
                    // m_odaCurrentAdaptor holds the adapter whose Update is running at each step.
                    // An exception stops all remaining updates, so tables after the failing one
                    // are not written.
                    m_odaCurrentAdaptor = odaPipeOutletAdaptor;
                    odaPipeOutletAdaptor.Update(dsPipeOutlet);
                    m_odaCurrentAdaptor = odaElbowAdaptor;
                    odaElbowAdaptor.Update(dsElbow);
                    m_odaCurrentAdaptor = odaCapAdaptor;
                    odaCapAdaptor.Update(dsCap);
                    m_odaCurrentAdaptor = odaTeeAdaptor;
                    odaTeeAdaptor.Update(dsTee);
                    m_odaCurrentAdaptor = odaCrossAdaptor;
                    odaCrossAdaptor.Update(dsCross);
                    m_odaCurrentAdaptor = odaFlangeAdaptor;
                    odaFlangeAdaptor.Update(dsFlange);
                    m_odaCurrentAdaptor = odaCouplingAdaptor;
                    odaCouplingAdaptor.Update(dsCoupling);
                    m_odaCurrentAdaptor = odaUnionAdaptor;
                    odaUnionAdaptor.Update(dsUnion);
                    m_odaCurrentAdaptor = odaValveAdaptor;
                    odaValveAdaptor.Update(dsValve);
                    m_odaCurrentAdaptor = odaReducerAdaptor;
                    odaReducerAdaptor.Update(dsReducer);
                    m_odaCurrentAdaptor = odaFlowDevAdaptor;
                    odaFlowDevAdaptor.Update(dsFlowDev);
                    m_odaCurrentAdaptor = odaStrainerAdaptor;
                    odaStrainerAdaptor.Update(dsStrainer);
                }
                catch (Exception ex)
                {
                    // An error raised after a cancel is swallowed silently. Otherwise its message
                    // is shown in a self-closing box and the export goes on.
                    if (!m_bCancelled)
                        AutoCloseMessageBox(ex.Message);
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds a 27-value elbow row, or returns null when any piping connector has an invalid
        /// shape. The first piping connector fills slot one and any later one fills slot two, so a
        /// third connector would overwrite slot two. Positions and directions pass through the
        /// document's model transform. The array order must match the elbow table's columns,
        /// because DataRow.ItemArray assigns by position.
        /// </summary>
        private object[] GetElbowAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            // A system id stays 0 when the connector has no connected reference.
            int sysID1 = 0;
            int sysID2 = 0;
            LocationPoint fittingLocPoint = curFitting.Location as LocationPoint;
            XYZ ptStart = exInfo.m_tModelXForm.OfPoint(fittingLocPoint.Point);

            double dWidthOne = 0.0;
            double dWidthTwo = 0.0;
            XYZ XAxisOne = new XYZ(1.0, 0, 0);
            XYZ YAxisOne = new XYZ(1.0, 0, 0);
            Boolean bSkip = false;

            XYZ XAxisTwo = new XYZ(0, 1.0, 0);
            XYZ YAxisTwo = new XYZ(0, 1.0, 0);


            // Find Systems Types and Radii for 2 connectors
            ConnectorSet fittingConnectors = GetConnectors(curFitting);
            if (fittingConnectors != null)
            {
                foreach (Connector CurrentConnector in fittingConnectors)
                {
                    if (CurrentConnector.Domain == Domain.DomainPiping)
                    {
                        // Slot one counts as free while its width is 0.0, so a piping connector
                        // with zero radius leaves it free and the next connector fills slot one
                        // again.
                        if (dWidthOne == 0.0)
                        {
                            if (CurrentConnector.Shape == ConnectorProfileType.Invalid)
                            {
                                bSkip = true;
                                break;
                            }
                            else
                            {
                                // A connector's BasisZ is its facing direction; OfVector rotates
                                // it into model space without applying translation.
                                XAxisOne = exInfo.m_tModelXForm.OfVector(CurrentConnector.CoordinateSystem.BasisZ);
                                foreach (Connector CurrentRef in CurrentConnector.AllRefs)
                                {
                                    // When several references are connected, the owner of the last
                                    // one wins.
                                    if (CurrentConnector.IsConnectedTo(CurrentRef))
                                    {
                                        sysID1 = CurrentRef.Owner.Id.IntegerValue;
                                    }
                                }

                                dWidthOne = (CurrentConnector.Radius);
                                // The offset from fitting origin to connector origin is taken in
                                // untransformed coordinates; only its length is exported, so the
                                // transform's rotation does not change it.
                                YAxisOne = CurrentConnector.Origin - fittingLocPoint.Point;
                            }
                        }
                        else
                        {
                            if (CurrentConnector.Shape == ConnectorProfileType.Invalid)
                            {
                                bSkip = true;
                                break;
                            }
                            else
                            {
                                XAxisTwo = exInfo.m_tModelXForm.OfVector(CurrentConnector.CoordinateSystem.BasisZ);
                                foreach (Connector CurrentRef in CurrentConnector.AllRefs)
                                {
                                    if (CurrentConnector.IsConnectedTo(CurrentRef))
                                    {
                                        sysID2 = CurrentRef.Owner.Id.IntegerValue;
                                    }
                                }

                                dWidthTwo = CurrentConnector.Radius;
                                YAxisTwo = (CurrentConnector.Origin - fittingLocPoint.Point);
                            }
                        }
                    }
                }
            }

            // Any invalid connector shape ends the connector loop through break and leads to the
            // null return below.
            if (bSkip == false)
            {
                string MANU = "";
                Parameter manuAttribute = curFitting.LookupParameter("Manufacturer");
                Parameter descAttribute = curFitting.LookupParameter("Description");
                Parameter angleAttribute = curFitting.LookupParameter("Ang");
                // DESC and DESC2 both read "Description"; DESC is exported as read, while DESC2
                // falls back to the family name when the value is empty.
                Parameter descAttribute2 = curFitting.LookupParameter("Description");
                Parameter assemblyAttribute = curFitting.LookupParameter("Assembly Code");
                MANU = manuAttribute == null ? "" : manuAttribute.AsString();
                string DESC = (descAttribute == null) ? "" : descAttribute.AsString();
                string DESC2 = "";

                if (descAttribute2 != null)
                {
                    DESC2 = descAttribute2.AsString();
                }

                if (DESC2 == "")
                {
                    DESC2 = curFitting.Symbol.Family.Name;
                }

                // The angle is 90 unless DESC2 contains "45"; for example, a family named "Elbow
                // 45 Deg" with an empty description yields 45.
                double angle = 90;
                if (DESC2.Contains("45"))
                {
                    angle = 45;
                }
                string assemblyCode = "";
                if (assemblyAttribute != null)
                {
                    assemblyCode = assemblyAttribute.AsString();
                }
                // The nominal size column takes the text of StructuralMaterialType, not a measured
                // pipe size.
                string nominalSize = curFitting.StructuralMaterialType.ToString();
                double d1 = 0, d2 = 0, d3 = 0;
                Transform TF = curFitting.GetTransform();
                TF.BasisX.CrossProduct(new XYZ(1, 0, 0));
                XYZ BasisX = TF.BasisX;
                XYZ BasisY = TF.BasisY;
                XYZ BasisZ = TF.BasisZ;
                string TAG = "";
                // Values 17 and 18 are the lengths from the fitting origin to each connector. Both
                // are 0 for a missing second connector, because the vector defaults to a unit axis
                // only until a connector replaces it; a default unit vector gives length 1.
                return new object[27]{ptStart.X,          // Pos x
                    ptStart.Y,          // Pos y
                    ptStart.Z,          // Pos z
                    sysID1,             // Sys ID 1
                    sysID2,             // Sys ID 2
                    curFitting.Id.IntegerValue,         // Part ID
                    DESC,
                    MANU,
                    nominalSize,
                    DESC2,
                    angle,
                    d1,
                    d2,
                    d3,
                    TAG,
                    dWidthOne,          // Width 1
                    dWidthTwo,          // Width 2
                    YAxisOne.GetLength(),
                    YAxisTwo.GetLength(),
                    XAxisOne.X,         // direction of connector 1
                    XAxisOne.Y,
                    XAxisOne.Z,
                    XAxisTwo.X,         // direction of connector 2
                    XAxisTwo.Y,
                    XAxisTwo.Z,
                    lLayerID,
                    assemblyCode,
                };
            }
            else
            {
                // A null result tells the elbow branch of ExportFittings to add no row.
                return null;
            }
        }

        /// <summary>
        /// Builds a 9-value grid row: transformed start and end points, grid id, name and a bubble
        /// display code. Example: bubbles on both ends give 3, only end 1 gives 2, only end 2 gives
        /// 1, and none gives 0.
        /// </summary>
        private object[] GetGridlineAsRowItem(Grid curGrid, ExportInfoContainer exInfo)
        {
            Parameter endOne = curGrid.GridType.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_1);
            Parameter endTwo = curGrid.GridType.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_2);
            Byte displayOptions = 0;
            // The both-ends test must come first, because either single-end test alone would also
            // match when both are set.
            if (endOne.AsInteger() == 1 && endTwo.AsInteger() == 1)
                displayOptions = 3;
            else if (endOne.AsInteger() == 1)
                displayOptions = 2;
            else if (endTwo.AsInteger() == 1)
                displayOptions = 1;
            // End points pass through OfPoint, so the model transform's translation is applied as
            // well as its rotation.
            XYZ curGridLineStart = exInfo.m_tModelXForm.OfPoint(curGrid.Curve.GetEndPoint(0));
            XYZ curGridLineEnd = exInfo.m_tModelXForm.OfPoint(curGrid.Curve.GetEndPoint(1));
            return new object[9] { curGridLineStart.X, curGridLineStart.Y, curGridLineStart.Z, curGridLineEnd.X, curGridLineEnd.Y, curGridLineEnd.Z, curGrid.Id.IntegerValue, curGrid.Name, displayOptions };

        }

        /// <summary>
        /// Builds a 26-value cap row from the fitting location and its piping connector. The column
        /// order must match the cap table, because ItemArray assigns by position. The DESC value is
        /// always an empty string, and DESC2 holds the description or the family name.
        /// </summary>
        private object[] GetCapAsRowItem(FamilyInstance curFitting, ExportInfoContainer exInfo, long lLayerID)
        {
            LocationPoint fittingLocPoint = curFitting.Location as LocationPoint;
            XYZ ptTwo = exInfo.m_tModelXForm.OfPoint(fittingLocPoint.Point);

            int sysID = 0;
            double dWidth = 0.0;
            XYZ vector = new XYZ(1.0, 0, 0);
            // The axes are filled only by a piping connector, so a cap needs at least one for the
            // XAxis.X reads in the returned array.
            XYZ XAxis = null, YAxis = null, ZAxis = null;

            // Find sysID and Radius from connector
            ConnectorSet fittingConnectors = GetConnectors(curFitting);
            if (fittingConnectors != null)
            {
                foreach (Connector CurrentConnector in fittingConnectors)
                {
                    if (CurrentConnector.Domain == Domain.DomainPiping)
                    {
                        // The axes are overwritten by each piping connector, so with several
                        // connectors the last one supplies them, while system, width and offset
                        // come from the first with a non-zero radius.
                        XAxis = exInfo.m_tModelXForm.OfVector(CurrentConnector.CoordinateSystem.BasisX);
                        YAxis = exInfo.m_tModelXForm.OfVector(CurrentConnector.CoordinateSystem.BasisY);
                        ZAxis = exInfo.m_tModelXForm.OfVector(CurrentConnector.CoordinateSystem.BasisZ);
                        // The zero-width test limits system, radius and offset to the first piping
                        // connector whose radius is not 0.
                        if (dWidth == 0.0)
                        {
                            foreach (Connector CurrentRef in CurrentConnector.AllRefs)
                            {
                                if (CurrentConnector.IsConnectedTo(CurrentRef))
                                {
                                    sysID = CurrentRef.Owner.Id.IntegerValue;
                                }
                            }
                            dWidth = CurrentConnector.Radius;
                            // The offset default is a unit vector, so a cap with no usable
                            // connector reports an offset length of 1.
                            vector = (CurrentConnector.Origin - fittingLocPoint.Point);
                        }
                    }
                }
            }
            string MANU = "";
            Parameter manuAttribute = curFitting.LookupParameter("Manufacturer");
            Parameter descAttribute = curFitting.LookupParameter("Description");
            Parameter assemblyAttribute = curFitting.LookupParameter("Assembly Code");
            MANU = manuAttribute == null ? "" : manuAttribute.AsString();
            // DESC is never filled from a parameter here, unlike the elbow row, so the cap table
            // always gets an empty first description.
            string DESC = "";
            string DESC2 = "";

            if (descAttribute != null)
            {
                DESC2 = descAttribute.AsString();
            }

            if (DESC2 == "")
            {
                DESC2 = curFitting.Symbol.Family.Name;
            }
            string assemblyCode = "";

            if (assemblyAttribute != null)
            {
                assemblyCode = assemblyAttribute.AsString();
            }
            string nominalSize = curFitting.StructuralMaterialType.ToString();

            double d1 = 0, d2 = 0, d3 = 0;
            string TAG = "";
            // Values 14 and 15 are the connector radius and the distance from the cap origin to
            // the connector origin; the three connector axes follow as nine numbers in X, Y, Z
            // order.
            return new object[26]{ptTwo.X,
                    ptTwo.Y,
                    ptTwo.Z,
                    sysID,
                    curFitting.Id.IntegerValue,
                    DESC,
                    MANU,
                    nominalSize,
                    DESC2,
                    d1,
                    d2,
                    d3,
                    TAG,
                    dWidth,
                    vector.GetLength(),
                    XAxis.X, XAxis.Y, XAxis.Z,   // X axis of connector
                    YAxis.X, YAxis.Y, YAxis.Z,   // Y axis of connector
                    ZAxis.X, ZAxis.Y, ZAxis.Z,   // Z axis of connector
                    lLayerID,
                    assemblyCode,
                };
        }
    }
}

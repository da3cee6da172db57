using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace BranoRo
{
    public partial class CreatePipes : IExternalCommand
    {
        #region Progress

        // Writes the text in Revit's status bar.
        private static void SetStatusText(IntPtr mainWindow, string text)
        {
            IntPtr child = FindWindowEx(mainWindow, IntPtr.Zero, "msctls_statusbar32", "");
            if (child != IntPtr.Zero)
            {
                SetWindowText(child, text);
            }
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            m_pProgressDialog.Invoke(m_pProgressDialog.progressDelegate);
            m_pProgressDialog.Invalidate();
            m_pProgressDialog.Update();
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // this avoids the background worker depending on the visibility of the form
            m_pProgressDialog = new ProgressForm();
            System.Windows.Forms.Application.Run(m_pProgressDialog);
            e.Result = 1;
        }

        private void UpdateProgressDialog()
        {
            if (m_pProgressDialog != null && m_pProgressDialog.IsHandleCreated && m_pProgressDialog.progressDelegate != null)
            {
                m_pProgressDialog.Invoke(m_pProgressDialog.progressDelegate);
            }
        }

        private void CloseProgressDialog()
        {
            while (m_pBackgroundWorker != null && (m_pProgressDialog == null || !(m_pProgressDialog.IsHandleCreated || m_pProgressDialog.IsDisposed)))
                System.Threading.Thread.Sleep(10);      // the dialog is still opening
            if (m_pProgressDialog != null && m_pProgressDialog.IsHandleCreated && m_pProgressDialog.CloseProgressDelegate != null)
            {
                m_pProgressDialog.Invoke(m_pProgressDialog.CloseProgressDelegate);
            }
            while (m_pProgressDialog != null && !m_pProgressDialog.IsDisposed)
                System.Threading.Thread.Sleep(10);      // until its thread has taken it down
        }

        #endregion

        #region Reading the MRV file

        // Asks for the MRV file to import; false if the user cancels.
        private bool GetFileToImport(out string sDataSource, out string sMDBFilename)
        {
            sDataSource = "";
            sMDBFilename = "";
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "AutoSPRINK Export File (*.mrv)|*.mrv|All Files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                return false;
            }
            sMDBFilename = openFileDialog.FileName;
            sDataSource = Path.GetFileNameWithoutExtension(sMDBFilename);
            return true;
        }

        // The project's units become metric when the drawing was metric.
        private void SetMetricUnits(ref Document doc, OdbcCommand cmd)
        {
            using (OdbcDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read() && !reader.IsDBNull(0) && reader.GetByte(reader.GetOrdinal("isDrawingMetric")) == 1)
                {
                    doc.SetUnits(new Units(UnitSystem.Metric));
                }
            }
        }

        // The schema our database entries are stored under, the one the export reads.
        private Schema GetSchema(DateTime dateVersion)
        {
            return MepRevitExport.ExportToZENSARIA.GetDBSchema();
        }

        private static string GetStringOrEmpty(OdbcDataReader reader, string sColumn)
        {
            int i = reader.GetOrdinal(sColumn);
            return reader.IsDBNull(i) ? "" : reader.GetString(i);
        }

        // The contractor's details from the first row of the ContractorInfo table; empty when there is none.
        private ContractorInfo GetContractorInfo(OdbcCommand cmd, DateTime dateVersion)
        {
            string[] sColumns = { "CompanyName", "Address1", "Address2", "Address3", "ContractorName", "Title", "Phone", "Extension", "FAX", "Email", "URL" };
            string[] sValues = new string[sColumns.Length];
            using (OdbcDataReader reader = cmd.ExecuteReader())
            {
                bool bRow = reader.Read();
                for (int i = 0; i < sColumns.Length; i++)
                    sValues[i] = bRow ? GetStringOrEmpty(reader, sColumns[i]) : "";
            }
            return new ContractorInfo(sValues[0], sValues[1], sValues[2], sValues[3], sValues[4], sValues[5],
                                      sValues[6], sValues[7], sValues[8], sValues[9], sValues[10]);
        }

        // Not 0 when the CAD program wrote the file.
        private int GetIsFromZENSARIA(OdbcCommand cmd)
        {
            using (OdbcDataReader reader = cmd.ExecuteReader())
            {
                return reader.Read() && !reader.IsDBNull(0) ? reader.GetInt32(0) : 0;
            }
        }

        // Detail sheet locations by the CAD program's element id.
        private Dictionary<long, string> GetSheetLocations(OdbcCommand cmd)
        {
            Dictionary<long, string> locations = new Dictionary<long, string>();
            using (OdbcDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    locations[reader.GetInt32(reader.GetOrdinal("EltId"))] = GetStringOrEmpty(reader, "Location");
            }
            return locations;
        }

        // How many elements the file holds, for the progress.
        private long GetTotalCount(OdbcCommand cmd)
        {
            using (OdbcDataReader reader = cmd.ExecuteReader())
            {
                long lTotal = reader.Read() && !reader.IsDBNull(0) ? reader.GetInt32(0) : 0;
                return Math.Max(lTotal, 1);
            }
        }

        // Stores each element's database entry on the element created for it.
        private void UpdateSchemaValues(OdbcCommand cmd, Schema schema)
        {
            if (schema == null || m_pCreationConfig.bCancelled)
            {
                return;
            }
            using (OdbcDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    int iEltId = reader.GetInt32(reader.GetOrdinal("EltId"));
                    long lRevitId;
                    if (!m_lConnectedEltIds.TryGetValue(iEltId, out lRevitId))
                        continue;
                    Element elt = m_pDoc.GetElement(new ElementId((int)lRevitId));
                    if (elt == null)
                        continue;
                    Entity entity = new Entity(schema);
                    entity.Set("EltId", iEltId);
                    entity.Set("DBCode", reader.GetInt32(reader.GetOrdinal("DbCode")));
                    entity.Set("DBSize", reader.GetInt32(reader.GetOrdinal("DbSize")));
                    elt.SetEntity(entity);
                }
            }
        }

        #endregion

        #region Views and levels

        // A new 3D view, named uniquely, that shows what this import brings.
        private View3D GetUniqueView(Document doc)
        {
            ViewFamilyType viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            View3D view = View3D.CreateIsometric(doc, viewType.Id);
            string sName = "Import from AutoSPRINK " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
            int iCopy = 1;
            string sUnique = sName;
            while (new FilteredElementCollector(doc).OfClass(typeof(View3D)).Any(v => v.Name == sUnique))
                sUnique = sName + " (" + ++iCopy + ")";
            view.Name = sUnique;
            return view;
        }

        // The newest import view.
        private View3D Get3dView(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .LastOrDefault(v => v.Name.Contains("Import from AutoSPRINK"));
        }

        // The level new pipes go on: the active view's, else the first one.
        private ElementId GetLevelId(Document doc)
        {
            if (doc.ActiveView != null && doc.ActiveView.GenLevel != null)
                return doc.ActiveView.GenLevel.Id;
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
        }

        // The grid type of this name: the one an earlier import made, else a copy of 'source'.
        private GridType GetOrDuplicateGridType(GridType source, string sName)
        {
            return new FilteredElementCollector(m_pDoc).OfClass(typeof(GridType)).FirstOrDefault(e => e.Name == sName) as GridType
                ?? source.Duplicate(sName) as GridType;
        }

        #endregion

        #region Families and connectors

        // The type of the family in the family folder, loading the family once and making the type from
        // its "Standard" type when it is new; null when the family file cannot be loaded.
        private FamilySymbol GetFamilySymbolAndType(string sFamilyFile, string sTypeName, Document doc)
        {
            string sFamilyName = Path.GetFileNameWithoutExtension(sFamilyFile);
            Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == sFamilyName);
            if (family == null && !doc.LoadFamily(Path.Combine(m_pCreationConfig.sFamilyFolderPath, sFamilyFile), out family))
            {
                return null;
            }
            List<FamilySymbol> symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Family.Id == family.Id).ToList();
            FamilySymbol symbol = symbols.FirstOrDefault(s => s.Name == sTypeName);
            if (symbol == null)
            {
                FamilySymbol standard = symbols.FirstOrDefault(s => s.Name == "Standard") ?? symbols.FirstOrDefault();
                if (standard == null)
                    return null;
                symbol = standard.Duplicate(sTypeName) as FamilySymbol;
            }
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }
            return symbol;
        }

        // Places an instance of the family type, turned by the three turns its family needs first
        // (about Y, Z and X), then by the element's rotations about Z, Y and X, and remembers its id.
        private FamilyInstance AddAndOrientFamilyInstance(Document doc, string sStepName, string sFamilyFile, string sTypeName,
            Dictionary<long, long> lConnectedEltIds, XYZ xyzLocation, long lEltId, double dRotationX, double dRotationY, double dRotationZ,
            double dPreRotationY = 0, double dPreRotationZ = 0, double dPreRotationX = 0)
        {
            FamilyInstance instance = null;
            using (SubTransaction st = new SubTransaction(doc))
            {
                st.Start();
                FamilySymbol symbol = GetFamilySymbolAndType(sFamilyFile, sTypeName, doc);
                if (symbol != null)
                {
                    instance = doc.Create.NewFamilyInstance(xyzLocation, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    double[] dAngles = { dPreRotationY, dPreRotationZ, dPreRotationX, dRotationZ, dRotationY, dRotationX };
                    XYZ[] xyzAxes = { XYZ.BasisY, XYZ.BasisZ, XYZ.BasisX, XYZ.BasisZ, XYZ.BasisY, XYZ.BasisX };
                    for (int i = 0; i < dAngles.Length; i++)
                    {
                        if (dAngles[i] != 0)
                            instance.Location.Rotate(Line.CreateBound(xyzLocation, xyzLocation + xyzAxes[i]), dAngles[i]);
                    }
                    if (!lConnectedEltIds.ContainsKey(lEltId))
                    {
                        lConnectedEltIds.Add(lEltId, instance.Id.IntegerValue);
                    }
                }
                st.Commit();
            }
            return instance;
        }

        // The connectors of a family instance; empty when it has none.
        private ConnectorSet GetConnectors(FamilyInstance familyInstance)
        {
            if (familyInstance.MEPModel == null || familyInstance.MEPModel.ConnectorManager == null)
                return new ConnectorSet();
            return familyInstance.MEPModel.ConnectorManager.Connectors;
        }

        // The free connector, nearest the point, of the element created for the CAD program's element id.
        private Connector GetClosestConnectedConnector(ref Document doc, ref Dictionary<long, long> lConnectedEltIds, long lEltId, XYZ xyzPoint)
        {
            long lRevitId;
            if (!lConnectedEltIds.TryGetValue(lEltId, out lRevitId))
                return null;
            Element elt = doc.GetElement(new ElementId((int)lRevitId));
            ConnectorSet connectors = elt is MEPCurve ? ((MEPCurve)elt).ConnectorManager.Connectors
                : elt is FamilyInstance ? GetConnectors((FamilyInstance)elt) : new ConnectorSet();
            return connectors.Cast<Connector>().Where(c => !c.IsConnected).OrderBy(c => c.Origin.DistanceTo(xyzPoint)).FirstOrDefault();
        }

        // Sets a length parameter given in inches, if the element has it.
        private void SetParameterValueString(Element elt, string sParameter, double dInches)
        {
            Parameter param = elt == null ? null : elt.LookupParameter(sParameter);
            if (param != null)
            {
                param.SetValueString(dInches.ToString(CultureInfo.InvariantCulture) + "\"");
            }
        }

        #endregion

        #region Routing preferences

        // Every pipe segment of the project.
        private void GetAllPipeInfo(Document doc)
        {
            m_pipeSegments = GetAllPipeSegments(doc);
        }

        private IEnumerable<Segment> GetAllPipeSegments(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Segment)).Cast<Segment>().ToList();
        }

        private static void ClearRoutingPreferenceRules(PipeType pipeType)
        {
            RoutingPreferenceManager rpm = pipeType.RoutingPreferenceManager;
            foreach (RoutingPreferenceRuleGroupType group in Enum.GetValues(typeof(RoutingPreferenceRuleGroupType)))
            {
                if (group == RoutingPreferenceRuleGroupType.Undefined)
                    continue;
                while (rpm.GetNumberOfRules(group) > 0)
                    rpm.RemoveRule(group, 0);
            }
        }

        // The segment rule for the pipe segment of this schedule type, for every size.
        private RoutingPreferenceRule ParseRoutingPreferenceRuleFromXML(string sScheduleTypeName, out RoutingPreferenceRuleGroupType group)
        {
            group = RoutingPreferenceRuleGroupType.Segments;
            Segment segment = m_pipeSegments.Last(s => s.Name.Contains(sScheduleTypeName));
            RoutingPreferenceRule rule = new RoutingPreferenceRule(segment.Id, segment.Name);
            rule.AddCriterion(PrimarySizeCriterion.All());
            return rule;
        }

        #endregion
    }
}

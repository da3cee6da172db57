/*
 * Imports a piping and sprinkler model from an MDB database into the active Revit document through
 * ODBC, and reports progress in the Revit main window title and a progress dialog. Execute first
 * checks the family folder and the project and makes sure a level exists. It then opens a
 * transaction group, asks for the source file and the insertion offset, and opens the database.
 * Inside one transaction it hides existing elements in a dedicated 3D view, then runs the creators
 * in a fixed order: parameters, colors, supplies, pipes, fittings and devices, notes and sway
 * braces. Finally it writes schema values, commits, and assimilates or rolls back the group. The
 * creators share the config and its cancel flag, the progress counters, the connected-id map, the
 * contractor info and the color material map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Plumbing;

using System.Threading;
using System.Data.Odbc;
using System.ComponentModel;
using System.Collections;


namespace BranoRo
{
	[Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual), Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
	public partial class CreatePipes : IExternalCommand
    {
		/// <summary>
		/// Win32 call that replaces the title text of the window with the given handle.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern int SetWindowText(IntPtr hWnd, string lpString);
		/// <summary>
		/// Win32 lookup of a child window by class name and/or window title, searching after the
		/// given sibling.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
		/// <summary>
		/// ODBC installer API; fRequest selects whether a data source is added, configured or
		/// removed for the named driver.
		/// </summary>
		[DllImport("ODBCCP32.DLL", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool SQLConfigDataSource(int hwndParent, int fRequest, string lpszDriver, string lpszAttributes);
		/// <summary>
		/// Retrieves the message for an error raised by a preceding ODBC installer call.
		/// </summary>
		[DllImport("odbccp32", CharSet = CharSet.Auto)]
		private static extern SQL_RETURN_CODE SQLInstallerError(int iError, ref int pfErrorCode, StringBuilder lpszErrorMsg, int cbErrorMsgMax, ref int pcbErrorMsg);

		public IEnumerable<Segment> m_pipeSegments;
		public IEnumerable<PipeType> m_pipeTypes;

        /// <summary>
        /// Document receiving the import; it is set at the start of Execute and read by every
        /// creator.
        /// </summary>
        private Document m_pDoc;
        private UIApplication m_pUIApp;
        /// <summary>
        /// Handle of the Revit main window, the target of every status-text update.
        /// </summary>
        private IntPtr m_pRevitHandle;
        /// <summary>
        /// Version date read from the database header by ODBCManager; the creators compare it
        /// against thresholds to decide which tables and columns exist.
        /// </summary>
        private DateTime m_pDateVersion;
        /// <summary>
        /// Running count of imported rows, the numerator of the progress percentage.
        /// </summary>
        private long m_iCurrent;
        /// <summary>
        /// Map handed to AddAndOrientFamilyInstance; it is recreated on each run so ids from an
        /// earlier import do not leak into the next.
        /// </summary>
        private Dictionary<long, long> m_lConnectedEltIds;

        /// <summary>
        /// Contractor label data read once per import and stamped onto each created family
        /// instance.
        /// </summary>
        private ContractorInfo m_pContractInfo;

        /// <summary>
        /// Static, so every creator sees the same options and cancel flag; Execute replaces it at
        /// the start of each run.
        /// </summary>
        private static CreationConfig m_pCreationConfig;

		private ProgressForm m_pProgressDialog;
		private BackgroundWorker m_pBackgroundWorker;
		/// <summary>
		/// Static text shared between the import thread and the progress display.
		/// </summary>
		private static string m_sProgress;

        /// <summary>
        /// Returns Failed for a missing family folder, no project, a database that fails to open or
        /// a commit exception, and Cancelled for a cancelled file dialog or a cancelled import. It
        /// returns Succeeded otherwise, including when the file is rejected by the origin check.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            m_pUIApp = commandData.Application;
            m_pDoc = m_pUIApp.ActiveUIDocument.Document;

            // Progress is reset so a second run in the same session starts from zero.
            m_iProgress = 0.0f;
            m_sProgress = "";

            // The main window of the current process is the Revit window whose title carries the
            // progress text.
            m_pRevitHandle = Process.GetCurrentProcess().MainWindowHandle;

            // A fresh config per run so the options and cancel flag of a previous import do not
            // carry over.
            m_pCreationConfig = new CreationConfig();
            m_lConnectedEltIds = new Dictionary<long, long>();

            PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);

            // Checked before any transaction starts, so failing here leaves the document
            // untouched.
            if (!Directory.Exists(m_pCreationConfig.sFamilyFolderPath))
            {
                TaskDialog.Show("Missing path", "Could not find the folder " + m_pCreationConfig.sFamilyFolderPath +
                    " containing the family files");

                return Result.Failed;
            }

            // check for active project
            if (m_pUIApp.ActiveUIDocument == null)
            {
                TaskDialog.Show("No Project Loaded", "Open a project before running the import command");

                return Result.Failed;
            }

            // if there isn't an active level, create one
            if (m_pDoc.ActiveView.GenLevel == null)
            {
                // Committed before the group starts, so the new level survives even when the
                // import group is rolled back later.
                Transaction levelTransaction = new Transaction(m_pDoc, "Create level.");
                levelTransaction.Start();

                // this creates a level at height 0
                m_pDoc.Create.NewLevel(0);

                levelTransaction.Commit();
            }

            // Everything after this point is either rolled back as a whole or assimilated into a
            // single undo entry at the end.
            TransactionGroup tr = new TransactionGroup(m_pDoc, "Import AutoSPRINK elements.");
            tr.Start();

            // Show the file selection dialog
            string sDataSource;
            string sMDBFilename;
            // False means the user cancelled; the still-empty group is rolled back.
            if (GetFileToImport(out sDataSource, out sMDBFilename) == false)
            {
                // They chose to the cancel the File open
                tr.RollBack();
                return Result.Cancelled;
			}

			// The first pipe type found in the document is used for every pipe that
			// CreateDocumentPipes creates.
			PipeType firstPipeType = new FilteredElementCollector(m_pDoc).OfClass(typeof(PipeType)).FirstElement() as PipeType;

            // Grab the insertion Point
            XYZ xyzInsertPt = new XYZ(0, 0, 0);
            // Position of the internal origin in shared coordinates; its offsets seed the dialog
            // and may become the import offset.
            ProjectPosition projectPosition = m_pDoc.ActiveProjectLocation.get_ProjectPosition(xyzInsertPt);
            XYZ xyzOriginOffset = new Autodesk.Revit.DB.XYZ();

            // The dialog shows the current shared coordinates formatted in the document's length
            // units.
            InsertionPointDlg dlgPt = new InsertionPointDlg(
                UnitFormatUtils.Format(m_pDoc.GetUnits(), UnitType.UT_Length, projectPosition.EastWest, false, false),
                UnitFormatUtils.Format(m_pDoc.GetUnits(), UnitType.UT_Length, projectPosition.NorthSouth, false, false),
                UnitFormatUtils.Format(m_pDoc.GetUnits(), UnitType.UT_Length, projectPosition.Elevation, false, false));

            // If the dialog is not confirmed, the offset stays at zero and the config options keep
            // their defaults; the import still continues.
            if (dlgPt.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (dlgPt.radio_shared.Checked == true)
                {
                    xyzOriginOffset = new Autodesk.Revit.DB.XYZ(0, 0, 0);
                }
                else
                {
                    // Subtracts the project position so shared coordinates map to internal ones;
                    // for example, with EastWest 100 an imported X of 150 is placed at 50.
                    xyzOriginOffset = new Autodesk.Revit.DB.XYZ(
                        -projectPosition.EastWest,
                        -projectPosition.NorthSouth,
                        -projectPosition.Elevation);
                }

                m_pCreationConfig.bStrictConn = dlgPt.chk_strict.Checked;
                m_pCreationConfig.bImportSprinkSymbols = dlgPt.chk_sprink_symbols.Checked;
                m_pCreationConfig.bSuppressErrors = dlgPt.chk_suppress_errors.Checked;
            }

			// The first element type in the flex pipe curve category serves as the flex pipe type.
			FlexPipeType flexPipeType = new FilteredElementCollector(m_pDoc).OfClass(typeof(Autodesk.Revit.DB.ElementType)).OfCategory(BuiltInCategory.OST_FlexPipeCurves).FirstElement() as FlexPipeType;

            if (flexPipeType == null)
            {
				// Without a flex type, flex pipes and flex drops are turned off for this run
				// instead of failing later.
				m_pCreationConfig.bImportFlex = false;
                MessageBox.Show("No default Flex Pipe Type was found. Flex Pipes and Flex Drops will not be imported." +
                    "\n\nA default Flex Pipe Type can be created by clicking to create a flex pipe (Systems->Plumbing & Piping->Flex Pipe). Hit escape after clicking the Flex Pipe button.");
            }
            
            // Now open the mdb file for data extraction
            ODBCManager odbcManager = new ODBCManager(sMDBFilename, out m_pDateVersion);
            if (odbcManager.IsInitOk)
            {
                // Wrap this whole thing in a Revit Transaction so they can undo it all together
				using (Transaction trans = new Transaction(m_pDoc, "Import Fabrikam Elements"))
				{
					trans.Start();

                    // If we need to hide warnings, set that up now
                    FailureHandlingOptions failOpt = null;
                    // The preprocessor is attached before any element is created, so it sees every
                    // failure posted in this transaction.
                    if (m_pCreationConfig.bSuppressErrors == true)
                    {
                        failOpt = trans.GetFailureHandlingOptions();
                        failOpt.SetFailuresPreprocessor(new MEPWarningSwallower());
                        trans.SetFailureHandlingOptions(failOpt);
                    }

                    // The collector is limited to elements visible in this view; hiding all of
                    // them leaves the view showing only what this import creates.
                    View3D uniqueView = GetUniqueView(m_pDoc);

                    // Hide elements existing before from views
                    FilteredElementCollector col = new FilteredElementCollector(m_pDoc, uniqueView.Id);
                    // Matching both element types and non-types makes the filter accept every
                    // element.
                    col.WherePasses(new LogicalOrFilter(
                        new ElementIsElementTypeFilter(false),
                        new ElementIsElementTypeFilter(true)));

                    if (col.Count() != 0)
                    {
                        ICollection<ElementId> eleIDs = new List<ElementId>();
                        foreach (Element ele in col)
                        {
                            // Only elements the view can hide go into the set passed to
                            // HideElements.
                            if (ele.CanBeHidden(uniqueView) == true)
                            {
                                eleIDs.Add(ele.Id);
                            }
                        }
                        // HideElements is called only with a non-empty set.
                        if(eleIDs.Count() != 0)
                        {
                            uniqueView.HideElements(eleIDs);
                        }
                    }

                    // Only files at or after this version date carry the metric flag; older files
                    // keep the document's units.
                    if (m_pDateVersion >= new DateTime(2013, 6, 26, 10, 53, 20))
                    {
                        SetMetricUnits(ref m_pDoc, odbcManager.odbcCommandIsMetric);
                    }

                    // Started before the long import so its handlers can report progress while
                    // this thread creates elements.
                    m_pBackgroundWorker = new BackgroundWorker();
                    m_pBackgroundWorker.WorkerReportsProgress = true;
                    m_pBackgroundWorker.WorkerSupportsCancellation = true;
                    m_pBackgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
                    m_pBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
                    m_pBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
					m_pBackgroundWorker.RunWorkerAsync();
					
                    // Create the Schema that the plugin will use if it doesn't exist
                    Schema schema = GetSchema(m_pDateVersion);

                    // Get any Label data associated with the Project Root Node
                    m_pContractInfo = GetContractorInfo(odbcManager.odbcCommandContract, m_pDateVersion);

                    // Check the origin of the file
                    if (GetIsFromZENSARIA(odbcManager.odbcCommandFromZENSARIA) == 0)
                    {
                        MessageBox.Show("The file you have selected is not valid for this application. Please open the " +
                            "selected MRV file in a compatible Fabrikam, Inc. Application.");

                        // Close it all down
                        odbcManager.Close();
                        trans.Commit();
                        tr.RollBack();

                        // Close the Window showing the progress bar
                       CloseProgressDialog();

                        return Result.Succeeded;
                    }

                    // Parameters
                    using (SubTransaction subTrans = new SubTransaction(m_pDoc))
                    {
                        subTrans.Start();
                        ApplyParameters(m_pUIApp.Application, m_pDoc);
                        subTrans.Commit();
                    }

                    // Preload Detail Sheet Location
                    m_DetSheetLocs = GetSheetLocations(odbcManager.odbcCommandDetSheet);

                    // Extract the total number of elements for progress
                    m_iTotal = GetTotalCount(odbcManager.odbcCommandTotalEnts);

                    // Preload the COLORREFs
                    CreateColorMaterials(odbcManager.odbcCommandColors);

                    // Create all the supplies, and remember them in the exclusion list
                    CreateSupplies(odbcManager.odbcCommandSupply, m_pDateVersion, xyzOriginOffset);

                    // Pickup all the pipes
                    CreateDocumentPipes(odbcManager.odbcCommandPipes, trans, xyzOriginOffset, firstPipeType);
                    // flexPipeType may be null here when no flex type was found.
                    CreateCurvePipes(odbcManager, xyzOriginOffset, flexPipeType);

                    // Ok, now we are going to create a Revit FamilyInstance for each entry.
					CreateSprinklers(odbcManager.odbcCommandSprinklers, xyzOriginOffset);

					CreateElbows(odbcManager.odbcCommandElbows, xyzOriginOffset);

					CreateCaps(odbcManager.odbcCommandCaps, xyzOriginOffset);

					CreateTees(odbcManager.odbcCommandTees, xyzOriginOffset);

					CreateFdc(odbcManager.odbcCommandFDC, xyzOriginOffset);

					CreateBushings(odbcManager.odbcCommandBushing, xyzOriginOffset);

					CreateCrosses(odbcManager.odbcCommandCross, xyzOriginOffset);

					CreateFlanges(odbcManager.odbcCommandFlange, xyzOriginOffset);

					CreateFlexDrops(odbcManager.odbcCommandFlexDrop, odbcManager.odbcCommandFlexDropVerts, flexPipeType, xyzOriginOffset);

					CreateMechCrosses(odbcManager.odbcCommandMechCross, xyzOriginOffset);

					CreateMechTee(odbcManager.odbcCommandMechTee, xyzOriginOffset);

					CreateReducerAdapter(odbcManager.odbcCommandRedAdap, xyzOriginOffset);

					CreateSaddle(odbcManager.odbcCommandSaddle, xyzOriginOffset);

					CreateUnion(odbcManager.odbcCommandUnion, xyzOriginOffset);

					CreateValves(odbcManager.odbcCommandValve, xyzOriginOffset);

					CreateFlowDevices(odbcManager.odbcCommandFlowDev, xyzOriginOffset);

					CreateHangers(odbcManager.odbcCommandHanger, xyzOriginOffset);

					CreateHoses(odbcManager.odbcCommandHose, xyzOriginOffset);

					CreateNozzles(odbcManager.odbcCommandNozzle, xyzOriginOffset);

					CreateStrainers(odbcManager.odbcCommandStrainer, xyzOriginOffset);

					CreateHydrants(odbcManager.odbcCommandHydrant, xyzOriginOffset);

					CreatePump(odbcManager.odbcCommandPump, xyzOriginOffset);

					CreateCouplings(odbcManager.odbcCommandCouplings, xyzOriginOffset);

					// Pipe outlets also receive the open transaction, as the document pipes do.
					CreatePipeOutlets(odbcManager.odbcCommandPipeOutlet, trans, xyzOriginOffset);

					// Create the notes
					CreateNotes(odbcManager.odbcCommandNotes, odbcManager.odbcCommandGrids, uniqueView, xyzOriginOffset);

                    CreateSwayBrace(odbcManager.odbcCommandSwayBrace, xyzOriginOffset);

                    // Write Best guess values to our DataStorage
                    UpdateSchemaValues(odbcManager.odbcCommandTblMEPDBElts, schema);

					// Regenerating before the view hiding and the commit brings the new elements'
					// geometry up to date.
					m_pDoc.Regenerate();

                    // Close the MDB file
                    odbcManager.Close();

                    // Finished because we are done with all input objects
                    if (!m_pCreationConfig.bCancelled)
                    {
                        m_sProgress = "Progress: " + "100%";
                        SetStatusText(m_pRevitHandle, m_sProgress);
                        UpdateProgressDialog();

                        // Clears the title text after the 100% message has been shown.
                        SetStatusText(m_pRevitHandle, "");

                        // Hide new elements from new created views
                        // Shown only in in the unique view created by this add-in
                        col = new FilteredElementCollector(m_pDoc, uniqueView.Id);
                        col.WherePasses(new LogicalOrFilter(
                            new ElementIsElementTypeFilter(false),
                            new ElementIsElementTypeFilter(true)));

                        if (col.Count() != 0)
                        {

                            FilteredElementCollector fColView3D = new FilteredElementCollector(m_pDoc);
                            ICollection<Element> eViews3D = fColView3D.OfClass(typeof(View3D)).ToElements();
                            foreach (View3D v in eViews3D)
                            {
                                // Each earlier import view (name contains the marker, but not this
                                // run's view) hides the new elements, so it keeps showing only its
                                // own import.
                                if (v.Name.Contains("Import from AutoSPRINK") == true &&
                                    v.Name != uniqueView.Name)
                                {
                                    ICollection<ElementId> eleIDs = new List<ElementId>();
                                    foreach (Element ele in col)
                                    {
                                        if (ele.CanBeHidden(v) == true)
                                        {
                                            eleIDs.Add(ele.Id);
                                        }
                                    }
                                    if (eleIDs.Count() != 0)
                                        v.HideElements(eleIDs);
                                }
                            }
                        }
                    }
                    // A failing commit rolls back the whole group, closes the dialog and reports
                    // the message.
                    try
                    {
                        trans.Commit();
                    }
                    catch (Exception e)
                    {
                        tr.RollBack();
                        CloseProgressDialog();
                        MessageBox.Show(e.Message);
                        return Result.Failed;
                    }
                }
            }
            else
            {
                // The database could not be opened; nothing has been created inside the group.
                tr.RollBack();
                return Result.Failed;
            }

            SetInitialView(commandData);

            // The cancel flag is set while creating elements; rolling back the group discards the
            // committed transaction as well.
            if (m_pCreationConfig.bCancelled == true)
            {
                tr.RollBack();
                CloseProgressDialog();
                MessageBox.Show("Import Cancelled.");

				return Result.Cancelled;
			}

            // Merges the group into a single undo entry.
            tr.Assimilate();
            tr.Dispose();

            // Close the Window showing the progress bar
            CloseProgressDialog();
            // Asks the worker to stop; the request only takes effect if its work loop checks
            // CancellationPending.
            if (m_pBackgroundWorker != null)
                m_pBackgroundWorker.CancelAsync();

            MessageBox.Show("Import Complete.");

            return Result.Succeeded;
		}

        /// <summary>
        /// Returns the number of brace rows processed, -1 when the import was already cancelled,
        /// and 0 for files older than the brace table.
        /// </summary>
        private long CreateSwayBrace(OdbcCommand odbcCommandSwayBrace, XYZ xyzOriginOffset)
        {
            long iSwayBraces = 0;

            if (m_pCreationConfig.bCancelled) { return -1; }

            PipeSettings.GetPipeSettings(m_pDoc);

            // The sway brace table is read only for files at or after this version date.
            if (m_pDateVersion >= new DateTime(2015, 6, 2, 9, 18, 28))
            {
                OdbcDataReader reader = odbcCommandSwayBrace.ExecuteReader();

                if (reader.HasRows)
                {
                    m_sProgress = "Progress: Starting Sway Braces";
                    SetStatusText(m_pRevitHandle, m_sProgress);
                    UpdateProgressDialog();

                    // The loop stops at the last row or as soon as the import is cancelled.
                    while (reader.Read() && !m_pCreationConfig.bCancelled)
                    {
                        // Each coordinate is shifted by the offset chosen in the insertion point
                        // dialog.
                        double dStartX = (reader.GetDouble(reader.GetOrdinal("StartX"))) + xyzOriginOffset.X;
                        double dStartY = (reader.GetDouble(reader.GetOrdinal("StartY"))) + xyzOriginOffset.Y;
                        double dStartZ = (reader.GetDouble(reader.GetOrdinal("StartZ"))) + xyzOriginOffset.Z;

                        double dEndX = (reader.GetDouble(reader.GetOrdinal("EndX"))) + xyzOriginOffset.X;
                        double dEndY = (reader.GetDouble(reader.GetOrdinal("EndY"))) + xyzOriginOffset.Y;
                        double dEndZ = (reader.GetDouble(reader.GetOrdinal("EndZ"))) + xyzOriginOffset.Z;

                        // Size and ClampSize hold diameters and are halved to radii.
                        double dBraceRad = (reader.GetDouble(reader.GetOrdinal("Size"))) / 2.0;
                        double dClampRad = (reader.GetDouble(reader.GetOrdinal("ClampSize"))) / 2.0;

                        long iColorId = (reader.GetInt32(reader.GetOrdinal("ColorID")));
                        long iEltId = (reader.GetInt32(reader.GetOrdinal("EltId")));

                        string sLabel = (reader.GetString(reader.GetOrdinal("Label")));
                        // The family file name comes from the Orientation column; for example,
                        // "Longitudinal" gives "MEP - Sway Brace - Longitudinal.rfa".
                        string sFamilyName = "MEP - Sway Brace - " + reader.GetString(reader.GetOrdinal("Orientation")) + ".rfa";

                        // For example, row 25 of a total of 200 gives 12.5, shown as "12.5%".
                        m_iCurrent++;
                        m_iProgress = (float)m_iCurrent / (float)m_iTotal * 100f;
                        m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) + "%   Importing: Sway Braces: " + sLabel;
                        SetStatusText(m_pRevitHandle, m_sProgress);
                        UpdateProgressDialog();

                        XYZ xyzStart = new XYZ(dStartX, dStartY, dStartZ);
                        // The top of the cuff sits a quarter of the clamp diameter above the start
                        // point; length and angle are measured from there.
                        XYZ xyzCuffTop = xyzStart + new XYZ(0, 0, dClampRad / 2.0);
                        XYZ xyzEnd = new XYZ(dEndX, dEndY, dEndZ);

                        // The family and its "Standard" type are loaded in their own
                        // sub-transaction before placement.
                        using (SubTransaction trans = new SubTransaction(m_pDoc))
                        {
                            trans.Start();
                            // Ensure that the correct family with the correct type is loaded before attempting to place the brace.
                            GetFamilySymbolAndType(sFamilyName, "Standard", m_pDoc);
                            trans.Commit();
                        }

                        // xyzFlat is the horizontal projection of the brace direction.
                        double dLength = xyzCuffTop.DistanceTo(xyzEnd);
                        XYZ xyzDir = xyzEnd - xyzCuffTop;
                        XYZ xyzFlat = xyzDir - new XYZ(0, 0, xyzDir.Z);
                        // AngleTo is unsigned, so rising and falling braces give the same value;
                        // for example, direction (1,0,1) or (1,0,-1) gives π/4 and a BraceAngle of
                        // 3π/4.
                        double dBraceAngle = Math.PI - xyzDir.AngleTo(xyzFlat);

                        double dRotation = 0;
                        // Longitudinal braces measure their heading against +Y and the others
                        // against -X. For example, a flat direction of (1,0,0) for a longitudinal
                        // brace gives a counterclockwise angle of π/2 and a rotation of -π/2.
                        if (sFamilyName.Contains("Longitudinal"))
                        {
                            dRotation = -xyzFlat.AngleOnPlaneTo(new XYZ(0, 1, 0), XYZ.BasisZ);
                        }
                        else
                        {
                            dRotation = -xyzFlat.AngleOnPlaneTo(new XYZ(-1, 0, 0), XYZ.BasisZ);
                        }

                        // Create one of the family instances
                        FamilyInstance elem = AddAndOrientFamilyInstance(m_pDoc, "Creating Sway Brace", sFamilyName, "Standard", m_lConnectedEltIds,
                            xyzStart, iEltId, 0, 0, dRotation, 0, 0, 0);

                        // Counted even when no instance was created.
                        iSwayBraces++;

                        if (elem != null)
                        {
                            m_pContractInfo.SetContractorInfo(ref elem);

                            // Adjust sizes
                            elem.LookupParameter("BraceRad").Set(dBraceRad);
                            elem.LookupParameter("BraceLength").Set(dLength);
                            elem.LookupParameter("BraceAngle").Set(dBraceAngle);
                            // The cuff radius is the clamp radius plus 0.125.
                            elem.LookupParameter("CuffRad").Set(dClampRad + 0.125);

                            ElementId matId;
                            // The color is applied only when the ColorID has a material and the
                            // family exposes a ColorMat parameter.
                            if (m_ColorsMatMap.TryGetValue(iColorId, out matId))
                            {
                                Parameter colorParam = elem.LookupParameter("ColorMat");
                                if (colorParam != null)
                                {
                                    colorParam.Set(matId);
                                }
                            }
                        }
                    }
                }

                // Closed after the loop, whether it ended at the last row or on cancel.
                reader.Close();
            }

            return iSwayBraces;
        }

    }
}

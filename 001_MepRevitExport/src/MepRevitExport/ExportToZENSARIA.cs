using System;
using System.IO;
using System.Data;
using System.Timers;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace MepRevitExport
{
    //
    // this indicates to Revit that this command modifies the Revit database
    //
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]

    public partial class ExportToZENSARIA : IExternalCommand
    {
        /// <summary>
        /// Revit's main window handle, taken in Execute; SetStatusText writes into its status bar
        /// child.
        /// </summary>
        private IntPtr m_revitHandle;
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int SetWindowText(IntPtr hWnd, string lpString);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        private const double FUZZYZERO = .00001;        // close enough to check if a number is zero (ignores precision limits)
        // used for the progress 

        private int m_iTime;        // starting time for export timer
        private int m_iTimeLeft;
        /// <summary>
        /// Static, so the value outlives a single run of the command; Execute resets it first.
        /// </summary>
        private static int m_iProgress; // used for progress indicator
        private long m_iCur;           // used in calculating progress (where are we in the job)
        private long m_iTotal;         // total work in this export
        private long m_iArcCount;       // total # of arcs exported
        private long m_iLineCount;      // total # of lines exported
        private long m_iSolidCount;     // total # of solids exported
        private long m_iTriCount;       // total # of triangles exported
        private long m_iTriDetCount;    // total # of triangle detail rows exported
        private bool m_bEltSkipped;     // true if the screen has to post a box to tell the user some elements were skipped during the export

        /// <summary>
        /// Static and shared with the timer and dialog threads; Execute resets it at the start of
        /// every run.
        /// </summary>
        private static bool m_bCancelled; // true if the user cancelled the export
        private static string m_sProgress;
        /// <summary>
        /// Finds the first child of the main window with class msctls_statusbar32 and an empty
        /// title. If there is none, the text is dropped. After a cancel nothing is written, so the
        /// status bar keeps whatever it last showed.
        /// </summary>
        public static void SetStatusText(IntPtr mainWindow, string text)
        {
            if (!m_bCancelled) // if we've been cancelled don't add a time to the export time
            {
                IntPtr child = FindWindowEx(mainWindow, IntPtr.Zero, "msctls_statusbar32", "");
                if (child != IntPtr.Zero)
                {
                    SetWindowText(child, text);
                }
            }
        }
        ProgressForm progressDialog;
        /// <summary>
        /// Invoke runs progressDelegate on the dialog's own thread. Calling it before the dialog
        /// has a handle throws.
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressDialog.Invoke(progressDialog.progressDelegate);
            progressDialog.Invalidate();
            progressDialog.Update();
        }

        /// <summary>
        /// Shows any exception that escaped DoWork, including one raised inside the dialog's
        /// message loop.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                AutoCloseMessageBox(e.Error.Message);

            }
        }
        /// <summary>
        /// Runs on a worker thread. Application.Run gives the dialog its own message loop there and
        /// blocks until the form closes, so e.Result is set and RunWorkerCompleted fires only after
        /// the dialog has gone. Any other access to progressDialog from Revit's thread must go
        /// through Invoke.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (progressDialog == null)
            {
                // this avoids the background worker depending on the visibility of the form
                progressDialog = new ProgressForm();
                System.Windows.Forms.Application.Run(progressDialog);
            }
            e.Result = 1;
            //just passing and arbitrary number into the background worker job
        }
        private void UpdateProgressDialog()
        {
            // Skipped rather than queued while the handle does not exist yet, because Invoke on a
            // form without a handle throws.
            if (progressDialog != null && progressDialog.IsHandleCreated) {
                progressDialog.Invoke(progressDialog.progressDelegate);     // this removes the "don't respond messages"            
            }
        }
        /// <summary>
        /// Blocks until the dialog's thread has fully taken the form down. The dialog is created
        /// asynchronously by DoWork, so a close requested right after RunWorkerAsync may find no
        /// form yet.
        /// </summary>
        private void CloseProgressDialog()
        {
            // Waits until the form exists and has a handle, or has already been disposed.
            while (progressDialog == null || !(progressDialog.IsHandleCreated || progressDialog.IsDisposed))
                System.Threading.Thread.Sleep(10);      // the dialog is still opening
            if (progressDialog != null && progressDialog.IsHandleCreated && progressDialog.CloseProgressDelegate != null) {
                progressDialog.Invoke(progressDialog.CloseProgressDelegate);              // close the dialog
            }
            // Returns only once the form is disposed.
            while (!progressDialog.IsDisposed)
                System.Threading.Thread.Sleep(10);      // until its thread has taken it down
        }
        /// <summary>
        /// Matches TimerCallback, so it runs on a thread-pool thread, never on the dialog's thread.
        /// </summary>
        private void timer_Tick(Object stateInfo) {
            AnimateDialogProgress();  
        }
        private void AnimateDialogProgress() {
            if (progressDialog != null && !m_bCancelled) {
                // Invoke can throw if the form closes between the check and the call. The error is
                // swallowed so a late tick cannot break the export.
                try {
					progressDialog.Invoke(progressDialog.AnimateProgressDelegate);
                } catch{
                }
            }
        }
        private LayerNamesDlg m_LayerNames;
        /// <summary>
        /// Makes sure the template database has a Settings table with one row per layer key. It
        /// then lets the user edit the names and writes them back into the template itself, so the
        /// edited names carry into this export and later ones. If the connection can't open, a
        /// message is shown and nothing changes, but the caller still copies the template.
        /// </summary>
        private void UpdateSettingsTable (string sTemplatePath, Document baseDocument) {
            // Before accessing the database we need to ensure that the file
            // isn't marked read only, which I don't know why it is, or we
            // will get a failure when we actually check to see if there is a CommandData table.
            FileAttributes attributes = File.GetAttributes (sTemplatePath);               // get the attribute settings for the accdb file
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {// If the file is Read Only then 
                attributes = attributes & ~FileAttributes.ReadOnly;                 // remove Read Only from the file attributes
                File.SetAttributes (sTemplatePath, attributes);                           // set the file attributes
            }
            using (OdbcConnection conn = new OdbcConnection (
                           "Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=" + sTemplatePath + ";Uid=Admin;Pwd=DB_PASSWORD;")) {
                try {
                    conn.Open ();
                } catch (Exception e) {
                    AutoCloseMessageBox(e.Message);
                    return;
                }
                // check to see if the Settings table exists
                bool lTableExists;
                // Any failure of this probe, not only a missing table, is taken as "no Settings
                // table". If the table does exist, the CREATE below fails, its message is shown,
                // and no default rows are added.
                try {
                    using (OdbcCommand command = new OdbcCommand ("SELECT COUNT(*) FROM Settings", conn)) {
                        object count = command.ExecuteScalar ();
                        lTableExists = true;
                    }
                } catch {
                    lTableExists = false;
                }
                // if it doesn't exist create it and set the default names
                if (!lTableExists) {
                    try {
                        OdbcCommand createCommand = new OdbcCommand ("CREATE TABLE Settings (ID AUTOINCREMENT, VarName VARCHAR(255), VarValue VARCHAR(255), PRIMARY KEY(ID));",
                                                                 conn);
                        createCommand.ExecuteNonQuery ();
                        // These VarName keys are the ones the UPDATE statements below match on. A
                        // key present on only one side is either never created or updates zero
                        // rows without error.
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerElbow', 'Elbows')";
                        createCommand.ExecuteNonQuery ();
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerCap', 'Caps')";
                        createCommand.ExecuteNonQuery ();
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerTee', 'Tees')";
                        createCommand.ExecuteNonQuery ();
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerCross', 'Crosses')";
                        createCommand.ExecuteNonQuery ();
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerFlange', 'Flanges')";
                        createCommand.ExecuteNonQuery ();
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerUnion', 'Unions')";
                        createCommand.ExecuteNonQuery ();
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerValve', 'Valves')";
                        createCommand.ExecuteNonQuery ();
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerTransition', 'Transitions')";
                        createCommand.ExecuteNonQuery ();
                        createCommand.CommandText = "INSERT INTO Settings (VarName, VarValue) VALUES('LayerSensor', 'Sensors')";
                        createCommand.ExecuteNonQuery ();
                    } catch (Exception e) {
                        AutoCloseMessageBox(e.Message);
                    }
                }

                // now get the current layer names
                m_LayerNames = new LayerNamesDlg (conn);
                // The dialog gets the open connection, so it must run before conn is closed below.
                // Only OK writes back; Cancel leaves the stored names unchanged.
                if (m_LayerNames.ShowDialog () == System.Windows.Forms.DialogResult.OK) {  // most settings don't require any action, those that do are done in the m_level changed event
                    // first set the layer names
                    try {
                        // The single "?" is bound by position, and the parameter name is only a
                        // label. The same parameter is reused under each new CommandText, and a
                        // null name is stored as an empty string.
                        OdbcCommand cmd = new OdbcCommand ("UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerElbow'",
                                           conn);
                        cmd.Parameters.AddWithValue ("VarValue", m_LayerNames.ElbowLayerName () ?? "");
                        cmd.ExecuteNonQuery ();
                        cmd.CommandText = "UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerCap'";
                        cmd.Parameters[0].Value = m_LayerNames.CapLayerName () ?? "";
                        cmd.ExecuteNonQuery ();
                        cmd.CommandText = "UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerTee'";
                        cmd.Parameters[0].Value = m_LayerNames.TeeLayerName () ?? "";
                        cmd.ExecuteNonQuery ();
                        cmd.CommandText = "UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerCross'";
                        cmd.Parameters[0].Value = m_LayerNames.CrossLayerName () ?? "";
                        cmd.ExecuteNonQuery ();
                        cmd.CommandText = "UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerFlange'";
                        cmd.Parameters[0].Value = m_LayerNames.FlangeLayerName () ?? "";
                        cmd.ExecuteNonQuery ();
                        cmd.CommandText = "UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerUnion'";
                        cmd.Parameters[0].Value = m_LayerNames.UnionLayerName () ?? "";
                        cmd.ExecuteNonQuery ();
                        cmd.CommandText = "UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerValve'";
                        cmd.Parameters[0].Value = m_LayerNames.ValveLayerName () ?? "";
                        cmd.ExecuteNonQuery ();
                        cmd.CommandText = "UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerTransition'";
                        cmd.Parameters[0].Value = m_LayerNames.TransitionLayerName () ?? "";
                        cmd.ExecuteNonQuery ();
                        cmd.CommandText = "UPDATE Settings SET VarValue = ? WHERE VarName = 'LayerSensor'";
                        cmd.Parameters[0].Value = m_LayerNames.SensorLayerName () ?? "";
                        cmd.ExecuteNonQuery ();
                    } catch (Exception e) {
                        AutoCloseMessageBox(e.Message);
                    }
                }

                try {
                    conn.Close ();
                } catch (Exception e) {
                    AutoCloseMessageBox(e.Message);

                }
            }
        }
        /// <summary>
        /// search for the Schema we need to start saving Revit AutoSPRINK settings and values
        /// </summary>
        /// <returns></returns>
        public static Schema GetDBSchema () {
            // Look up first, because a schema with a given GUID can be built only once per Revit
            // session; the builder runs only when it is not in memory yet. Once Finish seals it,
            // its fields can't change, so a different field set needs a new GUID.
            Schema lSchema = Schema.Lookup (new Guid ("2839892F-615C-4042-9926-95EB3D8B3DCF"));
            if (lSchema == null) {
                SchemaBuilder lSchemaBuilder = new SchemaBuilder (new Guid ("2839892F-615C-4042-9926-95EB3D8B3DCF"));

                // allow anyone to read the object
                lSchemaBuilder.SetReadAccessLevel (AccessLevel.Public);

                // restrict writing to this vendor only
                lSchemaBuilder.SetWriteAccessLevel (AccessLevel.Vendor);

                // required: set the vendor id, and can optionally set vendor group (using schema name appears to work)
                lSchemaBuilder.SetVendorId ("GARBEVEX");

                // optional: set the schema name (the schema name must be unique within the model)
                lSchemaBuilder.SetSchemaName ("AutoSPRINKDatabaseEntry");

                // create a simple field to store the element id.  Name of this field must also be unique within the schema.
                // this indicates to Revit that the type of this field will be an integer.
                lSchemaBuilder.AddSimpleField ("EltId", typeof(int));

                // create a simple field to store the database code.  Name of this field must also be unique within the schema.
                // this indicates to Revit that the type of this field will be an integer.
                lSchemaBuilder.AddSimpleField ("DBCode", typeof(int));

                // create a simple field to store the database size.  Name of this field must also be unique within the schema.
                // this indicates to Revit that the type of this field will be an integer.
                lSchemaBuilder.AddSimpleField ("DBSize", typeof(int));

                // seal the object storing the schema, allowing it to be used in the Revit session.
                lSchema = lSchemaBuilder.Finish ();
            }

            return lSchema;
        }
        /// <summary>
        /// Collects the host and linked documents, asks for the output file and options, and
        /// updates the template settings. It then copies the template to the output file, builds
        /// the tables inside a transaction, exports each category, and writes the database element
        /// rows last. Returns Cancelled if the save dialog is dismissed or the user cancels during
        /// the export.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            // initialize the progress variables
            m_iCur = 0;
            // The counters and static flags are reset every run because the statics outlive a
            // single command run.
            m_iTotal = 0;
            m_iArcCount = m_iLineCount = m_iSolidCount = m_iTriCount = m_iTriDetCount = 0;
            m_iProgress = 0;
            m_sProgress = "";
            m_bCancelled = false;
            m_threadTimer = null;

            UIApplication uiApp = commandData.Application;
            if (uiApp.ActiveUIDocument == null) {
                TaskDialog.Show ("No Project Loaded", "Open a project before running the export command");
                return Result.Failed;
            }
            Document document = uiApp.ActiveUIDocument.Document;

            GetLinkedDocuments(document);

            FilteredElementCollector instCollector = document.ActiveView != null ? new FilteredElementCollector(document, document.ActiveView.Id) : new FilteredElementCollector(document);
            instCollector.OfClass(typeof(RevitLinkInstance));

            // build the container, starting with the top level model then check for others
            List<ExportInfoContainer> documentContainers = new List<ExportInfoContainer>();
            // The host document goes first with the identity transform, so a link that resolves to
            // the host's own path is not added a second time.
            ExportInfoContainer thisOne = new ExportInfoContainer();
            thisOne.m_Document = document;
            thisOne.m_tModelXForm = Autodesk.Revit.DB.Transform.Identity;
            thisOne.m_ProcessedIDs = new List<ElementId>();
            documentContainers.Add(thisOne);
            List<ExportInfoContainer> referencedDocs = FindRecursiveReferences(document);
            foreach (ExportInfoContainer exInfo in referencedDocs) {
                // Documents are matched by PathName; the first occurrence wins and later ones are
                // dropped.
                if (!documentContainers.Exists(item => item.m_Document.PathName == exInfo.m_Document.PathName)) {
                    documentContainers.Add(exInfo);
                }
            }
            /**************************************************************
             * build the variables used to track export progress (Revit scales from 0.00 - 1.00 
             * all progress for each stage is placed in this scale
             * the script also places progress data in the windows taskbar
             **************************************************************/

            // the element containers are not affected by limiting or ignoring specific elements
            // but we need to know how many total items to export to calculate progress

            FilteredElementCollector filterCollectorElements;
            // With an active view, only that view's elements are counted; otherwise the whole
            // document is. A collector needs at least one filter before it can be enumerated, and
            // the OR of the type and non-type filters accepts every element.
            if(document.ActiveView != null) {
                filterCollectorElements = new FilteredElementCollector (document, document.ActiveView.Id);
            } else {
                filterCollectorElements = new FilteredElementCollector(document);
                filterCollectorElements.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true)));
            }
            m_iTotal += filterCollectorElements.Count<Element> ();
            // Each referenced document gets its own collector, kept on its container for the
            // export steps.
            foreach (ExportInfoContainer docContainers in referencedDocs) {
                // create a filter to collect all the ite -ms
                if (docContainers.m_Document.ActiveView != null) {
                    docContainers.m_filteredCollector = new FilteredElementCollector(docContainers.m_Document, docContainers.m_Document.ActiveView.Id);
                } else {
                    docContainers.m_filteredCollector = new FilteredElementCollector(docContainers.m_Document);
                    docContainers.m_filteredCollector.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true)));
                }
                m_iTotal += docContainers.m_filteredCollector.Count<Element>();
            }
            // don't get a divide by zero error
            if (m_iTotal < 1) {
                // Progress divides by this total, so an empty view that counts 0 is treated as 1.
                m_iTotal = 1;
            }

            m_revitHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            SaveFileDialog saveFileDialog = new SaveFileDialog ();
            saveFileDialog.Filter = "Revit Export File (*.mrv)|*.mrv|All Files (*.*)|*.*||";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = false;
            if (saveFileDialog.ShowDialog () == System.Windows.Forms.DialogResult.OK) {
                string outFile = saveFileDialog.FileName;            // actual export file we will use
                // The template RDataDist.mrv sits next to this assembly; it is changed in place
                // and then copied to the chosen file.
                string sTemplatePath = System.IO.Path.GetDirectoryName (Assembly.GetAssembly (typeof(ExportToZENSARIA)).Location);
                sTemplatePath = System.IO.Path.Combine (sTemplatePath, "RDataDist.mrv");

                // we will limit exporting to the selected levels but we should always export the database entries

                FilteredElementCollector levels = new FilteredElementCollector (document);
                List<String> lLevelList = new List<String> ();
                levels.OfClass (typeof(Level));
                Level lLevel = null;
                foreach (Element e in levels) {
                    lLevel = e as Level;
                    if (lLevel != null) {
                        lLevelList.Add (lLevel.Name);
                    }
                }
                ExportOptions = new ExportOptionsDlg (lLevelList);
                // Cancelling this dialog does not stop the export. m_levelNames keeps its previous
                // value, and the dialog's other options are still read later.
                if (ExportOptions.ShowDialog () == System.Windows.Forms.DialogResult.OK) {
                    m_levelNames = ExportOptions.CheckedLevelNames;
                }

                // Settings go into the template before the copy, so the output file already holds
                // them.
                UpdateSettingsTable (sTemplatePath, document);
                // Overwrites an existing file of that name. File.Copy keeps the source's
                // attributes, so a read-only flag is cleared again on the copy for the driver to
                // write it.
                File.Copy(sTemplatePath, outFile, true);

                FileAttributes attributes = File.GetAttributes(outFile);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
                    attributes = attributes & ~FileAttributes.ReadOnly;
                    File.SetAttributes(outFile, attributes);
                }
            } else {
                return Result.Cancelled;
            }
            // Same path as outFile; the cancel branch has already returned.
            string filename = saveFileDialog.FileName;            // actual export file we will use

            // build the connection string
            string connectionString = "Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=" + filename + ";Uid=Admin;Pwd=DB_PASSWORD;";


            // Open a thread to run the progress indicatior dialog
            // If a different progress indicator is wanted
            // simply place the code in the AnimateDialogProgress Function, add  controls to the
            // dialog and refrence them in the AnimateDialogProgress Code
            backgroundWorker = new BackgroundWorker();
            // The worker only hosts the progress dialog, and the export work stays on Revit's
            // thread. It starts before the connection opens, so the failure path below must still
            // close the dialog.
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
            backgroundWorker.RunWorkerAsync();

            // Open a file stream for the output, create our access tables, and close the stream
            using (OdbcConnection conn = new OdbcConnection (connectionString)) {
                try {
                    conn.Open ();
                } catch (Exception ex) {
                    AutoCloseMessageBox(ex.Message);
                    // The dialog may still be starting; CloseProgressDialog waits for it before
                    // closing.
                    CloseProgressDialog();
                    return Result.Failed;
                }
                // open a transaction so we don't commit until we're done
                OdbcTransaction transaction = conn.BeginTransaction ();

                // create the db elements table
                OdbcDataAdapter daDbElt = new OdbcDataAdapter ();
                System.Data.DataSet dsDbElt = new System.Data.DataSet ();
                // Each Build method loads its table's schema into its data set; the export calls
                // below add rows to these sets.
                BuildTblMEPDBElts (daDbElt, conn, transaction, dsDbElt);

                // // create the leaderline table
                OdbcDataAdapter daLdr = new OdbcDataAdapter ();
                System.Data.DataSet dsLdr = new System.Data.DataSet ();
                BuildLeaderLineTable (daLdr, conn, transaction, dsLdr);

                //   create the dimension table
                OdbcDataAdapter daDim = new OdbcDataAdapter ();
                System.Data.DataSet dsDim = new System.Data.DataSet ();
                BuildDimensionTable (daDim, conn, transaction, dsDim);

                // create the symbol ref table
                // holds the symbols with the true Family name and the name excluded the (2") extension added revit to siytply track the duplicates
                // without this we would have to do a couple of queries to many the file
                OdbcDataAdapter daSym = new OdbcDataAdapter ();
                System.Data.DataSet dsSym = new System.Data.DataSet ();
                BuildSymbolRefTable (daSym, conn, transaction, dsSym);

                // create the triangles table
                OdbcDataAdapter daTri = new OdbcDataAdapter ();
                System.Data.DataSet dsTri = new System.Data.DataSet ();
                // Both variants fill daTri and dsTri, so later steps use the same adapter
                // whichever layout was chosen.
                if (!ExportOptions.FastGeometryExport) {
                    BuildTrianglesTable (daTri, conn, transaction, dsTri);
                } // "Triangle" table
                else {
                    BuildBinaryTrianglesTable (daTri, conn, transaction, dsTri);
                }  // "Triangle" table

                // create the triangle detail table
                OdbcDataAdapter daTriDtl = new OdbcDataAdapter ();
                System.Data.DataSet dsTriDtl = new System.Data.DataSet ();
                BuildTriangleDtlTable (daTriDtl, conn, transaction, dsTriDtl);

                // We don't need to save the database until we're done

                transaction.Commit ();
                // The transaction covers only the table-building Fill calls; everything after runs
                // without it.
                transaction.Dispose ();

                // Called to register the schema in this session; the returned schema is not kept.
                GetDBSchema ();
                SetMetricData (conn, document);

                ExportPipes (conn, documentContainers, dsDbElt);

                ExportFittings (conn, documentContainers, dsTriDtl, dsTri, dsSym, dsDbElt);

                // Export the grid lines - another item not in the revit element list
                ExportGridlines (documentContainers, conn);

                // next export text notes because they don't show up in the revit element list
                ExportText (conn, documentContainers, document);

                // export sprinklers
                ExportSprinklers (documentContainers, conn, dsDbElt);

                // export the off list of other elements
                ExportGeometry (conn, document, documentContainers, daTriDtl, dsTriDtl, daTri, dsTri, daSym, dsSym);

                //export layers
                ExportLayers (conn);

                // export colors
                ExportColors (conn);
                // Rows added to dsDbElt by the exports above are written here in one pass, while
                // conn is still open.
                daDbElt.Update (dsDbElt);
            }

            // Shown before the cancel check, so skipped elements are listed even for a cancelled
            // export.
            if (m_bEltSkipped) {    // show the user which elements we skipped, we will show them in the legacy element id format so we don't have to have two sets
                // OK - We got them all stored, now display them
                SkippedElementsDlg lSkippedEltDlg = new SkippedElementsDlg (m_lUnsentElts);
                lSkippedEltDlg.ShowDialog ();
            }
            if (m_bCancelled) {
                CloseProgressDialog ();
                MessageBox.Show ("Export Cancelled.");
                return Result.Cancelled;
            } else {
                // The status bar is cleared only on success; after a cancel, SetStatusText would
                // ignore the call anyway.
                m_threadTimer.Dispose ();
                m_sProgress = "";
                SetStatusText (m_revitHandle, "");
                CloseProgressDialog ();
                backgroundWorker.CancelAsync ();
                MessageBox.Show ("Export Complete.");
                return Result.Succeeded;
            }
        }
        static private OdbcDataAdapter m_odaCurrentAdaptor;     // the adaptor currently being updated
        /// <summary>
        /// Its Elapsed handler only counts ticks, so the time it reports depends on the timer's
        /// interval.
        /// </summary>
        private System.Timers.Timer m_tNonGeomExportTime;   // timer to update the user on Non-Geometry export time
        /// <summary>
        /// Drives timer_Tick to animate the dialog; it is reset to null at the start of every run.
        /// </summary>
        private System.Threading.Timer m_threadTimer;
        BackgroundWorker backgroundWorker;
        ExportOptionsDlg ExportOptions;

        [DllImport ("ODBCCP32.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern bool SQLConfigDataSource (
        int hwndParent, int fRequest,
         string lpszDriver,
         string lpszAttributes);
        [DllImport ("odbccp32", CharSet = CharSet.Auto)]
        private static extern SQL_RETURN_CODE SQLInstallerError (
        int iError,
            ref int pfErrorCode,
            StringBuilder lpszErrorMsg,
            int cbErrorMsgMax,
            ref int pcbErrorMsg);

        /// <summary>
        /// Raised on a thread-pool thread; m_iTime counts ticks, not seconds.
        /// </summary>
        private void tNonGeomExportTime_Elapsed (object sender, System.Timers.ElapsedEventArgs e) {
            m_iTime++;
        }
    }
}

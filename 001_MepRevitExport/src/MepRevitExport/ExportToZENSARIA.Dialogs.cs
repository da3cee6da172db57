/*
 * Windows Forms dialogs and helpers for the export. They cover a progress window whose label
 * animates with trailing dots and whose bar is kept inside its range, an options dialog for levels
 * and fitting kinds, a layer-name dialog filled from the template's Settings table over ODBC, a
 * list of skipped elements, and a message box that closes itself on a timer. The options and layer
 * dialogs both use AddOkCancel for their buttons. Their accessor methods find controls by the same
 * kind strings used when the controls were built, so those strings must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Form = System.Windows.Forms.Form;

namespace MepRevitExport
{
    public partial class ExportToZENSARIA
    {
        // A RETCODE from the ODBC installer.
        private enum SQL_RETURN_CODE : short
        {
            SQL_ERROR = -1,
            SQL_INVALID_HANDLE = -2,
            SQL_SUCCESS = 0,
            SQL_SUCCESS_WITH_INFO = 1,
            SQL_STILL_EXECUTING = 2,
            SQL_NEED_DATA = 99,
            SQL_NO_DATA = 100
        }

        private const int ODBC_ADD_SYS_DSN = 4;             // odbcinst.h: add a system data source
        private const int SQL_MAX_MESSAGE_LENGTH = 512;     // sql.h: longest diagnostic message

        // The connectors of a family instance or of a pipe, or null if it has none.
        private static ConnectorSet GetConnectors(Element e)
        {
            // A family instance reaches its connectors through its MEPModel, and a pipe or duct
            // curve through its own ConnectorManager. If any step is null the result is null, so
            // callers must check before iterating.
            FamilyInstance fi = e as FamilyInstance;
            if (fi != null)
                return fi.MEPModel?.ConnectorManager?.Connectors;
            MEPCurve curve = e as MEPCurve;
            return curve?.ConnectorManager?.Connectors;
        }

        public partial class ProgressForm
        {
            /// <summary>
            /// Parameterless delegate types with the same shape as StepProgress, AnimateProgress
            /// and CloseProgress.
            /// </summary>
            public delegate void UpdateProgress();
            public delegate void AnimateProgressD();
            public delegate void CloseProgressD();

            // updates the label with the # of dots that it has added so far
            public void AnimateProgress()
            {
                if (this.textBox != null)
                {
                    // m_iDotsAdded counts the dots since the last reset. With an m_iMaxDots of 3,
                    // calls one to three each append a dot, and the fourth call strips those three
                    // dots and starts the cycle again.
                    m_iDotsAdded++;
                    if (m_iDotsAdded < (m_iMaxDots + 1))
                    {
                        this.textBox.Text += (".");
                    }
                    else
                    {
                        // Remove(Length - m_iMaxDots) drops exactly the dots added in this cycle.
                        // This relies on StepProgress resetting the count whenever it replaces the
                        // text; without that reset, characters of the message itself would be cut.
                        this.textBox.Text = textBox.Text.Remove(textBox.Text.Length - m_iMaxDots);
                        m_iDotsAdded = 0;
                    }
                }
            }

            /// <summary>
            /// Lays out the controls top to bottom from a few sizes. The text sits 7 px under the
            /// bar, at 39. The button sits 14 px under the text, at 89, and 224 px from the left
            /// (350 - 36 - 90). The form is 157 px high. The 36 is the 18 px margin on each side
            /// that the bar and label also use.
            /// </summary>
            private void InitializeComponent()
            {
                this.cancelAsyncButton = new System.Windows.Forms.Button();
                this.progBar = new ProgressBar();
                this.textBox = new Label();

                int iWidthOfForm = 350;
                int iWidthOfButton = 90;
                int iHeightOfButton = 23;
                int iHeightOfProgBar = 16;
                int iTopOfProgBar = 16;
                int iTopOfText = iTopOfProgBar + iHeightOfProgBar + 7;
                int iHeightOfText = 36;
                int iLeftOfButton = (iWidthOfForm - 36 - iWidthOfButton);
                int iTopOfButton = iTopOfText + iHeightOfText + 14;
                int iHeightOfForm = iTopOfButton + iHeightOfButton + 45;

                this.Size = new System.Drawing.Size(iWidthOfForm, iHeightOfForm);
                ShowInTaskbar = true;
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                StartPosition = FormStartPosition.CenterScreen;
                this.SuspendLayout();

                this.cancelAsyncButton.Location = new System.Drawing.Point(iLeftOfButton, iTopOfButton);
                this.cancelAsyncButton.Name = "cancelAsyncButton";
                this.cancelAsyncButton.Size = new System.Drawing.Size(iWidthOfButton, iHeightOfButton);
                this.cancelAsyncButton.TabIndex = 2;
                this.cancelAsyncButton.Text = "Cancel";
                this.cancelAsyncButton.Click += new System.EventHandler(this.cancelAsyncButton_Click);

                this.textBox.Location = new System.Drawing.Point(18, iTopOfText);
                this.textBox.Name = "textbox";
                this.textBox.Size = new System.Drawing.Size(iWidthOfForm - 36, iHeightOfText);

                this.progBar.Location = new System.Drawing.Point(18, iTopOfProgBar);
                this.progBar.Name = "progressBar";
                this.progBar.Size = new System.Drawing.Size(iWidthOfForm - 36, iHeightOfProgBar);
                this.progBar.Minimum = 0;
                this.progBar.Maximum = 100;
                this.progBar.TabIndex = 4;

                this.ControlBox = false;
                this.Controls.Add(this.textBox);
                this.Controls.Add(this.progBar);
                this.Controls.Add(this.cancelAsyncButton);
                this.Name = "ProgressForm";
                this.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " - Exporting Revit Elements";
                this.Load += new System.EventHandler(this.Form1_Load);
                this.ResumeLayout(false);
            }

            public void StepProgress()
            {
                // ProgressBar.Value throws outside Minimum..Maximum, so m_iProgress is clamped:
                // 120 shows as 100 and -5 as 0.
                progBar.Value = Math.Max(0, Math.Min(m_iProgress, progBar.Maximum));
                textBox.Text = m_sProgress;
                // The new text carries no dots, so the dot count restarts with it.
                m_iDotsAdded = 0;
            }

            public void CloseProgress()
            {
                Close();
            }
        }
    }

    // Chooses what the export writes: the levels, the fitting kinds and the fast geometry format.
    class ExportOptionsDlg : Form
    {
        private CheckedListBox m_Levels = new CheckedListBox();
        private CheckBox m_Fittings = new CheckBox();
        /// <summary>
        /// Keyed by the plural labels shown on the boxes. Each Exporting accessor below reads it
        /// with the same literal string.
        /// </summary>
        private Dictionary<string, CheckBox> m_Kinds = new Dictionary<string, CheckBox>();
        private CheckBox m_FastGeometry = new CheckBox();

        /// <summary>
        /// Each level starts checked, as do the fittings box and each kind; fast geometry starts
        /// unchecked.
        /// </summary>
        public ExportOptionsDlg(List<string> levelNames)
        {
            Text = "Export Options";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(420, 300);

            Controls.Add(new Label { Text = "Levels to export:", Location = new System.Drawing.Point(12, 12), AutoSize = true });
            m_Levels.Location = new System.Drawing.Point(12, 32);
            m_Levels.Size = new Size(190, 220);
            m_Levels.CheckOnClick = true;
            foreach (string sLevel in levelNames)
                m_Levels.Items.Add(sLevel, true);
            Controls.Add(m_Levels);

            m_Fittings.Text = "Export fittings";
            m_Fittings.Checked = true;
            m_Fittings.Location = new System.Drawing.Point(220, 12);
            m_Fittings.AutoSize = true;
            Controls.Add(m_Fittings);
            int iTop = 36;
            // The nine kind boxes are stacked 22 px apart from 36, indented under the fittings
            // box. The last one sits at 212, and the fast-geometry box goes at 242 (36 + 9 × 22 +
            // 8).
            foreach (string sKind in new[] { "Elbows", "Caps", "Tees", "Crosses", "Flanges", "Unions", "Valves", "Transitions", "Sensors" })
            {
                CheckBox box = new CheckBox { Text = sKind, Checked = true, Location = new System.Drawing.Point(236, iTop), AutoSize = true };
                m_Kinds[sKind] = box;
                Controls.Add(box);
                iTop += 22;
            }
            m_FastGeometry.Text = "Fast geometry export";
            m_FastGeometry.Location = new System.Drawing.Point(220, iTop + 8);
            m_FastGeometry.AutoSize = true;
            Controls.Add(m_FastGeometry);

            // Passes the same size as ClientSize so the buttons land in the bottom-right corner.
            AddOkCancel(this, 420, 300);
        }

        // OK and Cancel at the bottom right of a dialog.
        internal static void AddOkCancel(Form dlg, int iWidth, int iHeight)
        {
            // For 420 by 300, OK sits at (240, 264) and Cancel at (328, 264). AcceptButton and
            // CancelButton let Enter and Esc close the dialog with those results.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(iWidth - 180, iHeight - 36), Size = new Size(80, 26) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(iWidth - 92, iHeight - 36), Size = new Size(80, 26) };
            dlg.Controls.Add(ok);
            dlg.Controls.Add(cancel);
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
        }

        public List<string> CheckedLevelNames
        {
            // The items were added as strings, so the cast holds; the names come back in the order
            // they were given.
            get { return m_Levels.CheckedItems.Cast<string>().ToList(); }
        }

        public bool FastGeometryExport
        {
            get { return m_FastGeometry.Checked; }
        }

        public bool ExportingFittings() { return m_Fittings.Checked; }
        /// <summary>
        /// Each accessor indexes m_Kinds directly, so a key missing from the constructor's array
        /// throws KeyNotFoundException.
        /// </summary>
        public bool ExportingElbows() { return m_Kinds["Elbows"].Checked; }
        public bool ExportingCaps() { return m_Kinds["Caps"].Checked; }
        public bool ExportingTees() { return m_Kinds["Tees"].Checked; }
        public bool ExportingCrosses() { return m_Kinds["Crosses"].Checked; }
        public bool ExportingFlanges() { return m_Kinds["Flanges"].Checked; }
        public bool ExportingUnions() { return m_Kinds["Unions"].Checked; }
        public bool ExportingValves() { return m_Kinds["Valves"].Checked; }
        public bool ExportingTransitions() { return m_Kinds["Transitions"].Checked; }
        public bool ExportingSensors() { return m_Kinds["Sensors"].Checked; }
    }

    // The layer each fitting kind is exported on, as the template's Settings table holds them.
    class LayerNamesDlg : Form
    {
        /// <summary>
        /// These singular names build both the Settings keys, such as "LayerElbow", and the m_Names
        /// keys that the accessors pass to LayerName.
        /// </summary>
        private static readonly string[] s_Kinds = { "Elbow", "Cap", "Tee", "Cross", "Flange", "Union", "Valve", "Transition", "Sensor" };
        private Dictionary<string, TextBox> m_Names = new Dictionary<string, TextBox>();
        /// <summary>
        /// Holds every VarName/VarValue row of Settings. A repeated VarName keeps the last row
        /// read, and a null VarValue is held as an empty string.
        /// </summary>
        private Dictionary<string, string> m_Settings = new Dictionary<string, string>();

        public LayerNamesDlg(OdbcConnection conn)
        {
            Text = "Layer Names";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(320, 320);

            // Any failure while reading Settings is swallowed, leaving m_Settings empty and each
            // box blank.
            try
            {
                using (OdbcCommand cmd = new OdbcCommand("SELECT VarName, VarValue FROM Settings", conn))
                using (OdbcDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        m_Settings[reader.GetString(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
                }
            }
            catch
            {
                // no settings: the boxes start empty
            }

            int iTop = 12;
            foreach (string sKind in s_Kinds)
            {
                string sName;
                // TryGetValue leaves sName null when the key is missing, and the ?? below turns
                // that into an empty box.
                m_Settings.TryGetValue("Layer" + sKind, out sName);
                // The label pluralises the kind: "Cross" ends in s and becomes "Crosses:", while
                // "Elbow" becomes "Elbows:".
                Controls.Add(new Label { Text = sKind + (sKind.EndsWith("s") ? "es:" : "s:"), Location = new System.Drawing.Point(12, iTop + 3), AutoSize = true });
                TextBox box = new TextBox { Name = "Layer" + sKind, Text = sName ?? "", Location = new System.Drawing.Point(110, iTop), Size = new Size(190, 22) };
                m_Names[sKind] = box;
                Controls.Add(box);
                // Rows step 28 px from 12, so the ninth row is at 236 and clears the buttons at
                // 284.
                iTop += 28;
            }
            ExportOptionsDlg.AddOkCancel(this, 320, 320);
        }

        // The name typed for the kind; after Cancel, the one the Settings table holds.
        private string LayerName(string sKind)
        {
            string sName;
            // After OK, the typed text wins. Otherwise the stored setting is returned, and the box
            // text only when Settings has no entry for the kind.
            if (DialogResult == DialogResult.OK || !m_Settings.TryGetValue("Layer" + sKind, out sName))
                sName = m_Names[sKind].Text;
            return sName;
        }

        public string ElbowLayerName() { return LayerName("Elbow"); }
        public string CapLayerName() { return LayerName("Cap"); }
        public string TeeLayerName() { return LayerName("Tee"); }
        public string CrossLayerName() { return LayerName("Cross"); }
        public string FlangeLayerName() { return LayerName("Flange"); }
        public string UnionLayerName() { return LayerName("Union"); }
        public string ValveLayerName() { return LayerName("Valve"); }
        public string TransitionLayerName() { return LayerName("Transition"); }
        public string SensorLayerName() { return LayerName("Sensor"); }
    }

    // Lists the elements the export could not write as fittings, by their legacy element id.
    class SkippedElementsDlg : Form
    {
        public SkippedElementsDlg(List<Element> lSkipped)
        {
            Text = "Skipped Elements";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 280);
            Controls.Add(new Label { Text = "These elements were exported as geometry only:", Location = new System.Drawing.Point(12, 12), AutoSize = true });
            ListBox list = new ListBox { Location = new System.Drawing.Point(12, 34), Size = new Size(336, 196) };
            foreach (Element e in lSkipped)
                list.Items.Add("ID: " + e.Id.IntegerValue + "   " + e.Name);
            Controls.Add(list);
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(268, 242), Size = new Size(80, 26) };
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }

    // A message box that closes itself after a while.
    static class AutoClosingMessageBox
    {
        public static void Show(string text, string caption, int timeoutMs)
        {
            using (Form box = new Form())
            using (Timer timer = new Timer { Interval = timeoutMs })
            {
                box.Text = caption;
                box.FormBorderStyle = FormBorderStyle.FixedDialog;
                box.StartPosition = FormStartPosition.CenterScreen;
                box.ClientSize = new Size(360, 120);
                box.Controls.Add(new Label { Text = text, Location = new System.Drawing.Point(12, 12), Size = new Size(336, 60) });
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(268, 84), Size = new Size(80, 26) };
                box.Controls.Add(ok);
                box.AcceptButton = ok;
                // The Windows Forms timer ticks on the UI thread inside ShowDialog's message loop,
                // so Close can be called from Tick. timeoutMs must be positive, or setting
                // Interval throws.
                timer.Tick += (s, e) => box.Close();
                timer.Start();
                // Blocks until OK or the first tick closes the box; the using blocks then dispose
                // both the form and the timer.
                box.ShowDialog();
            }
        }
    }
}

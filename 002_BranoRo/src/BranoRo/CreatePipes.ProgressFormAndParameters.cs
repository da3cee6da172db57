using System;
using System.Collections.Generic;
using System.Linq;


using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Exceptions;
using System.Data.SqlClient;

using System.Windows.Forms;
using System.Data.Odbc;

using System.Reflection;
using System.Collections;

namespace BranoRo
{
    public partial class CreatePipes : IExternalCommand
    {
        #region Form Class

        public class ProgressForm : System.Windows.Forms.Form
        {
            public ProgressBar progBar;
            private System.Windows.Forms.Button cancelAsyncButton;
            private Label textBox;
            public delegate void UpdateProgress();
            public UpdateProgress progressDelegate;

            public AnimateProgressD AnimateProgressDelegate;

            public CloseProgressD CloseProgressDelegate;

            // generates dots to show that we are still working on opening file.
            private int m_iMaxDots = 5;
            private int m_iDotsAdded = 0;

            public ProgressForm()
            {
                progressDelegate = new UpdateProgress(StepProgress);
                AnimateProgressDelegate = new AnimateProgressD(AnimateProgress);
                CloseProgressDelegate = new CloseProgressD(CloseProgress);
                InitializeComponent();
            }

            private void Form1_Load(object sender, EventArgs e)
            {
            }

            private void cancelAsyncButton_Click(System.Object sender, System.EventArgs e)
            {
                CreatePipes.m_pCreationConfig.bCancelled = true;
                this.cancelAsyncButton.Enabled = false;
                // Swapping the delegate means the next progress call closes the form instead of
                // stepping the bar, while the shared cancel flag tells the import loop to stop.
                progressDelegate = new UpdateProgress(CloseProgress);
            }

            // updates the label with the # of dots that it has added so far
            public void AnimateProgress()
            {
                if(this.textBox != null)
                { 
                    // Dots cycle from one to five: after five calls "Reading" shows "Reading....."
                    // and the sixth call cuts it back to "Reading".
                    m_iDotsAdded++;
                    if (m_iDotsAdded < (m_iMaxDots + 1) )
                    {
                        this.textBox.Text += (".");
                    }
                    else
                    {
                        // Assumes the last five characters are the dots added here; if the text
                        // was replaced in between, other characters are cut instead.
                        this.textBox.Text = textBox.Text.Remove(textBox.Text.Length - m_iMaxDots);
                        m_iDotsAdded = 0;
                    }
                }
            }

            /// <summary>
            /// Layout example: text top 16+16+7=39, button top 39+23+14=76, form height
            /// 76+23+45=144, button left 350-36-90=224; bar and label are 314 wide, leaving 18 px
            /// on each side.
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
                int iHeightOfText = 23;

                int iLeftOfButton = (iWidthOfForm - 36 - iWidthOfButton);

                int iTopOfButton = iTopOfText + iHeightOfText + 14;

                int iHeightOfForm = iTopOfButton + iHeightOfButton + 45;

                //
                // this
                //
                this.Size = new System.Drawing.Size(iWidthOfForm, iHeightOfForm);
                ShowInTaskbar = true;
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                StartPosition = FormStartPosition.CenterScreen;
                this.SuspendLayout();
                //
                // cancelAsyncButton
                //
                this.cancelAsyncButton.Enabled = true;
                this.cancelAsyncButton.Location = new System.Drawing.Point(iLeftOfButton, iTopOfButton);
                this.cancelAsyncButton.Name = "cancelAsyncButton";
                this.cancelAsyncButton.Size = new System.Drawing.Size(iWidthOfButton, iHeightOfButton);

                this.cancelAsyncButton.TabIndex = 2;
                this.cancelAsyncButton.Text = "Cancel";
                this.cancelAsyncButton.Click += new System.EventHandler(this.cancelAsyncButton_Click);
                //
                // textbox
                //
                this.textBox.Location = new System.Drawing.Point(18, iTopOfText);
                this.textBox.Name = "textbox";
                this.textBox.AutoSize = true;
                this.textBox.Size = new System.Drawing.Size(iWidthOfForm - 36, iHeightOfText);
                //
                // progressBar
                //
                this.progBar.Location = new System.Drawing.Point(18, iTopOfProgBar);
                this.progBar.Name = "progressBar";
                this.progBar.Size = new System.Drawing.Size(iWidthOfForm - 36, iHeightOfProgBar);
                this.progBar.Minimum = 0;
                this.progBar.Maximum = 100;
                this.progBar.Value = 0;
                this.progBar.Step = 2;
                this.progBar.TabIndex = 4;
                //
                // form
                //
                this.ControlBox = false;
                this.Controls.Add(this.textBox);
                this.Controls.Add(this.progBar);
                this.Controls.Add(this.cancelAsyncButton);
                this.Name = "ProgressForm";
                this.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " - Importing M.E.P. CAD Elements";
                this.ResumeLayout(false);

            }

            //
            // Stepprogress
            //
            public void StepProgress()
            {
                // fixes a bug in progBar when step hits max value.
                if (m_iProgress < progBar.Maximum)
                {
                    // Progress at or above Maximum leaves the bar at its last value; the float is
                    // truncated, so 49.9 shows as 49.
                    progBar.Value = (int)m_iProgress;
                }

                // The label is overwritten here, so any dots added by AnimateProgress are dropped
                // on each step.
                textBox.Text = CreatePipes.m_sProgress;
            }

            // 
            // closeprogress
            //
            public void CloseProgress()
            {
                try
                {
                    // just to make sure this is set to null for next run
                    progressDelegate = null;

                    // The delegate is cleared first so a run that reuses this form cannot call
                    // back into a closed one; any exception from Close is ignored.
                    Close();
                }
                catch (Exception e)
                {
                    e.Message.ToString();
                }
            }

            public delegate void AnimateProgressD();
            public delegate void CloseProgressD();
            public delegate void StopAnimateD();
        }

        #endregion

        private static double FUZZYZERO = .00001;

	    // Use to monitor progress.
        private static float m_iProgress = 0.0f;
	    long            m_iTotal = 29;

	    // Maps Detail Sheet ids to locations
	    Dictionary<long, String> m_DetSheetLocs = new Dictionary<long, string>();

	    // Maps ids to materials
	    Dictionary<long, ElementId> m_ColorsMatMap = new Dictionary<long, ElementId>();

	    // Maps ids to colors
	    Dictionary<long, Autodesk.Revit.DB.Color> m_ColorsMap = new Dictionary<long, Autodesk.Revit.DB.Color>();

	    /// <summary>
	    /// Each member is a single bit, so shapes combine with bitwise OR; the top bit 0x20000
	    /// needs more than 16 bits.
	    /// </summary>
	    [Flags]
	    public enum SHAPE_MASK : int
	    {
            SM_CenterLine =					0x0001,
		    SM_FilledCircle =				0x0002,
		    SM_InnerCircle =				0x0004,
		    SM_FilledInnerCircle =			0x0008,
		    SM_Triangle =					0x0010,
		    SM_FilledTriangle =				0x0020,
		    SM_InnerTriangle =				0x0040,
		    SM_FilledInnerTriangle =		0x0080,
		    SM_Diamond =					0x0100,
		    SM_FilledDiamond =				0x0200,
		    SM_InnerDiamond =				0x0400,
		    SM_FilledInnerDiamond =			0x0800,
		    SM_Ex =							0x1000,
		    SM_FilledEx =					0x2000,
		    SM_BigEx =						0x4000,
		    SM_Slash =						0x8000,
		    SM_BigSlash =					0x10000,
		    SM_FilledHalfMoon =				0x20000		    
	    }

    
	    // A call to SQLFetch returns one of these codes.
	    public enum SQL_RETURN_CODE
	    {
		    /// <summary>
		    /// These values are the ODBC return codes and must keep these numbers to match what the
		    /// driver returns.
		    /// </summary>
		    SQL_ERROR            = (-1),
		    SQL_INVALID_HANDLE   = (-2),
		    SQL_SUCCESS          = 0,
		    SQL_SUCCESS_WITH_INFO= 1,
		    SQL_STILL_EXECUTING  = 2,
		    SQL_NEED_DATA        = 99,
		    SQL_NO_DATA          = 100,
	    }


        // 
        // Sets up parameters for Pipes, Sprinklers and Fittings. Note this is
        // done even if families are not being loaded.
        //
        // originally done through API and UI, but now done through file to avoid bugs in the
        // architecture caused by this step.
        //
        public static void ApplyParameters( Autodesk.Revit.ApplicationServices.Application pApp,       // IN
                                            Document pDoc)                                              // IN
	    {
		    // Get these from roaming folder
		    String sAppDataRoamingFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

		    // Get the shared parameter file. If not found, there is nothing to bind.
		    DefinitionFile  pFile = null;
            // Returns null when no shared parameter file is set, and then no parameter is bound.
            pFile = pApp.OpenSharedParameterFile();
		    if (pFile == null)
            {
                return;
            }

		    // Sprinkler Parameter Definitions (must be set as instance parameters)
		    DefinitionGroup pSprinkGroup = null;
		    // A missing group gives null and only that group is skipped; the others are still
		    // bound.
		    pSprinkGroup = pFile.Groups.get_Item("Sprinklers");
	
		    CategorySet cats = pApp.Create.NewCategorySet();

		    // get sprinkler category and add it 
		    cats.Insert( pDoc.Settings.Categories.get_Item(BuiltInCategory.OST_Sprinklers));
		    // Binding changes modify the document, so the caller must have a transaction open.
		    InstanceBinding binding = pApp.Create.NewInstanceBinding(cats);
	
            // enumerates through all parameters defs in group and adds to sprinkler category
            if (pSprinkGroup != null)
                foreach (Autodesk.Revit.DB.Definition pDef in pSprinkGroup.Definitions)
                    pDoc.ParameterBindings.Insert(pDef, binding, Autodesk.Revit.DB.BuiltInParameterGroup.PG_MECHANICAL );


		    // Fitting Parameters
            DefinitionGroup pFittingGroup = null;
            pFittingGroup = pFile.Groups.get_Item("Fittings");
	
		    CategorySet fittingCats = pApp.Create.NewCategorySet();

		    // get various fitting categories and add to a category set
		    fittingCats.Insert(pDoc.Settings.Categories.get_Item(BuiltInCategory.OST_Sprinklers));
            // Sprinklers are in this set as well, so they receive both the Sprinklers and the
            // Fittings definitions.
            fittingCats.Insert(pDoc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeFitting));
            fittingCats.Insert(pDoc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeAccessory));
            fittingCats.Insert(pDoc.Settings.Categories.get_Item(BuiltInCategory.OST_FlexPipeCurves));


		    // create a binding based on those category for instances
		    binding = pApp.Create.NewInstanceBinding(fittingCats);

		    // enumerates through all parameters defs in group and adds to the fitting category
		    if (pFittingGroup != null)
		        foreach( Autodesk.Revit.DB.Definition pDef in pFittingGroup.Definitions )
			        pDoc.ParameterBindings.Insert(pDef, binding, Autodesk.Revit.DB.BuiltInParameterGroup.PG_MECHANICAL);



		    // Pipe Parameter Definitions (must be set as instance parameters)
		    DefinitionGroup  pPipeGroup = pFile.Groups.get_Item("Pipes");

            CategorySet pipecats = pApp.Create.NewCategorySet();
            pipecats.Insert(pDoc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves));       
            InstanceBinding pipeBinding = pApp.Create.NewInstanceBinding(pipecats);

            if (pPipeGroup != null)
                foreach (Autodesk.Revit.DB.Definition pDef in pPipeGroup.Definitions)
                    pDoc.ParameterBindings.Insert(pDef, pipeBinding, Autodesk.Revit.DB.BuiltInParameterGroup.PG_MECHANICAL);

            // 
            // ACCESSORY PARAMETERS
            //

            DefinitionGroup accessoryGroup = null;
            accessoryGroup = pFile.Groups.get_Item("Accessories");

            CategorySet accessoryCats = pApp.Create.NewCategorySet();

            // get pipe accessory category and add it 
            accessoryCats.Insert(pDoc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeAccessory));

            // Accessories use a type binding, so these values are shared by every instance of a
            // type, unlike the instance bindings above.
            Autodesk.Revit.DB.TypeBinding typeBinding = pApp.Create.NewTypeBinding(accessoryCats);

            // enumerates through all parameters defs in group and adds to accessory group
            if (accessoryGroup != null)
                foreach (Autodesk.Revit.DB.Definition pDef in accessoryGroup.Definitions)
                    pDoc.ParameterBindings.Insert(pDef, typeBinding, Autodesk.Revit.DB.BuiltInParameterGroup.PG_MECHANICAL);

    
        }
    }


    /// <summary>
    /// Used while committing: warnings are dropped, and errors are resolved after their failing
    /// elements are deleted where Revit allows.
    /// </summary>
    internal class MEPWarningSwallower : IFailuresPreprocessor
    {
        /*
         * A failures preprocessor that deletes all warnings and
         * resolves errors, deleting the failing elements where permitted.
         */
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            IList<FailureMessageAccessor> lstFailures
              = a.GetFailureMessages();

            // With no messages the transaction goes on unchanged.
            if (0 == lstFailures.Count())
            {
                // No failure message, we are done.
                return FailureProcessingResult.Continue;
            }

            foreach (FailureMessageAccessor f in lstFailures)
            {
                FailureSeverity s = f.GetSeverity();

                if (FailureSeverity.Error == s)
                {
                    // The failing ids are copied into a list before the deletion check and the
                    // delete.
                    IList<ElementId> ids = f.GetFailingElementIds().ToList<ElementId>();

                    // Handle unconditional constraint errors by hand.

                    if (a.IsElementsDeletionPermitted(ids))
                    {
                        // Delete the culprits.
                        a.DeleteElements(ids);
                    }

                    // Resolved even when the elements could not be deleted, letting Revit apply
                    // its default resolution.
                    a.ResolveFailure(f);
                }
                else
                {
                    a.DeleteWarning(f);
                }
            }

            // Requests another commit pass so Revit checks the document again after the deletions
            // and resolutions.
            return FailureProcessingResult.ProceedWithCommit;
        }
    }
}

using System;
using System.Linq;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using DB = Autodesk.Revit.DB; // reference this explicitly to avoid ambiguity with System.Data in this file

namespace BranoRo
{
    public partial class CreatePipes : IExternalCommand
    {

        /// <summary>
        /// Places text notes, then grids. The return value counts text notes only. It is -1 if the
        /// step was cancelled before it began.
        /// </summary>
        private long CreateNotes(OdbcCommand odbcCommandNotes, OdbcCommand odbcCommandGrids, 
            View3D vImportView, XYZ xyzOriginOffset)
        {
            long lCount = 0;
            if (m_pCreationConfig.bCancelled)
                return -1;

            PipeSettings pipeSettings = PipeSettings.GetPipeSettings(m_pDoc);

            OdbcDataReader rsAnnotations = odbcCommandNotes.ExecuteReader();

            m_sProgress = "Progress: Starting Notes";
            SetStatusText(m_pRevitHandle, m_sProgress);
            UpdateProgressDialog();

            FilteredElementCollector collectorTextNoteTypes = new FilteredElementCollector(m_pDoc).OfClass(typeof(TextNoteType));
            // The cache key uses the height as read, but the type name uses height × 12. A height
            // of 0.25 in black gives the key "0.25_000" and the type name "3_000".
            Dictionary<String, TextNoteType> dicTextNoteTypes = new Dictionary<String, TextNoteType>();

            while (rsAnnotations.Read() && !m_pCreationConfig.bCancelled)
            {
                double dLocationX = rsAnnotations.GetDouble(rsAnnotations.GetOrdinal("LocationX")) + xyzOriginOffset.X;
                double dLocationY = rsAnnotations.GetDouble(rsAnnotations.GetOrdinal("LocationY")) + xyzOriginOffset.Y;
                double dLocationZ = rsAnnotations.GetDouble(rsAnnotations.GetOrdinal("LocationZ")) + xyzOriginOffset.Z;
                String sAnnNote = rsAnnotations.GetString(rsAnnotations.GetOrdinal("AnnNote"));
                double dAnnHeight = rsAnnotations.GetDouble(rsAnnotations.GetOrdinal("AnnHeight"));
                double dVectorX = rsAnnotations.GetDouble(rsAnnotations.GetOrdinal("VectorX"));
                double dVectorY = rsAnnotations.GetDouble(rsAnnotations.GetOrdinal("VectorY"));
                double dVectorZ = rsAnnotations.GetDouble(rsAnnotations.GetOrdinal("VectorZ"));
                Byte bHAlign = rsAnnotations.GetByte(rsAnnotations.GetOrdinal("HALIGN"));
                Byte bVAlign = rsAnnotations.GetByte(rsAnnotations.GetOrdinal("VALIGN"));
                double dTextWidth = rsAnnotations.GetDouble(rsAnnotations.GetOrdinal("TextWidth"));
                DB.Color cText = new DB.Color(0, 0, 0);

                // Color wasn't added until later on in a version update
                if (this.m_pDateVersion >= new DateTime(2013, 06, 13, 14, 13, 40))
                {
                    // Older databases have no ColorID column, so the read is gated on the database
                    // version. Without a known material, text stays black.
                    long lColorID = rsAnnotations.GetInt32(rsAnnotations.GetOrdinal("ColorID"));

                    ElementId matId = null;
                    if (this.m_ColorsMatMap.TryGetValue(lColorID, out matId))
                    {
                        Material material = (Material)m_pDoc.GetElement(matId);
                        if (material != null)
                        {
                            cText = material.Color;
                        }
                    }
                }

                TextNoteType pTextNoteType = null;

                if (!dicTextNoteTypes.TryGetValue((dAnnHeight + "_" + cText.Red + cText.Green + cText.Blue), out pTextNoteType))
                {
                    foreach (TextNoteType t in collectorTextNoteTypes)
                    {
                        // There is no break, so if several types share the name the last one wins.
                        if (t.Name.Equals((dAnnHeight * 12) + "_" + cText.Red + cText.Green + cText.Blue))
                        {
                            pTextNoteType = t;
                        }
                    }
                    if (pTextNoteType == null)
                    {
                        // Duplicates the first text note type in the project. First() throws if
                        // the project has none.
                        pTextNoteType = collectorTextNoteTypes.First() as TextNoteType ;
                        pTextNoteType = (TextNoteType)pTextNoteType.Duplicate((dAnnHeight * 12) + "_" + cText.Red + cText.Green + cText.Blue);

                        // Text size is written as height × 12. For example, 0.125 becomes 1.5.
                        SetParameterValueString(pTextNoteType, "Text Size", dAnnHeight * 12);

                        Parameter color = pTextNoteType.LookupParameter("Color");
                        if (color != null)
                            color.Set(((int)cText.Blue << 8 | (int)cText.Green) << 8 | (int)cText.Red);

                        Parameter borderVisible = pTextNoteType.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY);
                        if (borderVisible != null)
                            borderVisible.Set(1);

                    }
                    dicTextNoteTypes.Add(dAnnHeight + "_" + cText.Red + cText.Green + cText.Blue, pTextNoteType);
                }

                this.m_iCurrent++;
                m_iProgress = ((float)m_iCurrent / (float)m_iTotal) * 100;
                m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) + "%   Importing: Notes, ID: " + sAnnNote;
                SetStatusText(m_pRevitHandle, m_sProgress);
                UpdateProgressDialog();

                XYZ xyzLocation = new XYZ(dLocationX, dLocationY, dLocationZ);
                XYZ xyzViewDir = new XYZ(dVectorX, dVectorY, dVectorZ);
                // HALIGN 0 gives left, 2 gives right, any other value gives center. VALIGN 0 gives
                // top, 2 gives middle, any other value gives bottom.
                TextAlignFlags FlagH = TextAlignFlags.TEF_ALIGN_CENTER;
                TextAlignFlags FlagV = TextAlignFlags.TEF_ALIGN_BOTTOM;

                // Align to origin point properly
                if (bHAlign == 0)
                {
                    FlagH = TextAlignFlags.TEF_ALIGN_LEFT;
                }
                else if (bHAlign == 2)
                {
                    FlagH = TextAlignFlags.TEF_ALIGN_RIGHT;
                }

                if (bVAlign == 0)
                {
                    FlagV = TextAlignFlags.TEF_ALIGN_TOP;
                }
                else if (bVAlign == 2)
                {
                    FlagV = TextAlignFlags.TEF_ALIGN_MIDDLE;
                }

                xyzViewDir = xyzViewDir.Normalize();

                // Annotations should default left to right but if not have a default
                if (xyzViewDir.IsAlmostEqualTo(new XYZ(0, 0, 1)) || xyzViewDir.IsAlmostEqualTo(new XYZ(0, 0, -1)))
                {
                    xyzViewDir = new XYZ(1, 0, 0);
                }

                XYZ vUp = new XYZ(vImportView.ViewDirection.X, vImportView.ViewDirection.Y, 0);

                // Only place the note when its direction differs from the import view's horizontal direction
                vUp = vUp.Normalize();
                // The comparison is exact, with no tolerance, and ignores Z. Notes that match are
                // neither placed nor counted.
                if ( vUp.X != xyzViewDir.X || vUp.Y != xyzViewDir.Y )
                {
                    // Up is the baseline turned 90° counterclockwise in XY, so (1,0,0) gives
                    // (0,1,0).
                    XYZ xYZViewDirY = new XYZ(-xyzViewDir.Y, xyzViewDir.X, 0 );

                    DB.TextNote pTextNote = m_pDoc.Create.NewTextNote(
                        vImportView,
                        xyzLocation,
                        xyzViewDir,
                        xYZViewDirY,
                        0,
                       (FlagH | FlagV),
                         sAnnNote
                        );
                    // The note is created with the default type and then switched, so the cached
                    // height and color apply.
                    pTextNote.ChangeTypeId(pTextNoteType.Id);

                    lCount++;
                }

            }

            rsAnnotations.Close();


            OdbcDataReader rsAnnotationsGrids = odbcCommandGrids.ExecuteReader();

            // Do not overlap added bubble types if they are already in the project either.
            // Name them separately
            if (rsAnnotationsGrids.HasRows )
            {
                m_sProgress = "Progress: Starting Grids";
                SetStatusText(m_pRevitHandle, m_sProgress);
                UpdateProgressDialog();

                String sBubbleType1 = "Grid Type 0";
                String sBubbleType2 = "Grid Type 1";
                String sBubbleType3 = "Grid Type 2";
                String sBubbleType4 = "Grid Type 3";

                // If the project has no grid type, every grid row is skipped without being read.
                GridType vInitialGridType1 = new FilteredElementCollector(m_pDoc).OfClass(typeof(GridType)).FirstElement() as GridType;

                if (vInitialGridType1 != null)
                {
                    // The four types cover the on/off combinations of the two bubble ends. Their
                    // parameters are rewritten on every run.
                    GridType vGridType1 = GetOrDuplicateGridType(vInitialGridType1, sBubbleType1);
                    Parameter pBubbleEnd = vGridType1.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_1);
                    Parameter pIsBend = vGridType1.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_2);

                    if (pBubbleEnd != null)
                        pBubbleEnd.Set(0);
                    if (pIsBend != null)
                        pIsBend.Set(0);

                    pIsBend = null;
                    pBubbleEnd = null;


                    GridType vGridType2 = GetOrDuplicateGridType(vInitialGridType1, sBubbleType2);
                    pBubbleEnd = vGridType2.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_1);
                    pIsBend = vGridType2.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_2);

                    if (pBubbleEnd != null)
                        pBubbleEnd.Set(1);
                    if (pIsBend != null)
                        pIsBend.Set(0);

                    pIsBend = null;
                    pBubbleEnd = null;

                    GridType vGridType3 = GetOrDuplicateGridType(vInitialGridType1, sBubbleType3);
                    pBubbleEnd = vGridType3.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_1);
                    pIsBend = vGridType3.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_2);

                    if (pBubbleEnd != null)
                        pBubbleEnd.Set(0);
                    if (pIsBend != null)
                        pIsBend.Set(1);

                    pIsBend = null;
                    pBubbleEnd = null;

                    GridType vGridType4 = GetOrDuplicateGridType(vInitialGridType1, sBubbleType4);
                    pBubbleEnd = vGridType4.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_1);
                    pIsBend = vGridType4.get_Parameter(BuiltInParameter.GRID_BUBBLE_END_2);

                    if (pBubbleEnd != null)
                        pBubbleEnd.Set(1);
                    if (pIsBend != null)
                        pIsBend.Set(1);



                    while (rsAnnotationsGrids.Read() && !m_pCreationConfig.bCancelled)
                    {
                        double dStartL1 = rsAnnotationsGrids.GetDouble(rsAnnotationsGrids.GetOrdinal("StartX")) + xyzOriginOffset.X;
                        double dStartL2 = rsAnnotationsGrids.GetDouble(rsAnnotationsGrids.GetOrdinal("StartY")) + xyzOriginOffset.Y;
                        double dStartL3 = rsAnnotationsGrids.GetDouble(rsAnnotationsGrids.GetOrdinal("StartZ")) + xyzOriginOffset.Z;
                        double dEndL1 = rsAnnotationsGrids.GetDouble(rsAnnotationsGrids.GetOrdinal("EndX")) + xyzOriginOffset.X;
                        double dEndL2 = rsAnnotationsGrids.GetDouble(rsAnnotationsGrids.GetOrdinal("EndY")) + xyzOriginOffset.Y;
                        double dEndL3 = rsAnnotationsGrids.GetDouble(rsAnnotationsGrids.GetOrdinal("EndZ")) + xyzOriginOffset.Z;
                        String sBubbleText = rsAnnotationsGrids.GetString(rsAnnotationsGrids.GetOrdinal("BubbleText"));
                        Byte sBubbleEnd = rsAnnotationsGrids.GetByte(rsAnnotationsGrids.GetOrdinal("BubbleEnd"));





                        this.m_iCurrent++;
                        m_iProgress = ((float)m_iCurrent / (float)m_iTotal) * 100;
                        m_sProgress = "Progress: " + m_iProgress.ToString("##.##", CultureInfo.InvariantCulture) + "%   Importing: Grids, ID: " + sBubbleText;
                        SetStatusText(m_pRevitHandle, m_sProgress);
                        UpdateProgressDialog();

                        XYZ xyzStart = new XYZ(dStartL1, dStartL2, dStartL3);
                        XYZ xyzEnd = new XYZ(dEndL1, dEndL2, dEndL3);

                        Grid vGrid = m_pDoc.Create.NewGrid(Line.CreateBound(xyzStart, xyzEnd)) as Grid;

                        // Check if a grid already has that name, if it does add an incremented unique identification to the end.
                        if (vGrid != null)
                        {
                            int lIncrementor = 0;
                            bool bGridNameIsNotSet = true;
                            // The loop ends when a name is accepted, or when the rejected name is
                            // held by no grid. In that case the grid keeps the name Revit gave it.
                            while ( bGridNameIsNotSet )
                            {
                                try
                                {
                                    vGrid.Name = sBubbleText;
                                    bGridNameIsNotSet = false;
                                }
                                catch
                                {
                                    // a name Revit refuses for another reason than a grid having it: the grid keeps its own
                                    if (!new FilteredElementCollector(m_pDoc).OfClass(typeof(Grid)).Any(g => g.Name == sBubbleText))
                                        break;
                                    // Strips the previous numeric suffix before adding the next
                                    // one. "A" becomes "A0", then "A1". At the tenth retry "A9"
                                    // becomes "A10", because the length of "9" is removed.
                                    if (lIncrementor > 0)
                                        sBubbleText = sBubbleText.Remove(sBubbleText.Length - (lIncrementor - 1).ToString().Length);

                                    sBubbleText += lIncrementor;
                                    lIncrementor++;
                                    bGridNameIsNotSet = true;
                                }
                            }

                            //Set bubble type of grid here

                            if (sBubbleEnd == 0)
                                {vGrid.GridType = vGridType1;}
                            else if (sBubbleEnd == 1)
                                {vGrid.GridType = vGridType3;}

                            if (sBubbleEnd == 2)
                                {vGrid.GridType = vGridType2;}
                            if (sBubbleEnd == 3)
                                {vGrid.GridType = vGridType4;}


                        }

                    }
                }

            }

            rsAnnotationsGrids.Close();

            return lCount;
        }
    }
}

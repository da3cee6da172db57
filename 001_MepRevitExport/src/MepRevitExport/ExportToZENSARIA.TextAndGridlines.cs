using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Odbc;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;


namespace MepRevitExport
{
    public partial class ExportToZENSARIA : IExternalCommand
    {
        /// <summary>
        /// Collects tags, room/space/area tags, text notes and dimensions into a single text-notes
        /// data set and writes them with one Update at the end.
        /// </summary>
        void ExportText(OdbcConnection Conn, List<ExportInfoContainer> DocumentsForProcessing, Document baseDocument)
        {
            if (m_bCancelled)
            {
                return;
            }
            OdbcDataAdapter oda = new OdbcDataAdapter();
            DataSet ds = new DataSet();
            // Tags, spatial tags and notes fill 12 columns. Dimensions fill only the first 5; with
            // a shorter ItemArray the remaining columns keep their defaults.
            BuildTextNotesTable(oda, Conn, ds);

            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                // Views other than 3D should only return tags in that view.
                if (cont.m_Document.ActiveView != null)
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document, cont.m_Document.ActiveView.Id).OfClass(typeof(IndependentTag));
                }
                else
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document).OfClass(typeof(IndependentTag));
                }
            }

            m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Tags...";
            SetStatusText(m_revitHandle, m_sProgress);
            UpdateProgressDialog();

            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                // Ids are marked processed before the level and bounding-box checks, so skipped
                // tags count as processed too.
                cont.m_ProcessedIDs = cont.m_ProcessedIDs.Union(cont.m_filteredCollector.ToElementIds()).ToList();
                FilteredElementIterator itor = cont.m_filteredCollector.GetElementIterator();
                while (!itor.IsDone() && !m_bCancelled)
                {
                    IndependentTag it = itor.Current as IndependentTag;
                    // Only export elements on chosen levels. Otherwise their 'parent' element could be moved to a vertical level that REX wouldn't pick up
                    if (it.LevelId != ElementId.InvalidElementId && !IsLevelExported(it.Document.GetElement(it.LevelId).Name)) 
                    {
                        itor.MoveNext();
                        m_iTotal--;
                        continue;
                    }
                    // The bounding box of the base document's active view is tried first, then
                    // that of the tag's owner view.
                    BoundingBoxXYZ bb = it.get_BoundingBox(baseDocument.ActiveView);
                    if (bb == null)
                    {                                                                               // if the tag is not visible, it won't return a bounding box for the active view
                        View v = (View)cont.m_Document.GetElement(it.OwnerViewId);                  // Here we try the actual view it is assigned to
                        bb = it.get_BoundingBox(v);
                    }
                    // If the tag is deep in a family nest in the RVT linked file, it won't return a bounding box for the host view it is in.
                    // In that case we skip the tag.
                    if (bb == null)
                    {
                        itor.MoveNext();
                        m_iTotal--;
                        continue;
                    }

                    // The width of the box stands in for the text width, in model units.
                    double w = Math.Abs(bb.Max.X - bb.Min.X);
                    // Moved down to here, after the bounding-box test.
                    m_iCur++;
                    // Only tags that pass both the level and bounding-box checks are counted;
                    // skipped ones are taken off m_iTotal.
                    m_iProgress = (int)((double)m_iCur / (double)m_iTotal * 100);
                    m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Exporting: " + it.Category.Name + ", ID: " + it.Id;
                    SetStatusText(m_revitHandle, m_sProgress);
                    UpdateProgressDialog();
                    XYZ point = cont.m_tModelXForm.OfPoint(it.TagHeadPosition);

                    object[] rowItems = new object[12];
                    // Shifts the head position left by half the width. Example: head X = 10 with w
                    // = 2 gives 9.
                    rowItems[0] = point.X - w / 2.0;
                    rowItems[1] = point.Y;
                    rowItems[2] = point.Z;

                    // Only a selection of tags work as actual 'name' tags (flags needing a name to export), for example 'Pipe Tags'.
                    // For the others the name of the tagged element is used.

                    Element el = cont.m_Document.GetElement(it.TaggedLocalElementId);
                    // These categories are matched by exact display name. Other tags use the
                    // tagged element's name, or the tag text when that element is not found.
                    if (it.Category.Name == "Telephone Device Tags"
                      || it.Category.Name == "Pipe Tags" || it.Category.Name == "Electrical Equipment Tags" || it.Category.Name == "Revision Cloud Tags"
                      || it.Category.Name == "Conduit Tags" || it.Category.Name == "Cable Tray Tags" || it.Category.Name == "Plumbing Fixture Tags" || it.Category.Name == "Sprinkler Tags"
                      || it.Category.Name == "Wall Tags")
                        rowItems[3] = it.TagText;
                    else
                        rowItems[3] = el != null ? el.Name : it.TagText;

                    // Tags get a fixed height and a (1, 0, 0) direction instead of values from the
                    // tag itself.
                    rowItems[4] = 0.01041666666;
                    rowItems[5] = 1.0;
                    rowItems[6] = 0.0;
                    rowItems[7] = 0.0;
                    rowItems[8] = 1;                  //align
                    rowItems[9] = 1;                  //vert-align
                    rowItems[10] = 1;                   // font-ID
                    rowItems[11] = w;               // Should be approximately the string length of rowItems[3]. Otherwise the Boundingbox is way too large and exports as a mask in Rex. Also arrows then end up in the middle of the bounding box.

                    DataRow drt = ds.Tables[0].NewRow();
                    drt.ItemArray = rowItems;
                    ds.Tables[0].Rows.Add(drt);

                    itor.MoveNext();
                }
                cont.m_filteredCollector.Dispose();
            }

            // Tags of rooms, spaces and areas. These tags take the name and number of the room/space/area.
            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                if (cont.m_Document.ActiveView != null)
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document, cont.m_Document.ActiveView.Id).OfClass(typeof(SpatialElementTag));
                }
                else
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document).OfClass(typeof(SpatialElementTag));
                }
            }

            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                cont.m_ProcessedIDs = cont.m_ProcessedIDs.Union(cont.m_filteredCollector.ToElementIds()).ToList();
                FilteredElementIterator itor = cont.m_filteredCollector.GetElementIterator();
                while (!itor.IsDone() && !m_bCancelled)
                {
                    // A spatial tag is only one of these three types, so at most one of the checks
                    // below fills the name and number.
                    SpatialElementTag it = itor.Current as SpatialElementTag;
                    LocationPoint lp = it.Location as LocationPoint;

                    SpaceTag spTag = it as SpaceTag;
                    AreaTag aTag = it as AreaTag;
                    RoomTag rTag = it as RoomTag;

                    string newName = "";
                    string newNumber = "";

                    // Progress is counted before the level and content checks, so every spatial
                    // tag advances m_iCur, and none is taken off m_iTotal.
                    m_iCur++;
                    m_iProgress = (int)((double)m_iCur / (double)m_iTotal * 100);
                    m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Exporting: Spatial Tags, ID: " + it.Id;
                    SetStatusText(m_revitHandle, m_sProgress);
                    UpdateProgressDialog();

                    // Only export elements on chosen levels. Otherwise their 'parent' element could be moved to a vertical level that REX wouldn't pick up
                    if (it.LevelId != ElementId.InvalidElementId && !IsLevelExported(it.Document.GetElement(it.LevelId).Name))
                    {
                        itor.MoveNext();
                        continue;
                    }

                    if (spTag != null && spTag.Space != null)
                    {
                        newName = spTag.Space.Name;
                        newNumber = spTag.Space.Number;
                    }
                    if (aTag != null && aTag.Area != null)
                    {
                        newName = aTag.Area.Name;
                        newNumber = aTag.Area.Number;
                    }
                    if (rTag != null && rTag.Room != null)
                    {
                        newName = rTag.Room.Name;
                        newNumber = rTag.Room.Number;
                    }

                    // A tag whose element has neither a name nor a number is skipped.
                    if (newName == "" && newNumber == "")
                    {
                        itor.MoveNext();
                        continue;
                    }

                    // If the name ends with the number, cut the number off and put it on its own line below the name.
                    int pos = newName.LastIndexOf(newNumber);
                    // LastIndexOf with an empty string still returns a position, so the
                    // empty-number guard is needed. The cut falls at the last occurrence of the
                    // number anywhere in the name. Example: "Office 101" with number "101" becomes
                    // "Office ", a line break, then "101".
                    if (pos >= 0 && newNumber != "")
                    {
                        newName = newName.Remove(pos);
                        newName = newName + "\n" + newNumber;
                    }


                    BoundingBoxXYZ bb = it.get_BoundingBox(baseDocument.ActiveView);
                    if (bb == null)
                    {                                                                               // if the tag is not visible, it won't return a bounding box for the active view
                        View v = (View)cont.m_Document.GetElement(it.OwnerViewId);                  // Here we try the actual view it is assigned to
                        bb = it.get_BoundingBox(v);
                    }
                    // If the tag is deep in a family nest in the RVT linked file, it won't return a bounding box for the host view it is in.
                    // In that case we skip the tag.
                    if (bb == null)
                    {
                        itor.MoveNext();
                        continue;
                    }

                    double w = Math.Abs(bb.Max.X - bb.Min.X);

                    // Uses the tag's own location point rather than the bounding box.
                    XYZ point = cont.m_tModelXForm.OfPoint(lp.Point);

                    object[] rowItems = new object[12];
                    rowItems[0] = point.X - w / 2.0;                          // We can't be exactly right with the position, so in a perfect scenario the position will be wrong by half the width.
                    rowItems[1] = point.Y;
                    rowItems[2] = point.Z;

                    rowItems[3] = newName;
                    rowItems[4] = 0.01041666666;
                    rowItems[5] = 1.0;
                    rowItems[6] = 0.0;
                    rowItems[7] = 0.0;
                    rowItems[8] = 1;                   //align
                    rowItems[9] = 1;                   //vert-align, 1 is center
                    // Font-ID 2 distinguishes spatial tags from other tags, which use 1.
                    rowItems[10] = 2;                   // font-ID
                    rowItems[11] = w;

                    DataRow drt = ds.Tables[0].NewRow();
                    drt.ItemArray = rowItems;
                    ds.Tables[0].Rows.Add(drt);

                    itor.MoveNext();
                }
                cont.m_filteredCollector.Dispose();
            }


            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                // Views other than 3D should only return text in that view.
                if (cont.m_Document.ActiveView != null)
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document, cont.m_Document.ActiveView.Id).OfClass(typeof(TextNote));
                }
                else
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document).OfClass(typeof(TextNote));
                }
            }

            m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Text Notes...";
            SetStatusText(m_revitHandle, m_sProgress);
            UpdateProgressDialog();

            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                cont.m_ProcessedIDs = cont.m_ProcessedIDs.Union(cont.m_filteredCollector.ToElementIds()).ToList();
                FilteredElementIterator itor = cont.m_filteredCollector.GetElementIterator();
                while (!itor.IsDone() && !m_bCancelled)
                {
                    TextNote it = itor.Current as TextNote;

                    // Without a width-scale parameter, wid stays 1 and w equals the height.
                    double w = it.Height;
                    int wid = 1;
                    Parameter width = it.TextNoteType.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE);
                    if (width != null)
                    {
                        // Some views have masking text, such as "C L A S S I F I E D" strings over the entire viewport.
                        //  Because the character widths of those is excessive in relation to the desired actual string, we have to filter it as text, or just place it as is.
                        w = Math.Abs(width.AsDouble());
                        // Truncates toward zero. Example: height 0.02 with width scale 0.01 gives
                        // 0.02 / 0.015846 = 1.26, so wid is 1.
                        wid = (int)(it.Height / (w * 1.5846));
                    }

                    m_iCur++;
                    m_iProgress = (int)((double)m_iCur / (double)m_iTotal * 100);
                    m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Exporting: Note, ID: " + it.Id;
                    SetStatusText(m_revitHandle, m_sProgress);
                    UpdateProgressDialog();

                    // Only export elements on chosen levels. Otherwise their 'parent' element could be moved to a vertical level that REX wouldn't pick up
                    if (it.LevelId != ElementId.InvalidElementId && !IsLevelExported(it.Document.GetElement(it.LevelId).Name))
                    {
                        itor.MoveNext();
                        continue;
                    }

                    XYZ point = cont.m_tModelXForm.OfPoint(it.Coord);
                    DataRow drt = ds.Tables[0].NewRow();
                    object[] rowItems = new object[12];
                    rowItems[0] = point.X;
                    rowItems[1] = point.Y;
                    rowItems[2] = point.Z;
                    rowItems[3] = it.Text;
                    rowItems[4] = it.Height;
                    rowItems[5] = it.BaseDirection.X;
                    rowItems[6] = it.BaseDirection.Y;
                    rowItems[7] = it.BaseDirection.Z;

                    int hor = 0;
                    int ver = 0;

                    // 64 := Left, 256 := Right, 512 := Top, 2048 := Bottom
                    if (((int)it.Align & 64) == 64)
                        hor = 0;
                    else if (((int)it.Align & 256) == 256)
                        hor = 2;
                    else
                        hor = 1;

                    if (((int)it.Align & 512) == 512)
                        ver = 0;
                    else if (((int)it.Align & 2048) == 2048)
                        ver = 2;
                    else
                        ver = 1;

                    // Horizontal: 0 left, 1 center, 2 right. Vertical: 0 top, 1 middle, 2 bottom.
                    // Left beats right and top beats bottom when both bits are set.
                    rowItems[8] = hor;
                    rowItems[9] = ver;

                    rowItems[10] = wid;  // This value can vary quite a lot. Treat with caution.
                    rowItems[11] = it.Width;

                    drt.ItemArray = rowItems;
                    ds.Tables[0].Rows.Add(drt);

                    itor.MoveNext();
                }
                cont.m_filteredCollector.Dispose();
            }


            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                // Views other than 3D should only return dimensions in that view.
                if (cont.m_Document.ActiveView != null)
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document, cont.m_Document.ActiveView.Id).OfClass(typeof(Dimension));
                }
                else
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document).OfClass(typeof(Dimension));
                }

            }

            m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Dimensions...";
            SetStatusText(m_revitHandle, m_sProgress);
            UpdateProgressDialog();

            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                cont.m_ProcessedIDs = cont.m_ProcessedIDs.Union(cont.m_filteredCollector.ToElementIds()).ToList();
                FilteredElementIterator itor = cont.m_filteredCollector.GetElementIterator();
                while (!itor.IsDone() && !m_bCancelled)
                {
                    Dimension it = itor.Current as Dimension;

                    m_iCur++;
                    m_iProgress = (int)((double)m_iCur / (double)m_iTotal * 100);
                    m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Exporting: Dimension, ID: " + it.Id;
                    SetStatusText(m_revitHandle, m_sProgress);
                    UpdateProgressDialog();

                    if (it.LevelId != ElementId.InvalidElementId && !IsLevelExported(it.Document.GetElement(it.LevelId).Name))
                    {
                        itor.MoveNext();
                        continue;
                    }

                    // Only dimensions whose reference count differs from 2 are written. The
                    // position comes from a location point, else from the origin of a
                    // straight-line curve; a dimension with neither is skipped.
                    if (it.References.Size != 2)
                    {
                        XYZ point = null;

                        LocationPoint lp = it.Location as LocationPoint;
                        if (lp != null)
                            point = cont.m_tModelXForm.OfPoint(lp.Point);
                        else if (it.Curve != null)
                        {
                            Line l = it.Curve as Line;
                            if (l != null)
                                point = cont.m_tModelXForm.OfPoint(l.Origin);
                        }

                        if (point != null)
                        {
                            DataRow drl = ds.Tables[0].NewRow();

                            // The value text goes into the same column the notes use for text.
                            object[] rowItems = new object[5];
                            int ii = 0;
                            rowItems[ii++] = point.X;
                            rowItems[ii++] = point.Y;
                            rowItems[ii++] = point.Z;
                            rowItems[ii++] = it.ValueString;
                            rowItems[ii++] = 0;

                            drl.ItemArray = rowItems;
                            ds.Tables[0].Rows.Add(drl);
                        }
                    }


                    itor.MoveNext();

                }
                cont.m_filteredCollector.Dispose();
            }


            // One update writes all four element kinds. An error is shown unless the export was
            // cancelled.
            if (!m_bCancelled)
            {
                m_odaCurrentAdaptor = oda;
                try { oda.Update(ds); }
                catch (Exception ex) { if (!m_bCancelled) AutoCloseMessageBox(ex.Message); }
            }

        }
        /// <summary>
        /// Writes every grid through GetGridlineAsRowItem into the column-line table with one
        /// update. Grids on unexported levels are dropped from m_iTotal.
        /// </summary>
        void ExportGridlines(List<ExportInfoContainer> DocumentsForProcessing, OdbcConnection Conn)
        {
            if (m_bCancelled)
            {
                return;
            }

            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                if (cont.m_Document.ActiveView != null)
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document, cont.m_Document.ActiveView.Id).OfClass(typeof(Grid));
                }
                else
                {
                    cont.m_filteredCollector = new FilteredElementCollector(cont.m_Document).OfClass(typeof(Grid));
                }
            }

            OdbcDataAdapter oda = new OdbcDataAdapter();
            DataSet ds = new DataSet();
            BuildColumnLineTable(oda, Conn, ds);

            m_sProgress = "Progress: " + m_iProgress.ToString() + "%   Grid Lines...";
            SetStatusText(m_revitHandle, m_sProgress);
            UpdateProgressDialog();

            foreach (ExportInfoContainer cont in DocumentsForProcessing)
            {
                cont.m_ProcessedIDs = cont.m_ProcessedIDs.Union(cont.m_filteredCollector.ToElementIds()).ToList();
                FilteredElementIterator itor = cont.m_filteredCollector.GetElementIterator();
                while (!itor.IsDone() && !m_bCancelled)
                {
                    Grid gr = itor.Current as Grid;

                    if (gr.LevelId != ElementId.InvalidElementId && !IsLevelExported(gr.Document.GetElement(gr.LevelId).Name))
                    {
                        itor.MoveNext();
                        m_iTotal--;
                        continue;
                    }

                    // The counter advances here, but the status text is only set once before the
                    // loop.
                    m_iCur++;

                    DataRow drl = ds.Tables[0].NewRow();
                    drl.ItemArray = GetGridlineAsRowItem(gr, cont);
                    ds.Tables[0].Rows.Add(drl);

                    itor.MoveNext();
                }
                cont.m_filteredCollector.Dispose();
            }

            if (!m_bCancelled)
            {
                m_odaCurrentAdaptor = oda;
                try
                {
                    oda.Update(ds);
                }
                catch (Exception ex)
                {
                    if (!m_bCancelled)
                        AutoCloseMessageBox(ex.Message);
                }
            }
        }
    }
}

using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace MepRevitExport
{
    // What the export keeps for each document it exports: the host model and each linked model.
    public class ExportInfoContainer
    {
        public Document m_Document;                         // the document whose elements are exported
        public Transform m_tModelXForm;                     // places the document's elements in the host model
        public List<ElementId> m_ProcessedIDs;              // elements already exported, so the geometry pass skips them
        public FilteredElementCollector m_filteredCollector;// the elements of the stage being exported
    }

    // A colour as the Colors table keeps it: red, green, blue and the transparent flag.
    public struct ClrStruct
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;
    }

    // The family part types that have a layer of their own; the values are the part codes read from the family.
    public enum PartType
    {
        Elbow = 5,
        Tee = 6,
        Transition = 7,
        Cross = 8,
        Cap = 9,
        Union = 13,
        Valve = 20,
        Flange = 32,
        Sensor = 52
    }
}

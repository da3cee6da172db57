/*
 * Fills a new document in a fixed order, because later elements refer to earlier ones: the level
 * exists before the floor plan that names it as its level, and the steel material exists before
 * the pipe segment and pipe type that use its id. The two helpers only look up a category by its
 * built-in id and give a type two blank text parameters.
 */
using System.Collections.Generic;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace RevitHost
{
    // A new project as a Revit project template gives it: a level with its plan, a 3D view, piping types,
    // materials, a text note type, a grid type and the filled region types that the commands look up.
    public static class ProjectTemplate
    {
        public static Document NewProject(Application app, string pathName)
        {
            Document doc = new Document(app, pathName);
            doc.ActiveProjectLocation = doc.AddElement(new ProjectLocation { Name = "Internal" });
            Level level = doc.AddElement(new Level { Name = "Level 1", Category = Category(doc, BuiltInCategory.OST_Levels) });
            // The active view is this plan, so code that reads the active view's generated level
            // gets Level 1.
            doc.ActiveView = doc.AddElement(new View { Name = "Level 1", ViewType = ViewType.FloorPlan, GenLevel = level });
            doc.AddElement(new View3D { Name = "{3D}" });
            // An import view is made from the first view family type of the three-dimensional
            // family, and that search throws when there is none, so the template supplies one.
            doc.AddElement(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });

            Material steel = doc.AddElement(new Material { Name = "Carbon Steel", Color = new Color(90, 90, 90), Category = Category(doc, BuiltInCategory.OST_Materials) });
            doc.AddElement(new Material { Name = "Default", Category = Category(doc, BuiltInCategory.OST_Materials) });
            doc.AddElement(new PipingSystemType { Name = "Wet Fire Protection System", Category = Category(doc, BuiltInCategory.OST_PipingSystem) });
            PipeScheduleType schedule = doc.AddElement(new PipeScheduleType { Name = "Schedule 40", Category = Category(doc, BuiltInCategory.OST_PipeSchedules) });
            // Sizes are in feet. 1.0 / 12 is a nominal 1 inch size with a 1.049 inch inside and a
            // 1.315 inch outside diameter, and the 2 inch size follows the same pattern.
            PipeSegment.Create(doc, steel.Id, schedule.Id, new List<MEPSize> { new MEPSize(1.0 / 12, 1.049 / 12, 1.315 / 12, true, true), new MEPSize(2.0 / 12, 2.067 / 12, 2.375 / 12, true, true) })
                .Category = Category(doc, BuiltInCategory.OST_PipeSegments);

            PipeType pipeType = doc.AddElement(new PipeType { Name = "Standard", Category = Category(doc, BuiltInCategory.OST_PipeCurves) });
            TypeParameters(pipeType);
            pipeType.MaterialIds.Add(steel.Id);
            FlexPipeType flexType = doc.AddElement(new FlexPipeType { Name = "Flex - Round", Category = Category(doc, BuiltInCategory.OST_FlexPipeCurves) });
            TypeParameters(flexType);

            TextNoteType noteType = doc.AddElement(new TextNoteType { Name = "3/32\" Arial", Category = Category(doc, BuiltInCategory.OST_TextNotes) });
            // 3.0 / 32 / 12 stores 3/32 inch in feet, about 0.0078.
            noteType.AddParameter(new Parameter("Text Size", StorageType.Double, 3.0 / 32 / 12, ParameterType.Length));
            noteType.AddParameter(new Parameter("Color", StorageType.Integer, 0));
            noteType.AddParameter(new Parameter(BuiltInParameter.TEXT_WIDTH_SCALE.ToString(), StorageType.Double, 1.0));
            noteType.AddParameter(new Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY.ToString(), StorageType.Integer, 0));

            GridType gridType = doc.AddElement(new GridType { Name = "1/4\" Bubble", Category = Category(doc, BuiltInCategory.OST_Grids) });
            gridType.AddParameter(new Parameter(BuiltInParameter.GRID_BUBBLE_END_1.ToString(), StorageType.Integer, 0));
            gridType.AddParameter(new Parameter(BuiltInParameter.GRID_BUBBLE_END_2.ToString(), StorageType.Integer, 1));
            doc.AddElement(new FilledRegionType { Name = "Solid Black" });
            return doc;
        }

        static Category Category(Document doc, BuiltInCategory category)
        {
            // Gives the document's own category object for that built-in id, which the elements
            // created here are assigned directly.
            return doc.Settings.Categories.get_Item(category);
        }

        static void TypeParameters(ElementType type)
        {
            // Both values start as empty strings, so reading either one gives an empty string
            // instead of a missing parameter.
            type.AddParameter(new Parameter("Manufacturer", StorageType.String, ""));
            type.AddParameter(new Parameter("Description", StorageType.String, ""));
        }
    }
}

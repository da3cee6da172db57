using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Tests
{
    // Elements put into a stand-in project the way Revit holds them once a user has drawn them.
    static class Scene
    {
        // A new project from the example host's template, in Revit set up as the host sets it up.
        public static Document NewProject(Autodesk.Revit.ApplicationServices.Application app = null, string name = "Project1.rvt")
        {
            // Pass an app to make another project in the same application.
            app = app ?? new Autodesk.Revit.ApplicationServices.Application();
            RevitHost.Program.SetSharedParameterFile(app, System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MEPToRevitParameters.txt"));
            return RevitHost.ProjectTemplate.NewProject(app, System.IO.Path.Combine(System.IO.Path.GetTempPath(), name));
        }

        /// <summary>
        /// First throws if no level has this name.
        /// </summary>
        public static Level Level(Document doc, string name) { return (Level)doc.Elements.First(e => e is Level && e.Name == name); }

        public static Pipe Pipe(Document doc, XYZ start, XYZ end, double diameter, Level level = null)
        {
            // The tests take the first system and pipe type and do not depend on which one that
            // is.
            ElementId system = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
            ElementId type = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).FirstElementId();
            Pipe pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(doc, system, type, (level ?? Level(doc, "Level 1")).Id, start, end);
            // The diameter is set after Create, in Revit's internal units (feet).
            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
            return pipe;
        }

        // A pipe fitting of a family with this part type code, whose connectors face the given directions.
        public static FamilyInstance Fitting(Document doc, string familyName, int partCode, XYZ location, double radius, params XYZ[] directions)
        {
            // The connectors stand 0.25 ft (3 inches) from the fitting's origin.
            FamilySymbol symbol = Family(doc, familyName, partCode, 0.25, radius, directions);
            symbol.AnswersAnyParameter = false;
            FamilyInstance fi = doc.Create.NewFamilyInstance(location, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            fi.LevelId = Level(doc, "Level 1").Id;
            fi.AddParameter(new Parameter("Manufacturer", StorageType.String, "Victaulic"));
            fi.AddParameter(new Parameter("Description", StorageType.String, familyName));
            return fi;
        }

        // A loaded pipe fitting family with a "Standard" type whose connectors stand at this distance from its origin.
        public static FamilySymbol Family(Document doc, string familyName, int partCode, double distance, double radius, params XYZ[] directions)
        {
            Category category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeFitting);
            Family family = doc.AddElement(new Family { Name = familyName, Category = category });
            family.AddParameter(new Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE.ToString(), StorageType.Integer, partCode));
            FamilySymbol symbol = doc.AddElement(new FamilySymbol { Name = "Standard", Family = family, Category = category, AnswersAnyParameter = true });
            foreach (XYZ d in directions)
                symbol.ConnectorTemplates.Add(new Connector(d * distance, d, radius));
            return symbol;
        }

        // The AutoSPRINK database entry stored on an element, as an earlier import left it.
        public static void StoreEntry(Element e, int eltId, int dbCode, int dbSize)
        {
            // The entry uses the exporter's own schema, so an import reads it as its own.
            Autodesk.Revit.DB.ExtensibleStorage.Entity entry = new Autodesk.Revit.DB.ExtensibleStorage.Entity(MepRevitExport.ExportToZENSARIA.GetDBSchema());
            entry.Set("EltId", eltId);
            entry.Set("DBCode", dbCode);
            entry.Set("DBSize", dbSize);
            e.SetEntity(entry);
        }

        // Connects the nearest free connectors of two elements.
        public static void Connect(Element a, Element b)
        {
            // Only free connectors are paired. First throws if either element has none, and a tie
            // goes to the first pair enumerated.
            var pairs = from ca in Connectors(a) from cb in Connectors(b) orderby ca.Origin.DistanceTo(cb.Origin) select new { ca, cb };
            var nearest = pairs.First();
            nearest.ca.ConnectTo(nearest.cb);
        }

        public static ConnectorSet ConnectorSet(Element e)
        {
            // Any element that is not an MEPCurve is cast to FamilyInstance, so other element
            // kinds throw here.
            return e is MEPCurve ? ((MEPCurve)e).ConnectorManager.Connectors : ((FamilyInstance)e).MEPModel.ConnectorManager.Connectors;
        }

        static System.Collections.Generic.IEnumerable<Connector> Connectors(Element e)
        {
            return ConnectorSet(e).Cast<Connector>().Where(c => !c.IsConnected);
        }
    }
}

// Stand-in for Autodesk Revit's API (RevitAPI.dll, RevitAPIUI.dll): extensible storage, the application,
// creation methods, the UI entry points and attributes. Revit is not here; this plain replacement holds only
// what the add-ins call. TaskDialog shows a WinForms message box, as there is no Revit window.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 0, Vendor = 1 }

    public class Schema
    {
        static Dictionary<Guid, Schema> s_Schemas = new Dictionary<Guid, Schema>();
        internal Schema(Guid guid, string name, Dictionary<string, Type> fields) { GUID = guid; SchemaName = name; Fields = fields; s_Schemas[guid] = this; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        internal Dictionary<string, Type> Fields { get; }
        public static Schema Lookup(Guid guid) { Schema s; return s_Schemas.TryGetValue(guid, out s) ? s : null; }
    }

    public class FieldBuilder { }

    public class SchemaBuilder
    {
        Guid m_Guid;
        string m_Name = "";
        Dictionary<string, Type> m_Fields = new Dictionary<string, Type>();
        public SchemaBuilder(Guid guid) { m_Guid = guid; }
        /// <summary>
        /// This stub ignores the read and write access levels and the vendor id, so any caller may
        /// read or write an entity, while Revit enforces them.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { return this; }
        public SchemaBuilder SetVendorId(string vendorId) { return this; }
        public SchemaBuilder SetSchemaName(string name) { m_Name = name; return this; }
        /// <summary>
        /// The FieldBuilder returned is empty, so none of the setup that Revit allows on a field,
        /// such as its documentation, is kept here.
        /// </summary>
        public FieldBuilder AddSimpleField(string name, Type type) { m_Fields.Add(name, type); return new FieldBuilder(); }
        public Schema Finish() { return new Schema(m_Guid, m_Name, m_Fields); }
    }

    // Values of a schema's fields; field names are matched exactly.
    public class Entity
    {
        Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        Type Field(string name)
        {
            Type t;
            if (Schema == null || !Schema.Fields.TryGetValue(name, out t))
                throw new ArgumentException("There is no field \"" + name + "\" in the schema.");
            return t;
        }
        public T Get<T>(string name)
        {
            Field(name);
            object v;
            return m_Values.TryGetValue(name, out v) ? (T)v : default(T);
        }
        public void Set<T>(string name, T value)
        {
            if (Field(name) != typeof(T))
                throw new ArgumentException("The field \"" + name + "\" does not hold a " + typeof(T).Name + ".");
            m_Values[name] = value;
        }
    }
}

namespace Autodesk.Revit.DB.Electrical { public class ElectricalSystem : Element { } }
namespace Autodesk.Revit.DB.Analysis { public class SpatialFieldManager { } }
namespace Autodesk.Revit.DB.Events { public class DocumentChangedEventArgs : EventArgs { } }
namespace Autodesk.Revit.DB.PointClouds { public class PointCloudFilter { } }
namespace Autodesk.Revit.UI.Selection { public interface ISelectionFilter { } }
namespace Autodesk.Revit.UI.Events { public class IdlingEventArgs : EventArgs { } }

namespace Autodesk.Revit.Exceptions
{
    public class InternalException : System.Exception { }
    public class ArgumentsInconsistentException : System.ArgumentException { public ArgumentsInconsistentException(string message) : base(message) { } }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }
    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Creation.Application Create { get; } = new Creation.Application();
        public DocumentSet Documents { get; } = new DocumentSet();
        // The shared parameter file that Revit's options name, if any; null when it is not there.
        public string SharedParametersFilename { get; set; } = "";
        public DefinitionFile OpenSharedParameterFile()
        {
            return System.IO.File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public Options NewGeometryOptions() { return new Options(); }
        public CategorySet NewCategorySet() { return new CategorySet(); }
        public InstanceBinding NewInstanceBinding(CategorySet categories) { return new InstanceBinding(categories); }
        public TypeBinding NewTypeBinding(CategorySet categories) { return new TypeBinding(categories); }
    }

    public class Document
    {
        DB.Document m_Document;
        internal Document(DB.Document document) { m_Document = document; }
        Category CategoryOf(BuiltInCategory c) { return m_Document.Settings.Categories.get_Item(c); }

        /// <summary>
        /// This stub ignores the structural type, while Revit uses it to place the instance as a
        /// structural or non-structural element.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, DB.Structure.StructuralType structuralType)
        {
            FamilyInstance fi = new FamilyInstance { Symbol = symbol, Category = symbol.Category, Location = new LocationPoint(location), AnswersAnyParameter = symbol.AnswersAnyParameter };
            fi.Name = symbol.Name;
            if (m_Document.ActiveView != null && m_Document.ActiveView.GenLevel != null)
                fi.LevelId = m_Document.ActiveView.GenLevel.Id;
            ConnectorManager cm = new ConnectorManager(fi);
            foreach (Connector c in symbol.ConnectorTemplates)
                cm.Connectors.Insert(c.PlacedOn(fi));
            fi.MEPModel = new MEPModel(cm);
            return m_Document.AddElement(fi);
        }

        public FlexPipe NewFlexPipe(IList<XYZ> points, FlexPipeType flexPipeType)
        {
            if (points.Count < 2)
                throw new ArgumentException("A flex pipe needs at least two points.");
            // The location is a straight line from the first point to the last, while a flex pipe
            // in Revit follows all the points.
            FlexPipe flex = new FlexPipe(points, flexPipeType) { Category = CategoryOf(BuiltInCategory.OST_FlexPipeCurves), Location = new LocationCurve(Line.CreateBound(points[0], points[points.Count - 1])) };
            return m_Document.AddElement(flex);
        }

        public FlexPipe NewFlexPipe(Connector connector, IList<XYZ> points, FlexPipeType flexPipeType)
        {
            FlexPipe flex = NewFlexPipe(new[] { connector.Origin }.Concat(points).ToList(), flexPipeType);
            flex.ConnectorManager.Connectors.Cast<Connector>().First().ConnectTo(connector);
            return flex;
        }

        // A tap fitting, of the first junction rule of the curve's type, that joins the branch's connector to the curve:
        // it stands where the branch meets the curve's axis, with a connector on the curve's surface joined to
        // 'connector', and one joined to a connector of type Curve that the curve gets at that point.
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            // This stub looks at the type only when the curve is a Pipe, so any other curve, such
            // as a duct, ends in the exception below, though Revit places takeoffs on ducts too.
            MEPCurveType type = curve is Pipe ? (MEPCurveType)((Pipe)curve).PipeType : null;
            FamilySymbol symbol = type == null || type.RoutingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions) == 0 ? null
                : m_Document.GetElement(type.RoutingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Junctions, 0).MEPPartId) as FamilySymbol;
            if (symbol == null)
                throw new InvalidOperationException("No takeoff fitting is defined in the routing preferences.");
            Line axis = (Line)((LocationCurve)curve.Location).Curve;
            XYZ point = axis.Origin + axis.Direction * (connector.Origin - axis.Origin).DotProduct(axis.Direction);
            XYZ outward = connector.CoordinateSystem.BasisZ.Negate();
            FamilyInstance fi = NewFamilyInstance(point, symbol, DB.Structure.StructuralType.NonStructural);
            fi.Category = CategoryOf(BuiltInCategory.OST_PipeFitting);
            Connector branch = new Connector(fi, () => Connector.Frame(point + outward * (curve.Diameter / 2), outward), () => connector.Radius);
            Connector main = new Connector(fi, () => Connector.Frame(point, outward.Negate()), () => connector.Radius);
            Connector tap = new Connector(curve, () => Connector.Frame(point, outward), () => connector.Radius) { ConnectorType = ConnectorType.Curve };
            fi.MEPModel.ConnectorManager.Connectors.Insert(branch);
            fi.MEPModel.ConnectorManager.Connectors.Insert(main);
            curve.ConnectorManager.Connectors.Insert(tap);
            branch.ConnectTo(connector);
            main.ConnectTo(tap);
            return fi;
        }

        public DetailCurve NewDetailCurve(View view, Curve curve)
        {
            // This stub does not check that the curve lies in the plane of the view, which Revit
            // requires.
            return m_Document.AddElement(new DetailCurve { GeometryCurve = curve, OwnerViewId = view.Id, Category = CategoryOf(BuiltInCategory.OST_Lines) });
        }

        public TextNote NewTextNote(View view, XYZ origin, XYZ baseVec, XYZ upVec, double lineWidth, TextAlignFlags textAlign, string text)
        {
            // This stub ignores the up direction, upVec, while Revit uses it to orient the note.
            TextNote note = new TextNote { Coord = origin, BaseDirection = baseVec, Width = lineWidth, Align = textAlign, Text = text, OwnerViewId = view.Id, Category = CategoryOf(BuiltInCategory.OST_TextNotes) };
            note.TextNoteType = new FilteredElementCollector(m_Document).OfClass(typeof(TextNoteType)).FirstElement() as TextNoteType;
            return m_Document.AddElement(note);
        }

        public Grid NewGrid(Line line)
        {
            Grid grid = new Grid { Curve = line, Category = CategoryOf(BuiltInCategory.OST_Grids) };
            grid.GridType = new FilteredElementCollector(m_Document).OfClass(typeof(GridType)).FirstElement() as GridType;
            m_Document.AddElement(grid);
            int n = 1;
            while (m_Document.Elements.Any(e => e is Grid && e.Name == n.ToString()))
                n++;
            grid.Name = n.ToString();
            return grid;
        }

        public Level NewLevel(double elevation)
        {
            Level level = new Level { Elevation = elevation, Category = CategoryOf(BuiltInCategory.OST_Levels) };
            m_Document.AddElement(level);
            level.Name = "Level " + level.Id;
            return level;
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { Ok = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView { get { return Document.ActiveView; } set { Document.ActiveView = value; } }
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            System.Windows.Forms.MessageBox.Show(mainInstruction, title);
            return TaskDialogResult.Ok;
        }
    }
}

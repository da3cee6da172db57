// Stand-in for Autodesk Revit's API (RevitAPI.dll): elements, parameters, categories, types.
// Revit is not here; this plain replacement holds only the members the add-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId { get { return new ElementId(-1); } }
        public static bool operator ==(ElementId a, ElementId b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
        public override bool Equals(object o) { return o is ElementId && ((ElementId)o).IntegerValue == IntegerValue; }
        public override int GetHashCode() { return IntegerValue; }
        public override string ToString() { return IntegerValue.ToString(); }
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_WallsFinish1 = -2000023, OST_WallsFinish2 = -2000024, OST_WallsMembrane = -2000025,
        OST_WallsStructure = -2000026, OST_WallsSubstrate = -2000027, OST_WallsInsulation = -2000028,
        OST_Floors = -2000032, OST_FloorsFinish1 = -2000065, OST_FloorsFinish2 = -2000066, OST_FloorsMembrane = -2000067,
        OST_FloorsStructure = -2000068, OST_FloorsSubstrate = -2000069, OST_FloorsInsulation = -2000070,
        OST_Lines = -2000051, OST_GenericModel = -2000151, OST_Grids = -2000220, OST_Levels = -2000240,
        OST_Dimensions = -2000260, OST_TextNotes = -2000300, OST_RoomTags = -2000480,
        OST_Materials = -2000700, OST_DetailComponents = -2002000, OST_MEPSpaces = -2003600,
        OST_PipeCurves = -2008044, OST_PipeFitting = -2008049, OST_FlexPipeCurves = -2008050, OST_PipeAccessory = -2008055,
        OST_Sprinklers = -2008099, OST_PipeSchedules = -2008105, OST_PipeSegments = -2008163, OST_PipingSystem = -2008043,
        OST_PipeTags = -2008182, OST_GenericModelTags = -2005020, OST_RvtLinks = -2001352
    }

    public enum BuiltInParameter
    {
        FAMILY_CONTENT_PART_TYPE, GRID_BUBBLE_END_1, GRID_BUBBLE_END_2, RBS_CURVE_DIAMETER_PARAM,
        RBS_ELEM_HANGER_ASSEMBLY_FILE_PATH, RBS_ELEM_HANGER_ASSEMBLY_NAME, RBS_FLEXPIPE_DIAMETER, RBS_PIPE_DIAMETER_PARAM,
        RBS_PIPE_MATERIAL_PARAM, TEXT_BOX_VISIBILITY, TEXT_WIDTH_SCALE, VIEW_GRID_BUBBLES_PARAM, VIEW_GRID_BUBBLE_END_PARAM
    }

    public enum BuiltInParameterGroup { INVALID = -1, PG_MATERIALS = -5000100, PG_MECHANICAL = -5000106 }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum ParameterType { Invalid, Text, Integer, Number, Length, Material, YesNo }

    public abstract class Definition
    {
        public string Name { get; protected set; }
        public BuiltInParameterGroup ParameterGroup { get; protected set; }
        public ParameterType ParameterType { get; protected set; }
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, ParameterType type, BuiltInParameterGroup group) { Name = name; ParameterType = type; ParameterGroup = group; }
    }

    // A named value on an element. A parameter made with StorageType.None (a blank family's) takes the type of its first value;
    // until then it reads as empty.
    public class Parameter
    {
        object m_Value;
        public Parameter(string name, StorageType storageType, object value = null, ParameterType type = ParameterType.Invalid, BuiltInParameterGroup group = BuiltInParameterGroup.INVALID)
        {
            Definition = new InternalDefinition(name, type, group);
            StorageType = storageType;
            m_Value = value;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; private set; }
        public bool HasValue { get { return m_Value != null; } }
        public string AsString() { return m_Value as string ?? (StorageType == StorageType.None ? "" : null); }
        public double AsDouble() { return m_Value is double ? (double)m_Value : m_Value is int ? (int)m_Value : 0; }
        public int AsInteger() { return m_Value is int ? (int)m_Value : 0; }
        public ElementId AsElementId() { return m_Value as ElementId ?? ElementId.InvalidElementId; }
        bool Store(StorageType type, object value)
        {
            if (StorageType == StorageType.None)
                StorageType = type;
            if (StorageType != type)
                return false;
            m_Value = value;
            return true;
        }
        public bool Set(string value) { return Store(StorageType.String, value); }
        public bool Set(int value) { return StorageType == StorageType.Double ? Store(StorageType.Double, (double)value) : Store(StorageType.Integer, value); }
        public bool Set(double value) { return Store(StorageType.Double, value); }
        public bool Set(ElementId value) { return Store(StorageType.ElementId, value); }
        // Text as the user types it: a number with an optional unit (" is inches, kept in feet, and °F is kept in kelvin, as Revit does).
        public bool SetValueString(string text)
        {
            if (StorageType == StorageType.String)
                return Set(text);
            string s = (text ?? "").Trim();
            int n = 0;
            while (n < s.Length && (char.IsDigit(s[n]) || s[n] == '.' || s[n] == '-' || s[n] == '+' || s[n] == 'E' || s[n] == 'e'))
                n++;
            double d;
            if (!double.TryParse(s.Substring(0, n), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return StorageType == StorageType.None && Set(text);
            string unit = s.Substring(n).Trim();
            // Only inches and degrees Fahrenheit are converted. A bare number, or any other unit,
            // is stored unchanged as an internal value, whereas Revit reads the text in the
            // document's display units. For example, 1.5" stores 0.125 and 32°F stores (32 +
            // 459.67) × 5 / 9 = 273.15.
            if (unit == "\"")
                d /= 12.0;
            else if (unit == "\u00B0F")
                d = (d + 459.67) * 5.0 / 9.0;
            return StorageType == StorageType.Integer ? Set((int)d) : Set(d);
        }
    }

    public class ParameterSet : IEnumerable
    {
        List<Parameter> m_Parameters;
        internal ParameterSet(List<Parameter> parameters) { m_Parameters = parameters; }
        public IEnumerator GetEnumerator() { return m_Parameters.GetEnumerator(); }
    }

    public class ParameterMap
    {
        Element m_Element;
        internal ParameterMap(Element e) { m_Element = e; }
        public Parameter this[string name] { get { return m_Element.LookupParameter(name); } }
    }

    public class Element
    {
        internal List<Parameter> m_Parameters = new List<Parameter>();
        internal Dictionary<Guid, Entity> m_Entities = new Dictionary<Guid, Entity>();
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public Document Document { get; internal set; }
        public Location Location { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        // The geometry the host gives the element, in model coordinates; and the materials it is made of.
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        public List<ElementId> MaterialIds { get; } = new List<ElementId>();
        // A placeholder family's types and instances answer any parameter name (their content is unknown here).
        public bool AnswersAnyParameter { get; set; }
        public ParameterSet Parameters { get { AddBoundParameters(); return new ParameterSet(m_Parameters); } }
        public ParameterMap ParametersMap { get { return new ParameterMap(this); } }
        public bool IsValidObject { get { return Document != null && Document.GetElement(Id) == this; } }
        public Parameter AddParameter(Parameter p) { m_Parameters.Add(p); return p; }
        // The project parameters bound to the element's category, where it does not hold them yet.
        void AddBoundParameters()
        {
            if (Document == null)
                return;
            foreach (Definition d in Document.ParameterBindings.DefinitionsFor(this).Where(d => !m_Parameters.Any(p => p.Definition.Name == d.Name)).ToList())
            {
                StorageType storage = d.ParameterType == ParameterType.Text ? StorageType.String : d.ParameterType == ParameterType.Material ? StorageType.ElementId
                    : d.ParameterType == ParameterType.Integer || d.ParameterType == ParameterType.YesNo ? StorageType.Integer : StorageType.Double;
                m_Parameters.Add(new Parameter(d.Name, storage, null, d.ParameterType, d.ParameterGroup));
            }
        }
        public Parameter LookupParameter(string name)
        {
            AddBoundParameters();
            Parameter p = m_Parameters.FirstOrDefault(x => x.Definition.Name == name);
            // Without this flag a missing name gives null, as in Revit. With it, the stub invents
            // an untyped parameter and keeps it, so later lookups of that name return the same
            // object.
            if (p == null && AnswersAnyParameter)
                p = AddParameter(new Parameter(name, StorageType.None));
            return p;
        }
        /// <summary>
        /// Finds a parameter whose name is the enum member's name, such as RBS_PIPE_DIAMETER_PARAM,
        /// whereas Revit finds the built-in parameter itself. Here a built-in parameter answers
        /// only if it was added under that exact name.
        /// </summary>
        public virtual Parameter get_Parameter(BuiltInParameter parameter) { return LookupParameter(parameter.ToString()); }
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> pts = Geometry.SelectMany(g => g.Points()).ToList();
            if (Location is LocationPoint) pts.Add(((LocationPoint)Location).Point);
            if (Location is LocationCurve) pts.AddRange(((LocationCurve)Location).Curve.Tessellate());
            if (pts.Count == 0)
                return null;
            return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
        }
        public virtual GeometryElement get_Geometry(Options options) { return Geometry.Count == 0 ? null : new GeometryElement(Geometry); }
        public Entity GetEntity(Schema schema)
        {
            Entity e;
            return schema != null && m_Entities.TryGetValue(schema.GUID, out e) ? e : new Entity();
        }
        public void SetEntity(Entity entity) { m_Entities[entity.Schema.GUID] = entity; }
        /// <summary>
        /// The flag is ignored and every listed material comes back, while in Revit true asks for
        /// paint materials only and false for the others.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) { return MaterialIds.ToList(); }
        public bool IsHidden(View view) { return view.m_Hidden.Contains(Id); }
        public bool CanBeHidden(View view) { return !(this is ElementType) && !(this is View); }
        public virtual bool IsExternalFileReference() { return false; }
        public virtual ExternalFileReference GetExternalFileReference() { return null; }
        // A copy under a new name, as Duplicate makes it; names of one class are unique.
        internal T DuplicateAs<T>(string name) where T : Element
        {
            if (Document.Elements.Any(e => e.GetType() == GetType() && e.Name == name && SharesNamesWith(e)))
                throw new ArgumentException("The name \"" + name + "\" is already in use.");
            T copy = (T)MemberwiseClone();
            copy.m_Parameters = m_Parameters.Select(p => new Parameter(p.Definition.Name, p.StorageType, ParameterValue(p), p.Definition.ParameterType, p.Definition.ParameterGroup)).ToList();
            copy.m_Entities = new Dictionary<Guid, Entity>(m_Entities);
            copy.Name = name;
            return Document.AddElement(copy);
        }
        // Types of a family are named uniquely within their family.
        internal virtual bool SharesNamesWith(Element other) { return true; }
        static object ParameterValue(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.Integer: return p.AsInteger();
                case StorageType.Double: return p.AsDouble();
                case StorageType.String: return p.AsString();
                case StorageType.ElementId: return p.AsElementId();
                default: return null;
            }
        }
    }

    public class ElementType : Element
    {
        public virtual string FamilyName { get; set; } = "";
        public ElementType Duplicate(string name) { return DuplicateAs<ElementType>(name); }
    }

    public class Category
    {
        public Category(BuiltInCategory id, string name) { Id = new ElementId((int)id); Name = name; }
        public string Name { get; }
        public ElementId Id { get; }
        public Material Material { get; set; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
    }

    public class CategoryNameMap : IEnumerable
    {
        internal List<Category> m_Categories = new List<Category>();
        public IEnumerator GetEnumerator() { return m_Categories.GetEnumerator(); }
    }

    public class Categories : CategoryNameMap
    {
        static readonly Dictionary<BuiltInCategory, string> s_Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_GenericModel, "Generic Models" }, { BuiltInCategory.OST_TextNotes, "Text Notes" },
            { BuiltInCategory.OST_RoomTags, "Room Tags" }, { BuiltInCategory.OST_DetailComponents, "Detail Items" },
            { BuiltInCategory.OST_MEPSpaces, "Spaces" }, { BuiltInCategory.OST_PipeCurves, "Pipes" },
            { BuiltInCategory.OST_PipeFitting, "Pipe Fittings" }, { BuiltInCategory.OST_FlexPipeCurves, "Flex Pipes" },
            { BuiltInCategory.OST_PipeAccessory, "Pipe Accessories" }, { BuiltInCategory.OST_PipeSchedules, "Pipe Schedules" },
            { BuiltInCategory.OST_PipeSegments, "Pipe Segments" }, { BuiltInCategory.OST_PipingSystem, "Piping Systems" },
            { BuiltInCategory.OST_PipeTags, "Pipe Tags" }, { BuiltInCategory.OST_GenericModelTags, "Generic Model Tags" },
            { BuiltInCategory.OST_RvtLinks, "RVT Links" }
        };

        internal Categories()
        {
            foreach (BuiltInCategory c in Enum.GetValues(typeof(BuiltInCategory)))
                if (c != BuiltInCategory.INVALID)
                    m_Categories.Add(new Category(c, s_Names.ContainsKey(c) ? s_Names[c] : c.ToString().Substring(4)));
        }
        public Category get_Item(BuiltInCategory category) { return m_Categories.FirstOrDefault(c => c.Id.IntegerValue == (int)category); }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class CategorySet : IEnumerable
    {
        List<Category> m_Categories = new List<Category>();
        public bool Insert(Category category) { if (category == null || m_Categories.Contains(category)) return false; m_Categories.Add(category); return true; }
        public IEnumerator GetEnumerator() { return m_Categories.GetEnumerator(); }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public Material Duplicate(string name) { return DuplicateAs<Material>(name); }
    }

    public class GraphicsStyle : Element { }
    public class Level : Element { public double Elevation { get; set; } }
    public class Family : Element { }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public override string FamilyName { get { return Family == null ? "" : Family.Name; } }
        public bool IsActive { get; private set; }
        internal override bool SharesNamesWith(Element other) { return ((FamilySymbol)other).Family == Family; }
        public void Activate() { IsActive = true; }
        // The connectors each instance of this type gets, in the instance's own coordinates.
        public List<Connector> ConnectorTemplates { get; } = new List<Connector>();
    }

    public class Instance : Element
    {
        public virtual Transform GetTransform()
        {
            LocationPoint lp = Location as LocationPoint;
            return lp == null ? Transform.Identity : Transform.CreateTranslation(lp.Point).Multiply(lp.m_Rotation);
        }
    }

    public class FamilyInstance : Instance
    {
        public FamilySymbol Symbol { get; set; }
        public override string Name { get { return Symbol != null ? Symbol.Name : base.Name; } set { base.Name = value; } }
        public MEPModel MEPModel { get; internal set; }
        public Structure.StructuralMaterialType StructuralMaterialType { get; set; }
        public ElementId StructuralMaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public class Panel : FamilyInstance { public PanelType PanelType { get; set; } }
    public class PanelType : FamilySymbol { }
    public class ImportInstance : Instance { }

    public class RevitLinkInstance : Instance
    {
        public Document LinkDocument { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Document GetLinkDocument() { return LinkDocument; }
        public override Transform GetTransform() { return Transform; }
    }

    public class RevitLinkType : ElementType
    {
        public string Path { get; set; }
        public override bool IsExternalFileReference() { return true; }
        public override ExternalFileReference GetExternalFileReference() { return new ExternalFileReference(new ModelPath(Path)); }
    }

    public class ModelPath
    {
        internal string m_Path;
        public ModelPath(string path) { m_Path = path; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) { return path.m_Path; }
    }

    public class ExternalFileReference
    {
        ModelPath m_Path;
        public ExternalFileReference(ModelPath path) { m_Path = path; }
        public ModelPath GetAbsolutePath() { return m_Path; }
    }

    public class HostObject : Element { }
    public class HostObjAttributes : ElementType
    {
        CompoundStructure m_Structure;
        public CompoundStructure GetCompoundStructure() { return m_Structure; }
        public void SetCompoundStructure(CompoundStructure structure) { m_Structure = structure; }
    }
    public enum WallKind { Basic = 0 }
    public class WallType : HostObjAttributes { public WallKind Kind { get; set; } }
    public class FloorType : HostObjAttributes { }
    public class Wall : HostObject { public WallType WallType { get; set; } }
    public class Floor : HostObject { public FloorType FloorType { get; set; } }
    public enum MaterialFunctionAssignment { Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 6 }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }
        public double Width { get; }
        public MaterialFunctionAssignment Function { get; }
        public ElementId MaterialId { get; }
    }

    public class CompoundStructure
    {
        List<CompoundStructureLayer> m_Layers;
        CompoundStructure(IList<CompoundStructureLayer> layers) { m_Layers = layers.ToList(); }
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) { return new CompoundStructure(layers); }
        public IList<CompoundStructureLayer> GetLayers() { return m_Layers.ToList(); }
    }

    // A room, space or area: its name, as Revit gives it, ends with its number.
    public class SpatialElement : Element
    {
        public string Number { get; set; } = "";
        public override string Name { get { return Number == "" ? base.Name : base.Name + " " + Number; } set { base.Name = value; } }
    }
    public class Area : SpatialElement { }
    public class SpatialElementTag : Element { }
    public class AreaTag : SpatialElementTag { public Area Area { get; set; } }

    public class IndependentTag : Element
    {
        public XYZ TagHeadPosition { get; set; }
        public ElementId TaggedLocalElementId { get; set; } = ElementId.InvalidElementId;
        public string TagText { get; set; } = "";
    }

    [Flags]
    public enum TextAlignFlags
    {
        TEF_ALIGN_LEFT = 64, TEF_ALIGN_CENTER = 128, TEF_ALIGN_RIGHT = 256,
        TEF_ALIGN_TOP = 512, TEF_ALIGN_MIDDLE = 1024, TEF_ALIGN_BOTTOM = 2048
    }

    public class TextElement : Element
    {
        public XYZ Coord { get; set; }
        public string Text { get; set; } = "";
        public XYZ BaseDirection { get; set; } = XYZ.BasisX;
        public double Width { get; set; }
        public double Height { get; set; }
        public TextAlignFlags Align { get; set; }
    }

    public class TextNote : TextElement
    {
        public TextNoteType TextNoteType { get; set; }
        public ElementId ChangeTypeId(ElementId typeId) { TextNoteType = (TextNoteType)Document.GetElement(typeId); return Id; }
    }
    public class TextNoteType : ElementType { }

    public class ReferenceArray
    {
        public ReferenceArray(int size) { Size = size; }
        public int Size { get; }
    }

    public class Dimension : Element
    {
        public ReferenceArray References { get; set; } = new ReferenceArray(2);
        public Curve Curve { get; set; }
        public string ValueString { get; set; }
    }

    public class Grid : Element
    {
        public Curve Curve { get; set; }
        public GridType GridType { get; set; }
        public override string Name
        {
            get { return base.Name; }
            set
            {
                if (Document != null && Document.Elements.Any(e => e is Grid && e != this && e.Name == value))
                    throw new ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }
    }

    public class GridType : ElementType { }
    public class FilledRegionType : ElementType { }
    public class DetailCurve : Element { public Curve GeometryCurve { get; set; } }

    public class FilledRegion : Element
    {
        public IList<CurveLoop> Boundaries { get; private set; }
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            // The typeId argument is not stored and the boundaries are not checked. Revit assigns
            // the region type and rejects boundaries that do not form valid closed loops.
            return document.AddElement(new FilledRegion { Boundaries = boundaries, OwnerViewId = viewId, Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents) });
        }
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }

    public class ProjectLocation : Element
    {
        public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);
        /// <summary>
        /// The point is ignored and the one stored position is returned, while Revit gives the
        /// project position at the given point.
        /// </summary>
        public ProjectPosition get_ProjectPosition(XYZ point) { return Position; }
    }

    public class Location
    {
        public virtual bool Move(XYZ translation) { return false; }
        public virtual bool Rotate(Line axis, double angle) { return false; }
    }

    public class LocationPoint : Location
    {
        internal Transform m_Rotation = Transform.Identity;
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
        public override bool Move(XYZ translation) { Point = Point + translation; return true; }
        // Turns the point and its element's frame (and so its connectors) about the axis.
        public override bool Rotate(Line axis, double angle)
        {
            Transform r = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Point = r.OfPoint(Point);
            Transform basis = r.Multiply(m_Rotation);
            basis.Origin = XYZ.Zero;
            m_Rotation = basis;
            return true;
        }
    }

    /// <summary>
    /// Rotate is not overridden, so rotating a curve-based element returns false and leaves it in
    /// place. Revit rotates such elements.
    /// </summary>
    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        public override bool Move(XYZ translation)
        {
            Curve = Line.CreateBound(Curve.GetEndPoint(0) + translation, Curve.GetEndPoint(1) + translation);
            return true;
        }
    }
}

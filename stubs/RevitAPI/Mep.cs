// Stand-in for Autodesk Revit's API (RevitAPI.dll): MEP connectors, pipes, segments, routing preferences.
// Revit is not here; this plain replacement holds only the members the add-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainPiping = 3 }
    public enum ConnectorType { End = 1, Curve = 2, Reference = 4 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0 }

    // An MEP connector. Its frame follows its owner: a curve's end, or an instance's location and rotation.
    public class Connector
    {
        Func<Transform> m_Frame;
        Func<double> m_Radius;
        ConnectorSet m_Refs = new ConnectorSet();

        // A connector of a family type, in the coordinates of its instances, facing 'direction'.
        public Connector(XYZ origin, XYZ direction, double radius)
        {
            Transform frame = Frame(origin, direction);
            m_Frame = () => frame;
            m_Radius = () => radius;
        }
        internal Connector(Element owner, Func<Transform> frame, Func<double> radius) { Owner = owner; m_Frame = frame; m_Radius = radius; }
        internal static Transform Frame(XYZ origin, XYZ direction)
        {
            XYZ z = direction.Normalize();
            XYZ x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX.CrossProduct(z).Normalize();
            return new Transform { Origin = origin, BasisZ = z, BasisX = x, BasisY = z.CrossProduct(x) };
        }
        internal Connector PlacedOn(FamilyInstance owner)
        {
            Transform local = m_Frame();
            return new Connector(owner, () => owner.GetTransform().Multiply(local), m_Radius);
        }
        internal static IEnumerable<Connector> Of(Element e)
        {
            MEPCurve curve = e as MEPCurve;
            FamilyInstance fi = e as FamilyInstance;
            ConnectorManager cm = curve != null ? curve.ConnectorManager : fi != null && fi.MEPModel != null ? fi.MEPModel.ConnectorManager : null;
            return cm == null ? Enumerable.Empty<Connector>() : cm.Connectors.Cast<Connector>();
        }

        public Element Owner { get; }
        public Transform CoordinateSystem { get { return m_Frame(); } }
        public XYZ Origin { get { return m_Frame().Origin; } }
        public double Radius { get { return m_Radius(); } }
        public Domain Domain { get; set; } = Domain.DomainPiping;
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public ConnectorSet AllRefs { get { return m_Refs; } }
        public bool IsConnected { get { return m_Refs.Size > 0; } }
        public bool IsValidObject { get { return Owner != null && Owner.IsValidObject; } }
        public bool IsConnectedTo(Connector other) { return m_Refs.Contains(other); }
        public void ConnectTo(Connector other)
        {
            if (other == this || other.Owner == Owner)
                throw new InvalidOperationException("A connector cannot connect to its own element.");
            m_Refs.Insert(other);
            other.m_Refs.Insert(this);
        }
        public void DisconnectFrom(Connector other)
        {
            m_Refs.Erase(other);
            other.m_Refs.Erase(this);
        }
    }

    public class ConnectorSet : IEnumerable
    {
        List<Connector> m_Connectors = new List<Connector>();
        public int Size { get { return m_Connectors.Count; } }
        public bool Contains(Connector c) { return m_Connectors.Contains(c); }
        public bool Insert(Connector c) { if (Contains(c)) return false; m_Connectors.Add(c); return true; }
        public bool Erase(Connector c) { return m_Connectors.Remove(c); }
        public IEnumerator GetEnumerator() { return m_Connectors.ToList().GetEnumerator(); }
    }

    public class ConnectorSetIterator : IEnumerator
    {
        List<Connector> m_Connectors;
        int m_Index = -1;
        internal ConnectorSetIterator(List<Connector> connectors) { m_Connectors = connectors; }
        public object Current { get { return m_Connectors[m_Index]; } }
        public bool MoveNext() { return ++m_Index < m_Connectors.Count; }
        public void Reset() { m_Index = -1; }
    }

    public class ConnectorManager
    {
        public ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class MEPModel
    {
        public MEPModel(ConnectorManager manager) { ConnectorManager = manager; }
        public ConnectorManager ConnectorManager { get; }
    }

    // A pipe or flex pipe: a run of points with a connector at each end.
    public class MEPCurve : Element
    {
        protected MEPCurve(BuiltInParameter diameterParameter, double diameter)
        {
            DiameterParameter = diameterParameter;
            AddParameter(new Parameter(diameterParameter.ToString(), StorageType.Double, diameter, ParameterType.Length));
            ConnectorManager = new ConnectorManager(this);
            ConnectorManager.Connectors.Insert(new Connector(this, () => EndFrame(0), () => Diameter / 2));
            ConnectorManager.Connectors.Insert(new Connector(this, () => EndFrame(1), () => Diameter / 2));
        }
        internal BuiltInParameter DiameterParameter { get; }
        protected virtual IList<XYZ> Points { get { return ((LocationCurve)Location).Curve.Tessellate(); } }
        Transform EndFrame(int end)
        {
            IList<XYZ> pts = Points;
            XYZ p = end == 0 ? pts[0] : pts[pts.Count - 1], q = end == 0 ? pts[1] : pts[pts.Count - 2];
            return Connector.Frame(p, p - q);
        }
        public ConnectorManager ConnectorManager { get; }
        public double Diameter { get { return get_Parameter(DiameterParameter).AsDouble(); } }
    }

    public class MEPCurveClass
    {
        public string Name { get; set; } = "";
    }

    public class MEPCurveType : ElementType
    {
        public RoutingPreferenceManager RoutingPreferenceManager { get; } = new RoutingPreferenceManager();
        public MEPCurveClass Class { get; set; } = new MEPCurveClass();
    }

    public class MEPSize
    {
        /// <summary>
        /// Only the three diameters are kept and the two flags are ignored, whereas Revit's MEPSize
        /// keeps them and exposes them as UsedInSizeLists and UsedInSizing.
        /// </summary>
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter; InnerDiameter = innerDiameter; OuterDiameter = outerDiameter;
        }
        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
    }

    public class Segment : Element
    {
        List<MEPSize> m_Sizes = new List<MEPSize>();
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public ElementId ScheduleTypeId { get; set; } = ElementId.InvalidElementId;
        public ICollection<MEPSize> GetSizes() { return m_Sizes.ToList(); }
        public void AddSize(MEPSize size)
        {
            if (m_Sizes.Any(s => Math.Abs(s.NominalDiameter - size.NominalDiameter) < 1e-9))
                throw new ArgumentException("The segment already has this nominal size.");
            m_Sizes.Add(size);
        }
    }


    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments = 0, Junctions = 2 }
    public enum PreferredJunctionType { Tee, Tap }

    public abstract class RoutingCriterionBase { }

    public class PrimarySizeCriterion : RoutingCriterionBase
    {
        public PrimarySizeCriterion(double minimumSize, double maximumSize) { MinimumSize = minimumSize; MaximumSize = maximumSize; }
        public double MinimumSize { get; }
        public double MaximumSize { get; }
        public static PrimarySizeCriterion All() { return new PrimarySizeCriterion(0, double.MaxValue); }
    }

    public class RoutingPreferenceRule
    {
        List<RoutingCriterionBase> m_Criteria = new List<RoutingCriterionBase>();
        public RoutingPreferenceRule(ElementId mepPartId, string description) { MEPPartId = mepPartId; Description = description; }
        public ElementId MEPPartId { get; }
        public string Description { get; }
        public void AddCriterion(RoutingCriterionBase criterion) { m_Criteria.Add(criterion); }
    }

    public class RoutingPreferenceManager
    {
        Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> m_Rules = new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();
        List<RoutingPreferenceRule> Group(RoutingPreferenceRuleGroupType type)
        {
            if (!m_Rules.ContainsKey(type))
                m_Rules[type] = new List<RoutingPreferenceRule>();
            return m_Rules[type];
        }
        public PreferredJunctionType PreferredJunctionType { get; set; } = PreferredJunctionType.Tee;
        public void AddRule(RoutingPreferenceRuleGroupType type, RoutingPreferenceRule rule) { Group(type).Add(rule); }
        public void AddRule(RoutingPreferenceRuleGroupType type, RoutingPreferenceRule rule, int index) { Group(type).Insert(Math.Min(index, Group(type).Count), rule); }
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType type) { return Group(type).Count; }
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType type, int index) { return Group(type)[index]; }
        public void RemoveRule(RoutingPreferenceRuleGroupType type, int index) { Group(type).RemoveAt(index); }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType { }
    public class FlexPipeType : MEPCurveType { }
    public class PipeSegment : Segment
    {
        public static PipeSegment Create(Document document, ElementId materialId, ElementId scheduleTypeId, ICollection<MEPSize> sizes)
        {
            PipeSegment segment = new PipeSegment { MaterialId = materialId, ScheduleTypeId = scheduleTypeId };
            segment.Name = document.GetElement(materialId).Name + " - " + document.GetElement(scheduleTypeId).Name;
            foreach (MEPSize size in sizes)
                segment.AddSize(size);
            return document.AddElement(segment);
        }
    }
    public class PipingSystemType : ElementType { }
    public class PipeScheduleType : ElementType { }

    public class PipeSettings
    {
        /// <summary>
        /// The document argument is ignored and every call returns a new object, whereas Revit
        /// returns the piping settings that belong to the given document.
        /// </summary>
        public static PipeSettings GetPipeSettings(Document document) { return new PipeSettings(); }
        // The angle within which two connectors count as aligned: five degrees.
        public double ConnectorTolerance { get { return 5 * Math.PI / 180; } }
    }

    public class Pipe : MEPCurve
    {
        Pipe(double diameter) : base(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, diameter) { }
        public PipeType PipeType { get; set; }
        public ElementId SystemTypeId { get; private set; }
        public override Parameter get_Parameter(BuiltInParameter parameter)
        {
            return base.get_Parameter(parameter == BuiltInParameter.RBS_CURVE_DIAMETER_PARAM ? DiameterParameter : parameter);
        }
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            PipeType type = (PipeType)document.GetElement(pipeTypeId);
            // The system type and level ids are stored without any check, whereas Revit's
            // Pipe.Create throws an ArgumentException when these ids are not valid. Every pipe
            // made here starts at a fixed diameter of 1/12 foot.
            Pipe pipe = new Pipe(1.0 / 12) { PipeType = type, SystemTypeId = systemTypeId, LevelId = levelId, Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)) };
            pipe.Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves);
            pipe.AddParameter(new Parameter("Pipe Segment", StorageType.ElementId, ElementId.InvalidElementId));
            pipe.AddParameter(new Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM.ToString(), StorageType.ElementId, ElementId.InvalidElementId, ParameterType.Material, BuiltInParameterGroup.PG_MATERIALS));
            return document.AddElement(pipe);
        }
    }

    public class FlexPipe : MEPCurve
    {
        internal FlexPipe(IList<XYZ> points, FlexPipeType type) : base(BuiltInParameter.RBS_FLEXPIPE_DIAMETER, 1.0 / 12) { FlexPipeType = type; FlexPoints = points.ToList(); }
        public FlexPipeType FlexPipeType { get; set; }
        public IList<XYZ> FlexPoints { get; }
        protected override IList<XYZ> Points { get { return FlexPoints; } }
        public override Parameter get_Parameter(BuiltInParameter parameter)
        {
            return base.get_Parameter(parameter == BuiltInParameter.RBS_CURVE_DIAMETER_PARAM ? DiameterParameter : parameter);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement { }
    public class SpaceTag : SpatialElementTag { public Space Space { get; set; } }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
    public class RoomTag : SpatialElementTag { public Room Room { get; set; } }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0 }
    public enum StructuralMaterialType { Undefined = 0 }
}

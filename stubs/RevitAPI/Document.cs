// Stand-in for Autodesk Revit's API (RevitAPI.dll): the document, views, collectors, filters,
// transactions and failures. Revit is not here; this plain replacement holds only what the add-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DisplayUnit { IMPERIAL, METRIC }
    public enum UnitSystem { Imperial, Metric }
    public enum UnitType { UT_Length }

    public class Units
    {
        public Units(UnitSystem system) { System = system; }
        public UnitSystem System { get; }
    }

    public static class UnitFormatUtils
    {
        // Lengths are kept in feet: shown as millimetres in a metric project, feet and inches otherwise.
        public static string Format(Units units, UnitType unitType, double value, bool maxAccuracy, bool forEditing)
        {
            // The maxAccuracy and forEditing arguments are ignored in this stub, unlike Revit,
            // where they set the rounding and whether the text is formatted for editing.
            if (units.System == UnitSystem.Metric)
                return (value * 304.8).ToString("0", CultureInfo.InvariantCulture) + " mm";
            double inches = Math.Round(Math.Abs(value) * 12.0, 2);
            int feet = (int)(inches / 12);
            return (value < 0 ? "-" : "") + feet + "' - " + (inches - feet * 12).ToString("0.##", CultureInfo.InvariantCulture) + "\"";
        }
    }

    public class Document
    {
        List<Element> m_Elements = new List<Element>();
        int m_NextId = 1000;
        Units m_Units = new Units(UnitSystem.Imperial);

        public Document(ApplicationServices.Application application, string pathName)
        {
            Application = application;
            PathName = pathName;
            Create = new Creation.Document(this);
            application.Documents.m_Documents.Add(this);
        }
        public View ActiveView { get; set; }
        public string PathName { get; }
        public DisplayUnit DisplayUnitSystem { get { return m_Units.System == UnitSystem.Metric ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL; } }
        public Settings Settings { get; } = new Settings();
        public ApplicationServices.Application Application { get; }
        public Creation.Document Create { get; }
        public ProjectLocation ActiveProjectLocation { get; set; }
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public IEnumerable<Element> Elements { get { return m_Elements; } }
        internal int NextId { get { return m_NextId; } }
        // Sub-transactions started and not yet committed or rolled back: Revit commits no transaction while one is open.
        internal int OpenSubTransactions { get; set; }

        // Adds an element to the document under a new id (what Revit does when an element is created).
        public T AddElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(m_NextId++);
            element.Document = this;
            m_Elements.Add(element);
            return element;
        }
        public Element GetElement(ElementId id)
        {
            return id == null ? null : m_Elements.FirstOrDefault(e => e.Id == id);
        }
        /// <summary>
        /// Does nothing in this stub, unlike Revit, where it updates the model's regenerated data
        /// after changes.
        /// </summary>
        public void Regenerate() { }
        /// <summary>
        /// Needs no open transaction and returns only the given id in this stub, unlike Revit,
        /// which throws outside a transaction and also deletes the element's dependents, returning
        /// their ids too.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            Element e = GetElement(id);
            if (e == null)
                return new List<ElementId>();
            foreach (Connector c in Connector.Of(e))
                foreach (Connector other in c.AllRefs.Cast<Connector>().ToList())
                {
                    c.DisconnectFrom(other);
                    if (other.ConnectorType == ConnectorType.Curve)
                        ((MEPCurve)other.Owner).ConnectorManager.Connectors.Erase(other);   // a tap's place on its pipe
                }
            m_Elements.Remove(e);
            return new List<ElementId> { id };
        }
        // Removes what was created from the id 'firstId' on (a rolled-back transaction or group); where that removes
        // the active view, the view active when it started is active again.
        internal void RemoveCreatedSince(int firstId, View activeViewAtStart)
        {
            foreach (Element e in m_Elements.Where(x => x.Id.IntegerValue >= firstId).ToList())
                Delete(e.Id);
            if (ActiveView != null && !ActiveView.IsValidObject)
                ActiveView = activeViewAtStart;
        }
        public Units GetUnits() { return m_Units; }
        public void SetUnits(Units units) { m_Units = units; }

        // Loads a family file: a placeholder named after its file, with one type, "Standard". Its lines give what the
        // add-ins read from a family: "Category: OST_PipeFitting", "PartType: 6", and a "Connector: x y z radius" each,
        // offset from the insertion point (which gives its direction); an empty file is a blank Generic Model.
        public bool LoadFamily(string fileName, out Family family)
        {
            family = null;
            if (!File.Exists(fileName))
                return false;
            string name = Path.GetFileNameWithoutExtension(fileName);
            if (m_Elements.Any(e => e is Family && e.Name == name))
                return false;
            Dictionary<string, List<string>> lines = File.ReadAllLines(fileName).Where(l => l.Contains(":"))
                .GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim()).ToDictionary(g => g.Key, g => g.ToList());
            BuiltInCategory category = lines.ContainsKey("Category") ? (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), lines["Category"][0]) : BuiltInCategory.OST_GenericModel;
            family = AddElement(new Family { Name = name, Category = Settings.Categories.get_Item(category) });
            if (lines.ContainsKey("PartType"))
                family.AddParameter(new Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE.ToString(), StorageType.Integer, int.Parse(lines["PartType"][0])));
            FamilySymbol symbol = AddElement(new FamilySymbol { Name = "Standard", Family = family, Category = family.Category, AnswersAnyParameter = true });
            foreach (string connector in lines.ContainsKey("Connector") ? lines["Connector"] : new List<string>())
            {
                double[] v = connector.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                XYZ offset = new XYZ(v[0], v[1], v[2]);
                symbol.ConnectorTemplates.Add(new Connector(offset, offset, v[3]));
            }
            return true;
        }
    }

    public class DocumentSet : IEnumerable
    {
        internal List<Document> m_Documents = new List<Document>();
        public IEnumerator GetEnumerator() { return m_Documents.GetEnumerator(); }
    }

    public class ElementSet : IEnumerable
    {
        List<Element> m_Elements = new List<Element>();
        public IEnumerator GetEnumerator() { return m_Elements.GetEnumerator(); }
    }

    public enum ViewType { FloorPlan = 1, CeilingPlan = 2, ThreeD = 5, DraftingView = 6 }

    public class View : Element
    {
        internal HashSet<ElementId> m_Hidden = new HashSet<ElementId>();
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public Level GenLevel { get; set; }
        public void HideElements(ICollection<ElementId> ids)
        {
            if (ids.Count == 0)
                throw new ArgumentException("The set of elements to hide is empty.");
            m_Hidden.UnionWith(ids);
        }
    }

    public class View3D : View
    {
        public View3D()
        {
            ViewType = ViewType.ThreeD;
            ViewDirection = new XYZ(-1, 1, -1).Normalize();
            AddParameter(new Parameter(BuiltInParameter.VIEW_GRID_BUBBLES_PARAM.ToString(), StorageType.Integer, 0));
            AddParameter(new Parameter(BuiltInParameter.VIEW_GRID_BUBBLE_END_PARAM.ToString(), StorageType.Integer, 0));
        }
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType))
                throw new ArgumentException("The id is not of a view family type.");
            return document.AddElement(new View3D { Name = "{3D} " + document.NextId });
        }
    }

    public enum ViewFamily { ThreeDimensional = 1 }
    public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; set; } }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementClassFilter : ElementFilter
    {
        Type m_Type;
        public ElementClassFilter(Type type) { m_Type = type; }
        internal override bool Passes(Element e) { return m_Type.IsInstanceOfType(e); }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        BuiltInCategory m_Category;
        public ElementCategoryFilter(BuiltInCategory category) { m_Category = category; }
        internal override bool Passes(Element e) { return e.Category != null && e.Category.Id.IntegerValue == (int)m_Category; }
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        bool m_Inverted;
        public ElementIsElementTypeFilter(bool inverted) { m_Inverted = inverted; }
        internal override bool Passes(Element e) { return (e is ElementType) != m_Inverted; }
    }

    public class LogicalOrFilter : ElementFilter
    {
        ElementFilter m_A, m_B;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { m_A = a; m_B = b; }
        internal override bool Passes(Element e) { return m_A.Passes(e) || m_B.Passes(e); }
    }

    public class LogicalAndFilter : ElementFilter
    {
        ElementFilter m_A, m_B;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { m_A = a; m_B = b; }
        internal override bool Passes(Element e) { return m_A.Passes(e) && m_B.Passes(e); }
    }

    public class BoundingBoxContainsPointFilter : ElementFilter
    {
        XYZ m_Point;
        double m_Tolerance;
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance) { m_Point = point; m_Tolerance = tolerance; }
        internal override bool Passes(Element e)
        {
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            return b != null && m_Point.X >= b.Min.X - m_Tolerance && m_Point.Y >= b.Min.Y - m_Tolerance && m_Point.Z >= b.Min.Z - m_Tolerance
                && m_Point.X <= b.Max.X + m_Tolerance && m_Point.Y <= b.Max.Y + m_Tolerance && m_Point.Z <= b.Max.Z + m_Tolerance;
        }
    }

    // Each filter narrows this collector in place and returns it; the filters are applied, as Revit applies them, to
    // the document as it stands when the collector is iterated.
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        Func<IEnumerable<Element>> m_Source;
        List<Func<Element, bool>> m_Tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { m_Source = () => document.Elements; }
        // The elements that the view shows: model elements not hidden in it, and the view's own annotations.
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = (View)document.GetElement(viewId);
            m_Source = () => document.Elements.Where(e => !(e is ElementType || e is View || e is Level || e is Family || e is Material
                || e is GraphicsStyle || e is ProjectLocation || e is Plumbing.PipingSystemType || e is Segment)
                && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId) && !e.IsHidden(view));
        }
        FilteredElementCollector Keep(Func<Element, bool> test) { m_Tests.Add(test); return this; }
        /// <summary>
        /// Any elements may be read here with no filter applied, unlike Revit, which throws when a
        /// collector without a filter is iterated.
        /// </summary>
        List<Element> Elements() { return m_Source().Where(e => m_Tests.All(t => t(e))).ToList(); }
        public FilteredElementCollector OfClass(Type type) { return Keep(new ElementClassFilter(type).Passes); }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { return Keep(new ElementCategoryFilter(category).Passes); }
        public FilteredElementCollector WherePasses(ElementFilter filter) { return Keep(filter.Passes); }
        public FilteredElementCollector WhereElementIsNotElementType() { return Keep(e => !(e is ElementType)); }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { return Keep(e => !ids.Contains(e.Id)); }
        public ICollection<ElementId> ToElementIds() { return Elements().Select(e => e.Id).ToList(); }
        public IList<Element> ToElements() { return Elements(); }
        public Element FirstElement() { return Elements().FirstOrDefault(); }
        public ElementId FirstElementId() { Element e = FirstElement(); return e == null ? ElementId.InvalidElementId : e.Id; }
        public FilteredElementIterator GetElementIterator() { return new FilteredElementIterator(Elements()); }
        public IEnumerator<Element> GetEnumerator() { return Elements().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    // Starts on the first element.
    public class FilteredElementIterator
    {
        List<Element> m_Elements;
        int m_Index;
        internal FilteredElementIterator(List<Element> elements) { m_Elements = elements; }
        public bool IsDone() { return m_Index >= m_Elements.Count; }
        public Element Current { get { return IsDone() ? null : m_Elements[m_Index]; } }
        public bool MoveNext() { m_Index++; return !IsDone(); }
    }

    public enum TransactionStatus { Started = 1, RolledBack = 2, Committed = 3 }

    public class Transaction : IDisposable
    {
        Document m_Document;
        string m_Name;
        int m_FirstId;
        View m_ActiveView;
        FailureHandlingOptions m_Options = new FailureHandlingOptions();
        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { m_Document = document; m_Name = name; }
        public TransactionStatus Status { get; private set; }
        public TransactionStatus Start() { return Start(m_Name); }
        public TransactionStatus Start(string name)
        {
            if (Status == TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has already been started.");
            m_Name = name;
            m_FirstId = m_Document.NextId;
            m_ActiveView = m_Document.ActiveView;
            return Status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            if (m_Document.OpenSubTransactions > 0)
                throw new InvalidOperationException("The transaction has an open sub-transaction.");
            // Never calls the failures preprocessor set through SetFailureHandlingOptions, unlike
            // Revit, which hands the transaction's failures to it during commit.
            return Status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            if (Status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            m_Document.RemoveCreatedSince(m_FirstId, m_ActiveView);
            return Status = TransactionStatus.RolledBack;
        }
        public FailureHandlingOptions GetFailureHandlingOptions() { return m_Options; }
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { m_Options = options; }
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class SubTransaction : IDisposable
    {
        Document m_Document;
        int m_FirstId;
        View m_ActiveView;
        public SubTransaction(Document document) { m_Document = document; }
        public TransactionStatus Status { get; private set; }
        /// <summary>
        /// Does not check for an open transaction, unlike Revit, which throws when a
        /// sub-transaction is started outside one.
        /// </summary>
        public TransactionStatus Start() { m_FirstId = m_Document.NextId; m_ActiveView = m_Document.ActiveView; m_Document.OpenSubTransactions++; return Status = TransactionStatus.Started; }
        public TransactionStatus Commit() { Close(); return Status = TransactionStatus.Committed; }
        public TransactionStatus RollBack() { Close(); m_Document.RemoveCreatedSince(m_FirstId, m_ActiveView); return Status = TransactionStatus.RolledBack; }
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
        void Close() { if (Status == TransactionStatus.Started) m_Document.OpenSubTransactions--; }
    }

    public class TransactionGroup : IDisposable
    {
        Document m_Document;
        int m_FirstId;
        View m_ActiveView;
        /// <summary>
        /// The name is ignored in this stub, unlike Revit, which gives it to the group shown in the
        /// undo list.
        /// </summary>
        public TransactionGroup(Document document, string name) { m_Document = document; }
        public TransactionStatus Status { get; private set; }
        public TransactionStatus Start() { m_FirstId = m_Document.NextId; m_ActiveView = m_Document.ActiveView; return Status = TransactionStatus.Started; }
        public TransactionStatus RollBack() { m_Document.RemoveCreatedSince(m_FirstId, m_ActiveView); return Status = TransactionStatus.RolledBack; }
        /// <summary>
        /// Only marks the group committed, unlike Revit, which merges the group's transactions into
        /// a single one.
        /// </summary>
        public TransactionStatus Assimilate() { return Status = TransactionStatus.Committed; }
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public enum FailureSeverity { Error = 2 }
    public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 2 }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    }

    public class FailureMessageAccessor
    {
        FailureSeverity m_Severity;
        ICollection<ElementId> m_Ids;
        public FailureMessageAccessor(FailureSeverity severity, ICollection<ElementId> failingIds) { m_Severity = severity; m_Ids = failingIds; }
        public FailureSeverity GetSeverity() { return m_Severity; }
        public ICollection<ElementId> GetFailingElementIds() { return m_Ids; }
    }

    public class FailuresAccessor
    {
        Document m_Document;
        List<FailureMessageAccessor> m_Messages;
        public FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> messages) { m_Document = document; m_Messages = messages.ToList(); }
        public IList<FailureMessageAccessor> GetFailureMessages() { return m_Messages.ToList(); }
        /// <summary>
        /// Always permits deletion in this stub, unlike Revit, which checks whether the given
        /// elements may be deleted.
        /// </summary>
        public bool IsElementsDeletionPermitted(IList<ElementId> ids) { return true; }
        public void DeleteElements(IList<ElementId> ids) { foreach (ElementId id in ids) m_Document.Delete(id); }
        public void ResolveFailure(FailureMessageAccessor message) { m_Messages.Remove(message); }
        public void DeleteWarning(FailureMessageAccessor message) { m_Messages.Remove(message); }
    }

    // The project's parameters: each definition bound to categories, found by its name.
    public class BindingMap
    {
        Dictionary<Definition, Binding> m_Bindings = new Dictionary<Definition, Binding>();
        /// <summary>
        /// The group argument is ignored in this stub, unlike Revit, which shows the bound
        /// parameter under that group.
        /// </summary>
        public bool Insert(Definition definition, Binding binding, BuiltInParameterGroup group)
        {
            if (m_Bindings.Keys.Any(d => d.Name == definition.Name))
                return false;
            m_Bindings[definition] = binding;
            return true;
        }
        // The definitions bound to the element's category: to its types by a type binding, else to its instances.
        internal IEnumerable<Definition> DefinitionsFor(Element e)
        {
            return m_Bindings.Where(b => e.Category != null && (b.Value is TypeBinding) == (e is ElementType)
                && ((ElementBinding)b.Value).Categories.Cast<Category>().Any(c => c.Id == e.Category.Id)).Select(b => b.Key);
        }
    }

    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) : base(categories) { } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet categories) : base(categories) { } }

    // A shared parameter file, read from Revit's text format: tab-separated GROUP and PARAM lines.
    public class DefinitionFile
    {
        public DefinitionFile(string fileName)
        {
            Dictionary<string, DefinitionGroup> groups = new Dictionary<string, DefinitionGroup>();
            foreach (string[] f in File.ReadAllLines(fileName).Select(l => l.Split('\t')))
            {
                if (f[0] == "GROUP")
                    Groups.m_Groups.Add(groups[f[1]] = new DefinitionGroup(f[2]));
                else if (f[0] == "PARAM")
                    groups[f[5]].Definitions.m_Definitions.Add(new InternalDefinition(f[2], s_Types[f[3]], BuiltInParameterGroup.INVALID));
            }
        }
        static readonly Dictionary<string, ParameterType> s_Types = new Dictionary<string, ParameterType>
        {
            { "TEXT", ParameterType.Text }, { "INTEGER", ParameterType.Integer }, { "NUMBER", ParameterType.Number },
            { "LENGTH", ParameterType.Length }, { "MATERIAL", ParameterType.Material }, { "YESNO", ParameterType.YesNo }
        };
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class DefinitionGroups : IEnumerable
    {
        internal List<DefinitionGroup> m_Groups = new List<DefinitionGroup>();
        public DefinitionGroup get_Item(string name) { return m_Groups.FirstOrDefault(g => g.Name == name); }
        public IEnumerator GetEnumerator() { return m_Groups.GetEnumerator(); }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions : IEnumerable
    {
        internal List<Definition> m_Definitions = new List<Definition>();
        public IEnumerator GetEnumerator() { return m_Definitions.GetEnumerator(); }
    }
}

// Stand-in for the host CAD program's document, element and transaction API: only the members
// that the add-in, its example host and its tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The open project: its elements by id, its fabrication configuration and its loaded services.
    /// </summary>
    public class Document
    {
        internal Dictionary<ElementId, Element> Elements = new Dictionary<ElementId, Element>();
        internal FabricationConfigurationInfo Configuration;
        internal IList<FabricationService> Services = new List<FabricationService>();
        internal IList<int> LoadedServiceIds = new List<int>();
        private int lastId;

        /// <summary>
        /// Revit documents have no public constructor and come from opening or creating project
        /// files. This stub builds an empty one that holds only the given title.
        /// </summary>
        public Document(string title)
        {
            Title = title;
        }

        public string Title { get; private set; }

        public Element GetElement(ElementId id)
        {
            Element element;
            return Elements.TryGetValue(id, out element) ? element : null;
        }

        internal T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(++lastId);
            Elements.Add(element.Id, element);
            return element;
        }
    }

    public class ElementId
    {
        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; private set; }

        public override bool Equals(object obj)
        {
            ElementId other = obj as ElementId;
            return other != null && other.IntegerValue == IntegerValue;
        }

        public override int GetHashCode()
        {
            return IntegerValue;
        }

        public override string ToString()
        {
            return IntegerValue.ToString();
        }
    }

    public class Element
    {
        public ElementId Id { get; internal set; }

        /// <summary>
        /// Members of a group are reached through the group, not by collectors.
        /// </summary>
        internal bool InGroup { get; set; }
    }

    public class Group : Element
    {
        private readonly List<ElementId> memberIds;

        /// <summary>
        /// Gathers the given elements of the document into a new group.
        /// </summary>
        public Group(Document document, ICollection<ElementId> memberIds)
        {
            // Revit makes groups through the document's creation methods and has no public
            // constructor for them. Here the member ids are copied and each member is flagged
            // InGroup. An id missing from the document makes GetElement return null, which then
            // throws.
            this.memberIds = memberIds.ToList();
            this.memberIds.ForEach(x => document.GetElement(x).InGroup = true);
            document.Add(this);
        }

        public ICollection<ElementId> GetMemberIds()
        {
            return memberIds.ToList();
        }
    }

    /// <summary>
    /// The elements that a command is asked to act on. The example host passes none.
    /// </summary>
    public class ElementSet
    {
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            // Revit collectors also return elements that belong to groups. This stub skips every
            // element flagged InGroup, so group members are reached only through
            // Group.GetMemberIds.
            elements = document.Elements.Values.Where(x => !x.InGroup).ToList();
        }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WherePasses(BoundingBoxContainsPointFilter filter)
        {
            elements = elements.Where(filter.PassesFilter);
            return this;
        }

        public ICollection<ElementId> ToElementIds()
        {
            return elements.Select(x => x.Id).ToList();
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Passes the fabrication parts whose bounding box, the box spanning the part's points, holds
    /// the point.
    /// </summary>
    public class BoundingBoxContainsPointFilter
    {
        private readonly XYZ point;

        public BoundingBoxContainsPointFilter(XYZ point)
        {
            this.point = point;
        }

        public bool PassesFilter(Element element)
        {
            // Revit's filter tests the bounding box of any element that has one. This stub passes
            // only FabricationParts and fails every other element. The box comes from the part's
            // Extent points, widened by XYZ.Tolerance on each axis.
            FabricationPart part = element as FabricationPart;
            Func<Func<XYZ, double>, bool> within = axis =>
                part.Extent.Min(axis) - XYZ.Tolerance <= axis(point) && axis(point) <= part.Extent.Max(axis) + XYZ.Tolerance;
            return part != null && within(p => p.X) && within(p => p.Y) && within(p => p.Z);
        }
    }

    public class XYZ
    {
        internal const double Tolerance = 1e-9;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public XYZ CrossProduct(XYZ source)
        {
            return new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        }

        public bool IsZeroLength()
        {
            return DistanceTo(new XYZ(0, 0, 0)) < Tolerance;
        }

        public double DistanceTo(XYZ source)
        {
            return Math.Sqrt(Math.Pow(X - source.X, 2) + Math.Pow(Y - source.Y, 2) + Math.Pow(Z - source.Z, 2));
        }

        internal XYZ Subtract(XYZ source)
        {
            return new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ", " + Z + ")";
        }
    }

    public class Transform
    {
        public XYZ BasisZ { get; internal set; }
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed
    }

    /// <summary>
    /// Start keeps what the document holds; RollBack puts it back. Commit raises the host's
    /// failures for the parts the transaction created, hands them to the preprocessor and commits
    /// or rolls back as it answers.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        private FailureHandlingOptions failureHandlingOptions = new FailureHandlingOptions();
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private Dictionary<ElementId, Element> keptElements;
        private FabricationConfigurationInfo keptConfiguration;
        private IList<FabricationService> keptServices;
        private IList<int> keptLoadedServiceIds;

        public Transaction(Document document)
        {
            this.document = document;
        }

        public FailureHandlingOptions GetFailureHandlingOptions()
        {
            return failureHandlingOptions;
        }

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            failureHandlingOptions = options;
        }

        public TransactionStatus Start(string name)
        {
            // Revit throws when Start is called on a transaction that is already started; this
            // stub does not check. It copies the element dictionary but keeps references to the
            // current service and loaded-id lists. Rollback still works because SetConfiguration
            // and LoadServices replace those lists rather than change them.
            keptElements = new Dictionary<ElementId, Element>(document.Elements);
            keptConfiguration = document.Configuration;
            keptServices = document.Services;
            keptLoadedServiceIds = document.LoadedServiceIds;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            FailuresAccessor failures = new FailuresAccessor(document, CheckCreatedParts());
            IFailuresPreprocessor preprocessor = failureHandlingOptions.Preprocessor;
            if (failures.GetFailureMessages().Count > 0 && preprocessor != null
                && preprocessor.PreprocessFailures(failures) == FailureProcessingResult.ProceedWithRollBack)
            {
                return RollBack();
            }
            return status = TransactionStatus.Committed;
        }

        /// <summary>
        /// Revit throws when a transaction that was never started is rolled back. This stub does
        /// not check, and would then set the document's elements, configuration and lists to null.
        /// </summary>
        public TransactionStatus RollBack()
        {
            document.Elements = keptElements;
            document.Configuration = keptConfiguration;
            document.Services = keptServices;
            document.LoadedServiceIds = keptLoadedServiceIds;
            return status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus()
        {
            return status;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
                RollBack();
        }

        /// <summary>
        /// The host's own checks: a warning for each set of identical parts in one place, an error
        /// for each straight whose two ends coincide.
        /// </summary>
        private List<FailureMessageAccessor> CheckCreatedParts()
        {
            List<FabricationPart> created = document.Elements.Values.OfType<FabricationPart>().Where(x => !keptElements.ContainsKey(x.Id)).ToList();
            List<FailureMessageAccessor> failures = created.GroupBy(x => x.Key).Where(x => x.Count() > 1)
                .Select(x => new FailureMessageAccessor(FailureSeverity.Warning, "Identical parts stand in the same place.", x.Select(p => p.Id).ToList())).ToList();
            failures.AddRange(created.Where(x => x.IsAStraight() && x.Extent[0].DistanceTo(x.Extent[1]) < XYZ.Tolerance)
                .Select(x => new FailureMessageAccessor(FailureSeverity.Error, "The straight has no length.", new List<ElementId> { x.Id })));
            return failures;
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public void SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
        }

        /// <summary>
        /// The stand-in keeps no failures after a rollback.
        /// </summary>
        public void SetClearAfterRollback(bool clearAfterRollback)
        {
        }

        /// <summary>
        /// The stand-in shows no failure dialog.
        /// </summary>
        public void SetForcedModalHandling(bool forcedModal)
        {
        }
    }

    public enum FailureSeverity
    {
        Warning,
        Error
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithRollBack
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        private readonly FailureSeverity severity;
        private readonly string description;
        private readonly List<ElementId> failingElementIds;

        internal FailureMessageAccessor(FailureSeverity severity, string description, List<ElementId> failingElementIds)
        {
            this.severity = severity;
            this.description = description;
            this.failingElementIds = failingElementIds;
        }

        public FailureSeverity GetSeverity()
        {
            return severity;
        }

        public string GetDescriptionText()
        {
            return description;
        }

        public ICollection<ElementId> GetFailingElementIds()
        {
            return failingElementIds.ToList();
        }
    }

    public class FailuresAccessor
    {
        private readonly Document document;
        private readonly List<FailureMessageAccessor> failures;

        internal FailuresAccessor(Document document, List<FailureMessageAccessor> failures)
        {
            this.document = document;
            this.failures = failures;
        }

        public IList<FailureMessageAccessor> GetFailureMessages()
        {
            return failures.ToList();
        }

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            failures.Remove(failure);
        }

        public void DeleteElements(IList<ElementId> ids)
        {
            foreach (ElementId id in ids)
                document.Elements.Remove(id);
        }
    }
}

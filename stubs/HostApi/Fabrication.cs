// Stand-in for the host CAD program's fabrication API: only the members that the add-in, its
// example host and its tests call. Installed configurations are the files of the folder that the
// environment variable FABRICATION_CONFIGURATIONS names, one `id;service name` line a service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        FABRICATION_PART_SERVICE
    }

    public class Parameter
    {
        private readonly string value;

        internal Parameter(string value)
        {
            this.value = value;
        }

        public string AsValueString()
        {
            return value;
        }
    }

    public class FabricationPartType : Element
    {
        public string FamilyName { get; internal set; }
    }

    /// <summary>
    /// A straight has a connector at each end along its axis, the first one primary; a hanger has
    /// one primary connector on its axis; other parts have none. The part's bounding box spans its
    /// Extent.
    /// </summary>
    public class FabricationPart : Element
    {
        private readonly string kind;
        private readonly ElementId typeId;
        private readonly string service;
        private readonly FabricationHostedInfo hostedInfo = new FabricationHostedInfo();

        internal FabricationPart(string kind, ElementId typeId, string service, List<XYZ> points)
        {
            this.kind = kind;
            this.typeId = typeId;
            this.service = service;
            Key = string.Join(";", kind, typeId, service, string.Join(";", points));
            ConnectorManager = new ConnectorManager();
            Extent = IsAStraight() ? points.Take(2).ToList() : points.Take(1).ToList();
            if (IsAStraight())
            {
                ConnectorManager.Connectors.Add(new Connector(points[0], points[0].Subtract(points[1]), true));
                ConnectorManager.Connectors.Add(new Connector(points[1], points[1].Subtract(points[0]), false));
            }
            else if (IsAHanger())
            {
                ConnectorManager.Connectors.Add(new Connector(points[0], points[1], true));
            }
        }

        /// <summary>
        /// Parts with the same key are identical and stand in the same place.
        /// </summary>
        internal string Key { get; private set; }
        internal List<XYZ> Extent { get; private set; }

        public ConnectorManager ConnectorManager { get; private set; }

        public bool IsAStraight()
        {
            return kind == "Straight";
        }

        public bool IsAHanger()
        {
            return kind == "Hanger";
        }

        public ElementId GetTypeId()
        {
            return typeId;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return new Parameter(service);
        }

        public FabricationHostedInfo GetHostedInfo()
        {
            return hostedInfo;
        }

        public FabricationRodInfo GetRodInfo()
        {
            return new FabricationRodInfo();
        }
    }

    public class ConnectorManager
    {
        public List<Connector> Connectors { get; } = new List<Connector>();
    }

    public class Connector
    {
        private readonly bool isPrimary;

        internal Connector(XYZ origin, XYZ direction, bool isPrimary)
        {
            Origin = origin;
            CoordinateSystem = new Transform() { BasisZ = direction };
            this.isPrimary = isPrimary;
        }

        public XYZ Origin { get; private set; }
        public Transform CoordinateSystem { get; private set; }

        public MEPConnectorInfo GetMEPConnectorInfo()
        {
            return new MEPConnectorInfo() { IsPrimary = isPrimary };
        }
    }

    public class MEPConnectorInfo
    {
        public bool IsPrimary { get; internal set; }
    }

    public class FabricationHostedInfo
    {
        /// <summary>
        /// The straight that the hanger is placed on, null while it has none.
        /// </summary>
        public ElementId HostId { get; private set; }

        public void PlaceOnHost(ElementId hostId, Connector connector, double distance)
        {
            HostId = hostId;
        }
    }

    /// <summary>
    /// The stand-in has no structure to hang rods from, so attaching them always succeeds.
    /// </summary>
    public class FabricationRodInfo
    {
        public void AttachToStructure()
        {
        }
    }

    public class FabricationService
    {
        internal FabricationService(int serviceId, string name)
        {
            ServiceId = serviceId;
            Name = name;
        }

        public int ServiceId { get; private set; }
        public string Name { get; private set; }
    }

    public class FabricationConfigurationInfo
    {
        internal string FilePath { get; private set; }
        public string Name { get; private set; }

        public static IList<FabricationConfigurationInfo> GetAllFabricationConfigurations()
        {
            string folder = Environment.GetEnvironmentVariable("FABRICATION_CONFIGURATIONS");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new List<FabricationConfigurationInfo>();
            return Directory.GetFiles(folder).OrderBy(x => x)
                .Select(x => new FabricationConfigurationInfo() { FilePath = x, Name = Path.GetFileNameWithoutExtension(x) }).ToList();
        }
    }

    /// <summary>
    /// The document's configuration and services. Its changes are kept by the document, so a
    /// transaction rolls them back.
    /// </summary>
    public class FabricationConfiguration
    {
        private readonly Document document;

        private FabricationConfiguration(Document document)
        {
            this.document = document;
        }

        public static FabricationConfiguration GetFabricationConfiguration(Document document)
        {
            return new FabricationConfiguration(document);
        }

        public string Name
        {
            get { return document.Configuration.Name; }
        }

        public bool HasValidConfiguration()
        {
            return document.Configuration != null;
        }

        public void SetConfiguration(FabricationConfigurationInfo configurationInfo)
        {
            document.Services = ReadServices(configurationInfo);
            document.Configuration = configurationInfo;
            document.LoadedServiceIds = new List<int>();
        }

        public void ReloadConfiguration()
        {
            document.Services = ReadServices(document.Configuration);
        }

        public IList<FabricationService> GetAllServices()
        {
            return document.Services.ToList();
        }

        public IList<FabricationService> GetAllLoadedServices()
        {
            return document.Services.Where(x => document.LoadedServiceIds.Contains(x.ServiceId)).ToList();
        }

        public void LoadServices(IList<int> serviceIds)
        {
            document.LoadedServiceIds = document.LoadedServiceIds.Union(serviceIds).ToList();
        }

        private static IList<FabricationService> ReadServices(FabricationConfigurationInfo configurationInfo)
        {
            if (!File.Exists(configurationInfo.FilePath))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The configuration file is gone: " + configurationInfo.FilePath);
            return File.ReadAllLines(configurationInfo.FilePath).Where(x => x.Contains(";"))
                .Select(x => x.Split(new[] { ';' }, 2)).Select(x => new FabricationService(int.Parse(x[0]), x[1].Trim())).ToList();
        }
    }
}

namespace Autodesk.Revit.DB.Fabrication
{
    public static class FabricationUtils
    {
        /// <summary>
        /// Reads the stand-in's text form of a job file, one part a line:
        /// `Straight;FAMILY;SERVICE;x,y,z;x,y,z`, `Hanger;FAMILY;SERVICE;x,y,z;axis x,y,z` or
        /// `Fitting;FAMILY;SERVICE;x,y,z`. Creates a part type for each new family name and returns
        /// the ids of the created parts. The last argument is not read by the stand-in.
        /// </summary>
        public static ISet<ElementId> OpenFabricationJob(Document document, string filename, bool option)
        {
            HashSet<ElementId> created = new HashSet<ElementId>();
            foreach (string[] fields in File.ReadAllLines(filename).Where(x => x.Trim().Length > 0).Select(x => x.Trim().Split(';')))
            {
                FabricationPartType type = document.Elements.Values.OfType<FabricationPartType>().FirstOrDefault(x => x.FamilyName == fields[1])
                    ?? document.Add(new FabricationPartType() { FamilyName = fields[1] });
                List<XYZ> points = fields.Skip(3).Select(x => x.Split(',').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray())
                    .Select(c => new XYZ(c[0], c[1], c[2])).ToList();
                created.Add(document.Add(new FabricationPart(fields[0], type.Id, fields[2], points)).Id);
            }
            return created;
        }
    }
}

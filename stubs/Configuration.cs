// Stand-in for the framework's configuration service (BrariVan.Core.Configuration), which is not part
// of this repository. Instead of asking a service, it reads one local XML file: the path in the
// environment variable BRARIVAN_CONFIG, or BrariVan.config beside the program. Only the members
// that the FileStorage component calls.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BrariVan.Framework.Component;

namespace BrariVan.Core.Configuration
{
    public static class ConfigurationFactory
    {
        public const string PathSetting = "BRARIVAN_CONFIG";
        public const string DefaultFileName = "BrariVan.config";

        private static readonly object LoadLock = new object();
        private static XElement _root;

        internal static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(PathSetting);
                return Path.GetFullPath(String.IsNullOrEmpty(path)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultFileName)
                    : path);
            }
        }

        /// <summary>
        /// The root element of the configuration file, read once per process.
        /// </summary>
        internal static XElement Root
        {
            get
            {
                lock (LoadLock)
                {
                    return _root ?? (_root = XDocument.Load(FilePath).Root);
                }
            }
        }

        public static Configuration GetInstance()
        {
            return new Configuration();
        }
    }

    /// <summary>
    /// A client of the configuration service; here it only reports where the configuration is read from.
    /// </summary>
    public class Configuration : IDisposable
    {
        public InstanceInformation GetInstanceInformation()
        {
            return new InstanceInformation("N/A", "Configuration", "File", new Uri(ConfigurationFactory.FilePath).AbsoluteUri,
                Environment.MachineName, "N/A", "N/A", GetType().FullName, ComponentInstanceType.Local.ToString(),
                GetType().Assembly.GetName().Version.ToString());
        }

        public void Dispose()
        { }
    }

    /// <summary>
    /// The configuration of one component: the attributes of its DeploymentSpec element and its
    /// Parameter elements.
    /// </summary>
    public class RampComponentConfiguration
    {
        private readonly ComponentDeploymentSpec _deploymentSpec;
        private readonly ConfigurationSection _configurationSection;

        public RampComponentConfiguration(string componentName)
        {
            XElement component = ConfigurationFactory.Root.Elements("Component")
                .FirstOrDefault(e => (string) e.Attribute("Name") == componentName);
            if (component == null)
            {
                throw new InvalidDataException("No Component named " + componentName + " in " + ConfigurationFactory.FilePath);
            }
            _deploymentSpec = new ComponentDeploymentSpec(component.Element("DeploymentSpec"));
            _configurationSection = new ConfigurationSection(component);
        }

        public ComponentDeploymentSpec DeploymentSpec
        {
            get { return _deploymentSpec; }
        }

        public ConfigurationSection ConfigurationSection
        {
            get { return _configurationSection; }
        }

        /// <summary>
        /// The Framework element, whose parameters name the class of each instance creation strategy.
        /// </summary>
        public static ConfigurationSection GetComponentFrameworkConfigurationSection()
        {
            return new ConfigurationSection(ConfigurationFactory.Root.Element("Framework"));
        }
    }

    /// <summary>
    /// Where and how a component is deployed. Each value is an attribute of the DeploymentSpec element,
    /// read when it is asked for; an absent one is null (0 for the port).
    /// </summary>
    public class ComponentDeploymentSpec
    {
        private readonly XElement _element;

        public ComponentDeploymentSpec(XElement element)
        {
            _element = element ?? new XElement("DeploymentSpec");
        }

        /// <summary>
        /// Local: the component runs in this process; Remote: it is reached over .NET Remoting.
        /// </summary>
        public ComponentInstanceType InstanceType
        {
            get { return (ComponentInstanceType) Enum.Parse(typeof(ComponentInstanceType), Get("InstanceType"), true); }
        }

        public string ImplementationClass
        {
            get { return Get("ImplementationClass"); }
        }

        public InstanceCreationStrategyType InstanceCreationStrategy
        {
            get { return (InstanceCreationStrategyType) Enum.Parse(typeof(InstanceCreationStrategyType), Get("InstanceCreationStrategy"), true); }
        }

        public string InterceptorClass
        {
            get { return Get("InterceptorClass"); }
        }

        public string RemotingHost
        {
            get { return Get("RemotingHost"); }
        }

        public int RemotingPort
        {
            get { return Get("RemotingPort") == null ? 0 : Int32.Parse(Get("RemotingPort")); }
        }

        public string RemotingName
        {
            get { return Get("RemotingName"); }
        }

        public string RemotingChannel
        {
            get { return Get("RemotingChannel"); }
        }

        private string Get(string name)
        {
            return (string) _element.Attribute(name);
        }
    }

    /// <summary>
    /// The Parameter elements of one configuration element, found by their Name attribute.
    /// </summary>
    public class ConfigurationSection
    {
        private readonly XElement _element;

        public ConfigurationSection(XElement element)
        {
            _element = element ?? new XElement("Section");
        }

        /// <summary>
        /// The parameter with that name, or null.
        /// </summary>
        public ConfigurationParameter GetParameter(string name)
        {
            XElement parameter = _element.Elements("Parameter").FirstOrDefault(e => (string) e.Attribute("Name") == name);
            return parameter == null ? null : new ConfigurationParameter(parameter);
        }

        /// <summary>
        /// The Value attribute of the parameter with that name, or null.
        /// </summary>
        public string GetStringParameterValue(string name)
        {
            ConfigurationParameter parameter = GetParameter(name);
            return parameter == null ? null : (string) parameter.GetAttribute("Value");
        }
    }

    public class ConfigurationParameter
    {
        private readonly XElement _element;

        public ConfigurationParameter(XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// The attribute with that name, or null.
        /// </summary>
        public XAttribute GetAttribute(string name)
        {
            return _element.Attribute(name);
        }
    }
}

// Stand-in for the framework's component model (BrariVan.Framework.Component), which is not part of
// this repository: only the members that the FileStorage component calls.
using System;
using System.Collections.Generic;

namespace BrariVan.Framework.Component
{
    public enum ComponentInstanceType
    {
        Local,
        Remote
    }

    /// <summary>
    /// How implementation instances are obtained. The framework configuration section names the
    /// class of each strategy in a parameter called after the member, e.g. "SingletonInstanceCreationStrategy".
    /// </summary>
    public enum InstanceCreationStrategyType
    {
        Singleton,
        AlwaysCreate,
        Private
    }

    public interface IInstanceCreationStrategy
    {
        /// <summary>
        /// Returns an instance of the class with the given assembly-qualified name.
        /// </summary>
        object GetInstance(string className);
    }

    /// <summary>
    /// Creates a new instance on every call.
    /// </summary>
    public class AlwaysCreateInstanceCreationStrategy : IInstanceCreationStrategy
    {
        public object GetInstance(string className)
        {
            return Activator.CreateInstance(Type.GetType(className, true));
        }
    }

    /// <summary>
    /// Creates one instance per class name and hands the same one to every caller in the process.
    /// </summary>
    public class SingletonInstanceCreationStrategy : IInstanceCreationStrategy
    {
        private static readonly Dictionary<string, object> Instances = new Dictionary<string, object>();

        public object GetInstance(string className)
        {
            lock (Instances)
            {
                object instance;
                if (!Instances.TryGetValue(className, out instance))
                {
                    instance = Activator.CreateInstance(Type.GetType(className, true));
                    Instances[className] = instance;
                }
                return instance;
            }
        }
    }

    public interface IServiceImpl
    { }

    public interface IFrameworkComponent
    { }

    public interface IRemoteServer
    { }

    /// <summary>
    /// Describes a running component instance.
    /// </summary>
    [Serializable]
    public class InstanceInformation
    {
        private readonly string _instanceId;
        private readonly string _componentName;
        private readonly string _componentType;
        private readonly string _uri;
        private readonly string _hostName;
        private readonly string _port;
        private readonly string _registrationName;
        private readonly string _implementationClassName;
        private readonly string _instanceType;
        private readonly string _implementationAssemblyVersion;

        public InstanceInformation(string instanceId, string componentName, string componentType, string uri,
            string hostName, string port, string registrationName, string implementationClassName,
            string instanceType, string implementationAssemblyVersion)
        {
            _instanceId = instanceId;
            _componentName = componentName;
            _componentType = componentType;
            _uri = uri;
            _hostName = hostName;
            _port = port;
            _registrationName = registrationName;
            _implementationClassName = implementationClassName;
            _instanceType = instanceType;
            _implementationAssemblyVersion = implementationAssemblyVersion;
        }

        public string Uri { get { return _uri; } }

        public string ImplementationClassName { get { return _implementationClassName; } }

        public string InstanceType { get { return _instanceType; } }

        public string ImplementationAssemblyVersion { get { return _implementationAssemblyVersion; } }

        public override string ToString()
        {
            return String.Format("InstanceId={0} ComponentName={1} ComponentType={2} Uri={3} HostName={4} Port={5} " +
                "RegistrationName={6} ImplementationClassName={7} InstanceType={8} ImplementationAssemblyVersion={9}",
                _instanceId, _componentName, _componentType, _uri, _hostName, _port, _registrationName,
                _implementationClassName, _instanceType, _implementationAssemblyVersion);
        }
    }
}

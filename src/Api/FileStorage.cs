using System;
using System.Collections.Generic;
using BrariVan.Core.Configuration;
using BrariVan.Framework.Component;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.FileStorage
{
    /// <summary>
    /// A file store over named repositories. A repository name is a parameter of the FileStorage
    /// component's configuration whose value is the repository's folder; every path is relative to it.
    /// Get an instance from <see cref="FileStorageFactory"/> and dispose it when done.
    /// </summary>
    public abstract class FileStorage : IDisposable
    {
        public static readonly LoggingCategory ServiceLoggingCategory = new LoggingCategory("FileStorage");

        private static readonly object ConfigurationLock = new object();
        private static RampComponentConfiguration _configurationManager;

        /// <summary>
        /// The FileStorage component's configuration: its deployment spec and its parameters.
        /// </summary>
        public static RampComponentConfiguration ConfigurationManager
        {
            get
            {
                lock (ConfigurationLock)
                {
                    return _configurationManager ?? (_configurationManager = new RampComponentConfiguration("FileStorage"));
                }
            }
        }

        /// <summary>
        /// The FileStorage component's parameters, among them each repository's folder.
        /// </summary>
        protected static ConfigurationSection Configuration
        {
            get { return ConfigurationManager.ConfigurationSection; }
        }

        public abstract FileContent Get(string repositoryName, string path);

        public abstract void Create(FileContent fileContent, string repositoryName, string path);

        public abstract void Delete(string repositoryName, string path);

        public abstract void Delete(string repositoryName, ICollection<string> paths);

        public abstract void Copy(string repositoryName, string sourcePath, string destinationPath);

        public abstract void Copy(string repositoryName, string sourcePath, ICollection<string> destinationPaths);

        public abstract void Rename(string repositoryName, string sourcePath, string destinationName);

        public abstract InstanceInformation GetInstanceInformation();

        public abstract bool IsRunning { get; }

        public abstract AbstractFileStorageObserver Observer { get; set; }

        public abstract string Host { get; set; }

        public abstract int Port { get; set; }

        public abstract void Dispose();

        public abstract void OnInit(object initData);

        public abstract void OnReinit(object initData);

        public abstract void OnRegister();

        public abstract void OnDispose();

        public abstract void OnRelease();
    }
}

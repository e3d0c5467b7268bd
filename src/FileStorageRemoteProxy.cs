using System;
using System.Collections.Generic;
using System.Net.Sockets;
using BrariVan.Core.Credential;
using BrariVan.Framework.Component;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
    #region FileStorageRemoteProxy (remotable file storage service proxy)

    /// <summary>
    /// This class actually contains the instance field data necessary to maintain a file storage service proxy instance state.
    /// This class needs to be registered as a remote object (WellKnownServiceType) with .Net Remoting in order to work.
    /// </summary>
    sealed class FileStorageRemoteProxy : MarshalByRefObject,IFileStorageSecureDelegator, IDisposable
    {
        private static bool _isEnabled = false;
        public static bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
            }
        }

        // Instance fields
        private RemotingHelper _remotingHelper;
        private InstanceInformation _instanceInfo;

        /// <summary>
        /// Our remoting helper: we expect the Remoting Host, Port and Registration Name to be set by the client - or received through configuration via OnRegister.
        /// </summary>
        private RemotingHelper RemotingHelper
        {
            get
            {
                return _remotingHelper ?? (_remotingHelper = new RemotingHelper());
            }
        }

        /// <summary>
        /// Server host (used to by remoting to locate the instance.
        /// </summary>
        public string Host { get { return RemotingHelper.RemotingHost; } set { RemotingHelper.RemotingHost = value; } }

        /// <summary>
        /// Server port (used to by remoting to locate the instance.
        /// </summary>
        public int Port { get { return RemotingHelper.RemotingPort; } set { RemotingHelper.RemotingPort = value; } }

        public FileStorageRemoteProxy()
        {
            if (!IsEnabled)
            {
                throw new SocketException(RemotingHelper.RemotingPort);
            }
        }

        // Return remote instance information
        public InstanceInformation GetInstanceInformation()
        {
            if (_instanceInfo == null)
            {
                InstanceInformation instanceInfo = FileStorageFactory.GetInstanceInformation();
                _instanceInfo = new InstanceInformation("N/A", "FileStorage", "Service", RemotingHelper.GetLocalURI(), Environment.MachineName, RemotingHelper.RemotingPort.ToString(), RemotingHelper.RemotingRegistrationName, instanceInfo.ImplementationClassName, ComponentInstanceType.Remote.ToString(), instanceInfo.ImplementationAssemblyVersion);
            }
            return _instanceInfo;
        }
    
        // Return file storage service status
        public bool IsRunning
        {
            get
            {
                using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
                {
                    return fileStorage.IsRunning;
                }
            }
        }

        /// <summary>
        /// Gets a file content object for the supplied repository name and path.
        /// </summary>
        /// <param name="credentials">Security credentials for the associated user (can be null).</param>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="path">Logical path for entry</param>
        /// <returns>File content</returns>
        public FileContent Get(SecurityCredentials credentials, string repositoryName, string path)
        {
            FileContent fileContent;
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(credentials))
            {
                // Delegate request
                fileContent = fileStorage.Get(repositoryName, path);
            }
            return fileContent;
        }

        /// <summary>
        /// Creates a file content object for the supplied repository name and path.
        /// </summary>
        /// <param name="credentials">Security credentials for the associated user (can be null).</param>
        /// <param name="fileContent">File content</param>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="path">Path</param>
        public void Create(SecurityCredentials credentials, FileContent fileContent, String repositoryName, string path)
        {
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(credentials))
            {
                // Delegate request
                fileStorage.Create(fileContent, repositoryName, path);
            }
        }

        /// <summary>
        /// Deletes content stored at path.
        /// </summary>
        /// <param name="credentials">Security credentials for the associated user (can be null).</param>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="path">Path</param>
        public void Delete(SecurityCredentials credentials, string repositoryName, String path)
        {
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(credentials))
            {
                // Delegate request
                fileStorage.Delete(repositoryName, path);
            }
        }

        /// <summary>
        /// Deletes content stored at and below each of the supplied paths.
        /// </summary>
        /// <param name="credentials">Security credentials for the associated user (can be null).</param>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="paths">Paths</param>
        public void Delete(SecurityCredentials credentials, string repositoryName, ICollection<string> paths)
        {
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(credentials))
            {
                // Delegate request
                fileStorage.Delete(repositoryName, paths);
            }
        }

        /// <summary>
        /// Copies content from sourcePath to destinationPath.
        /// </summary>
        /// <param name="credentials">Security credentials for the associated user (can be null).</param>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="sourcePath">Source path</param>
        /// <param name="destinationPath">Destination path</param>
        public void Copy(SecurityCredentials credentials, string repositoryName, string sourcePath, String destinationPath)
        {
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(credentials))
            {
                // Delegate request
                fileStorage.Copy(repositoryName, sourcePath, destinationPath);
            }
        }

        /// <summary>
        /// Copies content from sourcePath to an array of destinationPaths.
        /// </summary>
        /// <param name="credentials">Security credentials for the associated user (can be null).</param>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="sourcePath">Source path</param>
        /// <param name="destinationPaths">Destination paths</param>
        public void Copy(SecurityCredentials credentials, string repositoryName, string sourcePath, ICollection<string> destinationPaths)
        {
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(credentials))
            {
                // Delegate request
                fileStorage.Copy(repositoryName, sourcePath, destinationPaths);
            }
        }

        /// <summary>
        /// Renames content stored at sourcePath to destinationName.
        /// </summary>
        /// <param name="credentials">Security credentials for the associated user (can be null).</param>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="sourcePath">Source path</param>
        /// <param name="destinationName">DestinationPath</param>
        public void Rename(SecurityCredentials credentials, string repositoryName, string sourcePath, string destinationName)
        {
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(credentials))
            {
                // Delegate request
                fileStorage.Rename(repositoryName, sourcePath, destinationName);
            }
        }

        // Dispose
        public void Dispose()
        {
            OnDispose();
        }

        #region Life-Cycle methods

        // Initialize our server instance
        public void OnInit(Object initData)
        {
            // No intialization needs to happen here - initialization is made when this component is embedded in FileStorageServer.
        }
    
        // Reinitialize with new data object.
        public void OnReinit(Object initData)
        {
            // No re-intialization needs to happen here: this call is propagated from FileStorageServer.
        }

        // Register wrapper with remoting system
        public void OnRegister()
        {
            // Registration needs to occur external as well: we don't need to do it here.
        }

        // Dispose wrapper
        public void OnDispose()
        {
    		_instanceInfo = null;
            _remotingHelper = null;
        }

        // Unregister wrapper with remoting system
        public void OnRelease()
        {
            // Nothing to release in this implementation
        }

        #endregion
    }
    #endregion
}

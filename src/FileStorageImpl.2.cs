using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Core.FileStorage;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
    #region FileStorageRemote (local proxy for the remote server)

    public sealed class FileStorageRemote : FileStorage
    {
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

        private static LoggingMarker TimingMarker = new LoggingMarker("Remote");

        // Instance field data follows
        private bool _disposed = false;
        private SecurityCredentials _credentials;

        private FileStorageInterceptor _interceptor;
        private RemotingHelper _remotingHelper;
        private AbstractFileStorageObserver _observer;
        private FileStorageRemoteProxy _serviceRemoteProxy;

        private static object ObjectLock = new Object();
        private static bool _logOnDisposeError = true;
        private static bool _logOnReleaseError = true;

    #region Constructor / Destructor

        public FileStorageRemote()
        {
        }

        ~FileStorageRemote()
        {
            Dispose(false);
        }

    #endregion

        // Under Mono a refused tcp connection arrives as a RemotingException, an http one as a
        // WebException around the SocketException.
        private static bool IsUnreachable(Exception ex)
        {
            return ex is SocketException || ex is RemotingException || ex.InnerException is SocketException;
        }

    #region IRemoteComponent implementation

        public override InstanceInformation GetInstanceInformation()
        {
            return _interceptor.GetInstanceInformation();
        }

        public override bool IsRunning
        {
            get
            {
                return _interceptor.IsRunning;
            }
        }

    #endregion

    #region IFileStorage implementation

        #region Get method

        /// <summary>
        /// Gets a FileContent object for the supplied repository name and path.
        /// </summary>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="path">Path for path element</param>
        /// <returns>File content</returns>
        public override FileContent Get(string repositoryName, string path)
        {
            FileContent mc = null;
            try
            {
                // Initiate client-side timing
                Stopwatch stopWatch = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && stopWatch == null)
                {
                    stopWatch = new Stopwatch();
                }

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PreGet(repositoryName, path);
                }

               	// Pass the call down to the file storage service
                mc = _interceptor.Get(repositoryName, path);

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PostGet(repositoryName, path);
                }
                if (stopWatch != null)
                {
                    stopWatch.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, stopWatch);
                    Log.TraceOut(ServiceLoggingCategory, stopWatch);
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex) when (IsUnreachable(ex))
            {
                // We could not connect to the remote service > issue an exception
                string message = "Could not contact FileStorage Service at " + RemotingHelper.GetRemoteURI();
                throw new FileStorageException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }
            return mc;
        }

        #endregion

        #region Create method

        /// <summary>
        /// Creates a file in the repository based on the supplied path.
        /// </summary>
        /// <param name="fileContent">File content</param>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="path">Path</param>
        public override void Create(FileContent fileContent, string repositoryName, string path)
        {
            try
            {
                // Initiate client-side timing
                Stopwatch stopWatch = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && stopWatch == null)
                {
                    stopWatch = new Stopwatch();
                }

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PreCreate(fileContent, repositoryName, path);
                }

               	// Pass the call down to the file storage service
                _interceptor.Create(fileContent, repositoryName, path);

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PostCreate(fileContent, repositoryName, path);
                }
                if (stopWatch != null)
                {
                    stopWatch.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, stopWatch);
                    Log.TraceOut(ServiceLoggingCategory, stopWatch);
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex) when (IsUnreachable(ex))
            {
                // We could not connect to the remote service -> issue an exception
                string message = "Could not contact FileStorage Service at " + RemotingHelper.GetRemoteURI();
                throw new FileStorageException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }
        }

        #endregion

        #region Delete methods

        /// <summary>
        /// Deletes content stored at path.
        /// </summary>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="path">Path</param>
        public override void Delete(string repositoryName, string path)
        {
            try
            {
                // Initiate client-side timing
                Stopwatch stopWatch = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && stopWatch == null)
                {
                    stopWatch = new Stopwatch();
                }

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PreDelete(repositoryName, path);
                }

               	// Pass the call down to the file storage service
                _interceptor.Delete(repositoryName, path);

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PostDelete(repositoryName, path);
                }
                if (stopWatch != null)
                {
                    stopWatch.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, stopWatch);
                    Log.TraceOut(ServiceLoggingCategory, stopWatch);
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex) when (IsUnreachable(ex))
            {
                // We could not connect to the remote service -> issue an exception
                string message = "Could not contact FileStorage Service at " + RemotingHelper.GetRemoteURI();
                throw new FileStorageException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }
        }

        /// <summary>
        /// Deletes content stored at and below each of the supplied paths.
        /// </summary>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="paths">Paths</param>
        public override void Delete(string repositoryName, ICollection<string> paths)
        {
            try
            {
                // Initiate client-side timing
                Stopwatch stopWatch = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && stopWatch == null)
                {
                    stopWatch = new Stopwatch();
                }

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PreDelete(repositoryName, paths);
                }

               	// Pass the call down to the file storage service
                _interceptor.Delete(repositoryName, paths);

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PostDelete(repositoryName, paths);
                }
                if (stopWatch != null)
                {
                    stopWatch.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, stopWatch);
                    Log.TraceOut(ServiceLoggingCategory, stopWatch);
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex) when (IsUnreachable(ex))
            {
                // We could not connect to the remote service -> issue an exception
                string message = "Could not contact FileStorage Service at " + RemotingHelper.GetRemoteURI();
                throw new FileStorageException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }
        }

        #endregion

        #region Copy methods

        /// <summary>
        /// Copies content from sourcePath to destinationPath.
        /// </summary>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="sourcePath">Source path</param>
        /// <param name="destinationPath">Destination path</param>
        public override void Copy(string repositoryName, string sourcePath, string destinationPath)
        {
            try
            {
                // Initiate client-side timing
                Stopwatch stopWatch = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && stopWatch == null)
                {
                    stopWatch = new Stopwatch();
                }

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PreCopy(repositoryName, sourcePath, destinationPath);
                }

               	// Pass the call down to the file storage service
                _interceptor.Copy(repositoryName, sourcePath, destinationPath);

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PostCopy(repositoryName, sourcePath, destinationPath);
                }
                if (stopWatch != null)
                {
                    stopWatch.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, stopWatch);
                    Log.TraceOut(ServiceLoggingCategory, stopWatch);
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex) when (IsUnreachable(ex))
            {
                // We could not connect to the remote service -> issue an exception
                string message = "Could not contact FileStorage Service at " + RemotingHelper.GetRemoteURI();
                throw new FileStorageException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }
        }

        /// <summary>
        /// Copies content from sourcePath to an array of destinationPaths.
        /// </summary>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="sourcePath">Source path</param>
        /// <param name="destinationPaths">Destination paths</param>
        public override void Copy(string repositoryName, string sourcePath, ICollection<string> destinationPaths)
        {
            try
            {
                // Initiate client-side timing
                Stopwatch stopWatch = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && stopWatch == null)
                {
                    stopWatch = new Stopwatch();
                }

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PreCopy(repositoryName, sourcePath, destinationPaths);
                }

               	// Pass the call down to the file storage service
                _interceptor.Copy(repositoryName, sourcePath, destinationPaths);

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PostCopy(repositoryName, sourcePath, destinationPaths);
                }
                if (stopWatch != null)
                {
                    stopWatch.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, stopWatch);
                    Log.TraceOut(ServiceLoggingCategory, stopWatch);
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex) when (IsUnreachable(ex))
            {
                // We could not connect to the remote service -> issue an exception
                string message = "Could not contact FileStorage Service at " + RemotingHelper.GetRemoteURI();
                throw new FileStorageException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }
        }

        /// <summary>
        /// Renames content stored at sourcePath to destinationName.
        /// </summary>
        /// <param name="repositoryName">Repository name</param>
        /// <param name="sourcePath">Source path</param>
        /// <param name="destinationName">DestinationPath</param>
        public override void Rename(string repositoryName, string sourcePath, string destinationName)
        {
            try
            {
                // Initiate client-side timing
                Stopwatch stopWatch = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory) && stopWatch == null)
                {
                    stopWatch = new Stopwatch();
                }

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PreRename(repositoryName, sourcePath, destinationName);
                }

               	// Pass the call down to the file storage service
                _interceptor.Rename(repositoryName, sourcePath, destinationName);

                // Invoke observer
                if (Observer != null)
                {
                    Observer.PostRename(repositoryName, sourcePath, destinationName);
                }
                if (stopWatch != null)
                {
                    stopWatch.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, stopWatch);
                    Log.TraceOut(ServiceLoggingCategory, stopWatch);
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex) when (IsUnreachable(ex))
            {
                // We could not connect to the remote service -> issue an exception
                string message = "Could not contact FileStorage Service at " + RemotingHelper.GetRemoteURI();
                throw new FileStorageException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }
        }

        #endregion

    #endregion

    #region IDataRepositoryComponent (static) implementation

        public override AbstractFileStorageObserver Observer
        {
            get
            {
                return _observer;
            }
            set
            {
                _observer = value;
            }
        }

        public override string Host
        {
            get
            {
                return RemotingHelper.RemotingHost;
            }
            set
            {
                RemotingHelper.RemotingHost = value;
            }
        }

        public override int Port
        {
            get
            {
                return RemotingHelper.RemotingPort;
            }
            set
            {
                RemotingHelper.RemotingPort = value;
            }
        }


        #region Disposing methods

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // If disposeManagedResources == true > dispose all resources
        // If disposeManagedResources = false > dispose only unmanaged resources
        private void Dispose(bool disposeManagedResources)
        {
            // Process only if we are not disposed
            if (!_disposed)
            {
                // If disposing equals true, dispose all managed and unmanaged resources
                if (disposeManagedResources)
                {
                    // Dispose our remoting helper
                    if (_remotingHelper != null)
                    {
                        _remotingHelper.Dispose();
                        _remotingHelper = null;
                    }
                }

                // Dispose component
                OnDispose();

                // Our object is now fully disposed
                _disposed = true;
            }
        }

    #endregion

        #region Lifecycle methods

        /// <summary>
        /// Initializes the component with the supplied initialization data object.
        /// </summary>
        /// <param name="initData">Initialization data</param>
        public override void OnInit(Object initData)
        {
            try
            {
                _credentials = (SecurityCredentials) initData;
                OnRegister();
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }
        }

        /// <summary>
        /// Reinitializes the component with the supplied data.
        /// </summary>
        /// <param name="initData">Initialization data</param>
        public override void OnReinit(Object initData)
        {
            // Let the service handle this by calling its own OnReinit method
            if (_interceptor != null)
            {
                Log.Debug("Requesting component reinitialization...");
                _interceptor.OnReinit(initData);
            }
        }

        /// <summary>
        /// Registers this component. If no RemotingChannel object was injected > get remoting information from configuration.
        /// Then create a new RemotingChannel object and register it locally with the .Net Remoting subsystem.
        /// </summary>
        public override void OnRegister()
        {
            try
            {
                Log.Debug("Registering with remoting channel {0}", RemotingHelper.GetRemoteURI());

                // Get a new interceptor instance and initialize it: this will also register it w/ .Net Remoting
                InitializeInterceptorInstance();
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex, ErrorCode.ComponentInitializationError, "FileStorageRemote");
            }
        }
    
        // Instantiate a new file storage service interceptor instance and wire up all required dependencies
        private void InitializeInterceptorInstance()
        {
            // Initialize remote proxy object: this will also put the server object into remoting mode
            FileStorageRemoteProxy fileStorageRemoteProxy = GetServiceRemoteProxy();

            // Instantiate file storage interceptor
            _interceptor = InterceptorHelper.GetInterceptorInstance();
            _interceptor.OnInit(_credentials);

            // Inject our secure delegator
            _interceptor.SecureDelegator = fileStorageRemoteProxy;
        }
    
        /// <summary>
        /// Gets remote server wrapper instance. This method is synchronized
        /// </summary>
        /// <returns>Remote server wrapper</returns>
        private FileStorageRemoteProxy GetServiceRemoteProxy()
        {
            if (_serviceRemoteProxy == null)
            {
                lock (ObjectLock)
                {
                    if (_serviceRemoteProxy == null)
                    {
                        // We got to grab a reference to the proxy object by asking .Net Remoting for it
                        try
                        {
                            String uri = RemotingHelper.GetRemoteURI();
                            _serviceRemoteProxy = (FileStorageRemoteProxy) Activator.GetObject(typeof (FileStorageRemoteProxy), uri);
                        }
                        catch
                        {
                            CleanUp();
                            throw;
                        }
                    }
                }
            }
            return _serviceRemoteProxy;
        }

        /// <summary>
        /// Disposes the component.
        /// </summary>
        public override void OnDispose()
        {
    		try
		    {
                lock (ObjectLock)
                {
                    OnRelease();

    			    if(_interceptor != null)
    			    {
    				    _interceptor.OnDispose();
    			    }

    			    _logOnDisposeError = true;
		        }
    		}
		    catch(Exception ex)
    		{
                // Ignore it, but don't log it every time > this tends to flood the logs.
		        if (_logOnDisposeError)
		        {
                    Log.Warn(ServiceLoggingCategory, "Problems disposing Remote Wrapper. Details: " + ex.Message);
                    _logOnDisposeError = false;
		        }
    		}
		    finally
		    {
    			_interceptor = null;
			    Observer = null;
		    }
        }

        // Focibly cleanup
        private void CleanUp()
        {
            lock (ObjectLock)
            {
                _serviceRemoteProxy = null;
            }
        }

        /// <summary>
        /// Releases remote component (unregisters with .Net Remoting).
        /// </summary>
        public override void OnRelease()
        {
            try
            {
                lock (ObjectLock)
                {
                    // We need to forcibly clean up in case the server process was shutdown
                    // and we are still holding on to an invalid remote serviceRemoteProxy object
                    CleanUp();

                    _logOnReleaseError = true;
                }
            }
            catch (Exception ex)
            {
                // Ignore it, but don't log it every time > this tends to flood the logs.
                if (_logOnReleaseError)
                {
                    Log.Warn(ServiceLoggingCategory, "Could not unregister from remoting channel. Details: " + ex.Message);
                    _logOnReleaseError = false;
                }
            }
        }
    
        #endregion

    #endregion
    }

    #endregion

    #region FileStorageServer (remote service)

    public sealed class FileStorageServer : IRemoteServer
    {
        // References to the running thread (that created the remoting channel) - used to shut down the service.
        private Thread _runningThread;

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

        public void Reinitialize(Object initData)
        {
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
            {
                fileStorage.OnReinit(initData);
            }
        }

        // Enable/disable service host
        public bool EnableServerMode
        {
            get
            {
                return _enableServerMode;
            }
            set
            {
                _enableServerMode = value;
            }
        }
    
        // Indicate if service host is running
        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
            private set
            {
                _isRunning = value;
            }
        }
    
        // Name of remote service
        public String ServiceName
        {
            get
            {
                return "FileStorage";
            }
        }
    
        /// <summary>
        /// Returns information about the proxied implementation instance.
        /// </summary>
        public InstanceInformation GetInstanceInformation()
        {
            return FileStorageFactory.GetInstanceInformation();
        }
    
        public String ImplementationAssemblyName
        {
            get
            {
                return "BrariVan.Core.FileStorage.FileStorageImpl.dll";
            }
        }
    
        // Instance field data follows
        private System.Runtime.Remoting.Channels.IChannel _remotingChannel;

        private bool _enableServerMode = false;
        private bool _isRunning = false;
        private RemotingHelper _remotingHelper;
     
        // Starts the remote file storage service
        public void Start()
        {
            // defaults
            int port = 0;
            String name = "N/A";
            String uri = "N/A";

            // Get reference to current (executing) thread (that will create the remoting channel) so we can later stop the service.
            _runningThread = Thread.CurrentThread;

            try
            {
                // try and load remoting settings and if we fail we can't continue
                uri = RemotingHelper.GetRemoteURI();
                name = RemotingHelper.RemotingRegistrationName;
                port = RemotingHelper.RemotingPort;

                if (port <= 0)
                {
                    throw new FileStorageException(ErrorCode.InvalidConfigurationValue, "Port Number = " + port);
                }

                // Log service startup
                String message = String.Format("*** Starting {0} Service with URI = {1}", ServiceName, uri);
                ConfigurationLog.Info(message);

                // Log configuration service information
                using (Configuration.Configuration configuration = ConfigurationFactory.GetInstance())
                {
                    string configurationURI = configuration.GetInstanceInformation().Uri;
                    Log.InfoForce(FileStorage.ServiceLoggingCategory, String.Format("{0} accessing Configuration Service at {1}", message, configurationURI));
                }

                // Enable FileStorageRemoteProxy to become a remoting object
                FileStorageRemoteProxy.IsEnabled = true;
            
                // Register FileStorageRemoteProxy as a remote object
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(FileStorageRemoteProxy), name, WellKnownObjectMode.SingleCall);

                // Create remoting channel and save off reference to it
                _remotingChannel = RemotingHelper.RemotingServerChannel;

                // Get singleton of underlying implementation
                using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
                {
                    // Register it with .Net Remoting
                    fileStorage.OnRegister();
                }

                // Log service start - successful
                message = String.Format("*** Successfully started {0} Service", ServiceName);
                ConfigurationLog.Info(message);

                // Set running flag
                IsRunning = true;

                // Wait for thread to finish: this will keep our remoting service running.
                if (EnableServerMode)
                {
                    _runningThread.Join();
                }
            }
            catch (ThreadAbortException)
            {
                IsRunning = false;
                _runningThread = null;

                // Tear down remoting
                RemotingHelper.RemotingServerChannel = null;

                // Inform user
                ConfigurationLog.Info("*** WARNING! Exiting FileStorage server loop!");
            }
            catch (Exception ex)
            {
                IsRunning = false;

                // Tear down remoting
                RemotingHelper.RemotingServerChannel = null;

                // Log problem
                String message = String.Format("Could not start {0} Service with URI = {1}", ServiceName, uri);
                ConfigurationLog.Error(ex, message);

                // on failure we regrettably exit .. which will cause a retry at the windows level (maybe)
                Environment.Exit(-1);
            }
        }

        public void Stop() 
        {
            IsRunning = false;

            try
            {
                using (FileStorage fileStorage = FileStorageFactory.GetInstance(null))
                {
                    fileStorage.OnRelease();
                }

                FileStorageRemoteProxy.IsEnabled = false;
            }
            catch
            {
            }

            // Log server stop
            string message = "*** Stopped " + ServiceName + " Service.";
            ConfigurationLog.Info(message);
            Log.InfoForce(FileStorage.ServiceLoggingCategory, message);

            // Close the remoting channel
            RemotingHelper.RemotingServerChannel = null;

            // Abort running thread to get out of the JoinThread() method above
            if (_runningThread != null && _runningThread.IsAlive)
            {
                _runningThread.Abort();
                _runningThread = null;
            }
        }
    }

    #endregion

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
            FileContent mc;
            using (FileStorage fileStorage = FileStorageFactory.GetInstance(credentials))
            {
                // Delegate request
                mc = fileStorage.Get(repositoryName, path);
            }
            return mc;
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

    #region InterceptorHelper static utility class

    /// <summary>
    /// This static template class handles dynamic loading of the file storage service interceptor class specified in the configuration.
    /// </summary>
    internal static class InterceptorHelper
    {
        private static Object _interceptorCreationLock = new Object();

        // Cache interceptor reflection object for efficiency.
        private static Type _interceptorClassReflectedType;
        private static bool _interceptorClassInitialized;

        /// <summary>
        /// Gets a new instance of a file storage service interceptor instance. This method is synchronized.
        /// </summary>
        /// <returns>A fully initialized (excluding injected interface references and restart-related object data) file storage service interceptor instance, ready for use.</returns>
        public static FileStorageInterceptor GetInterceptorInstance()
        {
            FileStorageInterceptor fileStorageInterceptor = null;

            // Synchronized guard for caching interceptor class type
            if (_interceptorClassInitialized == false)
            {
                lock (_interceptorCreationLock)
                {
                    if (_interceptorClassInitialized == false)
                    {
                        // Dynamically load implementation class
                        try
                        {
                            // Retrieve interceptor class name from configuration.
                            String interceptorClass = null;
                            interceptorClass = FileStorage.ConfigurationManager.DeploymentSpec.InterceptorClass;

                            // If specified in configuration, try to locate it.
                            if (ValueUtility.IsNotEmptyOrNullString(interceptorClass))
                            {
                                // Try to retrieve type by our name
                                _interceptorClassReflectedType = Type.GetType(interceptorClass);

                                // Issue error if not there.
                                if (_interceptorClassReflectedType == null)
                                {
                                    throw new FileStorageException(ErrorCode.ComponentInitializationError, "Service Interceptor type: " + interceptorClass);
                                }
                            }
                        }
                        catch (BaseException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any exceptions at this point are system errors.
                            throw new FileStorageException(ex, ErrorCode.ComponentInitializationError, "Service Interceptor");
                        }

                        _interceptorClassInitialized = true;
                    }
                }
            }

            // If we were able to fetch the configured interceptor type, instantiate it
            if (_interceptorClassReflectedType != null)
            {
                fileStorageInterceptor = (FileStorageInterceptor)Activator.CreateInstance(_interceptorClassReflectedType);
            }
            else
            {
                // return the default one
                fileStorageInterceptor = new FileStorageInterceptor();
            }

            // We should now have a valid file storage interceptor instance: initialize only static (non restart-related) fields and return.
            return fileStorageInterceptor;
        }
    }

    #endregion
}

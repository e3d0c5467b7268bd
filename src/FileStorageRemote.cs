using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Remoting;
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
            FileContent fileContent = null;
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
                fileContent = _interceptor.Get(repositoryName, path);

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
            return fileContent;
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
}

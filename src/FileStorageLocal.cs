using BrariVan.Core.FileStorage;
using System.Collections.Generic;
using System;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
    /// <summary>
    /// Class <c>FileStorageLocal</c> provides client side access to the
    /// file storage manager service. It supports in-process instance.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    public sealed class FileStorageLocal : FileStorage
    {
        /// <summary>
        /// One lock shared by all instances. It guards the static strategy state as well as
        /// interceptor register, dispose and release calls.
        /// </summary>
        private static object ObjectLock = new object( );
        private static string ImplementationClassName;
        private InstanceInformation InstanceInfo;
        private static IInstanceCreationStrategy CreationStrategy;
        private static InstanceCreationStrategyType CreationStrategyType;
        private static bool IsCreationStrategyInitialized;

        /// <summary>
        /// These flags are static, so one logged failure silences the warning for every instance
        /// until some dispose or release succeeds and resets it.
        /// </summary>
        private static bool _logOnDisposeError = true;
        private static bool _logOnReleaseError = true;

        private bool _disposed;

        private SecurityCredentials _credentials;

        private FileStorageInterceptor _interceptor;

        private RemotingHelper _remotingHelper;

        private AbstractFileStorageObserver _observer;
        private RemotingHelper RemotingHelper
        {
            get
            {
                // Created lazily and not thread-safe. Two threads reading Port at once may each
                // create a helper, and only the last one is kept.
                if (_remotingHelper == null)
                {
                    _remotingHelper = new RemotingHelper();
                }

                return _remotingHelper;
            }
        }

        private string _implementationAssemblyVersion;

        /// <summary>
        /// Store the Observer for this local wrapper
        /// </summary>
        public override AbstractFileStorageObserver Observer
        {
            get { return _observer; }
            set { _observer = value; }
        }

        /// <summary>
        /// Read-Write Property <c>Host</c> this is ignored as it is not required
        /// by the FileStorageLocal.
        /// </summary>
        public override string Host
        {
            get
            {
                // Always reports the local machine, because any value assigned through the setter
                // is discarded.
                return Environment.MachineName;
            }
            set
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Read-Write Property <c>Port</c> sets/retrieves the 
        /// port where the service instance is hosted.
        /// </summary>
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

        /// <summary>
        /// Method <c>GetInstanceInformation</c> is provided to avail information 
        /// about the given service component instance.
        /// General <c>Component</c> will not have this information. Client componenents (Local Wrapper) 
        /// has to provide this information
        /// </summary>
        /// <returns>The <c>InstanceInformation</c> instance containing 
        /// details about service component instance</returns>
        public override InstanceInformation GetInstanceInformation()
        {
            // Cached per instance, and made again while the implementation class name is not yet known.
            if (InstanceInfo == null || InstanceInfo.ImplementationClassName == null)
            {
                // Create the instance information object
                InstanceInfo = new InstanceInformation("N/A", "FileStorage",
                            "Service", RemotingHelper.GetLocalURI(), Environment.MachineName,
                            RemotingHelper.RemotingPort.ToString(), RemotingHelper.RemotingRegistrationName,
                            ImplementationClassName,
                            ComponentInstanceType.Local.ToString(), ImplementationAssemblyVersion);
            }

            return InstanceInfo;
        }

        private string ImplementationAssemblyVersion
        {
            get
            {
                if (_implementationAssemblyVersion == null)
                {
                    _implementationAssemblyVersion = SystemUtility.GetAssemblyVersionAsString(this);
                }

                return _implementationAssemblyVersion;
            }
        }

        /// <summary>
        /// Read-Only Property <c>IsRunning</c> returns the
        /// current state (Running/Not Running) of this component.
        /// </summary>
        public override bool IsRunning
        {
            get
            {
                // An in-process wrapper has no separate service to be down, so it always reports
                // running.
                return true;
            }
        }

        /// <summary>
        /// Constructor <c>FileStorageLocal</c> object.
        /// </summary>
        public FileStorageLocal()
        {
        }

        ~FileStorageLocal()
        {
            Dispose(false);
        }

        #region File Storage interface implementation

        /// <summary>
        /// Method <c>Get</c> gets a file content from file storage
        /// by passing in repository and path.
        /// </summary>
        /// <param name="repositoryName"> - the logical name of repository</param>
        /// <param name="path"> - full path of the file</param>
        /// <returns>FileContent containing binary stream of the file and its metadata</returns>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        public override FileContent Get(string repositoryName, string path)
        {
            FileContent result;

            // Shape shared by every storage call: observer pre-hook, the interceptor call, then
            // the post-hook. If the pre-hook throws, the storage action never runs. If the action
            // throws, the post-hook and trace-out are skipped.
            try
            {
                //Log a trace message to say we are in the method
                Stopwatch stopwatch = Log.TraceIn(FileStorage.ServiceLoggingCategory);

                /// Perform the Observer Pre action
                if (Observer != null)
                {
                    // Observer is read again for the post-hook, so an observer set or cleared
                    // during the call changes which hooks run.
                    Observer.PreGet(repositoryName, path);
                }

                /// Invoke the Get Method on the custom component
                result = _interceptor.Get(repositoryName, path);

                /// Perform the Observer Post action
                if (Observer != null)
                {
                    Observer.PostGet(repositoryName, path);
                }

                //Log a trace out message to say we have finished
                Log.TraceOut(FileStorage.ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FileStorageException(ex);
            }

            return result;
        }

        /// <summary>
        /// Method <c>Create</c> creates a file content in the file storage
        /// by passing in repository, path, file content into the method.
        /// </summary>
        /// <param name="fileContent"> - the FileContent containing binary stream of the file and metadata</param>
        /// <param name="repositoryName"> - the logical name of repository</param>
        /// <param name="path"> - full path of the file</param>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        public override void Create(FileContent fileContent, string repositoryName, string path)
        {
            try
            {
                //Log a trace message to say we are in the method
                Stopwatch stopwatch = Log.TraceIn(FileStorage.ServiceLoggingCategory);

                /// Perform the Observer Pre action
                if (Observer != null)
                {
                    Observer.PreCreate(fileContent, repositoryName, path);
                }

                /// Invoke the Create Method on the custom component
                _interceptor.Create(fileContent, repositoryName, path);

                /// Perform the Observer Post action
                if (Observer != null)
                {
                    Observer.PostCreate(fileContent, repositoryName, path);
                }

                //Log a trace out message to say we have finished
                Log.TraceOut(FileStorage.ServiceLoggingCategory, stopwatch);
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
        /// Method <c>Delete</c> deletes a file from the file storage
        /// by passing in repository and path.
        /// </summary>
        /// <param name="repositoryName"> - the logical name of repository</param>
        /// <param name="path"> - full path of the file</param>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        public override void Delete(string repositoryName, string path)
        {
            try
            {
                //Log a trace message to say we are in the method
                Stopwatch stopwatch = Log.TraceIn(FileStorage.ServiceLoggingCategory);

                /// Perform the Observer Pre action
                if (Observer != null)
                {
                    Observer.PreDelete(repositoryName, path);
                }

                /// Invoke the Delete Method on the custom component
                _interceptor.Delete(repositoryName, path);

                /// Perform the Observer Post action
                if (Observer != null)
                {
                    Observer.PostDelete(repositoryName, path);
                }

                //Log a trace out message to say we have finished
                Log.TraceOut(FileStorage.ServiceLoggingCategory, stopwatch);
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
        /// Method <c>Delete</c> deletes a file from the file storage
        /// by passing in repository and a list of paths.
        /// </summary>
        /// <param name="repositoryName"> - the logical name of repository</param>
        /// <param name="paths"> - list of full paths of the file</param>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        public override void Delete(string repositoryName, ICollection<string> paths)
        {
            try
            {
                //Log a trace message to say we are in the method
                Stopwatch stopwatch = Log.TraceIn(FileStorage.ServiceLoggingCategory);

                /// Perform the Observer Pre action
                if (Observer != null)
                {
                    Observer.PreDelete(repositoryName, paths);
                }

                /// Invoke the Delete Method on the custom component
                _interceptor.Delete(repositoryName, paths);

                /// Perform the Observer Post action
                if (Observer != null)
                {
                    Observer.PostDelete(repositoryName, paths);
                }

                //Log a trace out message to say we have finished
                Log.TraceOut(FileStorage.ServiceLoggingCategory, stopwatch);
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
        /// Method <c>Copy</c> copies a file from source path to destination path in your file storage
        /// by passing in repository, source path, and destination path.
        /// </summary>
        /// <param name="repositoryName"> - the logical name of repository</param>
        /// <param name="sourcePath"> - source full path of the file</param>
        /// <param name="destinationPath"> - destination full path of the file</param>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        public override void Copy(string repositoryName, string sourcePath, string destinationPath)
        {
            try
            {
                //Log a trace message to say we are in the method
                Stopwatch stopwatch = Log.TraceIn(FileStorage.ServiceLoggingCategory);

                /// Perform the Observer Pre action
                if (Observer != null)
                {
                    Observer.PreCopy(repositoryName, sourcePath, destinationPath);
                }

                /// Invoke the Copy Method on the custom component
                _interceptor.Copy(repositoryName, sourcePath, destinationPath);

                /// Perform the Observer Post action
                if (Observer != null)
                {
                    Observer.PostCopy(repositoryName, sourcePath, destinationPath);
                }

                //Log a trace out message to say we have finished
                Log.TraceOut(FileStorage.ServiceLoggingCategory, stopwatch);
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
        /// Method <c>Copy</c> copies a file from source path to destination paths in your file storage
        /// by passing in repository, source path, and a list of destination paths.
        /// </summary>
        /// <param name="repositoryName"> - the logical name of repository</param>
        /// <param name="sourcePath"> - source full path of the file</param>
        /// <param name="destinationPaths"> - list of destination full paths of the file</param>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        public override void Copy(string repositoryName, string sourcePath,
            ICollection<string> destinationPaths)
        {
            try
            {
                //Log a trace message to say we are in the method
                Stopwatch stopwatch = Log.TraceIn(FileStorage.ServiceLoggingCategory);

                /// Perform the Observer Pre action
                if (Observer != null)
                {
                    Observer.PreCopy(repositoryName, sourcePath, destinationPaths);
                }

                /// Invoke the Copy Method on the custom component
                _interceptor.Copy(repositoryName, sourcePath, destinationPaths);

                /// Perform the Observer Post action
                if (Observer != null)
                {
                    Observer.PostCopy(repositoryName, sourcePath, destinationPaths);
                }
                //Log a trace out message to say we have finished
                Log.TraceOut(FileStorage.ServiceLoggingCategory, stopwatch);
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
        /// Method <c>Rename</c> renames a file from source path to destination full path in your file storage
        /// by passing in repository, source path, and destination full path.
        /// </summary>
        /// <param name="repositoryName"> - the logical name of repository</param>
        /// <param name="sourcePath"> - source full path of the file</param>
        /// <param name="destinationName"> - destination full path of the file</param>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        public override void Rename(string repositoryName, string sourcePath, string destinationName)
        {
            try
            {
                //Log a trace message to say we are in the method
                Stopwatch stopwatch = Log.TraceIn(FileStorage.ServiceLoggingCategory);

                /// Perform the Observer Pre action
                if (Observer != null)
                {
                    Observer.PreRename(repositoryName, sourcePath, destinationName);
                }

                /// Invoke the Rename Method on the custom component
                _interceptor.Rename(repositoryName, sourcePath, destinationName);

                /// Perform the Observer Post action
                if (Observer != null)
                {
                    Observer.PostRename(repositoryName, sourcePath, destinationName);
                }

                //Log a trace out message to say we have finished
                Log.TraceOut(FileStorage.ServiceLoggingCategory, stopwatch);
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
        #endregion

        /// <summary>
        /// Method <c>Dispose</c> Disposes the <c>FileStorageLocal</c> instance.
        /// </summary>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        public override void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize( this );
        }

        /// <summary>
        /// De-allocates resources being held by the resources provider.
        /// </summary>
        /// <param name="disposeManagedResources">Indicates if dispose is initiated
        /// by client or internally. Use this to differentiate between managed and unmanaged
        /// resource clean up.</param>
        /// <exception cref="FileStorageException">FileStorageException</exception>
        private void Dispose(bool disposeManagedResources)
        {
            // Guards against running cleanup twice, for example an explicit Dispose followed by a
            // finalizer that was not suppressed.
            if ( ! _disposed)
            {
                // The remoting helper is disposed only on an explicit Dispose. In the finalizer
                // path other managed objects may already be finalized.
                if (disposeManagedResources && _remotingHelper != null)
                {
                    _remotingHelper.Dispose();
                    _remotingHelper = null;
                }

                // OnDispose runs in both paths, including from the finalizer thread, and it takes
                // the shared static lock there.
                OnDispose();

                _disposed = true;
            }
        }

        /// <summary>
        /// This method initializes an instance of the Local Wrapper
        /// </summary>
        /// <param name="initData">data required by the implementation to initialize itself
        /// </param>
        public override void OnInit(object initData)
        {
            /// Get the security credentials
            _credentials = (SecurityCredentials) initData;

            try
            {
                // Sets up the implementation and configures the security wrapper
                InitializeInterceptorInstance();
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Append the implementation name to the error message
                throw new FileStorageException(ex, ErrorCode.ComponentInitializationError,
                    "FileStorageLocal");
            }
        }

        public override void OnReinit(object initData)
        {
            // Reinitialization only reaches the shared singleton. Under other strategies each
            // wrapper's implementation is left as it is.
            if (IsCreationStrategyInitialized && (CreationStrategy is SingletonInstanceCreationStrategy))
            {
                lock (ObjectLock)
                {
                    var fileStorageImpl = (FileStorageImpl) CreationStrategy.GetInstance(ImplementationClassName);
                    fileStorageImpl.OnReinit(initData);
                }
            }
        }

        private void InitializeInterceptorInstance()
        {
            // Get an implementation instance based on the deployed creation strategy
            FileStorageImpl fileStorageImpl = GetImplementationInstance();

            // Calls reach the implementation only through the security wrapper that the
            // interceptor delegates to.
            IFileStorageSecureDelegator secureDelegator = new FileStorageSecure(fileStorageImpl);

            _interceptor = InterceptorHelper.GetInterceptorInstance();
            // The interceptor is initialized before its delegator is assigned. A call made in
            // between would find no SecureDelegator.
            _interceptor.OnInit(_credentials);

            _interceptor.SecureDelegator = secureDelegator;
        }

        private FileStorageImpl GetImplementationInstance()
        {
            FileStorageImpl fileStorageImpl = null;
            // Double-checked initialization. The unlocked test skips the lock once setup is done,
            // and the second test inside the lock stops two threads that raced past the first
            // check from building the strategy twice.
            if (!IsCreationStrategyInitialized)
            {
                lock (ObjectLock)
                {
                    if (!IsCreationStrategyInitialized)
                    {
                        // Get the implementation class name
                        ImplementationClassName = ConfigurationManager.DeploymentSpec.ImplementationClass;

                        // Get the instance creation strategy
                        CreationStrategyType = ConfigurationManager.DeploymentSpec.InstanceCreationStrategy;

                        ConfigurationSection frameworkConfigurationSection = 
                            RampComponentConfiguration.GetComponentFrameworkConfigurationSection();
                        // The parameter name is the enum member name followed by
                        // "InstanceCreationStrategy". For example, a configured type of
                        // AlwaysCreate looks up "AlwaysCreateInstanceCreationStrategy" and reads
                        // its Class attribute.
                        String strategyClass = frameworkConfigurationSection.GetParameter(
                                Enum.GetName(typeof(InstanceCreationStrategyType),
                                CreationStrategyType) + "InstanceCreationStrategy").GetAttribute("Class").Value;

                        // Type.GetType returns null for a name it cannot resolve, and
                        // Activator.CreateInstance then throws. That exception leaves
                        // IsCreationStrategyInitialized false, so the next call retries the whole
                        // setup.
                        Type type = Type.GetType(strategyClass);
                        CreationStrategy = (IInstanceCreationStrategy) Activator.CreateInstance(type);

                        Log.Debug( ServiceLoggingCategory, "Using " + CreationStrategy + " to obtain instance of " +
                                                           "FileStorageImpl");
                    }

                    // This check also runs on a thread that waited for the lock while another
                    // thread finished setup. It then sees the shared strategy that thread created.
                    if (CreationStrategy == null)
                    {
                        throw new FileStorageException(ErrorCode.ComponentInitializationError,
                                "FileStorage Strategy");
                    }

                    // A singleton is initialized once, here under the lock, with the credentials
                    // of the first instance to get this far. Later instances reuse it without
                    // calling OnInit again.
                    if (!IsCreationStrategyInitialized && CreationStrategy is SingletonInstanceCreationStrategy)
                    {
                        fileStorageImpl = (FileStorageImpl)CreationStrategy.GetInstance(ImplementationClassName);
                        fileStorageImpl.OnInit(_credentials);
                    }

                    // The flag is set last, so threads taking the unlocked path never see a partly
                    // built strategy or class name.
                    IsCreationStrategyInitialized = true;
                }
            }

            // Initialize here if the instance should not be singleton
            if (fileStorageImpl == null)
            {
                // Get our implementation using the already determined creation strategy
                fileStorageImpl = (FileStorageImpl)CreationStrategy.GetInstance(ImplementationClassName);
                // Only AlwaysCreate instances get OnInit on this path. Instances from any other
                // non-singleton strategy are returned without it.
                if (CreationStrategy is AlwaysCreateInstanceCreationStrategy)
                {
                    // Initialize the instance
                    fileStorageImpl.OnInit(_credentials);
                }
            }

            // Set the creational strategy so that interceptors can use it if they need to
            fileStorageImpl.CreationStrategyType = CreationStrategyType;

            return fileStorageImpl;
        }

        /// <summary>
        /// Called when a client component registers to listen for long running predictions.
        /// The credentials provided during the registration are used in preference to the credentials
        /// provided during intitialisation.
        /// </summary>
        public override void OnRegister()
        {
            try
            {
                lock (ObjectLock)
                {
                    // _interceptor is null before OnInit and after OnDispose. The resulting
                    // NullReferenceException is wrapped as a FileStorageException.
                    _interceptor.OnRegister();
                }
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
        /// Called when a client is disposing of a component.
        /// </summary>
        public override void OnDispose()
        {
            try
            {
                lock (ObjectLock)
                {
                    if (_interceptor != null)
                    {
                        _interceptor.OnDispose();
                    }

                    // A successful dispose re-enables warnings, so the next failure after a
                    // recovery is logged once more.
                    _logOnDisposeError = true;
                }
            }
            catch (Exception ex)
            {
                if (_logOnDisposeError)
                {
                    Log.Warn(FileStorage.ServiceLoggingCategory,
                             "Problems disposing Local Wrapper. Details: " + ex.Message);

                    _logOnDisposeError = false;
                }
            }
            finally
            {
                // Runs even when dispose fails, so the wrapper never keeps a half-disposed
                // interceptor or its observer.
                _interceptor = null;
                Observer = null;
            }
        }

        /// <summary>
        /// Called when a client is releasing a component.
        /// </summary>
        public override void OnRelease()
        {
            try
            {
                lock (ObjectLock)
                {
                    // Release keeps the interceptor and observer, unlike dispose, so the wrapper
                    // stays usable afterwards.
                    if (_interceptor != null)
                    {
                        _interceptor.OnRelease();
                    }

                    _logOnReleaseError = true;
                }
            }
            catch (Exception ex)
            {
                if (_logOnReleaseError)
                {
                    Log.Warn(FileStorage.ServiceLoggingCategory,
                             "Problems releasing Local Wrapper. Details: " + ex.Message);

                    _logOnReleaseError = false;
                }
            }
        }
    }
}

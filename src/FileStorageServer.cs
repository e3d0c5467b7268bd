using System;
using System.Runtime.Remoting;
using System.Threading;
using BrariVan.Core.Configuration;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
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
}

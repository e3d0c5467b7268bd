using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Diagnostics;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Core.Configuration;
using BrariVan.Utility.Common;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
    [DebuggerNonUserCode]
    internal sealed class RemotingHelper
    {
        #region Default Configuration Values
        /// <summary>
        /// Fallback host, used when the deployment spec gives an empty or null host.
        /// </summary>
        private static string DefaultRemotingHost = System.Environment.MachineName;
        #endregion

        #region Constants
        private const string DefaultRegistrationName = "BrariVan.Core.FileStorageService";
        private const string TCPChannelTypeValue = "tcp";
        private const string HTTPChannelTypeValue = "http";
        private const string DefaultChannelTypeValue = TCPChannelTypeValue;
        #endregion

        #region Private Variables
        /// <summary>
        /// Static cache filled on first access and never cleared, so every instance sees the same
        /// spec afterwards.
        /// </summary>
        private static ComponentDeploymentSpec _deploymentSpec = null;
        private int _remotingPort;
        private string _remotingHost = null;
        private string _remotingRegistrationName = null;
        /// <summary>
        /// Static and stored lowercased, so the first instance to read it fixes the channel type
        /// for all instances.
        /// </summary>
        private static string _channelTypeValue = null;
        private IChannel _remotingServerChannel = null;
        #endregion

        #region Private Properties
        private static ComponentDeploymentSpec DeploymentSpec
        {
            get
            {
                // The field stays null when the configuration returns null, so each later access
                // retries and throws again.
                if (_deploymentSpec == null)
                {
                    _deploymentSpec = FileStorage.ConfigurationManager.DeploymentSpec;
                    if (_deploymentSpec == null)
                        throw new FileStorageException(ErrorCode.ComponentInitializationError, "Deployment Spec is null");
                }
                return _deploymentSpec;
            }
        }
        #endregion

        #region Public Properties
        public int RemotingPort
        {
            get
            {
                // A value of zero or less means not yet loaded, so setting 0 or -1 makes the next
                // get re-read the spec.
                if (this._remotingPort <= 0)
                {
                    // The spec value is turned into text and parsed back, and a parse failure is
                    // rethrown as InvalidConfigurationValue with the inner exception kept.
                    String val = DeploymentSpec.RemotingPort.ToString();
                    try
                    {
                        this._remotingPort = Int32.Parse(val);
                    }
                    catch (Exception e)
                    {
                        throw new FileStorageException(e, ErrorCode.InvalidConfigurationValue, "Remoting Port = " + val);
                    }
                    // A parsed port of 0 or below is rejected, and because the field stays
                    // unloaded, every access throws.
                    if (this._remotingPort <= 0)
                        throw new FileStorageException(ErrorCode.InvalidConfigurationValue, "Remoting Port = " + this._remotingPort);
                }
                return this._remotingPort;
            }
            set
            {
                this._remotingPort = value;
            }
        }
        public String RemotingHost
        {
            get
            {
                if (null == this._remotingHost)
                {
                    this._remotingHost = DeploymentSpec.RemotingHost;
                    if (ValueUtility.IsEmptyOrNullString(this._remotingHost))
                        this._remotingHost = DefaultRemotingHost;
                }
                return this._remotingHost;
            }
            set
            {
                // Setting null or empty clears the cache, so the next get falls back to the spec
                // and then to the machine name.
                if (ValueUtility.IsEmptyOrNullString(value))
                {
                    this._remotingHost = null;
                    return;
                }
                this._remotingHost = value;
            }
        }
        public String RemotingRegistrationName
        {
            get
            {
                if (null == this._remotingRegistrationName)
                {
                    this._remotingRegistrationName = DeploymentSpec.RemotingName;
                    if (ValueUtility.IsEmptyOrNullString(this._remotingRegistrationName))
                        this._remotingRegistrationName = DefaultRegistrationName;
                }
                return this._remotingRegistrationName;
            }
        }
        public static String ChannelTypeValue
        {
            get
            {
                if (null == _channelTypeValue)
                {
                    // Lowercasing lets "TCP" or "Http" match the lowercase constants checked
                    // below.
                    _channelTypeValue = DeploymentSpec.RemotingChannel;
                    if (ValueUtility.IsEmptyOrNullString(_channelTypeValue))
                        _channelTypeValue = DefaultChannelTypeValue;
                    else
                        _channelTypeValue = _channelTypeValue.ToLower();
                }
                return _channelTypeValue;
            }
        }

        public IChannel RemotingServerChannel
        {
            get
            {
                if (this._remotingServerChannel == null)
                {
                    String channelName = null;
                    bool isTcp = true;
                    String channelType = ChannelTypeValue;
                    // The match is by prefix, so any type beginning with "tcp" gives TCP and any
                    // beginning with "http" gives HTTP, while other values throw.
                    if (channelType.StartsWith(TCPChannelTypeValue))
                    {
                        // With port 8085 the name is "BrariVanServerTcpChannel-8085", so helpers
                        // on the same port and type resolve to one shared channel.
                        channelName = String.Format("BrariVanServerTcpChannel-{0}", this.RemotingPort);
                    }
                    else if (channelType.StartsWith(HTTPChannelTypeValue))
                    {
                        channelName = String.Format("BrariVanServerHttpChannel-{0}", this.RemotingPort);
                        isTcp = false;
                    }
                    else
                        throw new FileStorageException(ErrorCode.InvalidConfigurationValue, channelType);

                    // Check for registered channels
                    bool bChannelRegistered = false;
                    // Remoting allows only one registered channel per name, so an existing one is
                    // reused and not registered again.
                    foreach (IChannel channel in ChannelServices.RegisteredChannels)
                    {
                        if (channel.ChannelName == channelName)
                        {
                            this._remotingServerChannel = channel;
                            bChannelRegistered = true;
                            break;
                        }
                    }

                    // Create channel
                    if (this._remotingServerChannel == null)
                    {
                        Hashtable channelProps = new Hashtable();
                        channelProps["name"] = channelName;
                        channelProps["port"] = this.RemotingPort.ToString();
                        Hashtable serverProps = new Hashtable();
                        // The "Low" filter level limits which types the binary formatter will
                        // deserialize from incoming calls.
                        serverProps["typeFilterLevel"] = "Low";
                        if (isTcp)
                        {
                            this._remotingServerChannel = new TcpChannel(channelProps, null, new BinaryServerFormatterSinkProvider(serverProps, null));
                        }
                        else if (channelType.StartsWith(HTTPChannelTypeValue))
                        {
                            this._remotingServerChannel = new HttpChannel(channelProps, null, new BinaryServerFormatterSinkProvider(serverProps, null));
                        }
                    }
                    // Custom errors are turned off before registration so that remote callers
                    // receive full exception details.
                    if (!bChannelRegistered)
                    {
                        // set custom error mode to 'off' (in order to print stack traces across the channel)s
                        if (RemotingConfiguration.CustomErrorsMode != CustomErrorsModes.Off)
                            RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
                        // The false argument registers the channel without requiring secured
                        // communication.
                        ChannelServices.RegisterChannel(this._remotingServerChannel, false);
                    }
                }

                return this._remotingServerChannel;
            }
            set
            {
                // The setter stores the channel without registering it, and setting null makes the
                // next get search or create again.
                this._remotingServerChannel = value;
            }
        }
        #endregion

        #region Public Methods
        public string GetRemoteURI()
        {
            return string.Format("{0}://{1}:{2}/{3}",
                ChannelTypeValue,
                this.RemotingHost,
                this.RemotingPort,
                this.RemotingRegistrationName);
        }

        public string GetLocalURI()
        {
            // Always uses this machine's name rather than RemotingHost, so the two URIs differ
            // whenever the spec names another host.
            return string.Format("{0}://{1}:{2}/{3}",
                ChannelTypeValue,
                Environment.MachineName,
                this.RemotingPort,
                this.RemotingRegistrationName);
        }
        #endregion

        public void Dispose()
        {
            // Only drops the cached reference, and the channel stays registered with
            // ChannelServices.
            this._remotingServerChannel = null;
        }
    }
}

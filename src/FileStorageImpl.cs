/*
 * Implements the file storage service by resolving a configured repository name to a directory and
 * handing each operation to a FileRepository built for that directory on every call. It also
 * carries lifecycle hooks, an observer slot, cached component credentials and a per-thread map of
 * client credentials that FileStorageSecure fills before each operation and clears after it.
 * Remote-access members return fixed values, and the instance-management members throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;

using BrariVan.Core.Credential;
using BrariVan.Core.Security;
using BrariVan.Core.Configuration;
using BrariVan.Framework.Component;

using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Utility.Encryption;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
	internal sealed class FileStorageImpl : FileStorage, IServiceImpl, IFrameworkComponent
	{
		#region Fields/Properties
		/// <summary>
		/// Makes repeated OnInit calls return early; OnReinit clears it to force a fresh
		/// initialisation.
		/// </summary>
		private bool _isInitialized;

		private InstanceCreationStrategyType _creationStrategyType;

		private AbstractFileStorageObserver _observer;

		/// <summary>
		/// Filled on the first GetComponentCredentials call and returned unchanged afterwards.
		/// </summary>
		SecurityCredentials _generatedComponentCredentials = null;

		/// <summary>
		/// Client credentials keyed by the calling thread's id; every read or change happens while
		/// holding ContextMapLock.
		/// </summary>
		private Dictionary<int, SecurityCredentials> ThreadingContextMap = new Dictionary<int, SecurityCredentials>();

		private object ContextMapLock = new object();

		#endregion
		public FileStorageImpl()
		{
		}

		/// <summary>
		/// Each storage operation follows the same pattern: resolve the repository name to a
		/// directory, then forward the relative path to a new FileRepository for that directory.
		/// </summary>
		public override FileContent Get( string repositoryName, string path )
		{
			string repositoryDirectory = GetRepositoryDirectory( repositoryName );
			FileRepository fileRepository = new FileRepository( repositoryDirectory );
			return fileRepository.Get( path );
		}

		public override void Create( FileContent fileContent, string repositoryName, string path )
		{
			string repositoryDirectory = GetRepositoryDirectory( repositoryName );
			FileRepository fileRepository = new FileRepository( repositoryDirectory );
			fileRepository.Create( fileContent, path );
		}

		public override void Delete( string repositoryName, string path )
		{
			string repositoryDirectory = GetRepositoryDirectory( repositoryName );
			FileRepository fileRepository = new FileRepository( repositoryDirectory );
			fileRepository.Delete( path );
		}

		public override void Delete( string repositoryName, ICollection<string> paths )
		{
			string repositoryDirectory = GetRepositoryDirectory( repositoryName );
			FileRepository fileRepository = new FileRepository( repositoryDirectory );
			fileRepository.Delete( paths );
		}

		public override void Copy( string repositoryName, string sourcePath, string destinationPath )
		{
			string repositoryDirectory = GetRepositoryDirectory( repositoryName );
			FileRepository fileRepository = new FileRepository( repositoryDirectory );
			fileRepository.Copy( sourcePath, destinationPath );
		}

		public override void Copy( string repositoryName, string sourcePath, ICollection<string> destinationPaths )
		{
			string repositoryDirectory = GetRepositoryDirectory( repositoryName );
			FileRepository fileRepository = new FileRepository( repositoryDirectory );
			fileRepository.Copy( sourcePath, destinationPaths );
		}

		public override void Rename( string repositoryName, string sourcePath, string destinationName )
		{
			string repositoryDirectory = GetRepositoryDirectory( repositoryName );
			FileRepository fileRepository = new FileRepository( repositoryDirectory );
			fileRepository.Rename( sourcePath, destinationName );
		}

		/// <summary>
		/// The repository name is used as the configuration parameter key. A missing, empty or
		/// whitespace-only value raises FileStorageConfigurationException naming the repository;
		/// any other value is returned untrimmed.
		/// </summary>
		private string GetRepositoryDirectory( string repositoryName )
		{
			string repositoryDirectory = Configuration.GetStringParameterValue(repositoryName);
			if( ( repositoryDirectory == null ) || ( repositoryDirectory.Trim() == string.Empty ) )
			{
				throw new FileStorageConfigurationException( repositoryName );
			}
			return repositoryDirectory;
		}

		#region --- IServiceImpl Implementation -----------------------------
		public override void OnInit( Object initData )
		{
			if( _isInitialized )
			{
				return;
			}

			_isInitialized = true;
		}

		public override void OnRegister()
		{
		}

		public override void OnDispose()
		{
		}

		public override void OnRelease()
		{
		}

		public InstanceCreationStrategyType CreationStrategyType
		{
			get
			{
				return _creationStrategyType;
			}
			internal set
			{
				_creationStrategyType = value;
			}
		}
		#endregion

		/// <summary>
		/// Clearing the flag first is what makes OnInit run past its early return again.
		/// </summary>
		public override void OnReinit( object initData )
		{
			Log.InfoForce( ServiceLoggingCategory, "Reinitializing FileStorage Service..." );

			_isInitialized = false;
			OnInit( initData );
		}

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

		#region --- IDelegatableRemoteAccess Implementation ---------------------------
		/// <summary>
		/// Operations go through System.IO on the local file system, so Host reports "N/A" and Port
		/// -1, and assignments to either are ignored.
		/// </summary>
		public override string Host
		{
			get
			{
				return "N/A";
			}
			set
			{
			}
		}

		public override int Port
		{
			get
			{
				return -1;
			}
			set
			{
			}
		}
		#endregion

		#region --- Helper(s) -----------------------------------------------
		/// <summary>
		/// Authenticates the component name once and caches the result; the Security instance from
		/// the factory is disposed right after Authenticate returns.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		internal SecurityCredentials GetComponentCredentials()
		{
			if( _generatedComponentCredentials != null )
			{
				return _generatedComponentCredentials;
			}

			ComponentName componentName = CreateComponentName();

			using( BrariVan.Core.Security.Security securityAuthenticator = SecurityFactory.GetInstance() )
			{
				_generatedComponentCredentials = securityAuthenticator.Authenticate( componentName );
			}

			return _generatedComponentCredentials;
		}

		[System.Diagnostics.DebuggerNonUserCode]
		internal SecurityCredentials GetClientCredentialsFromContext()
		{
			SecurityCredentials credentials = null;
			lock( ContextMapLock )
			{
				int currentThreadId = SystemUtility.CurrentThreadId;
				if( ThreadingContextMap.ContainsKey( currentThreadId ) )
				{
					credentials = ThreadingContextMap[currentThreadId];
				}
				else
				{
					throw new CredentialsNotInContextException( CredentialsErrorCode.NoCredentialsInContext );
				}
			}
			return credentials;
		}

		[System.Diagnostics.DebuggerNonUserCode]
		internal void SetClientCredentialsInContext( SecurityCredentials credentials )
		{
			lock( ContextMapLock )
			{
                int currentThreadId = SystemUtility.CurrentThreadId;
                if( ThreadingContextMap.ContainsKey( currentThreadId ) )
                {
                    ThreadingContextMap.Remove(currentThreadId);
                }

                ThreadingContextMap[currentThreadId] = credentials;
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		internal void RemoveClientCredentialsFromContext()
		{
			lock( ContextMapLock )
			{
                int currentThreadId = SystemUtility.CurrentThreadId;
				if( ThreadingContextMap.ContainsKey( currentThreadId ) )
				{
					ThreadingContextMap.Remove( currentThreadId );
				}
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		private ComponentName CreateComponentName()
		{
			// The password is produced by ComponentEncryption from the fixed name "FileStorage",
			// and that same name goes into the ComponentName.
			const string FILESTORAGE = "FileStorage";

			string password = ComponentEncryption.CreateComponentPassword( FILESTORAGE );

			return new ComponentName( FILESTORAGE, password );
		}
		#endregion

		#region --- IFileStorage Implementation -----------------------------
		/// <summary>
		/// These three members always throw NotSupportedException, whose message points callers to
		/// the local implementation.
		/// </summary>
		public override InstanceInformation GetInstanceInformation()
		{
			throw new System.NotSupportedException( "Method should be accessed in Local implementation." );
		}

		public override bool IsRunning
		{
			get 
			{
				throw new System.NotSupportedException( "Method should be accessed in Local implementation." );
			}
		}

		public override void Dispose()
		{
			throw new System.NotSupportedException( "Method should be accessed in Local implementation." );
		}
		#endregion
	}
}

/*
 * Wraps a FileStorageImpl so that each storage operation runs with the caller's credentials placed
 * in the implementation's per-thread context. Every operation sets the credentials, forwards the
 * call, and removes them in a finally block, so the context entry is cleared even when the
 * operation throws. Lifecycle, host, port and instance-information members forward to the wrapped
 * instance.
 */
using System;
using System.Collections.Generic;

using BrariVan.Core.Credential;
using BrariVan.Framework.Component;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
	[System.Diagnostics.DebuggerNonUserCode]
	internal sealed class FileStorageSecure : IFileStorageSecureDelegator, IDisposable
	{
		/// <summary>
		/// Set to null by Dispose; after that, the lifecycle forwards that test for null become
		/// no-ops.
		/// </summary>
		private FileStorageImpl impl;

		internal FileStorageSecure( FileStorageImpl impl )
		{
			this.impl = impl;
		}

		/// <summary>
		/// Credentials are keyed by thread id, so setting, using and removing them must happen on
		/// one thread; that holds because the forwarded call is synchronous.
		/// </summary>
		public FileContent Get( SecurityCredentials credentials, string repositoryName, string path )
		{
			try
			{
				impl.SetClientCredentialsInContext( credentials );
				return impl.Get( repositoryName, path );
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		public void Create( SecurityCredentials credentials, FileContent fileContent, string repositoryName, string path )
		{
			try
			{
				impl.SetClientCredentialsInContext( credentials );
				impl.Create( fileContent, repositoryName, path );
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		public void Delete( SecurityCredentials credentials, string repositoryName, string path )
		{
			try
			{
				impl.SetClientCredentialsInContext( credentials );
				impl.Delete( repositoryName, path );
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		public void Delete( SecurityCredentials credentials, string repositoryName, ICollection<string> paths )
		{
			try
			{
				impl.SetClientCredentialsInContext( credentials );
				impl.Delete( repositoryName, paths );
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		public void Copy( SecurityCredentials credentials, string repositoryName, string sourcePath, string destinationPath )
		{
			try
			{
				impl.SetClientCredentialsInContext( credentials );
				impl.Copy( repositoryName, sourcePath, destinationPath );
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		public void Copy( SecurityCredentials credentials, string repositoryName, string sourcePath, ICollection<string> destinationPaths )
		{
			try
			{
				impl.SetClientCredentialsInContext( credentials );
				impl.Copy( repositoryName, sourcePath, destinationPaths );
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		public void Rename( SecurityCredentials credentials, string repositoryName, string sourcePath, string destinationName )
		{
			try
			{
				impl.SetClientCredentialsInContext( credentials );
				impl.Rename( repositoryName, sourcePath, destinationName );
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Disposes the implementation through OnDispose only under the Private creation strategy;
		/// otherwise the wrapper just detaches from it. Calls after the first do nothing.
		/// </summary>
		public void Dispose()
		{
			if( impl != null )
			{
				if( impl.CreationStrategyType == InstanceCreationStrategyType.Private )
				{
					impl.OnDispose();
				}
				impl = null;
			}
		}

		#endregion

		#region IServiceManageable Members
		/// <summary>
		/// Forwarded unchanged, so the NotSupportedException from FileStorageImpl reaches the
		/// caller.
		/// </summary>
		public InstanceInformation GetInstanceInformation()
		{
			return impl.GetInstanceInformation();
		}

		public bool IsRunning
		{
			get 
			{
				return impl.IsRunning;
			}
		}
		#endregion

		#region IDelegatableRemoteAccess Members
		public string Host
		{
			get
			{
				return impl.Host;
			}
			set
			{
				impl.Host = value;
			}
		}

		public int Port
		{
			get
			{
				return impl.Port;
			}
			set
			{
				impl.Port = value;
			}
		}
		#endregion

		#region IServiceDelegator Members
		/// <summary>
		/// Does not forward; initialisation of the implementation happens through its own OnInit or
		/// through OnReinit below.
		/// </summary>
		public void OnInit( object initData )
		{
		}

		public void OnReinit( object initData )
		{
			if( impl != null )
			{
				impl.OnReinit(initData);
			}
		}

		public void OnRegister()
		{
			if( impl != null )
			{
				impl.OnRegister();
			}
		}

		/// <summary>
		/// Routes through Dispose, so the Private-strategy rule applies here too.
		/// </summary>
		public void OnDispose()
		{
			this.Dispose();
		}

		public void OnRelease()
		{
			if( impl != null ) 
			{
				impl.OnRelease();
			}
		}
		#endregion
	}
}

/*
 * Performs file operations against one repository root directory: writing, reading, deleting,
 * copying and renaming entries named by paths relative to that root. Every public operation first
 * passes its combined path through CheckInRepository, which rejects anything that resolves outside
 * the root. Where an existing entry is about to be overwritten, moved or removed, MakeWriteable
 * clears its attributes first. Framework IO exceptions are logged and rethrown as
 * repository-specific exceptions that carry an error code and the affected path or paths. The only
 * state is the root directory given at construction.
 */
using System;
using System.IO;
using System.Collections.Generic;

using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
	internal class FileRepository
	{
		#region --- Fields --------------------------------------------------
		/// <summary>
		/// Root that every relative path is combined with; it is stored as given, and
		/// CheckInRepository resolves it to a full path on each check.
		/// </summary>
		private string _repositoryDirectory;
		#endregion


		#region --- Constructor(s) ------------------------------------------
		public FileRepository(string repositoryDirectory)
		{
			_repositoryDirectory = repositoryDirectory;
		}
		#endregion


		#region --- Methods -------------------------------------------------
		public void Create( FileContent fileContent, string path )
		{
			// Path.Combine returns the second argument unchanged when it is rooted, so an absolute
			// path, like one with ".." segments, reaches the check as is and is rejected there if
			// it resolves outside the root.
			string destFilePath = CheckInRepository( Path.Combine( _repositoryDirectory, path ), FileStorageErrorCode.Copy );

			string destinationDirectory = Path.GetDirectoryName(destFilePath);
			try
			{
				// Missing intermediate folders are created so a new file can be written at any
				// depth below the root.
				if( !Directory.Exists( destinationDirectory ) )
				{
					Log.Info( "Creating repository directory: " + destinationDirectory );
					Directory.CreateDirectory( destinationDirectory );
				}

				MakeWriteable( destFilePath );		// Need this in case we are overwriting a read-only file
				// FileMode.Create truncates an existing file, so the stored file ends up holding
				// exactly RawBytes and nothing of its old content.
				using( FileStream fileStream = new FileStream( destFilePath, FileMode.Create ) )
				{
					using( BinaryWriter bw = new BinaryWriter( fileStream ) )
					{
						bw.Write( fileContent.RawBytes );
						bw.Close();
					}
					fileStream.Close();
				}
			}
			catch( UnauthorizedAccessException e )
			{
				Log.Warn( e, "File path: {0}", destFilePath );
				throw new RepositoryUnauthorizedAccessException( e, FileStorageErrorCode.Copy, destFilePath );
			}
			catch( DirectoryNotFoundException e )
			{
				Log.Warn( e, "File path: {0}", destFilePath );
				throw new RepositoryDirectoryNotFoundException( e, FileStorageErrorCode.Copy, destFilePath );
			}
		}

		/// <summary>
		/// Reads the whole file into memory in one call; a missing file becomes
		/// FileContentNotFoundException and a missing folder on the way becomes
		/// RepositoryDirectoryNotFoundException.
		/// </summary>
		public FileContent Get( string path )
		{
			string srcFileName = CheckInRepository( Path.Combine( _repositoryDirectory, path ), FileStorageErrorCode.Copy );

			FileContent fileContent;
			try
			{
				fileContent = new FileContent( File.ReadAllBytes( srcFileName ) );
			}
			catch( UnauthorizedAccessException e )
			{
				Log.Warn( e, "File path: {0}", srcFileName );
				throw new RepositoryUnauthorizedAccessException( e, FileStorageErrorCode.Copy, srcFileName );
			}
			catch( FileNotFoundException e )
			{
				Log.Warn( e, "File path: {0}", srcFileName );
				throw new FileContentNotFoundException( e, FileStorageErrorCode.Copy, srcFileName );
			}
			catch( DirectoryNotFoundException e )
			{
				Log.Warn( e, "File path: {0}", srcFileName );
				throw new RepositoryDirectoryNotFoundException( e, FileStorageErrorCode.Copy, srcFileName );
			}

			return fileContent;
		}

		/// <summary>
		/// Accepts either a file or a folder, and a folder is removed with all its contents. If
		/// neither exists, nothing happens and no exception is raised.
		/// </summary>
		public void Delete( string path )
		{
			string fullFilePath = CheckInRepository( Path.Combine( _repositoryDirectory, path ), FileStorageErrorCode.Copy );

			try
			{
				// Attributes are cleared first, recursively for a folder, because a read-only file
				// would otherwise make the delete fail with UnauthorizedAccessException.
				MakeWriteable( fullFilePath );
				if( File.Exists( fullFilePath ) )
				{
					File.Delete( fullFilePath );
				}
				else if( Directory.Exists( fullFilePath ) )
				{
					Directory.Delete( fullFilePath, true );
				}
			}
			catch( UnauthorizedAccessException e )
			{
				Log.Warn( e, "File path: {0}", fullFilePath );
				throw new RepositoryUnauthorizedAccessException( e, FileStorageErrorCode.Copy, fullFilePath );
			}
			catch( FileNotFoundException e )
			{
				Log.Warn( e, "File path: {0}", fullFilePath );
				throw new FileContentNotFoundException( e, FileStorageErrorCode.Copy, fullFilePath );
			}
			catch( DirectoryNotFoundException e )
			{
				Log.Warn( e, "File path: {0}", fullFilePath );
				throw new RepositoryDirectoryNotFoundException( e, FileStorageErrorCode.Copy, fullFilePath );
			}
		}

		/// <summary>
		/// Deletes in the order the collection enumerates; the first failure stops the loop and
		/// entries already deleted stay deleted.
		/// </summary>
		public void Delete( ICollection<string> paths )
		{
			foreach( string path in paths )
			{
				Delete( path );
			}
		}

		/// <summary>
		/// destinationPath names a folder, not a file, and the copy keeps the source file name. For
		/// example sourcePath "docs/a.txt" with destinationPath "archive" gives
		/// &lt;root&gt;/archive/a.txt, overwriting any file already there.
		/// </summary>
		public void Copy( string sourcePath, string destinationPath )
		{
			string sourceFileName = Path.GetFileName( sourcePath );
			string srcFileName = CheckInRepository( Path.Combine( _repositoryDirectory, sourcePath ), FileStorageErrorCode.Copy );
			string destinationDir = CheckInRepository( Path.Combine( _repositoryDirectory, destinationPath ), FileStorageErrorCode.Copy );
			// The final target gets its own check because the source file name is appended only
			// after the folder was checked.
			string destFileName = CheckInRepository( Path.Combine( destinationDir, sourceFileName ), FileStorageErrorCode.Copy );

			try
			{
				// Does nothing when the folder already exists.
				Directory.CreateDirectory( destinationDir );
				MakeWriteable( destFileName );		// Need this in case we are overwriting a read-only file
				System.IO.File.Copy( srcFileName, destFileName, true );
			}
			catch( UnauthorizedAccessException e )
			{
				Log.Warn( e, "Source File path: {0}    Destination File path: {1}", srcFileName, destFileName );
				throw new RepositoryUnauthorizedAccessException( e, FileStorageErrorCode.Copy, srcFileName, destFileName );
			}
			catch( FileNotFoundException e )
			{
				Log.Warn( e, "Source File path: {0}    Destination File path: {1}", srcFileName, destFileName );
				throw new FileContentNotFoundException( e, FileStorageErrorCode.Copy, srcFileName, destFileName );
			}
			catch( DirectoryNotFoundException e )
			{
				Log.Warn( e, "Source File path: {0}    Destination File path: {1}", srcFileName, destFileName );
				throw new RepositoryDirectoryNotFoundException( e, FileStorageErrorCode.Copy, srcFileName, destFileName );
			}
		}

		/// <summary>
		/// Copies the same source into each folder in turn; a failure stops the loop and earlier
		/// copies remain.
		/// </summary>
		public void Copy( string sourcePath, ICollection<string> destinationPaths )
		{
			foreach( string path in destinationPaths )
			{
				Copy( sourcePath, path );
			}
		}

		/// <summary>
		/// destinationName is combined with the source file's own folder, so normally only the name
		/// changes; if it holds separators or "..", the check still keeps the result inside the
		/// repository.
		/// </summary>
		public void Rename( string sourcePath, string destinationName )
		{
			string srcFileName = CheckInRepository( Path.Combine( _repositoryDirectory, sourcePath ), FileStorageErrorCode.Rename );

			string destinationDirectory = Path.GetDirectoryName( srcFileName );
			string destFileName = CheckInRepository( Path.Combine( destinationDirectory, destinationName ), FileStorageErrorCode.Rename );

			try
			{
				// File.Move raises IOException when the destination already exists; that type is
				// not caught here and reaches the caller unwrapped.
				MakeWriteable( srcFileName );		// Need this in case we are overwriting a read-only file
				File.Move( srcFileName, destFileName );
			}
			catch( UnauthorizedAccessException e )
			{
				Log.Warn( e, "Source File path: {0}    Destination File path: {1}", srcFileName, destFileName );
				throw new RepositoryUnauthorizedAccessException( e, FileStorageErrorCode.Rename, srcFileName, destFileName );
			}
			catch( FileNotFoundException e )
			{
				Log.Warn( e, "Source File path: {0}    Destination File path: {1}", srcFileName, destFileName );
				throw new FileContentNotFoundException( e, FileStorageErrorCode.Rename, srcFileName, destFileName );
			}
			catch( DirectoryNotFoundException e )
			{
				Log.Warn( e, "Source File path: {0}    Destination File path: {1}", srcFileName, destFileName );
				throw new RepositoryDirectoryNotFoundException( e, FileStorageErrorCode.Rename, srcFileName, destFileName );
			}
		}

		/// <summary>
		/// Both root and candidate are resolved to full paths, which collapses "..", and trailing
		/// separators are trimmed so "C:\repo\" equals "C:\repo". The candidate passes if it equals
		/// the root or starts with root plus a separator, ignoring case; the separator keeps root
		/// "C:\repo" from accepting "C:\repo2\x". With root "C:\repo", "..\other\a.txt" resolves to
		/// "C:\other\a.txt" and is rejected. The unresolved combined path is what gets returned.
		/// </summary>
		private string CheckInRepository( string combinedPath, FileStorageErrorCode errorCode )
		{
			string root = Path.GetFullPath( _repositoryDirectory ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
			string fullPath = Path.GetFullPath( combinedPath ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
			if( !string.Equals( fullPath, root, StringComparison.OrdinalIgnoreCase ) &&
				!fullPath.StartsWith( root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase ) )
			{
				UnauthorizedAccessException e = new UnauthorizedAccessException( "Path is outside the repository directory: " + combinedPath );
				Log.Warn( e, "File path: {0}", combinedPath );
				throw new RepositoryUnauthorizedAccessException( e, errorCode, combinedPath );
			}
			return combinedPath;
		}

		/// <summary>
		/// For a file, sets attributes to Normal, which clears every attribute, not only ReadOnly.
		/// For a folder, clears only ReadOnly and recurses into every child. A path that does not
		/// exist is ignored, so Create and Copy can call this before the target exists.
		/// </summary>
		private void MakeWriteable( string physicalPath )
		{
			if( File.Exists( physicalPath ) )
			{
				File.SetAttributes( physicalPath, FileAttributes.Normal );
			}
			else if( Directory.Exists( physicalPath ) )
			{
				DirectoryInfo di = new DirectoryInfo( physicalPath );
				di.Attributes = di.Attributes & ~FileAttributes.ReadOnly;

				foreach( FileSystemInfo fsi in di.GetFileSystemInfos() )
				{
					MakeWriteable( fsi.FullName );
				}
			}
		}

		#endregion
	}
}

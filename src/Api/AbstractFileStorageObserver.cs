using System.Collections.Generic;

namespace BrariVan.Core.FileStorage
{
    /// <summary>
    /// Set on <see cref="FileStorage.Observer"/> to be told before (Pre) and after (Post) each
    /// operation. A Pre that throws stops the operation; an operation that fails skips its Post.
    /// Override the calls of interest.
    /// </summary>
    public abstract class AbstractFileStorageObserver
    {
        public virtual void PreGet(string repositoryName, string path)
        { }

        public virtual void PostGet(string repositoryName, string path)
        { }

        public virtual void PreCreate(FileContent fileContent, string repositoryName, string path)
        { }

        public virtual void PostCreate(FileContent fileContent, string repositoryName, string path)
        { }

        public virtual void PreDelete(string repositoryName, string path)
        { }

        public virtual void PostDelete(string repositoryName, string path)
        { }

        public virtual void PreDelete(string repositoryName, ICollection<string> paths)
        { }

        public virtual void PostDelete(string repositoryName, ICollection<string> paths)
        { }

        public virtual void PreCopy(string repositoryName, string sourcePath, string destinationPath)
        { }

        public virtual void PostCopy(string repositoryName, string sourcePath, string destinationPath)
        { }

        public virtual void PreCopy(string repositoryName, string sourcePath, ICollection<string> destinationPaths)
        { }

        public virtual void PostCopy(string repositoryName, string sourcePath, ICollection<string> destinationPaths)
        { }

        public virtual void PreRename(string repositoryName, string sourcePath, string destinationName)
        { }

        public virtual void PostRename(string repositoryName, string sourcePath, string destinationName)
        { }
    }
}

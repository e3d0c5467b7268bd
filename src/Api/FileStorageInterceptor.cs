/*
 * Forwards each FileStorage operation to the delegator in SecureDelegator, putting the credentials
 * stored by OnInit in front as the first argument. SecureDelegator must be set before any call, or
 * the call throws NullReferenceException. Status and lifecycle calls are passed on without
 * credentials. Every member is virtual, so a subclass can change one call and keep the rest.
 */
using System.Collections.Generic;
using BrariVan.Core.Credential;
using BrariVan.Framework.Component;

namespace BrariVan.Core.FileStorage
{
    /// <summary>
    /// Sits between a wrapper and its <see cref="SecureDelegator"/>: each call is passed on with the
    /// credentials given to <see cref="OnInit"/>. The deployment spec's InterceptorClass may name a
    /// subclass to be used in its place.
    /// </summary>
    public class FileStorageInterceptor
    {
        /// <summary>
        /// Stays null until OnInit runs; until then, every operation passes null credentials.
        /// </summary>
        private SecurityCredentials _credentials;
        private IFileStorageSecureDelegator _secureDelegator;

        public IFileStorageSecureDelegator SecureDelegator
        {
            get { return _secureDelegator; }
            set { _secureDelegator = value; }
        }

        public virtual void OnInit(object initData)
        {
            // Any other type of initData throws InvalidCastException, while null is stored as null
            // credentials.
            _credentials = (SecurityCredentials) initData;
        }

        public virtual FileContent Get(string repositoryName, string path)
        {
            return SecureDelegator.Get(_credentials, repositoryName, path);
        }

        public virtual void Create(FileContent fileContent, string repositoryName, string path)
        {
            SecureDelegator.Create(_credentials, fileContent, repositoryName, path);
        }

        public virtual void Delete(string repositoryName, string path)
        {
            SecureDelegator.Delete(_credentials, repositoryName, path);
        }

        public virtual void Delete(string repositoryName, ICollection<string> paths)
        {
            SecureDelegator.Delete(_credentials, repositoryName, paths);
        }

        public virtual void Copy(string repositoryName, string sourcePath, string destinationPath)
        {
            SecureDelegator.Copy(_credentials, repositoryName, sourcePath, destinationPath);
        }

        public virtual void Copy(string repositoryName, string sourcePath, ICollection<string> destinationPaths)
        {
            SecureDelegator.Copy(_credentials, repositoryName, sourcePath, destinationPaths);
        }

        public virtual void Rename(string repositoryName, string sourcePath, string destinationName)
        {
            SecureDelegator.Rename(_credentials, repositoryName, sourcePath, destinationName);
        }

        /// <summary>
        /// These status calls carry no credentials.
        /// </summary>
        public virtual InstanceInformation GetInstanceInformation()
        {
            return SecureDelegator.GetInstanceInformation();
        }

        public virtual bool IsRunning
        {
            get { return SecureDelegator.IsRunning; }
        }

        /// <summary>
        /// The new initData goes to the delegator only; the stored credentials stay as OnInit set
        /// them.
        /// </summary>
        public virtual void OnReinit(object initData)
        {
            SecureDelegator.OnReinit(initData);
        }

        public virtual void OnRegister()
        {
            SecureDelegator.OnRegister();
        }

        public virtual void OnDispose()
        {
            SecureDelegator.OnDispose();
        }

        public virtual void OnRelease()
        {
            SecureDelegator.OnRelease();
        }
    }
}

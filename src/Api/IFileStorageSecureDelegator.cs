/*
 * Mirrors the FileStorage operations, each with the caller's SecurityCredentials as first
 * argument, so the receiver sees who calls. FileStorageRemote gets its remoting proxy from
 * Activator.GetObject and assigns it to an interceptor's SecureDelegator.
 */
using System.Collections.Generic;
using BrariVan.Core.Credential;
using BrariVan.Framework.Component;

namespace BrariVan.Core.FileStorage
{
    /// <summary>
    /// What an interceptor hands each call to, with the caller's credentials: the in-process secure
    /// wrapper of the implementation, or the proxy of a remote service.
    /// </summary>
    public interface IFileStorageSecureDelegator
    {
        /// <summary>
        /// FileStorageRemote hands the returned content to its own caller unchanged, between its
        /// observer's PreGet and PostGet.
        /// </summary>
        FileContent Get(SecurityCredentials credentials, string repositoryName, string path);

        void Create(SecurityCredentials credentials, FileContent fileContent, string repositoryName, string path);

        void Delete(SecurityCredentials credentials, string repositoryName, string path);

        void Delete(SecurityCredentials credentials, string repositoryName, ICollection<string> paths);

        void Copy(SecurityCredentials credentials, string repositoryName, string sourcePath, string destinationPath);

        void Copy(SecurityCredentials credentials, string repositoryName, string sourcePath, ICollection<string> destinationPaths);

        void Rename(SecurityCredentials credentials, string repositoryName, string sourcePath, string destinationName);

        /// <summary>
        /// Unlike the file operations, this and the lifecycle members below take no credentials.
        /// </summary>
        InstanceInformation GetInstanceInformation();

        bool IsRunning { get; }

        string Host { get; set; }

        int Port { get; set; }

        void OnInit(object initData);

        void OnReinit(object initData);

        void OnRegister();

        void OnDispose();

        void OnRelease();
    }
}

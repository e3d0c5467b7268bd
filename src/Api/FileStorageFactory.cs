using BrariVan.Core.Credential;
using BrariVan.Core.FileStorage.FileStorageImpl;
using BrariVan.Framework.Component;

namespace BrariVan.Core.FileStorage
{
    public static class FileStorageFactory
    {
        /// <summary>
        /// Returns the wrapper that the deployment spec names, initialised with the caller's
        /// credentials: FileStorageLocal for an in-process deployment, FileStorageRemote for a remote one.
        /// </summary>
        public static FileStorage GetInstance(SecurityCredentials credentials)
        {
            FileStorage fileStorage;
            if (FileStorage.ConfigurationManager.DeploymentSpec.InstanceType == ComponentInstanceType.Remote)
            {
                fileStorage = new FileStorageRemote();
            }
            else
            {
                fileStorage = new FileStorageLocal();
            }
            fileStorage.OnInit(credentials);
            return fileStorage;
        }

        public static InstanceInformation GetInstanceInformation()
        {
            using (FileStorage fileStorage = GetInstance(null))
            {
                return fileStorage.GetInstanceInformation();
            }
        }
    }
}

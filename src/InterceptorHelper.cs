using System;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
    #region InterceptorHelper static utility class

    /// <summary>
    /// This static template class handles dynamic loading of the file storage service interceptor class specified in the configuration.
    /// </summary>
    internal static class InterceptorHelper
    {
        private static Object _interceptorCreationLock = new Object();

        // Cache interceptor reflection object for efficiency.
        private static Type _interceptorClassReflectedType;
        private static bool _interceptorClassInitialized;

        /// <summary>
        /// Gets a new instance of a file storage service interceptor instance. This method is synchronized.
        /// </summary>
        /// <returns>A fully initialized (excluding injected interface references and restart-related object data) file storage service interceptor instance, ready for use.</returns>
        public static FileStorageInterceptor GetInterceptorInstance()
        {
            FileStorageInterceptor fileStorageInterceptor = null;

            // Synchronized guard for caching interceptor class type
            if (_interceptorClassInitialized == false)
            {
                lock (_interceptorCreationLock)
                {
                    if (_interceptorClassInitialized == false)
                    {
                        // Dynamically load implementation class
                        try
                        {
                            // Retrieve interceptor class name from configuration.
                            String interceptorClass = FileStorage.ConfigurationManager.DeploymentSpec.InterceptorClass;

                            // If specified in configuration, try to locate it.
                            if (ValueUtility.IsNotEmptyOrNullString(interceptorClass))
                            {
                                // Try to retrieve type by our name
                                _interceptorClassReflectedType = Type.GetType(interceptorClass);

                                // Issue error if not there.
                                if (_interceptorClassReflectedType == null)
                                {
                                    throw new FileStorageException(ErrorCode.ComponentInitializationError, "Service Interceptor type: " + interceptorClass);
                                }
                            }
                        }
                        catch (BaseException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any exceptions at this point are system errors.
                            throw new FileStorageException(ex, ErrorCode.ComponentInitializationError, "Service Interceptor");
                        }

                        _interceptorClassInitialized = true;
                    }
                }
            }

            // If we were able to fetch the configured interceptor type, instantiate it
            if (_interceptorClassReflectedType != null)
            {
                fileStorageInterceptor = (FileStorageInterceptor)Activator.CreateInstance(_interceptorClassReflectedType);
            }
            else
            {
                // return the default one
                fileStorageInterceptor = new FileStorageInterceptor();
            }

            // We should now have a valid file storage interceptor instance: initialize only static (non restart-related) fields and return.
            return fileStorageInterceptor;
        }
    }

    #endregion
}

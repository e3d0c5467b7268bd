using System;
using System.Runtime.Serialization;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.FileStorage
{
    /// <summary>
    /// The operation that a repository exception was raised for.
    /// </summary>
    public enum FileStorageErrorCode
    {
        Copy,
        Rename
    }

    /// <summary>
    /// Gives an exception the text "CODE: message, message", e.g. "Copy: /repo/a.txt, /repo/b/a.txt".
    /// </summary>
    public class FileStorageErrorProvider : IErrorProvider
    {
        public string GetMessage(string errorCode, object[] messages)
        {
            return errorCode + ": " + String.Join(", ", messages);
        }
    }

    /// <summary>
    /// A path is outside the repository, or the disk refused access to it.
    /// </summary>
    [Serializable]
    public class RepositoryUnauthorizedAccessException : BrariVanException
    {
        public RepositoryUnauthorizedAccessException(Exception innerException, FileStorageErrorCode errorCode, params object[] paths)
            : base(innerException, new FileStorageErrorProvider(), errorCode.ToString(), paths)
        { }

        protected RepositoryUnauthorizedAccessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// A folder on the path does not exist.
    /// </summary>
    [Serializable]
    public class RepositoryDirectoryNotFoundException : BrariVanException
    {
        public RepositoryDirectoryNotFoundException(Exception innerException, FileStorageErrorCode errorCode, params object[] paths)
            : base(innerException, new FileStorageErrorProvider(), errorCode.ToString(), paths)
        { }

        protected RepositoryDirectoryNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// The file does not exist.
    /// </summary>
    [Serializable]
    public class FileContentNotFoundException : BrariVanException
    {
        public FileContentNotFoundException(Exception innerException, FileStorageErrorCode errorCode, params object[] paths)
            : base(innerException, new FileStorageErrorProvider(), errorCode.ToString(), paths)
        { }

        protected FileContentNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// No folder is configured for the repository name.
    /// </summary>
    [Serializable]
    public class FileStorageConfigurationException : BrariVanException
    {
        public FileStorageConfigurationException(string repositoryName)
            : base(new FileStorageErrorProvider(), ErrorCode.InvalidConfigurationValue.ToString(), "no folder configured for repository " + repositoryName)
        { }

        protected FileStorageConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}

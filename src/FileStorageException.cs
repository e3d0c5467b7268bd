using System;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
    /// <summary>
    /// Represent the exception for the component FilStorageImp
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    internal class FileStorageException : BrariVanException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileStorageException"/> class.
        /// </summary>
        public FileStorageException()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileStorageException"/> class.
        /// </summary>
        /// <param name="errorCode">An <see cref="ErrorCode"/> object representing the type of the exception.</param>
        /// <param name="messages">The description of the error that caused the exception.</param>
        public FileStorageException(ErrorCode errorCode, params object[] messages)
            : base(new FileStorageErrorProvider(), errorCode.ToString(), messages)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileStorageException"/> class.
        /// </summary>
        public FileStorageException(Exception innerException, ErrorCode errorCode, params object[] messages)
            : base(innerException, new FileStorageErrorProvider(), errorCode.ToString(), messages)
        { }
    }


}

using System;
using System.Runtime.Serialization;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.FileStorage.FileStorageImpl
{
    /// <summary>
    /// Represent the exception for the component FilStorageImp
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [Serializable]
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

        /// <summary>
        /// Wraps an unexpected exception; its type name is the code and its message the message.
        /// </summary>
        public FileStorageException(Exception innerException)
            : base(innerException, new FileStorageErrorProvider(), innerException.GetType().Name, innerException.Message)
        { }

        /// <summary>
        /// Deserialization constructor required by [Serializable]. The formatter calls it to
        /// rebuild the exception, for instance when it crosses a remoting channel. Keep it even
        /// though no code here calls it. It can stay private because the formatter finds it by
        /// reflection. It must forward to the base so the fields the base stores are restored.
        /// </summary>
        private FileStorageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }


}

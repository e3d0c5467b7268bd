// Stand-in for the framework's error handling (BrariVan.Framework.ErrorHandling), which is not part of
// this repository: only the members that the FileStorage component calls.
using System;
using System.Runtime.Serialization;

namespace BrariVan.Framework.ErrorHandling
{
    /// <summary>
    /// Framework error codes. The name of a member is the code that an error provider turns into text.
    /// </summary>
    public enum ErrorCode
    {
        ComponentInitializationError,
        InvalidConfigurationValue
    }

    /// <summary>
    /// Turns an error code and the messages given with it into the text of an exception.
    /// </summary>
    public interface IErrorProvider
    {
        string GetMessage(string errorCode, object[] messages);
    }

    /// <summary>
    /// Base of every framework and component exception.
    /// </summary>
    [Serializable]
    public class BaseException : Exception
    {
        public BaseException()
        { }

        public BaseException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected BaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// An exception whose text comes from an error provider.
    /// </summary>
    [Serializable]
    public class BrariVanException : BaseException
    {
        public BrariVanException()
        { }

        public BrariVanException(IErrorProvider provider, string errorCode, params object[] messages)
            : this(null, provider, errorCode, messages)
        { }

        public BrariVanException(Exception innerException, IErrorProvider provider, string errorCode, params object[] messages)
            : base(provider.GetMessage(errorCode, messages), innerException)
        { }

        protected BrariVanException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}

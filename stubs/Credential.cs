// Stand-in for the framework's credentials (BrariVan.Core.Credential), which are not part of this
// repository: only the members that the FileStorage component calls.
using System;
using System.Runtime.Serialization;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.Credential
{
    /// <summary>
    /// The credentials of a caller, handed along with each call, across .NET Remoting too.
    /// </summary>
    [Serializable]
    public class SecurityCredentials
    {
        private readonly string _name;

        public SecurityCredentials(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }

    public enum CredentialsErrorCode
    {
        NoCredentialsInContext
    }

    [Serializable]
    public class CredentialsNotInContextException : BaseException
    {
        public CredentialsNotInContextException(CredentialsErrorCode errorCode)
            : base(errorCode.ToString(), null)
        { }

        protected CredentialsNotInContextException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}

// Stand-in for the framework's security (sign-in) service (BrariVan.Core.Security), which is not part
// of this repository and is not rebuilt: it signs in every component name it is given.
using System;
using BrariVan.Core.Credential;

namespace BrariVan.Core.Security
{
    public static class SecurityFactory
    {
        public static Security GetInstance()
        {
            return new Security();
        }
    }

    public class Security : IDisposable
    {
        public SecurityCredentials Authenticate(ComponentName componentName)
        {
            return new SecurityCredentials(componentName.Name);
        }

        public void Dispose()
        { }
    }

    public class ComponentName
    {
        private readonly string _name;
        private readonly string _password;

        public ComponentName(string name, string password)
        {
            _name = name;
            _password = password;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Password
        {
            get { return _password; }
        }
    }
}

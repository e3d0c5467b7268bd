// Stand-in for the framework's encryption utility (BrariVan.Utility.Encryption), which is not part of
// this repository: only the member that the FileStorage component calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace BrariVan.Utility.Encryption
{
    public static class ComponentEncryption
    {
        /// <summary>
        /// Derives a component's password from its name (a SHA-256 digest, Base64).
        /// </summary>
        public static string CreateComponentPassword(string componentName)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(componentName)));
            }
        }
    }
}

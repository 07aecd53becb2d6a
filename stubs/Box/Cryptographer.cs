// Stand-in for Box's Box.Cryptography.Cryptographer: protects text for the current user with DPAPI (ProtectedData), as base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Box.Cryptography
{
    public class Cryptographer : IDisposable
    {
        public string Encrypt(string text) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

        public string Decrypt(string text) =>
            Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));

        public void Dispose() { }
    }
}

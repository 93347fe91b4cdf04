/*
 * Encrypts and decrypts token bytes with Windows DPAPI scoped to the current user, so only that
 * Windows user can unprotect them; both calls must use the same fixed entropy.
 */
using System.Security.Cryptography;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public sealed class WindowsTokenProtector : ITokenProtector
    {
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("RenviTec.NT8");

        public byte[] Protect(byte[] plaintext)
        {
            return ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] encrypted)
        {
            return ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
        }
    }
}

/*
 * Adapts the platform's password decryption to the IPasswordDecryptor interface so a DataSource
 * can decrypt stored ELO passwords.
 */
using ISDA.Data.Common;

namespace Belveza.Management.ELO.Setup
{
    /// <summary>
    /// Holds no state and only forwards to PasswordHelper.
    /// </summary>
    public class ELOPasswordDecryptor : IPasswordDecryptor
    {
        public string DecryptIfEncrypted(string password)
        {
            return PasswordHelper.DecryptPassword(password);
        }
    }

    /// <summary>
    /// Wraps Belveza.Security.Utils so setup code calls one place for both directions.
    /// </summary>
    public static class PasswordHelper
    {
        public static string DecryptPassword(string pwd)
        {
            return Belveza.Security.Utils.DecryptPassword(pwd);
        }

        public static string EncryptPassword(string pwd)
        {
            return Belveza.Security.Utils.EncryptPassword(pwd);
        }
    }
}

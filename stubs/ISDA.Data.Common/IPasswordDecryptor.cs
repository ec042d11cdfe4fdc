// Stand-in for the outside ISDA.Data.Common library (no registry serves it): only the members
// that this project calls.
namespace ISDA.Data.Common
{
    /// <summary>
    /// Turns a stored password into plain text; text that is not encrypted comes back unchanged.
    /// </summary>
    public interface IPasswordDecryptor
    {
        string DecryptIfEncrypted(string password);
    }
}

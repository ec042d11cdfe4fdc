// Stand-in for the outside ISDA.Data.Common library (no registry serves it): only the members
// that this project calls.
namespace ISDA.Data.Common
{
    public enum DatabaseKind
    {
        PostgreSql,
        SqlServer
    }

    /// <summary>
    /// The settings needed to reach one database.
    /// </summary>
    public class DataSource
    {
        public DatabaseKind Kind { get; set; }
        public string HostName { get; set; }
        public int? Port { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public IPasswordDecryptor PasswordDecryptor { get; set; }
    }
}

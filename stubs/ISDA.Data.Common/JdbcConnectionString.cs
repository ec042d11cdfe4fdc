// Stand-in for the outside ISDA.Data.Common library (no registry serves it): only the members
// that this project calls.
using System;
using System.Text.RegularExpressions;

namespace ISDA.Data.Common
{
    /// <summary>
    /// Parses a JDBC URL of the form jdbc:postgresql://host[:port]/database or
    /// jdbc:sqlserver://host[:port];databaseName=...
    /// </summary>
    public class JdbcConnectionString
    {
        private static readonly Regex s_urlPattern = new Regex(@"^jdbc:(postgresql|sqlserver)://([^:/;?]+)(?::(\d+))?(.*)$", RegexOptions.IgnoreCase);

        private DataSource m_dataSource = new DataSource();

        public JdbcConnectionString(string url)
        {
            Match match = s_urlPattern.Match(url ?? string.Empty);
            if (!match.Success)
            {
                throw new NotSupportedException("Unsupported JDBC URL: " + url);
            }

            m_dataSource.HostName = match.Groups[2].Value;
            if (match.Groups[3].Success)
            {
                m_dataSource.Port = int.Parse(match.Groups[3].Value);
            }

            string rest = match.Groups[4].Value;
            if (string.Equals(match.Groups[1].Value, "postgresql", StringComparison.OrdinalIgnoreCase))
            {
                m_dataSource.Kind = DatabaseKind.PostgreSql;
                // "/database", optionally followed by "?properties"
                m_dataSource.DatabaseName = rest.TrimStart('/').Split('?')[0];
            }
            else
            {
                m_dataSource.Kind = DatabaseKind.SqlServer;
                // ";name=value" properties; the database is "databaseName" (or "database")
                foreach (string property in rest.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] pair = property.Split(new char[] { '=' }, 2);
                    if (pair.Length == 2 && (string.Equals(pair[0].Trim(), "databaseName", StringComparison.OrdinalIgnoreCase) || string.Equals(pair[0].Trim(), "database", StringComparison.OrdinalIgnoreCase)))
                    {
                        m_dataSource.DatabaseName = pair[1].Trim();
                    }
                }
            }
        }

        public string UserName { get; set; }
        public string Password { get; set; }

        public DataSource ToDataSource()
        {
            return new DataSource()
            {
                Kind = m_dataSource.Kind,
                HostName = m_dataSource.HostName,
                Port = m_dataSource.Port,
                DatabaseName = m_dataSource.DatabaseName,
                UserName = this.UserName,
                Password = this.Password
            };
        }
    }
}

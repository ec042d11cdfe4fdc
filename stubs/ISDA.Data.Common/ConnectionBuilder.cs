// Stand-in for the outside ISDA.Data.Common library (no registry serves it): only the members
// that this project calls. It hands the connection on to Npgsql and Microsoft.Data.SqlClient.
using Microsoft.Data.SqlClient;
using Npgsql;
using System.Data;

namespace ISDA.Data.Common
{
    public static class ConnectionBuilder
    {
        /// <summary>
        /// Creates the provider's connection for the data source, with the password passed
        /// through its decryptor; it is opened before it is returned only when open is true.
        /// </summary>
        public static IDbConnection Build(DataSource dataSource, bool open)
        {
            string password = dataSource.Password;
            if (dataSource.PasswordDecryptor != null) password = dataSource.PasswordDecryptor.DecryptIfEncrypted(password);

            IDbConnection connection;
            if (dataSource.Kind == DatabaseKind.PostgreSql)
            {
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
                builder.Host = dataSource.HostName;
                if (dataSource.Port.HasValue) builder.Port = dataSource.Port.Value;
                builder.Database = dataSource.DatabaseName;
                builder.Username = dataSource.UserName;
                builder.Password = password;
                connection = new NpgsqlConnection(builder.ConnectionString);
            }
            else
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = dataSource.Port.HasValue ? dataSource.HostName + "," + dataSource.Port.Value : dataSource.HostName;
                builder.InitialCatalog = dataSource.DatabaseName;
                builder.UserID = dataSource.UserName;
                builder.Password = password;
                connection = new SqlConnection(builder.ConnectionString);
            }

            if (open) connection.Open();
            return connection;
        }
    }
}

/*
 * Tests that ELODBConnectionBuilder finds an archive's config.xml under prog/ix-<archive>, reads
 * the JDBC URL, user, encrypted password and optional database entry from it, and builds an
 * unopened PostgreSQL or SQL Server connection with the decrypted password; it also checks the
 * lookup errors and the PasswordHelper round trip.
 */
using Belveza.Management.ELO.Setup;
using Microsoft.Data.SqlClient;
using Npgsql;
using System;
using System.Data;
using System.IO;
using Xunit;

namespace Belveza.Tests
{
    public class ELODBConnectionBuilderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty temporary
        /// folder, which Dispose deletes with all configs.
        /// </summary>
        private string m_dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Writes a Java-properties XML file at prog/&lt;arcDir&gt;/config.xml; a null jdbcUrl or
        /// database leaves that entry out. The password is always stored encrypted, so a passing
        /// test shows that the builder decrypts it.
        /// </summary>
        private string WriteConfig(string arcDir, string jdbcUrl, string database = null)
        {
            string dir = Path.Combine(m_dir, "prog", arcDir);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "config.xml");
            File.WriteAllText(file,
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<!DOCTYPE properties SYSTEM \"http://java.sun.com/dtd/properties.dtd\">\n" +
                "<properties>\n" +
                "<entry key=\"dbdriver\">driver</entry>\n" +
                (jdbcUrl != null ? "<entry key=\"jdbcurl\">" + jdbcUrl + "</entry>\n" : "") +
                "<entry key=\"dbuser\">elouser</entry>\n" +
                "<entry key=\"dbpwd\">" + PasswordHelper.EncryptPassword("s3cret") + "</entry>\n" +
                (database != null ? "<entry key=\"database\">" + database + "</entry>\n" : "") +
                "</properties>\n");
            return file;
        }

        [Fact]
        public void FindsArchiveConfigAndBuildsPostgresConnection()
        {
            WriteConfig("ix-Arc1", "jdbc:postgresql://otherhost:5432/arc1");
            // Two archives exist, so the lookup must pick ix-Arc2 by name. Its database entry,
            // arc2db, is expected to win over the URL's fromurl, while host and port still come
            // from the URL.
            string file = WriteConfig("ix-Arc2", "jdbc:postgresql://dbhost:5433/fromurl", "arc2db");

            ELODBConnectionBuilder builder = new ELODBConnectionBuilder(m_dir, "Arc2");
            Assert.Equal(file, builder.ConfigFile);
            Assert.Equal("arc2db", builder.DataSource.DatabaseName);

            using (IDbConnection connection = builder.Build())
            {
                NpgsqlConnectionStringBuilder cs = new NpgsqlConnectionStringBuilder(Assert.IsType<NpgsqlConnection>(connection).ConnectionString);
                Assert.Equal("dbhost", cs.Host);
                Assert.Equal(5433, cs.Port);
                Assert.Equal("arc2db", cs.Database);
                Assert.Equal("elouser", cs.Username);
                Assert.Equal("s3cret", cs.Password);
                Assert.Equal(ConnectionState.Closed, connection.State);
            }
        }

        [Fact]
        public void SqlServerUrlGivesSqlConnection()
        {
            string file = WriteConfig("ix-Arc1", "jdbc:sqlserver://mssql:1444;DatabaseName=arc1;encrypt=false");

            using (IDbConnection connection = new ELODBConnectionBuilder(file).Build())
            {
                SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder(Assert.IsType<SqlConnection>(connection).ConnectionString);
                // Host and port are expected to be joined by a comma. The DatabaseName key is
                // matched whatever its case, and encrypt=false does not become the database.
                Assert.Equal("mssql,1444", cs.DataSource);
                Assert.Equal("arc1", cs.InitialCatalog);
                Assert.Equal("elouser", cs.UserID);
                Assert.Equal("s3cret", cs.Password);
            }
        }

        [Fact]
        public void ConfigLookupAndContentErrors()
        {
            WriteConfig("ix-Arc1", "jdbc:postgresql://dbhost/arc1");
            WriteConfig("ix-Arc2", null);

            Assert.Throws<ArgumentException>(() => new ELODBConnectionBuilder(m_dir, "Arc3"));
            // With two archive folders present and no name given, the builder is expected to
            // refuse with ArgumentException.
            Assert.Throws<ArgumentException>(() => new ELODBConnectionBuilder(m_dir));
            // Assert.Throws requires the exact type, so a config without jdbcurl must throw a
            // plain Exception whose message names the missing key.
            Exception missing = Assert.Throws<Exception>(() => new ELODBConnectionBuilder(m_dir, "Arc2"));
            Assert.Contains("jdbcurl", missing.Message);
        }

        [Fact]
        public void PasswordsEncryptAndDecrypt()
        {
            string encrypted = PasswordHelper.EncryptPassword("s3cret");

            Assert.NotEqual("s3cret", encrypted);
            // A random IV is expected for each call, so encrypting the same text twice gives
            // different results.
            Assert.NotEqual(encrypted, PasswordHelper.EncryptPassword("s3cret"));
            Assert.Equal("s3cret", PasswordHelper.DecryptPassword(encrypted));
            Assert.Equal("plain", new ELOPasswordDecryptor().DecryptIfEncrypted("plain"));
        }
    }
}

/*
 * Finds and reads an IX config.xml, then turns its database entries into a DataSource that later
 * builds connections. The constructor does all the work: it resolves a directory to a single
 * config file, parses the XML, checks the required keys, and fills the DataSource. After that, the
 * properties only return what was stored, and Build opens connections from it.
 */
using ISDA.Data.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Belveza.Management.ELO.Setup
{
    public class ELODBConnectionBuilder
    {
        private string m_configFile = null;
        private DataSource m_dataSource = null;

        /// <summary>
        /// configFile may be a config file path or a directory to search; arcName only matters when
        /// it is a directory.
        /// </summary>
        public ELODBConnectionBuilder(string configFile, string arcName = null)
        {
            // A path that is not an existing directory is read directly as the config file, so a
            // missing file fails later in File.ReadAllText.
            if (Directory.Exists(configFile))
            {
                // base to check for all ix-arc files
                string implicitBaseDir = "ix-";

                string explicitDir = null;

                if (!string.IsNullOrEmpty(arcName))
                {
                    explicitDir = implicitBaseDir + arcName;
                }
                else
                {
                    explicitDir = implicitBaseDir;
                }

                // Matches case-insensitively anywhere in the full path, so arcName "Repo" accepts
                // both ".../ix-repo/config.xml" and ".../ix-repository/config.xml" and then ends
                // in the multiple-files error; without arcName, any path containing "ix-" matches.
                string[] files = Directory.GetFiles(configFile, "config.xml", SearchOption.AllDirectories).Where(i => i.ToLower().Contains(explicitDir.ToLower())).ToArray();

                if (files.Length == 0)
                {
                    throw new ArgumentException("Cannot find IX config file for arc " + arcName + " in " + configFile);
                }
                else if (files.Length == 1)
                {
                    configFile = files[0];
                }
                else if (files.Length > 1)
                {
                    throw new ArgumentException("Multiple config files found for arc name " + arcName + ": " + string.Join(", ", files));
                }
            }

            // Holds the resolved file path, not the directory passed in.
            m_configFile = configFile;

            XmlReaderSettings settings = new XmlReaderSettings();
            // No external resources are fetched while parsing, and a DTD is skipped rather than
            // rejected.
            settings.XmlResolver = null;
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.ValidationType = ValidationType.None;
            XmlDocument doc = new XmlDocument();

            using (StringReader sr = new StringReader(File.ReadAllText(configFile, Encoding.UTF8)))
            using (XmlReader reader = XmlReader.Create(sr, settings))
            {
                doc.Load(reader);
            }

            // Each lookup takes the first entry with that key anywhere in the document and gives
            // null if there is none.
            XmlElement driverElement = doc.SelectSingleNode("//entry[@key='dbdriver']") as XmlElement;
            XmlElement dbUserElement = doc.SelectSingleNode("//entry[@key='dbuser']") as XmlElement;
            XmlElement dbPwdElement = doc.SelectSingleNode("//entry[@key='dbpwd']") as XmlElement;
            XmlElement jdbcUrlElement = doc.SelectSingleNode("//entry[@key='jdbcurl']") as XmlElement;
            XmlElement schemaElement = doc.SelectSingleNode("//entry[@key='schema']") as XmlElement;
            XmlElement databaseElement = doc.SelectSingleNode("//entry[@key='database']") as XmlElement;

            // validate
            List<string> missingParts = new List<string>();

            if (driverElement == null) missingParts.Add("dbdriver");
            if (jdbcUrlElement == null) missingParts.Add("jdbcurl");
            if (dbUserElement == null) missingParts.Add("dbuser");
            if (dbPwdElement == null) missingParts.Add("dbpwd");

            // All missing required keys are reported together; "database" is optional.
            if (missingParts.Count > 0) throw new Exception("Following configuration parts are missing: " + string.Join(", ", missingParts.ToArray()));

            // The user and password are set on the parsed URL before conversion, so the DataSource
            // carries them.
            JdbcConnectionString jstr = new JdbcConnectionString(jdbcUrlElement.InnerText);
            jstr.UserName = dbUserElement.InnerText;
            jstr.Password = dbPwdElement.InnerText;
            this.m_dataSource = jstr.ToDataSource();

            // Set after ToDataSource, so a "database" entry replaces whatever name came from the
            // URL.
            if (databaseElement != null) this.m_dataSource.DatabaseName = databaseElement.InnerText;

            // The stored password is kept as read; decryption goes through this decryptor attached
            // to the DataSource.
            this.m_dataSource.PasswordDecryptor = new ELOPasswordDecryptor();
        }

        public DataSource DataSource => this.m_dataSource;
        public string ConfigFile => this.m_configFile;

        /// <summary>
        /// Each call builds a new connection from the same stored DataSource.
        /// </summary>
        public IDbConnection Build() => ConnectionBuilder.Build(this.m_dataSource, false);
    }
}

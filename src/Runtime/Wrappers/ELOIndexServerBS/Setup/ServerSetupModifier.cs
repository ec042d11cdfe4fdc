/*
 * Rewrites a JSON server setup document, loaded from a file or passed in as a JObject, with the
 * host, database, archive, app server, certificate and deployment values set on this object, then
 * writes the result to disk. A caller sets the properties, calls Modify, and then calls Save,
 * SaveToConfig or SaveToUserProfile. Modify fills empty settings from the machine name and
 * BaseDir, replaces the stored user passwords with encrypted values, scans a repository folder,
 * and builds a certificate authority from the rootCA section. It then edits the sections in place,
 * with ProcessDatabaseObj and ProcessCertificate as helpers; ProcessCertificate can only issue
 * certificates after Modify has set m_certAuth.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Belveza.Management.ELO.Setup;
using Belveza.Security;
using Belveza.Security.Certificates;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Belveza.Runtime.Wrappers.ELOIndexServerBS.Setup
{
    /// <summary>
    /// Holds the settings to apply together with the parsed document. Every edit happens in memory
    /// on m_jObject, and nothing reaches disk until one of the save methods runs.
    /// </summary>
    public class ServerSetupModifier
    {
        private string m_archiveName = null;
        private string m_archiveNameDisplay = null;
        /// <summary>
        /// The single password used both to write the temporary CA PFX in Modify and to open each
        /// device PFX in ProcessCertificate. Both sides must use the same value, or loading the
        /// issued certificate fails.
        /// </summary>
        private string m_certAuthPassword = "changeit";
        /// <summary>
        /// Stays null until Modify finds a rootCA section. While it is null, ProcessCertificate
        /// still checks certificates but never replaces them.
        /// </summary>
        private CACertificateAuthority m_certAuth = null;
        private string m_dbHostName = null;
        /// <summary>
        /// Null means the database port in the document is left as it is. Any value, including 0,
        /// is written.
        /// </summary>
        private int? m_dbPort = null;
        private string m_dbPassword = null;
        private string m_dbUserName = null;
        /// <summary>
        /// When set, this is added to every app server property whose name starts with "port". For
        /// example, 8080 with an offset of 100 becomes 8180. When null, no port changes and no
        /// status URL is rewritten.
        /// </summary>
        private int? m_portOffset = null;
        private string m_baseDir = null;
        /// <summary>
        /// Stays null when neither a JObject nor an existing file was given. Modify then skips all
        /// document edits, and Save writes the JSON literal null.
        /// </summary>
        private JObject m_jObject = null;
        private string m_installationId = null;
        private string m_hostIp = null;
        private string m_hostName = null;
        /// <summary>
        /// Keyed by the last dash-separated part of an app server name, after renaming, and
        /// compared ignoring case. The value replaces that server's maximumMemory value.
        /// </summary>
        private Dictionary<string,int> m_maxMemory = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        private string m_language = null;
        private string m_logsDir = null;
        private string m_repositoryDir = null;
        private string m_resultConfigFile = null;
        /// <summary>
        /// Only true forces the setting, and then only on TOMCAT app servers. Null or false leaves
        /// each server's own useSSL value from the document in charge.
        /// </summary>
        private bool? m_useSSL = null;
        /// <summary>
        /// Holds plain passwords until Modify replaces it with encrypted copies. Modify reads the
        /// keys "administrator", "eloservice" and "admin".
        /// </summary>
        private Dictionary<string, string> m_userPasswords = new Dictionary<string,string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// A supplied jObj takes precedence over fileName, and the object is edited in place. A
        /// missing file leaves the document null without an error, while invalid JSON makes
        /// JObject.Parse throw.
        /// </summary>
        public ServerSetupModifier(string fileName = null, JObject jObj = null) 
        {
            if (jObj != null)
            {
                m_jObject = jObj;
            } else if (!string.IsNullOrEmpty(fileName))
            {
                if (File.Exists(fileName))
                {
                    string text = File.ReadAllText(fileName, Encoding.UTF8);
                    m_jObject = JObject.Parse(text);
                }
            }
            // Default for the segment that replaces the second part of app server names. Modify
            // falls back to the machine name again if the property was cleared.
            m_installationId = Environment.MachineName;
        }

        public string ArchiveName
        {
            get { return m_archiveName; }
            set { m_archiveName = value; }
        }

        public string ArchiveNameDisplay
        {
            get { return m_archiveNameDisplay; }
            set { m_archiveNameDisplay = value; }
        }


        public string DBHostName
        {
            get { return m_dbHostName; }
            set { m_dbHostName = value; }
        }

        public int? DBPort
        {
            get { return m_dbPort; }
            set { m_dbPort = value; }
        }
        public string DBPassword
        {
            get { return m_dbPassword; }
            set { m_dbPassword = value; }
        }
        public string DBUserName
        {
            get { return m_dbUserName; }
            set { m_dbUserName = value; }
        }

        public string InstallationId
        {
            get { return m_installationId; }
            set { m_installationId = value; }
        }

        public string HostIp 
        {
            get { return m_hostIp; }
            set { m_hostIp = value; }
        }
        public string HostName
        {
            get { return m_hostName; }
            set { m_hostName = value; }
        }
        
        /// <summary>
        /// A dictionary assigned here is used as given, so its own key comparer decides whether
        /// lookups ignore case.
        /// </summary>
        public Dictionary<string,int> MaxMemory
        {
            get { return m_maxMemory; }
            set { m_maxMemory = value; }
        }

        public int? PortOffset
        {
            get { return m_portOffset; }
            set { m_portOffset = value; }
        }

        public string BaseDir
        {
            get { return m_baseDir; }
            set { m_baseDir = value; }
        }

        public string Language
        {
            get { return m_language; }
            set { m_language = value; }
        }

        public string LogsDir
        {
            get { return m_logsDir; }
            set { m_logsDir = value; }
        }

        public string RepositoryDir
        {
            get { return m_repositoryDir; }
            set { m_repositoryDir = value; }
        }

        public bool? UseSSL
        {
            get { return m_useSSL; }
            set { m_useSSL = value; }
        }

        /// <summary>
        /// An assigned dictionary is read once by Modify and then replaced by a new
        /// case-insensitive dictionary of encrypted values.
        /// </summary>
        public Dictionary<string,string> UserPasswords
        {
            get { return m_userPasswords; }
            set { m_userPasswords = value; }
        }

        /// <summary>
        /// Set only by SaveToConfig, so it stays null after Save or SaveToUserProfile.
        /// </summary>
        public string ResultConfigFile
        {
            get { return m_resultConfigFile; }
        }

        /// <summary>
        /// Applies the database settings to one database entry, which can come from databaseList or
        /// from an archive's databaseCustomized. Nothing changes unless a user name or password is
        /// set. Host and port are only written inside that same condition, so a DBHostName given
        /// alone is ignored.
        /// </summary>
        protected void ProcessDatabaseObj(JObject dbObj) 
        {
            bool userSet = !string.IsNullOrEmpty(m_dbUserName);
            bool passwordSet = !string.IsNullOrEmpty(m_dbPassword);
            if (userSet || passwordSet) {
                JToken host = dbObj["host"];
                JToken port = dbObj["port"];
                // The same name and password go into both the "dba" and "user" entries. A missing
                // entry or a missing name or password object is skipped.
                string[] dbUsers = new string[] {"dba", "user" };
                foreach( string userKey in dbUsers)
                {
                    JObject userObj = dbObj[userKey] as JObject;
                    if (userObj != null)
                    {
                        if (userSet)
                        {
                            JObject nameObj = userObj["name"] as JObject;
                            if (nameObj != null)
                            {
                                nameObj["value"] = m_dbUserName;
                            }
                        }
                        if (passwordSet)
                        {
                            JObject passwordObj = userObj["password"] as JObject;
                            if (passwordObj != null)
                            {
                                // The stored value is the result of
                                // PasswordHelper.EncryptPassword, not the plain text.
                                passwordObj["value"] = PasswordHelper.EncryptPassword(m_dbPassword);
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(m_dbHostName))
                {
                    host["value"] = m_dbHostName;
                }
                if (m_dbPort.HasValue)
                {
                    port["value"] = m_dbPort.Value;
                }
            }
        }
        /// <summary>
        /// Checks the "certificate" and "privateCertificate" entries under obj["admin"], or under
        /// obj itself when there is no admin object. An entry is renewed from m_certAuth when its
        /// common name differs from hostName, or when it expires within 30 days. Names ending in
        /// "=admin" are left alone.
        /// </summary>
        protected void ProcessCertificate(JObject obj, string hostName, bool autoGenerateCerts = true)
        {
            JObject adminObj = obj["admin"] as JObject;
            JObject objAdminKey = obj;
            // Most objects have no admin child, so the certificate keys are searched on the object
            // itself.
            if (adminObj != null) objAdminKey = adminObj;
            if (objAdminKey != null )
            {
                string[] certificateKeys = new string[] { "certificate", "privateCertificate" };
                foreach (string certKey in certificateKeys)
                {
                    if (objAdminKey.ContainsKey(certKey))
                    {
                        JObject certificateObj = objAdminKey[certKey] as JObject;
                        JObject certificateContentObj = certificateObj["certificateContents"] as JObject;
                        JObject privateKeyObj = certificateObj["privateKey"] as JObject;
                        JObject nameObj = certificateObj["name"] as JObject;
                        JObject validUntilObj = certificateObj["validUntil"] as JObject;
                        JObject serialObj = certificateObj["serial"] as JObject;
                        JArray chainArray = certificateObj["chain"] as JArray;
                        // Content, private key and name objects must all exist, and content and
                        // name must have a value, before an entry is considered for renewal.
                        if (certificateContentObj != null && privateKeyObj != null && nameObj!= null)
                        {
                            if (certificateContentObj.ContainsKey("value") && nameObj.ContainsKey("value"))
                            {
                                JToken validUntilVal = validUntilObj["value"];
                                string nameVal = Convert.ToString(nameObj["value"]);
                                string certificateVal = Convert.ToString(certificateContentObj["value"]);

                                //do not create an admin certificate - those are in manual setup and potential adaptions by the customer must be kept !
                                if (!nameVal.EndsWith("=admin"))
                                {
                                    string cn = CertificateTools.GetCommonName(nameVal);

                                    //automatically generate a new internal certificate
                                    bool recreateCert = false;
                                    // The comparison ignores case, so a CN of "SRV1" matches a
                                    // host name of "srv1" and no new certificate is made.
                                    if (string.Compare(hostName, cn, true) != 0)
                                    {
                                        recreateCert = true;
                                    }
                                    else
                                    {
                                        // The expiry is checked only when the host name matches.
                                        // If the first PEM object is not an X.509 certificate, the
                                        // entry is not renewed on expiry grounds.
                                        using (StringReader sr = new StringReader(certificateVal))
                                        {
                                            PemReader pemReader = new PemReader(sr);
                                            object readObject = pemReader.ReadObject();
                                            if (readObject is Org.BouncyCastle.X509.X509Certificate)
                                            {
                                                Org.BouncyCastle.X509.X509Certificate certificate = (Org.BouncyCastle.X509.X509Certificate)readObject;
                                                // For example, a certificate with 20 days left has a
                                                // NotAfter minus 30 days that is already in the
                                                // past, so it is renewed. With 40 days left, it is
                                                // kept.
                                                if (certificate.NotAfter.AddDays(-30) < DateTime.Now)
                                                {
                                                    recreateCert = true;
                                                }
                                            }
                                        }
                                    }
                                    if (recreateCert && (m_certAuth != null))
                                    {
                                        // The returned string is used as the path of a PFX file
                                        // that holds the new certificate and key for hostName.
                                        string certificatePfx = m_certAuth.MakeDeviceCertificate(hostName, null, null, null, false);
                                        using (FileStream certificateFile = File.OpenRead(certificatePfx))
                                        {
                                            Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder pkcsStoreBuilder = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder();
                                            Org.BouncyCastle.Pkcs.Pkcs12Store pkcsStore = pkcsStoreBuilder.Build();
                                            pkcsStore.Load(certificateFile, m_certAuthPassword.ToCharArray());
                                            // Each alias in the store overwrites the same JSON
                                            // values, so when there are several, the last alias
                                            // holding a certificate or key decides what is
                                            // written.
                                            foreach (string aliasName in pkcsStore.Aliases)
                                            {
                                                Org.BouncyCastle.Pkcs.X509CertificateEntry certificateEntry = pkcsStore.GetCertificate(aliasName);
                                                Org.BouncyCastle.Pkcs.AsymmetricKeyEntry privateKey = pkcsStore.GetKey(aliasName);
                                                if (certificateEntry != null)
                                                {
                                                    DateTime validUntil = certificateEntry.Certificate.NotAfter;
                                                    // The expiry date is written in an English
                                                    // day-and-month-name pattern through the en-US
                                                    // culture, so the text does not depend on the
                                                    // machine's culture.
                                                    string format = "ddd MMM dd HH:mm:ss CEST yyyy";
                                                    System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
                                                    certificateContentObj["value"] = CertificateTools.ExportToPEM(certificateEntry.Certificate);
                                                    serialObj["value"] = certificateEntry.Certificate.SerialNumber.ToString();
                                                    validUntilObj["value"] = validUntil.ToString(format, provider);
                                                    // The new subject replaces the stored name, so on
                                                    // the next run the CN comparison against hostName
                                                    // matches and the certificate is kept until it nears
                                                    // expiry.
                                                    nameObj["value"] = certificateEntry.Certificate.SubjectDN.ToString();
                                                }
                                                if (privateKey != null)
                                                {
                                                    privateKeyObj["value"] = CertificateTools.ExportToPEM(privateKey.Key);
                                                }
                                            }
                                        }
                                        if (chainArray != null && chainArray.Count > 0)
                                        {
                                            if (autoGenerateCerts == false)
                                            {
                                                X509Chain chain = new X509Chain();
                                                X509Certificate2 trustCert = CertificateTools.OpenPFX(certificatePfx, m_certAuthPassword);
                                                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                                                chain.Build(trustCert);
                                                // The first chain entry serves as a template. After
                                                // clearing, one copy is added for every chain
                                                // element after the leaf, so a chain of three
                                                // certificates yields two entries.
                                                JToken existingCert = chainArray[0].DeepClone();
                                                chainArray.Clear();
                                                for (int i = 1; i < chain.ChainElements.Count; i++)
                                                {
                                                    JToken addToken = existingCert.DeepClone();
                                                    chainArray.Add(addToken);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Applies all settings to the loaded document in memory. BaseDir must be set, because
        /// several paths are built from it with Path.Combine. The user password dictionary is
        /// replaced with encrypted values on each call.
        /// </summary>
        public void Modify()
        {
            string installationId = InstallationId;
            string archiveNameDisplayName = ArchiveNameDisplay;
            string hostName = HostName;
            string hostIp = HostIp;
            string logsDir = m_logsDir;
            string repositoryDir = m_repositoryDir;
            // Archive data folders become BaseDir\archive\<ArchiveName>. For example, a BaseDir of
            // D:\srv and an archive named Main give D:\srv\archive\Main.
            string archiveDir = Path.Combine(m_baseDir, "archive");

            if (string.IsNullOrEmpty(installationId)) installationId = Environment.MachineName;
            // Without a display name, the archive's display name is set to ArchiveName itself.
            if (string.IsNullOrEmpty(archiveNameDisplayName)) archiveNameDisplayName = ArchiveName;
            if (string.IsNullOrEmpty(hostName)) hostName = Environment.MachineName;
            if (string.IsNullOrEmpty(logsDir)) logsDir = Path.Combine(m_baseDir, "logs");
            if (string.IsNullOrEmpty(hostIp)) 
            {
                // Resolves the host name and takes the first address returned, which can be IPv4
                // or IPv6 depending on the resolver's order.
                hostIp = Dns.GetHostByName(hostName).AddressList[0].ToString();
            }
            if (string.IsNullOrEmpty(repositoryDir)) repositoryDir = Path.Combine(m_baseDir, "prog", "serversetup2", "repository");
            //Read repository info from the repository directory.

            Dictionary<string, WebAppRepositoryItem> repositoryList = new Dictionary<string, WebAppRepositoryItem>(StringComparer.CurrentCultureIgnoreCase);
            // Builds a new case-insensitive dictionary so that the lookups later in Modify ignore
            // case regardless of the comparer of the dictionary the caller assigned.
            Dictionary<string,string> userPasswords = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            foreach( var kv in m_userPasswords )
            {
                userPasswords[kv.Key] = PasswordHelper.EncryptPassword(kv.Value);
            }
            m_userPasswords = userPasswords;
            if (Directory.Exists(repositoryDir))
            {
                // Only war files and zip files with the listed prefixes are considered, and only
                // paths that contain a dash.
                string[] fileFilters = new string[] { "*.war", "ix-*.zip", "wf-*.zip", "web-*.zip" };
                foreach( string fileFilter in fileFilters)
                {
                    foreach (string fileName in Directory.GetFiles(repositoryDir, fileFilter).Where(i => i.Contains("-")).ToArray())
                    {
                        string baseName = Path.GetFileNameWithoutExtension(fileName);
                        // Splits on the first dash only. For "ix-12.00.1-hotfix.zip", the name is
                        // "ix", the version is "12.00.1-hotfix", and the checked part is
                        // "12.00.1", which parses. "web-latest.zip" fails the Version parse and is
                        // skipped.
                        string[] fileInfo = baseName.Split(new char[] { '-' }, 2);
                        if (fileInfo.Length == 2)
                        {
                            string displayName = fileInfo[0];
                            string version = fileInfo[1];
                            string versionCheck = version;
                            if (versionCheck.Contains("-")) versionCheck = versionCheck.Split(new char[] { '-' })[0];
                            try
                            {
                                Version versionChecked = new Version(versionCheck);
                            } catch(Exception)
                            {
                                continue;
                            }
                            
                            WebAppRepositoryItem item = null;
                            if ( repositoryList.ContainsKey(displayName))
                            {
                                item = repositoryList[displayName];
                            }
                            else
                            {
                                // One item per name, compared ignoring case. Later files with the
                                // same name add their version to that item instead of creating
                                // another one.
                                repositoryList.Add(displayName, item = new WebAppRepositoryItem() { Name = displayName });
                            }
                            if (!item.Versions.Contains(version))
                            {
                                item.Versions.Add(version);
                            }
                            // The item keeps the path of the last file processed for its name,
                            // which follows the filter and directory listing order, not the
                            // highest version.
                            item.SourceFileName = fileName;
                            string versionMax = item.MaxVersion();
                        }
                    }
                }
            }
            // All document edits below need a loaded document. Without one, only the defaults, the
            // password encryption and the repository scan above take effect.
            if (m_jObject != null)
            {
                JObject rootCaObj = m_jObject["rootCA"] as JObject;
                JObject databaseInfoObj = m_jObject["databaseInfo"] as JObject;
                JObject administratorObj = m_jObject["administrator"] as JObject;
                JObject eloServiceObj = m_jObject["eloServiceUser"] as JObject;
                if (administratorObj != null)
                {
                    if (m_userPasswords.ContainsKey("administrator"))
                    {
                        // Writes the already encrypted password into password.value.
                        administratorObj["password"]["value"] = m_userPasswords["administrator"];
                    }
                }
                if (eloServiceObj != null)
                {
                    if (m_userPasswords.ContainsKey("eloservice"))
                    {
                        eloServiceObj["password"]["value"] = m_userPasswords["eloservice"];
                    }

                }

                if (databaseInfoObj != null)
                {
                    // Every database entry goes through ProcessDatabaseObj with the same user,
                    // password, host and port.
                    JArray databaseList = databaseInfoObj["databaseList"] as JArray;
                    for ( int i =0; i < databaseList.Count; i++)
                    {
                        JObject dbObj = databaseList[i] as JObject;
                        ProcessDatabaseObj(dbObj);
                    }
                }
                // Stays null when there is no rootCA section, which also tells the end of Modify
                // that there is nothing to delete.
                string tempDir = null;
                if (rootCaObj != null)
                {
                    // The root CA PEM data is combined into a PFX in a new private temporary
                    // folder, which is deleted at the end of Modify. The authority loads that PFX
                    // with the same password that ProcessCertificate later uses to open the issued
                    // certificates.
                    tempDir = Directory.CreateTempSubdirectory().FullName;
                    // Maps a file name to the rootCA key that holds its PEM text. Only keys that
                    // are present and hold non-empty text are collected, and their texts are
                    // passed to BuildPFXFromPEM in the dictionary's order.
                    Dictionary<string, string> keyCertReplace = new Dictionary<string, string>();
                    Dictionary<string, string> keyNameToContentTextMap = new Dictionary<string, string>();
                    keyCertReplace["cert.pem"] = "certificateContents";
                    keyCertReplace["key.pem"] = "privateKey";
                    foreach (var kv in keyCertReplace)
                    {
                        if (rootCaObj.ContainsKey(kv.Value))
                        {
                            JToken rootCaKv = rootCaObj[kv.Value];
                            string contents = Convert.ToString(rootCaKv["value"]);
                            if (!string.IsNullOrEmpty(contents))
                            {
                                keyNameToContentTextMap[kv.Key] = contents;
                            }
                        }
                    }
                    string targetCaPfx = Path.Combine(tempDir, "ca.pfx");
                    CertificateTools.BuildPFXFromPEM(keyNameToContentTextMap.Values.ToArray(), targetCaPfx, null, m_certAuthPassword);
                    m_certAuth = new CACertificateAuthority(targetCaPfx, null, m_certAuthPassword);

                    m_certAuth.Init(null, false);
                    // The PEM texts are also written as cert.pem and key.pem into the temporary
                    // folder, which is removed at the end of Modify.
                    foreach (var kv in keyNameToContentTextMap)
                    {
                        string newTempPath = System.IO.Path.Combine(tempDir, kv.Key);
                        System.IO.File.WriteAllText(newTempPath, kv.Value, Encoding.Default);
                    }
                }
                // Maps an archive list index to the archive name. Deployment entries look up their
                // indexArchive here to append "-<archive>" to the web app name in their status
                // URL.
                Dictionary<int, string> archiveMapping = new Dictionary<int, string>();
                // Archive entries are only changed when ArchiveName is set, and then every archive
                // in the list gets that same name and a data folder under BaseDir\archive.
                if (!string.IsNullOrEmpty(ArchiveName))
                {
                    JToken archiveInfo = m_jObject["archiveInfo"];
                    JArray archiveList = archiveInfo["archiveList"] as JArray;
                    for (int i = 0; i < archiveList.Count; i++)
                    {
                        JObject archiveObj = archiveList[i] as JObject;
                        JObject archiveName = archiveObj["name"] as JObject;
                        JObject archiveDisplayName = archiveObj["displayName"] as JObject;
                        JObject systemLanguageObj = archiveObj["systemLanguage"] as JObject;
                        JObject dataFolderObj = archiveObj["dataFolder"] as JObject;
                        JObject databaseCustomized = archiveObj["databaseCustomized"] as JObject;
                        if (archiveName != null)
                        {
                            if (!string.IsNullOrEmpty(ArchiveName)) archiveName["value"] = ArchiveName; else ArchiveName = Convert.ToString(archiveName["value"]);
                        }
                        if (archiveDisplayName != null && !string.IsNullOrEmpty(archiveNameDisplayName))
                        {
                            archiveDisplayName["value"] = archiveNameDisplayName;
                        }
                        if (systemLanguageObj != null && !string.IsNullOrEmpty(m_language))
                        {
                            systemLanguageObj["value"] = m_language;
                        }
                        if (dataFolderObj != null)
                        {
                            dataFolderObj["value"] = Path.Combine(archiveDir, ArchiveName);
                        }
                        // Records the name for every index, so any indexArchive inside the list
                        // resolves to ArchiveName.
                        archiveMapping[i] = ArchiveName;
                        // An archive-specific database block receives the same database settings
                        // as the global database list.
                        if (databaseCustomized != null) ProcessDatabaseObj(databaseCustomized);
                    }
                }
                if (!string.IsNullOrEmpty(m_baseDir))
                {
                    JToken baseDirectory = m_jObject["baseDirectory"];
                    if (baseDirectory != null)
                    {
                        baseDirectory["value"] = m_baseDir;
                    }
                }

                JToken appServerInfo = m_jObject["appServerInfo"];
                JToken hostInfo = m_jObject["hostInfo"];
                JToken deploymentInfo = m_jObject["deploymentInfo"];
                JToken userMgt = m_jObject["userManagement"];
                // The appServerInfo section is read without a null check, so a document for Modify
                // needs it.
                JArray appServerList = appServerInfo["appServerList"] as JArray;

                // Filled during the app server loop and read by the deployment loop further down,
                // which is why app servers must be processed first.
                Dictionary<int, string> appServerToHttpUrl = new Dictionary<int, string>();
                Dictionary<int,string> appServerToHttpsUrl = new Dictionary<int, string>();
                if (userMgt != null)
                {
                    JToken dataFolder = userMgt["dataFolder"];
                    if (dataFolder != null)
                    {
                        // The user management data folder is fixed at BaseDir\data\eloam.
                        dataFolder["value"] = Path.Combine(m_baseDir, "data", "eloam");
                    }
                }
                if (appServerList != null)
                {
                    JObject appServerUserObj = appServerInfo["managementUser"] as JObject;
                    if (appServerUserObj != null)
                    {
                        // The same "admin" password goes to the shared management user and to each
                        // app server's admin user.
                        if (m_userPasswords.ContainsKey("admin"))
                        {
                            appServerUserObj["password"]["value"] = m_userPasswords["admin"];
                        }
                    }
                    for (int i = 0; i < appServerList.Count; i++)
                    {
                        JObject appServerDataObj = appServerList[i] as JObject;
                        JObject statusUrlObj = appServerDataObj["statusUrl"] as JObject;
                        JObject useSSLObj = appServerDataObj["useSSL"] as JObject;
                        JObject dataFolderObj = appServerDataObj["dataFolder"] as JObject;
                        int? httpPort = null;
                        int? httpsPort = null;
                        // Shifts every port property by the offset. Only the exact names portHttp
                        // and portRedirect are remembered, as the HTTP and HTTPS port. For
                        // example, portHttp 9090 with an offset of 100 is stored as 9190, and
                        // httpPort becomes 9190.
                        foreach (var p in appServerDataObj.Properties())
                        {
                            if (p.Name.StartsWith("port") && m_portOffset.HasValue)
                            {
                                JObject portPropertyObj = p.Value as JObject;
                                int val = Convert.ToInt32(portPropertyObj["value"]);
                                val += m_portOffset.Value;
                                portPropertyObj["value"] = val;
                                if (string.Compare(p.Name, "portHttp") == 0)
                                {
                                    httpPort = val;
                                } else if (string.Compare(p.Name, "portRedirect") == 0)
                                {
                                    httpsPort = val;
                                }
                            }
                        }
                        JObject nameObj = appServerDataObj["name"] as JObject;
                        JObject baseFolderObj = appServerDataObj["baseFolder"] as JObject;

                        string nameVal = Convert.ToString(nameObj["value"]);
                        JObject typeObj = appServerDataObj["type"] as JObject;
                        string typeVal = Convert.ToString(typeObj["value"]);
                        JObject adminUser = appServerDataObj["admin"] as JObject;
                        if (adminUser != null)
                        {
                            if (m_userPasswords.ContainsKey("admin"))
                            {
                                adminUser["password"]["value"] = m_userPasswords["admin"];
                            }
                        }
                        // Renames the server by replacing the second dash-separated part with the
                        // installation id, so names need at least two parts. For example, with id
                        // SRV1, "a-old-ix" becomes "a-SRV1-ix". When the second part is "flows" or
                        // "textreader", it is first copied into the last part, so "a-flows-x"
                        // becomes "a-SRV1-flows".
                        if (!string.IsNullOrEmpty(nameVal))
                        {
                            string[] splitName = nameVal.Split(new char[] { '-' });
                            string type = splitName[1];
                            //Quick fix ELOflows becomes flows in serversetup, textreader as well.
                            if (string.Compare(type,"flows", true) == 0 || string.Compare(type, "textreader", true) == 0)
                            {
                                splitName[splitName.GetUpperBound(0)] = type;
                            }
                            splitName[1] = installationId;
                            nameVal = string.Join("-", splitName);
                            nameObj["value"] = nameVal;

                            //Eingestellte Max memory Konfiguration anwenden.
                            if (MaxMemory.ContainsKey(splitName[splitName.GetUpperBound(0)])) {
                                int cfgMaxMemory = MaxMemory[splitName[splitName.GetUpperBound(0)]];
                                JToken maxMemory = appServerDataObj["maximumMemory"];
                                if (maxMemory != null)
                                {
                                    maxMemory["value"] = cfgMaxMemory;
                                }
                            }
                        }

                        if (dataFolderObj != null)
                        {
                            if (dataFolderObj.ContainsKey("value"))
                            {
                                // Data and base folders follow the new name. For example, with
                                // BaseDir D:\srv and the name a-SRV1-ix, these are
                                // D:\srv\data\a-SRV1-ix and D:\srv\a-SRV1-ix.
                                string dataFolder = Path.Combine(m_baseDir, "data", nameVal);
                                dataFolderObj["value"] = dataFolder;
                            }
                        }
                        if (baseFolderObj != null)
                        {
                            baseFolderObj["value"] = Path.Combine(m_baseDir, nameVal);
                        }
                        if (statusUrlObj != null)
                        {
                            string statusUrlVal = Convert.ToString(statusUrlObj["value"]);
                            if (!string.IsNullOrEmpty(statusUrlVal))
                            {
                                Uri statusUri = new Uri(statusUrlVal);
                                int? port = httpPort;
                                if (statusUri.Scheme == "https") port = httpsPort;
                                if (port.HasValue)
                                {
                                    string statusUrlPath = statusUri.PathAndQuery;
                                    if (!string.IsNullOrEmpty(statusUrlPath))
                                    {
                                        if (!statusUrlPath.StartsWith("/")) statusUrlPath = "/" + statusUrlPath;
                                    }
                                    statusUrlVal = statusUri.Scheme + "://" + hostName + ":" + port.ToString() + statusUrlPath;
                                    statusUrlObj["value"] = statusUrlVal;
                                    // These maps are keyed by app server index and filled only
                                    // when a status URL was rewritten. The deployment step looks
                                    // up its indexAppServer here and leaves its status URL as it
                                    // is when there is no entry for that index.
                                    if (httpPort.HasValue)
                                    {
                                        string eloServiceUrlCand = "http://" + hostName + ":" + httpPort.ToString();
                                        appServerToHttpUrl.Add(i, eloServiceUrlCand);
                                    }
                                    if (httpsPort.HasValue)
                                    {
                                        string eloServiceUrlCand = "https://" + hostName + ":" + httpsPort.ToString();
                                        appServerToHttpsUrl.Add(i, eloServiceUrlCand);
                                    }
                                }
                            }
                        }
                        // When UseSSL is true, non-TOMCAT servers keep their document value but
                        // get useSSL false here, so their certificates are not processed.
                        // Otherwise the document's own value decides.
                        bool useSSL = false;
                        if (UseSSL.HasValue && UseSSL.Value) {
                            if (typeVal == "TOMCAT")
                            {
                                useSSLObj["value"] = UseSSL.Value;
                                useSSL = UseSSL.Value;
                            }
                        } else
                        {
                            useSSL = Convert.ToBoolean(useSSLObj["value"]);
                        }
                        // Certificates of an app server are only checked or renewed when SSL ends
                        // up enabled for it.
                        if (useSSL) ProcessCertificate(appServerDataObj, hostName, true);
                    }
                }

                if (hostInfo != null)
                {
                    // Every host entry gets the same host name, IP, base directory and log
                    // directory, and its certificates are checked against that host name.
                    JArray hostList = hostInfo["hostList"] as JArray;
                    if (hostList != null)
                    {
                        for (int i = 0; i < hostList.Count; i++)
                        {
                            JObject host = hostList[i] as JObject;
                            JToken hostNameObj = host["name"];
                            JToken hostIpObj = host["ip"];
                            JToken baseDirObj = host["baseDirectory"];
                            JToken logDirObj = host["logDirectory"];

                            if (hostNameObj != null)
                            {
                                hostNameObj["value"] = hostName;
                            }
                            if (baseDirObj != null)
                            {
                                baseDirObj["value"] = m_baseDir;
                            }
                            if (logDirObj != null)
                            {
                                logDirObj["value"] = logsDir;
                            }
                            if (hostIpObj != null)
                            {
                                hostIpObj["value"] = hostIp;
                            }
                            ProcessCertificate(host, hostName, true);
                        }
                    }
                }
                if (deploymentInfo != null)
                {
                    JArray deploymentList = deploymentInfo["deploymentList"] as JArray;
                    if (deploymentList != null)
                    {
                        for (int i = 0; i < deploymentList.Count; i++)
                        {
                            JObject deployItemObj = deploymentList[i] as JObject;
                            JObject webAppObj = deployItemObj["webapp"] as JObject;
                            string displayName = null;

                            // indexArchive and indexAppServer are optional. Without
                            // indexAppServer, or without an HTTP URL for that app server, the
                            // status URL is left unchanged.
                            int? indexArchive = deployItemObj.ContainsKey("indexArchive") ? Convert.ToInt32(deployItemObj["indexArchive"]) : (int?) null;
                            int? indexAppServer = deployItemObj.ContainsKey("indexAppServer") ? Convert.ToInt32(deployItemObj["indexAppServer"]) : (int?)null;
                            if (webAppObj != null)
                            {
                                JObject webAppName = webAppObj["name"] as JObject;
                                displayName = Convert.ToString(webAppName["value"]);
                            }
                            if (indexAppServer.HasValue && appServerToHttpUrl.ContainsKey(indexAppServer.Value) && !string.IsNullOrEmpty(displayName))
                            {
                                // The status URL of a deployment entry is read as a plain string
                                // from the entry itself, not from a nested value object.
                                string statusUrl = Convert.ToString(deployItemObj["statusUrl"]);
                                if (!string.IsNullOrEmpty(statusUrl))
                                {
                                    Uri statusUri = new Uri(statusUrl);
                                    string appLocationPrefix = appServerToHttpUrl[indexAppServer.Value];
                                    string appLocationPath = statusUri.PathAndQuery;
                                    if (indexArchive.HasValue)
                                    {
                                        if (archiveMapping.ContainsKey(indexArchive.Value))
                                        {
                                            displayName += "-" + archiveMapping[indexArchive.Value];
                                        }
                                    }
                                    appLocationPrefix = appLocationPrefix + "/" + displayName;
                                    string[] elementBuild = appLocationPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int j = 1; j < elementBuild.Length; j++)
                                    {
                                        appLocationPrefix = appLocationPrefix + "/" + elementBuild[j];
                                    }
                                    deployItemObj["statusUrl"] = appLocationPrefix;
                                }
                            }
                            // The web app version value is removed, while the version object
                            // itself stays in the document.
                            JObject webAppVersion = webAppObj?["version"] as JObject;
                            if (webAppVersion != null)
                            {
                                if (webAppVersion.ContainsKey("value"))
                                {
                                    webAppVersion.Remove("value");
                                }
                            }
                        }

                    }
                }
                // The root CA files and the issued certificates go with their folder.
                if (tempDir != null) Directory.Delete(tempDir, true);
            }

        }

        /// <summary>
        /// Writes to BaseDir\config\serversetup2\elosetup.conf, creating the folder when needed,
        /// and records the path in ResultConfigFile.
        /// </summary>
        public string SaveToConfig()
        {
            string configDir = Path.Combine(m_baseDir, "config", "serversetup2");
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }
            string targetFileName = Path.Combine(configDir, "elosetup.conf");
            Save(targetFileName);
            m_resultConfigFile = targetFileName;
            return targetFileName;
        }
        /// <summary>
        /// Writes .elosetup.conf into the folder named by %USERPROFILE% and then marks the file
        /// hidden. Save clears that flag before each write, so repeated saves can overwrite it.
        /// </summary>
        public string SaveToUserProfile()
        {
            string fileName = Environment.ExpandEnvironmentVariables("%USERPROFILE%\\.elosetup.conf");
            Save(fileName);
            FileInfo info = new FileInfo(fileName);
            if (info.Exists)
            {
                info.Attributes = info.Attributes | FileAttributes.Hidden;
            }
            return fileName;
        }

        /// <summary>
        /// Serializes with indentation, escaping non-ASCII characters, and writes UTF-8 without a
        /// byte order mark.
        /// </summary>
        public void Save(string fileName)
        {
            JsonSerializerSettings info = new JsonSerializerSettings();
            info.Formatting = Formatting.Indented;
            info.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(m_jObject, info);
            Encoding utf8WithoutBom = new UTF8Encoding(false);
            // Resets the attributes of an existing file first, because File.WriteAllText fails on
            // a hidden or read-only file, such as the one SaveToUserProfile leaves behind.
            if (File.Exists(fileName)) File.SetAttributes(fileName, FileAttributes.Normal);
            System.IO.File.WriteAllText(fileName, json, utf8WithoutBom);
        }
    }
}

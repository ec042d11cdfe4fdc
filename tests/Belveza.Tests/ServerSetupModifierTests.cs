/*
 * Tests ServerSetupModifier and the embedded setup templates. They cover listing and loading the
 * basic template and filling it for one machine from host, base folder, port offset, archive,
 * database and user settings. They also cover saving the result as elosetup.conf and loading it
 * back, renewing a device certificate from a root CA held in the JSON, and picking the highest
 * web-app version. Each test gets its own temporary base folder, and CreateModifier sets the
 * machine values that every Modify test relies on.
 */
using Belveza.Management.ELO.Setup;
using Belveza.Runtime.Wrappers.ELOIndexServerBS.Setup;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Belveza.Tests
{
    public class ServerSetupModifierTests : IDisposable
    {
        private string m_baseDir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(m_baseDir, true);
        }

        private static JObject LoadBasicTemplate()
        {
            // Single throws unless exactly one template matches "basic".
            return ServerSetupTemplate.GetTemplates("basic").Single().GetJsonObject();
        }

        private ServerSetupModifier CreateModifier(JObject jObj)
        {
            // The tests read results from this same JObject after Modify, so the modifier is
            // expected to change it in place.
            ServerSetupModifier modifier = new ServerSetupModifier(null, jObj);
            modifier.BaseDir = m_baseDir;
            modifier.HostName = "host1";
            modifier.HostIp = "10.1.2.3";
            modifier.InstallationId = "HOST1";
            // An offset of 10 moves the template's ports: the HTTP port 9090, seen in the
            // unmodified status URL, becomes 9100.
            modifier.PortOffset = 10;
            return modifier;
        }

        [Fact]
        public void ListsAndLoadsEmbeddedTemplates()
        {
            Assert.Contains("basic.json", ServerSetupTemplate.GetTemplates().Select(i => i.Name));
            // A filter that matches no template gives an empty result, not an error.
            Assert.Empty(ServerSetupTemplate.GetTemplates("nothing-like-this"));
            Assert.Equal("TOMCAT", (string)LoadBasicTemplate().SelectToken("appServerInfo.appServerList[0].type.value"));
        }

        [Fact]
        public void ModifyFillsTemplateForThisMachine()
        {
            JObject jObj = LoadBasicTemplate();
            ServerSetupModifier modifier = CreateModifier(jObj);
            modifier.ArchiveName = "MyArc";
            modifier.Language = "de";
            modifier.DBUserName = "dbuser";
            modifier.DBPassword = "dbpw";
            modifier.DBHostName = "dbhost";
            modifier.DBPort = 5433;
            modifier.UserPasswords = new Dictionary<string, string>() { { "admin", "adminpw" }, { "administrator", "adminstratorpw" }, { "eloservice", "servicepw" } };
            modifier.MaxMemory["ix"] = 2048;

            modifier.Modify();

            JToken server = jObj.SelectToken("appServerInfo.appServerList[0]");
            // Names follow elo-<InstallationId>-ix. The base folder sits directly under the base
            // directory, and the data folder sits under its data subfolder.
            Assert.Equal("elo-HOST1-ix", (string)server["name"]["value"]);
            Assert.Equal(Path.Combine(m_baseDir, "elo-HOST1-ix"), (string)server["baseFolder"]["value"]);
            Assert.Equal(Path.Combine(m_baseDir, "data", "elo-HOST1-ix"), (string)server["dataFolder"]["value"]);
            Assert.Equal(9100, (int)server["portHttp"]["value"]);
            Assert.Equal(9103, (int)server["portRedirect"]["value"]);
            Assert.Equal("http://host1:9100/manager/status", (string)server["statusUrl"]["value"]);
            Assert.Equal(2048, (int)server["maximumMemory"]["value"]);
            // Passwords are expected to be stored encrypted. The "admin" entry of UserPasswords
            // goes to the app server admin and also to the management user.
            Assert.Equal("adminpw", PasswordHelper.DecryptPassword((string)server["admin"]["password"]["value"]));
            // The deployment status URL is rebuilt from the host name, the shifted port and the
            // archive name, and the web-app version is cleared.
            Assert.Equal("http://host1:9100/ix-MyArc/ix?cmd=status", (string)jObj.SelectToken("deploymentInfo.deploymentList[0].statusUrl"));
            Assert.Null(jObj.SelectToken("deploymentInfo.deploymentList[0].webapp.version.value"));

            JToken archive = jObj.SelectToken("archiveInfo.archiveList[0]");
            Assert.Equal("MyArc", (string)archive["name"]["value"]);
            Assert.Equal("de", (string)archive["systemLanguage"]["value"]);
            Assert.Equal(Path.Combine(m_baseDir, "archive", "MyArc"), (string)archive["dataFolder"]["value"]);
            // The global database entry and the archive's customized database must both receive
            // the same host, port, user and encrypted password.
            foreach (JToken db in new JToken[] { jObj.SelectToken("databaseInfo.databaseList[0]"), archive["databaseCustomized"] })
            {
                Assert.Equal("dbhost", (string)db["host"]["value"]);
                Assert.Equal(5433, (int)db["port"]["value"]);
                Assert.Equal("dbuser", (string)db["user"]["name"]["value"]);
                string dbPassword = (string)db["dba"]["password"]["value"];
                Assert.NotEqual("dbpw", dbPassword);
                Assert.Equal("dbpw", PasswordHelper.DecryptPassword(dbPassword));
            }

            // The "administrator" and "eloservice" entries go to the setup's administrator and to
            // its service user.
            Assert.Equal("adminstratorpw", PasswordHelper.DecryptPassword((string)jObj.SelectToken("administrator.password.value")));
            Assert.Equal("servicepw", PasswordHelper.DecryptPassword((string)jObj.SelectToken("eloServiceUser.password.value")));
            Assert.Equal("adminpw", PasswordHelper.DecryptPassword((string)jObj.SelectToken("appServerInfo.managementUser.password.value")));
            Assert.Equal(m_baseDir, (string)jObj.SelectToken("baseDirectory.value"));
            Assert.Equal(Path.Combine(m_baseDir, "data", "eloam"), (string)jObj.SelectToken("userManagement.dataFolder.value"));
            JToken host = jObj.SelectToken("hostInfo.hostList[0]");
            Assert.Equal("host1", (string)host["name"]["value"]);
            Assert.Equal("10.1.2.3", (string)host["ip"]["value"]);
            Assert.Equal(Path.Combine(m_baseDir, "logs"), (string)host["logDirectory"]["value"]);
        }

        [Fact]
        public void ModifyWithoutPortOffsetKeepsDeploymentStatusUrl()
        {
            JObject jObj = LoadBasicTemplate();
            ServerSetupModifier modifier = CreateModifier(jObj);
            modifier.PortOffset = null;

            modifier.Modify();

            // Without a port offset, the deployment status URL is left exactly as in the template,
            // localhost and archive name included.
            Assert.Equal("http://localhost:9090/ix-Archive/ix?cmd=status", (string)jObj.SelectToken("deploymentInfo.deploymentList[0].statusUrl"));
        }

        [Fact]
        public void SaveToConfigWritesFileThatLoadsBack()
        {
            ServerSetupModifier modifier = CreateModifier(LoadBasicTemplate());
            modifier.Modify();

            string file = modifier.SaveToConfig();

            // The config is written to config/serversetup2/elosetup.conf under the base folder,
            // and ResultConfigFile records that path.
            Assert.Equal(Path.Combine(m_baseDir, "config", "serversetup2", "elosetup.conf"), file);
            Assert.Equal(file, modifier.ResultConfigFile);
            string copy = Path.Combine(m_baseDir, "copy.conf");
            // Loading the saved file and saving it again must give identical text, so the written
            // config round-trips unchanged.
            new ServerSetupModifier(file).Save(copy);
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(copy));
        }

        [Fact]
        public void ModifyRenewsCertificatesFromRootCA()
        {
            using (RSA caKey = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=Test Root CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                // A CA with basic constraints, made with .NET. Its PEM certificate and PKCS#8 key
                // go into rootCA, which the test expects Modify to sign with when UseSSL is set.
                X509Certificate2 ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

                JObject jObj = LoadBasicTemplate();
                jObj["rootCA"] = new JObject(
                    new JProperty("certificateContents", new JObject(new JProperty("value", ca.ExportCertificatePem()))),
                    new JProperty("privateKey", new JObject(new JProperty("value", caKey.ExportPkcs8PrivateKeyPem()))));
                JObject admin = (JObject)jObj.SelectToken("appServerInfo.appServerList[0].admin");
                // The admin certificate starts as a placeholder for another host, with a fake key,
                // serial 1 and no real expiry. privateCertificate is snapshotted as text to show
                // that it is left alone.
                admin["certificate"] = Certificate("CN=oldhost", ca.ExportCertificatePem());
                admin["privateCertificate"] = Certificate("CN=admin", ca.ExportCertificatePem());
                string adminCertificate = admin["privateCertificate"].ToString();

                ServerSetupModifier modifier = CreateModifier(jObj);
                modifier.UseSSL = true;
                modifier.Modify();

                JToken renewed = admin["certificate"];
                // The renewed certificate must carry the machine's host name, a new serial and a
                // real expiry.
                Assert.Equal("CN=host1", (string)renewed["name"]["value"]);
                Assert.NotEqual("1", (string)renewed["serial"]["value"]);
                Assert.NotEqual("never", (string)renewed["validUntil"]["value"]);
                // The certificate and key PEMs must load together as a matching pair.
                using (X509Certificate2 device = X509Certificate2.CreateFromPem((string)renewed["certificateContents"]["value"], (string)renewed["privateKey"]["value"]))
                {
                    Assert.Equal(ca.Subject, device.Issuer);
                    // Verify throws when the signature does not check against the CA's public key,
                    // which fails the test.
                    DotNetUtilities.FromX509Certificate(device).Verify(DotNetUtilities.GetRsaPublicKey(caKey));
                }
                Assert.Equal(adminCertificate, admin["privateCertificate"].ToString());
                Assert.False(File.Exists(Path.Combine("c:\\temp", "key.pem")));
            }
        }

        private static JObject Certificate(string name, string pem)
        {
            // Builds a certificate node with each field wrapped in a value object, in the shape
            // the template's nodes are read with.
            return JObject.FromObject(new Dictionary<string, object>()
            {
                { "name", new { value = name } },
                { "certificateContents", new { value = pem } },
                { "privateKey", new { value = "key" } },
                { "serial", new { value = "1" } },
                { "validUntil", new { value = "never" } }
            });
        }

        [Fact]
        public void MaxVersionComparesNumerically()
        {
            WebAppRepositoryItem item = new WebAppRepositoryItem();
            // An item with no versions gives null.
            Assert.Null(item.MaxVersion());

            item.Versions.AddRange(new string[] { "1.9.2", "1.10.0-b3", "1.2.0" });
            // Components compare as numbers, so 10 beats 9 and 2, and the expected result drops
            // the -b3 suffix.
            Assert.Equal("1.10.0", item.MaxVersion());
        }
    }
}

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Linq;

namespace Belveza.Security.Certificates
{
    /// <summary>
    /// Issues device certificates signed with the key of a CA held in a PFX file.
    /// </summary>
    public class CACertificateAuthority
    {
        private static readonly TimeSpan s_deviceValidity = TimeSpan.FromDays(2 * 365);

        private string m_pfxFile = null;
        private string m_alias = null;
        private string m_password = null;
        private string m_outputDir = null;
        private X509Certificate m_caCertificate = null;
        private AsymmetricKeyParameter m_caKey = null;
        private SecureRandom m_random = new SecureRandom();

        /// <summary>
        /// Without an alias the first entry of the PFX that holds a key is the CA.
        /// </summary>
        public CACertificateAuthority(string pfxFile, string alias, string password)
        {
            m_pfxFile = pfxFile;
            m_alias = alias;
            m_password = password;
        }

        /// <summary>
        /// Loads the CA's certificate and key. Device certificates are written to outputDir, by
        /// default the folder of the CA's PFX.
        /// </summary>
        public void Init(string outputDir, bool createOutputDir)
        {
            m_outputDir = outputDir ?? Path.GetDirectoryName(Path.GetFullPath(m_pfxFile));
            if (createOutputDir) Directory.CreateDirectory(m_outputDir);

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            using (FileStream fs = File.OpenRead(m_pfxFile))
            {
                store.Load(fs, m_password.ToCharArray());
            }
            string alias = m_alias ?? store.Aliases.First(i => store.IsKeyEntry(i));
            m_caKey = store.GetKey(alias).Key;
            m_caCertificate = store.GetCertificate(alias).Certificate;
        }

        /// <summary>
        /// Issues a certificate for CN=hostName (and O=organization when given) and returns the
        /// path of a new PFX, protected with the authority's password, that holds it with its
        /// private key under one alias (by default the host name). includeChain adds the CA's
        /// certificate to the entry's chain.
        /// </summary>
        public string MakeDeviceCertificate(string hostName, string organization, string fileName, string alias, bool includeChain)
        {
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(m_random, 2048));
            AsymmetricCipherKeyPair keyPair = keyGenerator.GenerateKeyPair();

            BigInteger serial = new BigInteger(64, m_random).Add(BigInteger.One);
            DateTime now = DateTime.UtcNow;
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(serial);
            generator.SetIssuerDN(m_caCertificate.SubjectDN);
            generator.SetSubjectDN(new X509Name(string.IsNullOrEmpty(organization) ? "CN=" + hostName : "CN=" + hostName + ", O=" + organization));
            generator.SetNotBefore(now);
            generator.SetNotAfter(now.Add(s_deviceValidity));
            generator.SetPublicKey(keyPair.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, hostName)));
            X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", m_caKey, m_random));

            X509CertificateEntry[] chain = includeChain
                ? new X509CertificateEntry[] { new X509CertificateEntry(certificate), new X509CertificateEntry(m_caCertificate) }
                : new X509CertificateEntry[] { new X509CertificateEntry(certificate) };
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(alias ?? hostName, new AsymmetricKeyEntry(keyPair.Private), chain);

            string pfxFile = fileName ?? Path.Combine(m_outputDir, hostName + "-" + serial.ToString(16) + ".pfx");
            using (FileStream fs = File.Create(pfxFile))
            {
                store.Save(fs, m_password.ToCharArray(), m_random);
            }
            return pfxFile;
        }
    }
}

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Belveza.Security.Certificates
{
    public static class CertificateTools
    {
        /// <summary>
        /// The CN value of a distinguished name: "CN=host1, O=x" gives "host1"; null without a CN.
        /// </summary>
        public static string GetCommonName(string dn)
        {
            IList<string> values = new X509Name(dn).GetValueList(X509Name.CN);
            return values.Count > 0 ? values[0] : null;
        }

        /// <summary>
        /// PEM text of a BouncyCastle certificate or key.
        /// </summary>
        public static string ExportToPEM(object obj)
        {
            using (StringWriter sw = new StringWriter())
            {
                PemWriter pemWriter = new PemWriter(sw);
                pemWriter.WriteObject(obj);
                pemWriter.Writer.Flush();
                return sw.ToString();
            }
        }

        /// <summary>
        /// Writes a PKCS#12 file holding the certificate and private key given as PEM texts, in
        /// either order; without an alias the entry is named "certificate".
        /// </summary>
        public static void BuildPFXFromPEM(string[] pemTexts, string pfxFile, string alias, string password)
        {
            Org.BouncyCastle.X509.X509Certificate certificate = null;
            AsymmetricKeyParameter privateKey = null;
            foreach (string pemText in pemTexts)
            {
                using (StringReader sr = new StringReader(pemText))
                {
                    object readObject = new PemReader(sr).ReadObject();
                    if (readObject is Org.BouncyCastle.X509.X509Certificate) certificate = (Org.BouncyCastle.X509.X509Certificate)readObject;
                    else if (readObject is AsymmetricCipherKeyPair) privateKey = ((AsymmetricCipherKeyPair)readObject).Private;
                    else if (readObject is AsymmetricKeyParameter) privateKey = (AsymmetricKeyParameter)readObject;
                }
            }

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(alias ?? "certificate", new AsymmetricKeyEntry(privateKey), new X509CertificateEntry[] { new X509CertificateEntry(certificate) });
            using (FileStream fs = File.Create(pfxFile))
            {
                store.Save(fs, password.ToCharArray(), new SecureRandom());
            }
        }

        public static X509Certificate2 OpenPFX(string pfxFile, string password)
        {
            return X509CertificateLoader.LoadPkcs12FromFile(pfxFile, password);
        }
    }
}

/*
 * Tests XmlService's certificate lookup and XML signing against a temporary self-signed RSA
 * certificate. The constructor creates the certificate and adds it to the current user's personal
 * store so that lookup by serial can find it. Dispose removes it again; xUnit makes a new instance
 * for each test, so each test gets its own certificate. AssertOneValidSignature loads signed
 * output and checks that it holds one verifiable Signature inside CHUKYDONVI, with an Id taken
 * from the signed node.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using System.Data;
using Xunit;

namespace DoiChieuTT12.Tests
{
    public class SigningTests : IDisposable
    {
        private readonly X509Certificate2 cert;

        public SigningTests()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=DoiChieuTT12 Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The certificate is valid from a day before now to a day after, so it is current
                // whenever a test runs.
                cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            }
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
        }

        public void Dispose()
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
            }
        }

        [Fact]
        public void GetCertificateBySerial_FindsOnlyCertificateInStore()
        {
            // The lookup gets a lower-case serial and must still return this certificate, so
            // matching ignores case. The unknown serial "00" gives null rather than an exception.
            Assert.Equal(cert.Thumbprint, XmlService.GetCertificateBySerial(cert.SerialNumber.ToLower()).Thumbprint);
            Assert.Null(XmlService.GetCertificateBySerial("00"));
        }

        [Fact]
        public void SignXml_PutsOneValidSignatureIntoChukyDonVi()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("MA_BN");
            dt.Rows.Add("BN01");
            string xml = XmlService.ConvertToXml_C79(dt);
            string id = (string)XDocument.Parse(xml).Root.Element("DS_CHITIET").Attribute("Id");
            // This puts a space between every character, so "1A2B" becomes "1 a 2 b". SignXml must
            // therefore ignore both case and whitespace in the serial.
            string serial = string.Join(" ", cert.SerialNumber.ToLower().ToCharArray());

            string once = XmlService.SignXml(xml, serial);
            AssertOneValidSignature(once, id);
            // Signing output that is already signed must still leave exactly one signature.
            AssertOneValidSignature(XmlService.SignXml(once, serial), id);
            // A hand-written Id "a" checks that the signature Id follows the node's own Id, not
            // only the generated one.
            AssertOneValidSignature(XmlService.SignXml("<HSTH01BH><DS_CHITIET Id=\"a\"><MA_BN>BN01</MA_BN></DS_CHITIET><CHUKYDONVI /></HSTH01BH>", serial), "a");
        }

        [Fact]
        public void SignXml_ThrowsForUnknownSerialOrNoId()
        {
            // Assert.Throws needs the exact type Exception, not a subclass, and the exact message.
            Exception noCert = Assert.Throws<Exception>(() => XmlService.SignXml("<HSTH01BH Id=\"a\" />", "00"));
            Assert.Equal("Không tìm thấy chứng thư số!", noCert.Message);
            Exception noId = Assert.Throws<Exception>(() => XmlService.SignXml("<HSTH01BH><DS_CHITIET /></HSTH01BH>", cert.SerialNumber));
            Assert.Equal("Không tìm thấy node có Id!", noId.Message);
        }

        private static void AssertOneValidSignature(string xml, string id)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace stays as it was signed, because reformatting would change the digest and
            // make CheckSignature fail.
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);
            XmlNodeList signatures = doc.GetElementsByTagName("Signature");
            Assert.Equal(1, signatures.Count);
            XmlElement signature = (XmlElement)signatures[0];
            Assert.Equal("CHUKYDONVI", signature.ParentNode.Name);
            Assert.Equal("CHUKYDONVI-" + id, signature.GetAttribute("Id"));
            SignedXml signed = new SignedXml(doc);
            signed.LoadXml(signature);
            // With no argument, CheckSignature verifies against the key info inside the signature,
            // so the signature must carry its key or certificate.
            Assert.True(signed.CheckSignature());
        }
    }
}

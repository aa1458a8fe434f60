/*
 * Builds an XML document from a DataTable and signs XML strings with an XML-DSig signature using a
 * certificate from the current user's personal store. ConvertToXml_C79 makes an HSTH01BH root
 * holding DS_CHITIET, which carries a generated Id, and an empty CHUKYDONVI element. SignXml signs
 * the first element with an Id plus a SigningTime object, then puts the Signature inside
 * CHUKYDONVI. SaveXml writes either string to disk, so conversion output can go straight to
 * SignXml and then to a file.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Xml.Linq;

using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;


namespace DoiChieuTT12
{
    class XmlService
    {
        public static string ConvertToXml_C79(DataTable dt)
        {
            // A null or empty table gives an empty string, and SaveXml then writes nothing.
            if (dt == null || dt.Rows.Count == 0) return "";

            // A fresh GUID per call gives SignXml's reference a unique target.
            string id = "Id-" + Guid.NewGuid().ToString();

            // Each row becomes one CHITIET_HS01BH whose children are named after the columns, so
            // every column name must be a valid XML name or XElement throws.
            XElement doc = new XElement("DS_CHITIET",
                new XAttribute("Id", id),

                dt.AsEnumerable().Select(row =>
                    new XElement("CHITIET_HS01BH",
                        dt.Columns.Cast<DataColumn>().Select(col =>
                            new XElement(col.ColumnName,
                                FormatValue_C79(row[col])
                            )
                        )
                    )
                )
            );

            // Empty placeholder that SignXml fills with the Signature.
            XElement chuky = new XElement("CHUKYDONVI");

            XElement hstl = new XElement("HSTH01BH", doc, chuky);

            XDocument final = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                hstl
            );

            return final.ToString();
        }


        private static object FormatValue_C79(object value)
        {
            if (value == DBNull.Value || value == null) return "";

            // Dates keep year through minute as 12 digits and drop seconds.
            if (value is DateTime dt)
            {
                return dt.ToString("yyyyMMddHHmm");
            }

            return value.ToString().Trim();
        }

        private static string FormatValue(object value)
        {
            if (value == null || value == DBNull.Value) return "";

            return value.ToString().Trim();
        }


        public static void SaveXml(string xmlContent, string path)
        {
            // With empty content any existing file at the path is left as it is.
            if (string.IsNullOrEmpty(xmlContent)) return;
            File.WriteAllText(path, xmlContent, Encoding.UTF8);
        }

        public static X509Certificate2 GetCertificateBySerial(string serial)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 cert in store.Certificates)
            {
                // SignXml strips spaces and upper-cases the serial first, so a pasted "0a 1b"
                // matches "0A1B".
                if (cert.SerialNumber.Equals(serial, StringComparison.OrdinalIgnoreCase))
                {
                    return cert;
                }
            }

            // A null result makes SignXml throw.
            return null;
        }

        public static string SignXml(string xml, string serial)
        {
            serial = serial.Replace(" ", "").ToUpper();

            X509Certificate2 cert = GetCertificateBySerial(serial);
            if (cert == null) throw new Exception("Không tìm thấy chứng thư số!");

            XmlDocument doc = new XmlDocument();
            // Whitespace is kept exactly as loaded, because the digest covers it.
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);

            // xoá chữ ký cũ
            foreach (XmlNode node in doc.GetElementsByTagName("Signature").Cast<XmlNode>().ToList())
                node.ParentNode.RemoveChild(node);

            // node CHUKYDONVI
            XmlNode chukyNode = doc.SelectSingleNode("//CHUKYDONVI");

            // nếu chưa có thì tạo
            if (chukyNode == null)
            {
                chukyNode = doc.CreateElement("CHUKYDONVI");
                // The element is appended to the root when the input lacks it.
                doc.DocumentElement.AppendChild(chukyNode);
            }
            else
            {
                // ✅ XÓA HẾT NODE CŨ tránh đè chữ ký
                chukyNode.RemoveAll();
            }

            // node có Id
            XmlElement target = doc.GetElementsByTagName("*")
                .Cast<XmlElement>()
                .FirstOrDefault(x => x.HasAttribute("Id"));

            // The target is the first element in document order with an Id. In ConvertToXml_C79
            // output that is DS_CHITIET, because the root has no Id.
            if (target == null)
                throw new Exception("Không tìm thấy node có Id!");

            string id = target.GetAttribute("Id");

            SignedXml signed = new SignedXml(doc);
            signed.SigningKey = cert.PrivateKey;

            Reference reference = new Reference();
            reference.Uri = "#" + id;

            // This drops any Signature inside the referenced element before digesting, then
            // canonicalizes.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());

            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            signed.AddReference(reference);

            // Object
            string signId = "CHUKYDONVI-" + id;
            // For id "Id-X", signId is "CHUKYDONVI-Id-X" and objectId is "Object-CHUKYDONVI-Id-X".
            string objectId = "Object-" + signId;

            XmlElement obj = doc.CreateElement("Object", "http://www.w3.org/2000/09/xmldsig#");
            obj.SetAttribute("Id", objectId);

            XmlElement sigProps = doc.CreateElement("SignatureProperties");
            XmlElement sigProp = doc.CreateElement("SignatureProperty");

            sigProp.SetAttribute("Target", "#" + signId);
            sigProp.SetAttribute("Id", "SignatureProperty-" + signId);

            XmlElement signingTime = doc.CreateElement("SigningTime");
            // Local time is written without a zone offset.
            signingTime.InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            sigProp.AppendChild(signingTime);
            sigProps.AppendChild(sigProp);
            obj.AppendChild(sigProps);

            System.Security.Cryptography.Xml.DataObject dataObj = new System.Security.Cryptography.Xml.DataObject();
            dataObj.Data = obj.ChildNodes;
            dataObj.Id = objectId;
            // The properties go into a ds:Object inside the signature with objectId, so the second
            // reference can resolve it.
            signed.AddObject(dataObj);

            Reference refObj = new Reference();
            refObj.Uri = "#" + objectId;
            refObj.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            // This second reference puts the signing time under the signature too.
            signed.AddReference(refObj);

            // KeyInfo
            KeyInfo keyInfo = new KeyInfo();
            // The certificate is embedded so a verifier can check the signature without the store.
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signed.KeyInfo = keyInfo;

            signed.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            signed.ComputeSignature();

            XmlElement sigElement = signed.GetXml();
            // The Id is set after signing. It is not part of SignedInfo, so the signature value
            // stays valid.
            sigElement.SetAttribute("Id", signId);

            // 🔥 QUAN TRỌNG: append vào node CHUKYDONVI
            chukyNode.AppendChild(doc.ImportNode(sigElement, true));

            using (StringWriter sw = new StringWriter())
            using (XmlTextWriter xw = new XmlTextWriter(sw))
            {
                // No indentation is added, so the signed content is written unchanged.
                xw.Formatting = Formatting.None;
                doc.WriteTo(xw);
                return sw.ToString();
            }
        }

    }
}

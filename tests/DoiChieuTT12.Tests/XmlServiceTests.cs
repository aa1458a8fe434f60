/*
 * Tests how ConvertToXml_C79 lays out and formats table data and what SaveXml writes, using
 * in-memory tables and a temporary file.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DoiChieuTT12.Tests
{
    public class XmlServiceTests
    {
        [Fact]
        public void ConvertToXml_C79_WritesOneChitietPerRow()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("HO_TEN", typeof(string));
            dt.Columns.Add("NGAY_VAO", typeof(DateTime));
            // The padding here must be trimmed from the output.
            dt.Rows.Add("  Nguyen Van A  ", new DateTime(2026, 3, 5, 8, 9, 0));
            dt.Rows.Add("Tran Thi B", DBNull.Value);

            XElement root = XDocument.Parse(XmlService.ConvertToXml_C79(dt)).Root;

            Assert.Equal("HSTH01BH", root.Name.LocalName);
            XElement ds = root.Element("DS_CHITIET");
            Assert.StartsWith("Id-", (string)ds.Attribute("Id"));
            XElement[] rows = ds.Elements("CHITIET_HS01BH").ToArray();
            Assert.Equal(2, rows.Length);
            // Child elements take the table's column names, in column order.
            Assert.Equal(new[] { "HO_TEN", "NGAY_VAO" }, rows[0].Elements().Select(e => e.Name.LocalName));
            Assert.Equal("Nguyen Van A", rows[0].Element("HO_TEN").Value);
            // Dates are written as yyyyMMddHHmm, with no separators.
            Assert.Equal("202603050809", rows[0].Element("NGAY_VAO").Value);
            Assert.Equal("", rows[1].Element("NGAY_VAO").Value);
            Assert.Equal("", root.Element("CHUKYDONVI").Value);
            // A table with the same columns but no rows gives an empty string, not an empty
            // document.
            Assert.Equal("", XmlService.ConvertToXml_C79(dt.Clone()));
        }

        [Fact]
        public void SaveXml_WritesContentAndSkipsEmpty()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                XmlService.SaveXml("<HSTH01BH>Lê</HSTH01BH>", path);
                // The content is written exactly as given, with no declaration added.
                Assert.Equal("<HSTH01BH>Lê</HSTH01BH>", File.ReadAllText(path));
                File.Delete(path);

                // Empty content writes nothing, so the file deleted above must stay absent.
                XmlService.SaveXml("", path);
                Assert.False(File.Exists(path));
            }
            finally
            {
                // This runs even when an assertion fails; File.Delete does not throw when the file
                // is already gone.
                File.Delete(path);
            }
        }
    }
}

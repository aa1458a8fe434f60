/*
 * Builds a two-row table, turns it into XML with XmlService, signs it with the certificate whose
 * serial is the first argument, and saves it to the path in the second argument.
 */
using System;
using System.Data;

namespace DoiChieuTT12
{
    class Program
    {
        static int Main(string[] args)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("MA_BN", typeof(string));
            dt.Columns.Add("HO_TEN", typeof(string));
            dt.Columns.Add("NGAY_VAO", typeof(DateTime));
            dt.Columns.Add("T_TONGCHI", typeof(decimal));
            dt.Rows.Add("BN001", "Nguyễn Văn An", new DateTime(2026, 11, 2, 8, 30, 0), 1250000m);
            // The DBNull date in this row comes out as an empty element.
            dt.Rows.Add("BN002", "Trần Thị Bình", DBNull.Value, 480000m);

            string xml = XmlService.ConvertToXml_C79(dt);

            string signed;
            // Any failure here, including a missing argument or an unknown serial, prints its
            // message and returns exit code 1.
            try
            {
                signed = XmlService.SignXml(xml, args[0]);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            XmlService.SaveXml(signed, args[1]);
            Console.WriteLine(args[1]);
            return 0;
        }
    }
}

// Stand-in for the report library (DevExpress.XtraReports, DevExpress.Utils.Extensions). A report
// renderer is not rebuilt: a report keeps its layout text and exports a plain PDF (standard
// Helvetica, text only) with that text, its parameters as Name: Value, and for each table of
// DataSource its name and a line per row. A character the font lacks prints as '?'.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DevExpress.XtraReports.Parameters
{
    public class Parameter
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public object Value { get; set; }
        public bool Visible { get; set; }
    }
}

namespace DevExpress.XtraReports.UI
{
    using DevExpress.XtraReports.Parameters;

    public class XtraReport
    {
        private const int LinesPerPage = 60, CharsPerLine = 95;
        private string _layout = "";
        private List<string> _lines;

        public List<Parameter> Parameters { get; } = new List<Parameter>();
        public object DataSource { get; set; }

        /// <summary>
        /// Keeps the stream's whole text and prints it as the report's opening lines, whereas a
        /// DevExpress report reads the stream as a saved report definition and builds its bands and
        /// controls from it.
        /// </summary>
        public void LoadLayout(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                _layout = reader.ReadToEnd();
        }

        public void CreateDocument()
        {
            var lines = new List<string>(_layout.Replace("\r\n", "\n").Split('\n'));
            // Every parameter is printed as Name: Value whatever its Visible setting, whereas a
            // DevExpress report shows a parameter's value only where a control in its layout is
            // bound to it.
            foreach (Parameter p in Parameters)
                lines.Add(p.Name + ": " + Convert.ToString(p.Value, CultureInfo.InvariantCulture));

            var tables = DataSource is DataSet ? ((DataSet)DataSource).Tables.Cast<DataTable>()
                : DataSource is DataTable ? new[] { (DataTable)DataSource } : new DataTable[0];
            foreach (DataTable table in tables)
            {
                lines.Add(table.TableName);
                foreach (DataRow row in table.Rows)
                    lines.Add(string.Join(" | ", row.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
            }

            _lines = new List<string>();
            foreach (string line in lines)
                for (int i = 0; i == 0 || i < line.Length; i += CharsPerLine)
                    _lines.Add(line.Substring(i, Math.Min(CharsPerLine, line.Length - i)));
        }

        public void ExportToPdf(Stream stream)
        {
            if (_lines == null) CreateDocument();

            var pages = new List<string>();
            for (int first = 0; first == 0 || first < _lines.Count; first += LinesPerPage)
            {
                var content = new StringBuilder("BT /F1 10 Tf 12 TL 40 800 Td\n");
                foreach (string line in _lines.Skip(first).Take(LinesPerPage))
                    content.Append('(').Append(PdfText(line)).Append(") Tj T*\n");
                pages.Add(content.Append("ET").ToString());
            }

            // objects: 1 catalog, 2 page tree, 3 font, then a page and its content for each page
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (int i = 0; i < pages.Count; i++)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + pages[i].Length + " >>\nstream\n" + pages[i] + "\nendstream");
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");

            byte[] bytes = Encoding.ASCII.GetBytes(pdf.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>A PDF string literal in WinAnsi: printable ASCII as is, Latin-1 as octal escapes, else '?'.</summary>
        private static string PdfText(string line)
        {
            var sb = new StringBuilder();
            foreach (char c in line)
            {
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
                else if (c >= ' ' && c <= '~') sb.Append(c);
                else if (c >= 160 && c <= 255) sb.Append('\\').Append(Convert.ToString(c, 8));
                else sb.Append(c == '\t' ? ' ' : '?');
            }
            return sb.ToString();
        }
    }
}

namespace DevExpress.Utils.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source) action(item);
        }
    }
}

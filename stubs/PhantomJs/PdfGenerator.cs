// Stand-in for the PhantomJS PDF renderer (PdfGenerator): no browser engine runs here. It writes a
// real one-page PDF with the text of the HTML (tags dropped) to {outputFolder}/{fileName}.html.pdf,
// the path its callers expect, and returns that path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SPA_API.DataAccess
{
    public class PdfGenerator
    {
        private readonly string phantomJsRootPath;

        public PdfGenerator(string phantomJsRootPath)
        {
            this.phantomJsRootPath = phantomJsRootPath;
        }

        /// <summary>
        /// Unlike a browser render, this keeps no layout, images or styling: only the first 50
        /// non-blank text lines go onto one 595 by 842 point page, whatever size is given.
        /// </summary>
        public string GeneratePdf(string html, string outputFolder, string fileName, string size)
        {
            var text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html ?? "", "<br\\s*/?>|</tr>|</p>", "\n"), "<[^>]*>", " "));
            var lines = text.Split('\n').Select(l => Regex.Replace(l, "\\s+", " ").Trim()).Where(l => l.Length > 0).Take(50);
            var content = new StringBuilder("BT /F1 11 Tf 40 800 Td 14 TL\n");
            foreach (var line in lines)
                content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            content.Append("ET");
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {Encoding.Latin1.GetByteCount(content.ToString())} >>\nstream\n{content}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

            Directory.CreateDirectory(outputFolder);
            var path = Path.Combine(outputFolder, fileName + ".html.pdf");
            File.WriteAllBytes(path, Encoding.Latin1.GetBytes(pdf.ToString()));
            return path;
        }
    }
}

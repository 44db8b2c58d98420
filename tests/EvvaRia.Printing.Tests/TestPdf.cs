/*
 * Object 1 is the catalog, object 2 the page tree, and objects 3 onward one page each, all with
 * the same media box. Byte offsets are taken from the builder length, which is correct because the
 * text is ASCII and is encoded one byte per character.
 */
using System.Text;

namespace EvvaRia.Printing.Tests;

/// <summary>Writes a plain PDF with blank pages of the given sizes in millimetres.</summary>
internal static class TestPdf
{
    public static byte[] Create(int pages, double heightMillimeters = 200, double widthMillimeters = 80)
    {
        // An inch is 25.4 mm and 72 points, so the default 80 mm width becomes 226.77 points.
        static string Points(double millimeters) => (millimeters / 25.4 * 72).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Count {pages} /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(id => id + " 0 R"))}] >>",
        };
        objects.AddRange(Enumerable.Repeat($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Points(widthMillimeters)} {Points(heightMillimeters)}] >>", pages));
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the required free entry, so the table and /Size count one more than the
        // objects.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}

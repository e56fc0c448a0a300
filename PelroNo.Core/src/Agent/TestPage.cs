using System.Globalization;
using System.Text;
using PelroNo.Core.Discovery;

namespace PelroNo.Core.Agent;

/// <summary>
/// The test page the user can print on a printer from the device UI. The language decides the
/// bytes. Deterministic — the caller passes the clock.
/// </summary>
public static class TestPage
{
    public static byte[] For(PrinterLanguage language, string printerName, DateTimeOffset at)
    {
        // Sanitized once here, so the same safe name goes into ZPL, EPL and PDF alike.
        var name = Sanitize(printerName);
        // UTC plus the invariant culture makes the output identical on any PC for the same input.
        var when = at.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);

        // Any language other than ZPL or EPL falls through to the PDF page.
        return language switch
        {
            PrinterLanguage.Zpl => Encoding.ASCII.GetBytes(
                "^XA" +
                "^CI28" +
                "^FO40,40^A0N,40,40^FDTorvedor Print test^FS" +
                $"^FO40,100^A0N,28,28^FD{name}^FS" +
                $"^FO40,150^A0N,28,28^FD{when}^FS" +
                "^XZ\n"),
            PrinterLanguage.Epl => Encoding.ASCII.GetBytes(
                "\n" +
                "N\n" +
                "A40,40,0,4,1,1,N,\"PelroNo test\"\n" +
                $"A40,100,0,3,1,1,N,\"{name}\"\n" +
                $"A40,150,0,3,1,1,N,\"{when}\"\n" +
                "P1\n"),
            _ => Pdf("PelroNo test - " + name + " - " + when)
        };
    }

    /// <summary>
    /// Text-field markers and control characters are the printer's language. A printer name like
    /// "a^MM5" would otherwise re-route the test page into the printer's own settings mode.
    /// </summary>
    private static string Sanitize(string text) => new(
        (text ?? string.Empty).Where(c => c is >= ' ' and <= '~' and not ('^' or '~' or '"' or '\\' or '(' or ')')).ToArray());

    /// <summary>A single-page PDF with one line of Helvetica. No font files, no rasterization.</summary>
    private static byte[] Pdf(string line)
    {
        // Sanitize has removed parentheses and backslashes, so the name cannot end the PDF string
        // literal early. Length counts chars, which equals bytes only because the text is ASCII.
        var stream = "BT /F1 18 Tf 72 770 Td (" + line + ") Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream"
        ];

        // Offsets are taken as char counts. They are valid byte offsets only because every
        // character is ASCII and the final encoding is ASCII.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each offset marks the start of the "N 0 obj" header, which is where the xref entry
            // must point.
            offsets.Add(pdf.Length);
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free-list head, so the table and /Size hold objects.Length + 1 entries;
        // here that is 6.
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // D10 padding keeps each xref entry at exactly 20 bytes, for example "0000000009 00000 n
        // \n".
        foreach (var offset in offsets) pdf.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        // ASCII keeps the byte positions equal to the char positions recorded above.
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PdfPigParsers.Tests
{
    /// <summary>
    /// Makes a small PDF in memory for a test: text placed at coordinates (points, Y from the
    /// bottom of an A4 page), lines that rule a table, more pages and embedded files.
    /// </summary>
    public sealed class TestPdf
    {
        public const float Width = 595, Height = 842;
        private readonly List<List<Action<PdfContentByte, BaseFont>>> _pages = new() { new() };
        private readonly Dictionary<string, byte[]> _attachments = new();
        private bool _garbled;
        private readonly Rectangle _size;

        /// <summary>A4 pages; landscape turns them (842 wide, 595 high).</summary>
        public TestPdf(bool landscape = false)
        {
            _size = landscape ? new Rectangle(Height, Width) : new Rectangle(Width, Height);
        }

        public TestPdf Text(float x, float y, string text, float size = 9)
        {
            _pages[^1].Add((cb, font) =>
            {
                cb.BeginText();
                cb.SetFontAndSize(font, size);
                cb.SetTextMatrix(x, y);
                cb.ShowText(_garbled ? Encoding.GetEncoding(1252).GetString(Encoding.GetEncoding(1257).GetBytes(text)) : text);
                cb.EndText();
            });
            return this;
        }

        /// <summary>
        /// Writes text with Helvetica in another code page (e.g. BaseFont.CP1252), as PDFs whose
        /// font says Western for Baltic text, so that "Iš" is read back as "Ið".
        /// </summary>
        public TestPdf Text(float x, float y, string text, float size, string encoding)
        {
            var font = BaseFont.CreateFont(BaseFont.HELVETICA, encoding, false);
            _pages[^1].Add((cb, _) =>
            {
                cb.BeginText();
                cb.SetFontAndSize(font, size);
                cb.SetTextMatrix(x, y);
                cb.ShowText(text);
                cb.EndText();
            });
            return this;
        }

        /// <summary>
        /// Writes text in a font that PdfPig reads back character for character, control
        /// characters too, as it reads the labels of some suppliers' subset fonts
        /// (e.g. "0RNơMLPR\u0003VXPD\u001D" for "Mokėjimo suma:").
        /// </summary>
        public TestPdf Glyphs(float x, float y, string text)
        {
            var encoding = "# simple 20 " + string.Join(" ", text.Distinct().Select(c => ((int)c).ToString("x4")));
            _pages[^1].Add((cb, font) =>
            {
                cb.BeginText();
                cb.SetFontAndSize(BaseFont.CreateFont(BaseFont.HELVETICA, encoding, false), 9);
                cb.SetTextMatrix(x, y);
                cb.ShowText(text);
                cb.EndText();
            });
            return this;
        }

        /// <summary>Writes each line below the last, starting at (x, y).</summary>
        public TestPdf Lines(float x, float y, params string[] lines)
        {
            foreach (var line in lines)
            {
                Text(x, y, line);
                y -= 12;
            }
            return this;
        }

        /// <summary>Rules a table: a vertical line at each x and a horizontal line at each y.</summary>
        public TestPdf Grid(float[] xs, float[] ys)
        {
            _pages[^1].Add((cb, font) =>
            {
                foreach (var x in xs) { cb.MoveTo(x, ys[0]); cb.LineTo(x, ys[^1]); }
                foreach (var y in ys) { cb.MoveTo(xs[0], y); cb.LineTo(xs[^1], y); }
                cb.Stroke();
            });
            return this;
        }

        /// <summary>Writes the rows of a table; each cell's text starts 2 points inside its column.</summary>
        public TestPdf Row(float[] xs, float y, params string[] cells)
        {
            for (var i = 0; i < cells.Length; i++)
            {
                if (!string.IsNullOrEmpty(cells[i])) Text(xs[i] + 2, y, cells[i]);
            }
            return this;
        }

        public TestPdf NewPage()
        {
            _pages.Add(new());
            return this;
        }

        public TestPdf Attach(string name, byte[] data)
        {
            _attachments[name] = data;
            return this;
        }

        /// <summary>
        /// Writes all text as Windows-1257 bytes under a Helvetica that declares WinAnsi, as some
        /// invoices do: readers then see "à" for "ą", "ð" for "š" and so on.
        /// </summary>
        public TestPdf Garbled()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _garbled = true;
            return this;
        }

        public byte[] Bytes()
        {
            using var stream = new MemoryStream();
            var document = new Document(_size);
            var writer = PdfWriter.GetInstance(document, stream);
            document.Open();
            var font = BaseFont.CreateFont(BaseFont.HELVETICA, _garbled ? BaseFont.CP1252 : BaseFont.CP1257, false);
            foreach (var attachment in _attachments)
            {
                writer.AddFileAttachment(attachment.Key, PdfFileSpecification.FileEmbedded(writer, attachment.Key, attachment.Key, attachment.Value));
            }
            for (var i = 0; i < _pages.Count; i++)
            {
                if (i > 0) document.NewPage();
                writer.PageEmpty = false;
                foreach (var draw in _pages[i]) draw(writer.DirectContent, font);
            }
            document.Close();
            return stream.ToArray();
        }

        /// <summary>Writes the PDF to a new temporary file and gives its path.</summary>
        public string Save()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            File.WriteAllBytes(path, Bytes());
            return path;
        }
    }
}

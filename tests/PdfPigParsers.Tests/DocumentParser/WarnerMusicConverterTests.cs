/*
 * Runs one converter directly on a PdfConverterContext built from a landscape invoice, with the
 * packing list passed as followingPdfBytes. CanParse must accept the context first. Parse then has
 * to read the labelled header values, the recipient block, the issuer codes from the footer, a
 * thirteen-column items table and the serial numbers.
 */
using System.Linq;
using PdfPigDocumentParser.Converters;
using PdfPigDocumentParser.Converters.Evlavia;
using PdfPigDocumentParser.Enums;
using Xunit;
using static System.FormattableString;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class WarnerMusicConverterTests
    {
        [Fact]
        public void ParsesInvoiceOnAContext()
        {
            // A landscape Finnish invoice: its values stand right of their labels, the items table
            // has thirteen columns (8 quantity, 11 net unit price) and amounts use a decimal comma.
            float[] xs = { 40, 70, 100, 170, 290, 340, 400, 470, 520, 570, 630, 690, 760 };
            // Labels at x 560 and values at x 650 start at the same height and step together, so
            // each value lines up with its label.
            var bytes = new TestPdf(landscape: true)
                .Lines(560, 510, "Lasku Nro.:", "Päiväys", "Eräpäivä:", "Asiakasnumero").Lines(650, 510, "90012345", "15.01.2024", "29.02.2024", "100200")
                .Lines(150, 560, "Laskutusosoite", "Evlavia UAB", "Gedimino pr. 10", "LT-01103 Vilnius", "Lithuania", "Tel. 852000000", "VAT:").Text(230, 488, "LT100000003")
                .Row(xs, 440, "Pos.", "Rivi", "Tuote", "Nimike", "Muoto", "Label", "Julk.", "Kpl", "Määrä", "Listahinta", "Ale", "Net", "Yhteensä")
                .Row(xs, 424, "1", "10", "0190295", "Album A", "CD", "WM", "2024", "1", "2", "12,50", "0%", "10,00", "20,00")
                .Row(xs, 412, "2", "20", "0190296", "Album B", "LP", "WM", "2024", "1", "3", "20,00", "0%", "15,00", "45,00")
                .Text(470, 380, "Määrä Yhteensä").Text(760, 380, "65,00")
                .Text(40, 60, "Postiosoite").Lines(200, 60, "Y-tunnus: 1234567-8", "ALV-rek./VAT No.: FI12345678")
                .Bytes();
            // The packing list: an entry closes on its count row; one without "SN:" has no serials.
            float[] px = { 40, 100, 160 };
            var packing = new TestPdf()
                .Text(40, 760, "PALLET No: 1")
                .Row(px, 740, "1", "2", "Album A (SN: A1, A2)")
                .Row(px, 728, "2", "1", "Poster")
                .Row(px, 716, "3", "3", "Album B (SN: B1, B2, B3)")
                .Text(40, 690, "TOTAL")
                .Bytes();
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
            // followingPdfBytes is where the converter reads serial numbers from.
            var context = new PdfConverterContext(pdf, bytes, followingPdfBytes: packing);
            var converter = new WarnerMusicConverter();

            Assert.True(converter.CanParse(context));
            var doc = converter.Parse(context);
            Assert.Equal(ParsedPdfDocumentType.WarnerMusic, doc.Type);
            // Dates are read in the day.month.year form printed beside "Päiväys" and "Eräpäivä:".
            Assert.Equal("90012345 2024-01-15 2024-02-29", $"{doc.DocumentNumber} {doc.DocumentDate:yyyy-MM-dd} {doc.PayUntil:yyyy-MM-dd}");
            // Both issuer codes come from the footer line, after "Y-tunnus:" and "ALV-rek./VAT
            // No.:".
            Assert.Equal("1234567-8|FI12345678", doc.Issuer.Code + "|" + doc.Issuer.VatCode);
            // The address is only the street line after the name; the postcode, country, phone and
            // VAT lines are not part of it.
            Assert.Equal("Evlavia UAB|Gedimino pr. 10|LT100000003", string.Join("|", doc.Recipient.Title, doc.Recipient.Address, doc.Recipient.VatCode));
            // The quantity is the "Määrä" column (2 and 3), not "Kpl" (1), and UnitPrice is "Net"
            // (10,00 and 15,00), not "Listahinta".
            Assert.Equal(new[] { "1 0190295 Album A 2 10.00", "2 0190296 Album B 3 15.00" },
                doc.Items.Select(i => Invariant($"{i.Index} {i.Code} {i.Title} {i.Quantity} {i.UnitPrice}")));
            // Serials keep their printed order and their entry's title, and the entry without
            // "SN:" adds none.
            Assert.Equal("Album A:A1 Album A:A2 Album B:B1 Album B:B2 Album B:B3", string.Join(" ", doc.UnknownSerials.Select(s => $"{s.Key}:{s.Value}")));
            Assert.Empty(doc.ParseData);
        }
    }
}

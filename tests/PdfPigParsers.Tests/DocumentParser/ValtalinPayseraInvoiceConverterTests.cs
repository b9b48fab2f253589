/*
 * Builds a sale document whose bold labels come out of PdfPig as glyph codes, with a ruled items
 * table below the header. It checks that detection picks the expected type and that
 * AssertInvoice's fields are read. The theory draws the items either on the same page or on a
 * second page after a copy of the header text. Invoice and AssertInvoice are internal and static,
 * so the same document and checks can be used outside this class.
 */
using System;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;
using static System.FormattableString;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class ValtalinPayseraInvoiceConverterTests
    {
        /// <summary>
        /// A Valtalin sale document. Its bold labels come out of PdfPig as glyph codes
        /// ("0RNơMLPR\u0003VXPD\u001D" is "Mokėjimo suma:"); the items table's ruled header row
        /// starts at headerTop, "Kvito Nr." stands at 600. With itemsOnSecondPage a first page
        /// carries the same text with no items table.
        /// </summary>
        internal static byte[] Invoice(float headerTop, bool itemsOnSecondPage = false)
        {
            // There are ten edges for nine columns; Row gets nine cells, and Grid uses the last
            // edge to close the table.
            float[] xs = { 30, 50, 180, 240, 275, 315, 365, 410, 465, 525 };
            // With itemsOnSecondPage, Page draws the header text on page one, NewPage starts page
            // two, and Page draws the same text again above the table. Both pages therefore carry
            // every label, while only the second has items.
            var pdf = itemsOnSecondPage ? Page(new TestPdf()).NewPage() : new TestPdf();
            return Page(pdf)
                .Grid(xs, new[] { headerTop, headerTop - 26, headerTop - 42, headerTop - 58 })
                .Row(xs, headerTop - 17, "Nr.", "Pavadinimas", "Kodas", "Vnt.", "Kiekis", "Kaina", "Nuol.", "Su nuol.", "Suma")
                .Row(xs, headerTop - 37, "1", "Kava", "K-1", "vnt", "2", "10.00", "0", "10.00", "20.00")
                .Row(xs, headerTop - 53, "2", "Arbata", "A-2", "vnt", "3", "5.00", "0", "5.00", "15.00")
                .Bytes();
        }

        private static TestPdf Page(TestPdf pdf)
        {
            // Each glyph-coded label is followed by plain text at the same height holding its
            // value, so values are found by matching the label in its glyph form.
            return pdf
                .Lines(40, 785, "UAB Valtalin", "Gedimino pr. 1, Vilnius", "Telefonas, faksas: 852000000")
                .Glyphs(40, 749, "ƲPRQơV NRGDV").Text(110, 749, "300000001")
                .Glyphs(40, 737, "390 PRNơWRMR NRGDV").Text(160, 737, "LT100000001")
                .Lines(40, 725, "Bankas: Swedbank", "Banko kodas: 73000")
                .Lines(330, 782, "Dok. Nr: VAL-0001", "Data: 2024-01-15")
                .Glyphs(40, 660, "3LUNơMDV").Text(90, 660, "UAB Pirkėjas")
                .Glyphs(40, 648, "ƲPRQơV NRGDV").Text(110, 648, "300000002")
                .Glyphs(40, 636, "ƲPRQơV 390 NRGDV").Text(130, 636, "LT100000002")
                .Text(40, 624, "Adresas: Laisvės al. 5, Kaunas").Text(40, 600, "Kvito Nr. 1234")
                .Lines(330, 464, "Suma be PVM:", "PVM 21%:").Lines(450, 464, "35.00", "7.35", "42.35")
                .Glyphs(330, 440, "0RNơMLPR\u0003VXPD\u001D")
                .Glyphs(330, 404, "0RNơWL\u0003LNL\u001D").Text(450, 404, "2024-02-14")
                .Glyphs(40, 384, "6ąVNDLWą\u0003LãUDãơ\u001D\u0003\u0003").Text(130, 384, "Jonas Jonaitis");
        }

        /// <summary>Checks what both Valtalin sale converters read from Invoice.</summary>
        internal static void AssertInvoice(PdfPigDocumentParser.Models.ParsedPdfDocument doc)
        {
            // The dates come from "Data:" and from the glyph-coded label at 404, not from the
            // document number.
            Assert.Equal("VAL-0001 2024-01-15 2024-02-14 Jonas Jonaitis", $"{doc.DocumentNumber} {doc.DocumentDate:yyyy-MM-dd} {doc.PayUntil:yyyy-MM-dd} {doc.IssuedBy}");
            // Invariant fixes '.' as the decimal mark whatever the culture; "35.00" also shows the
            // parsed decimal kept its two decimal places. The 21 comes from "PVM 21%:", and 2 × 10
            // + 3 × 5 = 35, × 1.21 = 42.35.
            Assert.Equal("35.00 21 42.35", Invariant($"{doc.Total} {doc.TaxPercent} {doc.TotalWTax}"));
            Assert.Equal("UAB Valtalin|300000001|LT100000001", string.Join("|", doc.Issuer.Title, doc.Issuer.Code, doc.Issuer.VatCode));
            Assert.Equal("UAB Pirkėjas|300000002|LT100000002|Laisvės al. 5, Kaunas", string.Join("|", doc.Recipient.Title, doc.Recipient.Code, doc.Recipient.VatCode, doc.Recipient.Address));
            // The discount columns "Nuol." and "Su nuol." are not part of the expected text;
            // UnitPrice comes from "Kaina".
            Assert.Equal(new[] { "1 Kava K-1 vnt 2 10.00 20.00", "2 Arbata A-2 vnt 3 5.00 15.00" },
                doc.Items.Select(i => Invariant($"{i.Index} {i.Title} {i.Code} {i.Unit} {i.Quantity} {i.UnitPrice} {i.Total}")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ParsesSaleDocumentWithHeaderAboveItsItemsArea(bool itemsOnSecondPage)
        {
            // A headerTop of 580 puts the table's top rule below "Kvito Nr." at 600.
            using var parser = new PdfDocumentParser(Invoice(580, itemsOnSecondPage));

            Assert.Equal(ParsedPdfDocumentType.ValtalinSaleDocument, parser.GetConverterType());
            AssertInvoice(parser.Parse());
        }
    }
}

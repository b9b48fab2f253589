/*
 * Builds one synthetic invoice page and checks that the document parser detects its layout and
 * reads every part of it. That covers the header number and dates, the totals including an
 * extra-cost line, the issuer and recipient blocks, and two item rows. Each item row is followed
 * by an EAN barcode line, and the first item also has two serial-number rows.
 */
using System;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class AlsoInvoiceConverterTests
    {
        [Fact]
        public void Parse_AlsoInvoice_ReadsHeaderTotalsPartiesAndItems()
        {
            // Column x positions for the item table: item rows fill all nine, while the header row
            // and the EAN and serial rows fill only the first few.
            float[] xs = { 30, 110, 200, 340, 380, 410, 440, 475, 525 };
            // Party blocks are stacked in the left column, header label/value pairs sit at the
            // right, and the totals rows come after the items.
            var bytes = new TestPdf()
                .Text(330, 800, "PVM skaita-fakt!ra")
                .Lines(40, 800, "UAB ALSO Lietuva", "Imones kodas 111111111", "PVM kodas: LT111111111", "Ukmerges g. 1, Vilnius", "",
                    "Sskaitos gav\"jas", "UAB Pirkejas", "Gedimino pr. 2", "Vilnius", "Pristatymo adresas")
                .Row(new float[] { 330, 450 }, 776, "Numeris OCR", "900123")
                .Row(new float[] { 330, 450 }, 764, "Data", "01.02.2024")
                .Row(new float[] { 330, 450 }, 752, "Mok\"jimo terminas", "15.02.2024")
                .Row(xs, 655, "Prek\"s kodas", "U&sakymo nr.", "Apra%ymas")
                .Row(xs, 640, "ABC-1001", "PO-4500012345", "Skeneris X1", "vnt", "21", "CN", "2", "100,00", "200,00")
                .Row(xs, 628, "", "", "EAN kodas: 4001234567890")
                .Row(xs, 616, "Serijinis numeris", "SN0001")
                .Row(xs, 604, "Serijinis numeris", "SN0002")
                .Row(xs, 592, "XYZ-2002", "PO-4500012345", "Spausdintuvas Y2", "vnt", "21", "DE", "1", "50,00", "50,00")
                .Row(xs, 580, "", "", "EAN kodas: 4007654321098")
                .Text(30, 570, "Paruo%imo pristatymo i%laidos").Text(527, 570, "10,00")
                .Row(new float[] { 300, 360, 420, 525 }, 550, "Net Suma", "", "", "260,00")
                .Row(new float[] { 300, 360, 420, 525 }, 538, "PVM", "tarifas", "21 %", "54,60")
                .Row(new float[] { 300, 360, 420, 525 }, 526, "VISO SUMA PVM", "", "EUR", "314,60")
                .Bytes();

            using var parser = new PdfDocumentParser(bytes);
            Assert.Equal(ParsedPdfDocumentType.Also, parser.GetConverterType());
            // Header dates are written day.month.year.
            var document = parser.Parse();

            Assert.Equal("900123", document.DocumentNumber);
            Assert.Equal(new DateTime(2024, 2, 1), document.DocumentDate);
            Assert.Equal(new DateTime(2024, 2, 15), document.PayUntil);
            // The extra-cost line's 10,00 is kept apart from the items, yet the net total counts
            // it: 200,00 + 50,00 + 10,00 = 260,00. VAT at 21 % is 54,60, giving 314,60.
            Assert.Equal(10.00m, document.AdditionalExpenses);
            Assert.Equal(260.00m, document.Total);
            Assert.Equal(21m, document.TaxPercent);
            Assert.Equal(314.60m, document.TotalWTax);
            Assert.Equal("UAB ALSO Lietuva", document.Issuer.Title);
            Assert.Equal("LT111111111", document.Issuer.VatCode);
            Assert.Equal("Ukmerges g. 1, Vilnius", document.Issuer.Address);
            Assert.Equal("UAB Pirkejas", document.Recipient.Title);
            // The recipient's two address lines are joined with a space, and the address stops
            // before the delivery-address label.
            Assert.Equal("Gedimino pr. 2 Vilnius", document.Recipient.Address);
            Assert.Equal(new[] { "ABC-1001", "XYZ-2002" }, document.Items.Select(x => x.Code));
            Assert.Equal(new[] { "Skeneris X1", "Spausdintuvas Y2" }, document.Items.Select(x => x.Title));
            Assert.Equal(new decimal?[] { 2, 1 }, document.Items.Select(x => x.Quantity));
            Assert.Equal(new decimal?[] { 100, 50 }, document.Items.Select(x => x.UnitPrice));
            Assert.Equal(new decimal?[] { 200, 50 }, document.Items.Select(x => x.Total));
            // Each EAN line belongs to the item row directly above it.
            Assert.Equal(new[] { "4001234567890", "4007654321098" }, document.Items.Select(x => x.Barcode));
            // Both serial rows sit between the first and second item rows, so they attach to the
            // first item only.
            Assert.Equal(new[] { "SN0001", "SN0002" }, document.Items[0].SerialNumbers);
        }
    }
}

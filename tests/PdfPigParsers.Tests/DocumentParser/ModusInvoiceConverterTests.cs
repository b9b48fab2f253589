/*
 * Tests detection and parsing of an English-labelled invoice layout whose item rows are followed
 * by serial-number rows. It builds one page from bytes and first checks that the layout is
 * recognised. It then checks number, date, totals, parties, the issuer name, and each item's code,
 * unit, amounts and serials.
 */
using System;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class ModusInvoiceConverterTests
    {
        [Fact]
        public void Parse_ModusInvoice_IsDetectedAndParsedWithSerials()
        {
            // Each item's second cell holds its code with the unit just below it; the rows under
            // an item list its serial numbers, as a range (one wider than the quantity gives its
            // first serials) or separated by commas. The order line above the items is skipped.
            float[] xs = { 40, 70, 300, 360, 440, 520 };
            // The date label is written as "D ate:" and the date carries a trailing dot. The
            // invoice number is split into two text runs, which are expected joined with an
            // underscore as MD_0042.
            var pdf = new TestPdf()
                .Text(40, 800, "D ate:").Text(100, 800, "2024-03-05.").Text(250, 800, "Invoice number:").Text(350, 800, "MD").Text(400, 800, "0042")
                .Lines(40, 740, "Vendor", "VAT", "Address").Lines(150, 740, "UAB Modus", "LT222222222", "Kauno g. 2, Kaunas")
                .Lines(40, 690, "Buyer", "VAT", "Address").Lines(150, 690, "UAB Pirkėjas", "LT123456789", "Gedimino pr. 1, Vilnius")
                .Text(40, 640, "Payment").Text(150, 640, "Bank transfer")
                .Row(xs, 620, "Nr.", "Pavadinimas", "Unit", "Price/unit", "Net")
                .Text(72, 602, "Užsakymas:").Text(150, 602, "PO-77")
                .Row(xs, 590, "1", "MOD-1", "2", "10.50", "21.00").Text(72, 585, "vnt.")
                .Row(xs, 570, "", "100-102")
                .Row(xs, 550, "2", "MOD-2", "3", "1,000.00", "3,000.00").Text(72, 545, "vnt.")
                .Row(xs, 530, "", "S1, S2, S3")
                .Text(360, 480, "Net amount").Text(440, 480, "3,021.00 EUR")
                .Text(40, 440, "Invoice issued by:").Text(200, 440, "Jonas Jonaitis");

            using var parser = new PdfDocumentParser(pdf.Bytes());
            Assert.Equal(ParsedPdfDocumentType.Modus, parser.GetConverterType());
            var doc = parser.Parse();

            // Both the total and the total with tax are the single "Net amount" value 3,021.00,
            // which is 21.00 + 3,000.00. Amounts use a comma for thousands and a dot for decimals.
            Assert.Equal(("MD_0042", new DateTime(2024, 3, 5), 3021.00m, 3021.00m), (doc.DocumentNumber, doc.DocumentDate, doc.Total, doc.TotalWTax));
            Assert.Equal(("UAB Modus", "LT222222222", "Kauno g. 2, Kaunas"), (doc.Issuer.Title, doc.Issuer.VatCode, doc.Issuer.Address));
            Assert.Equal(("UAB Pirkėjas", "LT123456789", "Gedimino pr. 1, Vilnius"), (doc.Recipient.Title, doc.Recipient.VatCode, doc.Recipient.Address));
            Assert.Equal("Jonas Jonaitis", doc.IssuedBy);
            // Codes keep a trailing space. The range 100-102 covers three serials but the quantity
            // is 2, so only 100 and 101 are kept. The comma list gives S1, S2 and S3 for a
            // quantity of 3.
            Assert.Collection(doc.Items,
                x => Assert.Equal((1, "MOD-1 ", "vnt.", 2m, 10.50m, 21.00m, "100,101"), (x.Index, x.Code, x.Unit, x.Quantity, x.UnitPrice, x.Total, string.Join(",", x.SerialNumbers))),
                x => Assert.Equal((2, "MOD-2 ", "vnt.", 3m, 1000m, 3000m, "S1,S2,S3"), (x.Index, x.Code, x.Unit, x.Quantity, x.UnitPrice, x.Total, string.Join(",", x.SerialNumbers))));
        }
    }
}

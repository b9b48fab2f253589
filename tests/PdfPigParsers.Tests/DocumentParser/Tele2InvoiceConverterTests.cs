/*
 * Builds a one-page invoice in memory with TestPdf, opens it with PdfPig and runs one converter
 * directly on a PdfConverterContext, so no type detection is involved. CanParse has to accept the
 * context before Parse is called. The asserts then check the header, both parties, the totals and
 * the split of the net sum into a non-taxed item and a taxed item.
 */
using System;
using PdfPigDocumentParser.Converters;
using PdfPigDocumentParser.Converters.Rivile;
using UglyToad.PdfPig;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class Tele2InvoiceConverterTests
    {
        [Fact]
        public void Parse_Tele2Invoice_ReadsHeaderPartiesTotalsAndTwoItems()
        {
            var bytes = new TestPdf()
                .Text(40, 793, "Tele2 UAB").Lines(40, 781, "Įmonės kodas", "PVM kodas").Lines(120, 781, "111111111", "LT111111111")
                .Text(40, 760, "Atsisk. sąskaita").Text(120, 760, "LT000000000000000001")
                .Text(320, 700, "SĄSKAITA UŽ: 2024 m. sausio mėn.")
                .Lines(400, 350, "PVM SĄSKAITA FAKTŪRA", "Serija TL Nr.", "Data", "Laikotarpis", "Mokėtojo kodas:", "Sumokėti iki 2024-02-28")
                .Lines(510, 338, "1234567", "2024-01-31", "2024-01", "300001")
                .Text(40, 560, "Paslaugos").Text(300, 560, "Suma")
                .Lines(40, 546, "Apmokestinama suma už laikotarpį (be PVM)", "Neapmokestinama PVM suma", "Apmokestinama PVM suma", "PVM 21 %", "Ankstesnis likutis", "Sumokėta", "Iš viso mokėti")
                .Lines(300, 546, "50,00", "5,00", "45,00", "9,45", "0,00", "0,00", "59,45")
                .Bytes();
            using var pdf = PdfDocument.Open(bytes);
            var context = new PdfConverterContext(pdf, bytes);
            var converter = new Tele2InvoiceConverter();

            Assert.True(converter.CanParse(context));
            var document = converter.Parse(context);
            // The number joins the series printed in the label with the value beside it: "TL" +
            // "1234567" gives TL1234567.
            Assert.Equal("TL1234567", document.DocumentNumber);
            Assert.Equal(new DateTime(2024, 1, 31), document.DocumentDate);
            Assert.Equal(new DateTime(2024, 2, 28), document.PayUntil);
            // Total is the taxed sum before VAT (50,00), TotalTax is the "PVM 21 %" line and
            // TotalWTax is "Iš viso mokėti".
            Assert.Equal((50m, 9.45m, 59.45m), (document.Total, document.TotalTax, document.TotalWTax));
            Assert.Equal(("Tele2 UAB", "111111111", "LT111111111"), (document.Issuer.Title, document.Issuer.Code, document.Issuer.VatCode));
            Assert.Equal("300001", document.Recipient.Code);
            Assert.Equal(2, document.Items.Count);
            // The 5,00 non-taxed part becomes its own item at 0%, so its net and gross are equal.
            Assert.Equal((0m, 5m, 5m), (document.Items[0].VatPercent, document.Items[0].Total, document.Items[0].TotalWTax));
            // The 45,00 taxed part at 21% gives 45 × 0.21 = 9.45 VAT and 54.45 gross; 5 + 54.45
            // matches the 59.45 to pay.
            Assert.Equal((21m, 45m, 9.45m, 54.45m), (document.Items[1].VatPercent, document.Items[1].Total, document.Items[1].TotalTax, document.Items[1].TotalWTax));
        }
    }
}

/*
 * Tests a converter for an invoice layout with no item table. Two numbered summary lines, one
 * outside VAT and one taxed at 21 %, are turned into items with fixed codes. The test builds one
 * page from bytes and checks header, currency, totals, both parties and the two items.
 */
using System;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class Tele2CurrentInvoiceConverterTests
    {
        [Fact]
        public void Parse_SummaryLines_GiveNonVatAndVatItems()
        {
            // Issuer and recipient use the same "Įmonės kodas" and "PVM mok. kodas" labels. The
            // issuer's pair sits above the recipient name "ACME UAB" and the recipient's pair
            // below it.
            var bytes = new TestPdf()
                .Text(30, 780, "Tele2 UAB").Text(200, 780, "Sporto g. 7A, Vilnius")
                .Text(30, 768, "Įmonės kodas").Text(200, 768, "111471645")
                .Text(30, 756, "PVM mok. kodas").Text(200, 756, "LT114716417")
                .Text(30, 735, "ACME UAB")
                .Text(200, 720, "PVM SĄSKAITA FAKTŪRA")
                .Text(200, 705, "Serija TEL Nr. 1234567")
                .Text(200, 692, "Sąskaitos data 2024-03-01")
                .Text(30, 680, "Įmonės kodas").Text(200, 680, "300123456")
                .Text(30, 668, "PVM mok. kodas").Text(200, 668, "LT100001234")
                .Text(30, 656, "Reg. adresas").Text(440, 656, "Gedimino pr. 1")
                .Text(440, 644, "Vilnius")
                .Text(200, 620, "Sumokėti iki 2024-03-25")
                .Text(30, 560, "1. Mokesčiai, neapmokestinami PVM tarifu").Text(480, 560, "5,00")
                .Text(30, 545, "2. Apmokestinta 21% PVM tarifu").Text(480, 545, "100,00")
                .Text(30, 530, "Apmokestinama suma už laikotarpį be PVM").Text(480, 530, "105,00")
                .Text(30, 515, "PVM (21%)").Text(480, 515, "21,00")
                .Text(30, 500, "IŠ VISO MOKĖTI SU PVM").Text(480, 500, "126,00 €")
                .Bytes();

            using var parser = new PdfDocumentParser(bytes);
            Assert.Equal(ParsedPdfDocumentType.Tele2, parser.GetConverterType());
            var document = parser.Parse();

            // Series and number are joined, so "Serija TEL Nr. 1234567" gives TEL1234567.
            Assert.Equal("TEL1234567", document.DocumentNumber);
            Assert.Equal((new DateTime(2024, 3, 1), new DateTime(2024, 3, 25)), (document.DocumentDate, document.PayUntil));
            // The currency comes from the "€" sign after the gross total, and the tax percent from
            // "PVM (21%)".
            Assert.Equal(("EUR", 21m), (document.Currency, document.TaxPercent));
            // Net 105 is 5 + 100. Tax 21 is 21 % of the taxed 100 only. Gross 126 is 105 + 21.
            Assert.Equal((105m, 21m, 126m), (document.Total, document.TotalTax, document.TotalWTax));
            Assert.Equal(("Tele2 UAB", "111471645", "LT114716417", "Sporto g. 7A, Vilnius"), (document.Issuer.Title, document.Issuer.Code, document.Issuer.VatCode, document.Issuer.Address));
            // The recipient address joins the two lines right of "Reg. adresas" with ", ".
            Assert.Equal(("ACME UAB", "300123456", "LT100001234", "Gedimino pr. 1, Vilnius"), (document.Recipient.Title, document.Recipient.Code, document.Recipient.VatCode, document.Recipient.Address));
            // The items carry fixed codes rather than any text from the page.
            Assert.Equal(new[] { "tele2_non_vat", "tele2_with_vat" }, document.Items.Select(x => x.Code));
            // Titles drop the leading "1. " numbering. The non-VAT item has zero tax, so its total
            // with tax equals its net 5.
            Assert.Equal(("Mokesčiai, neapmokestinami PVM tarifu", 5m, 0m, 5m), (document.Items[0].Title, document.Items[0].Total, document.Items[0].TotalTax, document.Items[0].TotalWTax));
            // The taxed item's total with tax is 100 + 21 = 121.
            Assert.Equal(("Apmokestinta 21% PVM tarifu", 100m, 21m, 121m, 21m), (document.Items[1].Title, document.Items[1].Total, document.Items[1].TotalTax, document.Items[1].TotalWTax, document.Items[1].VatPercent));
        }
    }
}

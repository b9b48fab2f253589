/*
 * Tests the converter for an English invoice layout combined with a separate serial-number PDF
 * whose list runs over two pages. The invoice has an issuer block, a "Sold to:" block, a
 * label–colon–value info table, an item table with continuation rows, and a totals column that
 * includes freight. The theory parses from files and from bytes, then checks header fields,
 * parties, totals, items and the serials given to each item.
 */
using System;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class NewlandConverterTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Parse_NewlandInvoiceWithSerialsDocument_ReadsInvoiceAndPutsSerialsOnItems(bool byPath)
        {
            // info holds label, colon and value columns. items holds code, description, quantity,
            // unit, discount, unit price and amount. totals holds label and amount.
            float[] info = { 30, 120, 140 }, items = { 30, 100, 260, 310, 350, 400, 480 }, totals = { 380, 500 };
            var invoice = new TestPdf()
                .Lines(350, 800, "Newland Europe BV", "Rijnzathe 6", "3454 PV De Meern", "Tel: +31 30 0000000", "E-mail: info@newland.example")
                .Lines(30, 700, "Sold to:", "UAB Pirkejas", "Attn: Jonas Jonaitis", "Gedimino pr. 2", "LT-01103 Vilnius", "VAT no.: LT100000002")
                .Row(info, 610, "Invoiceno.", ":", "24001234")
                .Row(info, 598, "Date", ":", "01-02-2024")
                .Row(info, 586, "Due date", ":", "03-03-2024")
                .Row(info, 574, "Currency", ":", "EUR")
                .Text(30, 562, "Invoice remarks: delivery by UPS")
                .Row(items, 530, "Itemcode", "Description", "Quantity", "Unit", "Disc.", "Unit price", "Amount")
                .Row(items, 515, "NL-100", "Barcode scanner HR1", "2", "pcs", "0%", "100,00", "200,00")
                .Row(items, 503, "", "with USB cable")
                .Row(items, 491, "NL-200", "Mobile computer MT90", "1", "pcs", "0%", "100,00", "100,00")
                .Row(totals, 470, "Subtotal", "300,00")
                .Row(totals, 458, "Freight", "15,00")
                .Row(totals, 446, "VAT 21%", "66,15")
                .Row(totals, 434, "Total", "381,15");
            // NL-100's serials run on to the second page, whose first row repeats no code.
            var serials = new TestPdf()
                .Row(new float[] { 30, 150 }, 700, "Itemcode", "Serial number(s)")
                .Row(new float[] { 30, 150 }, 685, "NL-100", "SN-H1")
                .NewPage()
                .Row(new float[] { 30, 150 }, 700, "Itemcode", "Serial number(s)")
                .Row(new float[] { 30, 150 }, 685, "", "SN-H2")
                .Row(new float[] { 30, 150 }, 673, "NL-200", "SN-M1");

            // The invoice is passed first and the serial list second; the path form adds a null
            // argument.
            using var parser = byPath ? new PdfDocumentParser(invoice.Save(), serials.Save(), null) : new PdfDocumentParser(invoice.Bytes(), serials.Bytes());
            Assert.Equal(ParsedPdfDocumentType.Newland, parser.GetConverterType());
            var document = parser.Parse();

            Assert.Equal("24001234", document.DocumentNumber);
            Assert.Equal(new DateTime(2024, 2, 1), document.DocumentDate);
            Assert.Equal(new DateTime(2024, 3, 3), document.PayUntil);
            Assert.Equal("EUR", document.Currency.Trim());
            // Freight 15,00 is both the additional expense and part of the net total: 300 + 15 =
            // 315. 21 % of 315 is 66,15, and 315 + 66,15 = 381,15. The tax percent comes from the
            // "VAT 21%" label.
            Assert.Equal(new decimal?[] { 315.00m, 15.00m, 21m, 66.15m, 381.15m },
                new[] { document.Total, document.AdditionalExpenses, document.TaxPercent, document.TotalTax, document.TotalWTax });
            Assert.Equal("Newland Europe BV", document.Issuer.Title);
            // The issuer address joins the two lines under the name with a space. Phone and email
            // are the values after their "Tel:" and "E-mail:" labels.
            Assert.Equal("Rijnzathe 6 3454 PV De Meern", document.Issuer.Address);
            Assert.Equal("+31 30 0000000", document.Issuer.Phone);
            Assert.Equal("info@newland.example", document.Issuer.Email);
            Assert.Equal("UAB Pirkejas", document.Recipient.Title);
            // The "Attn:" line is kept whole as additional data and is not part of the address.
            Assert.Equal(new[] { "Attn: Jonas Jonaitis" }, document.Recipient.AdditionalData);
            Assert.Equal("Gedimino pr. 2 LT-01103 Vilnius", document.Recipient.Address);
            // The VAT code is the value after "VAT no.: ".
            Assert.Equal("LT100000002", document.Recipient.VatCode);
            Assert.Equal(new[] { "NL-100", "NL-200" }, document.Items.Select(x => x.Code.Trim()));
            // The continuation row "with USB cable" is appended to the first title. The comparison
            // collapses double spaces, so the join is allowed to leave two.
            Assert.Equal(new[] { "Barcode scanner HR1 with USB cable", "Mobile computer MT90" }, document.Items.Select(x => x.Title.Replace("  ", " ").Trim()));
            Assert.Equal(new decimal?[] { 2, 1 }, document.Items.Select(x => x.Quantity));
            Assert.Equal(new decimal?[] { 100, 100 }, document.Items.Select(x => x.UnitPrice));
            Assert.Equal(new decimal?[] { 200, 100 }, document.Items.Select(x => x.Total));
            // Serials keep their order across the page break: SN-H1 from the first page, then
            // SN-H2 from the second.
            Assert.Equal(new[] { "SN-H1", "SN-H2" }, document.Items[0].SerialNumbers);
            Assert.Equal(new[] { "SN-M1" }, document.Items[1].SerialNumbers);
        }
    }
}

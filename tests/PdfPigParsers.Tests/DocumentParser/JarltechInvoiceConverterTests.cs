/*
 * Tests the converter for one invoice layout, read on its own or with a second PDF of serial
 * numbers. Invoice builds one fixed page of header, item rows and totals, so each test only
 * supplies the item rows. The theory parses that page once from bytes and once from saved files.
 * It checks header fields, parties, item values and how serials are attached by article code. A
 * second test passes only a shipping row and checks that it becomes additional expenses instead of
 * an item.
 */
using System;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class JarltechInvoiceConverterTests
    {
        /// <summary>
        /// Left edges of the five item-table columns: article number, description, quantity, unit
        /// price and total.
        /// </summary>
        private static readonly float[] Items = { 30, 110, 330, 380, 470 };

        private static TestPdf Invoice(params string[][] rows)
        {
            // The totals table has a label column, a currency column and an amount column.
            float[] totals = { 300, 420, 500 };
            var invoice = new TestPdf()
                .Text(30, 782, "Jarltech Europe GmbH - Stolzenbergstr. 13 - 51703 Berlin")
                .Lines(30, 770, "UAB Pirkejas", "Gedimino pr. 2", "LT-01103 Vilnius")
                .Row(new float[] { 380, 470 }, 770, "Invoice date:", "01.02.2024")
                .Row(new float[] { 380, 470 }, 758, "Acct. mgr.:", "Anna Schmidt")
                .Text(30, 700, "Invoice no. 2024-10001")
                .Row(Items, 660, "Art. no.", "Description", "Qty", "Unit price", "Total");
            // Each item row sits 12 units below the one before, starting at 640. With five rows
            // the lowest lands at 592, still above the net total row at 560.
            for (var i = 0; i < rows.Length; i++)
                invoice.Row(Items, 640 - 12 * i, rows[i]);
            // The net total of 320,00 already includes the shipping rows: items 200 + 100 plus
            // shipping 15 + 5. 67,20 is 21 % of 320, and 387,20 is their sum. The same totals are
            // kept when no shipping rows are given.
            return invoice
                .Row(totals, 560, "Net total", "EUR", "320,00")
                .Row(totals, 548, "21,00 % VAT", "EUR", "67,20")
                .Row(totals, 536, "Gross total", "EUR", "387,20");
        }

        /// <summary>By bytes the invoice has no shipping lines, so its last row is an item's.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Parse_JarltechInvoiceWithSerialsDocument_ReadsInvoiceAndPutsSerialsOnItems(bool byPath)
        {
            // The first item's barcode sits in parentheses on its own row below it, while the
            // second item's ends its description. The last two rows carry only a description and a
            // total and stand for shipping charges.
            var rows = new[]
            {
                new[] { "JT-100", "Barcode scanner X1", "2", "100,00", "200,00" },
                new[] { "", "(4012345678901)" },
                new[] { "JT-200", "Receipt printer Y2 (4012345678902)", "1", "100,00", "100,00" },
                new[] { "", "Percentage of the shipping costs", "", "", "15,00" },
                new[] { "", "Freight insurance", "", "", "5,00" }
            };
            // From bytes only the three item rows are used, so the shipping rows are parsed only
            // in the file-path case.
            var invoice = Invoice(byPath ? rows : rows[..3]);
            // Serial rows are matched to items by article code: two rows for JT-100 and one for
            // JT-200.
            var serials = new TestPdf()
                .Row(Items, 700, "Article", "Description", "serial number")
                .Row(Items, 680, "JT-100", "Barcode scanner X1", "SN-A1")
                .Row(Items, 668, "JT-100", "Barcode scanner X1", "SN-A2")
                .Row(Items, 656, "JT-200", "Receipt printer Y2", "SN-B1");

            // Both constructors take the invoice first and the serial list second; the path form
            // passes an extra null argument.
            using var parser = byPath ? new PdfDocumentParser(invoice.Save(), serials.Save(), null) : new PdfDocumentParser(invoice.Bytes(), serials.Bytes());
            // The converter type is checked before parsing, so a wrong layout match fails here and
            // not in a later field assert.
            Assert.Equal(ParsedPdfDocumentType.Jarltech, parser.GetConverterType());
            var document = parser.Parse();

            Assert.Equal("2024-10001", document.DocumentNumber);
            Assert.Equal(new DateTime(2024, 2, 1), document.DocumentDate);
            Assert.Equal("Anna Schmidt", document.IssuedBy.Trim());
            // Additional expenses are 15 + 5 = 20 when the shipping rows are present and null
            // otherwise. The tax percent comes from the "21,00 % VAT" label.
            Assert.Equal(new decimal?[] { 320.00m, 21m, 67.20m, 387.20m, byPath ? 20.00m : null },
                new[] { document.Total, document.TaxPercent, document.TotalTax, document.TotalWTax, document.AdditionalExpenses });
            Assert.Equal("EUR", document.Currency.Trim());
            // The issuer title is the part of the sender line before its first " - ".
            Assert.Equal("Jarltech Europe GmbH", document.Issuer.Title);
            Assert.Equal("UAB Pirkejas", document.Recipient.Title);
            // The recipient address joins the two lines under the recipient title with a single
            // space.
            Assert.Equal("Gedimino pr. 2 LT-01103 Vilnius", document.Recipient.Address);
            Assert.Equal(new[] { "JT-100", "JT-200" }, document.Items.Select(x => x.Code.Trim()));
            Assert.Equal(new[] { "Barcode scanner X1", "Receipt printer Y2" }, document.Items.Select(x => x.Title.Trim()));
            // Barcodes are cut out of their parentheses in both positions, and the expected titles
            // no longer contain them.
            Assert.Equal(new[] { "4012345678901", "4012345678902" }, document.Items.Select(x => x.Barcode));
            Assert.Equal(new decimal?[] { 2, 1 }, document.Items.Select(x => x.Quantity));
            Assert.Equal(new decimal?[] { 100, 100 }, document.Items.Select(x => x.UnitPrice));
            Assert.Equal(new decimal?[] { 200, 100 }, document.Items.Select(x => x.Total));
            Assert.Equal(new[] { "SN-A1", "SN-A2" }, document.Items[0].SerialNumbers);
            Assert.Equal(new[] { "SN-B1" }, document.Items[1].SerialNumbers);
        }

        /// <summary>
        /// With a shipping row as the only table row, no item is produced and its 15,00 goes to
        /// additional expenses. No serial list is passed here.
        /// </summary>
        [Fact]
        public void Parse_JarltechInvoiceOfShippingOnly_ReadsShippingAsExpenses()
        {
            using var parser = new PdfDocumentParser(Invoice(new[] { "", "Percentage of the shipping costs", "", "", "15,00" }).Bytes());
            var document = parser.Parse();

            Assert.Empty(document.Items);
            Assert.Equal(15.00m, document.AdditionalExpenses);
        }
    }
}

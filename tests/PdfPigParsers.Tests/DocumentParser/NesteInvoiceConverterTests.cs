/*
 * Tests the converter for an invoice layout with seller and buyer blocks side by side and a title
 * block holding series, number and date. Its item table ends in a totals row. The test builds one
 * page from bytes and checks number, dates, totals, parties and the two items.
 */
using System;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class NesteInvoiceConverterTests
    {
        [Fact]
        public void Parse_NesteInvoice_ReadsHeaderPartiesTotalsAndItems()
        {
            // Item columns: product, quantity, unit, price, discount, net sum, VAT, and sum with
            // VAT. There is no VAT percent column.
            float[] c = { 40, 150, 200, 250, 310, 370, 430, 490 };
            // The one-cell "PIRKIMAI LIETUVOJE" row is a section heading inside the table and is
            // not expected as an item. The "IŠ VISO:" row holds the totals.
            var bytes = new TestPdf()
                .Text(40, 780, "Pardavėjas:").Text(300, 780, "Pirkėjas:")
                .Lines(40, 768, "UAB Neste Lietuva", "Laisvės pr. 3, Vilnius", "Banko rekvizitai LT01", "Įmonės kodas 110000000", "PVM mokėtojo kodas LT110000000")
                .Lines(300, 768, "UAB Pirkėjas", "Laisvės al. 2", "Kaunas", "Kortelė 7001", "Įmonės kodas: 300001")
                .Lines(300, 643, "PVM SĄSKAITA FAKTŪRA", "Serija NES Nr. 777", "Data: 2024.01.31")
                .Text(300, 250, "Apmokėti iki:").Text(370, 250, "2024.02.29")
                .Row(c, 548, "Prekė", "Kiekis", "Mat.", "Kaina", "Nuolaida", "Suma", "PVM", "Su PVM")
                .Row(c, 536, "PIRKIMAI LIETUVOJE")
                .Row(c, 524, "Dyzelinas", "40.00", "l", "1.50", "0.00", "60.00", "12.60", "72.60")
                .Row(c, 512, "AdBlue", "10.00", "l", "1.00", "0.00", "10.00", "2.10", "12.10")
                .Row(c, 500, "IŠ VISO:", "", "", "", "", "70.00", "14.70", "84.70")
                .Bytes();
            var parser = new PdfDocumentParser(bytes);

            Assert.Equal(ParsedPdfDocumentType.Neste, parser.GetConverterType());
            var document = parser.Parse();
            // Series and number are joined, so "Serija NES Nr. 777" gives NES777.
            Assert.Equal("NES777", document.DocumentNumber);
            Assert.Equal(new DateTime(2024, 1, 31), document.DocumentDate);
            Assert.Equal(new DateTime(2024, 2, 29), document.PayUntil);
            Assert.Equal((70m, 14.7m, 84.7m), (document.Total, document.TotalTax, document.TotalWTax));
            // The codes are the numbers after "Įmonės kodas" and "PVM mokėtojo kodas"; on the
            // buyer side that label ends in a colon.
            Assert.Equal(("UAB Neste Lietuva", "110000000", "LT110000000"), (document.Issuer.Title, document.Issuer.Code, document.Issuer.VatCode));
            Assert.Equal("300001", document.Recipient.Code);
            Assert.Equal(new[] { "Dyzelinas", "AdBlue" }, document.Items.Select(x => x.Title));
            var item = document.Items[1];
            // With no percent column, the expected 21 matches VAT over net for this row: 2.10 /
            // 10.00.
            Assert.Equal((10m, 10m, 2.1m, 12.1m, 21m), (item.Quantity, item.Total, item.TotalTax, item.TotalWTax, item.VatPercent));
        }
    }
}

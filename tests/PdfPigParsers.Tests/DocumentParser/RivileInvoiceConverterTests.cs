/*
 * Tests the converter for an invoice layout with supplier and buyer blocks, a number line, a date
 * block and an item table. Its totals sit in a right-hand amount column. The test builds one page
 * from bytes and checks number, dates, totals, both parties and the second item's fields.
 */
using System;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class RivileInvoiceConverterTests
    {
        [Fact]
        public void Parse_RivileInvoice_ReadsHeaderPartiesTotalsAndItems()
        {
            // Item columns: code, name, unit, quantity, price, VAT percent, VAT and sum.
            float[] c = { 40, 90, 220, 270, 320, 380, 430, 500 };
            // The totals are not in a table. Each amount at x 502 shares a line with its label,
            // and the net total shares its line with the amount-in-words text.
            var bytes = new TestPdf()
                .Text(40, 800, "TIEKĖJAS (PARDAVĖJAS)").Text(320, 800, "PIRKĖJAS (MOKĖTOJAS)")
                .Lines(40, 788, "UAB Tiekėjas", "Gedimino pr. 1, Vilnius", "Įmonės kodas 111111111", "PVM kodas LT111111111")
                .Lines(320, 788, "UAB Pirkėjas", "Laisvės al. 2, Kaunas", "Įmonės kodas 222222222", "PVM kodas LT222222222", "Pastabos: sutartis 5")
                .Text(150, 700, "SĄSKAITA FAKTŪRA NR. RIV-0042")
                .Lines(360, 685, "Data", "Apmokėti iki").Lines(440, 685, "2024.01.15", "2024.02.14")
                .Row(c, 620, "Kodas", "Pavadinimas", "Mato vnt.", "Kiekis", "Kaina", "PVM %", "PVM", "Suma")
                .Row(c, 608, "A-1", "Prekė vienas", "vnt.", "2", "10.00", "21 %", "4.20", "20.00")
                .Row(c, 596, "B-2", "Prekė du", "kg", "1", "30.00", "21 %", "6.30", "30.00")
                .Text(40, 560, "Suma žodžiais: penkiasdešimt eurų").Text(502, 560, "50.00")
                .Text(350, 548, "PVM 21 %").Text(502, 548, "10.50")
                .Text(350, 536, "Suma apmokėti").Text(502, 536, "60.50")
                .Text(40, 480, "Sąskaitą išrašė: Jonas Jonaitis")
                .Bytes();
            var parser = new PdfDocumentParser(bytes);

            Assert.Equal(ParsedPdfDocumentType.RivileInvoice, parser.GetConverterType());
            var document = parser.Parse();
            // The number is the text after "NR." in the title line.
            Assert.Equal("RIV-0042", document.DocumentNumber);
            // Date labels and values sit in separate columns and pair by line order.
            Assert.Equal(new DateTime(2024, 1, 15), document.DocumentDate);
            Assert.Equal(new DateTime(2024, 2, 14), document.PayUntil);
            Assert.Equal((50m, 10.5m, 60.5m), (document.Total, document.TotalTax, document.TotalWTax));
            Assert.Equal(("UAB Tiekėjas", "111111111", "LT111111111"), (document.Issuer.Title, document.Issuer.Code, document.Issuer.VatCode));
            // The buyer's "Pastabos" line is not part of the expected address.
            Assert.Equal(("UAB Pirkėjas", "Laisvės al. 2, Kaunas", "222222222", "LT222222222"), (document.Recipient.Title, document.Recipient.Address, document.Recipient.Code, document.Recipient.VatCode));
            Assert.Equal(2, document.Items.Count);
            var item = document.Items[1];
            // Index counts items from 1 in table order.
            Assert.Equal((2, "B-2", "Prekė du", "kg"), (item.Index, item.Code, item.Title, item.Unit));
            // The VAT percent is read from "21 %", which has a space; 6.30 is 21 % of 30.00.
            Assert.Equal((1m, 30m, 21m, 6.3m, 30m), (item.Quantity, item.UnitPrice, item.VatPercent, item.TotalTax, item.Total));
        }
    }
}

/*
 * Tests the converter for an invoice layout with a seller block, an info block of label and value
 * columns, and a one-line item table. The last rows of that table carry the document totals. The
 * test builds one page from bytes and checks the parsed number, dates, totals, parties and the
 * single item.
 */
using System;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class LindstromInvoiceConverterTests
    {
        [Fact]
        public void Parse_LindstromInvoice_ReadsHeaderPartiesTotalsAndItem()
        {
            // The seller and invoice info areas start on the baselines of "LINDSTROM UAB" and
            // "Puslapis", so those words are placed apart, with no space glyph between them.
            float[] c = { 40, 90, 200, 240, 280, 330, 390, 480 };
            // The c positions are the item columns: code, name, unit, quantity, period, price, VAT
            // percent and sum. "Pristatymo vieta" at x 20 lies left of the first column.
            var bytes = new TestPdf()
                .Text(40, 800, "LINDSTROM").Text(96, 800, "UAB").Text(360, 800, "PVM sąskaita - faktūra")
                .Lines(40, 788, "Ateities g. 10", "LT-08303 Vilnius", "Tel. 852000000", "info@lindstrom.lt", "AB SEB bankas", "LT000000000000000000", "PVM mokėtojo kodas LT100001", "Įmonės kodas 100001")
                .Lines(360, 770, "UAB Pirkėjas", "Laisvės al. 2, Kaunas")
                .Text(360, 650, "Puslapis").Text(400, 650, "1/1")
                .Lines(360, 638, "Sąskaitos Nr.", "Data", "Pirkėjo kodas", "Pirkėjo PVM kodas", "Sutartis", "Klientas", "Apmokėti iki")
                .Lines(460, 638, "Serija LIN Nr. 12345", "15.01.2024", "300001", "LT300001", "S-7", "K-9", "14.02.2024")
                .Text(20, 530, "Pristatymo vieta: Vilnius")
                .Row(c, 512, "Kodas", "Pavadinimas", "Vnt.", "Kiekis", "Per.", "Kaina", "PVM %", "Suma")
                .Row(c, 495, "KIL-01", "Kilimėlių nuoma", "vnt.", "4", "sav.", "12,50", "21", "50,00")
                .Row(c, 483, "", "sausio mėn.")
                .Row(c, 471, "", "Suma be PVM", "", "", "", "", "", "50,00")
                .Row(c, 459, "", "PVM 21 %", "", "", "", "", "", "10,50")
                .Row(c, 447, "", "Suma su PVM", "", "", "", "", "", "60,50")
                .Bytes();
            var parser = new PdfDocumentParser(bytes);

            Assert.Equal(ParsedPdfDocumentType.Lindstrom, parser.GetConverterType());
            var document = parser.Parse();
            // The number joins the series and the number found after "Serija" and "Nr.", so
            // "Serija LIN Nr. 12345" gives LIN12345.
            Assert.Equal("LIN12345", document.DocumentNumber);
            Assert.Equal(new DateTime(2024, 1, 15), document.DocumentDate);
            Assert.Equal(new DateTime(2024, 2, 14), document.PayUntil);
            // Totals come from the three rows under the item: 50,00 net, 10,50 VAT and 60,50
            // gross. The 21 comes from the "PVM 21 %" label.
            Assert.Equal((50m, 10.5m, 60.5m, 21m), (document.Total, document.TotalTax, document.TotalWTax, document.TaxPercent));
            // Issuer codes are the values after "Įmonės kodas" and "PVM mokėtojo kodas". Recipient
            // codes come from the info block, where each label pairs with the value on the same
            // line in the 460 column.
            Assert.Equal(("LINDSTROM UAB", "100001", "LT100001"), (document.Issuer.Title, document.Issuer.Code, document.Issuer.VatCode));
            Assert.Equal(("UAB Pirkėjas", "Laisvės al. 2, Kaunas", "300001", "LT300001"), (document.Recipient.Title, document.Recipient.Address, document.Recipient.Code, document.Recipient.VatCode));
            // The layout has one service line: its code and unit price, with the document totals.
            var item = Assert.Single(document.Items);
            Assert.Equal("KIL-01", item.Code);
            // The quantity times the unit price gives the net: 4 × 12,50 = 50,00.
            Assert.Equal((4m, 12.5m, 50m, 10.5m, 60.5m), (item.Quantity, item.UnitPrice, item.Total, item.TotalTax, item.TotalWTax));
        }
    }
}

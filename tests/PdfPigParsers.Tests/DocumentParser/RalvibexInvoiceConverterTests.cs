/*
 * Tests the converter for an invoice layout with seller and buyer in two columns of "label: value"
 * lines. It also has an item table with a barcode column and free-text continuation rows, an
 * extra-expenses line and a totals grid. The test builds one page from bytes and checks header,
 * totals, both parties, and each item's fields, serials and additional data.
 */
using System;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class RalvibexInvoiceConverterTests
    {
        [Fact]
        public void Parse_RalvibexInvoice_ReadsHeaderTotalsPartiesAndItems()
        {
            // parties holds the seller and buyer columns. items holds code, barcode, title,
            // quantity, unit, price, net sum and VAT percent. grid holds the nine columns of the
            // totals and payment rows.
            float[] parties = { 30, 300 }, items = { 30, 80, 160, 340, 380, 415, 460, 530 }, grid = { 30, 90, 150, 210, 270, 330, 390, 450, 510 };
            // In each party's second line, code and VAT code share one cell separated by a comma,
            // so both values must be split out of "Kodas: …, PVM mok.kodas: …".
            var bytes = new TestPdf()
                .Lines(300, 800, "PVM Sąskaita-faktūra", "RLV-000123")
                .Row(parties, 776, "Pardavėjas: UAB Ralvibex", "Pirkėjas: UAB Pirkėjas")
                .Row(parties, 764, "Kodas: 300000001, PVM mok.kodas: LT100000001", "Kodas: 300000002, PVM mok.kodas: LT100000002")
                .Row(parties, 752, "Adresas: Vilniaus g. 1, Kaunas", "Adresas: Gedimino pr. 2, Vilnius")
                .Row(parties, 740, "Telefonas: +370 600 00001", "Telefonas: +370 600 00002")
                .Row(new float[] { 30, 110, 200, 260, 330 }, 700, "Užsakymo Nr:.", "UZ-555", "Išrašymo", "data:", "2024.02.01")
                .Row(items, 650, "Kodas", "Prekės barkodas", "Prekės/paslaugos pavadinimas", "Kiekis", "Vnt.", "Kaina", "Suma be PVM", "PVM %")
                .Row(items, 620, "RX-1", "4770000000011", "Kabelis USB", "2", "vnt.", "5.00", "10.00", "21%")
                .Row(items, 608, "", "", "2 m. ilgio")
                .Row(items, 596, "", "", "Garantija: 12 mėn.")
                .Row(items, 584, "", "", "Serijos numeriai SN001 SN002")
                .Row(items, 572, "RX-2", "4770000000028", "Maršrutizatorius", "1", "vnt.", "60.00", "60.00", "21%")
                .Row(items, 560, "", "", "Garantija: 24 mėn.")
                .Row(items, 548, "RX-3", "4770000000035", "Jungiklis", "3", "vnt.", "10.00", "30.00", "21%")
                .Row(items, 536, "RX-4", "4770000000042", "Adapteris", "1", "vnt.", "5.00", "5.00", "21%")
                .Text(30, 516, "Papildomos išlaidos")
                .Row(new float[] { 30, 200, 300 }, 504, "Transportas", "21%", "5.00")
                .Text(30, 481, "Sumos šaltinis")
                .Row(grid, 466, "Šaltinis", "PVM %", "Bazė", "Nuolaida", "Kiekis", "Vnt.", "Be PVM", "PVM", "Su PVM")
                .Row(grid, 454, "Prekės ir išlaidos", "21%", "", "", "", "", "75.00", "15.75", "90.75")
                .Row(grid, 442, "Iš viso", "", "", "", "", "", "75.00", "15.75", "90.75")
                .Text(30, 411, "Mokėtina suma 90.75 EUR")
                .Row(grid, 396, "Apmokėti iki", "banko", "pavedimu", "į", "sąskaitą", "LT12", "3456", "EUR", "2024.03.01")
                .Bytes();

            using var parser = new PdfDocumentParser(bytes);
            Assert.Equal(ParsedPdfDocumentType.RalvibexInvoice, parser.GetConverterType());
            var document = parser.Parse();

            Assert.Equal("RLV-000123", document.DocumentNumber);
            // The document date is the last cell of the row whose label is split into "Išrašymo"
            // and "data:".
            Assert.Equal(new DateTime(2024, 2, 1), document.DocumentDate);
            // The due date is the last cell of the "Apmokėti iki" row, after the words and account
            // fragments between them.
            Assert.Equal(new DateTime(2024, 3, 1), document.PayUntil);
            // The "Transportas" row under "Papildomos išlaidos" gives the 5.00 expense and its 21
            // % rate.
            Assert.Equal(5.00m, document.AdditionalExpenses);
            Assert.Equal(21m, document.AdditionalExpensesTaxPercent);
            // Totals come from the "Iš viso" grid row and not from summing the item rows: 75.00
            // net, 15.75 VAT (21 % of 75) and 90.75 gross.
            Assert.Equal(new decimal?[] { 75.00m, 15.75m, 90.75m }, new[] { document.Total, document.TotalTax, document.TotalWTax });
            // The "Pardavėjas:", "Kodas:", "PVM mok.kodas:", "Adresas:" and "Telefonas:" labels
            // are stripped, and the buyer column is read the same way.
            Assert.Equal(new[] { "UAB Ralvibex", "300000001", "LT100000001", "Vilniaus g. 1, Kaunas", "+370 600 00001" },
                new[] { document.Issuer.Title, document.Issuer.Code, document.Issuer.VatCode, document.Issuer.Address, document.Issuer.Phone });
            Assert.Equal(new[] { "UAB Pirkėjas", "300000002", "LT100000002", "Gedimino pr. 2, Vilnius", "+370 600 00002" },
                new[] { document.Recipient.Title, document.Recipient.Code, document.Recipient.VatCode, document.Recipient.Address, document.Recipient.Phone });
            Assert.Equal(new[] { "RX-1", "RX-2", "RX-3", "RX-4" }, document.Items.Select(x => x.Code));
            Assert.Equal(new[] { "4770000000011", "4770000000028", "4770000000035", "4770000000042" }, document.Items.Select(x => x.Barcode));
            // Only the first continuation row, "2 m. ilgio", joins the title; the warranty row
            // after it does not.
            Assert.Equal(new[] { "Kabelis USB 2 m. ilgio", "Maršrutizatorius", "Jungiklis", "Adapteris" }, document.Items.Select(x => x.Title));
            Assert.Equal(new decimal?[] { 2, 1, 3, 1 }, document.Items.Select(x => x.Quantity));
            Assert.Equal(new decimal?[] { 5, 60, 10, 5 }, document.Items.Select(x => x.UnitPrice));
            Assert.Equal(new decimal?[] { 10, 60, 30, 5 }, document.Items.Select(x => x.Total));
            Assert.Equal(new decimal?[] { 21, 21, 21, 21 }, document.Items.Select(x => x.VatPercent));
            // Serials come from the "Serijos numeriai" row and are split on spaces.
            Assert.Equal(new[] { "SN001", "SN002" }, document.Items[0].SerialNumbers);
            // A warranty row under an item is kept as that item's additional data.
            Assert.Equal(new[] { "Garantija: 24 mėn." }, document.Items[1].AdditionalData);
        }
    }
}

/*
 * Parses an invoice whose items run over two pages, each page closing with the same issuer footer,
 * and whose totals are printed below the items on the second page. ItemTable draws the table
 * header, one row per item 14 points apart, and the footer. The asserts check the header, currency
 * and rate, both parties with their joined addresses, the items across both pages and the printed
 * totals.
 */
using System;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class WarnerMusicInvoiceConverterTests
    {
        /// <summary>
        /// Each item array holds position, code, title, quantity, unit price, line total and VAT
        /// percent, in that order.
        /// </summary>
        private static TestPdf ItemTable(TestPdf pdf, float y, params string[][] items)
        {
            pdf.Text(15, y, "Pos.").Text(100, y, "Tuotenro").Text(160, y, "Kuvaus").Text(388, y, "Määrä").Text(420, y, "Listahinta").Text(575, y, "%");
            foreach (var item in items)
            {
                y -= 14;
                // Quantity sits at x 392, just right of its "Määrä" heading at 388, while price
                // and total sit well right of "Listahinta".
                pdf.Text(15, y, item[0]).Text(100, y, item[1]).Text(160, y, item[2]).Text(392, y, item[3]).Text(500, y, item[4]).Text(538, y, item[5]).Text(575, y, item[6]);
            }
            // The size-6 footer at the foot of each page holds the issuer name, codes and address;
            // a second call draws it again on page two.
            return pdf.Text(15, 120, "Postiosoite", 6).Text(126, 120, "Y-tunnus", 6).Text(153, 120, "1234567-8", 6)
                .Text(15, 112, "Warner Music Oy", 6).Text(126, 112, "ALV-rek./VAT", 6).Text(165, 112, "FI12345678", 6)
                .Text(15, 104, "PL 169", 6).Text(15, 96, "00101 Helsinki", 6);
        }

        [Fact]
        public void Parse_ItemsOnTwoPages_WithPrintedTotals()
        {
            var pdf = new TestPdf()
                .Text(480, 800, "Nro: 9001234")
                .Text(400, 788, "Päiväys").Text(480, 788, "01.03.2024")
                .Text(400, 776, "Eräpäivä").Text(480, 776, "31.03.2024")
                .Text(480, 764, "Valuutta EUR")
                .Text(125, 740, "Lasku").Text(300, 740, "Toimitusosoite")
                .Lines(125, 728, "Asiakas Oy", "Mannerheimintie 1", "00100 Helsinki")
                .Text(125, 692, "Asiakasnumero").Text(195, 692, "100234")
                .Text(125, 680, "ALV-rek./VAT").Text(184, 680, "FI87654321");
            ItemTable(pdf, 640, new[] { "1", "WM-001", "Album CD", "20", "12,50", "250,00", "24" }, new[] { "2", "WM-002", "Album LP", "10", "20,00", "200,00", "24" });
            // NewPage moves the builder to a second page, so item 3 and the totals below it are
            // drawn there.
            ItemTable(pdf.NewPage(), 800, new[] { "3", "WM-003", "Single LP", "5", "20,00", "100,00", "24" });
            // Each total sits 12 points under its heading: 550 = 250 + 200 + 100, 132 = 550 × 24%,
            // and 682 = 550 + 132.
            pdf.Text(260, 300, "Net Value").Text(340, 300, "ALV").Text(495, 300, "Yhteensä")
                .Text(260, 288, "550,00").Text(340, 288, "132,00").Text(495, 288, "682,00");

            using var parser = new PdfDocumentParser(pdf.Bytes());
            Assert.Equal(ParsedPdfDocumentType.WarnerMusic, parser.GetConverterType());
            var document = parser.Parse();

            // The number is the value after "Nro:".
            Assert.Equal("9001234", document.DocumentNumber);
            Assert.Equal((new DateTime(2024, 3, 1), new DateTime(2024, 3, 31)), (document.DocumentDate, document.PayUntil));
            // EUR comes from "Valuutta EUR" and 24 from the items' percent column, since no rate
            // is printed with the totals.
            Assert.Equal(("EUR", 24m), (document.Currency, document.TaxPercent));
            Assert.Equal((550m, 132m, 682m), (document.Total, document.TotalTax, document.TotalWTax));
            // The issuer address joins the two footer lines below the name with a comma and a
            // space.
            Assert.Equal(("Warner Music Oy", "1234567-8", "FI12345678", "PL 169, 00101 Helsinki"), (document.Issuer.Title, document.Issuer.Code, document.Issuer.VatCode, document.Issuer.Address));
            // The recipient code is the value beside "Asiakasnumero", and the address joins the
            // two lines after the name.
            Assert.Equal(("Asiakas Oy", "100234", "FI87654321", "Mannerheimintie 1, 00100 Helsinki"), (document.Recipient.Title, document.Recipient.Code, document.Recipient.VatCode, document.Recipient.Address));
            Assert.Equal(new[] { "WM-001", "WM-002", "WM-003" }, document.Items.Select(x => x.Code));
            var first = document.Items[0];
            // The tax is derived per item: 250 × 24% = 60, so the gross is 310.
            Assert.Equal((1, "Album CD", 20m, 12.5m, 250m, 24m, 60m, 310m), (first.Index, first.Title, first.Quantity, first.UnitPrice, first.Total, first.VatPercent, first.TotalTax, first.TotalWTax));
            // The item on page two keeps its printed position 3 rather than being renumbered.
            Assert.Equal((3, 5m, 100m), (document.Items[2].Index, document.Items[2].Quantity, document.Items[2].Total));
        }
    }
}

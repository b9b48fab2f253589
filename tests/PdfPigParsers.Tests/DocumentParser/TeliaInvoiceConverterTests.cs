/*
 * Builds an invoice whose key labels are drawn with a CP1252 font and gives only its bytes to
 * PdfDocumentParser, which has to detect the layout type before Parse is called. The header values
 * are stacked in one column against labels at matching heights. The issuer's codes are read from
 * the small-print footer line. The asserts check dates, totals with the tax rate, both parties,
 * and a single summary item that carries the invoice's amounts.
 */
using System;
using iTextSharp.text.pdf;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class TeliaInvoiceConverterTests
    {
        [Fact]
        public void Parse_TeliaInvoice_ReadsHeaderPartiesTotalsAndSummaryItem()
        {
            // Telia's PDFs give some of their Lithuanian text back in Western letters ("Ið viso"),
            // which is what the converter looks for; a CP1252 font writes it so.
            var bytes = new TestPdf()
                .Lines(320, 760, "Serija TEL nr.", "Išrašymo data").Lines(450, 760, "0012345", "2024-01-31", "1234567", "300001", "LT300001")
                .Text(320, 736, "Paslaugø gavëjo nr.", 9, BaseFont.CP1252).Lines(320, 724, "Įmonės kodas", "PVM mokėtojo kodas")
                .Text(320, 300, "Ið viso mokëti iki 2024-02-28", 9, BaseFont.CP1252)
                .Text(40, 500, "Ið viso be PVM", 9, BaseFont.CP1252).Lines(300, 500, "50,00", "10,50", "60,50")
                .Text(40, 488, "PVM 21 %").Text(40, 476, "Ið viso su PVM", 9, BaseFont.CP1252)
                .Text(40, 60, "Telia Lietuva, AB, Lvovo g. 25, Vilnius", 6)
                .Text(40, 52, "Ámonës kodas 121215434, PVM mokëtojo kodas LT212154314", 5, BaseFont.CP1252)
                .Bytes();
            // Only bytes are passed, so the converter is chosen by detection, not by the test.
            var parser = new PdfDocumentParser(bytes);

            Assert.Equal(ParsedPdfDocumentType.Telia, parser.GetConverterType());
            var document = parser.Parse();
            // The series from "Serija TEL nr." is joined to the first value: "TEL" + "0012345".
            Assert.Equal("TEL0012345", document.DocumentNumber);
            Assert.Equal(new DateTime(2024, 1, 31), document.DocumentDate);
            Assert.Equal(new DateTime(2024, 2, 28), document.PayUntil);
            // The 21 comes from the "PVM 21 %" label, while the three amounts are read from the
            // value column beside the "Ið viso" labels.
            Assert.Equal((50m, 10.5m, 60.5m, 21m), (document.Total, document.TotalTax, document.TotalWTax, document.TaxPercent));
            // Both issuer codes are taken from the size-5 CP1252 footer line, not from the header.
            Assert.Equal(("121215434", "LT212154314"), (document.Issuer.Code, document.Issuer.VatCode));
            Assert.Equal(("300001", "LT300001"), (document.Recipient.Code, document.Recipient.VatCode));
            var item = Assert.Single(document.Items);
            // No item lines are printed, so one item with quantity 1 is expected to repeat the
            // invoice's net, VAT and gross.
            Assert.Equal(("telia_paslaugos", 1m, 50m, 10.5m, 60.5m), (item.Code, item.Quantity, item.Total, item.TotalTax, item.TotalWTax));
        }
    }
}

/*
 * Builds an invoice and a separate packing-list PDF and gives both to PdfDocumentParser. The type
 * is detected from the invoice, and item serial numbers come from the packing list. Items come
 * from a ruled table drawn with Row and Grid, and totals come from a heading row over a value row.
 * Issuer and recipient come from free-standing text blocks.
 */
using System;
using System.Collections.Generic;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class UniversalMusicConverterTests
    {
        [Fact]
        public void Parse_UniversalMusicInvoice_IsDetectedAndParsed()
        {
            // Items: a ruled twelve-column table (code, title, quantity and price in columns 4, 5,
            // 7 and 11); totals: a heading row over a value row, net in column 6, total in 11.
            float[] xs = { 30, 50, 100, 130, 155, 210, 320, 350, 380, 410, 440, 480, 565 };
            // There are twelve x positions, one per totals column; unlike xs there is no closing
            // edge, because no grid is drawn around the totals.
            float[] fx = { 40, 85, 130, 175, 220, 265, 310, 355, 400, 445, 490, 530 };
            // Grid draws rules at 532, 516, 500 and 484, so the header text at 520 and the item
            // rows at 505 and 489 each sit inside their own band.
            var pdf = new TestPdf()
                .Text(400, 782, "INVOICE", 7).Text(400, 770, "Nummer: 9001", 7).Text(400, 758, "Date: 05.03.2024", 7)
                .Text(400, 746, "Order: 4500", 7).Text(400, 734, "Due Date: 20.03.2024", 7)
                .Text(400, 700, "Del. way: UPS")
                .Lines(110, 720, "Universal Music UAB", "Konstitucijos pr. 7", "LT-09308 Vilnius", "Lithuania", "Ralvibex no: 5555")
                .Text(250, 672, "VAT no: LT100003333")
                .Lines(200, 630, "Customer Delivery Address", "UAB Ralvibex", "Gedimino pr. 1, Vilnius", "LT-01103", "Lithuania", "Customer VAT Nr: LT123456789")
                .Row(xs, 520, "Pos", "Cont. no", "Order", "Cat", "Code", "Title", "Fmt", "Qty", "", "", "", "Price")
                .Grid(xs, new float[] { 532, 516, 500, 484 })
                .Row(xs, 505, "1", "C1", "O-1", "CD", "0602 111", "Album One", "LP", "2", "", "", "", "10.50")
                .Row(xs, 489, "2", "C1", "O-1", "CD", "0602 222", "Album Two", "CD", "3", "", "", "", "1,000.00")
                .Row(fx, 300, "Goods", "Exp fee", "COD fee", "Ins.", "Freight", "Other", "Net", "VAT %", "VAT", "Exempt", "Estimate", "TOTAL")
                .Row(fx, 288, "3021.00", "0.00", "0.00", "0.00", "0.00", "0.00", "3021.00", "21", "634.41", "0.00", "0.00", "3655.41")
                .Text(40, 200, "Page 1 of 1");
            // The packing list: an entry closes on its count row; one without "SN:" has no serials.
            float[] px = { 40, 100, 160 };
            var packing = new TestPdf()
                .Text(40, 760, "PALLET No: 1")
                .Row(px, 740, "1", "2", "Album One (SN: A1, A2)")
                .Row(px, 728, "2", "1", "Poster")
                .Text(40, 700, "TOTAL");

            // The second argument carries the packing list that the serial numbers are read from.
            using var parser = new PdfDocumentParser(pdf.Bytes(), packing.Bytes());
            Assert.Equal(ParsedPdfDocumentType.UniversalMusic, parser.GetConverterType());
            var doc = parser.Parse();

            // Both dates use the day.month.year form; the number is the value after "Nummer:".
            Assert.Equal(("9001", new DateTime(2024, 3, 5), new DateTime(2024, 3, 20)), (doc.DocumentNumber, doc.DocumentDate, doc.PayUntil));
            // The goods total checks out: 2 × 10.50 + 3 × 1000 = 3021.00, and 3021 × 21% = 634.41
            // gives the printed 3655.41.
            Assert.Equal((3021.00m, 3655.41m), (doc.Total, doc.TotalWTax));
            Assert.Equal(("Universal Music UAB", "LT100003333"), (doc.Issuer.Title, doc.Issuer.VatCode));
            // The address is only the line after the name, not the postcode or country lines below
            // it.
            Assert.Equal(("UAB Ralvibex", "LT123456789", "Gedimino pr. 1, Vilnius"), (doc.Recipient.Title, doc.Recipient.VatCode, doc.Recipient.Address));
            // Spaces inside the code are dropped ("0602 111" becomes 0602111), and "1,000.00" is
            // read with a thousands comma as 1000.
            Assert.Collection(doc.Items,
                x => Assert.Equal(("0602111", "Album One", 2m, 10.50m), (x.Code, x.Title, x.Quantity, x.UnitPrice)),
                x => Assert.Equal(("0602222", "Album Two", 3m, 1000m), (x.Code, x.Title, x.Quantity, x.UnitPrice)));
            // Each serial is paired with its entry's title in printed order; the count-only entry
            // without "SN:" adds nothing.
            Assert.Equal(new[] { KeyValuePair.Create("Album One", "A1"), KeyValuePair.Create("Album One", "A2") }, doc.UnknownSerials);
            // An empty ParseData is part of the expected result, so any entry the converter adds
            // for this input fails the test.
            Assert.Empty(doc.ParseData);
        }
    }
}

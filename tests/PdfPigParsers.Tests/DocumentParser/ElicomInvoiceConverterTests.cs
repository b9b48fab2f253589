/*
 * Checks one layout that is parsed together with a packing list passed as the following document.
 * The invoice page gives header fields, party blocks, a gridded item table, totals, payment terms
 * and the issuer's name. The packing list gives serial numbers paired with item text. The test
 * also checks that nothing is left in ParseData.
 */
using System;
using System.Collections.Generic;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class ElicomInvoiceConverterTests
    {
        [Fact]
        public void Parse_ElicomInvoiceWithPackingList_IsDetectedAndParsedWithSerials()
        {
            // Column x positions shared by the header row, the grid lines and the two item rows.
            float[] xs = { 40, 70, 250, 300, 350, 430, 555 };
            // Seller and buyer blocks are stacked in the left column; header values and the PO
            // line are on the right, and the totals are split into a label column and a value
            // column.
            var invoice = new TestPdf()
                .Text(40, 800, "INVOICE ORIGINAL", 12)
                .Lines(320, 800, "Doc No: EL-15", "From Date : 05.03.2024", "Currency: EUR")
                .Text(320, 740, "Elicom PO: PO-77")
                .Lines(40, 760, "Seller: Elicom UAB", "Phone: +370 5 2000000", "info@elicom.lt", "Savanorių pr. 1, Vilnius", "ID VAT code: LT100002222",
                    "Buyer: UAB Pirkėjas", "Phone: +370 5 2111111", "buh@pirkejas.lt", "Gedimino pr. 1, Vilnius", "ID VAT code: LT123456789", "ID code: 123456789")
                .Row(xs, 600, "No", "Item description", "Dim", "QTY", "Net price", "Net amount")
                .Grid(xs, new float[] { 612, 596, 580, 564 })
                .Row(xs, 585, "1", "Router RT-100", "pcs", "2", "10.50", "21.00")
                .Row(xs, 569, "2", "Switch SW-8", "pcs", "3", "1,000.00", "3,000.00")
                .Lines(400, 540, "Net amount:", "VAT:", "Total amount:").Lines(500, 540, "3,021.00", "21%", "3,655.41")
                .Lines(40, 480, "For payments in EUR:", "IBAN LT00 0000 0000 0000 0000", "Date of payment: 20.03.2024")
                .Text(320, 300, "Issuer :").Text(320, 288, "Name:").Text(420, 288, "Jonas Jonaitis");
            // Packing list: a row with a count closes the item whose text (with "SN:") began above it;
            // an item without "SN:" has no serials, and text that starts with "SN:" names no item.
            float[] px = { 40, 100, 160 };
            var packing = new TestPdf()
                .Text(40, 800, "Packing List", 12)
                .Text(40, 760, "PALLET No: 1")
                .Row(px, 740, "", "", "Router RT-100 (SN: A1,")
                .Row(px, 728, "1", "2", "A2)")
                .Row(px, 716, "3", "1", "Cable C-1")
                .Row(px, 704, "2", "3", "Switch SW-8 (SN: B1, B2, B3)")
                .Row(px, 692, "4", "1", "SN: C1")
                .Text(40, 678, "TOTAL");

            // The packing list goes in as the second argument, the following PDF, which is where
            // the serials are read from.
            using var parser = new PdfDocumentParser(invoice.Bytes(), packing.Bytes());
            Assert.Equal(ParsedPdfDocumentType.Elicom, parser.GetConverterType());
            var doc = parser.Parse();

            // Dates are day.month.year; the due date comes from the "Date of payment" line in the
            // payment block, not from the header.
            Assert.Equal(("EL-15", new DateTime(2024, 3, 5), new DateTime(2024, 3, 20)), (doc.DocumentNumber, doc.DocumentDate, doc.PayUntil));
            // "1,000.00" is read with a comma as the thousands separator. 21.00 + 3,000.00 =
            // 3,021.00, and 21 % on top gives 3,655.41.
            Assert.Equal((3021.00m, 21m, 3655.41m), (doc.Total, doc.TaxPercent, doc.TotalWTax));
            // The converter reads the buyer's block as the issuer and the seller's as the recipient.
            Assert.Equal(("UAB Pirkėjas", "123456789", "LT123456789", "Gedimino pr. 1, Vilnius"), (doc.Issuer.Title, doc.Issuer.Code, doc.Issuer.VatCode, doc.Issuer.Address));
            Assert.Equal(("Elicom UAB", "LT100002222", "Savanorių pr. 1, Vilnius"), (doc.Recipient.Title, doc.Recipient.VatCode, doc.Recipient.Address));
            // The name comes from the value printed after "Name:" under the "Issuer :" label.
            Assert.Equal("Jonas Jonaitis", doc.IssuedBy);
            // Each item's Code holds the description text, and the printed "No" column becomes its
            // Index.
            Assert.Collection(doc.Items,
                x => Assert.Equal((1, "Router RT-100", "pcs", 2m, 10.50m, 21.00m), (x.Index, x.Code, x.Unit, x.Quantity, x.UnitPrice, x.Total)),
                x => Assert.Equal((2, "Switch SW-8", "pcs", 3m, 1000m, 3000m), (x.Index, x.Code, x.Unit, x.Quantity, x.UnitPrice, x.Total)));
            // The first item's serial list spans two rows and still gives A1 and A2. The cable row
            // has no "SN:" and gives none, and the row that starts with "SN:" gives C1 with an
            // empty item text.
            Assert.Equal(new[] { KeyValuePair.Create("Router RT-100", "A1"), KeyValuePair.Create("Router RT-100", "A2"),
                KeyValuePair.Create("Switch SW-8", "B1"), KeyValuePair.Create("Switch SW-8", "B2"), KeyValuePair.Create("Switch SW-8", "B3"), KeyValuePair.Create("", "C1") }, doc.UnknownSerials);
            Assert.Empty(doc.ParseData);
        }
    }
}

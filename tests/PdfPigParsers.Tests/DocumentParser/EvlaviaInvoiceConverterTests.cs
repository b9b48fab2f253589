/*
 * Builds one Lithuanian invoice page and checks that the document parser detects its layout and
 * reads it. It covers the header number and dates, and the seller and buyer blocks with codes,
 * phone and address. It also covers a gridded item table, the net, VAT and total amounts, the
 * issuer's name from the signature line, and the free lines under it kept as additional data.
 */
using System;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class EvlaviaInvoiceConverterTests
    {
        [Fact]
        public void Parse_EvlaviaInvoice_IsDetectedAndParsed()
        {
            // Column x positions for the header row, the grid and the two item rows.
            float[] xs = { 40, 70, 130, 300, 360, 420, 480, 555 };
            // Seller and buyer blocks sit side by side, and the VAT percent is placed on its own
            // between the totals' label and value columns.
            var pdf = new TestPdf()
                .Text(220, 800, "SĄSKAITA FAKTŪRA", 14)
                .Lines(240, 780, "Nr. 1024", "2024 m. kovo 5 d.")
                .Text(40, 730, "Apmokėti sąskaitą pavedimu iki 2024.03.20")
                .Lines(40, 700, "Pardavėjas", "UAB Evlavija", "Įm.k.: 302123456, Vilnius", "PVM k.: LT100001234", "Tel. +37060000001")
                .Lines(320, 700, "Pirkėjas", "Kliento Nr. 77", "UAB Pirkėjas", "Įmonės kodas: 123456789", "PVM kodas: LT123456789", "Adresas: Gedimino pr. 1, Vilnius")
                .Row(xs, 600, "Nr.", "Kodas", "Pavadinimas", "Mato vnt.", "Kiekis", "Kaina", "Suma")
                .Grid(xs, new float[] { 612, 596, 580, 564 })
                .Row(xs, 585, "1", "A-1", "Kabelis", "vnt.", "2", "10,50", "21,00")
                .Row(xs, 569, "2", "B-2", "Jungtis", "vnt.", "3", "1 000,00", "3 000,00")
                .Text(40, 530, "Bendra suma žodžiais: trys tūkstančiai").Lines(360, 530, "Suma be PVM:", "PVM", "Bendra suma, Eur:")
                .Text(420, 518, "21 %").Lines(480, 530, "3 021,00", "634,41", "3 655,41")
                .Text(40, 470, "Sąskaitą išrašė, direktorius").Text(300, 470, "Jonas Jonaitis")
                .Lines(40, 440, "Vairuotojas: Petras", "Automobilis: ABC123");

            using var parser = new PdfDocumentParser(pdf.Bytes());
            Assert.Equal(ParsedPdfDocumentType.Evlavia, parser.GetConverterType());
            var doc = parser.Parse();

            // The issue date is read from a date written with the month as a word, and the due
            // date from the sentence that ends with it.
            Assert.Equal(("1024", new DateTime(2024, 3, 5), new DateTime(2024, 3, 20)), (doc.DocumentNumber, doc.DocumentDate, doc.PayUntil));
            // Thousands are separated by spaces, as in "1 000,00". 21 % of 3 021,00 is 634,41, and
            // 3 021,00 + 634,41 = 3 655,41.
            Assert.Equal((3021.00m, 21m, 634.41m, 3655.41m), (doc.Total, doc.TaxPercent, doc.TotalTax, doc.TotalWTax));
            // The code is only the digits before the comma on the "Įm.k.:" line, and the phone
            // drops the "Tel. " prefix.
            Assert.Equal(("UAB Evlavija", "302123456", "LT100001234", "+37060000001"), (doc.Issuer.Title, doc.Issuer.Code, doc.Issuer.VatCode, doc.Issuer.Phone));
            // The client-number line above the buyer's name is not taken as the title, and the
            // "Adresas:" prefix is removed from the address.
            Assert.Equal(("UAB Pirkėjas", "123456789", "LT123456789", "Gedimino pr. 1, Vilnius"), (doc.Recipient.Title, doc.Recipient.Code, doc.Recipient.VatCode, doc.Recipient.Address));
            Assert.Equal("Jonas Jonaitis", doc.IssuedBy);
            // Lines below the signature line are kept verbatim, in page order.
            Assert.Equal(new[] { "Vairuotojas: Petras", "Automobilis: ABC123" }, doc.AdditionalData);
            Assert.Collection(doc.Items,
                x => Assert.Equal((1, "A-1", "Kabelis", "vnt.", 2m, 10.50m, 21.00m), (x.Index, x.Code, x.Title, x.Unit, x.Quantity, x.UnitPrice, x.Total)),
                x => Assert.Equal((2, "B-2", "Jungtis", "vnt.", 3m, 1000m, 3000m), (x.Index, x.Code, x.Title, x.Unit, x.Quantity, x.UnitPrice, x.Total)));
        }
    }
}

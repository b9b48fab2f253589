/*
 * Checks that each text-based converter recognises its own layout and parses it. Layout builds one
 * invoice per ParsedPdfDocumentType, and every invoice shares the buyer, the issue date and the
 * 100 / 21 / 121 amounts. Because of that, a converter whose detection relied on those shared
 * values would claim another layout and fail the type assertion. The theory runs every layout
 * through PdfDocumentParser, and the last test checks how the unit price is derived on the layout
 * that prints only an amount.
 */
using System;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class TextInvoiceConverterTests
    {
        /// <summary>
        /// Every layout prints these two lines as the recipient name and address, and
        /// Recipient.Title must equal Buyer[0] in each case, so changing them changes every
        /// layout's expectation.
        /// </summary>
        private static readonly string[] Buyer = ["UAB Pirkėjas", "Gedimino pr. 2, Vilnius"];

        /// <summary>
        /// A one-page invoice in each text converter's layout, issued on 2024-03-05 to UAB Pirkėjas:
        /// 100.00 net, 21.00 VAT, 121.00 in all (Artlist prints only its amount, 1,200.00).
        /// </summary>
        public static TestPdf Layout(ParsedPdfDocumentType type) => type switch
        {
            ParsedPdfDocumentType.Artlist => new TestPdf()
                .Lines(40, 800, "Artlist Ltd.", "11 Hamelacha St., Tel Aviv", "VAT Reg #: 514000000", "BILLED TO", Buyer[0], Buyer[1], "VAT Reg #: LT200000002")
                .Lines(320, 800, "Invoice # 1001", "Invoice Date March 5, 2024", "Invoice Amount € 1,200.00")
                .Lines(40, 700, "DESCRIPTION QTY PRICE VAT % AMOUNT", "Track license 2.00 € 21% 1,200.00 €"),
            ParsedPdfDocumentType.TenisoPasaulis => new TestPdf()
                .Lines(40, 800, "Nr. TP-1001", "Išrašymo data: 2024-03-05")
                .Lines(40, 770, "Pardavėjas:", "UAB Teniso pasaulis", "Sporto g. 1, Vilnius", "Įmonės kodas: 300000001", "PVM mokėtojo kodas: LT300000001", "Apmokėti", "Aprašas Vnt. Kiekis")
                .Lines(320, 770, "Pirkėjas - mokėtojas:", Buyer[0], Buyer[1], "Įmonės kodas: 120000002", "PVM mokėtojo kodas: LT200000002", "per 30 dienų, iki: 2024-04-04", "Vieneto kaina PVM % Suma")
                .Lines(40, 680, "Teniso raketė vnt. 2 50,00 21 100,00", "Iš viso suma EUR 100,00", "21 % PVM EUR 21,00", "Iš viso suma su PVM EUR 121,00", "Suma su PVM žodžiais, EUR: šimtas dvidešimt vienas"),
            ParsedPdfDocumentType.Jungtis => new TestPdf()
                .Lines(40, 800, "PVM SĄSKAITA FAKTŪRA", "Sąskaitos Nr. JUN-1001", "Data: 2024-03-05", "Mokėti iki: 2024-03-19")
                .Lines(40, 740, "Tiekėjas:", "UAB Jungtis", "Savanorių pr. 1, Vilnius", "Įmonės kodas: 110000001", "PVM kodas: LT100000001", "Eil. Kodas Pavadinimas Mato vnt.")
                .Lines(320, 740, "Pirkėjas:", Buyer[0], Buyer[1], "Įmonės kodas: 120000002", "PVM kodas: LT200000002", "Kiekis Kaina Suma")
                .Lines(40, 668, "1 J-100 Interneto paslauga mėn. 1 100,00 100,00", "Suma be PVM: 100,00", "PVM 21 %: 21,00", "Suma su PVM: 121,00 EUR"),
            ParsedPdfDocumentType.VilniausSigma => new TestPdf()
                .Lines(40, 800, "PVM SĄSKAITA FAKTŪRA Serija VS Nr. 1001", "Išrašymo data 2024.03.05", "Apmokėjimo terminas 2024.04.04")
                .Lines(40, 740, "Pardavėjas", "UAB Vilniaus Sigma", "Ukmergės g. 5, Vilnius", "Įm. k. 300000002", "PVM k. LT300000002", "Nr. Pavadinimas Kiekis Mato vnt.")
                .Lines(320, 740, "Pirkėjas", Buyer[0], Buyer[1], "Įm. k. 120000002", "PVM k. LT200000002", "Kaina Suma")
                .Lines(40, 668, "1 Apskaitos programa 2 vnt. 50,00 100,00", "Suma 100,00", "PVM (21%) 21,00", "Iš viso mokėti 121,00 EUR"),
            ParsedPdfDocumentType.Argus => new TestPdf()
                .Lines(40, 800, "UAB Argus", "Vilniaus g. 10, Kaunas", "Įmonės kodas 130000003", "PVM mokėtojo kodas LT300000003", "A. s. LT12 7300 0101 2345 6789", "PVM SĄSKAITA FAKTŪRA", "Nr. ARG-1001", "Data 2024-03-05",
                    "Apmokėti iki 2024-03-19", "Pirkėjas: " + Buyer[0], "Adresas: " + Buyer[1], "Pirkėjo kodas: 120000002", "Pirkėjo PVM kodas: LT200000002", "Prekė Kiekis Kaina PVM % Suma",
                    "Apsaugos paslauga 1 100,00 21 100,00", "Viso be PVM 100,00", "PVM suma 21,00", "Viso su PVM 121,00 EUR"),
            ParsedPdfDocumentType.Grifs => new TestPdf()
                .Lines(40, 800, "PVM sąskaita faktūra Nr. GR-1001", "Sąskaitos data: 2024-03-05", "Apmokėti iki: 2024-03-19")
                .Lines(40, 740, "Paslaugų teikėjas", "UAB Grifs AG", "Kirtimų g. 47, Vilnius", "Įmonės kodas 120000003", "PVM kodas LT200000003", "Paslauga Mato vnt.")
                .Lines(320, 740, "Užsakovas", Buyer[0], Buyer[1], "Įmonės kodas 120000002", "PVM kodas LT200000002", "Kiekis Kaina Suma")
                .Lines(40, 668, "Objekto apsauga mėn. 1 100,00 100,00", "Suma be PVM 100,00", "PVM 21 % 21,00", "Mokėtina suma 121,00 EUR"),
            ParsedPdfDocumentType.AceLogistics => new TestPdf()
                .Lines(40, 800, "Ace Logistics Ltd", "Unit 4, Dock Road, Liverpool", "Reg. No: 09000001", "VAT No: GB123456789", "Tel: +44 151 000 0000", "Bill To", Buyer[0], Buyer[1], "VAT No: LT200000002")
                .Lines(320, 800, "INVOICE", "Invoice No: ACE-1001", "Invoice Date: 05.03.2024", "Due Date: 19.03.2024")
                .Lines(40, 700, "Description Qty Rate Amount", "Freight Vilnius - Liverpool 1 100.00 100.00", "Subtotal 100.00", "VAT 21% 21.00", "Total Due EUR 121.00"),
            ParsedPdfDocumentType.Canva => new TestPdf()
                .Lines(40, 800, "Invoice", "Invoice number CANVA-1001", "Date of issue March 5, 2024", "Date due March 5, 2024", "Canva Pty Ltd", "110 Kippax Street", "ABN 80 158 929 938")
                .Lines(320, 752, "Bill to", Buyer[0], Buyer[1], "VAT LT200000002")
                .Lines(40, 700, "$121.00 USD due March 5, 2024", "Description Qty Unit price Amount", "Canva Pro 1 $100.00 $100.00", "Subtotal $100.00", "Tax (21%) $21.00", "Total $121.00", "Amount due $121.00 USD"),
            ParsedPdfDocumentType.Envato => new TestPdf()
                .Lines(40, 800, "TAX INVOICE", "Envato Pty Ltd", "PO Box 16122, Collins Street West", "ABN 11 119 159 741", "Invoiced To", Buyer[0], Buyer[1])
                .Lines(320, 800, "Invoice No: IVIP1001", "Invoice Date: 5 March 2024")
                .Lines(40, 700, "Item Price", "Flyer Template - Regular License $100.00", "GST $21.00", "Total $121.00 USD"),
            ParsedPdfDocumentType.SvarosDesantas => new TestPdf()
                .Lines(40, 800, "PVM SĄSKAITA FAKTŪRA", "Serija ir Nr. SD-1001", "Data: 2024-03-05", "Apmokėti iki: 2024-03-19")
                .Lines(40, 740, "Pardavėjas:", "UAB Švaros desantas", "Žalgirio g. 90, Vilnius", "Kodas: 300000005", "PVM kodas: LT300000005", "Paslaugos pavadinimas")
                .Lines(320, 740, "Pirkėjas:", Buyer[0], Buyer[1], "Kodas: 120000002", "PVM kodas: LT200000002", "Kiekis Mato vnt. Kaina Suma")
                .Lines(40, 668, "Biuro valymas 8 val. 12,50 100,00", "Suma be PVM: 100,00", "PVM (21 %): 21,00", "Iš viso su PVM: 121,00 EUR", "Sąskaitą išrašė: Jonas Jonaitis"),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };

        /// <summary>
        /// Each row gives the document number exactly as the converter must return it, the issuer
        /// title, and the expected net and gross. The row for "Serija VS Nr. 1001" expects VS1001,
        /// with series and number joined and no label or space between them. The amount-only layout
        /// expects 1200 for both net and gross, read with a thousands comma and decimal point,
        /// while the Lithuanian layouts use a decimal comma (100,00).
        /// </summary>
        [Theory]
        [InlineData(ParsedPdfDocumentType.Artlist, "1001", "Artlist Ltd.", 1200, 1200)]
        [InlineData(ParsedPdfDocumentType.TenisoPasaulis, "TP-1001", "UAB Teniso pasaulis", 100, 121)]
        [InlineData(ParsedPdfDocumentType.Jungtis, "JUN-1001", "UAB Jungtis", 100, 121)]
        [InlineData(ParsedPdfDocumentType.VilniausSigma, "VS1001", "UAB Vilniaus Sigma", 100, 121)]
        [InlineData(ParsedPdfDocumentType.Argus, "ARG-1001", "UAB Argus", 100, 121)]
        [InlineData(ParsedPdfDocumentType.Grifs, "GR-1001", "UAB Grifs AG", 100, 121)]
        [InlineData(ParsedPdfDocumentType.AceLogistics, "ACE-1001", "Ace Logistics Ltd", 100, 121)]
        [InlineData(ParsedPdfDocumentType.Canva, "CANVA-1001", "Canva Pty Ltd", 100, 121)]
        [InlineData(ParsedPdfDocumentType.Envato, "IVIP1001", "Envato Pty Ltd", 100, 121)]
        [InlineData(ParsedPdfDocumentType.SvarosDesantas, "SD-1001", "UAB Švaros desantas", 100, 121)]
        public void Parse_TextLayout_IsDetectedAsItsOwnTypeAndParsed(ParsedPdfDocumentType type, string number, string issuer, decimal total, decimal totalWTax)
        {
            // The using disposes the parser at the end of the test.
            using var parser = new PdfDocumentParser(Layout(type).Bytes());

            // A different type here means either another converter's check also matched this
            // layout or this layout's own check did not.
            Assert.Equal(type, parser.GetConverterType());
            var document = parser.Parse();
            // The parsed document records its type separately from detection, so both must agree.
            Assert.Equal(type, document.Type);
            Assert.Equal(number, document.DocumentNumber);
            // The date is printed as 2024-03-05, 2024.03.05, 05.03.2024, "March 5, 2024" or "5
            // March 2024" depending on the layout, and every form must give the same date.
            Assert.Equal(new DateTime(2024, 3, 5), document.DocumentDate);
            Assert.Equal(total, document.Total);
            Assert.Equal(totalWTax, document.TotalWTax);
            Assert.Equal(issuer, document.Issuer.Title);
            Assert.Equal(Buyer[0], document.Recipient.Title);
            // Exactly one item is expected, and its total equals the net, not the gross.
            Assert.Equal(total, Assert.Single(document.Items).Total);
        }

        /// <summary>
        /// The line prints a quantity of 2 and an amount of 1,200.00 but no separate per-piece
        /// price.
        /// </summary>
        [Fact]
        public void Parse_ArtlistLineOfTwo_UnitPriceIsTheAmountPerPiece()
        {
            using var parser = new PdfDocumentParser(Layout(ParsedPdfDocumentType.Artlist).Bytes());

            var item = Assert.Single(parser.Parse().Items);
            // The unit price has to be derived as 1200 / 2 = 600 while Total keeps the full line
            // amount.
            Assert.Equal((2m, 600m, 1200m), (item.Quantity, item.UnitPrice, item.Total));
        }
    }
}

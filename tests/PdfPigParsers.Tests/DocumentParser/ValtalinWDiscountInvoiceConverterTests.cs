using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class ValtalinWDiscountInvoiceConverterTests
    {
        [Fact]
        public void ParsesSaleDocumentSkippingTheHeaderRowInItsItemsArea()
        {
            // The header row lies lower than the Paysera converter's items area begins.
            using var parser = new PdfDocumentParser(ValtalinPayseraInvoiceConverterTests.Invoice(550));
            Assert.Equal(ParsedPdfDocumentType.ValtalinSaleDocument, parser.GetConverterType());

            // The Paysera converter accepts the same PDFs and comes first; it fails on this
            // layout, so automatic parsing hands the PDF on to this converter.
            ValtalinPayseraInvoiceConverterTests.AssertInvoice(parser.Parse());
        }
    }
}

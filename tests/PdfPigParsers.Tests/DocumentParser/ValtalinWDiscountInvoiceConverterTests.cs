using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class ValtalinWDiscountInvoiceConverterTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ParsesSaleDocumentSkippingTheHeaderRowInItsItemsArea(bool itemsOnSecondPage)
        {
            // The header row lies lower than the Paysera converter's items area begins.
            using var parser = new PdfDocumentParser(ValtalinPayseraInvoiceConverterTests.Invoice(550, itemsOnSecondPage));
            Assert.Equal(ParsedPdfDocumentType.ValtalinSaleDocument, parser.GetConverterType());

            // The Paysera converter accepts the same PDFs and comes first; it fails on this
            // layout, so automatic parsing hands the PDF on to this converter.
            ValtalinPayseraInvoiceConverterTests.AssertInvoice(parser.Parse());
        }
    }
}

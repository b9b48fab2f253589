using PdfPigDocumentParser;
using PdfPigDocumentParser.Converters.Evlavia;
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

            // The Paysera converter accepts the same PDFs and comes first, so this one is called on the context.
            var converter = new ValtalinWDiscountInvoiceConverter();
            Assert.True(converter.CanParse(parser.ConverterContext));
            ValtalinPayseraInvoiceConverterTests.AssertInvoice(converter.Parse(parser.ConverterContext));
        }
    }
}

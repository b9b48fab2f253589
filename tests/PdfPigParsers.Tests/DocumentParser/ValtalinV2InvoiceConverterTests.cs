/*
 * Attaches an XML report to a PDF whose page text holds only a title, then checks that detection
 * picks the embedded-data type and that every field is read from the XML. The theory opens the
 * same PDF once through the path returned by Save and once from bytes, so both constructors must
 * reach the attachment.
 */
using System.Linq;
using System.Text;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;
using static System.FormattableString;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class ValtalinV2InvoiceConverterTests
    {
        /// <summary>
        /// The two items use IsReverVat values of "0" and "true", so numeric and word forms must
        /// both be accepted. The document's sellsumtax of 4.20 equals the first item's tax, since
        /// the second carries none.
        /// </summary>
        private const string ReportData = @"<Report>
  <Document><code>VAL2-0007</code><docdate>2024-03-01T00:00:00+02:00</docdate><payuntil>2024-03-31</payuntil><sellsum>30.00</sellsum><sellsumtax>4.20</sellsumtax><sellsumwtax>34.20</sellsumwtax></Document>
  <User><title>Jonas Jonaitis</title></User>
  <Owner><Title>UAB Valtalin</Title><CompanyCode>300000001</CompanyCode><TaxId>LT100000001</TaxId><Address>Vilnius</Address></Owner>
  <Data><CustomerTitle>UAB Pirkėjas</CustomerTitle><CustomerCode>300000002</CustomerCode><CustomerTaxId>LT100000002</CustomerTaxId><CustomerAddress>Kaunas</CustomerAddress></Data>
  <DocumentItems><title>Kava</title><code>K-1</code><unit>vnt</unit><quantity>2</quantity><sellprice>10.00</sellprice><sellsum>20.00</sellsum><IsReverVat>0</IsReverVat><sellsumtax>4.20</sellsumtax><sellsumwtax>24.20</sellsumwtax><sellpricetax>21</sellpricetax></DocumentItems>
  <DocumentItems><title>Arbata</title><code>A-2</code><unit>vnt</unit><quantity>2</quantity><sellprice>5.00</sellprice><sellsum>10.00</sellsum><IsReverVat>true</IsReverVat><sellsumtax>0</sellsumtax><sellsumwtax>10.00</sellsumwtax><sellpricetax>0</sellpricetax></DocumentItems>
</Report>";

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ParsesEmbeddedReportData(bool fromPath)
        {
            // The attachment is named report-data.xml; the page text gives no value that the
            // asserts check.
            var pdf = new TestPdf().Text(40, 800, "PVM sąskaita faktūra VAL2-0007").Attach("report-data.xml", Encoding.UTF8.GetBytes(ReportData));
            using var parser = fromPath ? new PdfDocumentParser(pdf.Save()) : new PdfDocumentParser(pdf.Bytes());

            Assert.Equal(ParsedPdfDocumentType.ValtalinDocumentV2, parser.GetConverterType());
            var doc = parser.Parse();
            // The docdate has a time and a +02:00 offset, yet the expected date is 2024-03-01, the
            // calendar date as written.
            Assert.Equal("VAL2-0007 2024-03-01 2024-03-31 Jonas Jonaitis 30.00 34.20", Invariant($"{doc.DocumentNumber} {doc.DocumentDate:yyyy-MM-dd} {doc.PayUntil:yyyy-MM-dd} {doc.IssuedBy} {doc.Total} {doc.TotalWTax}"));
            Assert.Equal("UAB Valtalin|300000001|LT100000001|Vilnius", string.Join("|", doc.Issuer.Title, doc.Issuer.Code, doc.Issuer.VatCode, doc.Issuer.Address));
            Assert.Equal("UAB Pirkėjas|300000002|LT100000002|Kaunas", string.Join("|", doc.Recipient.Title, doc.Recipient.Code, doc.Recipient.VatCode, doc.Recipient.Address));
            // The XML has no index, so Index is expected to number items 1 and 2 in document
            // order. "0" gives False and "true" gives True for IsInvertedVat.
            Assert.Equal(new[] { "1 Kava K-1 vnt 2 10.00 20.00 4.20 24.20 21 False", "2 Arbata A-2 vnt 2 5.00 10.00 0 10.00 0 True" },
                doc.Items.Select(i => Invariant($"{i.Index} {i.Title} {i.Code} {i.Unit} {i.Quantity} {i.UnitPrice} {i.Total} {i.TotalTax} {i.TotalWTax} {i.VatPercent} {i.IsInvertedVat}")));
        }
    }
}

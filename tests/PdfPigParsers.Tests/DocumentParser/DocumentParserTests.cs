/*
 * Checks the document parser's entry points and context helpers with synthetic PDFs. The tests
 * cover the three constructors and detection of an unknown page, which raises a typed error on
 * parse. They also read a data set embedded as an attachment, including when attachment names sit
 * in a tree of Kids. The last two check table extraction for an unregistered key and that
 * construction leaves no temporary file behind.
 */
using System;
using System.IO;
using System.Data;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models.Exceptions;
using iTextSharp.text.pdf;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class DocumentParserTests
    {
        [Fact]
        public void PathAndFollowingDocumentConstructors_DetectAndParse()
        {
            // The following PDF holds one serial line; all three parsers must reach the same
            // document number whether they start from paths or from bytes.
            var path = TextInvoiceConverterTests.Layout(ParsedPdfDocumentType.Jungtis).Save();
            var followingPath = new TestPdf().Lines(40, 800, "Serijiniai numeriai", "J-100 SN001").Save();

            using var byPath = new PdfDocumentParser(path);
            using var byPathWithFollowing = new PdfDocumentParser(path, followingPath, null);
            using var byBytesWithFollowing = new PdfDocumentParser(File.ReadAllBytes(path), File.ReadAllBytes(followingPath));

            Assert.Equal(ParsedPdfDocumentType.Jungtis, byPath.GetConverterType());
            // Parse can also be given the converter type directly instead of detecting it.
            Assert.Equal("JUN-1001", byPath.Parse(ParsedPdfDocumentType.Jungtis).DocumentNumber);
            Assert.Equal("JUN-1001", byPathWithFollowing.Parse().DocumentNumber);
            Assert.Equal("JUN-1001", byBytesWithFollowing.Parse().DocumentNumber);
        }

        [Fact]
        public void UnknownPdf_IsNotDetected_AndParseThrows()
        {
            using var parser = new PdfDocumentParser(new TestPdf().Lines(40, 800, "Sveiki", "Tai ne sąskaita").Bytes());

            Assert.Equal(ParsedPdfDocumentType.NotDetected, parser.GetConverterType());
            // A PDF with no recognised layout is reported as NotDetected, and parsing it fails
            // with a specific error type rather than returning a document.
            var error = Assert.Throws<PdfConvertException>(() => parser.Parse());
            Assert.Equal(PdfParseError.FailedToDetectApplicableConverter, error.ErrorType);
        }

        [Fact]
        public void EmbeddedReportData_IsReadFromTheAttachment()
        {
            // The exported report carries its inline schema, which ReadEmbeddedDataSet reads.
            var data = new DataSet("Report");
            // A one-row table whose single value the assertions look for after the round trip
            // through the PDF.
            data.Tables.Add("Document").Columns.Add("Number");
            data.Tables[0].Rows.Add("VAL-7");
            using var stream = new MemoryStream();
            data.WriteXml(stream, XmlWriteMode.WriteSchema);
            var xml = stream.ToArray();
            // A file spec without an EF entry names a file kept outside the PDF.
            using var stamped = new MemoryStream();
            // The stamper copies the PDF that carries the embedded XML into a new stream and adds
            // a second, external file spec to it.
            var stamper = new PdfStamper(new PdfReader(new TestPdf().Lines(40, 800, "Sąskaita").Attach("report-data.xml", xml).Bytes()), stamped);
            stamper.AddFileAttachment("external.xml", PdfFileSpecification.FileExtern(stamper.Writer, "external.xml"));
            stamper.Close();
            var bytes = stamped.ToArray();
            // With more than 64 attachments the PDF keeps their names in a tree of Kids.
            var many = new TestPdf().Lines(40, 800, "Sąskaita").Attach("report-data.xml", xml);
            // 64 extra attachments plus the report file make the 65 counted below.
            for (var i = 0; i < 64; i++) many.Attach($"priedas-{i}.txt", new byte[] { 1 });
            var path = many.Save();

            // Built from the 65-attachment file, so the context's source data must be found inside
            // the Kids tree.
            using var parser = new PdfDocumentParser(path);

            // Only the embedded attachment is listed; the external spec is left out.
            Assert.Equal("report-data.xml", Assert.Single(parser.GetAttachments(bytes)).Name);
            Assert.Equal("VAL-7", PdfDocumentParser.ReadEmbeddedDataSet(bytes).Tables["Document"].Rows[0]["Number"]);
            Assert.Equal("VAL-7", parser.ConverterContext.DocumentSourceData.Tables["Document"].Rows[0]["Number"]);
            Assert.Equal(65, parser.GetAttachments(File.ReadAllBytes(path)).Count);
            // A PDF with no attachment has no data set to read, and the call throws.
            Assert.Throws<InvalidOperationException>(() => PdfDocumentParser.ReadEmbeddedDataSet(new TestPdf().Lines(40, 800, "Sąskaita").Bytes()));
        }

        [Fact]
        public void ExtractFirstTableByKey_GivesNullForAKeyNoPageHolds()
        {
            using var parser = new PdfDocumentParser(new TestPdf().Lines(40, 800, "Sąskaita").Bytes());
            // Registers a full-page rectangle on page 1 under "Totals"; "ItemsTable" is never
            // registered.
            parser.ConverterContext.AddPagedMapEntry(1, "Totals", new UglyToad.PdfPig.Core.PdfRectangle(0, 0, TestPdf.Width, TestPdf.Height));

            Assert.NotNull(parser.ConverterContext.ExtractFirstTableByKey("Totals"));
            Assert.Null(parser.ConverterContext.ExtractFirstTableByKey("ItemsTable"));
        }

        [Fact]
        public void Constructor_LeavesNoTemporaryFile()
        {
            var bytes = new TestPdf().Lines(40, 800, "Sąskaita").Bytes();
            var temp = Directory.CreateTempSubdirectory().FullName;
            var saved = Environment.GetEnvironmentVariable("TMPDIR");
            // On Unix, .NET's Path.GetTempPath reads TMPDIR, so any temporary file written during
            // construction would land in this empty folder.
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            try
            {
                // The using ends with the try block, so the parser is disposed before the folder
                // is checked.
                using var parser = new PdfDocumentParser(bytes);
            }
            finally
            {
                // Environment variables are process-wide, so the old value is restored even if
                // construction throws.
                Environment.SetEnvironmentVariable("TMPDIR", saved);
            }

            Assert.Empty(Directory.GetFiles(temp));
        }
    }
}

/*
 * Each converter reports the document type it accepts and a file extension, tests a context with
 * CanParse, and builds a ParsedPdfDocument from that context with Parse.
 */
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters
{
    public interface IPdfDocumentConverter
    {
        ParsedPdfDocumentType AcceptedType { get; }

        string FollowingFileExt { get; }

        bool CanParse(PdfConverterContext context);

        ParsedPdfDocument Parse(PdfConverterContext context);
    }
}

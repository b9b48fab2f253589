/*
 * Codes start at 1, so 0, the enum default, names no error; FailedToDetectApplicableConverter is
 * 7.
 */
namespace PdfPigDocumentParser.Enums
{
    public enum PdfParseError
    {
        DocumentIsEmpty = 1,
        FailedToParseTheIssuer,
        FailedToParseTheRecipient,
        DocumentDoesntMatchTheType,
        DocumentMapKeywordNotFound,
        InternalUnhandledException,
        FailedToDetectApplicableConverter
    }
}

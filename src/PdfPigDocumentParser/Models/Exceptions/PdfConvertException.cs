/*
 * Exception that carries a PdfParseError. The error's name is also stored in Data under
 * "ErrorType"; that entry is not updated if ErrorType is set again later.
 */
using System;
using PdfPigDocumentParser.Enums;


namespace PdfPigDocumentParser.Models.Exceptions
{
public class PdfConvertException : Exception
{
    public PdfConvertException(PdfParseError errorType, string message, Exception innerException = null) : base(message, innerException)
    {
        ErrorType = errorType;
        Data.Add("ErrorType", ErrorType.ToString());
    }

    public PdfParseError ErrorType { get; set; }
}
}

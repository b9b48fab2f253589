using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Models.Exceptions;

namespace DocumentParserExample
{
    /// <summary>
    /// Opens an invoice PDF (and an optional following document, such as a serial-number list),
    /// prints the layout it is detected as and the parsed document as indented JSON.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: DocumentParserExample <invoice.pdf> [following.pdf]");
                return 1;
            }

            // The third argument picks the constructor that takes a following document, not a password.
            using (var parser = args.Length > 1 ? new PdfDocumentParser(args[0], args[1], null) : new PdfDocumentParser(args[0]))
            {
                Console.WriteLine("Detected type: " + parser.GetConverterType());
                try
                {
                    Console.WriteLine(JsonConvert.SerializeObject(parser.Parse(), Formatting.Indented, new StringEnumConverter()));
                }
                catch (PdfConvertException ex)
                {
                    Console.WriteLine($"{ex.ErrorType}: {ex.Message}");
                    return 2;
                }
            }

            return 0;
        }
    }
}

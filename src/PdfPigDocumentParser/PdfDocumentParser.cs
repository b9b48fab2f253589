/*
 * Prepares a PDF for the registered invoice converters. Each public constructor first pulls an
 * embedded report-data.xml attachment out of the unaltered bytes with iTextSharp. It then strips
 * images, opens the result with PdfPig and wraps it in a PdfConverterContext, reopening from the
 * context's repaired bytes when the context reports an image error. GetConverterType and Parse
 * consult the converter list, which is built by the private constructor that every public
 * constructor chains to. The list is walked in registration order, so the earliest converter whose
 * CanParse accepts wins. The context holds the open PdfPig document until Dispose releases it,
 * while ReadEmbeddedDataSet and LoadPdfBytes are static helpers that need no instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using UglyToad.PdfPig;
using PdfPigDocumentParser.Converters;
using PdfPigDocumentParser.Converters.TenisoPasaulis;
using PdfPigDocumentParser.Converters.Koncept;
using PdfPigDocumentParser.Converters.Ralvibex;
using PdfPigDocumentParser.Converters.Jarltech;
using PdfPigDocumentParser.Converters.Rivile;
using PdfPigDocumentParser.Converters.Newland;
using PdfPigDocumentParser.Converters.Evlavia;
using PdfPigDocumentParser.Converters.Also;
using PdfPigDocumentParser.Converters.WarnerMusicV2;
using PdfPigDocumentParser.Converters.Tele2V2;
using PdfPigDocumentParser.Utils;

namespace PdfPigDocumentParser
{
    public class PdfDocumentParser : IDisposable
    {
        /// <summary>
        /// Filled once by RegisterConverters; its order is the priority used by GetConverterType
        /// and both modes of Parse.
        /// </summary>
        private List<IPdfDocumentConverter> _converters;
        /// <summary>
        /// Set only in the constructors, where it may be built twice, and set to null by Dispose,
        /// so reads after Dispose return null.
        /// </summary>
        public PdfConverterContext ConverterContext { get; private set; }

        /// <summary>
        /// Attachments are read from the untouched bytes, as the file-path constructors read them
        /// from the untouched file: stripping the images drops them.
        /// </summary>
        public PdfDocumentParser(byte[] pdfBytes, string password = null) : this()
        {
            // Only the first attachment whose name equals report-data.xml exactly, with case
            // counting, is used; with none, ds stays null and so does DocumentSourceData.
            var att = GetAttachments(pdfBytes).FirstOrDefault(x => x.Name == "report-data.xml");
            DataSet ds = att != null ? AttachedDataReader.ReadXmlBytesIgnoringSchema(att.Data) : null;
            // Images are stripped before the bytes are opened, and these stripped bytes are what
            // the context keeps.
            pdfBytes = RemoveUnusedObjectsFromFile(pdfBytes);
            var document = PdfDocument.Open(pdfBytes, new ParsingOptions()
            {
                ClipPaths = true,
                Password = password
            });
            // The second and third arguments take bytes and a path; this overload gives the
            // stripped bytes and no path.
            ConverterContext = new PdfConverterContext(document, pdfBytes, null, password);
            ConverterContext.DocumentSourceData = ds;

            // The repaired bytes are opened, but the context is still handed the stripped bytes;
            // the first opened document is disposed before it is replaced.
            if (ConverterContext.HadImageError)
            {
                document.Dispose();
                 document = PdfDocument.Open(ConverterContext.RepairedPdfBytes, new ParsingOptions()
                {
                    ClipPaths = true,
                    Password = password
                });
                // A new context starts without the data set, so DocumentSourceData has to be
                // assigned again after each rebuild.
                ConverterContext = new PdfConverterContext(document, pdfBytes, null, password);
                ConverterContext.DocumentSourceData = ds;
            }
        }

        /// <summary>
        /// Same sequence as the single-array constructor; attachments are read and images stripped
        /// only for pdfBytes, while followingPdfBytes goes to both contexts as given in the sixth
        /// argument.
        /// </summary>
        public PdfDocumentParser(byte[] pdfBytes, byte[] followingPdfBytes, string password = null) : this()
        {
            var att = GetAttachments(pdfBytes).FirstOrDefault(x => x.Name == "report-data.xml");
            DataSet ds = att != null ? AttachedDataReader.ReadXmlBytesIgnoringSchema(att.Data) : null;
            pdfBytes = RemoveUnusedObjectsFromFile(pdfBytes);
            var document = PdfDocument.Open(pdfBytes, new ParsingOptions()
            {
                ClipPaths = true,
                Password = password
            });
            // The fifth argument, which the path overload fills with followingFilePath, is null
            // here.
            ConverterContext = new PdfConverterContext(document, pdfBytes, null, password, null, followingPdfBytes);
            ConverterContext.DocumentSourceData = ds;
            
            if (ConverterContext.HadImageError)
            {
                document.Dispose();
                 document = PdfDocument.Open(ConverterContext.RepairedPdfBytes, new ParsingOptions()
                {
                    ClipPaths = true,
                    Password = password
                });
                ConverterContext = new PdfConverterContext(document, pdfBytes, null, password, null, followingPdfBytes);
                ConverterContext.DocumentSourceData = ds;
            }
        }

        /// <summary>
        /// The whole file is read for the attachment lookup, while PdfFixer.RemoveImages is handed
        /// the path itself and returns the stripped bytes that are opened.
        /// </summary>
        public PdfDocumentParser(string filePath, string password = null) : this()
        {
            // Throws FileNotFoundException before any other work when the file is missing.
            var allBytes = LoadPdfBytes(filePath);
            var att = GetAttachments(allBytes).FirstOrDefault(x => x.Name == "report-data.xml");
            DataSet ds = att != null ? AttachedDataReader.ReadXmlBytesIgnoringSchema(att.Data) : null;
            var pdfBytes = RemoveUnusedObjectsFromFile(filePath);
            var document = PdfDocument.Open(pdfBytes, new ParsingOptions()
            {
                ClipPaths = true,
                Password = password
            });
            ConverterContext = new PdfConverterContext(document, pdfBytes, null, password);
            ConverterContext.DocumentSourceData = ds;
            if (ConverterContext.HadImageError)
            {
                document.Dispose();
                 document = PdfDocument.Open(ConverterContext.RepairedPdfBytes, new ParsingOptions()
                {
                    ClipPaths = true,
                    Password = password
                });
                // The rebuilt context gets the path and null bytes, whereas the first context here
                // gets the stripped bytes and no path.
                ConverterContext = new PdfConverterContext(document, null, filePath, password);
                ConverterContext.DocumentSourceData = ds;
            }
        }

        /// <summary>
        /// Like the single-path constructor, with followingFilePath handed to both contexts without
        /// being read here.
        /// </summary>
        public PdfDocumentParser(string filePath, string followingFilePath, string password = null) : this()
        {
            var allBytes = LoadPdfBytes(filePath);
            var att = GetAttachments(allBytes).FirstOrDefault(x => x.Name == "report-data.xml");
            DataSet ds = att != null ? AttachedDataReader.ReadXmlBytesIgnoringSchema(att.Data) : null;
            var pdfBytes = RemoveUnusedObjectsFromFile(filePath);
            var document = PdfDocument.Open(pdfBytes, new ParsingOptions()
            {
                ClipPaths = true,
                Password = password
            });
            ConverterContext = new PdfConverterContext(document, pdfBytes, null, password, followingFilePath);
            ConverterContext.DocumentSourceData  = ds;
            if (ConverterContext.HadImageError)
            {
                document.Dispose();
                 document = PdfDocument.Open(ConverterContext.RepairedPdfBytes, new ParsingOptions()
                {
                    ClipPaths = true,
                    Password = password
                });
                ConverterContext = new PdfConverterContext(document, null, filePath, password, followingFilePath);
                ConverterContext.DocumentSourceData = ds;
            }
        }

        /// <summary>
        /// Every public constructor chains here, so the converter list exists before any
        /// constructor body runs.
        /// </summary>
        PdfDocumentParser()
        {
            RegisterConverters();
        }
        
        /// <summary>
        /// Returns each embedded file as a name and byte pair in name-tree order, or an empty list
        /// when the catalog has no Names or EmbeddedFiles dictionary; it works on the given bytes
        /// alone and touches no instance state.
        /// </summary>
        public List<PdfPigDocumentParser.Models.PdfAtt> GetAttachments(byte[] pdfBytes)
        {
            var attachments = new List<PdfPigDocumentParser.Models.PdfAtt>();
           using (var pdfReader = new iTextSharp.text.pdf.PdfReader(pdfBytes)) {
        var catalog = pdfReader.Catalog;
        var names = catalog.GetAsDict(iTextSharp.text.pdf.PdfName.Names);

        // These console lines are diagnostics only; the caller just sees an empty list.
        if (names == null) {
            Console.WriteLine("No Names dictionary.");
            return attachments;
        }

        var embeddedFiles = names.GetAsDict(iTextSharp.text.pdf.PdfName.Embeddedfiles);
        if (embeddedFiles == null) {
            Console.WriteLine("No embedded files.");
            return attachments;
        }

        // The pairs sit in a flat Names array or, in a larger tree, in the leaves under Kids;
        // they are gathered in tree order.
        var namesArray = new iTextSharp.text.pdf.PdfArray();
        // Recurses into Kids before reading this node's own Names array, so a node carrying both
        // contributes its children's pairs first.
        void AddNames(iTextSharp.text.pdf.PdfDictionary node) {
            var kids = node.GetAsArray(iTextSharp.text.pdf.PdfName.Kids);
            for (int k = 0; kids != null && k < kids.Size; k++) AddNames(kids.GetAsDict(k));
            var leaf = node.GetAsArray(iTextSharp.text.pdf.PdfName.Names);
            for (int k = 0; leaf != null && k < leaf.Size; k++) namesArray.Add(leaf[k]);
        }
        AddNames(embeddedFiles);
        // The flat array alternates name string and file spec, so i steps by 2: for [a.xml, specA,
        // b.xml, specB] the loop runs with i at 0 and then 2.
        for (int i = 0; i < namesArray.Size; i += 2) {
            var filename = namesArray.GetAsString(i).ToUnicodeString();
            var fileSpec = namesArray.GetAsDict(i + 1);
            var ef = fileSpec.GetAsDict(iTextSharp.text.pdf.PdfName.EF);
            // A file spec without an EF entry names a file kept outside the PDF, so there are no
            // bytes to read. An EF entry must have an F stream, otherwise the cast or the Get call
            // throws.
            if (ef == null) continue;
            var fileStream = (iTextSharp.text.pdf.PrStream)iTextSharp.text.pdf.PdfReader.GetPdfObject(
                ef.Get(iTextSharp.text.pdf.PdfName.F));

            // GetStreamBytes returns the decoded stream contents, with filters such as Flate
            // undone, so Data holds the plain file bytes.
            var bytes = iTextSharp.text.pdf.PdfReader.GetStreamBytes(fileStream);
            attachments.Add(new Models.PdfAtt(filename, bytes)); 
            Console.WriteLine($"{filename}: {bytes.Length} bytes");
        }
    }
    return attachments;
        }
        
        /// <summary>
        /// Both overloads delegate to PdfFixer.RemoveImages, and the returned bytes are what gets
        /// opened and stored in the context.
        /// </summary>
        private byte[] RemoveUnusedObjectsFromFile(string path)
        {
            return PdfPigDocumentParser.Utils.PdfFixer.RemoveImages(path);
        }
        
        private byte[] RemoveUnusedObjectsFromFile(byte[] bytes)
        {
            return PdfPigDocumentParser.Utils.PdfFixer.RemoveImages(bytes);
        }

        /// <summary>
        /// Unlike the constructors, this uses PdfPig's own embedded-file lookup and matches the
        /// name with case ignored. It throws when anything is missing instead of returning null.
        /// </summary>
        public static DataSet ReadEmbeddedDataSet(byte[] pdfBytes)
        {
            // A null array takes this branch too, so it gets ArgumentException rather than
            // ArgumentNullException.
            if (pdfBytes == null || pdfBytes.Length == 0)
                throw new ArgumentException("PDF data is empty.", nameof(pdfBytes));

            using (var document = PdfDocument.Open(pdfBytes))
            {
                // A failed lookup, a null collection and an empty one all end in the same
                // InvalidOperationException.
                if (!document.Advanced.TryGetEmbeddedFiles(out var files) || files == null || files.Count == 0)
                    throw new InvalidOperationException("The PDF does not contain any embedded files.");

                var reportData = files.FirstOrDefault(x =>
                    string.Equals(x.Name, "report-data.xml", StringComparison.OrdinalIgnoreCase));
                if (reportData == null)
                    throw new FileNotFoundException("The embedded file report-data.xml was not found.");

                var ds = new DataSet();
                // While reading, DTDs are skipped and no external resources are resolved.
                var readerSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null
                };
                using (var ms = new MemoryStream(reportData.Bytes.ToArray()))
                using (var xr = XmlReader.Create(ms, readerSettings))
                {
                    // ReadSchema builds tables and column types from an inline XSD in the file,
                    // whereas AttachedDataReader removes that XSD and infers the layout from the
                    // data.
                    ds.ReadXml(xr, XmlReadMode.ReadSchema);
                }

                return ds;
            }
        }

        public static byte[] LoadPdfBytes(string pdfPath)
        {
            if (!File.Exists(pdfPath))
                throw new FileNotFoundException("PDF not found.", pdfPath);

            return File.ReadAllBytes(pdfPath);
        }
        
        /// <summary>
        /// Returns the AcceptedType of the first converter, in registration order, whose CanParse
        /// accepts the context; when none accepts, it returns NotDetected.
        /// </summary>
        public PdfPigDocumentParser.Enums.ParsedPdfDocumentType GetConverterType()
        {
            var converter = _converters.FirstOrDefault(x => x.CanParse(ConverterContext));
            if (converter == null)
            {
                return PdfPigDocumentParser.Enums.ParsedPdfDocumentType.NotDetected;
            }
            
            return converter.AcceptedType;
        }

        /// <summary>
        /// With a specific type, only converters of that type are tried, and null comes back when
        /// none of them accepts. With null or NotDetected, every accepting converter is tried in
        /// order.
        /// </summary>
        public PdfPigDocumentParser.Models.ParsedPdfDocument Parse(PdfPigDocumentParser.Enums.ParsedPdfDocumentType? specificType = null)
        {
            if (specificType != null && specificType != PdfPigDocumentParser.Enums.ParsedPdfDocumentType.NotDetected)
            {
                PdfPigDocumentParser.Models.ParsedPdfDocument doc = null;
                // Only the first converter of the type that accepts is run, and an exception from
                // it is not caught in this mode.
                foreach (var converter in _converters.Where(x => x.AcceptedType == specificType))
                {
                    if (converter.CanParse(ConverterContext))
                    {
                        doc = converter.Parse(ConverterContext);
                        break;
                    }
                }

                return doc;
            }
            else
            {
                // Auto mode: converter exceptions are swallowed so the next candidate that
                // accepts the context gets a turn.
                foreach (var converter in _converters.Where(x => x.CanParse(ConverterContext)))
                {
                    try
                    {
                    return converter.Parse(ConverterContext);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
               
            // Reached only in auto mode, after every accepting converter threw or none accepted;
            // the specific-type branch has already returned.
            throw new PdfPigDocumentParser.Models.Exceptions.PdfConvertException(PdfPigDocumentParser.Enums.PdfParseError.FailedToDetectApplicableConverter, "Failed to match any converter to the provided document");
        }
        

        /// <summary>
        /// Order matters, since detection and both parse modes take the first converter that
        /// accepts: a broad CanParse listed early shadows the converters listed after it.
        /// </summary>
        private void RegisterConverters()
        {
            _converters = new List<IPdfDocumentConverter>()
            {
                new PdfPigDocumentParser.Converters.Imported.JungtisInvoiceConverter(),
                new PdfPigDocumentParser.Converters.Imported.VilniausSigmaInvoiceConverter(),
                new PdfPigDocumentParser.Converters.Imported.ArgusInvoiceConverter(),
                new PdfPigDocumentParser.Converters.Imported.ArtlistInvoiceConverter(),
                new PdfPigDocumentParser.Converters.Imported.GrifsInvoiceConverter(),
                new PdfPigDocumentParser.Converters.Imported.AceLogisticsInvoiceConverter(),
                new PdfPigDocumentParser.Converters.Imported.CanvaInvoiceConverter(),
                new PdfPigDocumentParser.Converters.Imported.EnvatoReceiptConverter(),
                new PdfPigDocumentParser.Converters.Imported.SvarosDesantasInvoiceConverter(),
                new TenisoPasaulisInvoiceConverter(),
                new KonceptInvoiceConverter(),
                new RalvibexInvoiceConverter(),
                new RivileInvoiceConverter(),
                new JarltechInvoiceConverter(),
                new NewlandConverter(),
                new EvlaviaInvoiceConverter(),
                new AlsoInvoiceConverter(),
                new ModusInvoiceConverter(),
                new ElicomInvoiceConverter(),
                new ValtalinPayseraInvoiceConverter(),
                new ValtalinWDiscountInvoiceConverter(),
            new TeliaInvoiceConverter(),
                new UniversalMusicConverter(),
                new WarnerMusicInvoiceConverter(),
                new NesteInvoiceConverter(),
                new Tele2CurrentInvoiceConverter(),
                new LindstromInvoiceConverter(),
                new ValtalinV2InvoiceConverter(),
            };
        }

        #region Dispose

        /// <summary>
        /// Makes every Dispose call after the first do nothing.
        /// </summary>
        private bool _disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (ConverterContext != null)
                    {
                        // The PdfPig document is the only resource this class releases; the
                        // context's byte arrays are simply let go with it.
                        ConverterContext?.PdfDocument?.Dispose();
                        ConverterContext.PdfDocument = null;
                    }

                    ConverterContext = null;
                }

                _disposedValue = true;
            }
        }
        
        /// <summary>
        /// Always passes true; the class declares no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}

/*
 * Turns raw XML bytes into a DataSet whose tables and columns are inferred from the element data.
 * LoadPlainXml parses the bytes with DTDs ignored and no resolver. ReadXmlBytesIgnoringSchema then
 * drops xs:schema children of the root, writes the document to a UTF-8 stream without BOM and
 * reads that stream with InferSchema; PdfDocumentParser uses this for report-data.xml.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace PdfPigDocumentParser.Utils
{
    public static class AttachedDataReader
    {
        public static DataSet ReadXmlBytesIgnoringSchema(byte[] xmlBytes)
        {
            if (xmlBytes == null) throw new ArgumentNullException(nameof(xmlBytes));
                // Only direct children of the root in the XSD namespace named schema are removed;
                // deeper ones stay.
                XDocument doc = LoadPlainXml(xmlBytes);

                // Remove any xsd:schema block so inline XSD/diffgram durumları ile çakışmayalım
                XNamespace xs = "http://www.w3.org/2001/XMLSchema";
                (doc.Root as XElement)?.Elements(xs + "schema").Remove();

                var ds = new DataSet();
                using (var ms = new MemoryStream())
                {
                    // UTF-8 (no BOM) ile tekrar yaz; encoding beyanını koruyabilir
                    var ws = new XmlWriterSettings
                    {
                        Encoding = new System.Text.UTF8Encoding(false),
                        Indent = false,
                        CloseOutput = false
                    };
                    // Disposing the writer before the read flushes its buffered output into ms,
                    // and CloseOutput false keeps ms open for that read.
                    using (var xw = XmlWriter.Create(ms, ws))
                        doc.Save(xw);

                    // Rewinds the filled stream; without this, ReadXml would start at the end and
                    // find no content.
                    ms.Position = 0;
                    ds.ReadXml(ms, XmlReadMode.InferSchema); // şema ignore; satırları tablo/column olarak çıkar
                    return ds;
                }
        }

        private static XDocument LoadPlainXml(byte[] xmlBytes)
        {
            using (var ms = new MemoryStream(xmlBytes, writable: false))
            {
                var readerSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null
                };
                using (var xr = XmlReader.Create(ms, readerSettings))
                {
                    // Atomic value ve whitespace'i korumak istediğimiz için XDocument load ayarları
                    return XDocument.Load(xr, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
                }
            }
        }
    }
}

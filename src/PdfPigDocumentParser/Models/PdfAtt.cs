/*
 * Holds a named byte attachment. AsDataSet reads the bytes as XML with an inline schema into a
 * DataSet, with DTD processing prohibited and no resolver, so input that contains a DTD throws.
 */
using System.Data;
using System.IO;
using System.Xml;

namespace PdfPigDocumentParser.Models
{
public class PdfAtt
{
    public PdfAtt(string name, byte[] data)
    {
        Name = name;
        Data = data;
    }
    public string Name { get; set; }
    public byte[] Data { get; set; }

    public DataSet AsDataSet()
    {
        var ds = new DataSet();
        using (var ms = new MemoryStream(Data))
        using (var reader = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
        {
            ds.ReadXml(reader, XmlReadMode.ReadSchema);
        }
        return ds;
    }
}
}

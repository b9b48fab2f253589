/*
 * Rewrites a PDF with iTextSharp: form fields, annotations and unused objects are removed from the
 * reader, and each page is imported through PdfCopy into a temporary file at best compression. The
 * bytes of that file are the result, and the path overload only reads the file and passes its
 * bytes on.
 */
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PdfPigDocumentParser.Utils
{
internal class PdfFixer
{
    public static byte[] RemoveImages(string filePath)
    {
        return RemoveImages(File.ReadAllBytes(filePath));
    }

    /// <summary>
    /// Copies every page into a temporary file without fields, annotations or unused objects, and
    /// returns the bytes of that file. The temporary file is deleted once it is read back.
    /// </summary>
    public static byte[] RemoveImages(byte[] bytes)
    {
        using var reader = new PdfReader(bytes);

        // The first page size is only a start, because each page sets its own size before NewPage.
        var document = new Document(reader.GetPageSizeWithRotation(1));
        var path = Path.GetTempFileName();

        using var output = new FileStream(path, FileMode.Create);
        var copy = new PdfCopy(document, output);
        copy.CompressionLevel = PdfStream.BEST_COMPRESSION;

        document.Open();

        var cb = copy.DirectContent;

        copy.NewPage();

        reader.RemoveUnusedObjects();
        reader.RemoveFields();
        reader.RemoveAnnotations();

        int numberOfPages = reader.NumberOfPages;
        int i = 0;

        // i is increased first, so the loop visits pages 1 to numberOfPages, as iTextSharp numbers
        // pages from 1.
        while (i < numberOfPages)
        {
            ++i;
            document.SetPageSize(reader.GetPageSizeWithRotation(i));
            document.NewPage();
            PdfImportedPage page = copy.GetImportedPage(reader, i);

            reader.RemoveUnusedObjects();
            reader.RemoveFields();
            reader.RemoveAnnotations();

            // get original page rotation
            int rotation = reader.GetPageRotation(i);

            // For 90 or 270 degrees, the matrix (0, -1, 1, 0) turns the page a quarter turn and
            // shifts it up by the rotated height. Other rotations draw the page unchanged.
            if (rotation == 90 || rotation == 270)
            {
                cb.AddTemplate(page, 0, -1f, 1f, 0, 0, reader.GetPageSizeWithRotation(i).Height);
            }
            else
            {
                cb.AddTemplate(page, 1f, 0, 0, 1f, 0, 0);
            }
            copy.AddPage(page);
        }
        document.Close();

        reader.Close();

        // The file is read only after document.Close, so the written PDF is complete.
        var result = File.ReadAllBytes(path);
        File.Delete(path);
        return result;
    }
}
}

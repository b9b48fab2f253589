/*
 * Wraps a PdfPig document for Tabula table extraction from named rectangles. The constructor
 * extracts page 1 once. On two known parser error messages it stores a copy of the PDF made by
 * PdfFixer and sets HadImageError instead of failing. Rectangles live either in DocumentMap, which
 * ExtractTables reads, or in PagedDocumentMap, which AddPagedMapEntry builds page by page and the
 * paged methods read. Each map has to be assigned or built before the methods that read it are
 * called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PdfPigDocumentParser.Utils;
using Tabula;
using Tabula.Extractors;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace PdfPigDocumentParser.Converters
{
/// <summary>
/// Holds the named rectangles of a single page number.
/// </summary>
public class DocumentMapPage
{
    public DocumentMapPage(int pageNumber)
    {
        PageMap = new Dictionary<string, PdfRectangle>();
        PageNumber = pageNumber;
    }
    public int PageNumber { get; }
    public Dictionary<string, PdfRectangle> PageMap { get; set; }
}

public class PdfConverterContext
{
    public PdfConverterContext(UglyToad.PdfPig.PdfDocument pdfDocument, byte[] pdfBytes = null, string pdfPath = null, string password = null, string followingFilePath = null, byte[] followingPdfBytes = null)
    {
        PdfDocument = pdfDocument;

        FollowingFilePath = followingFilePath;
        FollowingFileBytes = followingPdfBytes;

        Algorithm = new BasicExtractionAlgorithm();

        try
        {
            // This cached page 1 is reused by ExtractTables and is not extracted again.
            _firstPage = ObjectExtractor.Extract(pdfDocument, 1);
        }
        catch (Exception ex)
        {
            // Only these two messages are recovered from, and in that case _firstPage is left
            // null. Any other exception leaves the constructor.
            if (ex.Message.Contains("No item with key /I0 in stack") || ex.Message.Contains("Cannot convert a block padded by 4 'u' characters."))
            // Workaround for known image-related parsing errors: keep a copy of the PDF without images
            {
                // Bytes take priority over the path when both are given.
                if (pdfBytes != null)
                {
                    RepairedPdfBytes = PdfFixer.RemoveImages(pdfBytes);
                }
                else
                {
                    RepairedPdfBytes = PdfFixer.RemoveImages(pdfPath);
                }
                HadImageError = true;
            }
            else
            {
                throw ex;
            }
        }
    }

    /// <summary>
    /// Set only when the constructor recovered from one of the known errors, and null otherwise.
    /// </summary>
    public byte[] RepairedPdfBytes { get; set; }
    public bool HadImageError { get; set; }

    public DataSet DocumentSourceData { get; set; }
    public PdfDocument PdfDocument { get; internal set; }
    public string FollowingFilePath { get; private set; }
    public byte[] FollowingFileBytes { get; private set; }

    public Dictionary<string, PdfRectangle> DocumentMap { get; set; }
    public List<DocumentMapPage> PagedDocumentMap { get; set; }
    private PageArea _firstPage;
    public BasicExtractionAlgorithm Algorithm { get; }

    /// <summary>
    /// Returns null when the key is not in DocumentMap. Page 1 uses the cached page, while any
    /// other page is extracted anew on each call.
    /// </summary>
    public IReadOnlyList<Table> ExtractTables(string mapKey, int page = 1)
    {
        if (!DocumentMap.ContainsKey(mapKey)) return null;

        if (page == 1)
        {
            return Algorithm.Extract(_firstPage.GetArea(DocumentMap[mapKey]));
        }
        else
        {
            var p = ObjectExtractor.Extract(PdfDocument, page);
            return Algorithm.Extract(p.GetArea(DocumentMap[mapKey]));
        }
    }

    /// <summary>
    /// If no document is passed, the context's own document is used, so that argument is never
    /// null here.
    /// </summary>
    public IReadOnlyList<Table> ExtractTablesPaged(string mapKey, int page = 1, PdfDocument pdf = null, IExtractionAlgorithm algorithm = null)
    {
        // Returns null when the page has no map or the map lacks the key. PagedDocumentMap must
        // already exist.
        var pageMap = PagedDocumentMap.FirstOrDefault(x => x.PageNumber == page);
        if (pageMap == null) return null;
        if (!pageMap.PageMap.ContainsKey(mapKey)) return null;

        if (pdf == null)
        {
            pdf = PdfDocument;
        }
        if (algorithm == null)
        {
            algorithm = Algorithm;
        }

        // This branch needs pdf to be null, which the defaulting above never leaves
        // it. Page 1 is therefore extracted again.
        if (page == 1 && pdf == null)
        {
            return algorithm.Extract(_firstPage.GetArea(pageMap.PageMap[mapKey]));
        }
        else
        {
            // The page is taken from pdf, so a caller can pass another document, such as one built
            // from RepairedPdfBytes, and reuse the same map.
            var p = ObjectExtractor.Extract(pdf, page);
            return algorithm.Extract(p.GetArea(pageMap.PageMap[mapKey]));
        }
    }

    /// <summary>
    /// Pages are searched in list order, which is the order AddPagedMapEntry first saw them, not
    /// page-number order. If a key was added for page 3 and then for page 1, page 3 is used.
    /// </summary>
    public IReadOnlyList<Table> ExtractFirstTableByKey(string mapKey)
    {
        // Returns null when no page holds the key, as ExtractTablesPaged does.
        var firstPage = PagedDocumentMap.FirstOrDefault(x => x.PageMap.ContainsKey(mapKey));
        if (firstPage == null) return null;

        return ExtractTablesPaged(mapKey, firstPage.PageNumber);
    }

    public void AddPagedMapEntry(int page, string mapKey, PdfRectangle pdfRectangle)
    {
        if (PagedDocumentMap == null)
        {
            PagedDocumentMap = new List<DocumentMapPage>();
        }
        var pageMap = PagedDocumentMap.FirstOrDefault(x => x.PageNumber == page);
        if (pageMap == null)
        {
            pageMap = new DocumentMapPage(page);
            PagedDocumentMap.Add(pageMap);
        }

        // Dictionary.Add throws when the key already exists on that page. The same key may appear
        // on different pages.
        pageMap.PageMap.Add(mapKey, pdfRectangle);
    }
}
}

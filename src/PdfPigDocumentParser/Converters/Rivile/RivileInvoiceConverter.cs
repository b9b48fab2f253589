using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using Tabula;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace PdfPigDocumentParser.Converters.Rivile
{
    public class RivileInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.RivileInvoice;

        public string FollowingFileExt => null;

        /// <summary>
        /// Determines whether this converter can parse the PdfDocument
        /// </summary>
        /// <param name="context">Contains PdfDocument and all additional conversion information</param>
        public bool CanParse(PdfConverterContext context)
        {
            // A document without pages can never be mapped, so it is rejected before BuildMap is
            // attempted.
            if (context.PdfDocument.NumberOfPages == 0) return false;
            try
            {
                // BuildMap indexes [0] on every phrase it looks for, so a first page missing any
                // label throws here; CanParse treats that as "not this layout" and caches the map
                // so Parse does not rebuild it.
                context.DocumentMap = BuildMap(context.PdfDocument);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses the PdfDocument into a ParsedPdfDocument
        /// </summary>
        /// <param name="context">Contains PdfDocument and all additional conversion information</param>
        /// <exception cref="PdfConvertException">Thrown when the converter cant parse the document for any reason</exception>
        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");

            //Map the positions of data in the PdfDoc
            if(context.DocumentMap == null)
                context.DocumentMap = BuildMap(context.PdfDocument);

            // Amounts in this layout use "." as the decimal separator; this must be set before any
            // GetDecimalAt call below.
            TypeHelper.SetCentSeparator(".");

            // ParseDocument must run first because it creates the document that the issuer,
            // recipient and items are attached to.
            ParsedPdfDocument parsedPdfDocument = ParseDocument(context);
            parsedPdfDocument.Issuer = ParseIssuer(context);
            parsedPdfDocument.Recipient = ParseRecipient(context);
            ParseDocumentItems(context, parsedPdfDocument);

            return parsedPdfDocument;
        }

        /// <summary>
        /// Builds a map of desired sections of the PdfDocument
        ///  - SellerInfo
        ///  - InvoiceNumber
        ///  - InvoiceDates
        ///  - BuyerInfo
        ///  - FirstPageTable
        ///  - TableHeader
        ///  - InvoiceTotals
        ///  - InvoiceComments
        ///  - InvoiceIssuer
        /// </summary>
        /// <param name="document">Document to map</param>
        private Dictionary<string, PdfRectangle> BuildMap(PdfDocument document)
        {
            // Each entry must equal a whole word from page.GetWords(), so multi-word labels are
            // split here and rejoined by FindPhrase. "Suma" appears twice because it starts both
            // "Suma žodžiais:" and "Suma apmokėti"; the duplicate is harmless for Contains.
            string[] keywords = { "TIEKĖJAS", "(PARDAVĖJAS)", "PIRKĖJAS", "(MOKĖTOJAS)", "SĄSKAITA", "FAKTŪRA", "Apmokėti", "iki", "Kodas",
                "Pavadinimas", "Suma", "žodžiais:", "Suma", "apmokėti", "Sąskaitą", "išrašė:"};

            var map = new Dictionary<string, PdfRectangle>();
            var captureFirstPage = true;
            foreach (var page in document.GetPages())
            {
                var words = new List<Word>();
                foreach (var word in page.GetWords())
                {
                    if (keywords.Contains(word.Text))
                        words.Add(word);
                }

                //Capture the first page only
                if (captureFirstPage)
                {
                    // Only the first page is mapped, so every area below, including the item
                    // table, comes from page one; later pages are still enumerated and filtered
                    // but contribute nothing.
                    var sellerInfoPhrase = MapHelper.FindPhrase(words, "TIEKĖJAS (PARDAVĖJAS)", comparisonIgnoringWhitespaces: true);
                    var buyerInfoPhrase = MapHelper.FindPhrase(words, "PIRKĖJAS (MOKĖTOJAS)", comparisonIgnoringWhitespaces: true);
                    var invoiceNumberPhrase = MapHelper.FindPhrase(words, "SĄSKAITA FAKTŪRA", comparisonIgnoringWhitespaces: true);

                    //Seller Info position
                    map.Add("SellerInfo", new PdfRectangle(sellerInfoPhrase[0].BoundingBox.TopLeft.X, page.Height,
                        buyerInfoPhrase[0].BoundingBox.BottomLeft.X, invoiceNumberPhrase[0].BoundingBox.TopLeft.Y));

                    //Buyer Info position
                    map.Add("BuyerInfo", new PdfRectangle(buyerInfoPhrase[0].BoundingBox.TopLeft.X, page.Height,
                        page.Width, invoiceNumberPhrase[0].BoundingBox.TopLeft.Y));

                    //Invoice Number position
                    map.Add("InvoiceNumber", new PdfRectangle(invoiceNumberPhrase[0].BoundingBox.TopLeft.X, invoiceNumberPhrase[0].BoundingBox.TopLeft.Y + 3, page.Width,
                        invoiceNumberPhrase[0].BoundingBox.BottomRight.Y));

                    //Invoice Dates position
                    var invoiceDatesPhrase = MapHelper.FindPhrase(words, "Apmokėti iki", comparisonIgnoringWhitespaces: true);
                    // The dates area runs from the bottom of the invoice number heading down to
                    // the bottom of "Apmokėti iki", so it holds the issue date row above the due
                    // date row that ParseDocument reads as rows 0 and 1.
                    map.Add("InvoiceDates", new PdfRectangle(invoiceDatesPhrase[0].BoundingBox.TopLeft.X, invoiceNumberPhrase[0].BoundingBox.BottomRight.Y, page.Width,
                        invoiceDatesPhrase[0].BoundingBox.BottomRight.Y));

                    //First Page Table position
                    var itemTableHeaderPhrase = MapHelper.FindPhrase(words, "Kodas Pavadinimas", comparisonIgnoringWhitespaces: true);
                    var itemTableFooterPhrase = MapHelper.FindPhrase(words, "Suma žodžiais:", comparisonIgnoringWhitespaces: true);
                    // The table starts at the bottom of the header words and ends at the top of
                    // "Suma žodžiais:", so the header row itself is excluded and is read
                    // separately through TableHeader.
                    map.Add("FirstPageTable", new PdfRectangle(0, itemTableHeaderPhrase[0].BoundingBox.BottomRight.Y - 5, page.Width, itemTableFooterPhrase[0].BoundingBox.TopRight.Y));

                    //Table header
                    map.Add("TableHeader", new PdfRectangle(0, itemTableHeaderPhrase[0].BoundingBox.TopLeft.Y, page.Width, itemTableHeaderPhrase[0].BoundingBox.BottomRight.Y));

                    //Invoice Totals position
                    var totalsFooterPhrase = MapHelper.FindPhrase(words, "Suma apmokėti", comparisonIgnoringWhitespaces: true);
                    // The totals area spans from "Suma žodžiais:" down to the bottom of "Suma
                    // apmokėti"; ParseDocument relies on the last two rows being tax and total
                    // with tax.
                    map.Add("InvoiceTotals", new PdfRectangle(0, itemTableFooterPhrase[0].BoundingBox.TopLeft.Y,
                        page.Width, totalsFooterPhrase[0].BoundingBox.BottomRight.Y));

                    //Invoice Comments position
                    var commentsFooterPhrase = MapHelper.FindPhrase(words, "Sąskaitą išrašė:", comparisonIgnoringWhitespaces: true);
                    // Comments are whatever sits between the totals block and the "Sąskaitą
                    // išrašė:" line.
                    map.Add("InvoiceComments", new PdfRectangle(0, totalsFooterPhrase[0].BoundingBox.BottomRight.Y, page.Width, commentsFooterPhrase[0].BoundingBox.TopLeft.Y));

                    //Invoice Issuer Signature
                    map.Add("InvoiceIssuer", new PdfRectangle(commentsFooterPhrase[0].BoundingBox.TopLeft.X, commentsFooterPhrase[0].BoundingBox.TopLeft.Y, page.Width, commentsFooterPhrase[0].BoundingBox.BottomRight.Y));

                    captureFirstPage = false;
                }
            }

            return map;
        }

        /// <summary>
        /// Parses the mapped areas of the first page of the PdfDocument
        /// to determine various parameters of the original document and to create an empty parsed document
        /// </summary>
        /// <exception cref="PdfConvertException">Thrown when the PdfDocument `cant be parsed as ParsedPdfDocument
        /// In addition, wrapps all uncaught exceptions</exception>
        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                ParsedPdfDocument parsedPdfDocument = new ParsedPdfDocument();
                parsedPdfDocument.Type = ParsedPdfDocumentType.RivileInvoice;

                //Get the document number
                Table invoiceNumberTable = context.ExtractTables("InvoiceNumber")?.ElementAtOrDefault(0);
                if (invoiceNumberTable == null || invoiceNumberTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice number area doesnt have sufficient information for this converter");
                // The number is whatever follows "SĄSKAITA FAKTŪRA NR." in the first cell; any
                // failure here leaves DocumentNumber unset rather than rejecting the document.
                try { parsedPdfDocument.DocumentNumber = Regex.Match(invoiceNumberTable.Row(0)?.GetFirstText(), @"(?<=SĄSKAITA FAKTŪRA NR\.).*").Value?.Trim(); } catch { /*Ignore error*/ }

                //Get the document date and due date
                Table invoiceDatesTable = context.ExtractTables("InvoiceDates")?.ElementAtOrDefault(0);
                if (invoiceDatesTable == null || invoiceDatesTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice dates area doesnt have sufficient information for this converter");
                // Row 0 holds the issue date and row 1 the due date, each in column 1, in
                // "yyyy.MM.dd" form.
                parsedPdfDocument.DocumentDate = invoiceDatesTable.Row(0)?.GetDateAt(1, "yyyy.MM.dd");
                parsedPdfDocument.PayUntil = invoiceDatesTable.Row(1)?.GetDateAt(1, "yyyy.MM.dd");
            
                //Get the document totals
                Table invoiceTotalsTable = context.ExtractTables("InvoiceTotals")?.ElementAtOrDefault(0);
                if (invoiceTotalsTable == null || invoiceTotalsTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice totals area doesnt have sufficient information for this converter");

                //Determine column for totals - it's the last cell of the [0]th row (containing the header chars)
                var totalColumn = invoiceTotalsTable.Row(0)?.Count() - 1 ?? 0;
                parsedPdfDocument.Total = invoiceTotalsTable.Row(0)?.GetDecimalAt(totalColumn);
                var totalRows = invoiceTotalsTable.RowCount;
                // With a single row, totalRows - 2 is -1, so this depends on the totals block
                // having at least two rows; any resulting exception is wrapped as
                // InternalUnhandledException below.
                parsedPdfDocument.TotalTax = invoiceTotalsTable.Row(totalRows - 2)?.GetDecimalAt(totalColumn);
                parsedPdfDocument.TotalWTax = invoiceTotalsTable.Row(totalRows - 1)?.GetDecimalAt(totalColumn);

                //Get the comments
                Table invoiceCommentsTable = context.ExtractTables("InvoiceComments")?.ElementAtOrDefault(0);
                // Comments are optional, so an absent or empty area is not an error.
                if (invoiceCommentsTable != null && invoiceCommentsTable.RowCount > 0)
                { 
                    foreach (var row in invoiceCommentsTable.Rows)
                    {
                        parsedPdfDocument.AdditionalData.Add(string.Join(" ", row.Select(x => x.GetText())));
                    }
                }

                return parsedPdfDocument;
            }
            catch (PdfConvertException)
            {
                // PdfConvertException is rethrown as is so its specific error code is kept; only
                // other exceptions are wrapped.
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, e.Message, e);
            }
        }

        /// <summary>
        /// Parses the mapped area of the PdfDocument to retriev the issuer (seller) information
        /// </summary>
        /// <exception cref="PdfConvertException">Thrown when the PdfDocument `cant be parsed as ParsedPdfDocument
        /// In addition, wrapps all uncaught exceptions</exception>
        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                Table sellerInfoTable = context.ExtractTables("SellerInfo")?.ElementAtOrDefault(0);
                if (sellerInfoTable == null || sellerInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The seller info area doesnt have sufficient information for this converter");

                //Parse seller info
                ParsedCustomer issuer = new ParsedCustomer()
                {
                    Title = sellerInfoTable.Row(1)?.GetFirstText(),
                    Address = sellerInfoTable.Row(2)?.GetFirstText(),
                    Code = sellerInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Įmonės kodas") == true)?.GetTextAt(0, @"(?:Įmonės kodas\s*)(.+)", 1),
                    VatCode = sellerInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("PVM kodas") == true)?.GetTextAt(0, @"(?:PVM kodas\s*)(.+)", 1),
                };

                return issuer;
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, e.Message, e);
            }
        }

        /// <summary>
        /// Parses the mapped area of the PdfDocument to retriev the recipient (buyer) information
        /// </summary>
        /// <exception cref="PdfConvertException">Thrown when the PdfDocument `cant be parsed as ParsedPdfDocument
        /// In addition, wrapps all uncaught exceptions</exception>
        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                Table buyerInfoTable = context.ExtractTables("BuyerInfo")?.ElementAtOrDefault(0);
                if (buyerInfoTable == null || buyerInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The buyer info area doesnt have sufficient information for this converter");

                //Parse buyer info
                ParsedCustomer recipient = new ParsedCustomer()
                {
                    Title = buyerInfoTable.Row(1)?.GetFirstText(),
                    Address = buyerInfoTable.Row(2)?.GetFirstText(),
                    Code = buyerInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Įmonės kodas") == true)?.GetTextAt(0, @"(?:Įmonės kodas\s*)(.+)", 1),
                    VatCode = buyerInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("PVM kodas") == true)?.GetTextAt(0, @"(?:PVM kodas\s*)(.+)", 1),
                };

                //Parse additional data - the comments row
                var commentsRow = buyerInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Pastabos:") == true)?.GetTextAt(0);
                if (!string.IsNullOrEmpty(commentsRow))
                {
                    recipient.AdditionalData.Add(commentsRow);
                }

                return recipient;
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, e.Message, e);
            }
        }

        /// <summary>
        /// Parses the mapped area of the first page of the PdfDocument to retrieve
        /// and parse information about the invoice items
        /// </summary>
        private void ParseDocumentItems(PdfConverterContext context, ParsedPdfDocument pdfDocument)
        {
            Table itemsTable = context.ExtractTables("FirstPageTable")?.FirstOrDefault();
            if (itemsTable == null || itemsTable.RowCount == 0)
            {
                // A missing item table is recorded in ParseData instead of failing, so the header,
                // parties and totals are still returned.
                pdfDocument.ParseData.Add("Failed to find any item rows");
                return;
            }

            Table headerTable = context.ExtractTables("TableHeader")?.FirstOrDefault();
            if (headerTable == null || headerTable.RowCount == 0)
            {
                pdfDocument.ParseData.Add("Failed to find item table header");
                return;
            }

            //Determine which invoice this is - listing goods with codes or with barcodes
            //Column 0 header contains "EAN" on a barcode invoice, otherwise it lists codes
            bool isBarcodeInvoice = headerTable.Row(0).GetTextAt(0).Contains("EAN");

            //Column 2 header either "Mato vn-tas" or "PVM %"
            string unitOrTaxHeader = headerTable.Row(0).GetTextAt(2);
            // When column 2 is not a unit column, its value is kept as "header: value" additional
            // data instead of being dropped.
            bool parseUnit = unitOrTaxHeader.StartsWith("Mato");

            ParsedDocumentItem parsedDocumentItem = null;
            for (int i = 0; i < itemsTable.Rows.Count; i++)
            {
                var row = itemsTable.Row(i);
                if (parsedDocumentItem == null)
                {
                    // A new item starts only on a row whose first cell has text; rows with an
                    // empty first cell are skipped. The item is added and reset within the same
                    // iteration, so each item maps to exactly one row and continuation lines are
                    // not merged.
                    bool initializeNewItem = !string.IsNullOrEmpty(row.GetTextAt(0));
                    if (initializeNewItem) parsedDocumentItem = new ParsedDocumentItem();
                }

                if (parsedDocumentItem != null)
                {
                    // The index is 1-based and follows insertion order, e.g. the third added item
                    // gets 3.
                    parsedDocumentItem.Index = pdfDocument.Items.Count() + 1;
                    //Invoice type Code or Barcode, see top
                    if (isBarcodeInvoice) parsedDocumentItem.Barcode = row.GetTextAt(0);
                    else parsedDocumentItem.Code = row.GetTextAt(0);

                    parsedDocumentItem.Title = row.GetTextAt(1);

                    string unitOrTaxValue = row.GetTextAt(2);
                    if (parseUnit) parsedDocumentItem.Unit = unitOrTaxValue;
                    else parsedDocumentItem.AdditionalData.Add(unitOrTaxHeader + ": " + unitOrTaxValue);

                    parsedDocumentItem.Quantity = row.GetDecimalAt(3);
                    parsedDocumentItem.UnitPrice = row.GetDecimalAt(4);
                    // Column layout is fixed at 3 quantity, 4 unit price, 5 VAT %, 6 tax, 7 total,
                    // whatever header was detected in column 2.
                    parsedDocumentItem.VatPercent = row.GetDecimalAt(5, treatPercentDecimalAsDecimal: true);
                    parsedDocumentItem.TotalTax = row.GetDecimalAt(6);

                    parsedDocumentItem.Total = row.GetDecimalAt(7);

                    pdfDocument.Items.Add(parsedDocumentItem);
                    parsedDocumentItem = null; //Reset the item so we can load a new one
                }
            }

            //Tables debug helper
            DebugUtils.ConsoleWriteTable(headerTable);
            DebugUtils.ConsoleWriteTable(itemsTable);
        }
    }
}

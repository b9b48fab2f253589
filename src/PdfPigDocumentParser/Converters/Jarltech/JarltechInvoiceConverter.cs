/*
 * Reads invoices of one fixed layout from a PdfPig document into a ParsedPdfDocument and can
 * attach serial numbers from a second PDF. CanParse and Parse both rely on BuildMap, which finds
 * fixed phrases on the first page and stores named rectangles in the context. The ParseX methods
 * then ask the context to extract tables from those named areas. Parse fills header fields,
 * recipient, issuer and items in that order, then ParseFollowing opens the companion document,
 * maps the area below its serial-number header on each page and matches its rows to items by code.
 * Some problems are recorded as notes in ParsedPdfDocument.ParseData instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using UglyToad.PdfPig.Content;
using Tabula;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;

namespace PdfPigDocumentParser.Converters.Jarltech
{
    /// <summary>
    /// Holds no fields, so all state passes through the PdfConverterContext given to each call.
    /// </summary>
    public class JarltechInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType { get { return ParsedPdfDocumentType.Jarltech; } }

        public string FollowingFileExt => ".pdf";

        /// <summary>
        /// Detects the layout by trying to build the area map; success also leaves the map on the
        /// context so Parse can reuse it.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            // An empty document is rejected before any map work, since the map needs a first page.
            if (context.PdfDocument.NumberOfPages == 0)
                return false;
            try
            {
                context.DocumentMap = BuildMap(context.PdfDocument);

                return true;
            }
            catch (Exception e)
            {
                // Any exception while building the map means the document is not treated as this
                // layout.
                return false;
            }
        }

        /// <summary>
        /// ParseDocument, ParseRecipient and ParseIssuer wrap other exceptions in
        /// PdfConvertException, ParseItems lets them through unwrapped, and ParseFollowing swallows
        /// its own.
        /// </summary>
        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument", null);
            if (context.DocumentMap == null)
                context.DocumentMap = BuildMap(context.PdfDocument);

            // Selects the comma as cent separator before ParseDocument and ParseItems convert any
            // amounts.
            TypeHelper.SetCentSeparator(",");

            // ParseDocument creates the result object and the later steps only add to it, so it
            // must run first.
            var document = ParseDocument(context);
            document.Recipient = ParseRecipient(context);
            document.Issuer = ParseIssuer(context);
            ParseItems(context, document);
            ParseFollowing(context, document);
            return document;
        }

        /// <summary>
        /// Only the first page is mapped; later pages are still enumerated, but their words are not
        /// used.
        /// </summary>
        private Dictionary<string, PdfRectangle> BuildMap(PdfDocument document)
        {
            // Words are compared exactly, which is why "date:" and "no." carry their punctuation.
            var keyWords = new[] { "Jarltech", "Europe", "GmbH", "Invoice", "date:", "Invoice", "no.", "Art.", "Description", "Net", "total", "Gross", };
            var map = new Dictionary<string, PdfRectangle>();

            var isFirstPage = true;
            foreach (var page in document.GetPages())
            {
                var words = new List<Word>();
                foreach (var word in page.GetWords())
                {
                    if (keyWords.Contains(word.Text))
                        words.Add(word);
                }

                if (isFirstPage)
                {
                    isFirstPage = false;
                    var recipientLine1 = MapHelper.FindPhrase(words, "Jarltech Europe GmbH", true);
                    var invoiceDate = MapHelper.FindPhrase(words, "Invoice date:", true);
                    var invoiceNumber = MapHelper.FindPhrase(words, "Invoice no.", true);

                    // Recipient block: from the left margin to where "Invoice date:" starts, and
                    // vertically from the top of the sender line to the top of the invoice number
                    // label.
                    map.Add("RecipientInfo", new PdfRectangle(0, recipientLine1[0].BoundingBox.TopLeft.Y, invoiceDate[0].BoundingBox.TopLeft.X, invoiceNumber[0].BoundingBox.TopLeft.Y));
                    // Invoice info block: from "Invoice date:" to the right page edge, over the
                    // same vertical span down to the invoice number.
                    map.Add("InvoiceInfo", new PdfRectangle(invoiceDate[0].BoundingBox.TopLeft.X, invoiceDate[0].BoundingBox.TopLeft.Y, page.Width, invoiceNumber[0].BoundingBox.TopLeft.Y));
                    // Just the height of the "Invoice no." line, across the full width.
                    map.Add("InvoiceNumber", new PdfRectangle(0, invoiceNumber[0].BoundingBox.TopLeft.Y, page.Width, invoiceNumber[0].BoundingBox.BottomRight.Y));
                    var itemsHeader = MapHelper.FindPhrase(words, "Art. no. Description", true);
                    var endBorder = MapHelper.FindPhrase(words, "Net total", true);
                    // Item table: starts at the top of the "Art. no. Description" header, so the
                    // header is inside the area and becomes row 0 for BuildItemsMap, and ends at
                    // the "Net total" line.
                    map.Add("FirstPageTable", new PdfRectangle(0, itemsHeader[0].BoundingBox.TopRight.Y, page.Width, endBorder[0].BoundingBox.TopLeft.Y));
                    var totalTable = MapHelper.FindPhrase(words, "Gross total", true);
                    // Totals: from the top of "Net total" down to the bottom of "Gross total",
                    // giving the net, tax and gross rows read by ParseDocument.
                    map.Add("TotalTable", new PdfRectangle(0, endBorder[0].BoundingBox.TopLeft.Y, page.Width, totalTable[0].BoundingBox.BottomRight.Y));
                    // From the "Gross total" line down to the page bottom at y 0.
                    map.Add("InvoiceComments;", new PdfRectangle(0, totalTable[0].BoundingBox.TopLeft.Y, page.Width, 0));
                }
            }

            return map;
        }

        /// <summary>
        /// Fills date, contact, number and totals from three mapped areas. A missing or empty area
        /// throws DocumentDoesntMatchTheType, and other exceptions are wrapped as
        /// InternalUnhandledException with the original kept as the inner exception.
        /// </summary>
        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new ParsedPdfDocument
                {
                    Type = ParsedPdfDocumentType.Jarltech,
                };

                var infoTable = context.ExtractTables("InvoiceInfo", 1)?.FirstOrDefault();
                if (infoTable == null || infoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter", null);

                // Rows are found by the label in column 0 rather than by position, and the value
                // is read from column 1; if no row has the label, the field stays null.
                document.DocumentDate = infoTable.Rows
                    .FirstOrDefault(x => x.GetTextAt(0)?.StartsWith("Invoice date:") ?? false)
                    ?.GetDateAt(1, "dd.MM.yyyy");

                document.IssuedBy = infoTable.Rows
                    .FirstOrDefault(x => x.GetTextAt(0)?.StartsWith("Acct. mgr.:") ?? false)
                    ?.GetTextAt(1);


                var docNumberTable = context.ExtractTables("InvoiceNumber", 1)?.FirstOrDefault();
                if (docNumberTable == null || docNumberTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document number area doesnt have sufficient information for this converter", null);

                try
                {
                    // The lookbehind keeps the text after the label, so a cell "Invoice no. 12345"
                    // gives " 12345" and then "12345"; any failure here is ignored and the number
                    // stays null.
                    document.DocumentNumber = docNumberTable.Row(0)?.GetTextAt(0, @"(?<=Invoice no.).+")?.Trim();                    
                }
                catch { }

                var totalTable = context.ExtractTables("TotalTable", 1)?.FirstOrDefault();
                if (totalTable == null || totalTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document totals area doesnt have sufficient information for this converter", null);

                // Totals come from fixed rows: net in the last cell of row 0, tax percent in the
                // first and tax amount in the last cell of row 1, gross in the last cell of row 2.
                document.Total = totalTable.Row(0)?.LastOrDefault()?.GetDecimal(false);
                document.TaxPercent = totalTable.Row(1)?.GetDecimalAt(0, true);
                document.TotalTax = totalTable.Row(1)?.LastOrDefault()?.GetDecimal(true);
                document.TotalWTax = totalTable.Row(2)?.LastOrDefault()?.GetDecimal(true);
                // GetTextAt gives null for a missing row, so a table with fewer than three rows
                // leaves the currency null.
                document.Currency = totalTable.Row(2).GetTextAt(1);


                return document;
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

        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var customer = new ParsedCustomer();

                var recipientInfoTable = context.ExtractTables("RecipientInfo", 1)?.FirstOrDefault();
                if (recipientInfoTable == null || recipientInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter", null);

                // Row 0 holds the issuer line, used by ParseIssuer, and row 1 the recipient name;
                // all later rows are joined into the address with spaces.
                customer.Title = recipientInfoTable.Row(1).GetFirstText();

                for (var i = 2; i < recipientInfoTable.RowCount; i++)
                {
                    var text = recipientInfoTable.Row(i)?.GetFirstText();
                    if (!string.IsNullOrEmpty(text))
                        customer.Address += text + " ";
                }
                // With no address rows, Address stays null and the null-conditional keeps it so.
                customer.Address = customer.Address?.Trim();

                return customer;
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

        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var issuer = new ParsedCustomer();

                var recipientInfoTable = context.ExtractTables("RecipientInfo", 1)?.FirstOrDefault();
                if (recipientInfoTable == null || recipientInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter", null);

                // The sender line is cut at its first hyphen, so "Name - Street 1" becomes "Name";
                // a line without a hyphen is kept whole.
                issuer.Title = recipientInfoTable.Row(0)?.GetFirstText()?.Split('-')[0]?.Trim();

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
        /// Groups table rows into items: a row with text in the total column starts an item, and
        /// the rows after it without a total continue it. Rows before the first item that are not
        /// footer lines are skipped. An empty items area is only noted, not thrown.
        /// </summary>
        private void ParseItems(PdfConverterContext context, ParsedPdfDocument document)
        {
            var itemsTableStructure = context.ExtractTables("FirstPageTable", 1)?.FirstOrDefault();
            if (itemsTableStructure == null || itemsTableStructure.RowCount == 0)
            {
                document.ParseData.Add("Failed to find any invoice item rows");
                return;
            }

            var itemsMap = BuildItemsMap(itemsTableStructure);
            var hadFooter = false;

            ParsedDocumentItem documentRow = null;
            // Starts at 1 because row 0 is the column header used by BuildItemsMap.
            for (var rIndex = 1; rIndex < itemsTableStructure.Rows.Count; rIndex++)
            {
                var row = itemsTableStructure.Row(rIndex);
                var isNewRow = false;
                // Position 4 of the map is the total column; whether it has text decides if the
                // row begins a new item.
                var hasValue = !string.IsNullOrEmpty(row.GetRowValueFromHeaderMap(itemsMap, 4));
                var firstText = row.GetFirstText();

                if (documentRow != null)
                {
                    if (hasValue)
                    {
                        // A row with a total means the open item is complete, so it is stored
                        // before the new one is started below.
                        AddDocumentRow(document, documentRow);
                        documentRow = null;
                    }

                    // Shipping and insurance lines end the item list even though they carry a
                    // total, so the open item is flushed first and no item is started from them.
                    if (firstText?.StartsWith("Percentage of the shipping") == true || firstText?.StartsWith("Freight insurance") == true)
                    {
                        AddDocumentRow(document, documentRow);
                        documentRow = null;
                        hadFooter = true;
                    }
                }

                // Once a footer line has been seen, no further items are started, so later rows
                // with totals are not read as items; nor is a footer line itself.
                if (documentRow == null && !hadFooter && hasValue && firstText?.StartsWith("Percentage of the shipping") != true && firstText?.StartsWith("Freight insurance") != true)
                {
                    documentRow = new ParsedDocumentItem();
                    isNewRow = true;
                }

                if (documentRow != null)
                {
                    if (isNewRow)
                    {
                        // Index is 1-based and counts only stored items, which is why the previous
                        // item is stored before the next is numbered.
                        documentRow.Index = document.Items.Count() + 1;
                        documentRow.Code = row.GetRowValueFromHeaderMap(itemsMap, 0);
                        documentRow.Title = row.GetRowValueFromHeaderMap(itemsMap, 1);
                        // The pattern takes only the trailing digits of the quantity cell.
                        documentRow.Quantity = row.GetRowValueFromHeaderMap(itemsMap, 2).AsDecimal("\\d+$", null);
                        documentRow.UnitPrice = row.GetRowValueFromHeaderMap(itemsMap, 3).AsDecimal(false);
                        documentRow.Total = row.GetRowValueFromHeaderMap(itemsMap, 4).AsDecimal(false);
                    }
                    else
                    {
                        // Continuation lines are joined to the title and code with no separator.
                        documentRow.Title += row.GetRowValueFromHeaderMap(itemsMap, 1);
                        var code = row.GetRowValueFromHeaderMap(itemsMap, 0);
                        if (!string.IsNullOrEmpty(code))
                            documentRow.Code += code;
                    }
                }
                else
                {
                    // Footer rows also land here right after an open item is flushed, because
                    // documentRow is then null and no new item is started, so their amount is
                    // still read.
                    if (firstText?.StartsWith("Percentage of the shipping") == true)
                    {
                        // The shipping amount replaces any earlier value, and a missing amount
                        // gives 0.
                        document.AdditionalExpenses = row.GetRowValueFromHeaderMap(itemsMap, 4).AsDecimal(false) ?? 0;
                        hadFooter = true;
                    }

                    // Adds to the running value, e.g. shipping 12,50 followed by insurance 3,00
                    // gives 15,50.
                    if (firstText?.StartsWith("Freight insurance") == true)
                    {
                        hadFooter = true;
                        // A missing insurance amount counts as 0, so the shipping amount is kept.
                        document.AdditionalExpenses = (document.AdditionalExpenses ?? 0) + (row.GetRowValueFromHeaderMap(itemsMap, 4).AsDecimal(false) ?? 0);
                    }
                }
            }
            // The item still open after the last row is added too.
            AddDocumentRow(document, documentRow);

            DebugUtils.ConsoleWriteTable(itemsTableStructure);
            return;
        }

        /// <summary>
        /// Finds the columns by header text and returns their indices in the fixed order code,
        /// description, quantity, unit price, total, which ParseItems addresses as 0 to 4. Null is
        /// returned for an empty table or one without an "Art. no." header; any other header that
        /// is not found gives -1 at its position, and the first header containing "Total" wins.
        /// </summary>
        private List<int> BuildItemsMap(Table itemsTableWHeader)
        {
            if (itemsTableWHeader == null || itemsTableWHeader.RowCount == 0)
                return null;

            var header = itemsTableWHeader.Row(0).ToList();
            var codeColumn = header.FindIndex(x => x.GetText()?.StartsWith("Art. no.") ?? false);
            if (codeColumn < 0)
                return null;

            var descriptionColumn = header.FindIndex(x => x.GetText()?.Contains("Description") ?? false);
            var quantityColumn = header.FindIndex(x => x.GetText()?.Contains("Qty") ?? false);
            var unitPriceColumn = header.FindIndex(x => x.GetText()?.Contains("Unit price") ?? false);
            var totalColumn = header.FindIndex(x => x.GetText()?.Contains("Total") ?? false);

            return new List<int> { codeColumn, descriptionColumn, quantityColumn, unitPriceColumn, totalColumn };
        }

        /// <summary>
        /// Stores an item, first splitting a trailing parenthesised barcode off the title.
        /// </summary>
        private void AddDocumentRow(ParsedPdfDocument document, ParsedDocumentItem parsedRow)
        {
            if (parsedRow == null)
                return;
            // RightToLeft makes this the last parenthesised group with no opening parenthesis
            // inside; e.g. "Scanner (4012345)" gives Title "Scanner ", trailing space kept, and
            // Barcode "4012345". No match yields an empty value and leaves the title unchanged.
            var barcodeEntry = System.Text.RegularExpressions.Regex.Match(parsedRow.Title, @"\([^\(]+\)", System.Text.RegularExpressions.RegexOptions.RightToLeft).Value;
            if (!string.IsNullOrEmpty(barcodeEntry))
            {
                var barcodeIndex = parsedRow.Title.IndexOf(barcodeEntry);
                parsedRow.Title = parsedRow.Title.Substring(0, barcodeIndex);
                parsedRow.Barcode = barcodeEntry.Replace("(", "").Replace(")", "");
            }

            document.Items.Add(parsedRow);
        }

        /// <summary>
        /// Reads the companion document from a file path if one is set, else from bytes; with
        /// neither, nothing happens. Any failure is noted in ParseData and not rethrown, so the
        /// invoice result is still returned.
        /// </summary>
        private void ParseFollowing(PdfConverterContext context, ParsedPdfDocument document)
        {
            try
            {
                if (context.FollowingFilePath != null)
                {
                    // Starts an empty paged map before BuildFollowingDocumentMap adds one entry
                    // per page.
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    using (var pdf = UglyToad.PdfPig.PdfDocument.Open(context.FollowingFilePath, new ParsingOptions { ClipPaths = true}))
                    {
                        BuildFollowingDocumentMap(context, pdf, document);
                        ParseSerials(context, pdf, document);
                    }
                }
                else if (context.FollowingFileBytes != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    using (var pdf = UglyToad.PdfPig.PdfDocument.Open(context.FollowingFileBytes, new ParsingOptions { ClipPaths = true }))
                    {
                        BuildFollowingDocumentMap(context, pdf, document);
                        ParseSerials(context, pdf, document);
                    }
                }
            }
            catch (Exception e)
            { 
                document.ParseData.Add("Failed to parse the following document");
            }
        }

        /// <summary>
        /// Maps, on each page, the area from the bottom of the "Description serial number" header
        /// to the page bottom, keyed by page number under the name ParseSerials asks for. On
        /// failure it adds a note and rethrows, so ParseSerials is skipped and ParseFollowing adds
        /// its own note as well.
        /// </summary>
        private void BuildFollowingDocumentMap(PdfConverterContext context, UglyToad.PdfPig.PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
                foreach (var page in pdf.GetPages())
                {
                    var keyWords = new[] { "Description", "serial", "number" };
                    var words = new List<Word>();
                    foreach (var word in page.GetWords())
                    {
                        if (keyWords.Contains(word.Text))
                        {
                            words.Add(word);
                        }
                    }
                    var itemsHeader = MapHelper.FindPhrase(words, "Description serial number", true);
                    context.AddPagedMapEntry(page.Number, "FirstPageTable", new PdfRectangle(0, itemsHeader[0].BoundingBox.BottomRight.Y, page.Width, 0));
                }
            }
            catch (Exception e)
            {
                parsed.ParseData.Add("Failed to build the following document map");
                throw;
            }
        }

        /// <summary>
        /// Attaches serials to items whose Code equals the text in column 0 exactly, taking the
        /// serial from column 2. Rows whose code matches no item are ignored, and each matching row
        /// adds one serial, so a code listed on several rows collects several serials.
        /// </summary>
        private void ParseSerials(PdfConverterContext context, UglyToad.PdfPig.PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {

                foreach (var page in pdf.GetPages())
                {
                    var serialsTable = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf, null)?.FirstOrDefault();
                    // A page without a table ends the whole pass, so serials on later pages are
                    // not read.
                    if (serialsTable == null || serialsTable.RowCount == 0)
                    {
                        parsed.ParseData.Add("Failed to find any following document rows");
                        return;
                    }

                    // Starts at row 0 because the mapped area begins below the header.
                    for (var rIndex = 0; rIndex < serialsTable.Rows.Count; rIndex++)
                    {
                        var row = serialsTable.Row(rIndex);
                        var itemCode = row.GetTextAt(0);
                        if (!string.IsNullOrEmpty(itemCode))
                        {
                            // If several items share a code, only the first receives the serials.
                            var item = parsed.Items.FirstOrDefault(x => x.Code == itemCode);
                            var serialNumber = row.GetTextAt(2);
                            if (item != null && !string.IsNullOrEmpty(serialNumber))
                                item.SerialNumbers.Add(serialNumber);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                parsed.ParseData.Add("Failed to parse following document serials");
                throw;
            }
        }
    }
}

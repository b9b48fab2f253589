/*
 * Turns invoices of one fixed layout into a ParsedPdfDocument. It finds anchor words on each page,
 * registers named rectangles in the context's paged map, and reads table rows from those
 * rectangles by fixed row and column positions. CanParse runs the same mapping as Parse and treats
 * any exception as a non-match, so detection depends on every anchor being found. Parse fills the
 * header, issuer, recipient and line items from the invoice map. It then may open an accompanying
 * packing-list PDF, replace the map with one built for that file and collect item/serial pairs
 * from it; because that discards the invoice map, it runs last.
 */
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using System.Collections.Generic;
using System.Linq;
using System;

namespace PdfPigDocumentParser.Converters.Evlavia
{
    public class ElicomInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Elicom;
        public string FollowingFileExt => ".pdf";

        /// <summary>
        /// Returns true only if BuildMap finishes without throwing: a missing anchor phrase or a
        /// failing region extraction becomes an exception and so yields false. BuildMap stores the
        /// map on the context, which Parse then reuses.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0) { return false; }
            try
            {
                BuildMap(context);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");

            // The map is built only when absent, so a map already set on the context, for example
            // by CanParse, is reused as is.
            if (context.PagedDocumentMap == null) { BuildMap(context); }
            // Amounts in this layout use a dot for cents, so the separator is set before any
            // decimal is read below.
            TypeHelper.SetCentSeparator(".");

            var parsed = ParseDocument(context);
            parsed.Issuer = ParseIssuer(context);
            parsed.Recipient = ParseRecipient(context);
            ParseItems(parsed, context);
            // Must stay last: it replaces context.PagedDocumentMap, after which the invoice
            // regions can no longer be looked up.
            ParseFollowingSerial(context, parsed);
            return parsed;
        }

        /// <summary>
        /// Registers the named regions that the Parse* methods read back by the same key strings,
        /// so a key renamed here must be renamed there too. Header, issuer and recipient regions
        /// are mapped once; totals, items, pay-until and issued-by regions are mapped for every
        /// page, so each page must carry those anchors or an exception is thrown.
        /// </summary>
        private void BuildMap(PdfConverterContext context)
        {
            // This is a collection of the words we don't want to miss somewhere, a pretty generous list
            string[] phrases = new string[] { "Buyer:", "INVOICE", "ORIGINAL", "Seller:", "Elicom", "PO:", "exchange",
                "Currency:", "description", "Item", "No:", "Dim", "QTY", "Net", "Reason", "for", "VAT:,",
                "amount:", "Total", "Page", "Customer", "Issuer", "ID", "code:", "VAT", "Doc", "EUR:",
                "in", "payments", "For", "Date", "of", "payment:", "No", ":"};

            context.PagedDocumentMap = new List<DocumentMapPage>();
            bool setFullPageData = true;
            foreach (var page in context.PdfDocument.GetPages())
            {
                // If we have a list of phrases we want to indentify then find them all in this collection
                var phraseWords = new List<UglyToad.PdfPig.Content.Word>();
                foreach (UglyToad.PdfPig.Content.Word word in page.GetWords())
                {
                    // Matching is by exact word text, so FindPhrase can only find a multi-word
                    // phrase whose words are all kept here, e.g. "Doc No:" needs both "Doc" and
                    // "No:", and "Issuer :" needs ":" as its own word.
                    if (phrases.Contains(word.Text))
                        phraseWords.Add(word);
                }

                // The header areas are only mapped on the first page
                if (setFullPageData)
                {
                    // Cleared on the first pass, so the header, issuer and recipient regions are
                    // registered only for the first page returned by GetPages.
                    setFullPageData = false;

                    var headerPosition = MapHelper.FindPhrase(phraseWords, "Doc No:", true);
                    var docInfoStartPosition = MapHelper.FindPhrase(phraseWords, "Elicom PO:", true);
                    // Right half of the page, vertically between the "Doc No:" and "Elicom PO:"
                    // anchors with 20 units of padding; PDF coordinates grow upward in Y.
                    // ParseDocument reads this region by the key "InvoiceInfo".
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", new UglyToad.PdfPig.Core.PdfRectangle(page.Width / 2, headerPosition[0].BoundingBox.BottomRight.Y + 20, page.Width, docInfoStartPosition[0].BoundingBox.TopLeft.Y - 20));
                    var infoTable = context.ExtractTablesPaged("InvoiceInfo")?.FirstOrDefault();

                    // Get the position of the issuer data, taking the left half of the page
                    var issuerStartPosition = MapHelper.FindPhrase(phraseWords, "Seller:", true);
                    var issuerEnd = MapHelper.FindPhrase(phraseWords, "ID VAT code:", true);
                    // The x range runs from 0 to 50 units short of the page middle, e.g. 0 to 250
                    // on a 600-unit-wide page.
                    context.AddPagedMapEntry(page.Number, "IssuerInfo", new UglyToad.PdfPig.Core.PdfRectangle(0, issuerStartPosition[0].BoundingBox.BottomRight.Y + 20, page.Width / 2 - 50, issuerEnd[0].BoundingBox.TopLeft.Y - 20));
                    var issuerInfoTable = context.ExtractTablesPaged("IssuerInfo")?.FirstOrDefault();

                    // Get the position of the recipient data, taking the left half of the page
                    var recipientStartPosition = MapHelper.FindPhrase(phraseWords, "Seller:", true);
                    var recipientEnd = MapHelper.FindPhrase(phraseWords, "ID code:", true);
                    context.AddPagedMapEntry(page.Number, "RecipientInfo", new UglyToad.PdfPig.Core.PdfRectangle(0, recipientStartPosition[0].BoundingBox.BottomRight.Y + 20, page.Width / 2 - 50, recipientEnd[0].BoundingBox.TopLeft.Y - 20));
                    var recipientInfoTable = context.ExtractTablesPaged("RecipientInfo")?.FirstOrDefault();
                }

                // Get the position of the totals table, taking the right third of the page
                var totalsStartPosition = MapHelper.FindPhrase(phraseWords, "Net amount:", true);
                var totalsEndPosition = MapHelper.FindPhrase(phraseWords, "Total amount:", true);
                // The x range starts two thirds across, e.g. 400 to 600 on a 600-unit-wide page.
                // Vertically it runs from the top of "Net amount:" to 20 units below the top of
                // "Total amount:".
                context.AddPagedMapEntry(page.Number, "TotalTable", new UglyToad.PdfPig.Core.PdfRectangle(page.Width - page.Width/3, totalsStartPosition[0].BoundingBox.TopLeft.Y, page.Width, totalsEndPosition[0].BoundingBox.TopLeft.Y - 20));
                var totalsTable = context.ExtractTablesPaged("TotalTable")?.FirstOrDefault();

                // Get the position of the items table, we're taking the whole page width for this
                var itemsStartPosition = MapHelper.FindPhrase(phraseWords, "No Item description", true);
                // The items region ends at the top of "Net amount:", so it shares its lower edge
                // with the totals region and needs totalsStartPosition from just above.
                context.AddPagedMapEntry(page.Number, "ItemsTable", new UglyToad.PdfPig.Core.PdfRectangle(0, itemsStartPosition[0].BoundingBox.TopLeft.Y - 10, page.Width, totalsStartPosition[0].BoundingBox.TopLeft.Y));
                var itemsTable = context.ExtractTablesPaged("ItemsTable")?.FirstOrDefault();

                // Payment until
                var payUntilStartPosition = MapHelper.FindPhrase(phraseWords, "For payments in EUR:", true);
                var payUntilEndPosition = MapHelper.FindPhrase(phraseWords, "Date of payment:", true);
                // Left half, from 20 units above the top of "For payments in EUR:" to 20 units
                // below the top of "Date of payment:"; ParseDocument reads its third row.
                context.AddPagedMapEntry(page.Number, "PayUntil", new UglyToad.PdfPig.Core.PdfRectangle(0, payUntilStartPosition[0].BoundingBox.TopLeft.Y + 20, page.Width / 2, payUntilEndPosition[0].BoundingBox.TopLeft.Y - 20));
                var payUntilInfoTable = context.ExtractTablesPaged("PayUntil")?.FirstOrDefault();

                var issuerPerson = MapHelper.FindPhrase(phraseWords, "Issuer :", true);
                // Right half, from the top of "Issuer :" down to Y = 0, the page's bottom edge.
                // The key ends with a semicolon and ParseDocument looks it up with the identical
                // string.
                context.AddPagedMapEntry(page.Number, "IssuedBy;", new UglyToad.PdfPig.Core.PdfRectangle(page.Width / 2, issuerPerson[0].BoundingBox.TopLeft.Y, page.Width, 0));
                var issuedByTable = context.ExtractTablesPaged("IssuedBy;")?.FirstOrDefault();
            }
        }

        /// <summary>
        /// InvoiceInfo and TotalTable are required and throw DocumentDoesntMatchTheType when empty;
        /// PayUntil and IssuedBy are optional and leave their fields unset. A PdfConvertException
        /// passes through unchanged; any other exception is rewrapped as InternalUnhandledException
        /// with the original kept as inner exception.
        /// </summary>
        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var parsed = new ParsedPdfDocument
                {
                    Type = AcceptedType,
                };

                var infoTable = context.ExtractTablesPaged("InvoiceInfo")?.FirstOrDefault();
                if (infoTable == null || infoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");

                // A failure here is swallowed and leaves DocumentNumber unset, unlike the date
                // below, whose failure propagates and is rewrapped.
                try { parsed.DocumentNumber = infoTable.Row(0)?.GetFirstText()?.Replace("Doc No: ", ""); } catch { }
                // Row 1 holds the date after its "From Date : " label, written as two-digit day,
                // two-digit month and four-digit year separated by dots.
                string dateStr = infoTable.Row(1)?.GetFirstText()?.Replace("From Date : ", "");
                parsed.DocumentDate = dateStr.AsDate("dd.MM.yyyy");

                // Pay until
                var payUntilInfo = context.ExtractTablesPaged("PayUntil")?.FirstOrDefault();
                if (payUntilInfo?.RowCount > 0)
                {
                    // An empty or missing third row leaves PayUntil unset instead of failing the
                    // parse.
                    string payUntilDate = payUntilInfo.Row(2)?.GetFirstText()?.Replace("Date of payment: ", "");
                    if (!string.IsNullOrEmpty(payUntilDate))
                    {
                        parsed.PayUntil = payUntilDate.AsDate("dd.MM.yyyy");
                    }
                }

                var totalTable = context.ExtractTablesPaged("TotalTable")?.FirstOrDefault();
                if ( totalTable == null || totalTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");
                // Rows 0, 1 and 2 of the totals region hold net total, tax percent and total with
                // tax, each read from the second column.
                parsed.Total = totalTable.Row(0).GetDecimalAt(1);
                parsed.TaxPercent = totalTable.Row(1).GetDecimalAt(1, true);
                parsed.TotalWTax = totalTable.Row(2).GetDecimalAt(1);


                var issuedByTable = context.ExtractTablesPaged("IssuedBy;")?.FirstOrDefault();
                if (issuedByTable?.RowCount > 0)
                {
                    // Second row, second column of the region below "Issuer :".
                    parsed.IssuedBy = issuedByTable.Row(1).GetTextAt(1);
                }

                return parsed;
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads fixed rows 5, 8, 9 and 10 of the IssuerInfo region, stripping each field's label
        /// text. Any exception other than PdfConvertException while reading rows is rewrapped as
        /// FailedToParseTheIssuer.
        /// </summary>
        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var table = context.ExtractTablesPaged("IssuerInfo")?.FirstOrDefault();
                if (table == null || table.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The issuer info area doesnt have sufficient information for this converter");

                // Title drops a "Buyer: " label, Code and VatCode drop their own labels, and
                // Address is row 8's text unchanged.
                return new ParsedCustomer
                {
                    Title = table.Row(5).GetFirstText()?.Replace("Buyer: ", ""),
                    Code = table.Row(10).GetFirstText()?.Replace("ID code: ", ""),
                    VatCode = table.Row(9).GetFirstText()?.Replace("ID VAT code: ", ""),
                    Address = table.Row(8).GetFirstText(),
                };
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads fixed rows 0, 3 and 4 of the RecipientInfo region; no Code is set. Other
        /// exceptions are rewrapped as FailedToParseTheRecipient.
        /// </summary>
        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var table = context.ExtractTablesPaged("RecipientInfo")?.FirstOrDefault();
                if (table == null || table.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter");

                return new ParsedCustomer
                {
                    Title = table.Row(0).GetFirstText()?.Replace("Seller: ", ""),
                    VatCode = table.Row(4).GetFirstText()?.Replace("ID VAT code: ", "")?.Trim(),
                    Address = table.Row(3).GetFirstText(),
                };
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheRecipient, ex.Message, ex);
            }
        }

        private void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
        {

            // Tabula's SpreadsheetExtractionAlgorithm detects table cells from ruling lines; one
            // instance is reused for every page.
            var algorithm = new Tabula.Extractors.SpreadsheetExtractionAlgorithm();
            // We'll extract tables as much and as many as possible in the whole document
            foreach (var page in context.PdfDocument.GetPages())
            {
                // Uses the ItemsTable entry that BuildMap registered for this page number.
                var table = context.ExtractTablesPaged("ItemsTable", page.Number, algorithm: algorithm)?.FirstOrDefault();
                if (table == null || table.RowCount == 0)
                {
                    // Stops at the first page without rows: items already added from earlier pages
                    // stay, later pages are not read, and parsing continues with the serials.
                    document.ParseData.Add("Failed to find any rows in a page");
                    return;
                }

                // No:	Item description	Dim	QTY	Net price	Net amount
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    var row = table.Row(i);
                    var item = new ParsedDocumentItem();
                    // Every row in the region becomes an item, so any other row that falls inside
                    // the region is added too. The index is read as a decimal and cast, so a
                    // fractional value is truncated, e.g. 2.7 becomes 2.
                    item.Index = (int)row.GetDecimalAt(0);
                    // Code holds the item description column.
                    item.Code = row.GetTextAt(1); // name
                    item.Unit = row.GetTextAt(2); // Unit dimension
                    item.Quantity = row.GetDecimalAt(3);
                    item.UnitPrice = row.GetDecimalAt(4);
                    item.Total = row.GetDecimalAt(5);

                    document.Items.Add(item);
                }
            }
        }


        /// <summary>
        /// A file path takes precedence over in-memory bytes, and with neither nothing is done. The
        /// map is replaced by a fresh list so the second file's page numbers do not mix with
        /// invoice entries for the same pages. Every exception is caught and recorded in ParseData,
        /// so a bad second file does not fail the invoice parse.
        /// </summary>
        private void ParseFollowingSerial(PdfConverterContext context, ParsedPdfDocument document)
        {
            try {
                if (context.FollowingFilePath != null) {
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    // Opened with PdfPig's ClipPaths option; the using block disposes the document
                    // only after mapping and serial reading, which both need it open.
                    using (var pdf = UglyToad.PdfPig.PdfDocument.Open(context.FollowingFilePath, new UglyToad.PdfPig.ParsingOptions { ClipPaths = true }))
                    {
                        // Mapping must run first, because ParseSerials looks up the
                        // "FirstPageTable" entries created here.
                        BuildFollowingSerialDocumentMap(context, pdf, document);
                        ParseSerials(context, pdf, document);
                    }
                }
                else if (context.FollowingFileBytes != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    using (var pdf = UglyToad.PdfPig.PdfDocument.Open(context.FollowingFileBytes, new UglyToad.PdfPig.ParsingOptions { ClipPaths = true }))
                    {
                        BuildFollowingSerialDocumentMap(context, pdf, document);
                        ParseSerials(context, pdf, document);
                    }
                }
            }
            catch (Exception)
            {
                document.ParseData.Add("Failed to parse the following document");
            }
        }

        /// <summary>
        /// Registers a "FirstPageTable" region on every page between the "PALLET No:" heading and
        /// the "TOTAL" line. A page lacking either anchor throws: the note is added and the
        /// exception rethrown, so ParseFollowingSerial records a second note and no serials are
        /// read.
        /// </summary>
        private void BuildFollowingSerialDocumentMap(PdfConverterContext context, UglyToad.PdfPig.PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try{
                foreach (var page in pdf.GetPages())
                {
                    // If we have a list of phrases we want to indentify then find them all in this collection
                    var phrases = new string[] { "Packing", "List", "Exporter:", "No:", "PALLET", "TOTAL"};
                    var phraseWords = new List<UglyToad.PdfPig.Content.Word>();
                    foreach (UglyToad.PdfPig.Content.Word word in page.GetWords())
                    {
                        if (phrases.Contains(word.Text))
                            phraseWords.Add(word);
                    }

                    var headerPosition = Utils.MapHelper.FindPhrase(phraseWords, "PALLET No:", true);
                    var footerPosition = Utils.MapHelper.FindPhrase(phraseWords, "TOTAL", true);
                    // Both vertical bounds use the bottom of their anchor, so the region starts at
                    // the heading's baseline and reaches down to the bottom of "TOTAL".
                    context.AddPagedMapEntry(page.Number, "FirstPageTable", new UglyToad.PdfPig.Core.PdfRectangle(0, headerPosition[0].BoundingBox.BottomRight.Y, page.Width, footerPosition[0].BoundingBox.BottomRight.Y));
                    // The second document is passed explicitly because context.PdfDocument still
                    // holds the invoice.
                    var serialTable = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf)?.FirstOrDefault();
                }
            }
            catch(Exception)
            {
                parsed.ParseData.Add("Failed to build the folowing document map");
                throw;
            }
        }

        /// <summary>
        /// Adds one (item text, serial) pair to parsed.UnknownSerials for each serial listed after
        /// "SN:" in an item's text.
        /// </summary>
        private void ParseSerials(PdfConverterContext context, UglyToad.PdfPig.PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
                // The maps are built per page, so the table is extracted page by page. The payload
                // is kept across pages, so an item that runs across a page break keeps the part
                // from the earlier page.
                var payload = "";
                foreach (var page in pdf.GetPages())
                {
                    var table = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf)?.FirstOrDefault();
                    if (table == null || table.RowCount == 0)
                    {
                        // Stops at the first page without rows; pairs already added stay and the
                        // method returns normally.
                        parsed.ParseData.Add("Failed to find any following document rows");
                        return;
                    }

                    // A row with empty label and count columns is continuation text added to the
                    // payload; a row with a count closes the item; a row with a label but no count
                    // is skipped.
                    for (int i = 0; i < table.Rows.Count; i++)
                    {
                        var row = table.Row(i);
                        var label = row.GetTextAt(0);
                        var countValue = row.GetTextAt(1);
                        var textValue = row.GetTextAt(2);

                        // If this row has values only on the typical text column that means it could be serial payload, concat it
                        if (string.IsNullOrEmpty(label) && string.IsNullOrEmpty(countValue))
                        {
                            if (!string.IsNullOrEmpty(textValue))
                            {
                                payload += textValue;
                            }
                        }

                        // A row with a count closes the current item and its serials
                        if (!string.IsNullOrEmpty(countValue))
                        {
                            // +3 for the 'SN:'
                            payload += textValue;
                            // Cut at the SN:, get the first and second halfes
                            var snIndex = payload.IndexOf("SN:");
                            // An item without "SN:" has no serials to read
                            if (snIndex < 0) { payload = ""; continue; }
                            // snIndex - 1 also drops the character just before "SN:". The double
                            // space is collapsed once, so three or more spaces in a row leave some
                            // doubles.
                            var item = payload.Substring(0, Math.Max(snIndex - 1, 0)).Replace("  ", " ").Trim();
                            // For the payload "Widget A (SN: 123, 456)", "SN:" is at index 10, so
                            // the item becomes "Widget A": the "(" before the prefix is dropped
                            // and the trailing space trimmed. What follows the prefix is " 123,
                            // 456)".
                            var payloadWOPrefix = payload.Substring(snIndex + 3);
                            // Removing ")" and every space, then splitting on commas, turns " 123,
                            // 456)" into "123" and "456". Spaces inside a serial are removed too,
                            // and a payload ending right after "SN:" yields one empty serial.
                            var serials = payloadWOPrefix.Replace(")", "").Replace(" ", "").Split(',');
                            foreach (var serialText in serials)
                                parsed.UnknownSerials.Add(new KeyValuePair<string, string>(item, serialText));
                            // Cleared after each closed item so the next item's text starts empty.
                            payload = "";
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The note is added before rethrowing, and ParseFollowingSerial then records its
                // own note as well.
                parsed.ParseData.Add("Failed to parse following document serials");
                throw;
            }
        }
    }
}

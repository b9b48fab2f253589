/*
 * Recognises one two-language invoice layout in a PDF and converts it into a ParsedPdfDocument. It
 * finds fixed label phrases on each page, turns the regions between them into named rectangles,
 * and reads tables out of those rectangles. CanParse and Parse both rely on BuildMap, which stores
 * the page map on the shared context; Parse reuses that map when present, then fills header data,
 * seller, buyer and line items in that order. Serial numbers come last, from a companion PDF whose
 * own map replaces the invoice map on the same context, so that step must stay after every read of
 * the invoice map. Failures in the main steps surface as PdfConvertException, while companion-file
 * failures are only recorded in ParseData.
 */
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Tabula;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;

namespace PdfPigDocumentParser.Converters.Koncept
{
    /// <summary>
    /// Implements IPdfDocumentConverter for one invoice layout; it declares no fields, so all state
    /// travels on the PdfConverterContext passed to each call.
    /// </summary>
    public class KonceptInvoiceConverter : IPdfDocumentConverter
    {
        /// <summary>
        /// Names the document type this converter produces; ParseDocument stamps the same value on
        /// its result.
        /// </summary>
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.KonceptInvoice;

        /// <summary>
        /// Extension expected for the companion file; ParseFollowingSerial opens that file with
        /// PdfDocument.Open, so it is read as a PDF.
        /// </summary>
        public string FollowingFileExt => ".pdf";

        /// <summary>
        /// Tests fitness by attempting the full page mapping, so any exception from BuildMap yields
        /// false, for example a required label phrase missing on page 1. As a side effect the map
        /// is left on context.PagedDocumentMap, and Parse skips rebuilding it when it finds it set.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            // A document with no pages cannot contain the anchor phrases, so it is rejected before
            // mapping.
            if (context.PdfDocument.NumberOfPages == 0)
            {
                return false;
            }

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
            {
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");
            }

            // The map is rebuilt only when absent, so a context already passed to CanParse keeps
            // its map; when the map is built here, a mapping failure is not wrapped by this
            // method.
            if (context.PagedDocumentMap == null)
            {
                BuildMap(context);
            }

            // Sets the decimal separator through a static helper before any amount is read by
            // GetDecimalAt in ParseDocument and ParseItemTable, so this call must stay ahead of
            // them.
            TypeHelper.SetCentSeparator(",");

            var parsedDocument = ParseDocument(context);

            parsedDocument.Issuer = ParseIssuer(context);
            if (parsedDocument.Issuer == null)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, "Failed to parse the issuer");
            }

            parsedDocument.Recipient = ParseRecipient(context);
            if (parsedDocument.Recipient == null)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, "Failed to parse the recipient");
            }

            // Item rows are read before the serial step because ParseFollowingSerial matches
            // serials against the Code values these items receive.
            ParseItemTable(parsedDocument, context);
            ParseFollowingSerial(context, parsedDocument);

            return parsedDocument;
        }

        /// <summary>
        /// Reads the document number, issue date, due date, currency and the three totals from the
        /// InvoiceInfo and Totals regions. A PdfConvertException passes through unchanged; any
        /// other exception is wrapped as InternalUnhandledException, keeping its message and the
        /// inner exception.
        /// </summary>
        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var parsedDocument = new ParsedPdfDocument();
                parsedDocument.Type = ParsedPdfDocumentType.KonceptInvoice;

                // Takes the first table extracted from the page-1 InvoiceInfo rectangle; no table
                // or no rows means the layout does not match.
                var infoArea = context.ExtractTablesPaged("InvoiceInfo", 1)?.FirstOrDefault();
                if (infoArea == null || infoArea.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");
                }

                // A failure while reading the number is swallowed, so the number stays null while
                // the rest of the header is still parsed.
                try
                {
                    parsedDocument.DocumentNumber = infoArea.Row(1)?.GetFirstText();
                }
                catch
                {
                    // ignored
                }

                // The issue date is expected in row 3, column 1, in the dd.MM.yyyy form: two-digit
                // day and month and a four-digit year, separated by dots.
                parsedDocument.DocumentDate = infoArea.Row(3)?.GetDateAt(1, "dd.MM.yyyy");

                // The Totals region is looked up by key rather than by a fixed page number, since
                // BuildMap adds it on whichever page holds both the table end and the totals line.
                var totalArea = context.ExtractFirstTableByKey("Totals")?.FirstOrDefault();
                if (totalArea == null || totalArea.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The totals area doesnt have sufficient information for this converter");
                }

                // Row 2 of the totals table carries the payment due date in column 0 and the
                // currency in column 3; if that row is absent, both stay unset.
                var row = totalArea.Row(2);
                if (row != null)
                {
                    parsedDocument.PayUntil = row.GetDateAt(0, "dd.MM.yyyy");
                    parsedDocument.Currency = row.GetTextAt(3);
                }
                // The summary line is found by its leading label rather than by position. Columns
                // 5, 6 and 7 of that row give Total, TotalTax and TotalWTax, and if no row starts
                // with the label the three amounts stay unset.
                var amountRecord = totalArea.Rows.FirstOrDefault(x => x.GetFirstText()?.StartsWith("Razem (Total):") ?? false);
                if (amountRecord != null)
                {
                    parsedDocument.Total = amountRecord.GetDecimalAt(5, false);
                    parsedDocument.TotalTax = amountRecord.GetDecimalAt(6, false);
                    parsedDocument.TotalWTax = amountRecord.GetDecimalAt(7, false);
                }


                return parsedDocument;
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
        /// Builds the seller from the SellerInfo region and accepts it only when row 0 contains the
        /// seller label and row 1 contains the fixed seller name. Title and Code are then set from
        /// constants, and rows 2 to 5 give the address, the phone, one additional-data entry and
        /// the email, in that order.
        /// </summary>
        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var infoArea = context.ExtractTablesPaged("SellerInfo", 1)?.FirstOrDefault();
                if (infoArea == null || infoArea.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The issuer info area doesnt have sufficient information for this converter");
                }

                // At least six rows are required so that rows 2 to 5, read below, exist. The label
                // and name checks make a document from another seller fail with
                // DocumentDoesntMatchTheType.
                if (infoArea == null || infoArea.RowCount < 6 || !infoArea.Rows[0][0].GetText().Contains("Sprzedawca (Seller):")
                    || !infoArea.Rows[1][0].GetText().Contains("KONCEPT - L SPÓŁKA AKCYJNA"))
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The issuer info area doesnt have sufficient information for this converter");
                }

                var issuer = new ParsedCustomer
                {
                    Title = "KONCEPT - L SPÓŁKA AKCYJNA",
                    Code = "5262103850",
                    Address = infoArea.Row(2)?.GetFirstText(),
                    Phone = infoArea.Row(3)?.GetFirstText()
                };
                // Row 4 goes into AdditionalData as-is; because of the null-conditional call, a
                // missing row adds a null entry.
                issuer.AdditionalData.Add(infoArea.Row(4)?.GetFirstText());
                issuer.Email = infoArea.Row(5)?.GetFirstText();

                // Rows after the email, at most three (indexes 6 to 8), are joined with single
                // spaces into one extra AdditionalData entry, skipping empty ones. With eight
                // rows, rows 6 and 7 become one string; if all of them are empty, an empty string
                // is still added.
                if (infoArea.Rows.Count > 6)
                {
                    var additionalDataRows = new List<string>();
                    for (int i = 6; i < infoArea.RowCount && i < 9; i++)
                    {
                        var additionalDataRow = infoArea.Row(i);
                        var paragraph = additionalDataRow?.GetFirstText();
                        if (!string.IsNullOrEmpty(paragraph))
                        {
                            additionalDataRows.Add(paragraph);
                        }
                    }
                    issuer.AdditionalData.Add(string.Join(" ", additionalDataRows));
                }

                return issuer;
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
        /// Builds the buyer from the BuyerInfo region. Row 0 must contain the buyer label and row 1
        /// is the name. The following rows form the address until a row is empty or begins with
        /// "NIP:", and that stopping row, when it has the prefix, supplies Code.
        /// </summary>
        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var infoArea = context.ExtractTablesPaged("BuyerInfo", 1)?.FirstOrDefault();
                if (infoArea == null)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter");
                }

                // Two rows are the minimum so that the name row exists; the address and the code
                // may both be absent.
                if (infoArea.RowCount < 2 || !infoArea.Rows[0][0].GetText().Contains("Nabywca (Buyer):"))
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter");
                }

                var recipient = new ParsedCustomer();

                recipient.Title = infoArea.Row(1)?.GetFirstText();

                var addressLines = new List<string>();
                // The counter is declared outside the loop because its final value points at the
                // row that stopped the address scan, and that row is read again below.
                int i = 2;
                for (; i < infoArea.RowCount; i++)
                {
                    var addressRecord = infoArea.Row(i);
                    var paragraph = addressRecord?.GetFirstText();

                    // Stopping at the first empty or "NIP:" row keeps later rows out of the
                    // address.
                    if (string.IsNullOrEmpty(paragraph) || paragraph.StartsWith("NIP:"))
                    {
                        break;
                    }

                    addressLines.Add(paragraph);
                }

                // Address lines are joined with single spaces, so rows [label, name, L1, L2, "NIP:
                // X"] give the address "L1 L2" and, below, the Code "X". With no address rows, the
                // address is an empty string.
                recipient.Address = string.Join(" ", addressLines);

                // Only a row that starts with the exact prefix sets Code: the prefix is removed
                // and the whitespace trimmed; otherwise Code stays null.
                var lastRow = infoArea.Row(i)?.GetFirstText();
                if (!string.IsNullOrEmpty(lastRow) && lastRow.StartsWith("NIP:"))
                {
                    recipient.Code = lastRow.Replace("NIP:", "").Trim();
                }

                return recipient;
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


        /// <summary>
        /// Reads line items page by page, using FirstPageTable on page 1 and FollowingPageTable on
        /// later pages. An item starts at a row whose column 0 equals the next expected position
        /// (item count plus one). It ends at the row before the next position number or at the
        /// table's last row. A page with no table stops the whole scan after noting "Failed to find
        /// any rows" in ParseData, and the items already added are kept.
        /// </summary>
        private void ParseItemTable(ParsedPdfDocument document, PdfConverterContext context)
        {
            for (int i = 1; i <= context.PdfDocument.NumberOfPages; i++)
            {
                Table itemsArea;
                if (i == 1)
                {
                    itemsArea = context.ExtractTablesPaged("FirstPageTable", 1)?.FirstOrDefault();
                }
                else
                {
                    itemsArea = context.ExtractTablesPaged("FollowingPageTable", i)?.FirstOrDefault();
                }

                if (itemsArea == null || itemsArea.RowCount == 0)
                {
                    document.ParseData.Add("Failed to find any rows");
                    return;
                }

                // The item in progress is reset for each page, so rows at the top of a page that
                // do not start with the next position number are skipped.
                ParsedDocumentItem item = null;
                for (int j = 0; j < itemsArea.Rows.Count; j++)
                {
                    var row = itemsArea.Row(j);

                    // index comes from the items already added, so it stays constant while one
                    // item's rows are read and advances only once that item is added.
                    var index = document.Items.Count();
                    bool isFirstRow = false;

                    if (item == null)
                    {
                        // Only an exact match on the next position opens an item, so text above
                        // the first numbered row, and rows carrying any other number, are ignored.
                        if ((index + 1).ToString() == row.GetTextAt(0))
                        {
                            isFirstRow = true;

                            item = new ParsedDocumentItem();
                        }
                    }

                    if (item != null)   
                    {
                        if (isFirstRow)
                        {
                            item.Index = index + 1;
                            item.Title = row.GetTextAt(2);
                            // The cell holds the quantity with its unit ("2 szt."), so the number
                            // is taken by regex and the unit is the trimmed non-digit run.
                            item.Quantity = row.GetDecimalAt(3, true);
                            item.Unit = Regex.Match(row.GetTextAt(3), @"\D+").Value.Trim();
                            // VAT rate, unit price and line total come from columns 5, 6 and 7 of
                            // the first row; later rows of the item only add title text or the
                            // code.
                            item.VatPercent = row.GetDecimalAt(5);
                            item.UnitPrice = row.GetDecimalAt(6, false);
                            item.Total = row.GetDecimalAt(7, false);
                        }

                        // Looking one row ahead decides whether this row closes the item. It does
                        // when there is no next row, or when the next row starts with position
                        // index + 2.
                        var nextRow = itemsArea.Row(j + 1);
                        bool isLastRowOfItem = nextRow == null || nextRow.GetTextAt(0) == (index + 2).ToString();

                        // The closing row of a multi-row item holds "code / barcode" in column 2,
                        // split on '/'. For "A1 / 590", Code is "A1" and Barcode is "590"; with no
                        // slash, Barcode stays null. A single-row item is both first and last, so
                        // it gets no code.
                        if (isLastRowOfItem && !isFirstRow)
                        {
                            var codeParts = row.GetTextAt(2)?.Split('/');
                            item.Code = codeParts?.FirstOrDefault()?.Trim();
                            item.Barcode = codeParts?.ElementAtOrDefault(1)?.Trim();
                        }
                        else if (!isLastRowOfItem && !isFirstRow)
                        {
                            // Middle rows extend the title by appending their column 2 text
                            // directly, with no separator.
                            item.Title += row.GetTextAt(2);
                        }

                        // The last row of each page's table always closes the open item, since its
                        // look-ahead row is null.
                        if (isLastRowOfItem)
                        {
                            if (item != null)
                            {
                                document.Items.Add(item);
                            }

                            item = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each invoice page to named rectangles bounded by label phrases. Only words whose
        /// text exactly equals a keyword are kept, and MapHelper.FindPhrase looks for multi-word
        /// phrases among them; the first word of each result gives the anchor edges. On page 1 the
        /// seller, buyer, issue-date and table-header phrases are indexed directly, so if any of
        /// them is not found the method throws, which CanParse reports as false.
        /// </summary>
        private void BuildMap(PdfConverterContext context)
        {
            // Keywords are single tokens because matching is done per word; every word of a
            // searched phrase must appear in this list, or that phrase cannot be found.
            string[] keywords =
            {
                "Faktura/INVOICE",
                "Data", "wystawienia:",
                "Sprzedawca", "(Seller):",
                "Nabywca", "(Buyer):",
                "Katalogowy,", "Nazwa", "(Pos.)", "P/N,", "Kod",
                "Strona", "(Page):",
                "Forma", "płatności", "Stawka", "Razem", "(Total):", "Kurs", "przeliczenia",
                "Please", "take"
            };

            // A fresh list replaces any earlier map before pages are added.
            context.PagedDocumentMap = new List<DocumentMapPage>();
            bool isFirstPage = true;

            int pageIndex = 0;
            foreach (var page in context.PdfDocument.GetPages())
            {
                pageIndex++;

                var wordsOfInterests = new List<Word>();

                page.GetWords();

                foreach (var word in page.GetWords())
                {
                    if (keywords.Contains(word.Text))
                    {
                        wordsOfInterests.Add(word);
                    }
                }

                // The phrase that starts the payment block marks where the item table ends. It is
                // searched on every page and may be null where the table continues onto the next
                // page.
                var tableEnd = MapHelper.FindPhrase(wordsOfInterests, "Forma płatności Stawka", false);
                if (isFirstPage)
                {
                    var sellerAddress = MapHelper.FindPhrase(wordsOfInterests, "Sprzedawca (Seller):", true);
                    var buyerAddress = MapHelper.FindPhrase(wordsOfInterests, "Nabywca (Buyer):", true);
                    var invoiceData = MapHelper.FindPhrase(wordsOfInterests, "Data wystawienia:", true);

                    // Coordinates follow PDF space, with y growing upward, so y1 = page.Height is
                    // the page top. The invoice info spans from 5 points left of the issue-date
                    // label to the right edge, and from the top down to the buyer label.
                    context.AddPagedMapEntry(pageIndex, "InvoiceInfo", new PdfRectangle(x1: invoiceData[0].BoundingBox.TopLeft.X - 5, y1: page.Height, x2: page.Width, y2: buyerAddress[0].BoundingBox.TopLeft.Y));
                    // The seller block lies left of the issue-date label, between the seller label
                    // and the buyer label.
                    context.AddPagedMapEntry(pageIndex, "SellerInfo", new PdfRectangle(x1: 0, y1: sellerAddress[0].BoundingBox.TopLeft.Y, x2: invoiceData[0].BoundingBox.TopLeft.X, y2: buyerAddress[0].BoundingBox.TopLeft.Y));

                    var tableStart = MapHelper.FindPhrase(wordsOfInterests, "Katalogowy, Nazwa", true);
                    // The buyer block runs full width, from its label down to the first
                    // table-header phrase.
                    context.AddPagedMapEntry(pageIndex, "BuyerInfo", new PdfRectangle(x1: 0, y1: buyerAddress[0].BoundingBox.TopLeft.Y, x2: page.Width, y2: tableStart[0].BoundingBox.TopLeft.Y));

                    var tableHeaderEnd = MapHelper.FindPhrase(wordsOfInterests, "(Pos.) P/N, Kod", true);
                    context.AddPagedMapEntry(pageIndex, "FirstPageTableHeader", new PdfRectangle(x1: 0, y1: tableStart[0].BoundingBox.TopLeft.Y, x2: page.Width, y2: tableHeaderEnd[0].BoundingBox.BottomRight.Y));

                    // On page 1 the table ends at the payment block when present, otherwise at the
                    // page footer phrase, which must then exist.
                    var pageEnd = tableEnd ?? MapHelper.FindPhrase(wordsOfInterests, "Strona (Page):", true);
                    context.AddPagedMapEntry(pageIndex, "FirstPageTable", new PdfRectangle(x1: 0, y1: tableHeaderEnd[0].BoundingBox.BottomRight.Y, x2: page.Width, y2: pageEnd[0].BoundingBox.TopLeft.Y));

                    isFirstPage = false;
                }

                // The totals line may be on any page; when found, DocumentTotal covers that single
                // line from its label to the right edge.
                var paymentInfo = MapHelper.FindPhrase(wordsOfInterests, "Razem (Total):", false);
                if (paymentInfo != null)
                {
                    context.AddPagedMapEntry(pageIndex, "DocumentTotal", new PdfRectangle(x1: paymentInfo[0].BoundingBox.TopLeft.X, y1: paymentInfo[0].BoundingBox.TopLeft.Y, x2: page.Width, y2: paymentInfo[0].BoundingBox.BottomRight.Y));
                }

                // Totals is added only on a page holding both the table end and the totals line,
                // spanning from one to the other.
                if (tableEnd != null && paymentInfo != null)
                {
                    context.AddPagedMapEntry(pageIndex, "Totals", new PdfRectangle(x1: 0, y1: tableEnd[0].BoundingBox.TopLeft.Y, x2: page.Width, y2: paymentInfo[0].BoundingBox.BottomRight.Y));
                }

                // The exchange-rate line is optional and gets a one-line, full-width region when
                // present.
                var exchangeRates = MapHelper.FindPhrase(wordsOfInterests, "Kurs przeliczenia", false);
                if (exchangeRates != null)
                {
                    context.AddPagedMapEntry(pageIndex, "ExchangeRate", new PdfRectangle(x1: 0, y1: exchangeRates[0].BoundingBox.TopLeft.Y, x2: page.Width, y2: exchangeRates[0].BoundingBox.BottomRight.Y));
                }

                // isFirstPage was already cleared inside the page-1 block, so this also runs for
                // page 1 and may add a FollowingPageTable there; ParseItemTable reads page 1 only
                // through FirstPageTable.
                if (!isFirstPage)
                {
                    // On these pages both anchors are optional. A page without its table header or
                    // an end phrase gets no item region, and ParseItemTable then stops at that
                    // page.
                    var tableHeaderEnd = MapHelper.FindPhrase(wordsOfInterests, "(Pos.) P/N, Kod", false);
                    var pageEnd = tableEnd ?? MapHelper.FindPhrase(wordsOfInterests, "Strona (Page):", false);

                    if (tableHeaderEnd != null && pageEnd != null)
                    {
                        context.AddPagedMapEntry(pageIndex, "FollowingPageTable", new PdfRectangle(x1: 0, y1: tableHeaderEnd[0].BoundingBox.BottomRight.Y, x2: page.Width, y2: pageEnd[0].BoundingBox.TopLeft.Y));
                    }
                }
            }
        }

        /// <summary>
        /// Reads serial numbers from an XML companion file. Each top-level Group whose header has
        /// an EAN1 field is matched to the first item with the same Code, and every SN1 value in
        /// its child Groups is added to that item's serials. Any exception only adds a ParseData
        /// message, and the serials already added stay in place.
        /// </summary>
        private void ParseFollowing(PdfConverterContext context, ParsedPdfDocument document)
        {
            try
            {
                XDocument xml = XDocument.Load(context.FollowingFilePath);
                // Element names are resolved in the root's default namespace, so lookups work
                // whatever namespace the file declares.
                XNamespace nspace = xml.Root.GetDefaultNamespace();
                foreach (var group in xml.Root.Elements(nspace.GetName("Group")))
                {
                    var itemCode = group
                            .Element(nspace.GetName("GroupHeader"))?
                                .Element(nspace.GetName("Section"))?
                                    .Elements(nspace.GetName("Field"))?
                                        .FirstOrDefault(x => x.Attribute("Name")?.Value == "EAN1")?
                                            .Element(nspace.GetName("Value"))?.Value;

                    if (!string.IsNullOrEmpty(itemCode))
                    {
                        var item = document.Items.FirstOrDefault(x => x.Code == itemCode);
                        if (item != null)
                        {
                            foreach (var subgroup in group.Elements(nspace.GetName("Group")))
                            {
                                var serial = subgroup
                                    .Element(nspace.GetName("Details"))?
                                        .Element(nspace.GetName("Section"))?
                                            .Elements(nspace.GetName("Field"))?
                                                .FirstOrDefault(x => x.Attribute("Name")?.Value == "SN1")?
                                                    .Element(nspace.GetName("Value"))?.Value;

                                if (!string.IsNullOrEmpty(serial))
                                {
                                    item.SerialNumbers.Add(serial);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { 
                document.ParseData.Add("Failed to parse the following document");
            }
        }

        /// <summary>
        /// Reads serials from a companion PDF given by path or, when no path is set, by bytes; the
        /// path wins if both are set, and nothing happens if neither is. The invoice map on the
        /// context is replaced by a new empty one, which BuildFollowingSerialDocumentMap fills and
        /// ParseSerials reads. Any failure becomes a ParseData message, so the invoice result is
        /// still returned.
        /// </summary>
        private void ParseFollowingSerial(PdfConverterContext context, ParsedPdfDocument document)
        {
            try
            {
                if (context.FollowingFilePath != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();

                    // The using block disposes the companion document after both steps. Map
                    // building must come first, because ParseSerials extracts from the regions it
                    // adds.
                    using (PdfDocument pdfDocument = PdfDocument.Open(context.FollowingFilePath, new ParsingOptions() { ClipPaths = true }))
                    {
                        // here we need to build the new map
                        BuildFollowingSerialDocumentMap(context, pdfDocument, document);

                        ParseSerials(context, pdfDocument, document);
                    }
                }
                else if (context.FollowingFileBytes != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();

                    using (PdfDocument pdfDocument = PdfDocument.Open(context.FollowingFileBytes, new ParsingOptions() { ClipPaths = true }))
                    {
                        // here we need to build the new map
                        BuildFollowingSerialDocumentMap(context, pdfDocument, document);

                        ParseSerials(context, pdfDocument, document);
                    }
                }
            }
            catch (Exception)
            {
                document.ParseData.Add("Failed to parse the following document");
            }
        }

        /// <summary>
        /// Adds one FirstPageTable region per companion page, starting 60 points above the bottom
        /// of the "SN type" header phrase and ending at the bottom border chosen below. A page
        /// without the header phrase throws; the failure is noted in ParseData and rethrown to
        /// ParseFollowingSerial.
        /// </summary>
        private void BuildFollowingSerialDocumentMap(PdfConverterContext context, PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
                foreach (var page in pdf.GetPages())
                {
                    var keywords = new[]
                    {
                "EAN",
                "SN", "SPÓŁKA", "AKCYJNA",
                "Page:",
                "Serial", "number", "list", "type"
            };

                    var wordsOfInterests = new List<Word>();
                    foreach (var word in page.GetWords())
                    {
                        if (keywords.Contains(word.Text))
                        {
                            wordsOfInterests.Add(word);
                        }
                    }

                    var tableStart = MapHelper.FindPhrase(wordsOfInterests, "SN type", true);

                    double tableBottomBorder = 55; // just to make sure that we get the whole table

                    var pageLabel = wordsOfInterests.LastOrDefault(x => x.Text == "Page:" && x.BoundingBox.TopLeft.Y < (tableStart[0].BoundingBox.BottomRight.Y + 10));
                    if (pageLabel != null)
                    {
                        tableBottomBorder = pageLabel.BoundingBox.TopLeft.Y;
                    }
                    else
                    {
                        var disclaimer = MapHelper.FindPhrase(wordsOfInterests, "general conditions", false)?.FirstOrDefault();
                        if (disclaimer != null)
                        {
                            tableBottomBorder = disclaimer.BoundingBox.TopLeft.Y;
                        }
                    }

                    // The key and page.Number match what ParseSerials and IsNextPageSameItem read,
                    // inside the fresh map created by ParseFollowingSerial.
                    context.AddPagedMapEntry(page.Number, "FirstPageTable", new PdfRectangle(x1: 0, y1: tableStart[0].BoundingBox.BottomRight.Y + 60, x2: page.Width, y2: tableBottomBorder));

                    var withMap = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf)?.FirstOrDefault();
                }
            }
            catch (Exception)
            {
                parsed.ParseData.Add("Failed to build the folowing document map");

                throw;
            }
        }

        /// <summary>
        /// Walks the companion tables row by row, keeping state across rows and pages: the current
        /// item, an unmatched code waiting for its serials, whether the previous row was such a
        /// code, and whether an item carries over to the next page. Rows with a code and no serial
        /// select the item; rows with a serial either add it to that item or record it under the
        /// unmatched code. A page without a table ends the walk with a ParseData note, and an
        /// exception is noted and rethrown.
        /// </summary>
        private void ParseSerials(PdfConverterContext context, PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
                var allSerials = new List<string>(); // debug only

                // item persists across pages, so serials that continue on the next page keep their
                // item.
                ParsedDocumentItem item = null;
                string prevItemCode = "";
                bool codeDetectedPrevPos = false;
                bool nextPageSameItemCode = false;

                foreach (var page in pdf.GetPages())
                {
                    var table = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf)?.FirstOrDefault();

                    if (table == null || table.RowCount == 0)
                    {
                        parsed.ParseData.Add("Failed to find any following document rows");

                        return;
                    }
                    for (int i = 0; i < table.Rows.Count; i++)
                    {
                        var row = table.Row(i);
                        int serialIdx = 0;
                        var serializedRow = string.Empty;
                        // Cells are compared with their spaces stripped. serialIdx is set to the
                        // column after the first cell containing "Serialnumber", so a label in
                        // column 1 gives serialIdx 2.
                        for (int j = 0; j != table.ColumnCount; j++)
                        {
                            // copy all row write to this serializedRow line by line
                            var cell = row.GetTextAt(j);
                            serializedRow += cell;
                            if (serialIdx <= 0 && cell.Replace(" ", "").Contains("Serialnumber"))
                                serialIdx = j + 1;
                        }

                        var itemCode = row.GetTextAt(0);

                        // When the label sits in column 0 together with the code, the serial is
                        // taken one column after serialIdx, or two columns after when that one is
                        // empty.
                        var findSerialInItemCode = itemCode.Replace(" ", "").Contains("Serialnumber");
                        string serial = null;
                        if (findSerialInItemCode)
                        {
                            serial = row.GetTextAt(serialIdx + 1);
                            if (string.IsNullOrEmpty(serial))
                                serial = row.GetTextAt(serialIdx + 2);
                        }
                        else
                        {
                            serial = row.GetTextAt(serialIdx);
                        }
                        // With no label anywhere in the row, serialIdx stays 0 and the row is
                        // treated as carrying no serial.
                        if (serialIdx == 0)
                            serial = null;
                        // A row with a code but no serial is an item header, unless the previous
                        // row was already an unmatched code; in that case the row falls to the
                        // else branch and only clears that flag.
                        if (!string.IsNullOrEmpty(itemCode) && string.IsNullOrEmpty(serial) && !codeDetectedPrevPos)
                        {
                            var continuesOnNextPage = false;
                            // The next page is checked for rows continuing the same item only when
                            // the header is the last row of the page.
                            if ((i + 1) == table.Rows.Count())
                            {
                                continuesOnNextPage = IsNextPageSameItem(context, pdf, page.Number);
                                nextPageSameItemCode = continuesOnNextPage;
                            }

                            // Items are matched case-insensitively when the row's code text
                            // contains the item's Code, and the first such item wins. When the
                            // item continues on the next page, the current item is kept instead.
                            if (!continuesOnNextPage)
                                item = parsed.Items.FirstOrDefault(x => x.Code != null && itemCode.ToLower().Contains(x.Code.ToLower()));

                            // An unmatched code, other than the literal header cells, is
                            // remembered so that the serials below it go to UnknownSerials.
                            if (item == null 
                                && itemCode != "EAN" 
                                && itemCode != "SN type" && !continuesOnNextPage) // serials can be split on page by code we need to forecast the next page
                            {
                                prevItemCode = itemCode;
                                codeDetectedPrevPos = true;
                            }
                            else
                            {
                                prevItemCode = string.Empty;
                            }
                        }
                        else
                        {
                            // A serial is credited only when the row, with spaces stripped,
                            // contains "Serialnumber1"; rows that carry a code credit the current
                            // item directly.
                            if (!string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(serial) && (item != null) && serializedRow.Replace(" ", "").Contains("Serialnumber1"))
                            {
                                item.SerialNumbers.Add(serial);
                                allSerials.Add(serial);
                            }
                            else if (string.IsNullOrEmpty(itemCode) && nextPageSameItemCode && !string.IsNullOrEmpty(serial) && (item != null) && serializedRow.Replace(" ", "").Contains("Serialnumber1"))
                            {
                                // A serial row with no code is credited only after a page break
                                // flagged by IsNextPageSameItem, and the flag is cleared after
                                // that first serial.
                                item.SerialNumbers.Add(serial);
                                allSerials.Add(serial);
                                nextPageSameItemCode = false;
                            }
                            else if (!string.IsNullOrEmpty(serial) && !string.IsNullOrEmpty(prevItemCode))
                            {
                                // Serials found under a code that matched no item are kept as
                                // code-and-serial pairs in UnknownSerials.
                                parsed.UnknownSerials.Add(new KeyValuePair<string, string>(prevItemCode, serial));
                            }

                            // Any row that reaches this branch ends the wait for serials that
                            // follows an unmatched code.
                            codeDetectedPrevPos = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                parsed.ParseData.Add("Failed to parse following document serials");

                throw;
            }
        }

        /// <summary>
        /// Looks at the next page's table to decide whether the item open at the end of this page
        /// continues there. The first row that yields both a serial and a product number decides:
        /// an empty code column means continuation (true), and a filled one means a new item
        /// (false). A missing table or any exception gives false, and a table with no deciding row
        /// gives true.
        /// </summary>
        private bool IsNextPageSameItem(PdfConverterContext context, PdfDocument pdf, int pageNumber)
        {
            try
            {
                var table = context.ExtractTablesPaged("FirstPageTable", pageNumber + 1, pdf)?.FirstOrDefault();

                if (table == null || table.RowCount == 0)
                {
                    return false;
                }
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    var hasCode = true;
                    var row = table.Row(i);
                    var serialIdx = 0;
                    var itemCode = row.GetTextAt(0);

                    var findSerialInItemCode = itemCode.Replace(" ", "").Contains("Serialnumber");
                    string serial = null;
                    string productNum = null;
                    // When column 0 carries the serial label, the product number is the text from
                    // "Serial" onward and the serial is column 1. Column 0 is then non-empty, so
                    // such a row can only return false.
                    if (findSerialInItemCode)
                    {
                        productNum = row.GetTextAt(0);

                        var serialIndex = productNum.IndexOf("Serial");
                        productNum = productNum.Substring(serialIndex, productNum.Length - serialIndex);

                        serial = row.GetTextAt(1);
                        
                    }
                    else
                    {
                        // Otherwise the product number and serial come from columns 2 and 3,
                        // falling back to column 2 for the serial when column 3 contains '*'.
                        productNum = row.GetTextAt(hasCode ? 2 : 1);
                        serial = row.GetTextAt(hasCode ? 3 : 2);
                        if (serial.Contains('*'))
                        {
                            serial = row.GetTextAt(2);
                        }
                    }

                    if (string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(serial) && !string.IsNullOrEmpty(productNum))
                    {
                        return true;
                    }
                    else if (!string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(serial) && !string.IsNullOrEmpty(productNum))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

    }
}

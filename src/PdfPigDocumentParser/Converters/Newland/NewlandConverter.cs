/*
 * Reads one invoice layout from PdfPig pages by locating fixed anchor words on the first page and
 * turning them into named rectangles (SellerInfo, BuyerInfo, InvoiceInfo, FirstPageTable, Totals)
 * that are stored in context.DocumentMap. CanParse builds that map and treats any failure as a
 * rejection, and Parse reuses the map or builds it. Parse then pulls Tabula tables out of each
 * region through the context to fill the header, issuer, recipient and item lines. Last, an
 * optional companion PDF is mapped page by page into context.PagedDocumentMap, and its rows attach
 * serial numbers to items matched by code. The serial step runs after ParseItems because it can
 * only add to items that already exist.
 */
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using System;
using System.Linq;
using System.Collections.Generic;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using Tabula;

namespace PdfPigDocumentParser.Converters.Newland
{
    public class NewlandConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Newland;
        public string FollowingFileExt => ".pdf";

        /// <summary>
        /// Acceptance test. The document matches when every anchor lookup in BuildMap succeeds. An
        /// empty document is rejected before any map is built.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
            {
                return false;
            }
            try
            {
                // The map is kept in the context as a side effect, so a later Parse call on the
                // same context skips rebuilding it.
                context.DocumentMap = BuildMap(context.PdfDocument);
                return true;
            }
            catch (Exception)
            {
                // A missing anchor surfaces here as an exception from BuildMap, for example an
                // access on a null Word or on an empty phrase match, and it means the layout does
                // not match.
                return false;
            }
        }

        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
            {
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");
            }

            // Parse can be called without CanParse. In that case a missing anchor throws from
            // BuildMap here instead of returning false.
            if (context.DocumentMap == null)
            {
                context.DocumentMap = BuildMap(context.PdfDocument);
            }

            // This is set before any table value is read, so every GetDecimalAt call below runs
            // after the separator is set to a comma.
            TypeHelper.SetCentSeparator(",");

            // The header parse runs first because it creates the document object. Items must exist
            // before ParseFollowing, which only attaches serials to items already in
            // document.Items.
            ParsedPdfDocument document = ParseDocument(context);
            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);
            ParseItems(context, document);
            ParseFollowing(context, document);

            return document;
        }

        /// <summary>
        /// Builds the region rectangles from anchor words. PDF Y grows upward, so a smaller
        /// TopLeft.Y means lower on the page. Each rectangle spans from one anchor down to the
        /// next, across to the page width.
        /// </summary>
        private Dictionary<string, PdfRectangle> BuildMap(PdfDocument document)
        {
            // Words are compared as whole tokens, which is why "Invoiceno." and "to:" are listed
            // as single entries.
            string[] searchFor = new string[]
            {
                "Newland","Europe","BV","Sold","to:","Invoiceno.","Invoice","Gross","Net","Itemcode","Description","Subtotal", "Total"
            };

            Dictionary<string, PdfRectangle> fieldRectangles = new Dictionary<string, PdfRectangle>();

            bool isFirstPage = true;
            foreach (Page page in document.GetPages())
            {
                List<Word> words = new List<Word>();
                foreach (var word in page.GetWords())
                {
                    if (searchFor.Contains(word.Text))
                    {
                        words.Add(word);
                    }
                }

                // Only the first page adds rectangles, so each key is added once and
                // Dictionary.Add cannot meet a duplicate. Later pages are still iterated and
                // filtered, but their words are not used.
                if (isFirstPage) 
                {
                    isFirstPage = false;

                    List<Word> companyNamePhrase = MapHelper.FindPhrase(words, "Newland Europe BV", true);
                    List<Word> soldToPhrase = MapHelper.FindPhrase(words, "Sold to:", true);
                    // Seller block: from the top-left of "Newland Europe BV" down to the top of
                    // "Sold to:".
                    fieldRectangles.Add("SellerInfo",
                        new PdfRectangle(companyNamePhrase[0].BoundingBox.TopLeft.X, companyNamePhrase[0].BoundingBox.TopLeft.Y,
                            page.Width, soldToPhrase[0].BoundingBox.TopLeft.Y));

                    // This is null when the anchor is absent. The next BoundingBox access then
                    // throws, and CanParse turns that into a rejection.
                    Word invoiceNo = words.FirstOrDefault(x => x.Text == "Invoiceno.");
                    fieldRectangles.Add("BuyerInfo",
                        new PdfRectangle(0, soldToPhrase[0].BoundingBox.TopLeft.Y,
                            page.Width, invoiceNo.BoundingBox.TopLeft.Y));

                    List<Word> tableHeaderEndPhrase = MapHelper.FindPhrase(words, "Itemcode Description", true);
                    // The end of the invoice info area is the last "Invoice" word, in word order,
                    // that lies below "Invoiceno." and above the item table header.
                    Word tableEnd = words.LastOrDefault(x => x.Text == "Invoice" 
                        && x.BoundingBox.TopLeft.Y < invoiceNo.BoundingBox.BottomLeft.Y 
                        && x.BoundingBox.TopLeft.Y > tableHeaderEndPhrase[0].BoundingBox.BottomRight.Y);
                    fieldRectangles.Add("InvoiceInfo",
                        new PdfRectangle(0, invoiceNo.BoundingBox.TopLeft.Y,
                            page.Width, tableEnd.BoundingBox.TopLeft.Y));

                    // "Subtotal" must lie below the table header. Its top ends the item table, and
                    // the table region starts at the header top, so the header becomes row 0.
                    Word subtotal = words.LastOrDefault(x => x.Text == "Subtotal" && x.BoundingBox.TopLeft.Y < tableHeaderEndPhrase[0].BoundingBox.BottomRight.Y);
                    fieldRectangles.Add("FirstPageTable",
                        new PdfRectangle(0, tableHeaderEndPhrase[0].BoundingBox.TopLeft.Y,
                            page.Width, subtotal.BoundingBox.TopLeft.Y));

                    // Totals start at the left edge of "Subtotal" rather than at 0, and they reach
                    // down to the bottom of the last "Total" below it.
                    Word total = words.LastOrDefault(x => x.Text == "Total" && x.BoundingBox.TopLeft.Y < subtotal.BoundingBox.BottomRight.Y);
                    fieldRectangles.Add("Totals",
                        new PdfRectangle(subtotal.BoundingBox.TopLeft.X, subtotal.BoundingBox.TopLeft.Y,
                            page.Width, total.BoundingBox.BottomRight.Y));
                }
            }

            return fieldRectangles;
        }

        /// <summary>
        /// Reads the invoice header from positional cells of the InvoiceInfo table and the amounts
        /// from the Totals table.
        /// </summary>
        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                ParsedPdfDocument document = new ParsedPdfDocument();
                document.Type = AcceptedType;

                Table invoice = context.ExtractTables("InvoiceInfo")?.FirstOrDefault();
                // An empty info area is reported as a type mismatch rather than an internal error.
                if (invoice == null || invoice.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");
                }

                try
                {
                    // The number is split across cells 2 and 3 and joined with no separator, so
                    // "20" and "1234" give "201234". A failure here leaves DocumentNumber unset
                    // and parsing continues.
                    document.DocumentNumber = invoice.Row(0).GetTextAt(2) + invoice.Row(0).GetTextAt(3);
                }
                catch { }

                // Row 1 holds the issue date and row 2 the due date, both in day-month-year order,
                // for example "05-03-2021".
                document.DocumentDate = invoice.Row(1).GetDateAt(2, "dd-MM-yyyy");
                document.PayUntil = invoice.Row(2).GetDateAt(2, "dd-MM-yyyy");
                document.Currency = invoice.Row(3).GetTextAt(2);

                // Without a Totals table the document is returned with the header fields only.
                Table totals = context.ExtractTables("Totals")?.FirstOrDefault();
                if (totals == null)
                {
                    return document;
                }
                // Positional rows in the totals table: row 1 holds additional expenses, row 2
                // holds the tax percent and the tax amount, and row 3 holds the total with tax.
                // Total is calculated here, not read from the page, for example 121 - 21 = 100.
                document.TotalWTax = totals.Row(3).GetDecimalAt(1, true);
                document.AdditionalExpenses = totals.Row(1).GetDecimalAt(1);
                document.TaxPercent = totals.Row(2).GetDecimalAt(0, true);
                document.TotalTax = totals.Row(2).GetDecimalAt(1);
                document.Total = document.TotalWTax - document.TotalTax;

                return document;
            }
            catch (PdfConvertException)
            {
                // Rethrown unchanged so the specific PdfParseError code reaches the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unparsable date or a short row, is wrapped with
                // InternalUnhandledException.
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds the seller from the SellerInfo table. Row 0 is the name, the rows after it are
        /// address lines, and the contact lines are found by prefix.
        /// </summary>
        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                ParsedCustomer customer = new ParsedCustomer();

                Table issuerInfo = context.ExtractTables("SellerInfo")?.FirstOrDefault();
                if (issuerInfo == null || issuerInfo.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The issuer info area doesnt have sufficient information for this converter");
                }

                customer.Title = issuerInfo.Row(0).GetFirstText();

                customer.Address = "";

                // Address lines are collected until the first contact line, joined by spaces.
                for (int i = 1; i < issuerInfo.Rows.Count; i++)
                {
                    var currRow = issuerInfo.Row(i).GetFirstText();

                    // A row whose first text is null makes StartsWith throw, and that failure is
                    // wrapped below.
                    if (currRow.StartsWith("Tel:") || currRow.StartsWith("E-mail:"))
                    {
                        break;
                    }

                    customer.Address += currRow + " ";
                }
                customer.Address = customer.Address.Trim();

                // Contact rows are searched over all rows, including row 0. The prefix and its
                // trailing space are removed, so "Tel: 123" gives "123". Phone stays null when
                // there is no such row.
                customer.Phone = issuerInfo.Rows.FirstOrDefault(x => x.GetFirstText()?.StartsWith("Tel:") == true)?.GetFirstText()?.Replace("Tel: ", "");
                customer.Email = issuerInfo.Rows.FirstOrDefault(x => x.GetFirstText()?.StartsWith("E-mail:") == true)?.GetFirstText()?.Replace("E-mail: ", "");

                return customer;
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
        /// Builds the buyer from the BuyerInfo table. Row 1 is the name, an optional attention line
        /// follows, then address lines up to the VAT line.
        /// </summary>
        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                
                ParsedCustomer customer = new ParsedCustomer();

                Table buyerInfo = context.ExtractTables("BuyerInfo")?.FirstOrDefault();
                if (buyerInfo == null || buyerInfo.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The isrecipient info area doesnt have sufficient information for this converter");
                }

                // first row is Sold to:
                customer.Title = buyerInfo.Row(1).GetFirstText();
                int index = 2;
                var currRow = buyerInfo.Row(index).GetFirstText();
                // Only row 2 is checked for an attention line. It is kept whole, prefix included,
                // in AdditionalData, and the address starts one row later.
                if (currRow.StartsWith("Attn:"))
                {
                    index++;
                    customer.AdditionalData.Add(currRow);
                }

                customer.Address = "";

                // Address lines run until "VAT no.:" or the end of the table, and they are joined
                // with spaces.
                for (; index < buyerInfo.Rows.Count; index++)
                {
                    currRow = buyerInfo.Row(index).GetFirstText();
                    if (currRow.StartsWith("VAT no.:"))
                    {
                        break;
                    }

                    customer.Address += currRow + " ";
                }
                customer.Address = customer.Address.Trim();

                // After the loop currRow is either the VAT row that caused the break or the last
                // row examined. The check tells the two apart, so VatCode stays unset when no VAT
                // row exists. For example, "VAT no.: NL1" gives "NL1".
                if (currRow.StartsWith("VAT no.:"))
                {
                    customer.VatCode = currRow.Replace("VAT no.:", "").Trim();
                }

                return customer;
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
        /// Turns the first-page item table into document items. A row with an item code starts an
        /// item, and a row without a code continues the previous item's description.
        /// </summary>
        private void ParseItems(PdfConverterContext context, ParsedPdfDocument document)
        {
            Table itemsTable = context.ExtractTables("FirstPageTable")?.FirstOrDefault();
            if (itemsTable == null || itemsTable.RowCount == 0)
            {
                // A missing table is recorded as a note instead of thrown, so Parse still returns
                // the header data.
                document.ParseData.Add("Failed to find any invoice item rows");
                return;
            }


            ParsedDocumentItem current = null;
            // Row 0 is the header row, because FirstPageTable starts at the header's top edge.
            for (int i = 1; i < itemsTable.Rows.Count; i++)
            {
                var row = itemsTable.Row(i);
                string itemCode = row.GetTextAt(0);

                if (!string.IsNullOrEmpty(itemCode))
                {
                    // first line of item
                    if (current != null)
                    {
                        document.Items.Add(current);
                    }

                    current = new ParsedDocumentItem();

                    // current is added only when the next item starts, so Count + 1 gives 1-based
                    // indexes: 1, 2, 3 and so on.
                    current.Index = document.Items.Count() + 1;

                    current.Code = itemCode;

                    current.Title = row.GetTextAt(1);

                    // Fixed columns are used: 2 is quantity, 5 is unit price and 6 is line total.
                    // Columns 3 and 4 are not read.
                    current.Quantity = row.GetDecimalAt(2);

                    current.UnitPrice = row.GetDecimalAt(5);

                    current.Total = row.GetDecimalAt(6);
                }
                else
                {
                    // Continuation rows append their description cell to the title, separated by a
                    // space.
                    current.Title += " " + row.GetTextAt(1);
                }
            }

            // The last item has no following code row to add it, so it is added here.
            if (current != null)
            {
                document.Items.Add(current);
            }
        }

        private List<int> BuildItemsMap(Table itemsTableWHeader)
        {
            if (itemsTableWHeader == null || itemsTableWHeader.RowCount == 0)
            {
                return null;
            }

            var headerContainers = itemsTableWHeader.Row(0).ToList();

            int codeColumnIdx = headerContainers.FindIndex(x => x.GetText()?.StartsWith("Itemcode") == true);
            if (codeColumnIdx < 0)
            {
                return null;
            }

            return new List<int>()
                {
                    codeColumnIdx,
                    headerContainers.FindIndex(x => x.GetText()?.Contains("Description") == true),
                    headerContainers.FindIndex(x => x.GetText()?.Contains("Quantity") == true),
                    headerContainers.FindLastIndex(x => x.GetText()?.Contains("Unit price") == true),
                    headerContainers.FindIndex(x => x.GetText()?.Contains("Amount") == true)
                };
        }

        /// <summary>
        /// Optionally opens the companion PDF, preferring a file path over bytes. It maps the PDF
        /// and then reads serial numbers from it. When neither source is set, nothing happens.
        /// </summary>
        private void ParseFollowing(PdfConverterContext context, ParsedPdfDocument document)
        {
            try
            {
                if (context.FollowingFilePath != null)
                {
                    // The paged map is reset before mapping, so entries from an earlier run are
                    // not reused.
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    using (PdfDocument pdf = PdfDocument.Open(context.FollowingFilePath, new ParsingOptions() { ClipPaths = true }))
                    {

                        BuildFollowingDocumentMap(context, pdf, document);

                        ParseSerials(context, pdf, document);
                    }
                }
                else if (context.FollowingFileBytes != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    using (PdfDocument pdf = PdfDocument.Open(context.FollowingFileBytes, new ParsingOptions() { ClipPaths = true }))
                    {
                        BuildFollowingDocumentMap(context, pdf, document);

                        ParseSerials(context, pdf, document);
                    }
                }
            }
            catch (Exception)
            {
                // Failures are swallowed so the invoice result is still returned. The inner
                // methods record their own note before rethrowing, so one failure leaves two
                // notes.
                document.ParseData.Add("Failed to parse the following document");
            }
        }

        /// <summary>
        /// Adds one FirstPageTable rectangle per page of the companion PDF. Each rectangle runs
        /// from the bottom of the "Itemcode Serial number(s)" header down to a footer line.
        /// </summary>
        private void BuildFollowingDocumentMap(PdfConverterContext context, PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
                foreach (Page page in pdf.GetPages())
                {
                    string[] searchFor = new string[]
                    {
                        "Itemcode","Serial","number(s)","Page", "general", "conditions"
                    };

                    List<Word> words = new List<Word>();
                    foreach (var word in page.GetWords())
                    {
                        if (searchFor.Contains(word.Text))
                        {
                            words.Add(word);
                        }
                    }

                    // A page without this header makes tableStart[0] fail. That aborts the whole
                    // map, and the failure is rethrown after a note.
                    List<Word> tableStart = MapHelper.FindPhrase(words, "Itemcode Serial number(s)", true);

                    // This is the fallback bottom edge when neither footer anchor is found on the
                    // page.
                    double lastTableRowY = 55d;
                    // The preferred footer is the last "Page" word below the header, and its top
                    // edge ends the table.
                    var footer = words.LastOrDefault(x => x.Text == "Page" && x.BoundingBox.TopLeft.Y < tableStart[0].BoundingBox.BottomRight.Y);
                    if (footer != null)
                    {
                        lastTableRowY = footer.BoundingBox.TopLeft.Y;
                    }
                    else
                    {
                        // If there is no page footer, the table is cut 25 units above the top of
                        // the "general conditions" phrase, since Y grows upward.
                        var footerWorkaround = MapHelper.FindPhrase(words, "general conditions", false)?.FirstOrDefault();
                        if (footerWorkaround != null)
                        {
                            // approx.
                            lastTableRowY = footerWorkaround.BoundingBox.TopLeft.Y + 25;
                        }
                    }

                    // The region starts at the header's bottom edge, so the extracted table holds
                    // no header row.
                    context.AddPagedMapEntry(page.Number, "FirstPageTable",
                        new PdfRectangle(0, tableStart[0].BoundingBox.BottomRight.Y, page.Width, lastTableRowY));
                }
            }
            catch (Exception)
            {
                parsed.ParseData.Add("Failed to build the folowing document map");
                throw;
            }
        }

        /// <summary>
        /// Adds serial numbers from the companion PDF to items already parsed from the invoice,
        /// matching them by item code.
        /// </summary>
        private void ParseSerials(PdfConverterContext context, PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
                // current is kept across pages, so rows without a code at the top of a page
                // continue the last item of the page before.
                ParsedDocumentItem current = null;
                foreach (Page page in pdf.GetPages())
                {
                    // The table is extracted from the per-page rectangle that
                    // BuildFollowingDocumentMap stored for this page number.
                    Table documentsTable = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf, null)?.FirstOrDefault();
                    if (documentsTable == null || documentsTable.RowCount == 0)
                    {
                        // One empty page stops the scan. Serials from earlier pages stay, and
                        // later pages are not read.
                        parsed.ParseData.Add("Failed to find any following document rows");
                        return;
                    }

                    // Starts at row 0 because the mapped region excludes the header.
                    for (int i = 0; i < documentsTable.Rows.Count; i++)
                    {
                        var row = documentsTable.Row(i);
                        string itemCode = row.GetTextAt(0);

                        if (!string.IsNullOrEmpty(itemCode))
                        {
                            // A code with no matching invoice item sets current to null. Serials
                            // are then skipped until a known code appears, and when codes repeat,
                            // the first matching item is used.
                            current = parsed.Items.FirstOrDefault(x => x.Code == itemCode);
                        }

                        if (current != null)
                        {
                            // A code row can carry its own first serial, so the serial cell is
                            // read on code rows as well as continuation rows. Repeated serials are
                            // added again.
                            string serial = row.GetTextAt(1);
                            if (!string.IsNullOrEmpty(serial))
                            {
                                current.SerialNumbers.Add(serial);
                            }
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
    }
}

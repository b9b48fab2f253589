/*
 * Reads one invoice layout from a PDF into a ParsedPdfDocument by locating fixed anchor words and
 * cutting named bands of the page around them. BuildMap stores these bands in the context's paged
 * map, and the parse methods later extract tables from the bands by those names, so the map keys
 * written and read must match exactly. CanParse counts the layout as recognised when the map
 * builds without an exception. Parse reuses or builds the map, calls TypeHelper.SetCentSeparator
 * before any number is read, then fills the header, issuer, recipient and items in that order.
 */
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using Tabula;
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Core;

namespace PdfPigDocumentParser.Converters.Evlavia
{
    public class ModusInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Modus;

        public string FollowingFileExt => null;

        /// <summary>
        /// Uses BuildMap as the detector: a missing anchor makes indexing into a phrase result
        /// throw, which becomes false. A successful call leaves the map in the context.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            // With no pages BuildMap's loop does nothing and throws nothing, so this guard is what
            // rejects an empty document here.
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
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, $"No pages found in the PdfDocument", null);
            }
            // A map left in the context by an earlier CanParse call is reused instead of being
            // rebuilt.
            if (context.PagedDocumentMap == null)
            {
                BuildMap(context);
            }

            // Must run before ParseDocument and ParseItems, which both read decimals from cell
            // text.
            TypeHelper.SetCentSeparator(".");

            var document = ParseDocument(context);
            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);

            ParseItems(document, context);
            
            return document;
        }

        /// <summary>
        /// Only words whose whole text equals one of these phrases are kept, so FindPhrase matches
        /// multi-word anchors such as "issued by:" against this filtered list. The first page also
        /// gets the header, issuer and recipient bands, and every page gets item and total bands.
        /// </summary>
        private void BuildMap(PdfConverterContext context)
        {
            var validPhrases = new[] {
                "ate:", "number:", "Vendor", "VAT", "Address", "Nr.", "issued", "Price/unit",
                "Payment", "Pavadinimas", "Net", "Unit", "amount", "Buyer", "Final,", "Net","EUR",
                "issued,", "Invoice", "by:"
            };
            context.PagedDocumentMap = new List<DocumentMapPage>();
            var first = true;
            foreach (var page in context.PdfDocument.GetPages())
            {
                var searchWords = new List<UglyToad.PdfPig.Content.Word>();
                foreach (var word in page.GetWords())
                {
                    if (validPhrases.Contains(word.Text))
                    {
                        searchWords.Add(word);
                    }
                }

                var documentTitle = MapHelper.FindPhrase(searchWords, "ate: Invoice number:");
                if (first)
                {
                    first = false;
                    var vendor = MapHelper.FindPhrase(searchWords, "Vendor");
                    // The band runs from 20 above the title's bottom edge to 23 above the top of
                    // "Vendor". For example, a title bottom at Y=700 and a Vendor top at Y=650
                    // give a band between Y=720 and Y=673 across the full page width.
                    var invoiceInfoRect = new PdfRectangle(0, documentTitle[0].BoundingBox.BottomRight.Y + 20, page.Width, vendor[0].BoundingBox.TopLeft.Y + 23);
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", invoiceInfoRect);
                    var buyer = MapHelper.FindPhrase(searchWords, "Buyer");
                    // Starts at the top of "Vendor" and ends at the top of "Buyer", so the Buyer
                    // line falls into the recipient band, not this one.
                    var issuerRect = new PdfRectangle(0, vendor[0].BoundingBox.TopLeft.Y, page.Width, buyer[0].BoundingBox.TopLeft.Y);
                    context.AddPagedMapEntry(page.Number, "IssuerInfo", issuerRect);
                    var payment = MapHelper.FindPhrase(searchWords, "Payment");
                    var recipientRect = new PdfRectangle(0, buyer[0].BoundingBox.TopLeft.Y + 5, page.Width, payment[0].BoundingBox.TopLeft.Y);
                    context.AddPagedMapEntry(page.Number, "RecipientInfo", recipientRect);
                }
                var paymentHeading = MapHelper.FindPhrase(searchWords, "Payment");
                var amount = MapHelper.FindPhrase(searchWords, "amount");
                // Spans from 35 below the Payment heading's top to 40 above the top of "amount",
                // which is where the item rows sit on each page.
                var itemsRect = new PdfRectangle(0, paymentHeading[0].BoundingBox.TopLeft.Y - 35, page.Width, amount[0].BoundingBox.TopLeft.Y + 40);
                context.AddPagedMapEntry(page.Number, "ItemsTable", itemsRect);
                var invoice = MapHelper.FindPhrase(searchWords, "Invoice");
                // Starts 5 above "amount", so it begins just past where the items band ends and
                // holds the totals row.
                var totalTableRect = new PdfRectangle(0, amount[0].BoundingBox.TopLeft.Y + 5, page.Width, invoice[0].BoundingBox.BottomRight.Y + 10);
                context.AddPagedMapEntry(page.Number, "TotalTable", totalTableRect);
                // Passing false together with the null check lets a page lack this phrase without
                // failing the map.
                var issuedBy = MapHelper.FindPhrase(searchWords, "issued by:", false);
                if (issuedBy != null)
                {
                    var issuedByRect = new PdfRectangle(0, issuedBy[0].BoundingBox.TopLeft.Y + 5, page.Width, issuedBy[0].BoundingBox.BottomRight.Y - 5);
                    // The key keeps its trailing semicolon, and ParseDocument reads the band under
                    // exactly the same string.
                    context.AddPagedMapEntry(page.Number, "IssuedBy;", issuedByRect);
                }
            }
        }

        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var output = new ParsedPdfDocument();
                output.Type = AcceptedType;
                var infoTable = context.ExtractTablesPaged("InvoiceInfo")?.FirstOrDefault();
                if (infoTable == null || infoTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");
                }

                try
                {
                    // Joins the fourth and fifth cells with an underscore, so "AB" and "77" become
                    // "AB_77". A failure here is swallowed and leaves DocumentNumber unset.
                    output.DocumentNumber = infoTable.Row(0)?.GetTextAt(3) + "_" + infoTable.Row(0)?.GetTextAt(4);
                }
                catch { }
                var dateWithPoint = infoTable.Row(0)?.GetTextAt(1);
                // Drops the cell's last character before parsing, so an 11-character cell yields a
                // 10-character string. An empty cell makes Substring throw, and a null cell
                // reaches DateTime.Parse as null. Both end as InternalUnhandledException below.
                dateWithPoint = dateWithPoint?.Substring(0, dateWithPoint.Length - 1);
                output.DocumentDate = DateTime.Parse(dateWithPoint);

                var totalTable = context.ExtractTablesPaged("TotalTable")?.FirstOrDefault();
                if (totalTable == null || totalTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");
                }
                // The total comes from the second cell of the first row, and the with-tax total is
                // the same value.
                output.Total = totalTable.Row(0).GetDecimalAt(1, true);
                output.TotalWTax = output.Total;

                var issuedBy = context.ExtractTablesPaged("IssuedBy;")?.FirstOrDefault();
                if (issuedBy?.RowCount > 0)
                {
                    output.IssuedBy = issuedBy.Row(0).GetTextAt(1);
                }

                return output;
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
        /// Reads column 1 of the first three rows in this order: title, VAT code, address. Any
        /// failure reading them becomes FailedToParseTheIssuer.
        /// </summary>
        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var infoTable = context.ExtractTablesPaged("IssuerInfo")?.FirstOrDefault();
                if (infoTable == null || infoTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The issuer info area doesnt have sufficient information for this converter");
                }

                return new ParsedCustomer
                {
                    Title = infoTable.Row(0).GetTextAt(1),
                    Address = infoTable.Row(2).GetTextAt(1),
                    VatCode = infoTable.Row(1).GetTextAt(1),
                };
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, e.Message, e);
            }
        }

        /// <summary>
        /// Uses the same three-row layout as the issuer block but reports failures as
        /// FailedToParseTheRecipient.
        /// </summary>
        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var infoTable = context.ExtractTablesPaged("RecipientInfo")?.FirstOrDefault();
                if (infoTable == null || infoTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter");
                }

                return new ParsedCustomer
                {
                    Title = infoTable.Row(0).GetTextAt(1),
                    Address = infoTable.Row(2).GetTextAt(1),
                    VatCode = infoTable.Row(1).GetTextAt(1),
                };
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheRecipient, e.Message, e);
            }
        }

        private void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            foreach (var page in context.PdfDocument.GetPages())
            {
                // Each page is read through its own ItemsTable band by page number.
                var itemsTable = context.ExtractTablesPaged("ItemsTable", page.Number)?.FirstOrDefault();
                if (itemsTable == null || itemsTable.RowCount == 0)
                {
                    // Returning here stops all later pages and also skips the serial-count check
                    // at the end. Items from earlier pages stay in the document.
                    document.ParseData.Add("Failed to find any rows in a page");
                    return;
                }

                for (int i = 0; i < itemsTable.Rows.Count; i++)
                {
                    var row = itemsTable.Row(i);
                    var item = new ParsedDocumentItem();
                    // Rows whose cells are all empty are skipped.
                    if (!row.All(x => !x.TextElements.Any()))
                    {
                        // A row with text in both the quantity and unit-price cells starts a new
                        // item. Any other row carries serial numbers for the item read last, which
                        // can be on an earlier page.
                        if (row[3].TextElements.Any() && row[4].TextElements.Any())
                        {
                            // The index cell is truncated to an int. A null decimal makes Value
                            // throw.
                            item.Index = (int)row.GetDecimalAt(0, true).Value;
                            // The second cell holds the code on its first line and the unit on the
                            // next. Tabula separates a cell's lines with '\r' on every platform.
                            var parts = row.GetTextAt(1).Split("\r\n".ToCharArray());
                            item.Code = parts[0];
                            // A code cell with no second line makes this index throw, and
                            // ParseItems does not catch it.
                            item.Unit = parts[1];
                            item.Quantity = row.GetDecimalAt(3);
                            item.UnitPrice = row.GetDecimalAt(4, true);
                            item.Total = row.GetDecimalAt(5, true);
                            document.Items.Add(item);
                        }
                        else
                        {
                            var lastItem = document.Items.LastOrDefault();
                            // A row before the first item has no item to take serials
                            if (lastItem == null)
                            {
                                continue;
                            }
                            var serialsText = row.GetTextAt(1);
                            // Dashed text is read as space-separated "first-last" ranges, and each
                            // part must contain two numbers split by '-'.
                            if (serialsText.Contains("-"))
                            {
                                var parts = serialsText.Split(' ');
                                foreach (var part in parts)
                                {
                                    var serialParts = part.Split('-');
                                    // For example, "100-102 200-201" on an item with quantity 4
                                    // adds 100, 101, 102 and 200, then the cap stops it.
                                    var first = long.Parse(serialParts[0]);
                                    var last = long.Parse(serialParts[1]);
                                    // The range is expanded only while the item's serial count is
                                    // below its quantity, so a wide range cannot add more serials
                                    // than the row's quantity.
                                    for (var n = first; n <= last && lastItem.SerialNumbers.Count < lastItem.Quantity; n++)
                                    {
                                        lastItem.SerialNumbers.Add(n.ToString());
                                    }
                                }
                            }
                            else
                            {
                                // A comma list has its empty entries dropped and its entries
                                // trimmed, so "A1, A2," gives "A1" and "A2". This branch has no
                                // quantity cap, so the final check decides whether the serials are
                                // kept.
                                foreach (var sn in serialsText.Split(',').Where(x => !string.IsNullOrEmpty(x)).ToList())
                                {
                                    lastItem.SerialNumbers.Add(sn.Trim());
                                }
                            }
                        }
                    }
                }
            }

            // An item keeps its serials only when their count equals its quantity. A quantity of 3
            // with 2 serials clears them all.
            foreach (var item in document.Items)
            {
                if (item.Quantity != item.SerialNumbers.Count)
                {
                    item.SerialNumbers.Clear();
                }
            }
        }
    }
}

/*
 * Turns a Finnish-language invoice PDF into a ParsedPdfDocument and can add serial numbers from an
 * accompanying packing-list PDF. BuildMap finds keyword words on each page and stores named
 * rectangles in the context's PagedDocumentMap. The Parse* methods then pull tables out of those
 * rectangles by name. CanParse uses map building as its test, so a page missing an anchor word
 * rejects the document. Parse reads the document, issuer, recipient and items in that order, then
 * replaces the map with one for the following file, so the serial step has to come last.
 */
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Tabula;
using Tabula.Extractors;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Util;

namespace PdfPigDocumentParser.Converters.Evlavia
{
    /// <summary>
    /// Implements IPdfDocumentConverter for the WarnerMusic document type; its only state is on the
    /// PdfConverterContext passed in.
    /// </summary>
    public class WarnerMusicConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.WarnerMusic;
        /// <summary>
        /// Extension expected for the accompanying file that ParseFollowingSerial opens from
        /// FollowingFilePath or FollowingFileBytes.
        /// </summary>
        public string FollowingFileExt => ".pdf";

        public bool CanParse(PdfConverterContext context)
        {
            // An empty document is rejected before any page is read, because BuildMap would
            // register no regions for it.
            if (context.PdfDocument.NumberOfPages == 0)
                return false;

            try
            {
                // The built map stays on the context for Parse to reuse. Any exception raised
                // while building, such as indexing a phrase that was not found, makes this return
                // false instead of failing.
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

            // When CanParse ran first the map already exists; calling Parse directly builds it
            // here.
            if (context.PagedDocumentMap == null)
                BuildMap(context);

            // Set before the parsing steps below, ahead of ParseItems reading its decimal columns.
            TypeHelper.SetCentSeparator(",");
            // ParseDocument creates the result object, and the later steps fill or append to it.
            var document = ParseDocument(context);
            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);
            ParseItems(document, context);
            ParseFollowingSerial(context, document);
            return document;
        }

        #region Parsing
        /// <summary>
        /// MAP BUILDING
        /// </summary>
        /// <param name="context"></param>
        private void BuildMap(PdfConverterContext context)
        {
            // Words are matched one at a time, so every word of a phrase looked up later must be
            // listed here. For example, "ALV-rek./VAT No.:" needs both "ALV-rek./VAT" and "No.:".
            // Repeated entries do no harm because only Contains is used.
            var keywords = new string[] { "Lasku", "Toimitusosoite", "Asiakasnumero", "Nro.:", "Päiväys", "Valuutta", "Eräpäivä:", "Pos.",
                "Asiakasviite / Päiväys", "Määrä", "Yhteensä", "Yhteensä", "Listahinta", "/", "Net", "Value", "Yhteensä", "Maksuehto", "Y-tunnus:",
                "ALV-rek", "VAT", "No", "ALV-rek./VAT No:", "ALV", "rek", "-", "ALV-rek./VAT", "No.", "No.:", "Postiosoite"};

            context.PagedDocumentMap = new List<DocumentMapPage>();
            // Only the first page gets the header regions; every page, including the first, gets
            // an ItemsTable region.
            var mapHeader = true;

            foreach (var page in context.PdfDocument.GetPages())
            {
                var matchedWords = new List<Word>();

                foreach (var word in page.GetWords())
                    if (keywords.Contains(word.Text))
                        matchedWords.Add(word);

                // 1st page bounding boxes
                if (mapHeader)
                {
                    mapHeader = false;

                    var invoiceInfo = MapHelper.FindPhrase(matchedWords, "Lasku Nro.:");
                    var eraPaivaInvoice = MapHelper.FindPhrase(matchedWords, "Eräpäivä:");
                    // Spans from 220 points right of the page centre to the right edge. Vertically
                    // it runs from 20 below the top of "Eräpäivä:" to 20 above the bottom of
                    // "Lasku Nro.:". On a 595-point-wide page the left edge is at 517.5.
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", new PdfRectangle(page.Width / 2 + 220, eraPaivaInvoice[0].BoundingBox.TopLeft.Y - 20, page.Width, invoiceInfo[0].BoundingBox.BottomRight.Y + 20));
                    // The result is discarded here. The extraction runs during mapping, so an
                    // exception in it also makes CanParse return false.
                    context.ExtractTablesPaged("InvoiceInfo", 1);

                    var lasku = MapHelper.FindPhrase(matchedWords, "Lasku");
                    var asiakasnumero = MapHelper.FindPhrase(matchedWords, "Asiakasnumero");
                    // Spans from x=150 to 100 points left of the centre. Vertically it runs from
                    // 60 above the bottom of "Lasku" to 20 below the top of "Asiakasnumero".
                    context.AddPagedMapEntry(page.Number, "RecipientInfo", new PdfRectangle(150, lasku[0].BoundingBox.BottomRight.Y + 60, page.Width / 2 - 100, asiakasnumero[0].BoundingBox.TopLeft.Y - 20));
                    context.ExtractTablesPaged("RecipientInfo", 1);

                    var yTunnus = MapHelper.FindPhrase(matchedWords, "Y-tunnus:");
                    var alvRekVat = MapHelper.FindPhrase(matchedWords, "ALV-rek./VAT No.:");
                    // Spans from one fifth of the page width to the centre, between 20 above the
                    // bottom of "Y-tunnus:" and 20 below the top of the VAT label.
                    context.AddPagedMapEntry(page.Number, "IssuerInfo", new PdfRectangle(page.Width / 5, yTunnus[0].BoundingBox.BottomRight.Y + 20, page.Width / 2, alvRekVat[0].BoundingBox.TopLeft.Y - 20));
                    context.ExtractTablesPaged("IssuerInfo", 1);
                }

                var pos = MapHelper.FindPhrase(matchedWords, "Pos.");
                var postiosoite = MapHelper.FindPhrase(matchedWords, "Postiosoite");
                // Only this phrase is treated as optional: it is null-checked. "Pos." and
                // "Postiosoite" are indexed directly, so a page lacking either throws.
                var maaraYhteensaPhrase = MapHelper.FindPhrase(matchedWords, "Määrä Yhteensä", false);

                // On the page carrying "Määrä Yhteensä", the table spans from 10 below the top of
                // "Pos." to 10 above the top of that phrase. On other pages it ends at the top of
                // "Postiosoite".
                if (maaraYhteensaPhrase != null)
                {
                    context.AddPagedMapEntry(page.Number, "ItemsTable", new PdfRectangle(0, pos[0].BoundingBox.TopLeft.Y - 10, page.Width, maaraYhteensaPhrase[0].BoundingBox.TopLeft.Y + 10));
                }
                else
                    context.AddPagedMapEntry(page.Number, "ItemsTable", new PdfRectangle(0, pos[0].BoundingBox.TopLeft.Y - 10, page.Width, postiosoite[0].BoundingBox.TopLeft.Y));
            }
        }

        /// <summary>
        /// DOCUMENT
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new ParsedPdfDocument();
                document.Type = AcceptedType;

                // Header regions exist only on page 1, so only the first table found there is
                // read.
                var docInfo = context.ExtractTablesPaged("InvoiceInfo", 1)?.FirstOrDefault();
                if (docInfo == null || docInfo.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");

                try
                {
                    // The number is the first cell of row 0 with its label removed; leading spaces
                    // are kept. If that leaves nothing, as when the label sits alone in the first
                    // cell, the second cell is used. Any failure is ignored, so the number can
                    // stay null.
                    document.DocumentNumber = docInfo.Row(0)?.GetFirstText()?.Replace("Lasku Nro.:", "");
                    if (string.IsNullOrEmpty(document.DocumentNumber) && docInfo.Rows[0].Count > 1)
                        document.DocumentNumber = docInfo.Row(0)?.GetTextAt(1)?.Replace("Lasku Nro.:", "");
                }
                catch { }

                // Row 1 holds the date. The label is removed together with a carriage return,
                // which handles label and value sharing one cell on two lines. The rest must match
                // dd.MM.yyyy.
                var docDate = docInfo.Row(1)?.GetFirstText()?.Replace("Päiväys\r", "");
                document.DocumentDate = docDate.AsDate("dd.MM.yyyy");
                // The due date is not read from the page; it is 45 days after the document date.
                // Without a parsed date, PayUntil stays unset.
                if (document.DocumentDate.HasValue)
                    document.PayUntil = document.DocumentDate.Value.AddDays(45);

                return document;
            }
            catch (PdfConvertException) { throw; }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        /// <summary>
        /// ISSUER
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var issuerInfo = context.ExtractTablesPaged("IssuerInfo", 1)?.FirstOrDefault();
                if (issuerInfo == null || issuerInfo.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The issuer info area doesnt have sufficient information for this converter");

                // Row 0 gives the business ID and row 1 the VAT number, each with its label
                // removed. Removal needs the exact label including its trailing space. A missing
                // row 1 throws and is reported as FailedToParseTheIssuer.
                return new ParsedCustomer
                {
                    Code = issuerInfo.Row(0).GetFirstText()?.Replace("Y-tunnus: ", ""),
                    VatCode = issuerInfo.Row(1).GetFirstText()?.Replace("ALV-rek./VAT No.: ", "")
                };
            }
            catch (PdfConvertException) { throw; }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, ex.Message, ex);
            }
        }

        /// <summary>
        /// RECIPIENT
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                // Read from page 1 only. Row 0 is not used, and the VAT code comes from the second
                // cell of row 6.
                var recipientInfo = context.ExtractTablesPaged("RecipientInfo", 1)?.FirstOrDefault();
                if (recipientInfo == null || recipientInfo.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter");

                // These fixed row positions depend on the recipient block layout. A failure is
                // reported as FailedToParseTheRecipient.
                return new ParsedCustomer
                {
                    Title = recipientInfo.Row(1).GetFirstText(),
                    VatCode = recipientInfo.Row(6).GetTextAt(1),
                    Address = recipientInfo.Row(2).GetFirstText()
                };
            }
            catch (PdfConvertException) { throw; }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheRecipient, ex.Message, ex);
            }
        }

        /// <summary>
        /// ITEMS
        /// </summary>
        /// <param name="document"></param>
        /// <param name="context"></param>
        private void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            // Every invoice page is visited, since BuildMap registers an ItemsTable region for
            // each one.
            foreach (var page in context.PdfDocument.GetPages())
            {
                var itemsPageTable = context.ExtractTablesPaged("ItemsTable", page.Number)?.FirstOrDefault();

                if (itemsPageTable == null || itemsPageTable.RowCount == 0)
                {
                    // A page without rows is not fatal: it is noted in ParseData and the next page
                    // is read.
                    document.ParseData.Add($"Failed to find any rows in a page {page.Number}");
                }
                else
                {
                    for (int ri = 0; ri < itemsPageTable.Rows.Count; ri++)
                    {
                        var row = itemsPageTable.Row(ri);
                        var item = new ParsedDocumentItem();
                        // Column positions are fixed: 0 position, 2 code, 3 title, 8 quantity, 11
                        // unit price.
                        item.Code = row.GetTextAt(2);
                        // An empty code ends reading for this page rather than skipping the row,
                        // so rows after the last item, such as totals, are not read.
                        if (string.IsNullOrEmpty(item.Code)) break;
                        item.Title = row.GetTextAt(3);
                        item.Quantity = row.GetDecimalAt(8);
                        item.UnitPrice = row.GetDecimalAt(11);
                        // A row that has a code but neither a quantity nor a price also ends this
                        // page's rows.
                        if (!item.Quantity.HasValue && !item.UnitPrice.HasValue)
                            break;

                        // Value throws when column 0 holds no number. ParseItems has no catch, so
                        // the exception leaves Parse. The cast keeps only the integer part, so 3,0
                        // becomes 3.
                        item.Index = (int)row.GetDecimalAt(0).Value;
                        document.Items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// SERIALS
        /// </summary>
        /// <param name="context"></param>
        /// <param name="document"></param>
        private void ParseFollowingSerial(PdfConverterContext context, ParsedPdfDocument document)
        {
            try
            {
                // A file path takes priority over bytes; with neither, no serials are read.
                // Clearing the map drops the invoice regions, which is why Parse calls this step
                // last.
                if (context.FollowingFilePath != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    // ClipPaths is enabled when opening the packing list; the using block disposes
                    // the PDF once both mapping and serial reading are done.
                    using (PdfDocument pdf = PdfDocument.Open(context.FollowingFilePath, new ParsingOptions() { ClipPaths = true }))
                    {
                        BuildFollowingSerialDocumentMap(context, pdf, document);
                        ParseSerials(context, pdf, document);
                    }
                }
                else if (context.FollowingFileBytes != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    using (PdfDocument pdf = PdfDocument.Open(context.FollowingFileBytes, new ParsingOptions() { ClipPaths = true }))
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
        /// MAP
        /// </summary>
        /// <param name="context"></param>
        /// <param name="pdf"></param>
        private void BuildFollowingSerialDocumentMap(PdfConverterContext context, PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
                foreach (var page in pdf.GetPages())
                {
                    // Despite its name, FirstPageTable is registered for every page of the packing
                    // list.
                    var keywords = new string[] { "Packing", "List", "Exporter:", "No:", "PALLET", "TOTAL" };
                    var matchedWords = new List<Word>();

                    foreach (var word in page.GetWords())
                        if (keywords.Contains(word.Text))
                            matchedWords.Add(word);

                    var palletNo = MapHelper.FindPhrase(matchedWords, "PALLET No:");
                    var total = MapHelper.FindPhrase(matchedWords, "TOTAL");

                    // The table spans the full width, from the bottom of "PALLET No:" to the
                    // bottom of "TOTAL". A page missing either phrase throws on the [0] index.
                    context.AddPagedMapEntry(page.Number, "FirstPageTable", new PdfRectangle(0, palletNo[0].BoundingBox.BottomRight.Y, page.Width, total[0].BoundingBox.BottomRight.Y));
                    // When tables are extracted from the packing-list PDF, that
                    // document has to be passed. Otherwise the invoice PDF on the context would be
                    // read instead.
                    context.ExtractTablesPaged("FirstPageTable", page.Number, pdf);
                }
            }
            catch (Exception)
            {
                parsed.ParseData.Add("Failed to build the folowing document map");
                // The note is added and the exception rethrown, so ParseFollowingSerial skips
                // ParseSerials and records its own message.
                throw;
            }
        }

        /// <summary>
        /// SERIALS
        /// </summary>
        /// <param name="context"></param>
        /// <param name="pdf"></param>
        /// <param name="parsed"></param>
        private void ParseSerials(PdfConverterContext context, PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
                // The buffer is kept across pages, so an entry that runs across a page break keeps
                // the part from the earlier page.
                var buffer = "";
                foreach (var page in pdf.GetPages())
                {
                    // The pdf argument keeps extraction on the packing list, matching the map
                    // built for it.
                    var firstPageTable = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf)?.FirstOrDefault();

                    if (firstPageTable == null || firstPageTable.RowCount == 0)
                    {
                        parsed.ParseData.Add("Failed to find any following document rows");
                        // One page without rows stops all remaining pages, but serials from
                        // earlier pages are kept.
                        return;
                    }

                    for (int ri = 0; ri < firstPageTable.Rows.Count; ri++)
                    {
                        var row = firstPageTable.Row(ri);

                        var label = row.GetTextAt(0);
                        var countValue = row.GetTextAt(1);
                        var textValue = row.GetTextAt(2);

                        // A continuation row has only the third column filled, and its text is
                        // appended until a row with a count closes the entry.
                        if (string.IsNullOrEmpty(label) && string.IsNullOrEmpty(countValue) && !string.IsNullOrEmpty(textValue))
                            buffer += textValue;

                        // A filled second column closes an entry. Its text is split at "SN:", and
                        // the character just before "SN:" is dropped. For example, "Item X (SN:
                        // A1, B2)" gives the item "Item X" with the serials "A1" and "B2". An
                        // entry without "SN:" has no serials and is skipped.
                        if (!string.IsNullOrEmpty(countValue))
                        {
                            buffer += textValue;
                            var snIndex = buffer.IndexOf("SN:");
                            // An entry without "SN:" is discarded, and the buffer is reset so its
                            // text does not leak into the next entry.
                            if (snIndex < 0) { buffer = ""; continue; }
                            // Math.Max covers "SN:" at position 0, giving an empty item name
                            // instead of a negative length. Double spaces are collapsed in one
                            // pass only.
                            var item = buffer.Substring(0, Math.Max(snIndex - 1, 0))?.Replace("  ", " ")?.Trim();
                            // Removing every space and ")" before splitting means "SN: A1, B2,)"
                            // becomes "A1,B2,", which splits into "A1", "B2" and an empty string.
                            var serials = buffer.Substring(snIndex + 3).Replace(")", "").Replace(" ", "").Split(',');
                            foreach (var serial in serials)
                                parsed.UnknownSerials.Add(new KeyValuePair<string, string>(item, serial));

                            buffer = "";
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
        #endregion
    }
}

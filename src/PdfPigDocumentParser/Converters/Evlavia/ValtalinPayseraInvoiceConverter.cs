/*
 * Turns a single invoice layout into a ParsedPdfDocument by locating fixed label words on each
 * page, recording rectangular areas around them in the context's paged map, and then reading
 * tables out of those areas. BuildMap must run before any extraction: CanParse runs it as a trial,
 * and Parse runs it again only when no map is stored yet. Parse first fills document-level fields,
 * then the issuer and recipient, then appends item rows page by page. Failures to match a missing
 * label or an empty area surface as PdfConvertException, and other exceptions are wrapped into one
 * so callers see a single error type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using Tabula.Extractors;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace PdfPigDocumentParser.Converters.Evlavia
{
    public class ValtalinPayseraInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.ValtalinSaleDocument;
        public string FollowingFileExt => ".pdf";

        /// <summary>
        /// A document qualifies only if it has pages, carries no DocumentSourceData, and every
        /// label BuildMap looks for can be found; any exception while mapping turns into false
        /// instead of propagating. As a side effect a successful call leaves the map stored in the
        /// context, which Parse then reuses.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0 || context.DocumentSourceData != null)
                return false;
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
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, $"No pages found in the PdfDocument");

            // Reuses the map left by CanParse when present, so labels are located once per
            // document in the usual CanParse-then-Parse order.
            if(context.PagedDocumentMap == null)
                BuildMap(context);
            
            // Set before ParseDocument and ParseItems, which read totals, tax and item amounts as
            // decimals through TypeHelper and the table row helpers.
            TypeHelper.SetCentSeparator(".");
            var parsedDocument = ParseDocument(context);

            parsedDocument.Issuer = ParseIssuer(context);
            parsedDocument.Recipient = ParseRecipient(context);

            ParseItems(parsedDocument, context);

            return parsedDocument;
        }

        private void BuildMap(PdfConverterContext context)
        {
            // Only words whose text exactly equals one of these entries are kept, so FindPhrase
            // below searches a small list of label words rather than the whole page; repeated
            // entries do no harm because the list is only used through Contains.
            var keywords = new[] { "UAB", "VALTALIN", "Adresas: ", "Dok.", "Nr:", "PVM", "mokėtojo", "faktūra", "kodas", "Telefonas,", "faksas:", "Įmonės", "Sąskaitą", "išrašė:", "kodas:", "Data:", "Mokėti", "iki:", "Bankas:", "Banko", "sąskaitos", "Nr:", "Komentaras:", "Pristatymo", "adresas:", "Kasos", "aparato", "Nr.", "Pirkėjas", "Įmonės","kodas:", "Kvito", "Pavadinimas", "Suma", "su", "nuol.", "Mokėjimo", "suma:", "Suma", "žodžiais:", "be", "PVM:", "sąskaita", "Serija", "0RNơMLPR\u0003VXPD\u001D", "0RNơWL\u0003LNL\u001D", "6ąVNDLWą\u0003LãUDãơ\u001D\u0003\u0003", "0RNơMLPR\u0003VXPD"};

            context.PagedDocumentMap = new List<DocumentMapPage>();
            var isFirstPage = true;

            foreach (var page in context.PdfDocument.GetPages())
            {
                var words = new List<Word>();
                
                page.GetWords(NearestNeighbourWordExtractor.Instance);
                var currentText = page.Text;
                // Comparison is on whole extracted words, so a label split or merged differently
                // by the word extractor will not be found and the later index access fails.
                foreach (var word in page.GetWords())
                {
                    if (keywords.Contains(word.Text))
                    {
                        words.Add(word);
                    }
                }

                // Document number, issuer and recipient areas are mapped on the first page only;
                // the areas after this block are mapped on every page, so each page must contain
                // their labels or BuildMap throws.
                if (isFirstPage)
                {
                    isFirstPage = false;

                    #region Invoice information
                    var dokCodes = MapHelper.FindPhrase(words, "Dok. Nr:");
                    context.AddPagedMapEntry(
                        page.Number, 
                        "InvoiceInfo", 
                        new PdfRectangle(dokCodes[0].BoundingBox.TopLeft.X, dokCodes[0].BoundingBox.TopLeft.Y, page.Width, dokCodes[0].BoundingBox.TopLeft.Y - 20));

                    var tablesInfo = context.ExtractTablesPaged("InvoiceInfo");
                    tablesInfo?.FirstOrDefault();
                    #endregion

                    #region Issuer information
                    var issuerDate = MapHelper.FindPhrase(words, "Data:");
                    var issuerBank = MapHelper.FindPhrase(words, "Banko kodas:");
                    context.AddPagedMapEntry(
                        page.Number,
                        "IssuerInfo",
                        new PdfRectangle(0, issuerDate[0].BoundingBox.TopLeft.Y + 20, issuerDate[0].BoundingBox.TopLeft.X - 50, issuerBank[0].BoundingBox.TopLeft.Y));

                    var tablesIssuerInfo = context.ExtractTablesPaged("IssuerInfo");
                    tablesIssuerInfo?.FirstOrDefault();
                    #endregion

                    #region Recipient information
                    var recipientReceipt = MapHelper.FindPhrase(words, "Kvito Nr.");
                    context.AddPagedMapEntry(
                        page.Number, 
                        "RecipientInfo", 
                        new PdfRectangle(0, recipientReceipt[0].BoundingBox.TopLeft.Y + 70, page.Width / 2, recipientReceipt[0].BoundingBox.TopLeft.Y));

                    var tablesRecipientInfo = context.ExtractTablesPaged("RecipientInfo");
                    tablesRecipientInfo?.FirstOrDefault();
                    #endregion
                }

                #region Totals table
                var itemsTotalWithoutVat = MapHelper.FindPhrase(words, "Suma be PVM:");
                var itemsTotal = MapHelper.FindPhrase(words, "0RNơMLPR\u0003VXPD\u001D");
                context.AddPagedMapEntry(
                    page.Number, 
                    "TotalTable", 
                    new PdfRectangle(itemsTotalWithoutVat[0].BoundingBox.TopLeft.X, itemsTotalWithoutVat[0].BoundingBox.TopLeft.Y, page.Width, itemsTotal[0].BoundingBox.TopLeft.Y - 20));

                var tablesTotal = context.ExtractTablesPaged("TotalTable");
                tablesTotal?.FirstOrDefault();
                #endregion

                #region Items table
                var itemsKvito = MapHelper.FindPhrase(words, "Kvito Nr.");
                var itemsVmoka = MapHelper.FindPhrase(words, "0RNơMLPR\u0003VXPD\u001D");

                context.AddPagedMapEntry(
                    page.Number, 
                    "ItemsTable", 
                    new PdfRectangle(0, itemsKvito[0].BoundingBox.TopLeft.Y - 50, page.Width, itemsVmoka[0].BoundingBox.TopLeft.Y + 30));
                
                var tablesItems = context.ExtractTablesPaged("ItemsTable");
                tablesItems?.FirstOrDefault();
                #endregion

                #region Last pages parts

                #region Payment until section
                var payUntilSection = MapHelper.FindPhrase(words, "0RNơWL\u0003LNL\u001D");
                context.AddPagedMapEntry(
                    page.Number, 
                    "PayUntil", 
                    new PdfRectangle(payUntilSection[0].BoundingBox.TopLeft.X, payUntilSection[0].BoundingBox.TopLeft.Y, page.Width, payUntilSection[0].BoundingBox.TopLeft.Y - 10));

                var tablesPayUntil = context.ExtractTablesPaged("PayUntil");
                tablesPayUntil?.FirstOrDefault();
                #endregion

                #region Issued by section
                var issuedBySection = MapHelper.FindPhrase(words, "6ąVNDLWą\u0003LãUDãơ\u001D\u0003\u0003");
                context.AddPagedMapEntry(
                    page.Number,
                    "IssuedBy;",
                    new PdfRectangle(issuedBySection[0].BoundingBox.TopLeft.X, issuedBySection[0].BoundingBox.TopLeft.Y, page.Width / 2, issuedBySection[0].BoundingBox.TopLeft.Y - 10));

                var tablesIssuedBy = context.ExtractTablesPaged("IssuedBy;");
                tablesIssuedBy?.FirstOrDefault();
                #endregion

                #endregion
            }
        }

        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new ParsedPdfDocument
                {
                    Type = AcceptedType
                };

                var tables = context.ExtractTablesPaged("InvoiceInfo");
                var table = tables?.FirstOrDefault();
                
                if (table == null || table.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The document info area doesnt have sufficient information for this converter");

                try
                {
                    // A failure here only leaves DocumentNumber unset, while a missing date or
                    // totals still abort the parse below.
                    document.DocumentNumber = table.Row(0)?.GetFirstText()?.Replace("Dok. Nr: ", "");
                }
                catch { }

                // Row 1 of the info area holds the date after its label; TypeHelper.AsDate reads
                // it with the exact yyyy-MM-dd pattern.
                var dateString = table.Row(1)?.GetFirstText()?.Replace("Data:", "");
                document.DocumentDate = TypeHelper.AsDate(dateString, "yyyy-MM-dd");
                
                #region Pay untill and total
                var tablesPayUntil = context.ExtractTablesPaged("PayUntil");
                var tablePayUntil = tablesPayUntil?.FirstOrDefault();
                
                // Some pdfs might not contain the payment date
                if (tablePayUntil?.RowCount > 0)
                {
                    // Column 0 holds the label and column 1 the date; an empty cell leaves
                    // PayUntil unset.
                    var payUntilString = tablePayUntil.Row(0).GetTextAt(1);
                    if (!string.IsNullOrEmpty(payUntilString))
                    {
                        document.PayUntil = TypeHelper.AsDate(payUntilString, "yyyy-MM-dd");
                    }
                }

                var tablesTotal = context.ExtractTablesPaged("TotalTable");
                var tableTotal = tablesTotal?.FirstOrDefault();
                if (tableTotal == null || tableTotal.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The document info area doesnt have sufficient information for this converter");

                // Rows are read by fixed position: row 0 holds the total without tax, row 1 the
                // tax label and row 2 the total with tax, each value in column 1.
                document.Total = tableTotal.Row(0).GetDecimalAt(1);
                // The tax percentage is taken from the label text itself, for example "PVM 21%:"
                // becomes "21" and then 21.
                var tax = tableTotal.Row(1).GetFirstText()?.Replace("PVM ", "")?.Replace("%:", "");
                document.TaxPercent = TypeHelper.AsDecimal(tax);
                document.TotalWTax = tableTotal.Row(2).GetDecimalAt(1);
                #endregion

                #region Issued by
                var tablesIssuedBy = context.ExtractTablesPaged("IssuedBy;");
                var tableIssuedBy = tablesIssuedBy?.FirstOrDefault();
                if (tableIssuedBy?.RowCount > 0)
                {
                    // The area is one line high: row 0, column 1 holds the name after the label.
                    document.IssuedBy = tableIssuedBy.Row(0).GetTextAt(1);
                }
                #endregion

                return document;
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
        /// Reads the issuer by fixed row positions: row 0 is the name, row 3 the company code and
        /// row 4 the VAT code; rows 1 and 2 are not read.
        /// </summary>
        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var tables = context.ExtractTablesPaged("IssuerInfo");
                var table = tables?.FirstOrDefault();
                
                if (table == null || table.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The issuer info area doesnt have sufficient information for this converter");

                return new ParsedCustomer
                {
                    Title = table.Row(0).GetFirstText(),
                    Code = table.Row(3).GetFirstText()?.Replace("ƲPRQơV NRGDV", "")?.Trim(),
                    VatCode = table.Row(4).GetFirstText()?.Replace("390 PRNơWRMR NRGDV", "")?.Trim()
                };
            }
            catch (PdfConvertException) { throw; }
            catch (Exception ex)
            {
                // Non-conversion exceptions, such as a missing row, are reported under the issuer
                // error code instead of a generic internal error.
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, ex.Message, ex);
            }
        }

        /// <summary>
        /// Same fixed-row approach as the issuer: rows 0 to 3 give name, company code, VAT code and
        /// address, each with its leading label removed.
        /// </summary>
        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var tables = context.ExtractTablesPaged("RecipientInfo");
                var table = tables?.FirstOrDefault();
                if (table == null || table.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The recipient info area doesnt have sufficient information for this converter");

                return new ParsedCustomer
                {
                    Title = table.Row(0).GetFirstText()?.Replace("3LUNơMDV", "")?.Trim(),
                    Code = table.Row(1).GetFirstText()?.Replace("ƲPRQơV NRGDV", "")?.Trim(),
                    VatCode = table.Row(2).GetFirstText()?.Replace("ƲPRQơV 390 NRGDV", "")?.Trim(),
                    Address = table.Row(3).GetFirstText()?.Replace("Adresas:", "")?.Trim()
                };
            }
            catch (PdfConvertException) { throw; }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheRecipient, ex.Message, ex);
            }
        }

        /// <summary>
        /// Items from every page are appended to the same document.Items list, so a multi-page
        /// invoice yields one continuous list in page order.
        /// </summary>
        private void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            // Tabula's spreadsheet algorithm builds cells from ruling lines, which suits a
            // bordered item grid; one instance is reused for all pages.
            var algorithm = new SpreadsheetExtractionAlgorithm();
            var pages = context.PdfDocument.GetPages().ToList();
            
            foreach (var page in pages)
            {
                // Extracts only this page's ItemsTable area, as mapped for that page number.
                var tables = context.ExtractTablesPaged("ItemsTable", page.Number, null, algorithm);
                var table = tables?.FirstOrDefault();
                // There is no card items in this part of area
                if (table == null || table.RowCount == 0)
                {
                    // A page with no table is recorded in ParseData and skipped instead of failing
                    // the whole parse.
                    document.ParseData.Add("Failed to find any rows in a page");
                    continue;
                }

                for (var i = 0; i < table.Rows.Count; i++)
                {
                    var row = table.Row(i);
                    var count = document.Items.Count();
                    // Rows without an index are not items
                    if (string.IsNullOrEmpty(row.GetTextAt(0)))
                    {
                        // No new row found
                        continue;
                    }
                    else
                    {
                        var item = new ParsedDocumentItem();

                        // Column layout is fixed: 0 index, 1 title, 2 code, 3 unit, 4 quantity, 5
                        // unit price and 8 line total; columns 6 and 7 are not read. The cast
                        // truncates, so 3.0 becomes 3.
                        item.Index = (int)row.GetDecimalAt(0, false);
                        item.Title = row.GetTextAt(1);
                        item.Code = row.GetTextAt(2);
                        item.Unit = row.GetTextAt(3);
                        item.Quantity = row.GetDecimalAt(4, false);
                        item.UnitPrice = row.GetDecimalAt(5, false);
                        item.Total = row.GetDecimalAt(8, false);

                        document.Items.Add(item);
                    }
                }
            }
        }
    }
}

/*
 * Converts one kind of PDF invoice into a ParsedPdfDocument by cutting the first page into named
 * rectangles and reading a table from each. BuildMap finds anchor words and stores the rectangles
 * under fixed keys such as "InvoiceInfo" and "FirstPageTable". CanParse and Parse both put that
 * map on the shared context, so a successful CanParse spares Parse from building it again.
 * ParseDocument fills the header fields, issuer, recipient and totals from fixed rows and columns.
 * ParseDocumentItems then walks the item table, where one item can span several rows, using column
 * positions found by BuildItemsMap.
 */
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Core;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System;
using System.Text.RegularExpressions;

namespace PdfPigDocumentParser.Converters.Ralvibex {
    public class RalvibexInvoiceConverter : IPdfDocumentConverter {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.RalvibexInvoice;
        public string FollowingFileExt => null;

        /// <summary>
        /// Building the map is the whole test: any exception while locating the anchor phrases
        /// makes the document unparseable, and on success the map is kept on the context for Parse
        /// to reuse.
        /// </summary>
        public bool CanParse(PdfConverterContext context) {
            if (context.PdfDocument.NumberOfPages == 0)
                return false;

            try {
                context.DocumentMap = BuildMap(context.PdfDocument);

                return true;
            } catch (Exception) {
                return false;
            }

        }

        public ParsedPdfDocument Parse(PdfConverterContext context) {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");

            // The map is rebuilt only when CanParse was skipped or did not store one.
            if (context.DocumentMap == null)
                context.DocumentMap = this.BuildMap(context.PdfDocument);

            // The cent separator is set on a shared helper before any decimal is read, so every
            // later AsDecimal and GetDecimalAt call in this converter reads "." as the decimal
            // point.
            TypeHelper.SetCentSeparator(".");

            ParsedPdfDocument document = this.ParseDocument(context);

            this.ParseDocumentItems(document, context);

            return document;
        }


        /// <summary>
        /// Returns rectangles spanning the full page width, bounded top and bottom by the Y
        /// coordinates of anchor words. PDF Y grows upward, so page.Height is the top edge and each
        /// area runs down to the next anchor.
        /// </summary>
        private Dictionary<string, PdfRectangle> BuildMap(PdfDocument document) {
            // Words are compared whole, so multi-word anchors are listed here word by word and
            // joined again by FindPhrase.
            var phrases = new[] { "PVM", "Sąskaita-faktūra", "Užsakymo", "Nr:.", "Prekės/paslaugos", "pavadinimas", "Papildomos", "išlaidos", "Sumos", "šaltinis", "Apmokėti", "iki", "Mokėtina", "suma" };

            var areaMap = new Dictionary<string, PdfRectangle>();

            bool isFirstPage = true;
            // Every page is enumerated, but only the first adds areas; the flag makes later pages
            // contribute nothing.
            foreach (var page in document.GetPages()) {
                var words = new List<Word>();

                foreach (var word in page.GetWords())
                    if (phrases.Contains(word.Text))
                        words.Add(word);


                if (isFirstPage) {
                    isFirstPage = false;

                    var header = words.FindPhrase("PVM Sąskaita-faktūra", true);
                    var info = words.FindPhrase("Užsakymo Nr:.", true); // takes alll info like invoice number, from where invoice, etc.
                    // The invoice info area runs from the very top of the page down to the top of
                    // the first word of "Užsakymo Nr:.".
                    areaMap.Add("InvoiceInfo", new PdfRectangle(0, page.Height, page.Width, info[0].BoundingBox.TopLeft.Y));

                    var orderHeader = words.FindPhrase("Prekės/paslaugos pavadinimas", true);
                    areaMap.Add("OrderInfo", new PdfRectangle(0, info[0].BoundingBox.TopLeft.Y, page.Width, orderHeader[0].BoundingBox.TopLeft.Y));

                    // Phrases searched with false are optional and null-checked below; the ones
                    // searched with true are indexed directly.
                    var additionalExpenses = words.FindPhrase("Papildomos išlaidos", false);
                    var paymentsSource = words.FindPhrase("Sumos šaltinis", true);

                    // Without an additional expenses block, the item table ends at "Sumos
                    // šaltinis" instead.
                    var firstPageTableEnd = additionalExpenses ?? paymentsSource;
                    areaMap.Add("FirstPageTable", new PdfRectangle(0, orderHeader[0].BoundingBox.TopLeft.Y, page.Width, firstPageTableEnd[0].BoundingBox.TopLeft.Y));

                    if (additionalExpenses != null)
                        areaMap.Add("AdditionalExpenses", new PdfRectangle(0, additionalExpenses[0].BoundingBox.TopLeft.Y, page.Width, paymentsSource[0].BoundingBox.TopLeft.Y));

                    var payments = words.FindPhrase("Mokėtina suma", true);
                    // This area starts at the bottom of the "Sumos" word, so the label line itself
                    // is left out.
                    areaMap.Add("PaymentsTable", new PdfRectangle(0, paymentsSource[0].BoundingBox.BottomLeft.Y, page.Width, payments[0].BoundingBox.TopLeft.Y));

                    var payUntil = words.FindPhrase("Apmokėti iki", false);
                    if (payUntil != null)
                        areaMap.Add("PayUntil", new PdfRectangle(0, payUntil[0].BoundingBox.TopLeft.Y, page.Width, payUntil[0].BoundingBox.BottomRight.Y));
                }
            }

            return areaMap;
        }

        private ParsedPdfDocument ParseDocument(PdfConverterContext context) {
            try {
                var document = new ParsedPdfDocument();
                document.Type = ParsedPdfDocumentType.RalvibexInvoice;

                // Missing invoice info or order info areas are treated as a document of another
                // type, while a missing expenses area is only noted in ParseData.
                var invoiceInfoTable = context.ExtractTables("InvoiceInfo", 1)?.FirstOrDefault();
                if (invoiceInfoTable == null || invoiceInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");

                // A failure reading the number is swallowed, leaving DocumentNumber unset instead
                // of aborting the parse.
                try {
                    document.DocumentNumber = invoiceInfoTable.Row(1)?.GetFirstText();
                } catch { }

                document.Issuer = this.ParseIssuer(invoiceInfoTable);
                document.Recipient = this.ParseRecipient(invoiceInfoTable);

                var orderInfoTable = context.ExtractTables("OrderInfo", 1)?.FirstOrDefault();
                if (orderInfoTable == null || orderInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document order info area doesnt have sufficient information for this converter");

                // The order date is read from column 4 of the first row in "yyyy.MM.dd" form, for
                // example 2023.05.17.
                document.DocumentDate = orderInfoTable.Row(0)?.GetDateAt(4, "yyyy.MM.dd");

                var expensesTable = context.ExtractTables("AdditionalExpenses", 1)?.FirstOrDefault();
                // Row 0 of this table is a label row; row 1 holds the tax percent in column 1 and
                // the amount in column 2.
                if (expensesTable == null || expensesTable.RowCount < 2)
                    document.ParseData.Add("Expenses table did not have enough rows");
                else {
                    document.AdditionalExpensesTaxPercent = expensesTable.Row(1)?.GetDecimalAt(1, true);
                    document.AdditionalExpenses = expensesTable.Row(1)?.GetDecimalAt(2, false);
                }

                var paymentsTable = context.ExtractTables("PaymentsTable", 1)?.FirstOrDefault();
                if (paymentsTable == null || paymentsTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document payments table area doesnt have sufficient information for this converter");

                // Totals come from the fourth row, columns 6, 7 and 8 as net, tax and total with
                // tax; if that row is absent they stay unset.
                var row = paymentsTable.Row(3);

                if (row != null) {
                    document.Total = row.GetDecimalAt(6, false);
                    document.TotalTax = row.GetDecimalAt(7, false);
                    document.TotalWTax = row.GetDecimalAt(8, false);
                }

                var payTable = context.ExtractTables("PayUntil", 1)?.FirstOrDefault();
                // The pay-until area is optional, so a missing table leaves PayUntil null.
                document.PayUntil = payTable?.Row(0)?.GetDateAt(8, "yyyy.MM.dd");

                return document;
            } catch (PdfConvertException) {
                throw;
            } catch (Exception ex) {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        /// <summary>
        /// Each field is taken from the first row whose column 0 begins with its label, by regex
        /// group 1 on that cell. For "Kodas: 123456, ..." the code pattern yields "123456"; it
        /// matches only when the digits are directly followed by a comma.
        /// </summary>
        private ParsedCustomer ParseIssuer(Tabula.Table invoiceInfoTable) {
            try {
                var issuer = new ParsedCustomer();

                issuer.Title = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Pardavėjas") == true)?.GetTextAt(0, @"(?:Pardavėjas.*?:\s?)(.+)", 1);
                issuer.Code = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Kodas") == true)?.GetTextAt(0, @"(?:Kodas.*?:\s?)(\d+)(?=,)", 1);
                // The VAT code row is found with Contains rather than StartsWith, so the label may
                // appear after other text in the cell.
                issuer.VatCode = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.Contains("PVM mok.kodas") == true)?.GetTextAt(0, @"(?:PVM mok\.kodas.*?:\s?)(.+)", 1);
                issuer.Address = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Adresas") == true)?.GetTextAt(0, @"(?:Adresas.*?:\s?)(.+)", 1);
                issuer.Phone = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Telefonas") == true)?.GetTextAt(0, @"(?:Telefonas.*?:\s?)(.+)", 1);
                return issuer;
            } catch (PdfConvertException) {
                throw;
            } catch (Exception ex) {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        /// <summary>
        /// Rows are located by the seller labels in column 0, as in ParseIssuer, but values are
        /// read from column 1, where the buyer's data sits on the same row; the title pattern
        /// therefore looks for "Pirkėjas".
        /// </summary>
        private ParsedCustomer ParseRecipient(Tabula.Table invoiceInfoTable) {
            try {
                var recipient = new ParsedCustomer();

                recipient.Title = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Pardavėjas") == true)?.GetTextAt(1, @"(?:Pirkėjas.*?:\s?)(.+)", 1);
                recipient.Code = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Kodas") == true)?.GetTextAt(1, @"(?:Kodas.*?:\s?)(\d+)(?=,)", 1);
                recipient.VatCode = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.Contains("PVM mok.kodas") == true)?.GetTextAt(1, @"(?:PVM mok\.kodas.*?:\s?)(.+)", 1);
                recipient.Address = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Adresas") == true)?.GetTextAt(1, @"(?:Adresas.*?:\s?)(.+)", 1);
                recipient.Phone = invoiceInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Telefonas") == true)?.GetTextAt(1, @"(?:Telefonas.*?:\s?)(.+)", 1);
                return recipient;
            } catch (PdfConvertException) {
                throw;
            } catch (Exception ex) {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        /// <summary>
        /// Groups table rows into items: a row opens an item, following text rows extend its title,
        /// and warranty and serial rows attach to it until a closing row. For rows "X1 ...",
        /// "extra", "Garantija: 12 mėn.", "Serijos numeriai S1 S2", the item gets "extra" added to
        /// its title, the warranty in AdditionalData, serials S1 and S2, and closes on the serial
        /// row.
        /// </summary>
        private void ParseDocumentItems(ParsedPdfDocument document, PdfConverterContext context) {
            var itemsTableWHeader = context.ExtractTables("FirstPageTable", 1)?.FirstOrDefault();
            if (itemsTableWHeader == null || itemsTableWHeader.RowCount == 0) {
                document.ParseData.Add("Failed to find any rows");
                return;
            }

            var headerMap = BuildItemsMap(itemsTableWHeader);

            ParsedDocumentItem pdfDocumentItem = null;

            for (int j = 0; j < itemsTableWHeader.Rows.Count; j++) {
                var row = itemsTableWHeader.Row(j);

                // The item index is one-based, taken from how many items were completed before it.
                var previousDataCount = document.Items.Count();

                var addDataNow = false;

                // With no item open, any row except the header row starting with "Kodas" opens a
                // new item and fills its columns from that row.
                if (pdfDocumentItem == null)
                    if (row.GetFirstText()?.StartsWith("Kodas") != true) {
                        addDataNow = true;
                        pdfDocumentItem = new ParsedDocumentItem();
                    }

                if (pdfDocumentItem != null) {
                    if (addDataNow) {
                        pdfDocumentItem.Index = previousDataCount + 1;
                        pdfDocumentItem.Code = row.GetRowValueFromHeaderMap(headerMap, 0);
                        pdfDocumentItem.Barcode = row.GetRowValueFromHeaderMap(headerMap, 1);
                        pdfDocumentItem.Title = row.GetRowValueFromHeaderMap(headerMap, 2);
                        pdfDocumentItem.Quantity = row.GetRowValueFromHeaderMap(headerMap, 3).AsDecimal(false);
                        pdfDocumentItem.Unit = row.GetRowValueFromHeaderMap(headerMap, 4);
                        pdfDocumentItem.UnitPrice = row.GetRowValueFromHeaderMap(headerMap, 5).AsDecimal(false);
                        pdfDocumentItem.Total = row.GetRowValueFromHeaderMap(headerMap, 6).AsDecimal(false);
                        pdfDocumentItem.VatPercent = row.GetRowValueFromHeaderMap(headerMap, 7).AsDecimal(true);
                    }


                    var firstText = row.GetFirstText();

                    // The next row's first text decides whether the current warranty row closes
                    // the item or a serial row still follows.
                    var nextRow = itemsTableWHeader.Row(j + 1)?.GetFirstText();
                    bool isWarranty = firstText?.StartsWith("Garantija:") == true;
                    var isSerial = firstText?.StartsWith("Serijos numeriai") == true;

                    // An item closes on its serial row, on a warranty row that is not followed by
                    // a serial row, or before a row that carries the next item's code.
                    var finishRow = (isWarranty && nextRow?.StartsWith("Serijos numeriai") != true) || isSerial
                        || (!string.IsNullOrEmpty(itemsTableWHeader.Row(j + 1)?.GetRowValueFromHeaderMap(headerMap, 0)) && nextRow?.StartsWith("Garantija:") != true && nextRow?.StartsWith("Serijos numeriai") != true);

                    // Only plain continuation rows extend the title; the opening row, warranty
                    // rows and serial rows are kept out of it.
                    if (!addDataNow && !isWarranty && !isSerial)
                        pdfDocumentItem.Title += " " + firstText;

                    if (isWarranty)
                        pdfDocumentItem.AdditionalData.Add(firstText);

                    if (isSerial && firstText != null) {
                        // The match covers everything after the "Serijos numeriai" label; it is
                        // split on spaces into the list of serials, empty parts dropped.
                        Regex serialNumberPattern = new Regex(@"(?<=Serijos numeriai)(\s*\w+)+");
                        // Match.Value is an empty string when nothing follows the label, which
                        // gives an empty serial list.
                        var serials = serialNumberPattern.Match(firstText).Value;

                        if (serials != null)
                            pdfDocumentItem.SerialNumbers = serials.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                    }


                    if (finishRow && pdfDocumentItem != null) {
                        document.Items.Add(pdfDocumentItem);
                        pdfDocumentItem = null;
                    }
                }

            }

            // The item still open after the last row is added too.
            if (pdfDocumentItem != null)
                document.Items.Add(pdfDocumentItem);

            // The extracted item table is passed to DebugUtils after all items are built.
            DebugUtils.ConsoleWriteTable(itemsTableWHeader);
        }

        /// <summary>
        /// Returns column indexes in the order item fields are read by index 0 to 7: code, barcode,
        /// title, quantity, unit, unit price, total, VAT. Headers that are not found give -1, and
        /// null is returned when the table is empty or has no "Kodas" column.
        /// </summary>
        private List<int> BuildItemsMap(Tabula.Table itemsTableWHeader) {
            if (itemsTableWHeader == null || itemsTableWHeader.RowCount == 0)
                return null;

            var headerRow = itemsTableWHeader.Row(0).ToList();

            int codeHeader = headerRow.FindIndex(x => x.GetText()?.StartsWith("Kodas") == true);
            if (codeHeader < 0)
                return null;

            // "Prekės/paslaugos" also contains "Prekė", so this takes the first header cell
            // containing either text.
            int barcodeHeader = headerRow.FindIndex(x => x.GetText()?.Contains("Prekė") == true);
            int descriptionHeader = headerRow.FindIndex(x => x.GetText()?.Contains("Prekės/paslaugos") == true);
            int quantityHeader = headerRow.FindIndex(x => x.GetText()?.Contains("Kiekis") == true);
            int unitHeader = headerRow.FindIndex(x => x.GetText()?.Contains("Vnt.") == true);
            int unitPriceHeader = headerRow.FindIndex(x => x.GetText()?.Contains("Kaina") == true);
            int totalHeader = headerRow.FindIndex(x => x.GetText()?.Contains("Suma be PVM") == true);
            // The last match is taken because "Suma be PVM" also contains "PVM"; the rightmost
            // such header is the VAT column.
            int vatHeader = headerRow.FindLastIndex(x => x.GetText()?.Contains("PVM") == true);


            return new List<int> { codeHeader, barcodeHeader, descriptionHeader, quantityHeader, unitHeader, unitPriceHeader, totalHeader, vatHeader };
        }

    }


}

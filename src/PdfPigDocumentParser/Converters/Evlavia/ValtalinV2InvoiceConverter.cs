/*
 * Turns structured invoice data held in a DataSet on the converter context into a
 * ParsedPdfDocument, without reading any page text. Parse runs four steps in order: the header
 * from the Document and User tables, the issuer from Owner, the recipient from Data, then one item
 * per DocumentItems row. The header and party lookups read only the first row of their tables. The
 * private Get helpers turn loose cell values into nullable dates, decimals and booleans, and give
 * null instead of throwing when a cell is missing or unreadable.
 */
using PdfPigDocumentParser.Converters;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using UglyToad.PdfPig.Content;

namespace PdfPigDocumentParser.Converters.Evlavia
{
    public class ValtalinV2InvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.ValtalinDocumentV2;
        public string FollowingFileExt => ".pdf";


        /// <summary>
        /// Accepts any context that carries source data without checking that the expected tables
        /// exist, so a mismatched DataSet only fails later, inside Parse.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.DocumentSourceData == null)
                return false;
            return true;
        }

        /// <summary>
        /// ParseDocument creates the result object, so it must run first; the later steps fill it
        /// in. An exception from any step ends the parse, and no partial result is returned.
        /// </summary>
        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            var document = ParseDocument(context);
            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);
            ParseItems(document, context);

            return document;
        }

        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                ParsedPdfDocument document = new ParsedPdfDocument()
                {
                    Type = AcceptedType
                };
                // Rows[0] throws when the table has no rows, and an unknown table name gives a
                // null table; both end in the general catch below as InternalUnhandledException.
                var docInfoRow = context.DocumentSourceData.Tables["Document"].Rows[0];
                var userInfoRow = context.DocumentSourceData.Tables["User"].Rows[0];

                // Field<string> throws when the column is absent, unlike the Get helpers, which
                // return null for a missing column.
                document.DocumentNumber = docInfoRow.Field<string>("code");
                document.DocumentDate = GetDateTime(docInfoRow, "docdate");
                document.PayUntil = GetDateTime(docInfoRow, "payuntil");
                document.Total = GetDecimal(docInfoRow, "sellsum");
                document.TotalWTax = GetDecimal(docInfoRow, "sellsumwtax");
                document.IssuedBy = userInfoRow.Field<string>("title");

                return document;
            }
            catch (PdfConvertException)
            {
                // Rethrowing PdfConvertException unchanged keeps its specific error code from
                // being rewrapped as InternalUnhandledException.
                throw;
            }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var customer = new ParsedCustomer();

                var ownerInfoRow = context.DocumentSourceData.Tables["Owner"].Rows[0];

                customer.Title = ownerInfoRow.Field<string>("Title");
                customer.Code = ownerInfoRow.Field<string>("CompanyCode");
                customer.VatCode = ownerInfoRow.Field<string>("TaxId");
                customer.Address = ownerInfoRow.Field<string>("Address");

                return customer;
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is tagged FailedToParseTheIssuer, with the original kept as
                // the inner exception.
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, ex.Message, ex);
            }
        }

        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                // Recipient details come from the Customer* columns of the first Data row, not
                // from a separate customer table.
                var dataRow = context.DocumentSourceData.Tables["Data"].Rows[0];

                return new ParsedCustomer()
                {
                    Title = dataRow.Field<string>("CustomerTitle"),
                    Code = dataRow.Field<string>("CustomerCode"),
                    VatCode = dataRow.Field<string>("CustomerTaxId"),
                    Address = dataRow.Field<string>("CustomerAddress")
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

        /// <summary>
        /// There is no try/catch here, so a missing table or column surfaces as its raw exception
        /// rather than as a PdfConvertException.
        /// </summary>
        private void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            var table = context.DocumentSourceData.Tables["DocumentItems"];

            foreach(System.Data.DataRow row in table.Rows)
            {
                var item = new ParsedDocumentItem();

                // IndexOf gives a zero-based position, so the third row gets Index 3; it searches
                // the row collection once for each row.
                item.Index = table.Rows.IndexOf(row)+1;
                item.Title = row.Field<string>("title");
                item.Code = row.Field<string>("code");
                item.Unit = row.Field<string>("unit");
                item.Quantity = GetDecimal(row, "quantity");
                item.UnitPrice = GetDecimal(row, "sellprice");
                item.Total = GetDecimal(row, "sellsum");
                item.IsInvertedVat = GetBoolean(row, "IsReverVat");
                item.TotalTax = GetDecimal(row, "sellsumtax");
                item.TotalWTax = GetDecimal(row, "sellsumwtax");
                item.VatPercent = GetDecimal(row, "sellpricetax");

                document.Items.Add(item);
            }
        }

        /// <summary>
        /// Returns null for a null row, an absent column or DBNull. Otherwise the cell is written
        /// out with invariant culture and parsed again, so both DateTime cells and date strings
        /// work. .DateTime keeps the clock time and drops the offset, so a 10:00+02:00 value
        /// becomes 10:00. Text that cannot be parsed gives null.
        /// </summary>
        private DateTime? GetDateTime(System.Data.DataRow row, string columnName)
        {
            if (row == null || !row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
                return null;

            if (System.DateTimeOffset.TryParse(Convert.ToString(row[columnName], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                return parsed.DateTime;

            return null;
        }

        /// <summary>
        /// Same null rules as GetDateTime. NumberStyles.Number accepts a sign, thousands separators
        /// and a point decimal, so "1,234.50" becomes 1234.50, while text such as "12 kg" gives
        /// null.
        /// </summary>
        private decimal? GetDecimal(System.Data.DataRow row, string columnName)
        {
            if (row == null || !row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
                return null;

            if (decimal.TryParse(Convert.ToString(row[columnName], CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
                return parsed;

            return null;
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case, which is also what invariant
        /// Convert.ToString writes for a bool cell. "1" and "0" are mapped for numeric flags, and
        /// anything else, such as "yes" or "2", gives null.
        /// </summary>
        private bool? GetBoolean(System.Data.DataRow row, string columnName)
        {
            if (row == null || !row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
                return null;

            var value = Convert.ToString(row[columnName], CultureInfo.InvariantCulture);

            if (bool.TryParse(value, out var parsed))
                return parsed;

            if (value == "1")
                return true;

            if (value == "0")
                return false;

            return null;
        }
    }
}

/*
 * Holds the result of converting one PDF: the header fields, the issuer and recipient, the totals
 * and the items. The constructor sets Type to NotDetected and creates empty lists. Issuer,
 * Recipient, the dates and every amount stay null until a converter fills them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PdfPigDocumentParser.Enums;

namespace PdfPigDocumentParser.Models
{
public class ParsedPdfDocument
{
    public ParsedPdfDocument()
    {
        AdditionalData = new List<string>();
        ParseData = new List<string>();
        Type = ParsedPdfDocumentType.NotDetected;
        Items = new List<ParsedDocumentItem>();
        UnknownSerials = new List<KeyValuePair<string, string>>();
    }
    public ParsedPdfDocumentType Type { get; set; }
    public ParsedCustomer Issuer { get; set; }
    public ParsedCustomer Recipient { get; set; }
    public string IssuedBy { get; set; }
    public DataSet DocumentDataSource { get; set; }

    public DateTime? DocumentDate { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public DateTime? PayUntil { get; set; }

    public string DocumentNumber { get; set; }
    public string Currency { get; set; }
    public decimal? TaxPercent { get; set; }
    /// <summary>
    /// The invoice converter sets Total and TotalWTax to the same invoice amount.
    /// </summary>
    public decimal? Total { get; set; }
    public decimal? TotalTax { get; set; }
    public decimal? TotalWTax { get; set; }
    public decimal? AdditionalExpenses { get; set; }
    /// <summary>
    /// The invoice converter fills this from the first euro item line that carries a VAT rate.
    /// </summary>
    public decimal? AdditionalExpensesTaxPercent { get; set; }

    public List<KeyValuePair<string, string>> UnknownSerials { get; set; }
    public List<string> AdditionalData { get; set; }
    public List<string> ParseData { get; set; }

    public List<ParsedDocumentItem> Items { get; set; }

}
}

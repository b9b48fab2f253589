/*
 * Holds one line item of a parsed document. Numeric values are nullable, so a value that was not
 * found stays null rather than zero, and both lists start empty.
 */
using System;
using System.Collections.Generic;

namespace PdfPigDocumentParser.Models
{
public class ParsedDocumentItem
{
    public ParsedDocumentItem()
    {
        AdditionalData = new List<string>();
        SerialNumbers = new List<string>();
    }

    /// <summary>
    /// The converter for invoice items fills this 1-based, in text order.
    /// </summary>
    public int Index { get; set; }
    public string Title { get; set; }
    public string Code { get; set; }
    public string Barcode { get; set; }
    public List<string> SerialNumbers { get; set; }
    public string Unit { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? Total { get; set; }
    public decimal? TotalTax { get; set; }
    public decimal? TotalWTax { get; set; }
    public decimal? VatPercent { get; set; }
    public bool? IsInvertedVat { get; set; }
    public List<string> AdditionalData { get; set; }
}
}

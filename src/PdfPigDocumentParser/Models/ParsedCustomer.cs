/*
 * Holds one party of a parsed document, such as an issuer or a recipient. ToString joins a
 * title-and-code line, the address and the contacts with newlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace PdfPigDocumentParser.Models
{
public class ParsedCustomer
{
    public ParsedCustomer()
    {
        AdditionalData = new List<string>();
    }

    public string Title { get; set; }
    public string Code { get; set; }
    public string VatCode { get; set; }
    public string Address { get; set; }
    public string Phone { get; set; }
    public string Email { get; set; }
    public List<string> AdditionalData { get; set; }

    public override string ToString() {
        var list = new List<string>();
        // This line is always added, even when both values are null, which gives " ()".
        list.Add($"{Title} ({Code})");
        if (!string.IsNullOrEmpty(Address)) list.Add(Address);
        // The line is added when either value is present, and a missing one leaves its side empty.
        // Only Phone "123" gives "123, ".
        if (!string.IsNullOrEmpty(Phone + Email)) list.Add(Phone + ", " + Email);

        return String.Join(Environment.NewLine, list);
    }
}
}

/*
 * Validation settings: required field paths, flags for items and totals, and a decimal tolerance
 * that defaults to 0.02.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PdfPigRuleParser.Rules
{
    public sealed class ValidationRule
    {
        /// <summary>
        /// Replace makes Json.NET assign a new deserialized list instead of appending to the four
        /// defaults, so a configured list overrides them rather than adding to them.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> Required { get; set; } = new List<string>
        {
            "DocumentNumber",
            "DocumentDate",
            "Issuer.Title",
            "TotalWTax"
        };
        public bool RequireItems { get; set; } = true;
        public bool CheckTotals { get; set; } = true;
        public decimal Tolerance { get; set; } = 0.02m;
        public bool CheckItemTotals { get; set; }
    }
}

/*
 * Mutable settings for one coordinate: an optional fixed value or a pattern with a match index,
 * plus an offset, an edge that defaults to "left", a scale of 1 and an optional fallback.
 */
using Newtonsoft.Json;

namespace PdfPigRuleParser.Rules
{
    public sealed partial class CoordinateRule
    {
        public double? Value { get; set; }
        public string Pattern { get; set; }
        public int Match { get; set; }
        public double Offset { get; set; }
        public string Edge { get; set; } = "left";
        public double Scale { get; set; } = 1;
        public double? Fallback { get; set; }
    }
}

/*
 * Selects text by page, by X and Y ranges that default to 0 through 1 on both axes, by an anchor
 * pattern with match index and offset, and by an optional take count and start and end patterns.
 */
using Newtonsoft.Json;

namespace PdfPigRuleParser.Rules
{
    public sealed class TextSelector
    {
        public int Page { get; set; }
        public double XFrom { get; set; }
        public double YFrom { get; set; }
        public double XTo { get; set; } = 1;
        public double YTo { get; set; } = 1;
        public string AnchorPattern { get; set; }
        public int AnchorMatch { get; set; }
        public int Offset { get; set; }
        public int? Take { get; set; }
        public string StartPattern { get; set; }
        public string EndPattern { get; set; }
        public bool GroupByColumn { get; set; }
    }
}

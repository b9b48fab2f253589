/*
 * Plain settings holding four field names and a decimal maximum difference that defaults to 0.02.
 */
namespace PdfPigRuleParser.Rules
{
    public sealed class BalanceRule
    {
        public string ItemField { get; set; }
        public string DocumentField { get; set; }
        public string BaseField { get; set; }
        public string TotalField { get; set; }
        public decimal MaxDifference { get; set; } = 0.02m;
    }
}

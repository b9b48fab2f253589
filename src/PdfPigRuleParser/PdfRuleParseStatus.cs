/*
 * Parsed is 0, the default value, and RuleNotFound is 1.
 */
namespace PdfPigRuleParser
{
    public enum PdfRuleParseStatus
    {
        Parsed,
        RuleNotFound
    }
}

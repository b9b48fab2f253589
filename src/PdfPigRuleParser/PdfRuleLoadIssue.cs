/*
 * One rule load failure: its input position, its rule ID when known, and the reason.
 */
namespace PdfPigRuleParser
{
    public sealed class PdfRuleLoadIssue
    {
        public int Index { get; internal set; }
        public string RuleId { get; internal set; }
        public string Message { get; internal set; }
    }
}

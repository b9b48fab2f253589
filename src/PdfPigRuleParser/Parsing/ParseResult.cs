using Newtonsoft.Json.Linq;
using PdfPigRuleParser.Ai;

namespace PdfPigRuleParser.Parsing
{
    /// <summary>
    /// One rule's parse of a PDF: the rule that read it and the JSON document it gave.
    /// </summary>
    public sealed class ParseResult
    {
        public string RuleId { get; set; }
        public string RuleName { get; set; }
        public JObject Document { get; set; }
        public AiArithmeticCheck AiArithmeticCheck { get; set; }
        public FollowingDocumentResult FollowingDocument { get; set; }
    }
}

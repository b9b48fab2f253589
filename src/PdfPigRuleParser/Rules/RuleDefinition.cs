/*
 * Defines the JSON shape of a parsing rule. It holds detection patterns; field, item, table and
 * balance rules; validation; and an optional section for a following document, which has its own
 * detection, extraction and matching settings. Properties that the JSON leaves out keep the
 * defaults set here.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PdfPigRuleParser.Rules
{
    public sealed class RuleDefinition
    {
        public int SchemaVersion { get; set; } = 1;
        public string Id { get; set; }
        public string Name { get; set; }
        public int Priority { get; set; }
        public double RowTolerance { get; set; } = 3.0;
        public bool RemoveDiacritics { get; set; }
        public bool RepairFontEncoding { get; set; }
        public List<DetectionRule> Detection { get; set; } = new List<DetectionRule>();
        public Dictionary<string, ValueRule> Fields { get; set; } = new Dictionary<string, ValueRule>();
        public List<ItemRule> Items { get; set; } = new List<ItemRule>();
        public List<TableRule> Tables { get; set; } = new List<TableRule>();
        public List<BalanceRule> Balances { get; set; } = new List<BalanceRule>();
        public ValidationRule Validation { get; set; } = new ValidationRule();
        public FollowingDocumentRule FollowingDocument { get; set; }
    }

    public sealed partial class FollowingDocumentRule
    {
        public double RowTolerance { get; set; } = 3.0;
        public bool RemoveDiacritics { get; set; }
        public bool RepairFontEncoding { get; set; }
        public List<DetectionRule> Detection { get; set; } = new List<DetectionRule>();
        public Dictionary<string, ValueRule> Fields { get; set; } = new Dictionary<string, ValueRule>();
        public List<ItemRule> Items { get; set; } = new List<ItemRule>();
        public List<TableRule> Tables { get; set; } = new List<TableRule>();
        /// <summary>
        /// Replace makes a MatchBy list given in the JSON take the place of the default instead of
        /// being added to it. Without it, ["Code"] would load as Code, Barcode, Code.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> MatchBy { get; set; } = new List<string> { "Code", "Barcode" };
        public bool CheckQuantities { get; set; } = true;
    }

    public sealed partial class DetectionRule
    {
        public string Pattern { get; set; }
        public bool Exclude { get; set; }
        public string Attachment { get; set; }
        public TextSelector Source { get; set; } = new TextSelector();
    }
}

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfPigRuleParser.Ai;
using PdfPigRuleParser.Parsing;
using System;
using System.Globalization;

namespace PdfPigRuleParser
{
    public sealed class PdfRuleParseResult
    {
        public PdfRuleParseStatus Status { get; internal set; }
        public string RuleId { get; internal set; }
        public string RuleName { get; internal set; }
        public JObject Document { get; internal set; }
        public bool UsedAi { get; internal set; }
        public string GeneratedRuleJson { get; internal set; }
        public bool IsRuleExtension { get; internal set; }
        public AiArithmeticCheck AiArithmeticCheck { get; internal set; }
        public FollowingDocumentResult FollowingDocument { get; internal set; }

        public TDocument ToDocument<TDocument>()
        {
            // Only a Parsed result that has a document can be converted, so RuleNotFound results
            // throw here.
            if (Status != PdfRuleParseStatus.Parsed || Document == null)
                throw new InvalidOperationException("The PDF has not been parsed.");
            // Invariant culture, with type-name and metadata handling turned off, keeps conversion
            // independent of locale and of any $type or $id properties in the JSON.
            var settings = new JsonSerializerSettings { Culture = CultureInfo.InvariantCulture, TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore };
            return Document.ToObject<TDocument>(JsonSerializer.Create(settings));
        }
    }
}

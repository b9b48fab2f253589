/*
 * Parses a PDF with a catalog rule when one is detected; otherwise it has a rule generator produce
 * a new rule, previews that rule on the same input and saves it to the catalog. A new RuleEngine
 * is created on each call, so calls share no detection or parsing state. The only state held
 * across calls is the RuleGeneration passed to the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Util;
using PdfPigRuleParser.Ai;
using PdfPigRuleParser.Rules;

namespace PdfPigRuleParser.Parsing
{
    // A rule is generated only when no known rule matches the document; the generated
    // rule is previewed on this document before it is saved to the catalog.
    public sealed class LearningResult
    {
        public ParseResult Result { get; set; }
        public string SavedRulePath { get; set; }
        public bool CreatedRule { get { return SavedRulePath != null; } }
    }

    public sealed class LearningParser
    {
        private readonly RuleGeneration _generation;

        public LearningParser(RuleGeneration generation)
        {
            if (generation == null) throw new ArgumentNullException("generation");
            _generation = generation;
        }

        public async Task<LearningResult> ParseAsync(PdfInput input, RuleCatalog catalog, IRuleGenerator generator, string userNotes, CancellationToken cancellationToken, IProgress<RuleGenerationProgress> progress = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var engine = new RuleEngine();
            var existing = engine.Detect(catalog.Rules, input);
            if (existing != null)
                return new LearningResult { Result = engine.Parse(existing, input) };
            // Without a generator no rule can be learned, so the method returns null rather than a
            // LearningResult.
            if (generator == null)
                return null;

            var reply = await _generation.GenerateWithCheckAsync(generator, input, userNotes, null, cancellationToken, 3, progress).ConfigureAwait(false);
            var preview = _generation.Preview(reply.ResponseJson, input);
            // Cancellation is checked again after generation and preview, so a cancelled call
            // stops before anything is saved to the catalog.
            cancellationToken.ThrowIfCancellationRequested();
            var savedPath = catalog.SaveApproved(reply.RuleJson, input, false);
            return new LearningResult { Result = preview, SavedRulePath = savedPath };
        }
    }
}

/*
 * These tests cover a folder-backed rule catalog. Reload skips unreadable files and rejects every
 * file that shares an id, reporting each problem as a diagnostic. SaveApproved stores a rule only
 * when the rule parses its sample PDF, and it overwrites only when asked, keeping a backup of the
 * old file. LearningParser saves a generated rule on the first run, so the second run needs no AI
 * request.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PdfPigRuleParser.Ai;
using PdfPigRuleParser.Parsing;
using PdfPigRuleParser.Rules;
using Xunit;

namespace PdfPigParsers.Tests.RuleParser
{
    public class RuleCatalogTests
    {
        /// <summary>
        /// The path is unique per test and is not created here. The SaveApproved tests leave
        /// creating it to the catalog.
        /// </summary>
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        [Fact]
        public void Reload_ReportsBrokenAndDuplicateRules_AndLoadsTheRest()
        {
            var folder = NewFolder();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "acme.json"), Acme.Rule);
            File.WriteAllText(Path.Combine(folder, "broken.json"), "{");
            File.WriteAllText(Path.Combine(folder, "other1.json"), Acme.Rule.Replace("\"acme\"", "\"other\""));
            // Both files share the id "other", so both are rejected and a single diagnostic names
            // the two files.
            File.WriteAllText(Path.Combine(folder, "other2.json"), Acme.Rule.Replace("\"acme\"", "\"other\""));

            var catalog = new RuleCatalog(folder);

            Assert.Equal("acme", Assert.Single(catalog.Rules).Id);
            Assert.Equal(2, catalog.Diagnostics.Count);
            Assert.StartsWith("broken.json: ", catalog.Diagnostics[0]);
            Assert.Equal("Dubliuojasi id other: other1.json, other2.json", catalog.Diagnostics[1]);
        }

        [Fact]
        public void SaveApproved_SavesARuleThatParsesItsSample_AndReplacesOnlyWhenAsked()
        {
            var catalog = new RuleCatalog(NewFolder());
            var sample = PdfInput.FromBytes(Acme.Pdf(), "acme.pdf", null);

            var path = catalog.SaveApproved(Acme.Rule, sample, false);

            Assert.Equal(Path.Combine(catalog.DirectoryPath, "acme.json"), path);
            Assert.Equal("acme", Assert.Single(catalog.Rules).Id);
            // Saving a second rule with the same id without the replace flag throws and leaves the
            // stored file in place.
            Assert.Throws<IOException>(() => catalog.SaveApproved(Acme.Rule, sample, false));
            catalog.SaveApproved(Acme.Rule.Replace("\"Acme\"", "\"Acme v2\""), sample, true);
            Assert.Equal("Acme v2", Assert.Single(catalog.Rules).Name);
            // When a rule is replaced, the old file is kept beside the new one with a ".backup"
            // suffix.
            Assert.True(File.Exists(path + ".backup"));
            // The changed detection pattern no longer matches the sample, so the rule is refused
            // even with replace set to true.
            Assert.Throws<InvalidDataException>(() => catalog.SaveApproved(Acme.Rule.Replace("ACME UAB\" }", "NOT ACME\" }"), sample, true));
            Assert.Throws<InvalidDataException>(() => catalog.SaveApproved(Acme.Rule.Replace("\"acme\"", "\"ACME\", \"priority\": 5"), sample, true));
            // The refused saves leave the earlier stored rule as the only one in the catalog.
            Assert.Equal("acme", Assert.Single(catalog.Rules).Id);
        }

        [Fact]
        public async Task LearningParser_SavesAGeneratedRule_ThenParsesWithTheStoredOne()
        {
            var catalog = new RuleCatalog(NewFolder());
            var handler = new FakeAiHandler(Acme.Reply(Acme.Rule));
            var learning = new LearningParser(new RuleGeneration());
            var input = PdfInput.FromBytes(Acme.Pdf(), "acme.pdf", null);

            // Both runs use the same catalog. The first run finds no rule and generates one, and
            // the second run finds the rule stored by the first.
            var first = await learning.ParseAsync(input, catalog, handler.Generator(), null, CancellationToken.None);
            var second = await learning.ParseAsync(input, catalog, handler.Generator(), null, CancellationToken.None);

            Assert.True(first.CreatedRule);
            Assert.True(File.Exists(first.SavedRulePath));
            Assert.Equal("A-77", first.Result.Document["DocumentNumber"]);
            Assert.False(second.CreatedRule);
            Assert.Equal("acme", second.Result.RuleId);
            // Only the first run sent a request to the model.
            Assert.Single(handler.Requests);
        }
    }
}

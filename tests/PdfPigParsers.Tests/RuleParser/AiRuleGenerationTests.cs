/*
 * These tests cover how the parser falls back to AI rule generation through the fake handler. A
 * reply that fails local validation is retried with failure feedback, and the parser gives up
 * after three bad candidates. A stored rule is extended when a following PDF is not covered. Other
 * tests check the prompt text built from the PDF layout, how refused or cut-off replies are
 * reported, the connection test, and how settings are saved and loaded.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PdfPigRuleParser;
using PdfPigRuleParser.Ai;
using Xunit;

namespace PdfPigParsers.Tests.RuleParser
{
    public class AiRuleGenerationTests
    {
        /// <summary>
        /// The replace drops the escaped `Nr\\.` from DocumentNumber's pattern, which leaves the
        /// regex `Numeris\s*(\S+)`. That regex never matches "Saskaita Nr. A-77", so the required
        /// DocumentNumber is missing and local validation fails.
        /// </summary>
        private static readonly string BadReply = Acme.Reply(Acme.Rule.Replace("Nr\\\\.", "Numeris"));

        [Fact]
        public async Task ParseAsync_NoRuleFits_AiWritesTheRule_AfterABadReplyIsRetried()
        {
            // The first reply fails and the second is valid, so exactly one retry is needed.
            var handler = new FakeAiHandler(BadReply, Acme.Reply(Acme.Rule));
            var parser = new PdfRuleParser(PdfRuleDefaults.GetRuleJsons(), handler.Generator());

            var result = await parser.ParseAsync(Acme.Pdf(), new PdfRuleParseOptions { AllowAiGeneration = true });

            Assert.True(result.UsedAi);
            Assert.Equal("acme", result.RuleId);
            Assert.Equal("acme", JObject.Parse(result.GeneratedRuleJson)["id"]);
            Assert.Equal("A-77", result.Document["DocumentNumber"]);
            Assert.Equal(2, ((JArray)result.Document["Items"]).Count);
            Assert.Equal("passed", result.AiArithmeticCheck.Status);
            Assert.Equal(2, handler.Requests.Count);
            Assert.StartsWith("POST http://127.0.0.1:5099/v1/chat/completions Bearer test-key", handler.Requests[0]);
            Assert.Contains("\"model\":\"test-model\"", handler.Requests[0]);
            // The retry request carries feedback from the failed local check back to the model.
            Assert.Contains("LOCAL VALIDATION FAILURE", handler.Requests[1]);
        }

        [Fact]
        public async Task ParseAsync_ThreeBadReplies_GiveRuleCandidateException()
        {
            // With a single reply the bad candidate repeats on every attempt, so generation stops
            // at the third attempt and the exception holds the last candidate.
            var handler = new FakeAiHandler(BadReply);
            var parser = new PdfRuleParser(PdfRuleDefaults.GetRuleJsons(), handler.Generator());

            var error = await Assert.ThrowsAsync<RuleCandidateException>(() => parser.ParseAsync(Acme.Pdf(), new PdfRuleParseOptions { AllowAiGeneration = true }));

            Assert.Equal(3, error.Attempts);
            Assert.Equal(3, handler.Requests.Count);
            Assert.Contains("Numeris", error.CandidateJson);
        }

        [Fact]
        public async Task ParseAsync_FollowingPdfTheRuleDoesNotCover_ExtendsTheRule()
        {
            var handler = new FakeAiHandler(Acme.Reply(Acme.WithFollowing()));
            // The only stored rule reads the invoice but has no followingDocument section, so the
            // AI is asked to extend it instead of writing a new one.
            var parser = new PdfRuleParser(new[] { Acme.Rule }, handler.Generator());

            var result = await parser.ParseAsync(Acme.Pdf(), new PdfRuleParseOptions { AllowAiGeneration = true, FollowingPdfBytes = Acme.SerialList() });

            Assert.True(result.IsRuleExtension);
            Assert.NotNull(JObject.Parse(result.GeneratedRuleJson)["followingDocument"]);
            // Three serials are assigned in total: SN001 and SN002 go to P-1 and SN003 goes to
            // P-2.
            Assert.Equal(3, result.FollowingDocument.AssignedCount);
            Assert.Equal(new[] { "SN001", "SN002" }, result.Document["Items"][0]["SerialNumbers"].ToObject<string[]>());
        }

        [Fact]
        public void PrepareAiPrompt_HoldsThePdfLayout()
        {
            // No generator is passed here, so the prompt is built without any request. The
            // assertions expect words to appear next to bracketed position data.
            var prompt = new PdfRuleParser(PdfRuleDefaults.GetRuleJsons()).PrepareAiPrompt(Acme.Pdf());

            Assert.Contains("JSON SCHEMA", prompt);
            Assert.Contains("PDF DATA", prompt);
            Assert.Contains("] ACME [x=", prompt);
            Assert.Contains("] A-77", prompt);
        }

        [Theory]
        [InlineData(HttpStatusCode.Unauthorized, "stop", "OpenAI API grąžino HTTP 401. Patikrinkite modelį, API adresą, raktą ir prieigos limitus.")]
        [InlineData(HttpStatusCode.OK, "length", "AI atsakymas nebaigtas arba atmestas. Taisyklė neišsaugota.")]
        public async Task GenerateAsync_RefusedOrCutReply_Throws(HttpStatusCode status, string finishReason, string message)
        {
            // The "{}" content is never used, because either the status or the finish reason makes
            // GenerateAsync throw first.
            var handler = new FakeAiHandler("{}") { Status = status, FinishReason = finishReason };

            var error = await Assert.ThrowsAsync<InvalidDataException>(() => handler.Generator().GenerateAsync("prompt", new JObject(), CancellationToken.None));

            Assert.Equal(message, error.Message);
        }

        [Fact]
        public async Task TestConnectionAsync_AsksForModels_AndReportsARefusal()
        {
            var handler = new FakeAiHandler("{}");
            // The first check runs while Status is OK and must not throw. That call is the one
            // recorded as Requests[0].
            await handler.Generator().TestConnectionAsync(CancellationToken.None);
            handler.Status = HttpStatusCode.Unauthorized;

            var error = await Assert.ThrowsAsync<InvalidDataException>(() => handler.Generator().TestConnectionAsync(CancellationToken.None));

            Assert.StartsWith("GET http://127.0.0.1:5099/v1/models Bearer test-key", handler.Requests[0]);
            Assert.Equal("OpenAI API ryšio patikra: HTTP 401", error.Message);
        }

        [Fact]
        public void AiSettings_SaveAndLoad_KeepTheProfile_AndTheKeyComesFromTheEnvironment()
        {
            var path = Path.GetTempFileName();
            var settings = new AiSettings { Provider = "OpenAI" };
            // The test relies on a fresh AiSettings already holding a profile under this provider
            // name.
            settings.Profiles["OpenAI"].BaseUrl = "http://127.0.0.1:5099/v1/";
            settings.Profiles["OpenAI"].ApiKeyEnvironmentVariable = "PDFPIG_TEST_AI_KEY";
            settings.Save(path);
            // The variable is set only after Save, so the key can come only from the environment
            // when GetApiKey runs. The surrounding spaces are expected to be trimmed.
            Environment.SetEnvironmentVariable("PDFPIG_TEST_AI_KEY", " key-1 ");

            var profile = AiSettings.Load(path).Profiles["OpenAI"];

            Assert.Equal("key-1", profile.GetApiKey());
            // The trailing slash on BaseUrl does not double up when "chat/completions" is
            // appended.
            Assert.Equal("http://127.0.0.1:5099/v1/chat/completions", profile.Endpoint().ToString());
            profile.BaseUrl = "http://invoices.example/v1";
            // The loopback base URL was accepted above, while Endpoint refuses this other
            // plain-http address.
            Assert.Throws<InvalidDataException>(() => profile.Endpoint());
            Environment.SetEnvironmentVariable("PDFPIG_TEST_AI_KEY", null);
        }
    }
}

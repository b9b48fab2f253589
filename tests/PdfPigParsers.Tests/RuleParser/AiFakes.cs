/*
 * A scripted HTTP handler stands in for the chat-completions service so that rule-generation tests
 * run without a network. Each request is recorded and answered with the next canned reply. A
 * second helper class supplies a sample invoice and a matching serial list as PDF bytes, the rule
 * that parses them, and the reply text a model would send back. Tests build an ApiRuleGenerator
 * from the handler, hand it to the parser, and then check the recorded requests.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PdfPigRuleParser.Ai;

namespace PdfPigParsers.Tests.RuleParser
{
    /// <summary>
    /// Plays the chat-completions service for ApiRuleGenerator: answers each request with the next
    /// reply (the last repeats) and records what was asked.
    /// </summary>
    internal sealed class FakeAiHandler : HttpMessageHandler
    {
        /// <summary>
        /// Canned message contents in the order they are served. At least one is needed, because
        /// the index computed in SendAsync would otherwise be -1.
        /// </summary>
        private readonly string[] _replies;
        public FakeAiHandler(params string[] replies) { _replies = replies; }
        /// <summary>
        /// Used as the status of every response, while the body still carries a choice. This lets a
        /// test check that the generator rejects a refused status before it reads any content.
        /// </summary>
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        /// <summary>
        /// Copied into the choice's finish_reason. A test sets it to "length" to imitate a reply
        /// that was cut off.
        /// </summary>
        public string FinishReason { get; set; } = "stop";
        /// <summary>
        /// Each entry holds the method, URI and Authorization header on one line, followed by the
        /// body. Tests match on the start of an entry. The list keeps growing across every
        /// generator built from the same handler.
        /// </summary>
        public List<string> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests with no content, such as the GET to the models list, are recorded with an
            // empty body.
            var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add(request.Method + " " + request.RequestUri + " " + request.Headers.Authorization + "\n" + body);
            // The current request is already counted, so the first call takes index 0. With two
            // replies, the third call takes Min(3, 2) - 1 = 1, which means the last reply repeats.
            var reply = _replies[Math.Min(Requests.Count, _replies.Length) - 1];
            var choice = new JObject { ["index"] = 0, ["finish_reason"] = FinishReason, ["message"] = new JObject { ["role"] = "assistant", ["content"] = reply } };
            return new HttpResponseMessage(Status) { Content = new StringContent(new JObject { ["choices"] = new JArray(choice) }.ToString()) };
        }

        /// <summary>
        /// Each call builds a new HttpClient, but every client sends through this handler, so all
        /// generators share Status, FinishReason and Requests.
        /// </summary>
        public ApiRuleGenerator Generator()
        {
            var profile = new AiProfile { BaseUrl = "http://127.0.0.1:5099/v1", Model = "test-model", ApiKeyProvider = () => "test-key" };
            return new ApiRuleGenerator("OpenAI", profile, new HttpClient(this));
        }
    }

    /// <summary>
    /// An invoice no default rule fits, the rule an AI would write for it, and its serial list.
    /// </summary>
    internal static class Acme
    {
        /// <summary>
        /// Each item line matches the rule's item pattern in full. For example, "P-1 Kabelis 2"
        /// gives Code P-1, Title Kabelis and Quantity 2. No default rule detects this text.
        /// </summary>
        public static byte[] Pdf() => new TestPdf().Lines(40, 800, "ACME UAB", "Saskaita Nr. A-77", "Data 2024-03-05", "P-1 Kabelis 2", "P-2 Jungiklis 1", "Suma 12.10").Bytes();

        /// <summary>
        /// P-1 carries two serials and P-2 carries one, which makes three serials to assign by
        /// Code.
        /// </summary>
        public static byte[] SerialList() => new TestPdf().Lines(40, 800, "SERIAL LIST A-77", "P-1 SN001", "P-1 SN002", "P-2 SN003").Bytes();

        /// <summary>
        /// The rule has checkTotals set to false because the item lines print no prices. TotalWTax
        /// is read as 12.10 from the "Suma" line.
        /// </summary>
        public const string Rule = """
            { "schemaVersion": 1, "id": "acme", "name": "Acme",
              "detection": [ { "pattern": "ACME UAB" } ],
              "fields": {
                "DocumentNumber": { "pattern": "Nr\\.\\s*(\\S+)" },
                "DocumentDate": { "pattern": "Data\\s+(\\S+)" },
                "Issuer.Title": { "op": "literal", "value": "ACME UAB" },
                "TotalWTax": { "pattern": "Suma\\s+(\\S+)" } },
              "items": [ { "pattern": "^(P-\\d+)\\s+(\\w+)\\s+(\\d+)$",
                "fields": { "Code": { "op": "group" }, "Title": { "op": "group", "group": "2" }, "Quantity": { "op": "group", "group": "3" } } } ],
              "validation": { "required": [ "DocumentNumber", "TotalWTax" ], "checkTotals": false } }
            """;

        /// <summary>
        /// Serial lines are paired with invoice items through matchBy Code. The second group of
        /// each line becomes the item's SerialNumbers.
        /// </summary>
        public const string Following = """
            { "detection": [ { "pattern": "SERIAL LIST" } ], "matchBy": [ "Code" ],
              "items": [ { "pattern": "^(P-\\d+)\\s+(SN\\d+)$", "fields": { "Code": { "op": "group" }, "SerialNumbers": { "op": "group", "group": "2" } } } ] }
            """;

        /// <summary>
        /// The reply the model gives: the rule and its arithmetic check of this invoice.
        /// </summary>
        public static string Reply(string rule) => new JObject
        {
            ["rule"] = JObject.Parse(rule),
            ["arithmeticCheck"] = JObject.Parse("""
                { "documentNumber": "A-77", "status": "passed", "summary": "Suma sutampa.",
                  "checks": [ { "scope": "document", "itemIndex": null, "calculation": "Suma", "reported": 12.10, "expected": 12.10, "difference": 0, "status": "passed", "message": "Sutampa." } ] }
                """)
        }.ToString();

        /// <summary>
        /// The rule is returned with Following nested under followingDocument, as an AI reply would
        /// do when it extends the rule.
        /// </summary>
        public static string WithFollowing()
        {
            var rule = JObject.Parse(Rule);
            rule["followingDocument"] = JObject.Parse(Following);
            return rule.ToString();
        }
    }
}

/*
 * These tests cover reading rule JSON into a rule object and writing it back, and how Read refuses
 * a rule that breaks its checks with a message for each case.
 */
using System.IO;
using PdfPigRuleParser.Rules;
using Xunit;

namespace PdfPigParsers.Tests.RuleParser
{
    public class RuleJsonTests
    {
        /// <summary>
        /// TotalWTax is required but has no field definition, and Read still accepts the rule.
        /// DocumentNumber sets no op.
        /// </summary>
        private const string Rule = @"{
  ""schemaVersion"": 1, ""id"": ""acme"", ""name"": ""Acme"",
  ""detection"": [ { ""pattern"": ""ACME UAB"" } ],
  ""fields"": { ""DocumentNumber"": { ""pattern"": ""Nr\\.\\s*(\\S+)"" } },
  ""items"": [ { ""pattern"": ""^(\\d+)\\s"", ""fields"": { ""Title"": { ""op"": ""itemText"" } } } ],
  ""validation"": { ""required"": [ ""DocumentNumber"", ""TotalWTax"" ] }
}";

        [Fact]
        public void Read_GoodRuleLoads_AndWriteReadsBack()
        {
            var rule = RuleJson.Read(Rule);

            Assert.Equal("acme", rule.Id);
            // A field that sets no op is read as "extract".
            Assert.Equal("extract", rule.Fields["DocumentNumber"].Op);
            Assert.Equal("acme", RuleJson.Read(RuleJson.Write(rule)).Id);
        }

        /// <summary>
        /// In order, the four cases are an upper-case id with a hyphen, a detection pattern that
        /// matches empty text, a required list without TotalWTax, and an unknown operation name.
        /// </summary>
        [Theory]
        [InlineData("\"id\": \"acme\"", "\"id\": \"SVT-INVOICE\"", "Netinkamas taisyklės id.")]
        [InlineData("\"ACME UAB\"", "\".*\"", "Atpažinimo sąlyga negali atitikti tuščio teksto.")]
        [InlineData("[ \"DocumentNumber\", \"TotalWTax\" ]", "[ \"DocumentNumber\" ]", "validation.required privalo turėti DocumentNumber ir TotalWTax.")]
        [InlineData("\"op\": \"itemText\"", "\"op\": \"nope\"", "Nežinoma operacija: nope")]
        public void Read_RuleBreakingValidation_IsRefusedWithItsMessage(string from, string to, string message)
        {
            var error = Assert.Throws<InvalidDataException>(() => RuleJson.Read(Rule.Replace(from, to)));

            Assert.Equal(message, error.Message);
        }
    }
}

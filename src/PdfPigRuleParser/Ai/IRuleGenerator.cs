using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PdfPigRuleParser.Ai
{
    /// <summary>
    /// Used to request parsing rules for a layout that no existing rule covers.
    /// </summary>
    public interface IRuleGenerator
    {
        /// <summary>
        /// The schema describes the JSON shape the returned rule text is expected to follow.
        /// </summary>
        Task<string> GenerateAsync(string prompt, JObject schema, CancellationToken cancellationToken);
    }

    /// <summary>
    /// A generator that answers with the rule and the invoice's arithmetic check in one reply.
    /// </summary>
    public interface IArithmeticRuleGenerator : IRuleGenerator
    {
    }
}

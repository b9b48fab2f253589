// A stand-in for an OpenAI-compatible chat-completions API, so that the rule parser's AI rule
// generation (ApiRuleGenerator) can run without the real service. It listens on 127.0.0.1 only:
//   dotnet run --project stubs/AiApiStub -- --port N --reply a.json [--reply b.json ...]
// It serves POST /v1/chat/completions and GET /v1/models, answers 401 to a request without a
// Bearer key, and answers each completion with the next reply file's text as the message content;
// the last reply repeats. The replies are the rules its user wants the stand-in "model" to write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var port = 5099;
var replies = new List<string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--reply") replies.Add(File.ReadAllText(args[i + 1]));
}
if (replies.Count == 0)
{
    Console.Error.WriteLine("Usage: AiApiStub --port N --reply a.json [--reply b.json ...]");
    return 1;
}

var answered = 0;
var app = WebApplication.Create();
app.Urls.Add("http://127.0.0.1:" + port);
app.Use(async (context, next) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length == 7)
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});
app.MapGet("/v1/models", () => new { @object = "list", data = new[] { new { id = "stub-model", @object = "model", owned_by = "stub" } } });
app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    JsonNode body;
    try { body = await JsonNode.ParseAsync(request.Body); }
    catch (JsonException) { body = null; }
    if (body?["model"] == null || !(body["messages"] is JsonArray messages) || messages.Count == 0)
        return Results.BadRequest(new { error = new { message = "A completion request needs a model and messages." } });
    var number = Interlocked.Increment(ref answered);
    var reply = replies[Math.Min(number, replies.Count) - 1];
    return Results.Json(new
    {
        id = "chatcmpl-stub-" + number,
        @object = "chat.completion",
        model = body["model"].ToString(),
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } }
    });
});
app.Run();
return 0;

// Stand-in for the hosted chat model, which cannot be reached from here.
// It answers from the input it gets: when the user's message names one of the offered tools it asks
// for that tool call (arguments taken from key=value pairs in the message), when tool results come back
// it answers with them, otherwise it answers about the message it was sent. Token usage is counted from
// the text sizes (one token per four characters).
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;

namespace ChatModelStandIn;

public sealed partial class StandInChatClient : IChatClient
{
    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var history = messages.ToList();
        var last = history.LastOrDefault();
        var reply = new ChatMessage(ChatRole.Assistant, (string?)null);
        var results = last?.Contents.OfType<FunctionResultContent>().ToList() ?? [];
        if (results.Count > 0)
        {
            var calls = history.SelectMany(m => m.Contents).OfType<FunctionCallContent>().ToDictionary(c => c.CallId, c => c.Name);
            reply.Contents.Add(new TextContent(string.Join("\n\n", results.Select(r =>
                $"`{calls.GetValueOrDefault(r.CallId, "tool")}` returned:\n\n```\n{(r.Result is string s ? s : JsonSerializer.Serialize(r.Result))}\n```"))));
        }
        else if (last?.Role == ChatRole.User && options?.Tools?.OfType<AIFunction>().FirstOrDefault(t => Names(last.Text, t.Name)) is { } tool)
        {
            reply.Contents.Add(new FunctionCallContent(Guid.NewGuid().ToString("N"), tool.Name, Arguments(last.Text, tool)));
        }
        else
        {
            var text = last?.Text ?? string.Empty;
            var firstLine = text.Split('\n', 2)[0].Trim();
            var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            reply.Contents.Add(new TextContent($"You asked: \"{firstLine}\" ({words} words, {text.Split('\n').Length} lines, {history.Count} messages in this conversation)."));
        }

        var input = history.Sum(m => m.Text.Length + m.Contents.OfType<FunctionResultContent>().Sum(r => r.Result?.ToString()?.Length ?? 0));
        var output = reply.Text.Length + reply.Contents.OfType<FunctionCallContent>().Sum(c => c.Name.Length);
        return Task.FromResult(new ChatResponse(reply)
        {
            Usage = new UsageDetails { InputTokenCount = Math.Max(1, input / 4), OutputTokenCount = Math.Max(1, output / 4) }
        });
    }

    /// <summary>
    /// A hosted model streams while it generates, but this stub builds the whole reply first and
    /// only then yields it as updates.
    /// </summary>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var update in (await GetResponseAsync(messages, options, cancellationToken)).ToChatResponseUpdates())
            yield return update;
    }

    public object? GetService(Type serviceType, object? serviceKey = null) => serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose() { }

    private static bool Names(string text, string toolName) =>
        Regex.IsMatch(text, $@"\b{Regex.Escape(toolName)}\b", RegexOptions.IgnoreCase);

    private static Dictionary<string, object?> Arguments(string text, AIFunction tool)
    {
        var args = new Dictionary<string, object?>();
        if (!tool.JsonSchema.TryGetProperty("properties", out var properties))
            return args;
        foreach (Match m in KeyValue().Matches(text))
        {
            var key = m.Groups[1].Value;
            if (!properties.TryGetProperty(key, out var schema))
                continue;
            var raw = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            var type = schema.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "string";
            args[key] = type switch
            {
                "integer" when long.TryParse(raw, out var l) => l,
                "number" when double.TryParse(raw, out var d) => d,
                "boolean" when bool.TryParse(raw, out var b) => b,
                _ => raw
            };
        }
        return args;
    }

    [GeneratedRegex("""(\w+)=(?:"([^"]*)"|(\S+))""")]
    private static partial Regex KeyValue();
}

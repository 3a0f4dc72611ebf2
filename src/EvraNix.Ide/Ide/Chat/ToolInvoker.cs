using System.Diagnostics;
using System.Text.Json;
using EvraNix.Ide.Chat.Tools;
using MicroPlumberd;
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Chat;

/// <summary>Who asked for a tool call: the chat (or "manual"), the answer it belongs to, and the source ("chat" or "manual").</summary>
public sealed record ToolInvocationContext(string ChatId, string? MessageId, string Source);

public interface IToolInvoker
{
    Task<object?> InvokeAsync(string toolName, IDictionary<string, object?> arguments, ToolInvocationContext context, CancellationToken cancellationToken = default);
}

/// <summary>Runs one registered tool, times it and records the invocation with its result or error.</summary>
public sealed class ToolInvoker(AiToolRegistry registry, IPlumberInstance plumber) : IToolInvoker
{
    public async Task<object?> InvokeAsync(string toolName, IDictionary<string, object?> arguments, ToolInvocationContext context, CancellationToken cancellationToken = default)
    {
        var function = registry.Functions.FirstOrDefault(f => f.Name == toolName)
            ?? throw new InvalidOperationException($"Unknown tool '{toolName}'");
        var recorded = arguments.ToDictionary(a => a.Key, a => a.Value?.ToString() ?? "null");
        // A null for a parameter with a default means "not given": the parameter gets its default.
        var optional = function.UnderlyingMethod?.GetParameters().Where(p => p.HasDefaultValue).Select(p => p.Name).ToHashSet() ?? [];
        var given = arguments.Where(a => a.Value != null || !optional.Contains(a.Key)).ToDictionary();
        var timer = Stopwatch.StartNew();
        object? result = null;
        string? error = null;
        try
        {
            return result = await function.InvokeAsync(new AIFunctionArguments(given), cancellationToken);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            throw;
        }
        finally
        {
            await plumber.AppendEvent(new ToolInvoked
            {
                Context = context,
                Invocation = new ToolInvocationInfo
                {
                    ToolName = toolName, Arguments = recorded, Duration = timer.Elapsed, Timestamp = DateTimeOffset.Now,
                    Error = error, Result = error == null ? result as string ?? JsonSerializer.Serialize(result) : null
                }
            }, context.ChatId);
        }
    }
}

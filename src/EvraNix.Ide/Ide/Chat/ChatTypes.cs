/*
 * Defines the chat's data: the mutable session and message objects the chat view reads, the record
 * of one tool call, the commands sent to a chat with its ChatId as recipient, and the events
 * appended to a chat's stream. Commands carry only what the sender supplies. Events add the
 * message ids and timestamps that handlers such as the token usage read model consume.
 */
using System.Collections.Immutable;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Chat;

public readonly record struct ChatId(Guid Value)
{
    public static ChatId New() => new(Guid.NewGuid());
    /// <summary>
    /// Overrides the record struct's generated ToString, which would print "ChatId { Value = ...
    /// }", so the id prints as the bare Guid.
    /// </summary>
    public override string ToString() => Value.ToString();
}

public enum ChatMessageKind { Text, ToolInvocation }
public enum ChatMessageRole { User, Assistant }
public enum ChatMessageStatus { Completed, Streaming, Failed }

/// <summary>
/// One transcript entry. Id, Kind and Role are fixed at creation. Content, Status and ErrorMessage
/// stay settable, so an answer can change from Streaming to Completed or Failed in place.
/// </summary>
public sealed class ChatMessage
{
    public Guid Id { get; init; }
    public ChatMessageKind Kind { get; init; }
    public ChatMessageRole Role { get; init; }
    public string Content { get; set; } = string.Empty;
    public DateTime Timestamp { get; init; }
    public ChatMessageStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ToolInvocationInfo> ToolInvocations { get; } = new();
    public int ToolCount => ToolInvocations.Count;
}

public sealed class ChatSession
{
    public required ChatId ChatId { get; init; }
    public GitRepositoryId? RepositoryId { get; set; }
    public List<ChatMessage> Messages { get; } = new();
    public bool IsProcessing { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }

    public string DisplayName
    {
        get
        {
            // Uses the first user text message and skips answers and tool entries. A
            // whitespace-only message trims to empty and falls back to "New Chat".
            var first = Messages.FirstOrDefault(m => m.Role == ChatMessageRole.User && m.Kind == ChatMessageKind.Text)?.Content.Trim();
            if (string.IsNullOrEmpty(first))
                return "New Chat";
            // Keeps only the first line and cuts it to 40 characters plus "…". A 55-character line
            // shows its first 40 characters and the ellipsis, while a 40-character line is shown
            // whole.
            first = first.Split('\n')[0];
            return first.Length > 40 ? first[..40] + "…" : first;
        }
    }
}

/// <summary>One recorded call of an AI tool, from a chat or invoked by hand.</summary>
public sealed class ToolInvocationInfo
{
    public required string ToolName { get; init; }
    public IReadOnlyDictionary<string, string>? Arguments { get; init; }
    public string? Result { get; init; }
    public string? Error { get; init; }
    public TimeSpan? Duration { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}

// Commands, sent on the command bus with the ChatId as recipient.
public sealed class SendChatMessage
{
    public required GitRepositoryId RepositoryId { get; init; }
    public required string Content { get; init; }
    public ImmutableArray<string> AttachedFilePaths { get; init; } = [];
}
public sealed class ClearChatSession;
public sealed class CancelChatInteractions;

// Events, appended to the chat's stream.
public sealed class ChatSessionStarted
{
    public required GitRepositoryId RepositoryId { get; init; }
    public DateTime StartedAt { get; init; }
}
public sealed class ChatMessageSent
{
    public Guid MessageId { get; init; }
    public required string Content { get; init; }
    public ImmutableArray<string> AttachedFilePaths { get; init; } = [];
    public DateTime SentAt { get; init; }
}
public sealed class ChatSessionCleared { public DateTime ClearedAt { get; init; } }
public sealed class ChatInteractionsCanceled { public DateTime CanceledAt { get; init; } }
public sealed class ChatResponseStarted
{
    public Guid MessageId { get; init; }
    public DateTime StartedAt { get; init; }
}
public sealed class ChatResponseCompleted
{
    public Guid MessageId { get; init; }
    public required string Content { get; init; }
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public DateTime CompletedAt { get; init; }
}
public sealed class ChatResponseFailed
{
    public Guid MessageId { get; init; }
    public required string Error { get; init; }
}
/// <summary>
/// Pairs a tool call with who asked for it. ToolInvoker appends it to the stream named by the
/// context's ChatId, which is "manual" for calls made by hand.
/// </summary>
public sealed class ToolInvoked
{
    public required ToolInvocationContext Context { get; init; }
    public required ToolInvocationInfo Invocation { get; init; }
}

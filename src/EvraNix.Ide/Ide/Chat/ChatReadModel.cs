/*
 * Builds in-memory chat state from events passed to Handle: sessions keyed by chat id and created
 * empty on first lookup, session lists per repository, and a flat log of every tool invocation.
 * Chat events update a session's messages, token totals and processing flag. ToolInvoked events go
 * into the log and, when they came from chat, into a tool-invocation message placed just before
 * that chat's pending answer.
 */
using EvraNix.Ide.Git;
using MicroPlumberd;

namespace EvraNix.Ide.Chat;

public interface IChatReadModel
{
    ChatSession GetSession(ChatId chatId);
    ObservableCollection<ChatSession> GetSessionsForRepository(GitRepositoryId repositoryId);
    IReadOnlyList<ToolInvocationInfo> GetToolInvocations(string? tool);
}

/// <summary>Projects the chat events into sessions, per repository, and the log of tool invocations.</summary>
public sealed class ChatReadModel : IChatReadModel, IEventHandler
{
    /// <summary>
    /// Shared by GetSession and Handle, so a session fetched before any event is the same object
    /// that later events fill in.
    /// </summary>
    private readonly Dictionary<ChatId, ChatSession> _sessions = new();
    /// <summary>
    /// Returned collections are live: ChatSessionStarted adds to them, so anything bound to them
    /// sees new sessions.
    /// </summary>
    private readonly Dictionary<GitRepositoryId, ObservableCollection<ChatSession>> _byRepository = new();
    private readonly List<ToolInvocationInfo> _invocations = new();

    /// <summary>The session of that chat; an empty one until its first message.</summary>
    public ChatSession GetSession(ChatId chatId)
    {
        lock (_sessions)
        {
            if (!_sessions.TryGetValue(chatId, out var session))
                _sessions[chatId] = session = new ChatSession { ChatId = chatId };
            return session;
        }
    }

    public ObservableCollection<ChatSession> GetSessionsForRepository(GitRepositoryId repositoryId)
    {
        lock (_byRepository)
        {
            if (!_byRepository.TryGetValue(repositoryId, out var sessions))
                _byRepository[repositoryId] = sessions = new();
            return sessions;
        }
    }

    /// <summary>
    /// Filters by tool name (null for all), then reverses insertion order so the newest come first,
    /// returning a copy.
    /// </summary>
    public IReadOnlyList<ToolInvocationInfo> GetToolInvocations(string? tool)
    {
        lock (_invocations)
            return _invocations.Where(i => tool == null || i.ToolName == tool).Reverse().ToList();
    }

    public Task Handle(object id, object evt)
    {
        // Handled whatever the stream id is; the context's ChatId is a string and only one that
        // parses as a Guid links the invocation to a session.
        if (evt is ToolInvoked invoked)
        {
            lock (_invocations)
                _invocations.Add(invoked.Invocation);
            if (invoked.Context.Source == "chat" && Guid.TryParse(invoked.Context.ChatId, out var chat))
                AddToolInvocation(GetSession(new ChatId(chat)), invoked.Invocation);
            return Task.CompletedTask;
        }
        // Every other event is applied only when its stream id is a ChatId.
        if (id is not ChatId chatId)
            return Task.CompletedTask;
        var session = GetSession(chatId);
        switch (evt)
        {
            case ChatSessionStarted e:
                session.RepositoryId = e.RepositoryId;
                GetSessionsForRepository(e.RepositoryId).Add(session);
                break;
            case ChatMessageSent e:
                session.Messages.Add(new ChatMessage
                {
                    Id = e.MessageId, Role = ChatMessageRole.User, Content = e.Content, Timestamp = e.SentAt.ToLocalTime()
                });
                break;
            case ChatResponseStarted e:
                // The pending answer is marked Streaming; the cancel case and AddToolInvocation
                // find it by that status.
                session.IsProcessing = true;
                session.Messages.Add(new ChatMessage
                {
                    Id = e.MessageId, Role = ChatMessageRole.Assistant, Status = ChatMessageStatus.Streaming, Timestamp = e.StartedAt.ToLocalTime()
                });
                break;
            // A completion or failure whose message id is not in the session matches no case and
            // is ignored.
            case ChatResponseCompleted e when Find(session, e.MessageId) is { } message:
                message.Content = e.Content;
                message.Status = ChatMessageStatus.Completed;
                // Totals accumulate across answers and are reset only by ChatSessionCleared.
                session.TotalInputTokens += e.InputTokens;
                session.TotalOutputTokens += e.OutputTokens;
                session.IsProcessing = false;
                break;
            case ChatResponseFailed e when Find(session, e.MessageId) is { } message:
                Fail(message, e.Error);
                session.IsProcessing = false;
                break;
            case ChatInteractionsCanceled:
                // Fails every message still Streaming, whichever answer it belongs to.
                foreach (var message in session.Messages.Where(m => m.Status == ChatMessageStatus.Streaming))
                    Fail(message, "Canceled");
                session.IsProcessing = false;
                break;
            case ChatSessionCleared:
                // Clears messages and totals but keeps RepositoryId and the session's place in its
                // repository list.
                session.Messages.Clear();
                session.TotalInputTokens = session.TotalOutputTokens = 0;
                session.IsProcessing = false;
                break;
        }
        return Task.CompletedTask;
    }

    private static ChatMessage? Find(ChatSession session, Guid messageId) => session.Messages.FirstOrDefault(m => m.Id == messageId);

    private static void Fail(ChatMessage message, string error)
    {
        message.Status = ChatMessageStatus.Failed;
        message.ErrorMessage = error;
    }

    /// <summary>Adds the invocation to the tool message just before the pending answer, starting one if needed.</summary>
    private static void AddToolInvocation(ChatSession session, ToolInvocationInfo invocation)
    {
        // With no pending answer the invocation goes at the end. Example: [user, tools, pending]
        // gives index 2 and the invocation joins the tool message at 1; [user, pending] inserts a
        // new tool message at 1, index++ makes index 2, and the pending answer moves to 2.
        var pending = session.Messages.FindLastIndex(m => m.Status == ChatMessageStatus.Streaming);
        var index = pending < 0 ? session.Messages.Count : pending;
        if (index == 0 || session.Messages[index - 1].Kind != ChatMessageKind.ToolInvocation)
            session.Messages.Insert(index++, new ChatMessage
            {
                Id = Guid.NewGuid(), Kind = ChatMessageKind.ToolInvocation, Role = ChatMessageRole.Assistant, Timestamp = DateTime.Now
            });
        session.Messages[index - 1].ToolInvocations.Add(invocation);
    }
}

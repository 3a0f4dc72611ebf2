/*
 * Runs one chat turn per SendChatMessage against the chat's event stream. It records the session
 * start (on first use), the user message and a pending answer as events, then alternates model
 * requests and tool calls until the model replies without asking for a tool. The request combines
 * the optional per-chat system prompt, the completed text messages already projected by
 * ChatReadModel, and the new message with attached file contents inlined. A per-chat
 * CancellationTokenSource in _running links the running turn to CancelChatInteractions and
 * ClearChatSession, which cancel it and record the cancellation as an event.
 */
using System.Collections.Concurrent;
using EvraNix.Ide.Chat.Tools;
using EvraNix.Ide.Repositories;
using MicroPlumberd;
using Microsoft.Extensions.AI;
using AiChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Handles the chat commands: appends the user's message, asks the chat model with the session's
/// system prompt, its history and the attached files, lets the model call the registered tools,
/// and appends the answer with its token counts (or the failure).
/// </summary>
public sealed class ChatProcessor(
    IPlumberInstance plumber, ChatReadModel chats, IChatClient client, AiToolRegistry tools,
    IToolInvoker invoker, GitRepositoryReadModel repositories) :
    ICommandHandler<SendChatMessage>, ICommandHandler<ClearChatSession>, ICommandHandler<CancelChatInteractions>
{
    /// <summary>
    /// Caps model requests per turn; after this many responses in a row that each asked for tools,
    /// the turn ends with ChatResponseFailed.
    /// </summary>
    private const int MaxToolRounds = 8;
    /// <summary>
    /// Written by SetSessionPrompt and read on every message; a null or empty prompt adds no system
    /// message.
    /// </summary>
    private readonly ConcurrentDictionary<ChatId, string?> _prompts = new();
    /// <summary>
    /// Holds the token source of the turn in progress for each chat; a newer turn for the same chat
    /// overwrites the entry.
    /// </summary>
    private readonly ConcurrentDictionary<ChatId, CancellationTokenSource> _running = new();

    public void SetSessionPrompt(ChatId chatId, string? prompt) => _prompts[chatId] = prompt;

    public async Task Handle(object recipientId, SendChatMessage command)
    {
        var chatId = (ChatId)recipientId;
        var session = chats.GetSession(chatId);
        // A null RepositoryId means no ChatSessionStarted has been projected for this chat yet, so
        // the first message starts the session with the command's repository.
        if (session.RepositoryId is null)
            await plumber.AppendEvent(new ChatSessionStarted { RepositoryId = command.RepositoryId, StartedAt = DateTime.UtcNow }, chatId);

        var messages = new List<AiChatMessage>();
        if (_prompts.GetValueOrDefault(chatId) is { Length: > 0 } prompt)
            messages.Add(new AiChatMessage(ChatRole.System, prompt));
        // History is read before ChatMessageSent is appended, so the new message is not sent
        // twice; tool-invocation entries and failed or pending answers are left out.
        messages.AddRange(session.Messages
            .Where(m => m.Kind == ChatMessageKind.Text && m.Status == ChatMessageStatus.Completed)
            .Select(m => new AiChatMessage(m.Role == ChatMessageRole.User ? ChatRole.User : ChatRole.Assistant, m.Content)));
        // Only the model sees the inlined file contents; the event below stores the plain text and
        // the list of paths.
        messages.Add(new AiChatMessage(ChatRole.User, WithAttachments(command)));

        await plumber.AppendEvent(new ChatMessageSent
        {
            MessageId = Guid.NewGuid(), Content = command.Content, AttachedFilePaths = command.AttachedFilePaths, SentAt = DateTime.UtcNow
        }, chatId);
        var answerId = Guid.NewGuid();
        await plumber.AppendEvent(new ChatResponseStarted { MessageId = answerId, StartedAt = DateTime.UtcNow }, chatId);

        using var cancellation = new CancellationTokenSource();
        // Registered only after the events are appended, so a cancel arriving before this point
        // finds nothing to cancel.
        _running[chatId] = cancellation;
        try
        {
            var options = new ChatOptions { Tools = tools.Functions.Cast<AITool>().ToList() };
            long input = 0, output = 0;
            for (var round = 0; round < MaxToolRounds; round++)
            {
                var response = await client.GetResponseAsync(messages, options, cancellation.Token);
                // Checked after the await in case the client finished without observing the token.
                cancellation.Token.ThrowIfCancellationRequested();
                input += response.Usage?.InputTokenCount ?? 0;
                output += response.Usage?.OutputTokenCount ?? 0;
                // The assistant messages carrying the function calls go back into the history, so
                // the tool results added below answer calls the model can see.
                messages.AddRange(response.Messages);
                var calls = response.Messages.SelectMany(m => m.Contents).OfType<FunctionCallContent>().ToList();
                // A response with no function calls is the final answer, recorded with usage
                // summed over all rounds; rounds of 1200 and 1500 input tokens record 2700.
                if (calls.Count == 0)
                {
                    await plumber.AppendEvent(new ChatResponseCompleted
                    {
                        MessageId = answerId, Content = response.Text, InputTokens = (int)input, OutputTokens = (int)output, CompletedAt = DateTime.UtcNow
                    }, chatId);
                    return;
                }

                // All results of one round go into a single Tool message, each matched to its call
                // by CallId.
                var results = new AiChatMessage(ChatRole.Tool, []);
                foreach (var call in calls)
                {
                    object? result;
                    try
                    {
                        // Missing arguments become an empty dictionary; the context tags the
                        // invocation with this chat and answer so ChatReadModel can place it in
                        // the conversation.
                        result = await invoker.InvokeAsync(call.Name, call.Arguments ?? new Dictionary<string, object?>(),
                            new ToolInvocationContext(chatId.ToString(), answerId.ToString(), "chat"), cancellation.Token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failing tool does not end the turn; its message becomes the result so
                        // the model can react, while cancellation is let through to stop the turn.
                        result = "Error: " + ex.Message;
                    }
                    results.Contents.Add(new FunctionResultContent(call.CallId, result));
                }
                messages.Add(results);
                cancellation.Token.ThrowIfCancellationRequested();
            }
            // Reached only when every round requested tools; the general catch below turns this
            // into ChatResponseFailed.
            throw new InvalidOperationException($"The model asked for tools more than {MaxToolRounds} times in a row.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // CancelChatInteractions has already recorded the cancellation.
        }
        catch (Exception ex)
        {
            // Any other failure, including the tool-round limit, marks the pending answer failed
            // with the exception message.
            await plumber.AppendEvent(new ChatResponseFailed { MessageId = answerId, Error = ex.Message }, chatId);
        }
        finally
        {
            // The key-value overload removes the entry only while it still holds this source, so a
            // newer turn's source for the same chat stays registered.
            _running.TryRemove(new KeyValuePair<ChatId, CancellationTokenSource>(chatId, cancellation));
        }
    }

    public async Task Handle(object recipientId, ClearChatSession command)
    {
        // Cancels any running turn first, so its pending answer is marked canceled before the
        // messages are cleared.
        await Handle(recipientId, new CancelChatInteractions());
        await plumber.AppendEvent(new ChatSessionCleared { ClearedAt = DateTime.UtcNow }, recipientId);
    }

    public async Task Handle(object recipientId, CancelChatInteractions command)
    {
        // With no running turn nothing is written. Only this method records
        // ChatInteractionsCanceled; the turn's own catch stays silent when its token was canceled,
        // so one event is written per cancel.
        if (_running.TryGetValue((ChatId)recipientId, out var running))
        {
            running.Cancel();
            await plumber.AppendEvent(new ChatInteractionsCanceled { CanceledAt = DateTime.UtcNow }, recipientId);
        }
    }

    private string WithAttachments(SendChatMessage command)
    {
        var root = repositories.GetById(command.RepositoryId)?.LocalPath;
        // Without a known repository or any attachments the content is sent unchanged.
        if (root is null || command.AttachedFilePaths.IsDefaultOrEmpty)
            return command.Content;
        // Each file is read from disk relative to the repository root and appended in a fenced
        // block; a read failure throws out of Handle before ChatMessageSent is appended.
        return command.Content + string.Concat(command.AttachedFilePaths.Select(file =>
            $"\n\nAttached file {file}:\n```\n{File.ReadAllText(Path.Combine(root, file))}\n```"));
    }
}

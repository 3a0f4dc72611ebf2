/*
 * Drives the chat UI components through bUnit against a recording chat client, checking what
 * reaches the model and what the panels show. Each test adds a repository, renders ChatPanel, the
 * repository editor or a tool or usage panel, submits a message through the textarea and waits for
 * the rendered result. RecordingChatClient is registered as the IChatClient singleton, so every
 * non-streaming request lands in its Calls list. Its Block and Failure switches let a test hold an
 * answer so it can be cancelled, or make it fail. The usage tests also feed TokenUsageReadModel
 * directly with chat events to check its date buckets.
 */
using System.Runtime.CompilerServices;
using ChatModelStandIn;
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Blazor.Chat;
using EvraNix.Ide.Blazor.Events;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AiChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace EvraNix.Ide.Tests;

public class ChatTests : IdeTestContext
{
    /// <summary>
    /// One recorder per test class instance; xUnit creates a new instance for each test, so Calls
    /// starts empty in every test.
    /// </summary>
    private readonly RecordingChatClient _model = new(new StandInChatClient());

    /// <summary>
    /// The same recorder object is the IChatClient every rendered component gets, which lets the
    /// tests read _model.Calls and flip Block or Failure mid-test.
    /// </summary>
    protected override void ConfigureServices(IServiceCollection services) => services.AddSingleton<IChatClient>(_model);

    /// <summary>
    /// A single readme whose body text is later looked for inside the request sent to the model.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new() { ["README.md"] = "# Demo\nThe demo readme.\n" };

    /// <summary>
    /// Cascades a ChatContext with the repository id, the chat id and an empty callback;
    /// appendDirectly and prompt map to the panel's AppendDirectly and SystemPrompt parameters.
    /// </summary>
    private IRenderedComponent<ChatPanel> RenderChat(GitRepositoryEntity repo, ChatId chatId, bool appendDirectly = false, string? prompt = null) =>
        Render<ChatPanel>(p => p
            .AddCascadingValue(new ChatContext(repo.Id, chatId, () => { }))
            .Add(c => c.AppendDirectly, appendDirectly)
            .Add(c => c.SystemPrompt, prompt));

    /// <summary>
    /// Types the text and then raises an Enter key-up on the textarea, which is how every test here
    /// submits a message.
    /// </summary>
    private static void Send(IRenderedComponent<ChatPanel> chat, string text)
    {
        chat.Find("textarea").Input(text);
        chat.Find("textarea").KeyUp(new KeyboardEventArgs { Key = "Enter" });
    }

    [Fact]
    public async Task A_message_goes_to_the_model_with_the_prompt_and_the_chosen_file_and_the_answer_shows()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        var chat = RenderChat(repo, ChatId.New(), prompt: "Answer briefly.");
        // Publishing the selection before sending is what puts the readme into the request, as the
        // check on the last sent message shows.
        await chat.InvokeAsync(() => Get<IEventAggregator>().GetEvent<FileSelectedEvent>()
            .Publish(new FileSelectedEvent { Path = repo.Id + (RelativePath)"README.md" }));

        Send(chat, "What is this?");

        chat.WaitForAssertion(() => Assert.Contains("You asked: \"What is this?\"", chat.FindAll(".message-content")[^1].TextContent));
        // Exactly one model call; its first message is the system prompt and its last carries the
        // chosen file's text.
        var sent = Assert.Single(_model.Calls);
        Assert.Equal(ChatRole.System, sent[0].Role);
        Assert.Equal("Answer briefly.", sent[0].Text);
        Assert.Contains("The demo readme.", sent[^1].Text);

        // After StartNewChat the second request still opens with the same system prompt, so the
        // prompt is not tied to the first session.
        chat.Instance.Context.StartNewChat();
        chat.Render();
        Send(chat, "And now?");
        chat.WaitForAssertion(() => Assert.Equal(2, _model.Calls.Count));
        Assert.Equal("Answer briefly.", _model.Calls[1][0].Text);
    }

    [Fact]
    public async Task Appended_directly_a_message_shows_without_the_model()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        var chat = RenderChat(repo, ChatId.New(), appendDirectly: true);

        Send(chat, "Just a note");

        chat.WaitForAssertion(() => Assert.Contains("Just a note", chat.Markup));
        // With AppendDirectly the message appears but the recorder saw no call at all.
        Assert.Empty(_model.Calls);
    }

    [Fact]
    public async Task The_stop_button_cancels_a_running_answer_and_a_failing_model_gives_a_failed_message()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        // Block makes the next GetResponseAsync wait until its token is cancelled, so the stop
        // button stays visible long enough to click.
        _model.Block = true;
        var chat = RenderChat(repo, ChatId.New());

        Send(chat, "Think long");
        // Retried until the stop overlay has rendered and its button can be clicked.
        chat.WaitForAssertion(() => chat.Find(".stop-button-overlay button").Click());

        // Cancelling ends in an alert containing Canceled and removes the overlay.
        chat.WaitForAssertion(() => Assert.Contains("Canceled", chat.Find(".mud-alert").TextContent));
        Assert.Empty(chat.FindAll(".stop-button-overlay"));

        // Unblocked, the next call is still recorded and then throws; the exception's message
        // appears in the newest alert.
        _model.Block = false;
        _model.Failure = new InvalidOperationException("model unavailable");
        Send(chat, "Again");
        chat.WaitForAssertion(() => Assert.Contains("model unavailable", chat.FindAll(".mud-alert")[^1].TextContent));
    }

    [Fact]
    public async Task A_tool_the_model_calls_shows_as_a_bubble_with_its_details()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        // Dialogs opened from the chat render inside these providers, so the dialog is looked up
        // on provider, not on chat.
        var provider = RenderProviders();
        var chat = RenderChat(repo, ChatId.New());

        // The assertions show this request produces a ListFiles call with repository demo, whose
        // listing ends up both in the answer and in a ToolInvocationBubble.
        Send(chat, "Please ListFiles repository=demo");

        chat.WaitForAssertion(() => Assert.Contains("README.md", chat.FindAll(".message-content")[^1].TextContent));
        var bubble = chat.FindComponent<ToolInvocationBubble>();
        Assert.Contains("ListFiles", bubble.Markup);
        // Clicking the bubble's chip opens a dialog with the arguments and, in its pre block, the
        // tool result.
        bubble.Find(".mud-chip").Click();
        provider.WaitForAssertion(() => Assert.Contains("repository", provider.Find(".mud-dialog").TextContent));
        Assert.Contains("README.md", provider.Find(".mud-dialog pre").TextContent);

        // A folder of .. is refused, and the refusal text comes back in the answer instead of
        // failing the chat.
        Send(chat, "Please ListFiles repository=demo folder=..");
        chat.WaitForAssertion(() => Assert.Contains("Error: '..' is not a folder of demo", chat.FindAll(".message-content")[^1].TextContent));
    }

    [Fact]
    public async Task The_repository_editor_chat_pane_switches_starts_and_clears_sessions()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        Render<MudPopoverProvider>();
        var editor = Render<EvraNix.Ide.Blazor.RepositoryEditor.RepositoryEditor>(p => p.Add(e => e.RepositoryId, repo.Id));
        // The list is read once and checked again later; its Count reaching 2 shows it is the read
        // model's live list, not a copy.
        var sessions = Get<ChatReadModel>().GetSessionsForRepository(repo.Id);

        Send(editor.FindComponent<ChatPanel>(), "First chat");
        editor.WaitForAssertion(() => Assert.Contains("You asked: \"First chat\"", editor.FindAll(".message-content")[^1].TextContent));
        var first = Assert.Single(sessions);
        // The pane's token counter shows the first session's totals in the form N in / M out.
        editor.WaitForAssertion(() => Assert.Contains($"{first.TotalInputTokens} in / {first.TotalOutputTokens} out", editor.Markup));

        // The button is found by a fragment of its icon path; clicking it leaves an empty pane
        // with 0 in / 0 out, and the next message goes to a new session.
        editor.FindAll("button").First(b => b.InnerHtml.Contains("M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z")).Click();
        editor.WaitForAssertion(() => Assert.Contains("No messages yet", editor.Markup));
        Assert.Contains("0 in / 0 out", editor.Markup);
        Send(editor.FindComponent<ChatPanel>(), "Second chat");
        editor.WaitForAssertion(() => Assert.Equal(2, sessions.Count));
        // The session selector lists the newer session first, and a session takes its display name
        // from its first message.
        Assert.Equal([sessions[1].ChatId, first.ChatId], editor.FindComponents<MudSelectItem<ChatId>>().Select(i => i.Instance.Value));
        Assert.Equal("Second chat", sessions[1].DisplayName);

        // Choosing the first session by raising the select's ValueChanged brings its messages back
        // into the ChatPanel.
        await editor.InvokeAsync(() => editor.FindComponent<MudSelect<ChatId>>().Instance.ValueChanged.InvokeAsync(first.ChatId));
        editor.WaitForAssertion(() => Assert.Contains("First chat", editor.FindComponent<ChatPanel>().Markup));
        // Another icon-matched button empties the current session; first.Messages being empty
        // shows the read model's own session object is cleared.
        editor.FindAll("button").First(b => b.InnerHtml.Contains("M15 16h4v2h-4z")).Click();
        editor.WaitForAssertion(() => Assert.Contains("No messages yet", editor.Markup));
        Assert.Empty(first.Messages);
    }

    [Fact]
    public async Task Tools_can_be_invoked_by_hand_and_every_invocation_is_logged()
    {
        await AddRepositoryAsync("demo", Files);
        var provider = RenderProviders();
        // Renders the tool explorer for a chat id of manual, outside any ChatPanel.
        var explorer = Render<AiToolsExplorer>(p => p.Add(e => e.ChatId, "manual"));

        // The last Invoke button opens InvokeToolDialog for ListFiles, whose argument description
        // names the repository parameter.
        explorer.FindAll("button").Last(b => b.TextContent.Contains("Invoke")).Click();
        provider.WaitForState(() => provider.FindComponents<InvokeToolDialog>().Count == 1);
        var dialog = provider.FindComponent<InvokeToolDialog>();
        Assert.Contains("The repository's name", dialog.Markup);
        // Fields are set by raising ValueChanged: the first is the repository name, the second the
        // optional folder, set to an empty string.
        await dialog.InvokeAsync(() => dialog.FindComponents<MudTextField<string>>()[0].Instance.ValueChanged.InvokeAsync("demo"));
        await dialog.InvokeAsync(() => dialog.FindComponents<MudTextField<string>>()[1].Instance.ValueChanged.InvokeAsync("")); // the optional folder, emptied
        // The dialog's last button runs the tool; a success shows the JSON result containing
        // "README.md", a missing repository shows an error alert.
        dialog.FindAll("button").Last().Click();
        dialog.WaitForAssertion(() => Assert.Contains("\"README.md\"", dialog.Find("pre").TextContent));
        await dialog.InvokeAsync(() => dialog.FindComponents<MudTextField<string>>()[0].Instance.ValueChanged.InvokeAsync("missing"));
        dialog.FindAll("button").Last().Click();
        dialog.WaitForAssertion(() => Assert.Contains("No repository named 'missing'", dialog.Find(".mud-alert").TextContent));

        // Both hand-made invocations are in ListFiles' log: two rows, one marked as an error, and
        // the first row is the later, failed one, so the newest is listed first.
        var list = Render<AiToolsList>();
        list.FindAll("div[style*='cursor: pointer']").Single(d => d.TextContent.Contains("ListFiles")).Click();
        var log = list.FindComponent<ToolInvocationLog>();
        Assert.Equal(2, log.FindAll("tbody tr").Count);
        Assert.Single(log.FindAll("tbody tr .mud-error-text"));
        // Clicking a row opens ToolInvocationDialog with that invocation's error text.
        log.FindAll("tbody tr")[0].Click();
        provider.WaitForAssertion(() => Assert.Contains("No repository named 'missing'", provider.FindComponent<ToolInvocationDialog>().Markup));
    }

    [Fact]
    public async Task Token_usage_panel_follows_the_answers_of_its_repository()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        // The panel is rendered before any answer exists, so the check below shows it updates as
        // answers complete.
        var panel = Render<TokenUsagePanel>(p => p.Add(t => t.RepositoryId, repo.Id));
        var chat = RenderChat(repo, ChatId.New());

        Send(chat, "Count my tokens");
        chat.WaitForAssertion(() => Assert.Contains("You asked", chat.Markup));

        var stats = Get<TokenUsageReadModel>().GetStats(repo.Id);
        // After one answer the fifth h6 reads 1 and the second h6 equals the read model's total
        // token count.
        panel.WaitForAssertion(() => Assert.Equal("1", panel.FindAll(".mud-typography-h6")[4].TextContent));
        Assert.Equal(stats.TotalUsage.TotalTokens.ToString(), panel.FindAll(".mud-typography-h6")[1].TextContent);
        // Cost is 3 per million input tokens plus 15 per million output tokens; for example 1000
        // in and 200 out give 0.003 + 0.003 = 0.006.
        Assert.Equal(stats.TotalUsage.InputTokens * 3m / 1_000_000 + stats.TotalUsage.OutputTokens * 15m / 1_000_000, stats.TotalUsage.EstimatedCostUsd);
    }

    [Fact]
    public async Task Usage_is_bucketed_by_day_and_repository()
    {
        var usage = Get<TokenUsageReadModel>();
        GitRepositoryId mine = new("mine"), other = new("other");
        ChatId a = ChatId.New(), b = ChatId.New();
        // Starting each session ties chat a to repository mine and chat b to other; usage of b
        // must not appear in mine's stats.
        await usage.Handle(a, new ChatSessionStarted { RepositoryId = mine });
        await usage.Handle(b, new ChatSessionStarted { RepositoryId = other });
        // Each entry is (chat, days ago, input tokens), recorded as one completed response with
        // one output token.
        foreach (var (chat, daysAgo, tokens) in new[] { (a, 0, 10), (a, 3, 20), (a, 20, 40), (a, 45, 80), (b, 0, 1000) })
            await usage.Handle(chat, new ChatResponseCompleted { Content = "", InputTokens = tokens, OutputTokens = 1, CompletedAt = DateTime.UtcNow.AddDays(-daysAgo) });

        var stats = usage.GetStats(mine);

        // For mine: today 10; last 7 days 10+20 = 30; last 30 days adds 40 = 70; total adds 80 =
        // 150; 4 requests. The 1000 of chat b are left out.
        Assert.Equal((10, 30, 70, 150, 4), (stats.TodayUsage.InputTokens, stats.Last7DaysUsage.InputTokens, stats.Last30DaysUsage.InputTokens, stats.TotalUsage.InputTokens, stats.TotalRequests));
        // The daily breakdown has 30 entries, the last being today with 10 input plus 1 output =
        // 11 tokens.
        Assert.Equal(30, stats.DailyBreakdown.Count);
        Assert.Equal(11, stats.DailyBreakdown[^1].Usage.TotalTokens);
    }

    [Fact]
    public void Message_bubbles_show_streaming_and_failed_states()
    {
        // A streaming bubble shows a progress bar with its partial content; a failed one shows
        // ErrorMessage in an alert even with empty content.
        var streaming = Render<MessageBubble>(p => p.Add(m => m.Sender, "AI").Add(m => m.Content, "Partial").Add(m => m.IsStreaming, true));
        var failed = Render<MessageBubble>(p => p.Add(m => m.Sender, "AI").Add(m => m.Content, "").Add(m => m.IsFailed, true).Add(m => m.ErrorMessage, "Boom"));

        Assert.NotNull(streaming.Find(".mud-progress-linear"));
        Assert.Contains("Partial", streaming.Markup);
        Assert.Contains("Boom", failed.Find(".mud-alert").TextContent);
    }

    /// <summary>Records what reaches the model; can hold the answer until cancelled, or fail.</summary>
    private sealed class RecordingChatClient(IChatClient inner) : IChatClient
    {
        /// <summary>
        /// Each call's messages are copied into a new list when the call is made.
        /// </summary>
        public List<List<AiChatMessage>> Calls { get; } = new();
        public bool Block { get; set; }
        public Exception? Failure { get; set; }

        public async Task<ChatResponse> GetResponseAsync(IEnumerable<AiChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        {
            // Recording comes first, so blocked and failing calls still count in Calls.
            Calls.Add(messages.ToList());
            // Task.Delay with an infinite timeout ends only when the token is cancelled, throwing
            // TaskCanceledException back to the caller.
            if (Block)
                await Task.Delay(Timeout.Infinite, cancellationToken);
            // Failure is thrown only for unblocked calls, since a blocked call leaves by
            // cancellation.
            if (Failure != null)
                throw Failure;
            return await inner.GetResponseAsync(messages, options, cancellationToken);
        }

        /// <summary>
        /// Streaming requests go straight to the inner client: they are neither recorded, held nor
        /// failed.
        /// </summary>
        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<AiChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
            inner.GetStreamingResponseAsync(messages, options, cancellationToken);

        /// <summary>
        /// No services are exposed, whatever type is asked for.
        /// </summary>
        public object? GetService(Type serviceType, object? serviceKey = null) => null;

        /// <summary>
        /// Disposing does not dispose the inner client.
        /// </summary>
        public void Dispose() { }
    }
}

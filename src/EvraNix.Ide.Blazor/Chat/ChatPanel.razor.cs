/*
 * Renders one chat session as a virtualized message list, an optional attached-file chip and an
 * input box, with a stop button overlaid while the session is processing. The cascading
 * ChatContext chooses the chat and repository. OnParametersSet reloads the session from
 * ChatReadModel and passes the system prompt to ChatProcessor when the prompt or chat changes.
 * File-selected events for the same repository store a local path, and the next message sent
 * attaches it as a repository-relative path. Sending, clearing and canceling either append events
 * to the store through Plumber or send commands on the command bus, depending on AppendDirectly.
 */
using System.Collections.Immutable;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using EvraNix.EventAggregator;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Repositories;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Chat;

/// <summary>
/// Implements IDisposable so that the file-selection subscription opened in OnInitialized is
/// released when the component is removed.
/// </summary>
public class ChatPanel : ComponentBase, IDisposable
{
    [Inject] private ChatProcessor ChatProcessor { get; set; } = null!;
    [Inject] private IGitPath GitPathResolver { get; set; } = null!;
    [Inject] private GitRepositoryReadModel RepositoryModel { get; set; } = null!;
    [Inject] private ChatReadModel ChatModel { get; set; } = null!;
    [Inject] private IEventAggregator EventAggregator { get; set; } = null!;
    [Inject] private MicroPlumberd.IPlumberInstance Plumber { get; set; } = null!;
    [Inject] private MicroPlumberd.ICommandBus CommandBus { get; set; } = null!;

    [CascadingParameter] public ChatContext Context { get; set; } = null!;

    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// When true, bypasses the ChatProcessor (and its LLM) and appends chat
    /// events directly to the store.
    /// </summary>
    [Parameter] public bool AppendDirectly { get; set; }

    /// <summary>
    /// System prompt applied to this panel's chat session. Only applied when it
    /// differs from the prompt applied last, or the panel shows another chat.
    /// </summary>
    [Parameter] public string? SystemPrompt { get; set; }

    /// <summary>
    /// Absolute local path of the last selected file. It is reset after a send completes and when
    /// the chip is closed.
    /// </summary>
    private string? _selectedFile;
    /// <summary>
    /// Assigned in OnParametersSet, which runs before the first render; BuildRenderTree reads
    /// Messages from it with the null-forgiving operator.
    /// </summary>
    private ChatSession? _session;
    private SubscriptionToken? _fileSelectedSubscription;
    /// <summary>
    /// Together with _promptChatId, this records what was last passed to SetSessionPrompt, so
    /// re-renders with unchanged parameters don't call it again.
    /// </summary>
    private string? _appliedSystemPrompt;
    private ChatId? _promptChatId;

    /// <summary>
    /// Sequence numbers are fixed constants, so the renderer can match each conditional block
    /// across renders whether or not it was emitted last time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "chat-panel " + Class);
        builder.AddComponentParameter(3, "Style", "display: flex; flex-direction: column; height: 100%;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<VirtualizedChatView<ChatMessage>>(5);
            content.AddComponentParameter(6, "Items", _session!.Messages);
            content.AddAttribute(7, "ChildContent", (RenderFragment<ChatMessage>)(msg => message =>
            {
                message.OpenComponent<ChatMessageView>(8);
                message.AddComponentParameter(9, "Message", msg);
                message.CloseComponent();
            }));
            content.CloseComponent();

            // The chip shows only the file name, while the full path stays in _selectedFile for
            // the send.
            if (_selectedFile != null)
            {
                content.OpenElement(10, "div");
                content.AddAttribute(11, "style", "padding: 8px 12px; border-top: 1px solid var(--mud-palette-divider);");
                content.OpenComponent<MudChip<string>>(12);
                content.AddComponentParameter(13, "Size", Size.Small);
                content.AddComponentParameter(14, "Color", Color.Info);
                // Closing the chip runs ClearSelectedFile through an EventCallback, which
                // re-renders this component afterwards, so the chip disappears.
                content.AddComponentParameter(15, "OnClose",
                    EventCallback.Factory.Create<MudChip<string>>(this, ClearSelectedFile));
                content.AddAttribute(16, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.AddContent(17, Path.GetFileName(_selectedFile));
                }));
                content.CloseComponent();
                content.CloseElement();
            }

            content.OpenElement(18, "div");
            content.AddAttribute(19, "style", "border-top: 1px solid var(--mud-palette-divider); padding: 12px 12px 0 12px; position: relative;");
            content.OpenComponent<ChatInput>(20);
            content.AddComponentParameter(21, "Placeholder", "Ask about your code...");
            content.AddComponentParameter(22, "OnSend", EventCallback.Factory.Create<string>(this, OnMessageSend));
            content.AddComponentParameter(23, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
            content.CloseComponent();

            // The stop button appears only while the session reports processing; a null session
            // shows no button.
            if (_session?.IsProcessing == true)
            {
                content.OpenElement(24, "div");
                content.AddAttribute(25, "class", "stop-button-overlay");
                content.OpenComponent<MudIconButton>(26);
                content.AddComponentParameter(27, "Icon", Icons.Material.Filled.Stop);
                content.AddComponentParameter(28, "Color", Color.Error);
                content.AddComponentParameter(29, "Size", Size.Medium);
                content.AddComponentParameter(30, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, CancelInteractions));
                content.CloseComponent();
                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
        // The overlay class is absolutely positioned inside the input container, which is made
        // position: relative above.
        builder.AddMarkupContent(31, "\n\n");
        builder.AddMarkupContent(32, "<style>\n    .stop-button-overlay {\n        position: absolute;\n        right: 24px;\n        bottom: 24px;\n        background: var(--mud-palette-surface);\n        border-radius: 50%;\n        box-shadow: 0 2px 4px rgba(0, 0, 0, 0.3);\n    }\n</style>");
    }

    protected override void OnInitialized()
    {
        // The filter drops events from other repositories. Context is read as each event arrives,
        // so a repository change applies without resubscribing.
        _fileSelectedSubscription = EventAggregator
            .GetEvent<Events.FileSelectedEvent>()
            .Subscribe(OnFileSelected, ThreadOption.UIThread, true,
                e => e.Path.RepositoryId == Context.RepositoryId);
    }

    protected override void OnParametersSet()
    {
        // Reloaded on every parameter update, so selecting another chat in ChatContext shows that
        // session on the next render.
        _session = ChatModel.GetSession(Context.ChatId);

        // Example: prompt "A" applied for chat 1, then chat 2 is shown with the same prompt; the
        // chat ids differ, so chat 2 also receives "A". A prompt changing to null is passed on as
        // null.
        if (SystemPrompt != _appliedSystemPrompt || Context.ChatId != _promptChatId)
        {
            ChatProcessor.SetSessionPrompt(Context.ChatId, SystemPrompt);
            _appliedSystemPrompt = SystemPrompt;
            _promptChatId = Context.ChatId;
        }
    }

    private void OnFileSelected(Events.FileSelectedEvent e)
    {
        // Convert git path to local path for attachment
        _selectedFile = GitPathResolver.Resolve(e.Path);
        // The event arrives outside a Blazor event handler, so the re-render must be requested
        // explicitly.
        StateHasChanged();
    }

    private async Task OnMessageSend(string message)
    {
        // Stays empty when no file is selected or the repository is not found in the read model.
        var attachedFiles = ImmutableArray<string>.Empty;
        if (_selectedFile != null)
        {
            // _selectedFile is already an absolute path, get repo path for relative conversion
            var repo = RepositoryModel.GetById(Context.RepositoryId);
            if (repo != null)
            {
                // Example: LocalPath C:\repo and file C:\repo\src\a.cs give src\a.cs.
                var relativePath = Path.GetRelativePath(repo.LocalPath, _selectedFile);
                attachedFiles = ImmutableArray.Create(relativePath);
            }
        }

        if (AppendDirectly)
        {
            // An empty session gets a ChatSessionStarted event carrying the repository id before
            // its first message.
            if (_session!.Messages.Count == 0)
            {
                await Plumber.AppendEvent(new ChatSessionStarted
                {
                    RepositoryId = Context.RepositoryId,
                    StartedAt = DateTime.UtcNow
                }, Context.ChatId);
            }
            await Plumber.AppendEvent(new ChatMessageSent
            {
                MessageId = Guid.NewGuid(),
                Content = message,
                AttachedFilePaths = attachedFiles,
                SentAt = DateTime.UtcNow
            }, Context.ChatId);
        }
        else
        {
            // In command mode the repository id travels with every message instead of in a
            // separate start event.
            await CommandBus.SendAsync(Context.ChatId, new SendChatMessage
            {
                RepositoryId = Context.RepositoryId,
                Content = message,
                AttachedFilePaths = attachedFiles
            });
        }

        // Reached only if the append or send did not throw, so a failed send keeps the attachment
        // for a retry.
        _selectedFile = null;
    }

    private async Task ClearChat()
    {
        if (AppendDirectly)
        {
            await Plumber.AppendEvent(new ChatSessionCleared { ClearedAt = DateTime.UtcNow }, Context.ChatId);
        }
        else
        {
            await CommandBus.SendAsync(Context.ChatId, new ClearChatSession());
        }
    }

    /// <summary>
    /// Used by the stop button and, while processing, by the input's cancel.
    /// </summary>
    private async Task CancelInteractions()
    {
        if (AppendDirectly)
        {
            await Plumber.AppendEvent(new ChatInteractionsCanceled { CanceledAt = DateTime.UtcNow }, Context.ChatId);
        }
        else
        {
            await CommandBus.SendAsync(Context.ChatId, new CancelChatInteractions());
        }
    }

    /// <summary>
    /// A cancel from the input with nothing running sends no event or command.
    /// </summary>
    private async Task OnCancel()
    {
        if (_session?.IsProcessing == true)
        {
            await CancelInteractions();
        }
    }

    private void ClearSelectedFile()
    {
        _selectedFile = null;
    }

    public void Dispose()
    {
        // Null-conditional because the token is only set in OnInitialized.
        _fileSelectedSubscription?.Dispose();
    }
}

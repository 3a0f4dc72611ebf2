/*
 * Hosts a repository editing view made of a toolbar, a resizable file explorer beside a tabbed
 * editor, and an optional chat pane on the right, all built by hand in BuildRenderTree. File opens
 * arrive by two routes: the explorer's selected-path callback is forwarded to the parent, while
 * FileSelectedEvent messages from the event aggregator, filtered to this repository, open tabs in
 * the captured EditorTabContainer. Save, open and close calls are passed through to that container
 * and do nothing until it has been captured on first render. Chat state lives in a ChatContext
 * rebuilt on every parameter set from the remembered _chatId, and token-usage notifications
 * trigger re-renders so the in/out counters stay current.
 */
using Humanizer;
using MicroPlumberd;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using EvraNix.Ide.Chat;
using MudBlazor;
using EvraNix.Ide.Blazor.Editor;
using EvraNix.Ide.Blazor.Events;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using EvraNix.Ide.Blazor.Chat;
using EvraNix.EventAggregator;

namespace EvraNix.Ide.Blazor.RepositoryEditor;

public class RepositoryEditor : ComponentBase, IDisposable, IRepositoryEditorActions
{
    /// <summary>
    /// SVG path markup passed as the Icon value of MudIcon and MudIconButton, so no icon font or
    /// asset lookup is needed.
    /// </summary>
    private const string FolderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>";
    private const string SaveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";
    private const string SaveAllIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 12v7H5v-7H3v7c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2v-7h-2zm-6 .67l2.59-2.58L17 11.5l-5 5-5-5 1.41-1.41L11 12.67V3h2z\"/>";
    private const string ChatIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM6 9h12v2H6V9zm8 5H6v-2h8v2zm4-6H6V6h12v2z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string ClearIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 16h4v2h-4zm0-8h7v2h-7zm0 4h6v2h-6zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM14 5h-3l-1-1H6L5 5H2v2h12z\"/>";
    /// <summary>
    /// Inline style shared by the main toolbar and the chat toolbar to draw a theme-coloured line
    /// under each.
    /// </summary>
    private const string DividerBorder = "border-bottom: 1px solid var(--mud-palette-divider);";

    /// <summary>
    /// Filled by the component reference capture in the editor panel, so it stays null until the
    /// first render completes; every pass-through method checks it and silently does nothing while
    /// it is null.
    /// </summary>
    private EditorTabContainer? _editorTabContainer;
    /// <summary>
    /// Survives re-creation of _chatContext: OnChatChanged copies the context's current id back
    /// here, so a new context built in OnParametersSet keeps the chat the user switched to.
    /// </summary>
    private ChatId _chatId = ChatId.New();
    private bool _isChatVisible;
    /// <summary>
    /// Ensures ShowChatDefault is applied only the first time, so a later toggle is not reset by
    /// it.
    /// </summary>
    private bool _chatVisibilityInitialized;
    private SubscriptionToken? _fileSelectedSubscription;
    private GitRepositoryEntity? _entity;
    private ChatContext? _chatContext;
    private ChatSession? _currentSession;

    [Inject]
    private ICommandBus CommandBus { get; set; } = null!;

    [Inject]
    private IChatReadModel ChatModel { get; set; } = null!;

    [Inject]
    private TokenUsageReadModel UsageModel { get; set; } = null!;

    [Inject]
    private EvraNix.Ide.Repositories.GitRepositoryReadModel RepositoryModel { get; set; } = null!;

    [Inject]
    private EvraNix.EventAggregator.IEventAggregator EventAggregator { get; set; } = null!;

    [Parameter]
    public GitRepositoryId RepositoryId { get; set; }

    [Parameter]
    public bool IsReadOnly { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    [Parameter]
    public bool ShowChatDefault { get; set; } = true;

    [Parameter]
    public GitPath? SelectedPath { get; set; }

    [Parameter]
    public EventCallback<GitPath?> SelectedPathChanged { get; set; }

    [Parameter]
    public EventCallback<GitPath> OnFileOpened { get; set; }

    [Parameter]
    public EventCallback<ContentChangedEventArgs> OnContentChanged { get; set; }

    [Parameter]
    public RenderFragment<IRepositoryEditorActions>? ToolBarContent { get; set; }

    public string RepositoryName => _entity?.Name ?? "Repository";

    /// <summary>
    /// Asks the tab container on each read; before the container is captured this reports false,
    /// which keeps both save buttons disabled.
    /// </summary>
    public bool HasUnsavedChanges => _editorTabContainer?.HasUnsavedChanges() ?? false;

    public bool IsChatVisible => _isChatVisible;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants rather than counters so Blazor's diffing can match
        // frames between renders; reusing or reordering them would break that matching.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "repository-editor " + Class);
        builder.AddAttribute(2, "style", "display: flex; flex-direction: column; " + Style);

        if (ToolBarContent is not null)
        {
            // The custom toolbar receives this component as IRepositoryEditorActions, so it can
            // call save, open, close and chat toggling without the default buttons.
            builder.AddContent(4, ToolBarContent(this));
        }
        else
        {
            builder.OpenComponent<MudToolBar>(5);
            builder.AddComponentParameter(6, "Dense", true);
            builder.AddComponentParameter(7, "Style", DividerBorder);
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildDefaultToolBar);
            builder.CloseComponent();
        }

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "style", "flex: 1; min-height: 0; display: flex; height: 100%;");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "style", "flex: 1; min-width: 0;");
        // First panel starts 280px wide and can be dragged between 200px and 500px; the editor
        // takes the remaining width.
        builder.OpenComponent<EvraNix.Blazor.Splitter.Splitter>(59);
        builder.AddComponentParameter(60, "Orientation", EvraNix.Blazor.Splitter.Orientation.Horizontal);
        builder.AddComponentParameter(61, "Size", "280px");
        builder.AddComponentParameter(62, "Min1", "200px");
        builder.AddComponentParameter(63, "Max1", "500px");
        builder.AddComponentParameter(64, "BarColor", "var(--mud-palette-divider)");
        builder.AddComponentParameter(65, "FirstPanel", (RenderFragment)(explorer =>
        {
            explorer.OpenComponent<FileExplorer.FileExplorer>(66);
            explorer.AddComponentParameter(67, "RepositoryId", RepositoryId);
            explorer.AddComponentParameter(68, "SelectedFilePath", SelectedPath);
            // The explorer's selection is not handled here beyond forwarding it to the parent's
            // SelectedPathChanged, which supports two-way binding of SelectedPath.
            explorer.AddComponentParameter(69, "SelectedFilePathChanged",
                EventCallback.Factory.Create<GitPath?>(this, OnSelectedPathChanged));
            explorer.CloseComponent();
        }));
        builder.AddComponentParameter(70, "SecondPanel", (RenderFragment)(editor =>
        {
            editor.OpenComponent<EditorTabContainer>(71);
            editor.AddComponentParameter(72, "RepositoryId", RepositoryId);
            editor.AddComponentParameter(73, "IsReadOnly", IsReadOnly);
            editor.AddComponentParameter(74, "OnContentChanged",
                EventCallback.Factory.Create<ContentChangedEventArgs>(this, OnEditorContentChanged));
            // Captures the container instance that every save, open and close method delegates to.
            editor.AddComponentReferenceCapture(75, component => _editorTabContainer = (EditorTabContainer)component);
            editor.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The pane is a fixed 500px that never shrinks; hiding it removes the ChatSelect and
        // ChatPanel components from the tree rather than only hiding them.
        if (_isChatVisible)
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "style", "width: 500px; flex-shrink: 0; border-left: 1px solid var(--mud-palette-divider); height: 100%; overflow: hidden;");
            builder.OpenComponent<CascadingValue<ChatContext>>(79);
            // ChatSelect and ChatPanel declare no parameters here, so they receive the current
            // ChatContext only through this cascading value.
            builder.AddComponentParameter(80, "Value", _chatContext);
            builder.AddComponentParameter(81, "ChildContent", (RenderFragment)BuildChatPane);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // First call closes the row container holding explorer, editor and chat; the second closes
        // the outer repository-editor div.
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildDefaultToolBar(RenderTreeBuilder toolbar)
    {
        toolbar.OpenComponent<MudIcon>(9);
        toolbar.AddComponentParameter(10, "Icon", FolderIcon);
        toolbar.AddComponentParameter(11, "Size", Size.Small);
        toolbar.AddComponentParameter(12, "Class", "mr-2");
        toolbar.CloseComponent();

        toolbar.OpenComponent<MudText>(14);
        toolbar.AddComponentParameter(15, "Typo", Typo.subtitle2);
        toolbar.AddComponentParameter(16, "ChildContent", (RenderFragment)(title => title.AddContent(17, RepositoryName)));
        toolbar.CloseComponent();

        toolbar.OpenComponent<MudSpacer>(19);
        toolbar.CloseComponent();

        toolbar.OpenComponent<MudButtonGroup>(21);
        toolbar.AddComponentParameter(22, "Variant", Variant.Text);
        toolbar.AddComponentParameter(23, "Size", Size.Small);
        toolbar.AddComponentParameter(24, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<MudTooltip>(25);
            group.AddComponentParameter(26, "Text", "Save Current File (Ctrl+S)");
            group.AddComponentParameter(27, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(28);
                tooltip.AddComponentParameter(29, "Icon", SaveIcon);
                // Callbacks created with this component as receiver make Blazor re-render it after
                // the handler finishes, so button states refresh after a save.
                tooltip.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCurrentFileAsync));
                // Evaluated at render time from HasUnsavedChanges; the button only updates when
                // this component re-renders, such as after a file-selected event or a click.
                tooltip.AddComponentParameter(31, "Disabled", !HasUnsavedChanges || IsReadOnly);
                tooltip.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<MudTooltip>(33);
            group.AddComponentParameter(34, "Text", "Save All");
            group.AddComponentParameter(35, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(36);
                tooltip.AddComponentParameter(37, "Icon", SaveAllIcon);
                tooltip.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAllFilesAsync));
                tooltip.AddComponentParameter(39, "Disabled", !HasUnsavedChanges || IsReadOnly);
                tooltip.CloseComponent();
            }));
            group.CloseComponent();
        }));
        toolbar.CloseComponent();

        toolbar.OpenComponent<MudDivider>(41);
        toolbar.AddComponentParameter(42, "Vertical", true);
        toolbar.AddComponentParameter(43, "FlexItem", true);
        toolbar.AddComponentParameter(44, "Class", "mx-2");
        toolbar.CloseComponent();

        toolbar.OpenComponent<MudTooltip>(46);
        // Tooltip text and button colour both reflect _isChatVisible, so they flip together when
        // ToggleChat runs.
        toolbar.AddComponentParameter(47, "Text", _isChatVisible ? "Hide Chat" : "Show Chat");
        toolbar.AddComponentParameter(48, "ChildContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<MudIconButton>(49);
            tooltip.AddComponentParameter(50, "Icon", ChatIcon);
            tooltip.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleChat));
            tooltip.AddComponentParameter(52, "Color", _isChatVisible ? Color.Primary : Color.Default);
            tooltip.CloseComponent();
        }));
        toolbar.CloseComponent();
    }

    private void BuildChatPane(RenderTreeBuilder pane)
    {
        pane.OpenElement(82, "div");
        pane.AddAttribute(83, "style", "display: flex; flex-direction: column; height: 100%;");

        pane.OpenComponent<MudToolBar>(85);
        pane.AddComponentParameter(86, "Dense", true);
        pane.AddComponentParameter(87, "Style", DividerBorder);
        pane.AddComponentParameter(88, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<ChatSelect>(89);
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudTooltip>(91);
            toolbar.AddComponentParameter(92, "Text", "New Chat");
            toolbar.AddComponentParameter(93, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(94);
                tooltip.AddComponentParameter(95, "Icon", AddIcon);
                tooltip.AddComponentParameter(96, "Size", Size.Small);
                tooltip.AddComponentParameter(97, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _chatContext?.StartNewChat()));
                tooltip.CloseComponent();
            }));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudSpacer>(99);
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudText>(101);
            toolbar.AddComponentParameter(102, "Typo", Typo.caption);
            toolbar.AddComponentParameter(103, "Class", "mr-2");
            toolbar.AddComponentParameter(104, "ChildContent", (RenderFragment)(text =>
            {
                // Totals come from the session captured in OnParametersSet or OnChatChanged, and a
                // missing session shows 0. ToMetric with one decimal turns 12345 into "12.3k".
                text.AddContent(105, ((double)(_currentSession?.TotalInputTokens ?? 0)).ToMetric(decimals: 1));
                text.AddContent(106, " in / ");
                text.AddContent(107, ((double)(_currentSession?.TotalOutputTokens ?? 0)).ToMetric(decimals: 1));
                text.AddContent(108, " out");
            }));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudTooltip>(110);
            toolbar.AddComponentParameter(111, "Text", "Clear Chat");
            toolbar.AddComponentParameter(112, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(113);
                tooltip.AddComponentParameter(114, "Icon", ClearIcon);
                tooltip.AddComponentParameter(115, "Size", Size.Small);
                tooltip.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearChat));
                tooltip.CloseComponent();
            }));
            toolbar.CloseComponent();
        }));
        pane.CloseComponent();

        pane.OpenElement(118, "div");
        pane.AddAttribute(119, "style", "flex: 1; min-height: 0; overflow: hidden;");
        pane.OpenComponent<ChatPanel>(121);
        pane.CloseComponent();
        pane.CloseElement();

        pane.CloseElement();
    }

    protected override void OnInitialized()
    {
        // On a new component instance the flag is false, so the chat starts visible or hidden
        // according to ShowChatDefault.
        if (!_chatVisibilityInitialized)
        {
            _isChatVisible = ShowChatDefault;
            _chatVisibilityInitialized = true;
        }

        // Subscribe to file selection from FileExplorer
        _fileSelectedSubscription = EventAggregator
            .GetEvent<FileSelectedEvent>()
            .Subscribe(OnFileSelectedEvent, ThreadOption.UIThread, true,
                e => e.Path.RepositoryId == RepositoryId);
        // Usage notifications are hooked here and unhooked in Dispose, so the read model does not
        // keep this component alive after removal.
        UsageModel.OnUsageChanged += OnUsageChanged;
    }

    /// <summary>
    /// InvokeAsync marshals the re-render onto the renderer's context, since the notification may
    /// be raised from another thread. Notifications for other repositories are ignored.
    /// </summary>
    private void OnUsageChanged(GitRepositoryId repositoryId)
    {
        if (repositoryId == RepositoryId)
            InvokeAsync(StateHasChanged);
    }

    protected override void OnParametersSet()
    {
        // Reloaded on every parameter set, so a new RepositoryId updates the toolbar name; a
        // missing entity leaves the name as "Repository".
        _entity = RepositoryModel.GetById(RepositoryId);

        // Create chat context
        _chatContext = new ChatContext(
            RepositoryId,
            _chatId,
            OnChatChanged
        );

        // Session may be null when the chat has no stored session yet; the token display treats
        // that as zero.
        _currentSession = ChatModel.GetSession(_chatId);
    }

    /// <summary>
    /// Called by ChatContext when the active chat changes; storing the id keeps the selection when
    /// OnParametersSet next rebuilds the context.
    /// </summary>
    private void OnChatChanged()
    {
        _chatId = _chatContext!.ChatId;
        _currentSession = ChatModel.GetSession(_chatContext!.ChatId);
        StateHasChanged();
    }

    /// <summary>
    /// Runs as async void from the aggregator, so exceptions here are not observed by a caller.
    /// Events arriving before the tab container is captured are dropped.
    /// </summary>
    private async void OnFileSelectedEvent(FileSelectedEvent e)
    {
        if (_editorTabContainer is not null)
        {
            // Order matters: the tab is opened first, then the parent is told via OnFileOpened,
            // then a re-render refreshes save-button states.
            await _editorTabContainer.OpenFileAsync(e.Path);
            await OnFileOpened.InvokeAsync(e.Path);
            StateHasChanged();
        }
    }

    private async Task OnSelectedPathChanged(GitPath? path)
    {
        await SelectedPathChanged.InvokeAsync(path);
    }

    /// <summary>
    /// Part of IRepositoryEditorActions; saves only the active tab and returns at once if the
    /// container is not ready.
    /// </summary>
    public async Task SaveCurrentFileAsync()
    {
        if (_editorTabContainer is not null)
        {
            await _editorTabContainer.SaveActiveTabAsync();
        }
    }

    /// <summary>
    /// Delegates to the container to save every open tab.
    /// </summary>
    public async Task SaveAllFilesAsync()
    {
        if (_editorTabContainer is not null)
        {
            await _editorTabContainer.SaveAllTabsAsync();
        }
    }

    /// <summary>
    /// Passes editor content changes straight up to the parent's OnContentChanged callback without
    /// filtering.
    /// </summary>
    private async Task OnEditorContentChanged(ContentChangedEventArgs args)
    {
        await OnContentChanged.InvokeAsync(args);
    }

    public async Task OpenFileAsync(GitPath path)
    {
        if (_editorTabContainer is not null)
        {
            await _editorTabContainer.OpenFileAsync(path);
        }
    }

    /// <summary>
    /// Opens the file if needed and moves to the given line, both handled by the container.
    /// </summary>
    public async Task OpenFileAndGoToLineAsync(GitPath path, int line)
    {
        if (_editorTabContainer is not null)
        {
            await _editorTabContainer.OpenFileAndGoToLineAsync(path, line);
        }
    }

    public async Task CloseAllTabsAsync()
    {
        if (_editorTabContainer is not null)
        {
            await _editorTabContainer.CloseAllTabsAsync();
        }
    }

    /// <summary>
    /// Only flips the flag; when triggered by the toolbar button the EventCallback re-renders this
    /// component, but a call from elsewhere shows the change only on the next render.
    /// </summary>
    public void ToggleChat()
    {
        _isChatVisible = !_isChatVisible;
    }

    /// <summary>
    /// Sends ClearChatSession addressed to the current chat id through the command bus; nothing is
    /// sent while no context exists.
    /// </summary>
    private async Task ClearChat()
    {
        if (_chatContext is not null)
        {
            await CommandBus.SendAsync(_chatContext.ChatId, new ClearChatSession());
        }
    }

    public void Dispose()
    {
        // Disposes the file-selected subscription first, so no file-open events reach a disposed
        // component, then unhooks the usage handler.
        _fileSelectedSubscription?.Dispose();
        UsageModel.OnUsageChanged -= OnUsageChanged;
    }
}

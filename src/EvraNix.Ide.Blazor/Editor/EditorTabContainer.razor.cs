/*
 * Hosts a row of editor tabs over one Monaco editor for a single Git repository and tracks which
 * files have unsaved edits. Only the active tab gets an editor instance. Text typed into the
 * active tab is buffered per path in _modifiedContent, so a tab that is shown again gets its edits
 * back and a background tab can still be written to disk. Saving goes through the editor for the
 * active tab and through the Git file system for other tabs. A successful save clears the modified
 * flag and publishes a saved event. A keyboard shortcut registered in JavaScript and an aggregator
 * subscription for outside changes are both set up after the first render and released on dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using EvraNix.Ide.Blazor.Events;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using EvraNix.EventAggregator;

namespace EvraNix.Ide.Blazor.Editor;

public class EditorTabContainer : ComponentBase, IAsyncDisposable
{
    private const string FolderOpenIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>";
    private const string CircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2z\"/>";
    private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";

    [Inject] private IEventAggregator EventAggregator { get; set; } = null!;
    [Inject] private IGitFileSystem GitFs { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public bool IsReadOnly { get; set; } = true;

    [Parameter]
    public GitRepositoryId RepositoryId { get; set; }

    [Parameter]
    public EventCallback<GitPath> OnTabClosed { get; set; }

    [Parameter]
    public EventCallback<GitPath> OnTabActivated { get; set; }

    [Parameter]
    public EventCallback<ContentChangedEventArgs> OnContentChanged { get; set; }

    /// <summary>
    /// Tab order here is the order shown in the header, and _activeTabIndex indexes into it; a path
    /// never appears twice because OpenFileAsync looks it up before adding.
    /// </summary>
    private List<EditorTab> _openTabs = new();
    private int _activeTabIndex;
    /// <summary>
    /// Captured from the one rendered MonacoEditor; it stays null until an editor has rendered, and
    /// the save, go-to-line and reload paths all skip their editor work while it is null.
    /// </summary>
    private MonacoEditor? _currentEditor;
    /// <summary>
    /// Unsaved editor text keyed by path. Entries are removed when a tab is saved, closed or
    /// reloaded from outside, so an entry exists only while that tab carries unsaved edits.
    /// </summary>
    private readonly Dictionary<GitPath, string> _modifiedContent = new();
    private DotNetObjectReference<EditorTabContainer>? _jsRef;
    private SubscriptionToken? _fileModifiedSubscription;

    /// <summary>
    /// The bounds check makes this null when no tabs are open: CloseTab resets the index to 0, and
    /// 0 &lt; 0 fails.
    /// </summary>
    public EditorTab? ActiveTab => _activeTabIndex >= 0 && _activeTabIndex < _openTabs.Count
        ? _openTabs[_activeTabIndex]
        : null;

    public IReadOnlyList<EditorTab> OpenTabs => _openTabs;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        // Class is appended after a space, so a null Class leaves only the base class plus a
        // trailing space.
        builder.AddComponentParameter(2, "Class", "editor-tab-container " + Class);
        builder.AddComponentParameter(3, "Style", "height: 100%; display: flex; flex-direction: column;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildPaperContent);
        builder.CloseComponent();
    }

    private void BuildPaperContent(RenderTreeBuilder builder)
    {
        // With no tabs open, a placeholder is rendered instead of the tab strip and editor, and
        // the method returns early.
        if (_openTabs.Count == 0)
        {
            builder.OpenComponent<MudStack>(5);
            builder.AddComponentParameter(6, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(7, "Justify", Justify.Center);
            builder.AddComponentParameter(8, "Style", "height: 100%;");
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(emptyContent =>
            {
                emptyContent.OpenComponent<MudIcon>(10);
                emptyContent.AddComponentParameter(11, "Icon", FolderOpenIcon);
                emptyContent.AddComponentParameter(12, "Size", Size.Large);
                emptyContent.AddComponentParameter(13, "Color", Color.Default);
                emptyContent.CloseComponent();

                emptyContent.OpenComponent<MudText>(15);
                emptyContent.AddComponentParameter(16, "Typo", Typo.h6);
                emptyContent.AddComponentParameter(17, "Color", Color.Secondary);
                emptyContent.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, "No files open")));
                emptyContent.CloseComponent();

                emptyContent.OpenComponent<MudText>(21);
                emptyContent.AddComponentParameter(22, "Typo", Typo.body2);
                emptyContent.AddComponentParameter(23, "Color", Color.Secondary);
                emptyContent.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, "Select a file from the explorer to open it")));
                emptyContent.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "editor-tabs-wrapper");
        builder.OpenComponent<MudTabs>(29);
        builder.AddComponentParameter(30, "Elevation", 0);
        builder.AddComponentParameter(31, "Rounded", false);
        builder.AddComponentParameter(32, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(33, "TabPanelsClass", "editor-tab-panel");
        builder.AddComponentParameter(34, "Class", "editor-tabs");
        builder.AddComponentParameter(35, "ActivePanelIndex", _activeTabIndex);
        // The callback is created with this component as receiver, so a user click on a tab
        // updates the index and causes a re-render that swaps the editor to the new active path.
        builder.AddComponentParameter(36, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, (int value) =>
        {
            _activeTabIndex = value;
        }));
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(tabs =>
        {
            // Panels carry only header content; the editor is rendered once below the tab strip
            // rather than inside each panel.
            foreach (var tab in _openTabs)
            {
                tabs.OpenComponent<MudTabPanel>(38);
                tabs.AddComponentParameter(39, "ID", tab.Path.ToString());
                tabs.AddAttribute(40, "TabContent", (RenderFragment)(header => BuildTabHeader(header, tab)));
                tabs.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "style", "flex: 1; overflow: hidden;");
        if (ActiveTab != null)
        {
            builder.OpenComponent<MonacoEditor>(67);
            builder.AddComponentParameter(68, "Path", ActiveTab.Path);
            builder.AddComponentParameter(69, "IsReadOnly", IsReadOnly);
            // ActiveTab is read when the callback runs, not when it is built, so the edit is
            // credited to whichever tab is active at that moment.
            builder.AddComponentParameter(70, "OnContentModified", EventCallback.Factory.Create<string>(this, (string content) => OnTabContentModified(ActiveTab!, content)));
            // Gives back any buffered unsaved text for this path, so switching to a tab with edits
            // shows those edits instead of the file on disk; it is null when nothing is buffered.
            builder.AddComponentParameter(72, "ModifiedContent", _modifiedContent.GetValueOrDefault(ActiveTab.Path));
            builder.AddComponentReferenceCapture(71, editor => _currentEditor = (MonacoEditor)editor);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void BuildTabHeader(RenderTreeBuilder builder, EditorTab tab)
    {
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "tab-header-content");
        if (tab.IsModified)
        {
            builder.OpenComponent<MudIcon>(44);
            builder.AddComponentParameter(45, "Icon", CircleIcon);
            builder.AddComponentParameter(46, "Size", Size.Small);
            builder.AddComponentParameter(47, "Color", Color.Warning);
            builder.AddComponentParameter(48, "Class", "mr-1");
            builder.AddComponentParameter(49, "Style", "font-size: 8px;");
            builder.CloseComponent();
        }

        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "class", tab.IsModified ? "modified-tab" : "");
        builder.AddContent(53, tab.FileName);
        builder.CloseElement();

        builder.OpenElement(55, "span");
        // Keeps the close button's click from bubbling up to the tab header, so closing a tab does
        // not also select it.
        builder.AddEventStopPropagationAttribute(56, "onclick", true);
        builder.OpenComponent<MudIconButton>(58);
        builder.AddComponentParameter(59, "Icon", CloseIcon);
        builder.AddComponentParameter(60, "Size", Size.Small);
        builder.AddComponentParameter(61, "Class", "tab-close-btn ml-1");
        builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseTabWithConfirmation(tab)));
        builder.AddComponentParameter(63, "aria-label", "Close tab");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs once per component instance, after the first render, because JS interop calls
        // need a rendered component.
        if (firstRender)
        {
            _jsRef = DotNetObjectReference.Create(this);

            // Register JS key event handler for save shortcut
            await JSRuntime.InvokeVoidAsync("eval", @"
                if (!window.editorKeyHandlerRegistered) {
                    window.editorKeyHandlerRegistered = true;
                    window.editorSaveHandler = null;
                    window.setEditorSaveHandler = (handler) => { window.editorSaveHandler = handler; };
                    document.addEventListener('keydown', (e) => {
                        if ((e.ctrlKey || e.metaKey) && e.key === 's') {
                            e.preventDefault();
                            if (window.editorSaveHandler) {
                                window.editorSaveHandler.invokeMethodAsync('HandleSaveShortcut');
                            }
                        }
                    });
                }
            ");

            // The global handler slot is overwritten by each container that renders, so Ctrl+S or
            // Cmd+S reaches the most recently rendered container only.
            await JSRuntime.InvokeVoidAsync("setEditorSaveHandler", _jsRef);

            // Subscribe to file modification events for this repository
            _fileModifiedSubscription = EventAggregator.GetEvent<GitFileContentChanged>()
                .Subscribe(OnFileExternallyModified, ThreadOption.UIThread, true,
                    e => e.Path.RepositoryId == RepositoryId);
        }
    }

    [JSInvokable]
    public async Task HandleSaveShortcut()
    {
        // The shortcut does nothing in read-only mode or when the active tab has no unsaved edits,
        // although the browser's own save dialog is still suppressed by the script.
        if (!IsReadOnly && ActiveTab?.IsModified == true)
        {
            await SaveActiveTabAsync();
        }
    }

    public async Task OpenFileAsync(GitPath path)
    {
        // When the path is already open, that tab is reused. OnTabActivated is raised even when
        // the tab was already active, but a re-render is requested only when the index actually
        // changes.
        var existingIndex = _openTabs.FindIndex(t => t.Path == path);
        if (existingIndex >= 0)
        {
            if (_activeTabIndex != existingIndex)
            {
                _activeTabIndex = existingIndex;
                await InvokeAsync(StateHasChanged);
            }
            await OnTabActivated.InvokeAsync(path);
            return;
        }

        var tab = new EditorTab
        {
            Path = path
        };
        _openTabs.Add(tab);
        // A new tab is always appended at the end and made active. For example, with two tabs open
        // the new tab gets index 2.
        _activeTabIndex = _openTabs.Count - 1;
        await OnTabActivated.InvokeAsync(path);
        await InvokeAsync(StateHasChanged);
    }

    public async Task OpenFileAndGoToLineAsync(GitPath path, int line)
    {
        await OpenFileAsync(path);
        // The fixed 200 ms wait gives the editor time to render with the new path before the jump.
        // If no editor has been captured by then, the line jump is skipped without any message.
        await Task.Delay(200); // Wait for editor to load
        if (_currentEditor != null)
        {
            await _currentEditor.GoToLineAsync(line);
        }
    }

    private async Task CloseTabWithConfirmation(EditorTab tab)
    {
        // If tab has unsaved changes, show confirmation dialog
        if (tab.IsModified)
        {
            var result = await DialogService.ShowMessageBoxAsync(
                "Unsaved Changes",
                $"'{tab.FileName}' has unsaved changes. Do you want to save before closing?",
                yesText: "Save", noText: "Discard", cancelText: "Cancel");

            // The message box returns null for Cancel, true for Save and false for Discard.
            if (result == null)
            {
                // User clicked Cancel
                return;
            }

            if (result == true)
            {
                // User clicked Save - write the tab's unsaved text; keep the tab when that failed
                await SaveTabAsync(tab);
                // SaveTabAsync reports failure only by leaving IsModified set, so a tab that is
                // still modified here failed to save and stays open.
                if (tab.IsModified) return;
            }
            // If result is false, user clicked Discard - just close without saving
        }

        await CloseTab(tab);
    }

    public async Task CloseTab(EditorTab tab)
    {
        var index = _openTabs.IndexOf(tab);
        // A tab that is no longer in the list is ignored, so closing the same tab twice has no
        // effect.
        if (index < 0) return;

        _openTabs.RemoveAt(index);
        _modifiedContent.Remove(tab.Path);

        // The index is clamped only when it has run past the end. Example: tabs A, B, C with C
        // active (index 2); closing A leaves 2 tabs, 2 >= 2 gives index 1, and C stays active.
        // With B active (index 1), closing A keeps index 1, which is now C.
        if (_openTabs.Count == 0)
        {
            _activeTabIndex = 0;
        }
        else if (_activeTabIndex >= _openTabs.Count)
        {
            _activeTabIndex = _openTabs.Count - 1;
        }

        await OnTabClosed.InvokeAsync(tab.Path);
        // The re-render is requested directly, so it assumes this method runs on the renderer's
        // context.
        StateHasChanged();
    }

    public async Task CloseAllTabsAsync()
    {
        // Check for any unsaved changes
        var modifiedTabs = _openTabs.Where(t => t.IsModified).ToList();
        // A single dialog covers every modified tab. Its answer applies to all of them, so tabs
        // cannot be saved or discarded one by one here.
        if (modifiedTabs.Any())
        {
            var result = await DialogService.ShowMessageBoxAsync(
                "Unsaved Changes",
                $"There are {modifiedTabs.Count} file(s) with unsaved changes. Do you want to save all before closing?",
                yesText: "Save All", noText: "Discard All", cancelText: "Cancel");

            if (result == null)
            {
                // User clicked Cancel
                return;
            }

            if (result == true)
            {
                // User clicked Save All; keep the tabs when a save failed
                await SaveAllTabsAsync();
                // If any tab is still modified after Save All, nothing is closed, including the
                // tabs that saved without trouble.
                if (HasUnsavedChanges()) return;
            }
            // If result is false, user clicked Discard All - just close without saving
        }

        // Close all tabs
        foreach (var tab in _openTabs.ToList())
        {
            await CloseTab(tab);
        }
    }

    public async Task SaveActiveTabAsync()
    {
        if (_currentEditor != null && ActiveTab != null && !IsReadOnly)
        {
            // The tab is marked saved only when the editor reports success; on false it stays
            // modified and its buffered text is kept.
            if (await _currentEditor.SaveAsync())
                MarkSaved(ActiveTab);
        }
    }

    /// <summary>
    /// Clears the modified state and buffered text for one tab, then publishes FileSavedEvent for
    /// that path through the aggregator.
    /// </summary>
    private void MarkSaved(EditorTab tab)
    {
        tab.IsModified = false;
        _modifiedContent.Remove(tab.Path);
        StateHasChanged();

        // Notify that file was saved
        EventAggregator.GetEvent<FileSavedEvent>().Publish(new FileSavedEvent { Path = tab.Path });
    }

    public async Task SaveAllTabsAsync()
    {
        // The modified tabs are collected first, and each is then saved in turn; a failure in one
        // tab does not stop the rest.
        var modifiedTabs = _openTabs.Where(t => t.IsModified).ToList();
        foreach (var tab in modifiedTabs)
        {
            await SaveTabAsync(tab);
        }
    }

    private async Task SaveTabAsync(EditorTab tab)
    {
        // The active tab is saved through the editor, which holds its live text. Any other tab is
        // written from its buffered copy in _modifiedContent.
        if (tab == ActiveTab)
        {
            await SaveActiveTabAsync();
        }
        else if (!IsReadOnly && _modifiedContent.TryGetValue(tab.Path, out var content))
        {
            try
            {
                await GitFs.WriteAllTextAsync(tab.Path, content);
                MarkSaved(tab);
            }
            catch (Exception ex)
            {
                // Write errors are shown as a snackbar and not rethrown, so the tab keeps
                // IsModified set, which callers test to detect the failure.
                Snackbar.Add($"Could not save {tab.FileName}: {ex.Message}", Severity.Error);
            }
        }
    }

    private async Task OnTabContentModified(EditorTab tab, string content)
    {
        tab.IsModified = true;
        // Each edit replaces the whole buffered text for the path rather than appending to it.
        _modifiedContent[tab.Path] = content;

        await OnContentChanged.InvokeAsync(new ContentChangedEventArgs(tab.Path, content));
        StateHasChanged();
    }

    /// <summary>
    /// The handler is async void, so the aggregator does not wait for the reload to finish.
    /// </summary>
    private async void OnFileExternallyModified(GitFileContentChanged e)
    {
        var tab = _openTabs.FirstOrDefault(t => t.Path == e.Path);
        if (tab == null) return;

        // If this is the active tab, reload the editor content
        if (tab == ActiveTab && _currentEditor != null)
        {
            var newContent = await GitFs.ReadAllTextAsync(e.Path);
            await _currentEditor.SetValueAsync(newContent);
            tab.IsModified = false;
            _modifiedContent.Remove(tab.Path);
            StateHasChanged();
        }
    }

    public bool HasUnsavedChanges()
    {
        return _openTabs.Any(t => t.IsModified);
    }

    /// <summary>
    /// Releases the subscription and the JS object reference and empties both collections. No await
    /// occurs, so the method finishes synchronously.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _fileModifiedSubscription?.Dispose();

        _jsRef?.Dispose();
        _openTabs.Clear();
        _modifiedContent.Clear();
    }

    public class EditorTab
    {
        public GitPath Path { get; set; }
        /// <summary>
        /// Derived from the full path each time it is read, so it follows any change to Path.
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(Path.Path);
        public bool IsModified { get; set; }
    }
}

/*
 * Shows the file at a git path in one mode picked on load: an empty-state message, an error, an
 * inline image, a binary notice, Monaco with a debounced Markdown preview, or plain Monaco. A new
 * Path runs LoadFileAsync, which resets the mode flags, reads the text and swaps the editor id so
 * that a fresh Monaco instance is built. When that instance reports init, content is synced, a
 * queued line is revealed and, for C# files, JavaScript providers are registered that call back
 * into the invokable methods. User edits set IsModified and report the text upward; a shared flag
 * keeps programmatic SetValue calls from counting as edits.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Timers;
using System.Threading.Tasks;
using BlazorMonaco;
using BlazorMonaco.Editor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using MudBlazor;
using EvraNix.FileSystem;
using EvraNix.Ide.Intellisense;
using EvraNix.Ide.Intellisense.Dto;
using EvraNix.Ide.Repositories;
using Position = BlazorMonaco.Position;

namespace EvraNix.Ide.Blazor.Editor;

/// <summary>
/// Monaco Editor component wrapper for code editing using BlazorMonaco.
/// Supports XML, C#, Markdown, and other text files.
/// </summary>
public class MonacoEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// Markup placed inside MudIcon for the state with no file selected.
    /// </summary>
    private const string FileIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 2c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6H6zm7 7V3.5L18.5 9H13z\"/>";
    /// <summary>
    /// Markup placed inside MudIcon on the binary-file notice.
    /// </summary>
    private const string BlockedIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>";

    [Parameter]
    public GitPath? Path { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// Receives the editor's full text after a user edit, and only while the same path is still
    /// open; changes made while the suppression flag is set do not raise it.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnContentModified { get; set; }

    /// <summary>The unsaved text to show instead of the file's, when the file is loaded.</summary>
    [Parameter]
    public string? ModifiedContent { get; set; }

    [Inject]
    private IGitPath GitPathResolver { get; set; } = default!;

    [Inject]
    private IGitFileSystem GitFs { get; set; } = default!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Unique per load; it keys the rendered editor and names it in JavaScript calls, so replacing
    /// it in LoadFileAsync discards the old Monaco instance and builds a new one.
    /// </summary>
    private string _editorId = $"monaco-{Guid.NewGuid():N}";
    private StandaloneCodeEditor? _editor;
    /// <summary>
    /// Baseline text: what was loaded (or ModifiedContent), later what was saved or set; new
    /// editors start from it and RevertAsync restores it.
    /// </summary>
    private string _originalContent = string.Empty;
    /// <summary>
    /// Text rendered by the Markdown preview; it trails the editor by the 300 ms debounce.
    /// </summary>
    private string _previewContent = string.Empty;
    private bool _isLoading;
    private string? _errorMessage;
    /// <summary>
    /// Image bytes encoded for the data URI built in BuildRenderTree.
    /// </summary>
    private string? _base64Content;
    /// <summary>
    /// Monaco language id from the extension; the value "csharp" also turns on intellisense and
    /// diagnostics.
    /// </summary>
    private string _currentLanguage = "plaintext";
    private bool _isBinaryFile;
    private bool _isImageFile;
    private bool _isMarkdownFile;
    private GitPath? _currentPath;
    /// <summary>
    /// True from the current editor's init callback until the next load or Dispose; sync and
    /// navigation check it, because during a reload _editor may still point at the instance being
    /// replaced.
    /// </summary>
    private bool _isInitialized;
    private bool _suppressContentChangeEvents; // Flag to suppress ContentChanged during programmatic updates
    private bool _disposed;
    /// <summary>
    /// Captured once in OnInitialized; while false, RenderEditor draws a progress bar in place of
    /// Monaco.
    /// </summary>
    private bool _isInteractive;
    /// <summary>
    /// Preview debounce; each Markdown edit disposes it and starts a new one.
    /// </summary>
    private System.Timers.Timer? _debounceTimer;
    /// <summary>
    /// Consumed in OnEditorDidInit; a later early request replaces an earlier one.
    /// </summary>
    private int? _pendingLine; // A line asked for before the editor was initialized

    // Intellisense fields
    private ICSharpLanguageService? _languageService;
    /// <summary>
    /// Both services are looked up on the first C# init; if either is missing, intellisense stays
    /// off for this component.
    /// </summary>
    private IRoslynProjectManager? _projectManager;
    /// <summary>
    /// Lets the JavaScript providers call the JSInvokable methods of this instance; released in
    /// Dispose.
    /// </summary>
    private DotNetObjectReference<MonacoEditor>? _dotNetRef;
    /// <summary>
    /// Imported once per component; the module receives setDiagnostics, enableSuggestDetails and
    /// disposeProviders calls.
    /// </summary>
    private IJSObjectReference? _intellisenseModule;
    /// <summary>
    /// Handle returned by registerCSharpProviders, handed back to disposeProviders on Dispose.
    /// </summary>
    private IJSObjectReference? _providerDisposables;
    /// <summary>
    /// Diagnostics debounce, replaced on each C# edit.
    /// </summary>
    private System.Timers.Timer? _diagnosticsTimer;
    /// <summary>
    /// Set once the providers are registered and never cleared, so later C# files in this component
    /// only get enableSuggestDetails for their new editor id.
    /// </summary>
    private bool _intellisenseInitialized;

    /// <summary>
    /// Empty when there is no path; used for the binary caption, the image alt text and the save
    /// error.
    /// </summary>
    public string FileName => Path.HasValue ? System.IO.Path.GetFileName(Path.Value.Path) : string.Empty;
    /// <summary>
    /// Set by user edits; cleared by load, save and revert, but not by SetValueAsync.
    /// </summary>
    public bool IsModified { get; private set; }

    /// <summary>
    /// Requires Path to have a value; callers test Path.HasValue or run only once a C# file is
    /// open.
    /// </summary>
    private AbsolutePath ResolveAbsolutePath() => GitPathResolver.Resolve(Path!.Value);

    /// <summary>
    /// Branch order is precedence: loading, then error, then no path, then binary, image, Markdown
    /// and plain text, so an error hides everything else and the flags set by LoadFileAsync pick
    /// the view. Each branch uses its own fixed sequence numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "monaco-editor-container " + Class);
        builder.AddAttribute(2, "style", "height: 100%; display: flex; flex-direction: column;");

        if (_isLoading)
        {
            builder.OpenComponent<MudProgressLinear>(3);
            builder.AddComponentParameter(4, nameof(MudProgressLinear.Indeterminate), true);
            builder.CloseComponent();
        }
        else if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenComponent<MudAlert>(5);
            builder.AddComponentParameter(6, nameof(MudAlert.Severity), Severity.Error);
            builder.AddComponentParameter(7, nameof(MudAlert.ChildContent), (RenderFragment)(b => b.AddContent(0, _errorMessage)));
            builder.CloseComponent();
        }
        else if (!Path.HasValue)
        {
            builder.OpenComponent<MudStack>(8);
            builder.AddComponentParameter(9, nameof(MudStack.AlignItems), AlignItems.Center);
            builder.AddComponentParameter(10, nameof(MudStack.Justify), Justify.Center);
            builder.AddComponentParameter(11, nameof(MudStack.Style), "height: 100%;");
            builder.AddComponentParameter(12, nameof(MudStack.ChildContent), (RenderFragment)(b =>
            {
                b.OpenComponent<MudIcon>(0);
                b.AddComponentParameter(1, nameof(MudIcon.Icon), FileIconSvg);
                b.AddComponentParameter(2, nameof(MudIcon.Size), Size.Large);
                b.AddComponentParameter(3, nameof(MudIcon.Color), Color.Default);
                b.CloseComponent();

                b.OpenComponent<MudText>(4);
                b.AddComponentParameter(5, nameof(MudText.Typo), Typo.body2);
                b.AddComponentParameter(6, nameof(MudText.Color), Color.Secondary);
                b.AddComponentParameter(7, nameof(MudText.ChildContent), (RenderFragment)(t => t.AddContent(0, "Select a file to view")));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_isBinaryFile)
        {
            builder.OpenComponent<MudStack>(13);
            builder.AddComponentParameter(14, nameof(MudStack.AlignItems), AlignItems.Center);
            builder.AddComponentParameter(15, nameof(MudStack.Justify), Justify.Center);
            builder.AddComponentParameter(16, nameof(MudStack.Class), "pa-4");
            builder.AddComponentParameter(17, nameof(MudStack.Style), "height: 100%;");
            builder.AddComponentParameter(18, nameof(MudStack.ChildContent), (RenderFragment)(b =>
            {
                b.OpenComponent<MudIcon>(0);
                b.AddComponentParameter(1, nameof(MudIcon.Icon), BlockedIconSvg);
                b.AddComponentParameter(2, nameof(MudIcon.Size), Size.Large);
                b.AddComponentParameter(3, nameof(MudIcon.Color), Color.Warning);
                b.CloseComponent();

                b.OpenComponent<MudText>(4);
                b.AddComponentParameter(5, nameof(MudText.Typo), Typo.body1);
                b.AddComponentParameter(6, nameof(MudText.ChildContent), (RenderFragment)(t => t.AddContent(0, "Binary file cannot be displayed")));
                b.CloseComponent();

                b.OpenComponent<MudText>(7);
                b.AddComponentParameter(8, nameof(MudText.Typo), Typo.caption);
                b.AddComponentParameter(9, nameof(MudText.Color), Color.Secondary);
                b.AddComponentParameter(10, nameof(MudText.ChildContent), (RenderFragment)(t => t.AddContent(0, FileName)));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_isImageFile)
        {
            builder.OpenComponent<MudStack>(19);
            builder.AddComponentParameter(20, nameof(MudStack.AlignItems), AlignItems.Center);
            builder.AddComponentParameter(21, nameof(MudStack.Justify), Justify.Center);
            builder.AddComponentParameter(22, nameof(MudStack.Class), "pa-4");
            builder.AddComponentParameter(23, nameof(MudStack.Style), "height: 100%; overflow: auto;");
            builder.AddComponentParameter(24, nameof(MudStack.ChildContent), (RenderFragment)(b =>
            {
                b.OpenComponent<MudImage>(0);
                // For "logo.svg" the source becomes "data:image/svg+xml;base64," followed by the
                // encoded bytes.
                b.AddComponentParameter(1, nameof(MudImage.Src), "data:image/" + GetImageMimeType() + ";base64," + _base64Content);
                b.AddComponentParameter(2, nameof(MudImage.Alt), FileName);
                b.AddComponentParameter(3, nameof(MudImage.Style), "max-width: 100%; max-height: 100%; object-fit: contain;");
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_isMarkdownFile)
        {
            // Two equal flex panes; min-height and min-width of 0 let them shrink inside the
            // column instead of overflowing it.
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "style", "flex: 1; display: flex; min-height: 0;");

            // Source editor
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "style", "flex: 1; min-width: 0; position: relative; border-right: 1px solid var(--mud-palette-divider);");
            // Markdown edits go to OnMarkdownContentChanged, which also schedules the preview
            // refresh.
            RenderEditor(builder, OnMarkdownContentChanged);
            builder.CloseElement();

            // Preview pane
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "style", "flex: 1; min-width: 0; overflow: auto; padding: 16px; background-color: var(--mud-palette-surface);");

            builder.OpenComponent<MudText>(31);
            builder.AddComponentParameter(32, nameof(MudText.Typo), Typo.caption);
            builder.AddComponentParameter(33, nameof(MudText.Color), Color.Secondary);
            builder.AddComponentParameter(34, nameof(MudText.Class), "mb-2");
            builder.AddComponentParameter(35, nameof(MudText.ChildContent), (RenderFragment)(t => t.AddContent(0, "Preview")));
            builder.CloseComponent();

            builder.OpenComponent<MudDivider>(36);
            builder.AddComponentParameter(37, nameof(MudDivider.Class), "mb-3");
            builder.CloseComponent();

            builder.OpenComponent<MudMarkdown>(38);
            // Shows the debounced copy, not the live editor text.
            builder.AddComponentParameter(39, nameof(MudMarkdown.Value), _previewContent);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "style", "flex: 1; min-height: 0; height: 100%; position: relative;");
            RenderEditor(builder, OnEditorContentChanged);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Used by both the Markdown and the plain view. SetKey with _editorId makes a new id dispose
    /// the old component and create another, and the reference capture stores the new instance in
    /// _editor. Outside interactive rendering a progress bar stands in.
    /// </summary>
    private void RenderEditor(RenderTreeBuilder builder, Action<ModelContentChangedEvent> onContentChanged)
    {
        if (_isInteractive)
        {
            builder.OpenComponent<StandaloneCodeEditor>(100);
            builder.AddComponentParameter(101, nameof(StandaloneCodeEditor.Id), _editorId);
            builder.AddComponentParameter(102, nameof(StandaloneCodeEditor.CssClass), "editor-instance");
            builder.AddComponentParameter(103, nameof(StandaloneCodeEditor.ConstructionOptions),
                (Func<StandaloneCodeEditor, StandaloneEditorConstructionOptions>)EditorConstructionOptions);
            builder.AddComponentParameter(104, nameof(StandaloneCodeEditor.OnDidInit),
                EventCallback.Factory.Create(this, OnEditorDidInit));
            builder.AddComponentParameter(105, nameof(StandaloneCodeEditor.OnDidChangeModelContent),
                EventCallback.Factory.Create<ModelContentChangedEvent>(this, onContentChanged));
            builder.SetKey(_editorId);
            builder.AddComponentReferenceCapture(106, value => _editor = (StandaloneCodeEditor)value);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudProgressLinear>(107);
            builder.AddComponentParameter(108, nameof(MudProgressLinear.Indeterminate), true);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// RendererInfo.IsInteractive is false during static or prerendered output, where the
    /// JavaScript editor cannot run.
    /// </summary>
    protected override void OnInitialized()
    {
        _isInteractive = RendererInfo.IsInteractive;
    }

    /// <summary>
    /// Only a different Path triggers a load; a new ModifiedContent or IsReadOnly with the same
    /// path is not applied to an open editor.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Load file if path changed
        if (Path != _currentPath)
        {
            _currentPath = Path;
            await LoadFileAsync();
        }
    }

    /// <summary>
    /// Markdown mode forces the "markdown" language, so a ".markdown" file, which maps to
    /// "plaintext", is still highlighted as Markdown; the minimap is dropped to save width in the
    /// split view.
    /// </summary>
    private StandaloneEditorConstructionOptions EditorConstructionOptions(StandaloneCodeEditor editor)
    {
        return new StandaloneEditorConstructionOptions
        {
            AutomaticLayout = true,
            Language = _isMarkdownFile ? "markdown" : _currentLanguage,
            Theme = "vs-dark",
            Value = _originalContent,
            FontSize = 14,
            Minimap = new EditorMinimapOptions { Enabled = !_isMarkdownFile }, // Hide minimap for split view
            ScrollBeyondLastLine = false,
            RenderWhitespace = "selection",
            TabSize = 4,
            InsertSpaces = true,
            ReadOnly = IsReadOnly
        };
    }

    /// <summary>
    /// Checks run in order: image extensions first, then binary by extension or content, then
    /// Markdown, then plain text. Each early return still passes through the finally block that
    /// clears the loading state and re-renders. With no path, only the baseline and IsModified are
    /// reset.
    /// </summary>
    private async Task LoadFileAsync()
    {
        if (Path == null)
        {
            _originalContent = string.Empty;
            IsModified = false;
            return;
        }

        _isLoading = true;
        _errorMessage = null;
        _isBinaryFile = false;
        _isImageFile = false;
        _isMarkdownFile = false;
        IsModified = false;
        // The current editor is about to be replaced, so calls on it stop until the new one
        // reports init.
        _isInitialized = false;

        // Generate new editor ID to force component recreation (controlled components don't support value changes)
        _editorId = $"monaco-{Guid.NewGuid():N}";

        // Render loading state before async file reads
        StateHasChanged();

        try
        {
            var ext = GitFs.GetExtension(Path.Value);
            _currentLanguage = GetLanguageFromExtension(ext);

            // Check if it's an image
            if (IsImageExtension(ext))
            {
                _isImageFile = true;
                // Images skip the text read; the bytes go straight into _base64Content for the
                // data URI.
                var bytes = await GitFs.ReadAllBytesAsync(Path.Value);
                _base64Content = Convert.ToBase64String(bytes);
                return;
            }

            // Check if it's a known binary file or not text
            if (IsBinaryExtension(ext) || await IsBinaryContentAsync(Path.Value))
            {
                _isBinaryFile = true;
                return;
            }

            // Check if it's a markdown file
            if (IsMarkdownExtension(ext))
            {
                _isMarkdownFile = true;
                // Unsaved text passed in by the parent wins over the file, so reopening a file
                // keeps its pending edits.
                var content = ModifiedContent ?? await GitFs.ReadAllTextAsync(Path.Value);
                _originalContent = content;
                _previewContent = content;

                // Update Monaco editor value if editor exists (for subsequent file loads)
                if (_editor != null && _isInitialized)
                {
                    // Keeps this programmatic SetValue from marking the file modified or reporting
                    // it.
                    _suppressContentChangeEvents = true;
                    try
                    {
                        await _editor.SetValue(content);
                        var model = await _editor.GetModel();
                        if (model != null)
                        {
                            await Global.SetModelLanguage(JSRuntime, model, "markdown");
                        }
                    }
                    finally
                    {
                        _suppressContentChangeEvents = false;
                    }
                }
            }
            else
            {
                // Read file as text
                var content = ModifiedContent ?? await GitFs.ReadAllTextAsync(Path.Value);
                _originalContent = content;

                // Update Monaco editor value if editor exists (for subsequent file loads)
                if (_editor != null && _isInitialized)
                {
                    _suppressContentChangeEvents = true;
                    try
                    {
                        await _editor.SetValue(content);
                        var model = await _editor.GetModel();
                        if (model != null)
                        {
                            await Global.SetModelLanguage(JSRuntime, model, _currentLanguage);
                        }
                    }
                    finally
                    {
                        _suppressContentChangeEvents = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The message replaces every other view on the next render.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on every exit, including the early image and binary returns.
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Order matters: init is marked first so that SyncContentToEditor and GoToLineAsync proceed,
    /// then content is pushed, a queued line applied, and intellisense set up for C# only.
    /// </summary>
    private async Task OnEditorDidInit()
    {
        _isInitialized = true;

        // Ensure content is synced when editor initializes
        await SyncContentToEditor();
        if (_pendingLine is int line)
        {
            await GoToLineAsync(line);
        }

        // Initialize intellisense for C# files
        if (_currentLanguage == "csharp" && Path.HasValue)
        {
            await InitializeCSharpIntellisenseAsync();
        }
    }

    /// <summary>
    /// Runs after each render as a second chance when the editor came up empty; it skips edited
    /// files so user text is not replaced, and SyncContentToEditor itself writes only into an empty
    /// editor.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Backup sync: if editor exists but content wasn't set, set it now (not once the user has edited it)
        if (_isInitialized && !IsModified && !_isBinaryFile && !_isImageFile &&
            !string.IsNullOrEmpty(_originalContent))
        {
            await SyncContentToEditor();
        }
    }

    /// <summary>
    /// Writes the baseline and the language only when the editor is empty and the baseline is not;
    /// a JSException means the editor went away mid-call and is ignored.
    /// </summary>
    private async Task SyncContentToEditor()
    {
        if (_editor == null || !_isInitialized || _disposed)
            return;

        try
        {
            var currentValue = await _editor.GetValue();
            if (string.IsNullOrEmpty(currentValue) && !string.IsNullOrEmpty(_originalContent))
            {
                _suppressContentChangeEvents = true;
                try
                {
                    await _editor.SetValue(_originalContent);
                    // Ensure correct language is set after content load
                    var model = await _editor.GetModel();
                    if (model != null)
                    {
                        var lang = _isMarkdownFile ? "markdown" : _currentLanguage;
                        await Global.SetModelLanguage(JSRuntime, model, lang);
                    }
                }
                finally
                {
                    _suppressContentChangeEvents = false;
                }
            }
        }
        catch (JSException)
        {
            // Editor disposed during navigation
        }
    }

    /// <summary>
    /// Each edit reports the text without awaiting, then for C# restarts a 500 ms one-shot timer;
    /// typing five characters 100 ms apart yields one diagnostics request about 500 ms after the
    /// last.
    /// </summary>
    private void OnEditorContentChanged(ModelContentChangedEvent e)
    {
        if (_suppressContentChangeEvents)
            return;

        IsModified = true;
        _ = ReportContentAsync();

        // Trigger diagnostics for C# files after content change
        if (_currentLanguage == "csharp" && Path.HasValue && _intellisenseInitialized)
        {
            _diagnosticsTimer?.Stop();
            _diagnosticsTimer?.Dispose();
            _diagnosticsTimer = new System.Timers.Timer(500); // Debounce diagnostics
            // Runs on a timer thread: it reads the current text, asks the language service for
            // diagnostics and sends them to JavaScript under this editor's id; any failure is
            // dropped.
            _diagnosticsTimer.Elapsed += async (s, args) =>
            {
                _diagnosticsTimer?.Stop();
                if (_editor != null && !_disposed)
                {
                    try
                    {
                        var code = await _editor.GetValue();
                        var absolutePath = ResolveAbsolutePath();
                        var diagnostics = await _languageService!.GetDiagnosticsAsync(absolutePath, code);
                        if (!_disposed)
                        {
                            await _intellisenseModule!.InvokeVoidAsync("setDiagnostics", _editorId, diagnostics);
                        }
                    }
                    catch (Exception)
                    {
                        // Diagnostics are optional
                    }
                }
            };
            _diagnosticsTimer.AutoReset = false;
            _diagnosticsTimer.Start();
        }
    }

    /// <summary>
    /// Reports the text the same way as plain edits, plus a 300 ms one-shot timer that refreshes
    /// the preview once typing pauses.
    /// </summary>
    private void OnMarkdownContentChanged(ModelContentChangedEvent e)
    {
        if (_suppressContentChangeEvents)
            return;

        IsModified = true;
        _ = ReportContentAsync();

        // Debounce preview update
        _debounceTimer?.Stop();
        _debounceTimer?.Dispose();
        _debounceTimer = new System.Timers.Timer(300);
        _debounceTimer.Elapsed += async (s, args) =>
        {
            _debounceTimer?.Stop();
            await UpdateMarkdownPreviewAsync();
        };
        _debounceTimer.AutoReset = false;
        _debounceTimer.Start();
    }

    /// <summary>
    /// Reads the text from the editor rather than from the event; the path captured before the
    /// await lets a result that arrives after a file switch be dropped.
    /// </summary>
    private async Task ReportContentAsync()
    {
        var path = _currentPath;
        var content = await GetValueAsync();
        if (path == _currentPath) // not when another file was opened meanwhile
        {
            await OnContentModified.InvokeAsync(content);
        }
    }

    /// <summary>
    /// Called from the timer thread, so the re-render goes through InvokeAsync.
    /// </summary>
    private async Task UpdateMarkdownPreviewAsync()
    {
        if (_editor == null || _disposed) return;

        try
        {
            var currentValue = await _editor.GetValue();
            _previewContent = currentValue;
            await InvokeAsync(StateHasChanged);
        }
        catch (JSException)
        {
            // Editor disposed
        }
    }

    /// <summary>
    /// The first call looks up the services, loads the project from this file's absolute path if
    /// none is loaded, creates the .NET reference, imports the module and registers the providers.
    /// A load failure is written to standard error and leaves the flag unset, so the next C# file
    /// tries again. Later calls only enable suggest details for the new editor id.
    /// </summary>
    private async Task InitializeCSharpIntellisenseAsync()
    {
        if (_intellisenseInitialized)
        {
            // The providers are registered already; only the new editor needs its options
            await _intellisenseModule!.InvokeVoidAsync("enableSuggestDetails", _editorId);
            return;
        }

        // Get services from DI
        _languageService = ServiceProvider.GetService(typeof(ICSharpLanguageService)) as ICSharpLanguageService;
        _projectManager = ServiceProvider.GetService(typeof(IRoslynProjectManager)) as IRoslynProjectManager;

        if (_languageService == null || _projectManager == null)
            return;

        // Load the project/solution if not already loaded
        if (!_projectManager.IsLoaded)
        {
            try
            {
                var absolutePath = ResolveAbsolutePath();
                await _projectManager.LoadSolutionOrProjectAsync(absolutePath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to load project for intellisense: {ex.Message}");
                return;
            }
        }

        _dotNetRef = DotNetObjectReference.Create(this);

        // Import JS module from Razor library
        _intellisenseModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/EvraNix.Ide.Blazor/js/csharp-intellisense.js");

        // Register Monaco providers
        _providerDisposables = await _intellisenseModule.InvokeAsync<IJSObjectReference>(
            "registerCSharpProviders", _dotNetRef);

        // Enable suggest widget to expand when focused for intellisense details
        await _intellisenseModule.InvokeVoidAsync("enableSuggestDetails", _editorId);

        _intellisenseInitialized = true;
    }

    /// <summary>
    /// Completions come from the text JavaScript sends and a character offset into it, not from the
    /// file on disk; the result is empty when there is no path or no language service.
    /// </summary>
    [JSInvokable]
    public async Task<CompletionResultDto[]> GetCompletions(string code, int offset)
    {
        if (!Path.HasValue || _languageService == null)
            return Array.Empty<CompletionResultDto>();

        var absolutePath = ResolveAbsolutePath();
        return await _languageService.GetCompletionsAsync(absolutePath, code, offset);
    }

    /// <summary>
    /// Looks up details by label alone, with no path or offset.
    /// </summary>
    [JSInvokable]
    public async Task<CompletionResolveDto?> ResolveCompletion(string label)
    {
        if (_languageService == null)
            return null;

        return await _languageService.ResolveCompletionAsync(label);
    }

    /// <summary>
    /// Null when there is no file or no language service; otherwise computed from the sent text and
    /// offset.
    /// </summary>
    [JSInvokable]
    public async Task<HoverResultDto?> GetHover(string code, int offset)
    {
        if (!Path.HasValue || _languageService == null)
            return null;

        var absolutePath = ResolveAbsolutePath();
        return await _languageService.GetHoverAsync(absolutePath, code, offset);
    }

    [JSInvokable]
    public async Task<SignatureHelpDto?> GetSignatureHelp(string code, int offset)
    {
        if (!Path.HasValue || _languageService == null)
            return null;

        var absolutePath = ResolveAbsolutePath();
        return await _languageService.GetSignatureHelpAsync(absolutePath, code, offset);
    }

    /// <summary>
    /// Falls back to the baseline when no editor exists, such as before interactive rendering.
    /// </summary>
    public async Task<string> GetValueAsync()
    {
        if (_editor != null)
        {
            return await _editor.GetValue();
        }
        return _originalContent;
    }

    /// <summary>
    /// Replaces the text without counting as an edit and makes it the new baseline for RevertAsync;
    /// IsModified keeps its value.
    /// </summary>
    public async Task SetValueAsync(string content)
    {
        _suppressContentChangeEvents = true;
        try
        {
            if (_editor != null)
            {
                await _editor.SetValue(content);
            }
            _originalContent = content;
        }
        finally
        {
            _suppressContentChangeEvents = false;
        }
    }

    /// <summary>Writes the editor's text to the file; false when nothing was written.</summary>
    public async Task<bool> SaveAsync()
    {
        // Nothing is written with no path, a read-only editor or no editor instance. On success
        // the saved text becomes the baseline; a failure is shown in a snackbar and returns false.
        if (Path == null || IsReadOnly || _editor == null)
            return false;

        try
        {
            var content = await _editor.GetValue();
            await GitFs.WriteAllTextAsync(Path.Value, content);
            _originalContent = content;
            IsModified = false;
            StateHasChanged();
            return true;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Could not save {FileName}: {ex.Message}", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Before init, the line is queued in _pendingLine and applied by OnEditorDidInit.
    /// </summary>
    public async Task GoToLineAsync(int line)
    {
        if (_editor == null || !_isInitialized || _disposed)
        {
            _pendingLine = line;
            return;
        }

        _pendingLine = null;
        var position = new Position
        {
            LineNumber = line,
            Column = 1
        };

        // Puts the caret at column 1, centers the line and focuses the editor.
        await _editor.SetPosition(position, "goToLine");
        await _editor.RevealLineInCenter(line);
        await _editor.Focus();
    }

    /// <summary>
    /// Does nothing without an editor or with an empty baseline; otherwise restores the baseline,
    /// resets the Markdown preview and clears IsModified.
    /// </summary>
    public async Task RevertAsync()
    {
        if (_editor != null && !string.IsNullOrEmpty(_originalContent))
        {
            _suppressContentChangeEvents = true;
            try
            {
                await _editor.SetValue(_originalContent);
                // Reset preview content for markdown
                if (_isMarkdownFile)
                {
                    _previewContent = _originalContent;
                }
                IsModified = false;
                StateHasChanged();
            }
            finally
            {
                _suppressContentChangeEvents = false;
            }
        }
    }

    #region Helper Methods

    /// <summary>
    /// Compares the extension string exactly; anything unlisted, such as ".txt", maps to
    /// "plaintext". Solution and MSBuild files map to "xml".
    /// </summary>
    private static string GetLanguageFromExtension(string ext)
    {
        return ext switch
        {
            ".cs" => "csharp",
            ".py" => "python",
            ".js" => "javascript",
            ".ts" => "typescript",
            ".jsx" => "javascript",
            ".tsx" => "typescript",
            ".json" => "json",
            ".xml" => "xml",
            ".html" or ".htm" => "html",
            ".css" => "css",
            ".scss" => "scss",
            ".yaml" or ".yml" => "yaml",
            ".md" => "markdown",
            ".sql" => "sql",
            ".sh" or ".bash" => "shell",
            ".ps1" => "powershell",
            ".razor" => "razor",
            ".sln" or ".props" or ".csproj" or ".targets" => "xml",
            ".dockerfile" => "dockerfile",
            ".rs" => "rust",
            ".go" => "go",
            ".java" => "java",
            ".cpp" or ".cc" or ".cxx" or ".h" or ".hpp" => "cpp",
            ".c" => "c",
            ".rb" => "ruby",
            ".php" => "php",
            ".swift" => "swift",
            ".kt" or ".kts" => "kotlin",
            _ => "plaintext"
        };
    }

    /// <summary>
    /// ".svg" is listed here, so SVG files show as images rather than as text.
    /// </summary>
    private static bool IsImageExtension(string ext)
    {
        return ext is ".png" or ".jpg" or ".gif" or ".bmp" or ".ico" or ".svg" or ".jpeg" or ".webp";
    }

    private static bool IsBinaryExtension(string ext)
    {
        return ext is ".dll" or ".exe" or ".pdb" or ".obj" or ".bin" or ".zip" or ".rar" or ".tar" or ".7z" or ".gz"
            or ".pdf" or ".doc" or ".xls" or ".ppt" or ".docx" or ".xlsx" or ".pptx"
            or ".mp3" or ".mp4" or ".avi" or ".mkv" or ".mov" or ".wav" or ".flac";
    }

    private static bool IsMarkdownExtension(string ext)
    {
        return ext is ".md" or ".markdown";
    }

    /// <summary>
    /// Reads up to 8000 bytes in a single call and treats any zero byte among them as binary; a
    /// read error returns false, leaving the text read in LoadFileAsync to surface it.
    /// </summary>
    private async Task<bool> IsBinaryContentAsync(GitPath path)
    {
        try
        {
            var buffer = new byte[8000];
            await using var stream = GitFs.OpenRead(path);
            var bytesRead = await stream.ReadAsync(buffer);
            for (int i = 0; i < bytesRead; i++)
            {
                if (buffer[i] == 0)
                    return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlisted extensions fall back to "png".
    /// </summary>
    private string GetImageMimeType()
    {
        var ext = Path.HasValue ? GitFs.GetExtension(Path.Value) : string.Empty;
        return ext switch
        {
            ".png" => "png",
            ".jpg" or ".jpeg" => "jpeg",
            ".gif" => "gif",
            ".bmp" => "bmp",
            ".ico" => "x-icon",
            ".webp" => "webp",
            ".svg" => "svg+xml",
            _ => "png"
        };
    }

    #endregion

    /// <summary>
    /// The flags are set first so that pending timer callbacks and syncs bail out; provider
    /// disposal is started without awaiting, and the .NET reference is released.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _isInitialized = false;
        _debounceTimer?.Stop();
        _debounceTimer?.Dispose();
        _diagnosticsTimer?.Stop();
        _diagnosticsTimer?.Dispose();

        // Dispose intellisense resources
        if (_intellisenseModule != null && _providerDisposables != null)
        {
            try
            {
                _ = _intellisenseModule.InvokeVoidAsync("disposeProviders", _providerDisposables);
            }
            catch
            {
                // Ignore disposal errors
            }
        }

        _dotNetRef?.Dispose();
    }
}

using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EvraNix.CSharp.Services;
using EvraNix.Ide.Blazor.Common;

namespace EvraNix.Ide.Blazor.Help;

public partial class HelpPage : ComponentBase, IDisposable
{
    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private CSharpIndexingService IndexingService { get; set; } = default!;

    [Inject]
    private SymbolIndexDb IndexDb { get; set; } = default!;

    [Inject]
    private SymbolHelpService HelpService { get; set; } = default!;

    [Parameter]
    public string? Symbol { get; set; }

    private string? _helpMarkdown;
    private string _selectedSymbolName = string.Empty;
    private string? _scrollToAnchor;
    private string? _indexingResult;
    private bool _indexingError;
    private SymbolIndexDb.IndexStats? _stats;
    private async Task TruncateIndexClicked()
    {
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Truncate Index",
            "This will delete ALL indexed symbols, members, packages, and repositories. Are you sure?",
            yesText: "Truncate", cancelText: "Cancel");

        // The result is a nullable bool and is null when the box is dismissed, so only an explicit
        // "Truncate" continues.
        if (confirmed != true)
            return;

        await Task.Run(() => IndexDb.TruncateAll());

        _stats = IndexDb.GetStats();
        _indexingResult = "Index truncated.";
        _indexingError = false;
        StateHasChanged();
    }

    private async Task IndexFolderClicked()
    {
        var parameters = new DialogParameters<InputDialog>
        {
            { x => x.Title, "Index Folder" },
            { x => x.Message, "Enter the absolute path to a folder. All .csproj files in subfolders will be indexed." },
            { x => x.Value, OperatingSystem.IsWindows() ? @"D:\source\evranix" : "/mnt/d/source/evranix" }
        };

        var dialog = await DialogService.ShowAsync<InputDialog>("Index Folder", parameters);
        var dialogResult = await dialog.Result;
        if (dialogResult == null || dialogResult.Canceled || dialogResult.Data is not string folderPath || string.IsNullOrWhiteSpace(folderPath))
            return;

        _indexingResult = null;
        _indexingError = false;

        try
        {
            var result = await IndexingService.IndexFolderAsync(folderPath.Trim());

            // Finding zero projects is reported as an error rather than as a successful run.
            if (result.TotalProjects == 0)
            {
                _indexingResult = "No .csproj files found under " + folderPath;
                _indexingError = true;
            }
            else
            {
                _indexingResult = $"Done: {result.TotalProjects} projects scanned, {result.NewlyIndexed} newly indexed, {result.Errors} errors";
                _indexingError = result.Errors > 0;
            }
        }
        catch (OperationCanceledException)
        {
            _indexingResult = "Indexing cancelled.";
            _indexingError = false;
        }
        catch (Exception ex)
        {
            _indexingResult = "Failed: " + ex.Message;
            _indexingError = true;
        }
        finally
        {
            // Stats are reloaded on every outcome, including failure and cancellation.
            _stats = IndexDb.GetStats();
            StateHasChanged();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Dispose removes this subscription; without that, the page would keep receiving
        // navigation events after it is gone.
        Nav.LocationChanged += OnLocationChanged;

        // Load stats on the thread pool to avoid blocking Blazor startup
        await Task.Run(() => _stats = IndexDb.GetStats());

        if (!string.IsNullOrEmpty(Symbol))
        {
            var decoded = Uri.UnescapeDataString(Symbol);
            await LoadSymbolByName(decoded);
        }
    }

    /// <summary>
    /// The event handler signature forces async void, so an exception thrown here is not observed
    /// by any caller. LocationChanged can be raised outside the renderer's dispatcher, so state
    /// changes are marshalled through InvokeAsync.
    /// </summary>
    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        var uri = new Uri(e.Location);
        // Trimming the trailing slash makes "/help/" take the clearing branch and lets
        // "/help/Name/" load "Name".
        var path = uri.AbsolutePath.TrimEnd('/');

        if (path.StartsWith("/help/") && path.Length > "/help/".Length)
        {
            // This undoes the EscapeDataString applied in LoadAndNavigate, so "List%601" becomes
            // "List`1" again.
            var symbolName = Uri.UnescapeDataString(path["/help/".Length..]);
            await InvokeAsync(async () =>
            {
                await LoadSymbolByName(symbolName);
                StateHasChanged();
            });
        }
        else if (path == "/help")
        {
            await InvokeAsync(() =>
            {
                _helpMarkdown = null;
                _selectedSymbolName = string.Empty;
                _scrollToAnchor = null;
                StateHasChanged();
            });
        }
    }

    public void Dispose()
    {
        Nav.LocationChanged -= OnLocationChanged;
    }

    private async Task LoadSymbolByName(string fullName)
    {
        string? markdown = null;
        string symbolName = fullName;

        await Task.Run(() =>
        {
            var matches = IndexDb.LookupByFullName(fullName);
            if (matches.Count > 0)
            {
                // When several indexed symbols share a full name, only the first one is shown.
                var symbol = matches[0];
                var members = IndexDb.GetMembers(symbol.Id);
                symbolName = symbol.FullName;
                markdown = HelpService.FormatFullHelp(symbol, members);
            }
            else
            {
                // With no index match, the displayed name stays as the name that was requested.
                markdown = HelpService.GetSymbolHelp(fullName);
            }
        });

        // Fields are assigned only after the await, back on the component's context, rather than
        // inside the pool work.
        _helpMarkdown = markdown;
        _selectedSymbolName = symbolName;
    }

    private async Task NavigateToSymbol(long symbolId)
    {
        // Selecting the parent type clears any pending member scroll target.
        _scrollToAnchor = null;
        await LoadAndNavigate(symbolId);
    }

    private async Task NavigateToMember(SymbolHelpService.MemberSearchResult member)
    {
        // Record the anchor we should scroll to after the detail view renders.
        _scrollToAnchor = (member.MemberName + "-" + member.MemberKind)
            .ToLowerInvariant().Replace(' ', '-');
        await LoadAndNavigate(member.SymbolId);
    }

    private async Task LoadAndNavigate(long symbolId)
    {
        string? markdown = null;
        string symbolName = string.Empty;
        string? fullName = null;

        await Task.Run(() =>
        {
            var symbol = IndexDb.GetSymbolById(symbolId);
            if (symbol != null)
            {
                var members = IndexDb.GetMembers(symbolId);
                symbolName = symbol.FullName;
                fullName = symbol.FullName;
                markdown = HelpService.FormatFullHelp(symbol, members);
            }
            else
            {
                // fullName stays null here, so the URL is left unchanged for a symbol that is not
                // in the index.
                markdown = HelpService.GetSymbolHelpById(symbolId);
                symbolName = $"Symbol #{symbolId}";
            }
        });

        _helpMarkdown = markdown;
        _selectedSymbolName = symbolName;

        // Only a symbol found in the index changes the URL. The LocationChanged event this raises
        // reloads the same symbol by name in OnLocationChanged.
        if (!string.IsNullOrEmpty(fullName))
        {
            Nav.NavigateTo("/help/" + Uri.EscapeDataString(fullName));
        }
    }

    private void ClearDetail()
    {
        _helpMarkdown = null;
        _selectedSymbolName = string.Empty;
        _scrollToAnchor = null;
        // This navigation also raises LocationChanged, and its "/help" branch clears the same
        // fields again.
        Nav.NavigateTo("/help");
    }

    private static string FormatTimestamp(string isoTimestamp)
    {
        // Parsing uses the current culture, and text that cannot be parsed is returned unchanged.
        if (DateTime.TryParse(isoTimestamp, out var dt))
            return dt.ToString("yyyy-MM-dd HH:mm");
        return isoTimestamp;
    }
}

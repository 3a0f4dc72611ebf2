/*
 * Backs the repository search page: it lists indexed repositories with their stats, filters that
 * list by search text, and loads one repository's record, symbols and README whenever the route
 * carries a repository name. Picking or clearing a repository only changes the URL, and
 * OnParametersSetAsync then loads or clears the data. _loadedRepoName records the latest requested
 * repository, so an older load that finishes late drops its results. Clicking a symbol row fetches
 * its members and formats them as help markdown for the detail view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using EvraNix.CSharp.Services;
using static EvraNix.CSharp.Services.SymbolIndexDb;

namespace EvraNix.Ide.Blazor.Help;
partial class RepositorySearchPage
{
    /// <summary>
    /// Stays null until LoadRepositories finishes, and OnSearchChanged ignores typing until then.
    /// </summary>
    private List<RepoListItem>? _allRepos;
    private List<RepoListItem>? _filteredRepos;
    private RepositoryRow? _selectedRepo;
    private List<SymbolRow>? _repoSymbols;
    private string? _readmeContent;
    private string? _selectedSymbolMarkdown;
    /// <summary>
    /// Set before the load is awaited, so a load that is later overtaken can see that it is stale.
    /// </summary>
    private string? _loadedRepoName;
    private string? _searchText = string.Empty;
    private string _typeFilter = string.Empty;
    private string _selectedSymbolName = string.Empty;

    [Parameter]
    public string? RepoName { get; set; }

    /// <summary>
    /// Matches the filter case-insensitively against full name, simple name or documentation; a
    /// blank filter returns every symbol, and missing symbols give an empty list.
    /// </summary>
    private IEnumerable<SymbolRow> FilteredSymbols
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_typeFilter))
                return _repoSymbols ?? [];
            return (_repoSymbols ?? []).Where(s =>
                s.FullName.Contains(_typeFilter, StringComparison.OrdinalIgnoreCase) ||
                s.SimpleName.Contains(_typeFilter, StringComparison.OrdinalIgnoreCase) ||
                (s.Documentation?.Contains(_typeFilter, StringComparison.OrdinalIgnoreCase) ?? false));
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadRepositories();
    }

    protected override async Task OnParametersSetAsync()
    {
        // SelectRepo escapes the name, so "My Repo" arrives as "My%20Repo" and is unescaped back
        // here.
        var requestedRepo = !string.IsNullOrEmpty(RepoName)
            ? Uri.UnescapeDataString(RepoName)
            : null;

        // Returns when the same repository is already loaded, so re-renders with the same
        // parameter do not reload it.
        if (requestedRepo == _loadedRepoName)
            return;

        if (requestedRepo != null)
        {
            await LoadRepoData(requestedRepo);
        }
        else if (_loadedRepoName != null)
        {
            ClearRepoData();
        }
    }

    private async Task LoadRepositories()
    {
        await Task.Run(() =>
        {
            var stats = IndexDb.GetRepositoryStats();
            // ToDictionary throws if two repositories share a name; each stats row is then paired
            // with its repository row, or with null if there is none.
            var repos = IndexDb.ListRepositories().ToDictionary(r => r.Name);

            _allRepos = stats.Select(s => new RepoListItem(s, repos.GetValueOrDefault(s.Name))).ToList();
        });

        _filteredRepos = _allRepos;
    }

    private void OnSearchChanged(string? text)
    {
        _searchText = text;
        if (_allRepos == null) return;

        // A blank query restores the full list; otherwise a repository matches on its name or its
        // remote URL, and a null URL counts as no match.
        _filteredRepos = string.IsNullOrWhiteSpace(text)
            ? _allRepos
            : _allRepos.Where(r =>
                r.Stats.Name.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                r.Repo?.GitRemoteUrl?.Contains(text, StringComparison.OrdinalIgnoreCase) == true).ToList();
    }

    private async Task LoadRepoData(string repoName)
    {
        // The old symbol detail and type filter are cleared before the await, so they never show
        // beside the new repository.
        _selectedSymbolMarkdown = null;
        _selectedSymbolName = string.Empty;
        _typeFilter = string.Empty;
        _loadedRepoName = repoName;

        // The database calls and README read run on the thread pool, off the render path.
        var (selectedRepo, repoSymbols, readmeContent) = await Task.Run(() =>
        {
            var selectedRepo = IndexDb.GetRepository(repoName);
            var repoSymbols = IndexDb.GetSymbolsByRepository(repoName);

            // Load the README if the repository has one
            string? readmeContent = null;
            if (selectedRepo?.ReadmePath is { } readmePath && File.Exists(readmePath))
            {
                try
                {
                    // If the read fails, the README stays null and the page loads without it.
                    readmeContent = File.ReadAllText(readmePath);
                }
                catch { /* no permissions or format issues */ }
            }
            return (selectedRepo, repoSymbols, readmeContent);
        });

        // A later pick (or a cleared one) has taken over while this one loaded
        if (_loadedRepoName != repoName)
            return;
        (_selectedRepo, _repoSymbols, _readmeContent) = (selectedRepo, repoSymbols, readmeContent);
    }

    private void SelectRepo(string repoName)
    {
        // Only navigates; the resulting parameter change does the loading.
        Nav.NavigateTo($"/repo-search/{Uri.EscapeDataString(repoName)}");
    }

    private void OnSymbolRowClick(TableRowClickEventArgs<SymbolRow> args)
    {
        var symbol = args.Item;
        if (symbol == null) return;

        // Members are fetched synchronously on each row click.
        var members = IndexDb.GetMembers(symbol.Id);
        _selectedSymbolMarkdown = HelpService.FormatFullHelp(symbol, members);
        _selectedSymbolName = symbol.FullName;
    }

    private void ClearSymbolDetail()
    {
        _selectedSymbolMarkdown = null;
        _selectedSymbolName = string.Empty;
    }

    private void ClearSelection()
    {
        // replace: true swaps the current history entry instead of adding one.
        Nav.NavigateTo("/repo-search", replace: true);
    }

    private async Task ReindexRepo()
    {
        // Does nothing without a disk path or while any indexing run is in progress; afterwards
        // the repository is reloaded by name to show the new index.
        if (_selectedRepo?.DiskPath == null || IndexingService.IsIndexing) return;
        var repoName = _selectedRepo.Name;
        await IndexingService.IndexFolderAsync(_selectedRepo.DiskPath);
        await LoadRepoData(repoName);
    }

    private void ClearRepoData()
    {
        _selectedRepo = null;
        _repoSymbols = null;
        _readmeContent = null;
        _selectedSymbolMarkdown = null;
        _selectedSymbolName = string.Empty;
        // Setting this to null also makes any load still running discard its results.
        _loadedRepoName = null;
    }

    /// <summary>
    /// Any kind not listed gets the default color.
    /// </summary>
    private static Color KindColor(string kind) => kind switch
    {
        "class" or "record class" => Color.Primary,
        "struct" or "record struct" => Color.Warning,
        "interface" => Color.Success,
        "enum" => Color.Info,
        "delegate" => Color.Secondary,
        _ => Color.Default,
    };

    /// <summary>
    /// Keeps only the first line after leading whitespace, e.g. "  Gets value\nmore" with maxLen 5
    /// becomes "Gets value", then "Gets ...", so the result can be maxLen plus three characters.
    /// </summary>
    private static string Truncate(string? text, int maxLen)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Take only the first line
        var span = text.AsSpan().TrimStart();
        var nlIdx = span.IndexOfAny('\r', '\n');
        if (nlIdx >= 0) span = span[..nlIdx];
        if (span.Length <= maxLen) return span.ToString();
        return string.Concat(span[..maxLen], "...");
    }

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private CSharpIndexingService IndexingService { get; set; } = null!;
    [Inject] private SymbolHelpService HelpService { get; set; } = null!;
    [Inject] private SymbolIndexDb IndexDb { get; set; } = null!;

    private record RepoListItem(RepositoryStats Stats, RepositoryRow? Repo);
}

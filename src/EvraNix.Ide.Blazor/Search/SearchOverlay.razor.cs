/*
 * Implements a toggleable symbol-search overlay that opens and closes when a configured keyboard
 * shortcut fires through the event aggregator. Each query change runs a symbol search, keeps at
 * most 20 hits and maps them into display items with a derived namespace. Arrow keys move a
 * selection index that is clamped to the result list. Confirming a result closes the overlay,
 * publishes a SearchCompleted event and then invokes the OnResultSelected callback. The shortcut
 * subscription is created at initialization and released in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EvraNix.EventAggregator;
using EvraNix.CSharp.Services;
using EvraNix.Ide.Blazor.Shortcuts;

namespace EvraNix.Ide.Blazor.Search;

public partial class SearchOverlay : ComponentBase, IDisposable
{
    [Inject] private IEventAggregator EventAggregator { get; set; } = null!;
    [Inject] private SymbolHelpService HelpService { get; set; } = null!;

    [Parameter]
    public ShortcutDefinition Shortcut { get; set; } = "Ctrl+F";

    [Parameter]
    public bool RequireSourceFile { get; set; }

    [Parameter]
    public EventCallback<SearchResultSelected> OnResultSelected { get; set; }

    private bool _visible;
    private string _query = "";
    private List<SearchResultItem> _results = [];
    private bool _searched;
    private int _selectedIndex;
    private SubscriptionToken? _shortcutSubscription;
    private MudTextField<string> _searchField = null!;

    protected override void OnInitialized()
    {
        // The filter delivers only ShortcutFired events whose shortcut equals this component's
        // Shortcut, so several overlays can each listen for a different key combination.
        _shortcutSubscription = EventAggregator.GetEvent<Shortcuts.ShortcutFired>()
            .Subscribe(OnShortcutFired, ThreadOption.UIThread, true,
                e => e.Shortcut == Shortcut);
    }

    /// <summary>
    /// This runs from the aggregator rather than a Blazor UI event, so the explicit StateHasChanged
    /// call is what makes the toggle show up.
    /// </summary>
    private void OnShortcutFired(Shortcuts.ShortcutFired e)
    {
        _visible = !_visible;
        // Opening always starts from an empty query and results, while closing keeps the old state
        // untouched.
        if (_visible)
        {
            _query = "";
            _results.Clear();
            _searched = false;
            _selectedIndex = 0;
        }
        StateHasChanged();
    }

    private void OnQueryChanged(string value)
    {
        _query = value;
        Search();
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowDown":
                // With no results, the Min bound would be -1, so the guard keeps the index at 0.
                if (_results.Count > 0)
                    _selectedIndex = Math.Min(_selectedIndex + 1, _results.Count - 1);
                break;
            case "ArrowUp":
                if (_results.Count > 0)
                    _selectedIndex = Math.Max(_selectedIndex - 1, 0);
                break;
            case "Enter":
                if (_results.Count > 0 && _selectedIndex < _results.Count)
                    ConfirmSelection(_selectedIndex);
                break;
            case "Escape":
                _visible = false;
                break;
        }
    }

    /// <summary>
    /// Any new query resets the selection to the first result.
    /// </summary>
    private void Search()
    {
        _selectedIndex = 0;
        if (string.IsNullOrWhiteSpace(_query))
        {
            _results.Clear();
            // Blank input is treated as not searched, which is different from a search that
            // returned nothing.
            _searched = false;
            return;
        }

        var rawResults = HelpService.SearchSymbols(_query, RequireSourceFile, null);
        // Only the first 20 hits are kept.
        _results = rawResults.Take(20).Select(r => new SearchResultItem(
            r.SymbolId, r.SimpleName, r.FullName,
            ExtractNamespace(r.FullName, r.SimpleName),
            r.Kind, r.PackageName, r.PackageVersion,
            r.SourceFile, r.SourceLine
        )).ToList();
        _searched = true;
    }

    private async Task SelectResult(int index) => await ConfirmSelection(index);

    /// <summary>
    /// The index is bounds-checked first. The SearchCompleted event is published before the parent
    /// callback is invoked.
    /// </summary>
    private async Task ConfirmSelection(int index)
    {
        if (index < 0 || index >= _results.Count) return;
        var sel = _results[index];
        _visible = false;

        EventAggregator.GetEvent<SearchCompleted>().Publish(new SearchCompleted
        {
            SymbolId = sel.SymbolId,
            FullName = sel.FullName,
            PackageName = sel.PackageName,
            PackageVersion = sel.PackageVersion,
            SourceFile = sel.SourceFile,
            SourceLine = sel.SourceLine
        });

        await OnResultSelected.InvokeAsync(new SearchResultSelected(
            sel.SymbolId, sel.FullName, sel.PackageName, sel.PackageVersion,
            sel.SourceFile, sel.SourceLine));
    }

    private void Close()
    {
        _visible = false;
    }

    /// <summary>
    /// The extra 1 removes the separating dot. For example, "System.Text.StringBuilder" with
    /// "StringBuilder" gives 25 - 13 - 1 = 11, which yields "System.Text". A name with no prefix
    /// yields "".
    /// </summary>
    private static string ExtractNamespace(string fullName, string simpleName)
    {
        if (fullName.Length <= simpleName.Length) return "";
        return fullName[..(fullName.Length - simpleName.Length - 1)];
    }

    /// <summary>
    /// Any kind not listed, including unexpected strings, falls back to "T".
    /// </summary>
    private static string KindBadge(string kind) => kind switch
    {
        "class" => "C",
        "record" => "R",
        "interface" => "I",
        "struct" => "S",
        "enum" => "E",
        "delegate" => "D",
        _ => "T"
    };

    public void Dispose()
    {
        // Releasing the token stops the aggregator from calling into a disposed component.
        _shortcutSubscription?.Dispose();
    }

    public record SearchResultItem(
        long SymbolId,
        string SimpleName,
        string FullName,
        string Namespace,
        string Kind,
        string PackageName,
        string PackageVersion,
        string? SourceFile = null,
        int? SourceLine = null);

    public record SearchResultSelected(
        long SymbolId,
        string FullName,
        string PackageName,
        string PackageVersion,
        string? SourceFile = null,
        int? SourceLine = null);
}
